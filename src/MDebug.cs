using UnityEngine;
#pragma warning disable 0414
namespace Caldavo
{
    /// <summary>
    /// Thin wrappers around Unity's Debug log. LogObject and DebugFilter do nothing, and
    /// DebugFilter always returns false.
    /// </summary>
    public class MDebug
    {
        #region General
        /// <summary>
        /// These fields are not read by any method shown here, which is why warning 0414 is
        /// suppressed.
        /// </summary>
        public static string SoundFilter = string.Empty;
        public static bool BreakOnFilter = false;
        #endregion


        public static void LogObject(string message, MObject soundObject = null, GameObject go = null)
        {

        }

        public static bool DebugFilter(string input, string message = "was filtered for!")
        {


            return false;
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
#pragma warning restore 0414
