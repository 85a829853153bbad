/*
 * Drives the audio runtime end to end: each test starts a fresh scene through Game, plays sounds,
 * containers or bare clips, advances the engine in 0.1 s frames, then inspects the live
 * AudioSources and the pool counts. Expected volumes multiply an item's decibel volume, as linear
 * gain, by a distance factor. For example, -6.0206 dB reads as 0.5, and a logarithmic rolloff with
 * minimum 1 at distance 5 reads as 0.2. Several tests end with AssertAllPooled to show that
 * voices, children and instances return once playback ends.
 */
using Caldavo.Extended;
using UnityEngine;
using Xunit;
using static Caldavo.Tests.Game;

namespace Caldavo.Tests
{
    /// <summary>
    /// Jobs 1 to 7: start, play at a position, on a transform, in 2D, delayed, containers and a
    /// bare clip.
    /// </summary>
    public class PlaybackTests
    {
        [Fact]
        public void Start_sets_the_runtime_up_and_each_frame_drives_it()
        {
            MConfig config = Start(c => { c.MinVoiceCount = 4; c.VoiceBuffer = 6; });

            Assert.Same(config, MManager.Config);
            Assert.Equal(6, Pools.AvailableVoiceCount);
            Assert.Equal(12, Pools._vAvailable.Count);
            Assert.Equal(12, Pools._iAvailable.Count);
            // Pooled AudioSources are created under the manager's transform, not at the scene
            // root.
            Assert.All(Object.FindObjectsOfType<AudioSource>(), s => Assert.Same(MManager.Transform, s.transform.parent));
            Assert.NotNull(MRtpcManager.Instance);
            Assert.Same(MMixer.Instance, MManager.Mixer);
            Assert.Same(Camera.main.gameObject, MListener.Instance.ListenerGameObject);
            Assert.NotNull(MDelay.Instance);

            MHandle handle = Sound().Play(Vector3.zero);
            // One default 0.1 s step advances the clip's playback time to 0.1 s, so the manager's
            // frame is what drives playback.
            Step();
            Assert.Equal(0.1f, Playing()[0].time, 3);
            Assert.Single(Pools.activePoolCache);
            handle.Stop(0);
        }

        [Fact]
        public void Start_hands_each_new_child_object_to_the_component_callback()
        {
            int children = 0;
            // The callback is static and outlives the test, so the finally block clears it even if
            // Start throws.
            MChild.MChildComponentCallback = go => children++;
            try
            {
                Start(c => { c.MinVoiceCount = 3; c.VoiceBuffer = 3; });
            }
            finally
            {
                MChild.MChildComponentCallback = null;
            }
            // With these settings Start created 3 child objects, each handed once to the callback.
            Assert.Equal(3, children);
        }

        [Fact]
        public void Play_at_a_position_plays_the_clip_then_returns_everything_to_the_pools()
        {
            Start();
            MSound sound = Sound(1);
            // -6.0206 dB is a linear gain of 0.5, and a pitch of 12 semitones is one octave up, a
            // playback rate of 2.
            sound.PItems[0].Volume = -6.0206f;
            sound.Pitch = 12;

            MHandle handle = sound.Play(new Vector3(3, 0, 4));
            MInstance instance = handle._instance;
            Step();

            AudioSource source = Playing()[0];
            // The expected volume is 0.5 from the item times 0.2, the logarithmic factor
            // min/distance = 1/5 for a source at (3, 0, 4), 5 units from the listener at the
            // origin.
            Assert.Equal(0.5f * 0.2f, source.volume, 3);
            Assert.Equal(2f, source.pitch, 3);
            Assert.False(source.loop);
            Assert.Equal(1f, source.spatialBlend);
            Assert.Equal(1f, source.dopplerLevel);
            Assert.Equal(new Vector3(3, 0, 4), source.transform.position);

            // At rate 2 the 1 s clip ends after 0.5 s. The first step plus six more reach 0.7 s,
            // so the handle has lost its instance and the instance is Available again.
            Step(6);
            Assert.False(handle.HasInstance);
            Assert.Equal(MUtil.PoolState.Available, instance.Status);
            AssertAllPooled();
        }

