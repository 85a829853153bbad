using System.Collections.Generic;
using UnityEngine;
using Xunit;
using static Caldavo.Tests.Game;

namespace Caldavo.Tests
{
    /// <summary>
    /// Jobs 8, 9, 10 and 12: handle control, RTPC, voice management and quad ambience.
    /// </summary>
    public class ControlTests
    {
        [Fact]
        public void Handle_controls_volume_position_priority_parameter_and_merging()
        {
            Start();
            MSound sound = Sound(10, "a");
            sound.AdvancedProp = new MAdvancedProp { Priority = 200 };
            MHandle handle = sound.Play(new Vector3(0, 0, 0.5f));
            Step(3);
            Assert.Equal(200, handle.GetPriority());

            handle.SetVolume(0.5f);
            handle.SetPosition(new Vector3(0, 0, 4));
            handle.SetPriority(5);
            handle.InputParameter = 0.75f;
            handle.SetPanning(-0.5f);
            handle.SetHrtf(true);
            Step();
            AudioSource source = Playing("a");
            Assert.Equal(0.5f * 0.25f, source.volume, 3);
            Assert.Equal(new Vector3(0, 0, 4), source.transform.position);
            Assert.Equal(-0.5f, source.panStereo);
            Assert.True(source.spatialize);
            Assert.Equal(5, handle.GetPriority());
            Assert.Equal(0.75f, MRtpcManager.GetInstanceParameter(handle._instance));
            Assert.Equal(0.4f, handle.Age, 3);
            Assert.Equal(Time.time - 0.4f, handle.TimeStamp, 3);

            MHandle other = Sound(10, "b").Play(Vector3.zero);
            handle.MergeHandle(other);
            Assert.False(other.HasInstance);
            Assert.Equal(2, handle._instance.GetVoiceCount());
            handle.Stop(0);
            Step();
            AssertAllPooled();
            handle.Play().Stop();
        }

        [Fact]
        public void Pause_holds_the_voices_silent_at_their_position_until_UnPause()
        {
            Start();
            MHandle handle = Sound(1.5f).Play(Vector3.zero);
            Step(3);

            handle.Pause();
            Step(5);
            Assert.Empty(Playing());
            handle.UnPause();
            Step();
            Assert.Equal(0.4f, Playing()[0].time, 3);
            Step(12);
            AssertAllPooled();
        }

        [Fact]
        public void Stop_and_Pause_fade_over_the_time_asked_on_a_sound_without_a_fade_out()
        {
            Start();
            MHandle paused = Sound(10, "paused").Play(new Vector3(0, 0, 0.5f));
            MHandle stopped = Sound(10, "stopped").Play(new Vector3(0, 0, 0.5f));
            Step();

            paused.Pause(0.5f);
            stopped.Stop(1);
            Step(2);
            Assert.Equal(0.6f, Playing("paused").volume, 3);
            Assert.Equal(0.8f, Playing("stopped").volume, 3);
            Step(4);
            Assert.Null(Playing("paused"));
            Assert.Equal(0.4f, Playing("stopped").volume, 3);
            paused.Stop(0);
            Step(5);
            AssertAllPooled();
        }

        [Fact]
        public void Stop_objects_stop_the_oldest_the_youngest_or_all_voices_of_their_target()
        {
            Start();
            MSound sound = Sound();
            MContainer target = Asset<MContainer>(sound);
            MHandle oldest = target.Play(Vector3.zero);
            Step();
            MHandle middle = target.Play(Vector3.zero);
            Step();
            MHandle youngest = target.Play(Vector3.zero);
            Step();

            Assert.True(MCoreLogic.Stop(target, MUtil.StopMode.oldest));
            Assert.True(MCoreLogic.Stop(target, MUtil.StopMode.youngest));
            Assert.False(oldest.HasInstance || youngest.HasInstance);
            Assert.True(middle.HasInstance);

            MStop stop = ScriptableObject.CreateInstance<MStop>();
            stop.Target = sound;
            Assert.Null(stop.Play(Vector3.zero));
            Step();
            AssertAllPooled();
            Assert.False(MCoreLogic.Stop(target, MUtil.StopMode.all));
        }

