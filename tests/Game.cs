using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Xunit;

// The runtime's singletons are static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Caldavo.Tests
{
    /// <summary>
    /// A new scene for each test: a main camera (the listener) at the origin, and MManager
    /// started on a GameObject as a game starts it.
    /// </summary>
    static class Game
    {
        public static MConfig Start(System.Action<MConfig> configure = null)
        {
            EngineLoop.Reset();
            // Statics outlive a scene in this process; a new scene starts them anew.
            typeof(MPoolManager).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            typeof(MInstance).GetField("_panDepth", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, -1f);
            MListener.CameraPositionChanged = null;
            MDebug.SoundFilter = string.Empty;
            MDebug.BreakOnFilter = false;
            Extended.MFlatPanning.DynamicDistanceFactor = 1;

            new GameObject("Main Camera").AddComponent<Camera>();
            GameObject audio = new GameObject("Audio");
            audio.SetActive(false);
            MConfig config = ScriptableObject.CreateInstance<MConfig>();
            if (configure != null)
                configure(config);
            audio.AddComponent<MManager>().ConfigAsset = config;
            audio.SetActive(true);
            return config;
        }

        public static void Step(int frames = 1, float deltaTime = 0.1f)
        {
            for (int i = 0; i < frames; i++)
                EngineLoop.Step(deltaTime);
        }

        public static MPoolManager Pools { get { return MPoolManager.Instance; } }

        public static AudioClip Clip(float seconds, string name = "clip")
        {
            return AudioClip.Create(name, (int)(seconds * 1000), 1, 1000, false);
        }

        /// <summary>
        /// A 3D sound (logarithmic, min 1, max 50) with one clip of the given length.
        /// </summary>
        public static MSound Sound(float seconds = 10, string name = "clip")
        {
            MSound sound = ScriptableObject.CreateInstance<MSound>();
            sound.name = name;
            sound.SpatialProp = new MSpatialProp();
            sound.PItems.Add(new MPlayableItem { Content = Clip(seconds, name) });
            return sound;
        }

        public static T Asset<T>(params MObject[] items) where T : MPlayable, new()
        {
            T asset = ScriptableObject.CreateInstance<T>();
            foreach (MObject item in items)
                asset.PItems.Add(new MPlayableItem { Content = item });
            return asset;
        }

        public static List<AudioSource> Playing()
        {
            List<AudioSource> playing = new List<AudioSource>();
            foreach (AudioSource source in Object.FindObjectsOfType<AudioSource>())
                if (source.isPlaying)
                    playing.Add(source);
            return playing;
        }

        public static AudioSource Playing(string clip)
        {
            return Playing().Find(s => s.clip.name == clip);
        }

        /// <summary>
        /// Nothing plays and every voice, child and instance is back in its pool.
        /// </summary>
        public static void AssertAllPooled()
        {
            Assert.Empty(Playing());
            Assert.Equal(0, Pools._vActive.Count + Pools._vVirtual.Count);
            Assert.Equal(0, Pools._cActive.Count);
            Assert.Equal(0, Pools._iActive.Count + Pools._iVirtual.Count);
        }
    }
}
