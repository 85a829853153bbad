using System.Collections.Generic;
using UnityEngine;

namespace Caldavo
{
    //-------------------------------------------------------
    //CaldavoClass: MUtil
    //Responsibility: shared enums and conversion rules
    //-------------------------------------------------------
    public static class MUtil
    {
        /// <summary>
        /// InTransition comes first: it is the default state of a new poolable.
        /// </summary>
        public enum PoolState
        {
            InTransition,
            Available,
            Active,
            Virtual
        }

        public enum StopMode
        {
            oldest,
            youngest,
            all
        }

        public enum EasingCurve
        {
            linear
        }

        public enum PlayMode
        {
            Random,
            Sequence,
            Blending
        }

        public enum AgeEdgeItem
        {
            Newest,
            Oldest
        }

        /// <summary>
        /// Next item index of each Sequence playable.
        /// </summary>
        private static Dictionary<MPlayable, int> _sequence = new Dictionary<MPlayable, int>();

        /// <summary>
        /// Seconds since start.
        /// </summary>
        public static float Timestamp()
        {
            return Time.time;
        }

        public static float DecibelToLinear(float db)
        {
            return Mathf.Pow(10f, db / 20f);
        }

        public static float St2pitch(float semitones)
        {
            return Mathf.Pow(2f, semitones / 12f);
        }

        public static float GetPanValue(float pan)
        {
            return Mathf.Clamp(pan, -1f, 1f);
        }

        /// <summary>
        /// The rank the pools steal by (higher is stolen first): the base priority while not
        /// stamped, plus one for every second of age once stamped, capped at 255.
        /// </summary>
        public static byte GeneratePriority(byte priority, float timestamp)
        {
            if (timestamp < 0)
            {
                return priority;
            }
            return (byte)Mathf.Clamp(priority + (int)(Timestamp() - timestamp), 0, 255);
        }

        /// <summary>
        /// Index of the item to play, -1 when there is none. Sequence walks the items in turn,
        /// the other modes pick one at random.
        /// </summary>
        public static int PlaylistLogic(MPlayable input)
        {
            int count = input.PItems.Count;
            if (count == 0)
            {
                return -1;
            }
            if (input.Playmode != PlayMode.Sequence)
            {
                return Random.Range(0, count);
            }

            int index;
            _sequence.TryGetValue(input, out index);
            _sequence[input] = (index + 1) % count;
            return index % count;
        }
    }
}
