using UnityEngine;

namespace Caldavo
{
    /// <summary>
    /// Runs the delayed starts of MObject as coroutines.
    /// </summary>
    public class MDelay : MonoBehaviour
    {
        public static MDelay Instance { get; private set; }

        void Awake()
        {
            Instance = this;
        }
    }
}
