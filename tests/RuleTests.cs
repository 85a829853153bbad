/*
 * Checks the rules beneath playback, mostly by calling pool, priority, attenuation and playlist
 * code directly, and by starting a scene through Game where time or voices are needed. Each
 * expected number is a worked case of one rule: a cap on pooled objects, which voice may be
 * stolen, how age raises a priority, how volume falls with distance, how playlists pick items and
 * how fades ramp.
 */
using UnityEngine;
using Xunit;
using static Caldavo.Tests.Game;

namespace Caldavo.Tests
{
    /// <summary>
    /// The rules the jobs rest on: pools, stealing, attenuation, playlists, ageing and fades.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void Pool_creates_up_to_its_cap_and_never_holds_an_object_twice()
        {
            // The pool starts with 1 object built by the factory and may create up to 2, so a
            // third request gets null.
            MGenericPool pool = new MGenericPool(1, 2, () => new MPoolable());
            Assert.Equal(1, pool.Count);

            MPoolable a = pool.GetObject();
            MPoolable b = pool.GetObject();
            Assert.NotNull(b);
            Assert.Null(pool.GetObject());
            // Returning a is accepted once; a second return of the same object and a return of
            // null are refused, so the pool never holds a twice.
            Assert.True(pool.PutObject(a));
            Assert.False(pool.PutObject(a));
            Assert.False(pool.PutObject(null));
            Assert.Equal(1, pool.Count);
            Assert.Same(a, pool.GetObject());
            Assert.Equal(2, pool.EnsureBuffer(2));
        }

        [Fact]
        public void Stealing_takes_a_lower_priority_and_an_equal_one_only_when_allowed()
        {
            MVoice dialogue = MVoice.CreateInstance();
            dialogue.SetPriority(100);
            MVoice background = MVoice.CreateInstance();
            background.SetPriority(200);
            MVoice music = MVoice.CreateInstance();
            music.SetPriority(150);
            MStealablePool pool = new MStealablePool();
            pool.PutObject(dialogue);
            pool.PutObject(background);
            pool.PutObject(music);
            pool.UpdatePriorityDict();

            // A larger number is a lower priority. A request at 200 can take nothing, one at 140
            // takes background (200) before music (150), and at 100 the equal dialogue is taken
            // only when equals are allowed.
            Assert.Null(pool.StealObject(200, false));
            Assert.Same(background, pool.StealObject(140, false));
            Assert.Same(music, pool.StealObject(100, false));
            Assert.Null(pool.StealObject(100, false));
            Assert.Same(dialogue, pool.StealObject(100, true));
        }

        [Fact]
        public void Priority_of_a_stamped_object_grows_with_age_up_to_255()
        {
            Start();
            // One 60 s step puts Time.time at 60, so stamps can lie up to 60 s in the past.
            Step(1, 60);
            // -1 leaves the priority as given, 3.5 s of age adds 3, and 250 with 60 s of age is
            // held at 255.
            Assert.Equal(100, MUtil.GeneratePriority(100, -1));
            Assert.Equal(100, MUtil.GeneratePriority(100, Time.time));
            Assert.Equal(103, MUtil.GeneratePriority(100, Time.time - 3.5f));
            Assert.Equal(255, MUtil.GeneratePriority(250, Time.time - 60));
        }