        [Fact]
        public void Play_on_a_transform_follows_it_and_stops_when_it_is_destroyed()
        {
            Start();
            GameObject car = new GameObject("Car");
            car.transform.position = new Vector3(0, 0, 2);

            Sound().Play(car.transform);
            MContainer clipOnly = Asset<MContainer>();
            clipOnly.PItems.Add(new MPlayableItem { Content = Clip(10, "item") });
            clipOnly.Play(car.transform);
            Step();
            // Moving the car after the first frame shows the voices track the transform each frame
            // instead of keeping their start position. At 5 units the factor 1/5 gives the 0.2
            // volume.
            car.transform.position = new Vector3(0, 0, 5);
            Step();
            Assert.Equal(new Vector3(0, 0, 5), Playing("clip").transform.position);
            Assert.Equal(new Vector3(0, 0, 5), Playing("item").transform.position);
            Assert.Equal(0.2f, Playing("clip").volume, 3);

            // Destroy takes effect by the next frame, and one step is enough for both voices to
            // notice the lost transform and go back to their pools.
            Object.Destroy(car);
            Step();
            AssertAllPooled();
        }

        [Fact]
        public void Play2D_plays_without_spatial_blend_and_pans_within_the_pan_depth()
        {
            Start(c => c.PanDebth = 0.4f);

            // A pan of -1 is scaled by the configured pan depth of 0.4, so the voice pans to -0.4.
            Sound().Play2D(-1f);
            MContainer blend = Asset<MContainer>(Sound(10, "tone"));
            // The blending container holds a bare clip and a nested sound, and the nested sound
            // also plays with spatialBlend 0 although Sound gave it 3D settings.
            blend.PItems.Insert(0, new MPlayableItem { Content = Clip(10, "click") });
            blend.Playmode = MUtil.PlayMode.Blending;
            blend.Play2D();
            Step();

            Assert.Equal(0f, Playing("clip").spatialBlend);
            Assert.Equal(-0.4f, Playing("clip").panStereo, 3);
            Assert.Equal(0f, Playing("tone").spatialBlend);
        }

        [Fact]
        public void Delayed_play_returns_the_handle_at_once_and_starts_after_the_delay()
        {
            Start();
            MSound sound = Sound();
            sound.PlaybackDelay = 0.3f;

            // The sound's own 0.3 s delay adds to the 0.2 s passed here, 0.5 s in all, yet the
            // handle owns an instance at once.
            MHandle handle = sound.Play(Vector3.zero, delayTime: 0.2f);
            Assert.True(handle.HasInstance);
            // 0.4 s is still inside the delay, and two more steps reach 0.6 s, when the clip
            // starts.
            Step(4);
            Assert.Empty(Playing());
            Step(2);
            Assert.Single(Playing());

            // A handle stopped during its delay starts nothing, not even the next sound to take
            // its pooled instance.
            handle.Stop(0);
            // This play is stopped inside its 0.3 s delay.
            sound.Play(Vector3.zero).Stop(0);
            MSound later = Sound(10, "later");
            later.PlaybackDelay = 1;
            later.Play(Vector3.zero);
            // At 0.5 s nothing may play: the stopped sound's delay has passed, while later still
            // waits for its 1 s.
            Step(5);
            Assert.Empty(Playing());
            // At 1.1 s later's delay is over and it plays.
            Step(6);
            Assert.NotNull(Playing("later"));
        }

        [Fact]
        public void Containers_blend_nested_items_with_inherited_settings_and_item_volumes()
        {
            Start();
            MContainer inner = Asset<MContainer>();
            inner.PItems.Add(new MPlayableItem { Content = Clip(10, "bare"), Volume = -20 });
            // A sound whose only item has no content gets a null handle from Play and adds no
            // voice inside the container.
            MSound noClip = Sound(10, "none");
            noClip.PItems[0].Content = null;
            MContainer root = Asset<MContainer>(noClip, Sound(10, "a"), inner);
            root.PItems.Add(new MPlayableItem { Content = Clip(10, "clip"), Volume = -6.0206f });
            root.Playmode = MUtil.PlayMode.Blending;
            // Index 1 is sound a, whose -6.0206 dB item volume gives 0.5.
            root.PItems[1].Volume = -6.0206f;
            root.SpatialProp = new MSpatialProp { MinDistance = 10, RollOff = MDistanceAttenuation.Rolloff.Linear };
            root.AdvancedProp = new MAdvancedProp { Lpf = true, LpfFrequency = 1000, BypassFx = true, Spread = 90 };
            ((MSound)root.PItems[1].Content).SpatialProp = null;

            Assert.Null(noClip.Play(Vector3.zero));
            Assert.True(inner.ReturnsInstance);
            root.Play(new Vector3(0, 0, 5));
            Step();

            // Three voices play: a, the bare clip inside inner and root's own clip; the
            // contentless sound adds none.
            Assert.Equal(3, Playing().Count);
            AudioSource a = Playing("a");
            Assert.Equal(0.5f, a.volume, 3);
            Assert.Equal(1000f, a.GetComponent<AudioLowPassFilter>().cutoffFrequency);
            Assert.True(a.bypassEffects);
            Assert.Equal(90f, a.spread);
            // Bare and clip carry -20 dB (0.1) and -6.0206 dB (0.5), and each is expected at 0.2
            // of that, the 1/5 a logarithmic min-1 rolloff gives at 5 units, not root's factor of
            // 1.
            Assert.Equal(0.1f * 0.2f, Playing("bare").volume, 3);
            Assert.Equal(0.5f * 0.2f, Playing("clip").volume, 3);
        }

