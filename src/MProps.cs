using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace Caldavo
{
    /// <summary>
    /// A property block applies where ParentOverride is set; the deepest such level of a
    /// trigger's hierarchy wins.
    /// </summary>
    [Serializable]
    public class MAudioProp
    {
        public bool ParentOverride = true;
        public bool Looping = false;
        public AudioMixerGroup MixerGroup = null;
    }

    [Serializable]
    public class MSpatialProp
    {
        public enum SpatialMode
        {
            _3D,
            _3DPoint
        }

        public bool ParentOverride = true;
        public SpatialMode spatialMode = SpatialMode._3D;
        public float SpatialBlend = 1f;
        public float Pan = 0f;
        public float PanDepth = 1f;
        public MDistanceAttenuation.Rolloff RollOff = MDistanceAttenuation.Rolloff.Logarithmic;
        public AnimationCurve CustomRollOff = null;
        public float MinDistance = 1f;
        public float MaxDistance = 50f;
        public bool Hrtf = false;
        public bool ForceToPoint = false;
    }

    [Serializable]
    public class MAdvancedProp
    {
        public bool ParentOverride = true;
        /// <summary>
        /// Lower is more important.
        /// </summary>
        public byte Priority = 128;
        /// <summary>
        /// 0 is no limit.
        /// </summary>
        public int MaxVoices = 0;
        public bool DestroyOldest = false;
        public float FadeInTime = 0f;
        public float FadeOutTime = 0f;
        public bool Lpf = false;
        public float LpfFrequency = 22000f;
        public float LpfQ = 1f;
        public bool Hpf = false;
        public float HpfFrequency = 10f;
        public float HpfQ = 1f;
        public float Spread = 0f;
        public float DopplerLevel = 1f;
        public float ReverbZoneMix = 1f;
        public bool BypassFx = false;
        public bool BypassListenerFx = false;
        public bool IgnoreListenerPause = false;
        public bool IgnoreListenerVolume = false;
        public MPlayableItem LeadInAction = null;
        public MPlayableItem FollowAction = null;
    }

    [Serializable]
    public class MRtpcProp
    {
        public List<MModulationItem> Items = new List<MModulationItem>();
    }

    //-------------------------------------------------------
    //CaldavoClass: MDistanceAttenuation
    //Responsibility: volume over distance to the listener
    //-------------------------------------------------------
    public static class MDistanceAttenuation
    {
        public enum Rolloff
        {
            Logarithmic,
            Linear,
            Custom
        }

        /// <summary>
        /// 1 inside min; beyond it min / distance for Logarithmic, a straight fall to 0 at max
        /// for Linear, and the curve over (distance - min) / (max - min) for Custom. Distances past
        /// max count as max.
        /// </summary>
        public static float VolumeFactor(double distance, double min, double max, Rolloff rolloff, AnimationCurve curve)
        {
            if (distance <= min)
            {
                return 1f;
            }
            distance = Math.Min(distance, max);
            float t = (float)((distance - min) / (max - min));

            switch (rolloff)
            {
                case Rolloff.Linear:
                    return 1f - t;
                case Rolloff.Custom:
                    return curve != null ? Mathf.Clamp01(curve.Evaluate(t)) : 1f - t;
                default:
                    return (float)(min / distance);
            }
        }

        public static double DistanceToListener(float x, float y, float z)
        {
            return Vector3.Distance(new Vector3(x, y, z), MListener.Instance.ListenerGameObject.transform.position);
        }
    }
}
