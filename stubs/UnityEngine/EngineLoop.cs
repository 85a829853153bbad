// Stand-in of the Unity engine (the host): the frame loop. Unity runs it itself; here the
// example and the tests drive it with EngineLoop.Step.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float _seconds;

        public WaitForSeconds(float seconds)
        {
            _seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    /// <summary>
    /// The host's own part, not a Unity API: one Step is one frame.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<AudioSource> Sources = new List<AudioSource>();
        private static readonly List<Coroutine> _coroutines = new List<Coroutine>();

        internal class Coroutine
        {
            public MonoBehaviour Owner;
            public IEnumerator Routine;
            public float ResumeAt;

            public Coroutine(MonoBehaviour owner, IEnumerator routine)
            {
                Owner = owner;
                Routine = routine;
            }
        }

        /// <summary>
        /// Advances time and every playing AudioSource with it, calls Start once then Update on
        /// live behaviours, resumes coroutines whose wait is over, and renders every camera.
        /// </summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            foreach (AudioSource s in Sources.ToArray())
            {
                if (s != null)
                    s.Advance(deltaTime);
            }

            foreach (MonoBehaviour b in Behaviours.ToArray())
            {
                if (b == null || !b._awake || !b.enabled || !b.gameObject.activeSelf)
                    continue;
                if (!b._started)
                {
                    b._started = true;
                    b.SendMessage("Start");
                }
                b.SendMessage("Update");
            }

            foreach (Coroutine c in _coroutines.ToArray())
            {
                if (c.ResumeAt <= Time.time)
                {
                    _coroutines.Remove(c);
                    Run(c);
                }
            }

            foreach (Camera camera in Object.FindObjectsOfType<Camera>())
                camera.Render();
        }

        /// <summary>
        /// Destroys every object and forgets every behaviour, coroutine and drawing: a new scene.
        /// Time runs on.
        /// </summary>
        public static void Reset()
        {
            foreach (GameObject go in Objects.ToArray())
                Object.Destroy(go);
            Behaviours.Clear();
            Sources.Clear();
            _coroutines.Clear();
            Gizmos.Drawn.Clear();
            Debug.Messages.Clear();
        }

        internal static void Run(Coroutine c)
        {
            if (c.Owner == null || !c.Routine.MoveNext())
                return;
            WaitForSeconds wait = c.Routine.Current as WaitForSeconds;
            c.ResumeAt = wait != null ? Time.time + wait._seconds : Time.time;
            _coroutines.Add(c);
        }
    }
}
