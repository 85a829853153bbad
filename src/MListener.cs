using UnityEngine;

namespace Caldavo
{
    /// <summary>
    /// Knows the object that hears and tells when it has moved.
    /// </summary>
    public class MListener : MonoBehaviour
    {
        public delegate bool PositionAction();

        public static MListener Instance { get; private set; }

        /// <summary>
        /// Called once a frame while the listener has moved since the last frame.
        /// </summary>
        public static PositionAction CameraPositionChanged;

        /// <summary>
        /// The main camera's object, else the AudioListener's.
        /// </summary>
        public GameObject ListenerGameObject;

        private Vector3 _lastPosition;

        void Awake()
        {
            Instance = this;
            Camera cam = Camera.main;
            ListenerGameObject = cam != null ? cam.gameObject : FindObjectOfType<AudioListener>().gameObject;
            _lastPosition = ListenerGameObject.transform.position;
        }

        void Update()
        {
            Vector3 position = ListenerGameObject.transform.position;
            if (position == _lastPosition)
            {
                return;
            }
            _lastPosition = position;
            if (CameraPositionChanged != null)
            {
                CameraPositionChanged();
            }
        }
    }
}