        [Fact]
        public void Distance_attenuation_follows_each_rolloff_between_min_and_max()
        {
            AnimationCurve curve = AnimationCurve.Linear(0, 1, 1, 0.6f);
            foreach (MDistanceAttenuation.Rolloff rolloff in new[] { MDistanceAttenuation.Rolloff.Logarithmic, MDistanceAttenuation.Rolloff.Linear, MDistanceAttenuation.Rolloff.Custom })
                Assert.Equal(1f, MDistanceAttenuation.VolumeFactor(0.5, 1, 11, rolloff, curve));

            // Logarithmic is min/distance: 1/4 at 4, staying at 1/11 past max 11. Linear at 6 is
            // (11 - 6) / (11 - 1) = 0.5, and 0 past max. The custom curve is read at that 0.5
            // fraction: 1 - 0.4 * 0.5 = 0.8.
            Assert.Equal(0.25f, MDistanceAttenuation.VolumeFactor(4, 1, 11, MDistanceAttenuation.Rolloff.Logarithmic, null), 4);
            Assert.Equal(1f / 11, MDistanceAttenuation.VolumeFactor(40, 1, 11, MDistanceAttenuation.Rolloff.Logarithmic, null), 4);
            Assert.Equal(0.5f, MDistanceAttenuation.VolumeFactor(6, 1, 11, MDistanceAttenuation.Rolloff.Linear, null), 4);
            Assert.Equal(0f, MDistanceAttenuation.VolumeFactor(40, 1, 11, MDistanceAttenuation.Rolloff.Linear, null), 4);
            Assert.Equal(0.8f, MDistanceAttenuation.VolumeFactor(6, 1, 11, MDistanceAttenuation.Rolloff.Custom, curve), 4);
        }

        [Fact]
        public void Sequence_containers_walk_their_items_and_random_ones_play_one()
        {
            Start();
            MContainer sequence = Asset<MContainer>(Sound(10, "a"), Sound(10, "b"), Sound(10, "c"));
            sequence.Playmode = MUtil.PlayMode.Sequence;
            sequence.SpatialProp = new MSpatialProp();
            string played = "";
            // Each play is stopped before the next, so one voice is found per round, and the
            // fourth play wraps back to a.
            for (int i = 0; i < 4; i++)
            {
                MHandle handle = sequence.Play(Vector3.zero);
                Step();
                played += Playing()[0].clip.name;
                handle.Stop(0);
            }
            Assert.Equal("abca", played);

            MContainer random = Asset<MContainer>(Sound(10, "a"), Sound(10, "b"), Sound(10, "c"));
            random.SpatialProp = sequence.SpatialProp;
            random.Play(Vector3.zero);
            Step();
            Assert.Single(Playing());
            // An empty container has no item to pick, reported as -1.
            Assert.Equal(-1, MUtil.PlaylistLogic(Asset<MContainer>()));
        }

        [Fact]
        public void Probability_0_never_plays_and_100_always_does()
        {
            Start();
            MSound never = Sound(10, "never");
            never.Probability = 0;
            MContainer blending = Asset<MContainer>(never, Sound(10, "always"));
            blending.Playmode = MUtil.PlayMode.Blending;
            // 500 rounds make a slip in the probability check likely to show.
            for (int i = 0; i < 500; i++)
            {
                Assert.Null(never.Play(Vector3.zero));
                MHandle handle = blending.Play(Vector3.zero);
                Assert.Equal(1, handle._instance.GetVoiceCount());
                handle.Stop(0);
            }
        }

        [Fact]
        public void Fades_ramp_the_volume_and_a_faded_out_child_ends_in_the_pool()
        {
            Start();
            MSound sound = Sound();
            sound.AdvancedProp = new MAdvancedProp { FadeInTime = 1, FadeOutTime = 0.5f };

            MHandle handle = sound.Play(Vector3.zero);
            Step(5);
            // The source sits at the listener, so only the fade sets the volume: 0.5 after 0.5 s
            // of a 1 s fade in, full after 1.1 s.
            Assert.Equal(0.5f, Playing()[0].volume, 3);
            Step(6);
            Assert.Equal(1f, Playing()[0].volume, 3);

            // Stop with no time uses the 0.5 s fade out: 0.2 s in, 1 - 0.2 / 0.5 = 0.6, and the
            // voice stays active until the fade ends.
            handle.Stop();
            Step(2);
            Assert.Equal(0.6f, Playing()[0].volume, 3);
            Assert.Equal(1, Pools.ActiveVoiceCount);
            Step(4);
            AssertAllPooled();
        }
    }
}