        [Fact]
        public void Rtpc_values_move_volume_pitch_and_filters_through_their_curves()
        {
            Start();
            int level = Animator.StringToHash("level");
            int tone = Animator.StringToHash("tone");
            MSound sound = Sound();
            sound.RtpcProp = new MRtpcProp();
            sound.RtpcProp.Items.Add(new MModulationItem { Input = MRtpcManager.Parameters.RTPC, RtpcHash = level, Output = MRtpcManager.Targets.volume, Curve = AnimationCurve.Linear(0, 0, 1, -20) });
            sound.RtpcProp.Items.Add(new MModulationItem { Input = MRtpcManager.Parameters.Instance, Output = MRtpcManager.Targets.pitch, Curve = AnimationCurve.Linear(0, 0, 1, 12) });
            sound.RtpcProp.Items.Add(new MModulationItem { Input = MRtpcManager.Parameters.RTPC, RtpcHash = tone, Output = MRtpcManager.Targets.lpf, Curve = AnimationCurve.Linear(0, 22000, 1, 1000), TriggerOnly = true });
            MRtpcManager.SetRtpc(tone, 1);

            MSound filtered = Sound(10, "filtered");
            filtered.RtpcProp = new MRtpcProp();
            filtered.RtpcProp.Items.Add(new MModulationItem { Input = MRtpcManager.Parameters.RTPC, RtpcHash = level, Output = MRtpcManager.Targets.hpf, Curve = AnimationCurve.Linear(0, 10, 1, 260) });
            filtered.RtpcProp.Items.Add(new MModulationItem { Input = MRtpcManager.Parameters.RTPC, Curve = AnimationCurve.Linear(0, -20, 1, -20) });

            MHandle handle = sound.Play(new Vector3(0, 0, 0.5f));
            filtered.Play(new Vector3(0, 0, 0.5f));
            Step();
            AudioSource source = Playing("clip");
            Assert.Equal(1f, source.volume, 3);
            Assert.Equal(1000f, source.GetComponent<AudioLowPassFilter>().cutoffFrequency, 1);
            Assert.Equal(1f, Playing("filtered").volume, 3);

            MRtpcDict.SetValue(level, 1);
            handle.InputParameter = 1;
            MRtpcManager.SetRtpc(tone, 0);
            Step(2);
            Assert.Equal(0.1f, source.volume, 3);
            Assert.Equal(2f, source.pitch, 3);
            Assert.Equal(1000f, source.GetComponent<AudioLowPassFilter>().cutoffFrequency, 1);
            Assert.Equal(260f, Playing("filtered").GetComponent<AudioHighPassFilter>().cutoffFrequency, 1);

            MRtpcDict.SetValue(level, 0);
            Step(2);
            Assert.Equal(10f, Playing("filtered").GetComponent<AudioHighPassFilter>().cutoffFrequency, 1);

            // A voice added again brings a new parameter list.
            handle._instance.AddVoice(handle._instance._voices[0], new List<MModulationItem>());
            Assert.Equal(1, handle._instance.GetVoiceCount());
        }

        [Fact]
        public void Voices_are_stolen_by_priority_culled_to_virtual_and_brought_back()
        {
            Start(c => { c.MinVoiceCount = 2; c.MaxVoiceCount = 2; c.VoiceBuffer = 2; });
            MSound low = Sound(10, "low");
            low.AdvancedProp = new MAdvancedProp { Priority = 200 };
            MSound high = Sound(10, "high");
            high.AdvancedProp = new MAdvancedProp { Priority = 10 };
            MHandle first = low.Play(Vector3.zero);
            low.Play(Vector3.zero);
            Step();

            MHandle winner = high.Play(new Vector3(0, 0, 1));
            Step();
            Assert.NotNull(Playing("high"));
            Assert.Single(Pools._vVirtual.GetObjects());

            winner.Stop(0);
            Step();
            Assert.Equal(2, Playing().FindAll(s => s.clip.name == "low").Count);
            Assert.All(Playing(), s => Assert.Equal(Vector3.zero, s.transform.position));
            Assert.Empty(Pools._vVirtual.GetObjects());

            first.SetVolume(0);
            Step();
            Assert.Single(Playing());
            Assert.Single(Pools._vVirtual.GetObjects());
            first.SetVolume(1);
            Step(2);
            Assert.Equal(2, Playing().Count);
            Assert.All(Playing(), s => Assert.Equal(0.6f, s.time, 3));

            // A child taken back to refill the free pool leaves its voice first.
            Pools.EnsureBuffers();
            Assert.Empty(Playing());
            Assert.Equal(2, Pools.AvailableVoiceCount);
        }

