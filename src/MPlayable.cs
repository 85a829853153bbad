using System;
using System.Collections.Generic;
using UnityEngine;

namespace Caldavo
{
    /// <summary>
    /// An asset that plays items: its volume in dB and pitch in semitones, each with a random
    /// range, its playlist and its property blocks (null when unset).
    /// </summary>
    [Serializable]
    public class MPlayable : MObject
    {
        public MAudioProp AudioProp = null;
        public MSpatialProp SpatialProp = null;
        public MAdvancedProp AdvancedProp = null;
        public MRtpcProp RtpcProp = null;

        public List<MPlayableItem> PItems = new List<MPlayableItem>();
        public MUtil.PlayMode Playmode = MUtil.PlayMode.Random;

        public float Volume = 0;
        public float RandomVolume = 0;
        public float Pitch = 0;
        public float RandomPitch = 0;

        /// <summary>
        /// Linear gain of Volume, moved by up to RandomVolume dB either way.
        /// </summary>
        public float GenerateVolume
        {
            get { return MUtil.DecibelToLinear(Volume + UnityEngine.Random.Range(-RandomVolume, RandomVolume)); }
        }

        /// <summary>
        /// Pitch ratio of Pitch, moved by up to RandomPitch semitones either way.
        /// </summary>
        public float GeneratePitch
        {
            get { return MUtil.St2pitch(Pitch + UnityEngine.Random.Range(-RandomPitch, RandomPitch)); }
        }

        /// <summary>
        /// It has an item to play.
        /// </summary>
        public bool CheckTrigger
        {
            get { return PItems != null && PItems.Count > 0; }
        }

        public bool CheckVolume
        {
            get { return MUtil.DecibelToLinear(Volume) > MManager.Config.CullingVolumeLinear; }
        }
    }

    public class MSound : MPlayable { }

    /// <summary>
    /// Plays one of its items, or with PlayMode.Blending all of them.
    /// </summary>
    public class MContainer : MPlayable { }

    /// <summary>
    /// Four items played around the listener: front left, front right, rear left, rear right.
    /// </summary>
    public class MQuadAmbience : MPlayable
    {
        public MPlayableItem FL = new MPlayableItem();
        public MPlayableItem FR = new MPlayableItem();
        public MPlayableItem RL = new MPlayableItem();
        public MPlayableItem RR = new MPlayableItem();
    }

    /// <summary>
    /// Stops the voices of its target when played.
    /// </summary>
    public class MStop : MObject
    {
        public MPlayable Target = null;
        public float FadeOutTime = 0;
    }

    /// <summary>
    /// Event assets; MCoreLogic does not handle them yet.
    /// </summary>
    public class MEvent : MObject
    {
        public class Event
        {
            public enum Events
            {
            }
        }
    }

    /// <summary>
    /// One entry of a playlist: an MObject or an AudioClip, its volume in dB and its RTPCs.
    /// </summary>
    [Serializable]
    public class MPlayableItem
    {
        public UnityEngine.Object Content = null;
        public float Volume = 0;
        public List<MModulationItem> Rtpc = new List<MModulationItem>();

        /// <summary>
        /// Returns a handle that is not playing yet; the caller places and plays it.
        /// </summary>
        public MHandle Trigger(Vector3 position, float volume, float pitch, bool loop, float spatialBlend, UnityEngine.Audio.AudioMixerGroup mixerGroup)
        {
            MInstance instance;
            if (Content is MObject)
            {
                instance = MCoreLogic.Trigger(Content as MObject, position, volume);
            }
            else
            {
                instance = MCoreLogic.RunClip(Content as AudioClip, position, MPoolManager.Instance.GetInstance(0), volume, loop, spatialBlend, mixerGroup);
            }

            MHandle handle = new MHandle(instance);
            handle.SetPitch(pitch);
            return handle;
        }
    }

    [Serializable]
    public class MModulationItem
    {
        public MRtpcManager.Parameters Input = MRtpcManager.Parameters.NONE;
        public MRtpcManager.Targets Output = MRtpcManager.Targets.volume;
        public int RtpcHash = 0;
        public AnimationCurve Curve = null;
        /// <summary>
        /// Read once when the voice starts.
        /// </summary>
        public bool TriggerOnly = false;
    }
}
