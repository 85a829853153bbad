/*
 * Wraps one AudioSource and a low-pass and high-pass filter that Init adds to the same object;
 * Init must run first, since every property and playback call reads those fields. Most properties
 * pass straight through to the source or the filters. Volume is kept apart and multiplied by the
 * fade level in ApplyVolume. FadeIn and FadeOut only set a direction and a duration; Update then
 * advances the fade each frame. A finished fade-in just ends, while a finished fade-out hands
 * control to the child's StopAndPool.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace Caldavo
{
    //-------------------------------------------------------
    //CaldavoClass: MAudioSourceController
    //Responsibility: drives the AudioSource and filters of one MChild, with its fades
    //-------------------------------------------------------
    public class MAudioSourceController : MonoBehaviour
    {
        /// <summary>
        /// Update calls StopAndPool on this child when a fade-out ends, so it must be set before
        /// FadeOut is used.
        /// </summary>
        public MChild Child;

        private AudioSource _source;
        private AudioLowPassFilter _lpf;
        private AudioHighPassFilter _hpf;
        /// <summary>
        /// The volume set; the source plays it times the fade's level.
        /// </summary>
        private float _volume = 1f;
        /// <summary>
        /// 1 while fading in, -1 while fading out, 0 otherwise.
        /// </summary>
        private int _fadeDirection;
        private float _fadeTime;
        private float _fadeElapsed;

        public void Init()
        {
            _source = gameObject.AddComponent<AudioSource>();
            // With this off, the source stays silent until Play or UnPause.
            _source.playOnAwake = false;
            _lpf = gameObject.AddComponent<AudioLowPassFilter>();
            _hpf = gameObject.AddComponent<AudioHighPassFilter>();
        }

        #region Properties
        public Transform Transform { get { return transform; } }
        public bool IsPlaying { get { return _source.isPlaying; } }
        public AudioClip Clip { get { return _source.clip; } set { _source.clip = value; } }
        /// <summary>
        /// The setter reapplies the volume, so a change made during a fade keeps the fade's current
        /// level.
        /// </summary>
        public float Volume { get { return _volume; } set { _volume = value; ApplyVolume(); } }
        public float Pitch { get { return _source.pitch; } set { _source.pitch = value; } }
        public bool Loop { get { return _source.loop; } set { _source.loop = value; } }
        public float SpatialBlend { get { return _source.spatialBlend; } set { _source.spatialBlend = value; } }
        public AudioMixerGroup MixerGroup { get { return _source.outputAudioMixerGroup; } set { _source.outputAudioMixerGroup = value; } }
        public float Pan { get { return _source.panStereo; } set { _source.panStereo = value; } }
        public bool Hrtf { get { return _source.spatialize; } set { _source.spatialize = value; } }
        public float Spread { get { return _source.spread; } set { _source.spread = value; } }
        public float Doppler { get { return _source.dopplerLevel; } set { _source.dopplerLevel = value; } }
        public float ReverbZoneMix { get { return _source.reverbZoneMix; } set { _source.reverbZoneMix = value; } }
        public bool BypassFx { get { return _source.bypassEffects; } set { _source.bypassEffects = value; } }
        public bool BypassEarFx { get { return _source.bypassListenerEffects; } set { _source.bypassListenerEffects = value; } }
        public bool BypassEarPause { get { return _source.ignoreListenerPause; } set { _source.ignoreListenerPause = value; } }
        public bool BypassEarVolume { get { return _source.ignoreListenerVolume; } set { _source.ignoreListenerVolume = value; } }
        public float SourcePosition { get { return _source.time; } set { _source.time = value; } }
        public float LpfFreq { get { return _lpf.cutoffFrequency; } set { _lpf.cutoffFrequency = value; } }
        public float LpfQ { get { return _lpf.lowpassResonanceQ; } set { _lpf.lowpassResonanceQ = value; } }
        public float HpfFreq { get { return _hpf.cutoffFrequency; } set { _hpf.cutoffFrequency = value; } }
        public float HpfQ { get { return _hpf.highpassResonanceQ; } set { _hpf.highpassResonanceQ = value; } }
        #endregion

        public void Play()
        {
            _source.Play();
        }

        /// <summary>
        /// Stops at once and drops any fade.
        /// </summary>
        public void Stop()
        {
            // Clearing the direction first makes ApplyVolume restore the full set volume, so a
            // later Play does not start at a faded level.
            _fadeDirection = 0;
            ApplyVolume();
            _source.Stop();
        }

        public void UnPause(float playbackTime)
        {
            // The time is set before Play so playback resumes from the given second.
            _source.time = playbackTime;
            _source.Play();
        }

        /// <summary>
        /// The volume rises from 0 to the set volume over time seconds.
        /// </summary>
        public void FadeIn(float time)
        {
            StartFade(1, time);
        }

        /// <summary>
        /// The volume falls to 0 over time seconds; then the source stops and the child goes back
        /// to its pool.
        /// </summary>
        public void FadeOut(float time)
        {
            StartFade(-1, time);
        }

        private void StartFade(int direction, float time)
        {
            _fadeDirection = direction;
            _fadeTime = time;
            _fadeElapsed = 0f;
            // Applying at once puts a fade-in at 0 and a fade-out at full volume in the same frame
            // the fade starts.
            ApplyVolume();
        }

        private void ApplyVolume()
        {
            // With volume 0.8, fade time 2 and 0.5 s elapsed, the level is 0.25, giving 0.2 while
            // fading in and 0.6 while fading out.
            float level = _fadeDirection == 0 ? 1f : Mathf.Clamp01(_fadeElapsed / _fadeTime);
            _source.volume = _volume * (_fadeDirection < 0 ? 1f - level : level);
        }

        void Update()
        {
            if (_fadeDirection == 0)
            {
                return;
            }

            _fadeElapsed += Time.deltaTime;
            // A 1 s fade with 0.25 s frames is done on the fourth Update.
            bool done = _fadeElapsed >= _fadeTime;
            if (_fadeDirection > 0)
            {
                if (done)
                {
                    // The direction is cleared before the last ApplyVolume, so a fade-in lands
                    // exactly on the set volume.
                    _fadeDirection = 0;
                }
                ApplyVolume();
            }
            else if (done || !_source.isPlaying)
            {
                // A source that stops by itself during a fade-out, for example at the clip's end,
                // is pooled as if the fade had finished.
                Child.StopAndPool();
            }
            else
            {
                ApplyVolume();
            }
        }
    }
}
