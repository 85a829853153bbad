using System.Collections.Generic;

namespace Caldavo.Extended
{
    /// <summary>
    /// Instance helpers for handles, lead-in and follow actions and flat panning.
    /// </summary>
    public static class CaldavoExtension
    {
        public static MInstance GetInstance(MHandle handle)
        {
            return handle._instance;
        }

        /// <summary>
        /// Moves the source's voices, with their RTPC lists, into target; the emptied source goes
        /// back to its pool.
        /// </summary>
        public static void MergeInstance(this MInstance target, MInstance source)
        {
            if (source == null || source == target)
            {
                return;
            }

            for (int i = source._voices.Count - 1; i >= 0; i--)
            {
                MVoice voice = source._voices[i];
                List<MModulationItem> rtpcs;
                source._rtpcs.TryGetValue(voice, out rtpcs);
                source._voices.RemoveAt(i);
                source._rtpcs.Remove(voice);
                MRtpcManager.Instance.RemoveVoice(voice);

                target.AddVoice(voice, rtpcs);
                // A target that plays already registers the moved RTPCs itself, as Play would.
                if (rtpcs != null && target.Status != MUtil.PoolState.InTransition)
                {
                    MRtpcManager.Instance.AddVoice(voice, target, rtpcs);
                }
            }

            source.Pool();
        }

        /// <summary>
        /// The voice with the most of its clip left; null when there is none.
        /// </summary>
        public static MVoice GetLongestVoice(MInstance instance)
        {
            MVoice longest = null;
            for (int i = 0; i < instance._voices.Count; i++)
            {
                MVoice voice = instance._voices[i];
                if (longest == null || voice.Clip.length - voice.PlaybackPosition > longest.Clip.length - longest.PlaybackPosition)
                {
                    longest = voice;
                }
            }
            return longest;
        }

        /// <summary>
        /// With subscribe, the instance also updates its position whenever the listener moves.
        /// </summary>
        public static void SetPositioningOverride(this MInstance instance, MInstance.PositionAction action, bool subscribe)
        {
            instance.PositioningOverride = action;
            if (subscribe)
            {
                MListener.CameraPositionChanged += instance.SimpleUpdatePosition;
            }
        }
    }
}
