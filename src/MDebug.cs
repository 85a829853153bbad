using UnityEngine;

namespace Caldavo
{
    /// <summary>
    /// Thin wrappers around Unity's Debug log. While SoundFilter is set, DebugFilter and LogObject
    /// speak only of the sounds whose names contain it.
    /// </summary>
    public class MDebug
    {
        #region General
        /// <summary>
        /// Part of a sound's name to debug; empty debugs every sound. BreakOnFilter pauses the
        /// editor (Debug.Break) whenever DebugFilter matches.
        /// </summary>
        public static string SoundFilter = string.Empty;
        public static bool BreakOnFilter = false;
        #endregion


        public static void LogObject(string message, MObject soundObject = null, GameObject go = null)
        {
            string soundName = soundObject != null ? soundObject.name : string.Empty;
            if (!string.IsNullOrEmpty(SoundFilter) && !soundName.Contains(SoundFilter))
            {
                return;
            }

            Debug.Log(message + " (sound: " + soundName + ", object: " + (go != null ? go.name : string.Empty) + ")");
        }

        public static bool DebugFilter(string input, string message = "was filtered for!")
        {
            if (string.IsNullOrEmpty(SoundFilter) || !input.Contains(SoundFilter))
            {
                return false;
            }

            Debug.Log(input + " " + message);
            if (BreakOnFilter)
            {
                Debug.Break();
            }
            return true;
        }


        #region HelperFuntions
        public static void Log(object message)
        {
            Debug.Log(message);
        }

        public static void LogWarning(object message)
        {
            Debug.LogWarning(message);
        }

        public static void LogError(object message)
        {
            Debug.LogError(message);
        }
        #endregion
    }
}