        [Fact]
        public void Sound_voice_limit_keeps_the_new_voice_silent_until_one_ends_or_stops_the_oldest()
        {
            Start();
            MSound sound = Sound();
            sound.AdvancedProp = new MAdvancedProp { MaxVoices = 2 };
            MHandle quiet = sound.Play(Vector3.zero);
            quiet.SetVolume(0);
            Step();
            MHandle first = sound.Play(Vector3.zero);
            MHandle second = sound.Play(Vector3.zero);
            MHandle third = sound.Play(Vector3.zero);
            Step();
            Assert.Equal(2, Playing().Count);
            Assert.Equal(2, Pools._vVirtual.Count);

            first.Stop(0);
            Step();
            Assert.Equal(2, Playing().Count);
            Assert.Equal(1, Pools._vVirtual.Count);

            // The oldest voice that plays is stopped, not the older one held silent.
            sound.AdvancedProp.DestroyOldest = true;
            sound.Play(Vector3.zero);
            Step();
            Assert.True(quiet.HasInstance);
            Assert.NotEqual(second.HasInstance, third.HasInstance);
            Assert.Equal(2, Playing().Count);
        }

        [Fact]
        public void Mixer_group_volume_mute_and_voice_limit_reach_its_voices()
        {
            Start();
            MMixerGroup group = ScriptableObject.CreateInstance<MMixerGroup>();
            group.MaxVoices = 1;
            MSound a = Sound(10, "a"), b = Sound(10, "b"), c = Sound(10, "c");
            a.OutputGroup = b.OutputGroup = c.OutputGroup = group;

            a.Play(Vector3.zero);
            b.Play(Vector3.zero);
            group.VolumeLinear = 0.5f;
            Step();
            Assert.Single(Playing());
            Assert.Equal(0.5f, Playing("a").volume, 3);

            group.PoolCulling = MUtil.AgeEdgeItem.Oldest;
            c.Play(Vector3.zero);
            Step();
            Assert.Null(Playing("a"));
            Assert.Single(Playing());

            group.MaxVoices = 0;
            group.Mute = true;
            Step();
            Assert.Empty(Playing());
            group.Mute = false;
            Step();
            Assert.Single(Playing());
        }

        [Fact]
        public void Quad_ambience_plays_four_voices_around_the_listener_and_follows_it()
        {
            Start();
            MQuadAmbience quad = ScriptableObject.CreateInstance<MQuadAmbience>();
            quad.AudioProp = new MAudioProp { Looping = true };
            quad.SpatialProp = new MSpatialProp { RollOff = MDistanceAttenuation.Rolloff.Linear, MaxDistance = 11 };
            quad.FL.Content = Clip(10, "fl");
            quad.FR.Content = Clip(10, "fr");
            quad.RL.Content = Clip(10, "rl");
            quad.RR.Content = Clip(10, "rr");

            MHandle handle = quad.Play(new Vector3(3, 0, 4), -1, 0.5f);
            Step();
            Assert.Equal(4, Playing().Count);
            Assert.Equal(new Vector3(1, 0, -1), Playing("fl").transform.position);

            Camera.main.transform.position = new Vector3(10, 0, 0);
            Step(5);
            Assert.Equal(new Vector3(11, 0, -1), Playing("fl").transform.position);
            Assert.Equal(0.5f * 0.9586f, Playing("fl").volume, 3);
            Assert.Equal(new Vector3(9, 0, 1), Playing("rr").transform.position);

            handle.Stop();
            Step(10);
            Assert.False(handle.HasInstance);
            quad.SpatialProp = null;
            Assert.Null(quad.Play(Vector3.zero));
            AssertAllPooled();
            Assert.Null(MListener.CameraPositionChanged);
            Sound().Play(new Vector3(12, 0, 8));
            Camera.main.transform.position = new Vector3(12, 0, 0);
            Step();
            Assert.Equal(new Vector3(12, 0, 8), Playing()[0].transform.position);
        }
    }
}
