// Stand-in of the Unity engine (the host): audio components keep their settings and a play
// position that the frame loop advances. No sound is made.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            AudioClip clip = new AudioClip();
            clip.name = name;
            clip.length = (float)lengthSamples / frequency;
            return clip;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1;
        public float pitch { get; set; } = 1;
        public bool loop { get; set; }
        public float time { get; set; }
        public bool isPlaying { get; private set; }
        public float spatialBlend { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float panStereo { get; set; }
        public bool spatialize { get; set; }
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1;
        public float reverbZoneMix { get; set; } = 1;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public bool playOnAwake { get; set; } = true;

        public AudioSource()
        {
            EngineLoop.Sources.Add(this);
        }

        public void Play()
        {
            isPlaying = clip != null;
        }

        public void Stop()
        {
            isPlaying = false;
            time = 0;
        }

        /// <summary>
        /// Time grows by deltaTime × pitch; at the clip's end it wraps when looping, else stops.
        /// </summary>
        internal void Advance(float deltaTime)
        {
            if (!isPlaying)
                return;
            time += deltaTime * pitch;
            if (time < clip.length)
                return;
            if (loop)
                time %= clip.length;
            else
                Stop();
        }
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000;
        public float lowpassResonanceQ { get; set; } = 1;
    }

    public sealed class AudioHighPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000;
        public float highpassResonanceQ { get; set; } = 1;
    }

    public sealed class AudioListener : Behaviour { }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