        [Fact]
        public void Containers_hand_rolloff_distances_and_mixer_group_down_to_deeper_levels()
        {
            Start();
            MSound linear = Sound(10, "linear");
            linear.SpatialProp = new MSpatialProp { RollOff = MDistanceAttenuation.Rolloff.Linear, MaxDistance = 11 };
            MContainer plain = Asset<MContainer>(linear);
            MContainer logarithmic = Asset<MContainer>(linear);
            logarithmic.SpatialProp = new MSpatialProp();
            MMixerGroup group = ScriptableObject.CreateInstance<MMixerGroup>();
            group.VolumeLinear = 0.5f;
            MSound inner = Sound(10, "inner");
            inner.SpatialProp = null;
            MContainer grouped = Asset<MContainer>(inner);
            grouped.SpatialProp = new MSpatialProp { MinDistance = 10 };
            grouped.OutputGroup = group;

            // This play is stopped at once, so the only linear voice left comes from the
            // logarithmic container.
            plain.Play(new Vector3(0, 0, 6)).Stop(0);
            logarithmic.Play(new Vector3(0, 0, 6));
            grouped.Play(new Vector3(0, 0, 5));
            Step();

            // linear keeps its own rolloff inside a logarithmic container: distance 6 lies half
            // way from min 1 to max 11, so 0.5, where a logarithmic factor would be 1/6.
            Assert.Equal(0.5f, Playing("linear").volume, 3);
            // inner has no spatial settings and takes grouped's min distance 10, keeping factor 1
            // at 5 units, so the 0.5 comes from the mixer group's linear volume.
            Assert.Equal(0.5f, Playing("inner").volume, 3);
            Assert.Equal(1, group.VoiceCount);
        }

        [Fact]
        public void Containers_run_lead_in_and_follow_actions()
        {
            Start();
            MSound main = Sound(1, "main");
            MSound lead = Sound(0.5f, "lead");
            main.AdvancedProp = new MAdvancedProp
            {
                LeadInAction = new MPlayableItem { Content = lead },
                FollowAction = new MPlayableItem { Content = Clip(3, "follow") }
            };

            MHandle handle = main.Play(Vector3.zero);
            Step();
            Assert.NotNull(Playing("lead"));
            // One frame in, the 0.5 s lead-in is audible and the instance holds two voices.
            Assert.Equal(2, handle._instance.GetVoiceCount());

            // After 1.1 s the 1 s main clip is done, and the 3 s follow action, a bare clip,
            // plays.
            Step(10);
            Assert.Null(Playing("main"));
            Assert.NotNull(Playing("follow"));
        }

        [Fact]
        public void RunClip_plays_a_bare_clip_at_once()
        {
            Start();

            MInstance instance = MCoreLogic.RunClip(Clip(1, "bare"), new Vector3(0, 0, 2), volume: 0.5f);
            Step();

            Assert.Equal(MUtil.PoolState.Active, instance.Status);
            // The requested volume of 0.5 times the logarithmic factor 1/2 at distance 2 gives
            // 0.25.
            Assert.Equal(0.25f, Playing("bare").volume, 3);
            Step(10);
            AssertAllPooled();

            // Pools that can supply nothing play nothing and leave nothing taken.
            Pools._vAvailable = new MGenericPool();
            Assert.Null(Sound().Play(Vector3.zero));
            MCoreLogic.RunClip(Clip(1), Vector3.zero);
            Step();
            AssertAllPooled();
            // With the instance pool emptied as well, RunClip has nothing to return.
            Pools._iAvailable = new MGenericPool();
            Assert.Null(MCoreLogic.RunClip(Clip(1), Vector3.zero));
        }
    }
}
