using UnityEngine;

namespace Caldavo
{
    /// <summary>
    /// Project settings; the defaults work without an asset.
    /// </summary>
    public class MConfig : ScriptableObject
    {
        public static bool DebugMode = false;
        public static bool VerboseLogging = false;

        /// <summary>
        /// Voices at or below this linear volume go virtual.
        /// </summary>
        public float CullingVolumeLinear = 0.001f;
        public bool Spatial2D = false;
        public bool EnableChildActions = true;
        public bool EnableInstanceUpdates = true;
        public float PanDebth = 1f;
        public int MinVoiceCount = 16;
        public int MaxVoiceCount = 32;
        public int VoiceBuffer = 8;
        public float DistanceFactor = 1f;
        public bool DynamicDistanceFactor = false;
        public AnimationCurve FlatPanningDebth = AnimationCurve.Linear(0, 0, 1, 1);
    }
}
