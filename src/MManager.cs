using UnityEngine;

namespace Caldavo
{
    //-------------------------------------------------------
    //CaldavoClass: MManager
    //Responsibility: the start; sets the runtime up and drives it every frame
    //-------------------------------------------------------
    public class MManager : MonoBehaviour
    {
        public delegate void Action();
        public delegate void TimerUpdate(float deltaTime);

        public static MManager Instance { get; private set; }
        public static MConfig Config { get; private set; }
        /// <summary>
        /// Every MChild object is parented to this transform.
        /// </summary>
        public static Transform Transform { get; private set; }
        public static MMixer Mixer { get; private set; }

        /// <summary>
        /// The config asset; a new MConfig with its defaults is used when none is set.
        /// </summary>
        public MConfig ConfigAsset = null;

        /// <summary>
        /// Called every frame with the frame's deltaTime; instances subscribe while they play.
        /// </summary>
        public event TimerUpdate TimerUpdates;

        /// <summary>
        /// The pool manager reads Instance and Config, so they are set before it is created.
        /// </summary>
        void Awake()
        {
            Instance = this;
            Config = ConfigAsset != null ? ConfigAsset : ScriptableObject.CreateInstance<MConfig>();
            Transform = transform;
            Mixer = new MMixer(Config);
            new MRtpcManager();
            new MPoolManager();
            MPoolManager.Instance.EnsureBuffers();

            if (MListener.Instance == null)
            {
                gameObject.AddComponent<MListener>();
            }
            if (MDelay.Instance == null)
            {
                gameObject.AddComponent<MDelay>();
            }
        }

        void Update()
        {
            if (TimerUpdates != null)
            {
                TimerUpdates(Time.deltaTime);
            }
            MPoolManager.Instance.Update();
            MRtpcManager.Instance.Update();
            Mixer.Update();
        }
    }
}
