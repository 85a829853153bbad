/*
 * Turns a playable object tree into one playing instance. A public Trigger call first records
 * where the sound goes: a parent transform, a world position, or 2D panning. InternalTrigger then
 * clears the shared state, and RunLogic walks the object, recursing through containers into
 * sounds. Each visited playable sits on _soundHierarchy while it runs, and the Accum helpers read
 * that stack to merge spatial, filter, fade and mixer settings for each pooled voice. All voices
 * are gathered into the static _returnInstance, which ReturnInstance finally places, pans and
 * scales; every trigger overwrites this shared static state.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace Caldavo
{
    public static class MCoreLogic
    {
        #region Variables
        /// <summary>
        /// Index of the top of _soundHierarchy: -1 when empty and 0 with only the root pushed.
        /// HierarchyAdd and HierarchyRemove raise and lower it together with the list.
        /// </summary>
        private static int _hierarchyLevel = -1;
        /// <summary>
        /// Set only by Trigger2D. When true, RunSound skips spatial accumulation and takes pan and
        /// depth from GetPan instead.
        /// </summary>
        private static bool _2Dplayback = false;

        /// <summary>
        /// The instance filled during one trigger. It is null until SetInstance or RunQuadAmbience
        /// supplies one. HierarchyRemove hands it back to the pool when the root leaves it without
        /// voices.
        /// </summary>
        private static MInstance _returnInstance;
        /// <summary>
        /// Stack of the playables currently being run, with the root at index 0. Contains on it
        /// lets HierarchyAdd refuse an object that is already one of its own ancestors.
        /// </summary>
        private static List<MPlayable> _soundHierarchy;
        /// <summary>
        /// When non-null, ReturnInstance attaches the instance to this transform; otherwise it uses
        /// _audioPosition.
        /// </summary>
        private static Transform _audioParent;
        private static Vector3 _audioPosition;
        #endregion

        #region CorePublicAPI
        /// <summary>
        /// Clears only placement. Trigger2D, SetParent and SetPosition call it before setting their
        /// own placement, so a previous trigger's parent or 2D flag does not carry over.
        /// </summary>
        private static void ResetPosition()
        {
            _audioParent = null;
            _audioPosition = Vector3.zero;
            _2Dplayback = false;
        }

        /// <summary>
        /// Clears the instance and the stack but keeps placement, because the public Trigger
        /// methods set placement before InternalTrigger calls this. The list is allocated once and
        /// then reused.
        /// </summary>
        private static void Reset()
        {
            _returnInstance = null;

            if (_soundHierarchy == null)
            {
                _soundHierarchy = new List<MPlayable>();
            }
            else
            {
                _soundHierarchy.Clear();
            }

            _hierarchyLevel = -1;
        }

        /// <summary>
        /// Delegates to the instance's own Stop, passing the fade time through.
        /// </summary>
        public static void Stop(MInstance input, float fadeOutTime = 0.0f)
        {
            input.Stop(fadeOutTime);
        }

        /// <summary>
        /// Stops the oldest, the youngest or all of the input's voices with the fade; returns
        /// whether any stopped.
        /// </summary>
        public static bool Stop(MPlayable input, MUtil.StopMode stopMode = MUtil.StopMode.all, float fadeOutTime = 0.0f, MUtil.EasingCurve fadeOutCurve = MUtil.EasingCurve.linear)
        {
            // The pool supplies the voices it holds for this playable; an empty result means there
            // is nothing to stop.
            MVoice[] voices = MPoolManager.Instance.GetVoices(input);
            if (voices.Length == 0)
            {
                return false;
            }

            // For oldest and youngest, the loop only selects a voice by TimeStamp, starting from
            // the first one. Ties keep the earlier entry because the comparisons are strict. For
            // example, stamps 5, 3, 3 in oldest mode pick the voice at index 1.
            MVoice target = voices[0];
            for (int i = 0; i < voices.Length; i++)
            {
                switch (stopMode)
                {
                    case MUtil.StopMode.oldest:
                        if (voices[i].TimeStamp < target.TimeStamp)
                            target = voices[i];
                        break;
                    case MUtil.StopMode.youngest:
                        if (voices[i].TimeStamp > target.TimeStamp)
                            target = voices[i];
                        break;
                    case MUtil.StopMode.all:
                        voices[i].Stop(fadeOutTime);
                        break;
                }
            }

            // The single selected voice is stopped only after the whole scan.
            if (stopMode != MUtil.StopMode.all)
            {
                target.Stop(fadeOutTime);
            }
            return true;
        }
        #endregion

        #region CorePlayback
        /// <summary>
        /// Samples the parent's position now; the instance itself is attached to the parent later
        /// in ReturnInstance. A null parent leaves the position at zero. The result is always true.
        /// </summary>
        private static bool SetParent(Transform parent)
        {
            ResetPosition();

            _audioParent = parent;
            if (_audioParent != null)
            {
                _audioPosition = _audioParent.position;
            }
            return true;
        }

        /// <summary>
        /// Clears any parent so that ReturnInstance uses this fixed position; the result is always
        /// true.
        /// </summary>
        private static bool SetPosition(Vector3 position)
        {
            ResetPosition();
            _audioParent = null;
            _audioPosition = position;
            return true;
        }

        /// <summary>
        /// A parent instance is reused instead of asking the pool. Either way the chosen instance
        /// gets a fresh timestamp. Returns false when there is no pool manager or the pool gives no
        /// instance.
        /// </summary>
        private static bool SetInstance(byte priority = 0, MInstance parentInstance = null)
        {
            if (MPoolManager.Instance == null)
            {
                return false;
            }

            if (parentInstance == null)
            {
                _returnInstance = MPoolManager.Instance.GetInstance(priority);
            }
            else
            {
                _returnInstance = parentInstance;
            }

            if (_returnInstance != null)
            {
                _returnInstance.TimeStamp = MUtil.Timestamp();
            }

            return _returnInstance != null;
        }


        /// <summary>
        /// The pan value reaches only the instance through ReturnInstance; each voice's own pan
        /// comes from GetPan, because _2Dplayback is set.
        /// </summary>
        public static MInstance Trigger2D(MObject input, float panning = 0.0f, float volume = 1.0f, float param = -1)
        {
            ResetPosition();
            _2Dplayback = true;

            return InternalTrigger(input, panning, volume, param);
        }

        /// <summary>
        /// Positional triggers always pass pan 0 to the instance.
        /// </summary>
        public static MInstance Trigger(MObject input, Transform parent, float volume = 1.0f, float param = -1)
        {
            SetParent(parent);
            return InternalTrigger(input, 0.0f, volume, param);
        }


        public static MInstance Trigger(MObject input, Vector3 position, float volume = 1.0f, float param = -1)
        {
            SetPosition(position);
            return InternalTrigger(input, 0.0f, volume, param);
        }
        #endregion

        #region CoreLogic
        /// <summary>
        /// The order matters. The caller has already set placement, Reset clears the previous
        /// trigger's instance and stack, RunLogic builds the voices, and ReturnInstance places the
        /// result. The caller's volume enters only as RunLogic's factor, multiplied into each
        /// voice, while the instance volume is set to 1. A null input returns null before any state
        /// is touched.
        /// </summary>
        private static MInstance InternalTrigger(MObject input, float pan = 0.0f, float volume = 1.0f, float param = -1)
        {

            if (input == null)
            {
                return null;
            }
            Reset();

            RunLogic(input, volume);

            return ReturnInstance(pan, 1.0f, param);
        }

        /// <summary>
        /// A param below 0, such as the default -1, leaves the instance's InputParameter unchanged.
        /// Returns null when no instance was produced.
        /// </summary>
        private static MInstance ReturnInstance(float pan = 0.0f, float volume = 1.0f, float param = -1)
        {
            if (_returnInstance != null)
            {
                if (_audioParent != null)
                {
                    _returnInstance.SetParent(_audioParent);
                }
                else
                {
                    _returnInstance.SetPosition(_audioPosition);
                }

                if (param >= 0)
                {
                    _returnInstance.InputParameter = param;
                }

                _returnInstance.SetPanning(pan);
                _returnInstance.SetVolume(volume);

                return _returnInstance;
            }

            return null;
        }
        #endregion
        #region Playable

        /// <summary>
        /// Plays a bare clip. Without a parent instance it takes its own pooled instance and starts
        /// it; with a parent instance the voice is only attached, the trigger's placement is kept,
        /// and the caller starts playback.
        /// </summary>
        public static MInstance RunClip(AudioClip clip, Vector3 position, MInstance parentInstance = null, float volume = 1.0f, bool loop = false, float spatialBlend = 1.0f, AudioMixerGroup mixerGroup = null)
        {
            if (clip == null)
            {
                return null;
            }

            // Only a standalone clip sets its own position; under a parent instance, the current
            // trigger's placement is kept.
            if (parentInstance == null)
            {
                SetPosition(position);
            }
            // Without a pool manager or a pooled instance there is nothing to play the clip in.
            if (!SetInstance(0, parentInstance))
            {
                return null;
            }
            // If the pool has no voice, the clip is skipped but the instance is still returned.
            TriggerClip(clip, volume, loop, spatialBlend, mixerGroup);

            if (parentInstance == null)
            {
                _returnInstance.SetPosition(_audioPosition);
                // If the pool refuses to activate the instance, it is stopped and null is
                // returned.
                if (MPoolManager.Instance.SetInstanceActive(_returnInstance))
                {
                    _returnInstance.Play();
                }
                else
                {
                    _returnInstance.Stop();
                    _returnInstance = null;
                }
            }

            return _returnInstance;
        }

        /// <summary>
        /// Takes a voice at priority 0 and fills it with fixed defaults: pitch 1, logarithmic
        /// rolloff, distance 1 to 50, no fades, pan 0, open filters and reverb mix 1. No stack
        /// accumulation is done here.
        /// </summary>
        private static void TriggerClip(AudioClip clip, float volume = 1.0f, bool loop = false, float spatialBlend = 1.0f, AudioMixerGroup mixerGroup = null)
        {
            MVoice voice = MPoolManager.Instance.GetVoice(0);
            if (voice == null)
            {
                return;
            }
            _returnInstance.AddVoice(voice);
            voice.SetProperties(clip, volume, 1.0f, loop, spatialBlend, mixerGroup, MDistanceAttenuation.Rolloff.Logarithmic,
                null, 1, 50, 0.0f, 0.0f, 0.0f, 1.0f, false, 0.0f, 1.0f, 22000.0f, 1.0f, 10.0f, 1.0f, 1.0f);
        }
        #endregion

        #region SoundTypes
        /// <summary>
        /// Dispatches on the object's runtime type. A call whose accumulated volume factor is below
        /// the culling threshold is dropped before the probability roll. For example, with a
        /// threshold of 0.1, a container factor of 0.5 times an item gain of 0.1 gives 0.05, so
        /// that item is never started.
        /// </summary>
        private static void RunLogic(MObject input, float volumeFactor = 1.0f, float pitchFactor = 1.0f)
        {
            if (input == null)
            {
                return;
            }

            if (MManager.Instance != null && volumeFactor < MManager.Config.CullingVolumeLinear)
            {
                return;
            }

            // Probability is taken as a percentage; 100 or more always plays. Random.Range(int,
            // int) rolls 0 to 99, so a probability of 0 never passes and 50 passes 50 times in 100.
            if (input.Probability >= 100 || Random.Range(0, 100) < input.Probability)
            {
                // Sounds and containers must also pass their own CheckTrigger and CheckVolume
                // gates; quad ambiences skip these gates.
                if (input is MSound)
                {
                    var temp = input as MSound;

                    if (temp.CheckTrigger && temp.CheckVolume)
                    {
                        RunSound(temp, volumeFactor, pitchFactor);
                    }
                }
                else if (input is MContainer)
                {
                    var temp = input as MContainer;

                    if (temp.CheckTrigger && temp.CheckVolume)
                    {
                        RunContainer(temp, volumeFactor, pitchFactor);
                    }
                }
                else if (input is MQuadAmbience)
                {
                    RunQuadAmbience(input as MQuadAmbience, volumeFactor, pitchFactor);
                }
                else if (input is MStop)
                {
                    var temp = input as MStop;

                    if (temp.Target != null)
                    {
                        // Stops every voice of the target with its fade, whatever is on the stack.
                        Stop(temp.Target, MUtil.StopMode.all, temp.FadeOutTime, MUtil.EasingCurve.linear);
                    }
                }
                else if (input is MEvent)
                {
                    Debug.LogWarning("MEvent handeling not yet implemented!");
                }
            }
        }


        /// <summary>
        /// Pushes the sound, takes a pooled voice, picks a clip by the playlist rule, merges
        /// properties from the stack, and adds the voice to _returnInstance. Every exit after the
        /// push pops the sound again. Returns the voice, or null when none was made.
        /// </summary>
        private static MVoice RunSound(MSound input, float volumeFactor = 1.0f, float pitchFactor = 1.0f)
        {
            MVoice voice = null;

            // When the push succeeded but no instance could be obtained, the sound is already on
            // the stack, so this pop undoes it.
            if (!HierarchyAdd(input))
            {
                HierarchyRemove(input);
                return null;
            }

            if (_returnInstance != null)
            {
                // Default priority is 128 unless the sound's advanced properties give one; the
                // same value is used to fetch and to tag the voice.
                byte prio = 128;

                if (input.AdvancedProp != null)
                {
                    prio = input.AdvancedProp.Priority;
                }

                voice = MPoolManager.Instance.GetVoice(prio);

                if (voice != null)
                {
                    // ParentObject records the root object of this trigger, and ParentSound
                    // records the sound that made the voice.
                    voice.ParentObject = _soundHierarchy[0];
                    voice.ParentSound = input;
                    voice.SetPriority(prio);

                    // -1 means the playlist rule chose no item, so the voice just taken is stopped
                    // again.
                    int index = MUtil.PlaylistLogic(input);

                    if (index == -1)
                    {
                        // The early returns take the sound off the hierarchy stack as the end of
                        // the method does.
                        voice.Stop();
                        HierarchyRemove(input);
                        return null;
                    }

                    AudioClip tempClip = input.PItems[index].Content as AudioClip;

                    if (tempClip == null)
                    {
                        voice.Stop();
                        HierarchyRemove(input);
                        return null;
                    }
                    // The item's gain in decibels is made linear, then multiplied with the sound's
                    // generated volume and the inherited factor. For example, -6 dB (about 0.5)
                    // with a generated volume of 0.8 and a factor of 0.5 gives about 0.2.
                    float playableVolume = MUtil.DecibelToLinear(input.PItems[index].Volume);
                    float volume = input.GenerateVolume * playableVolume * volumeFactor;
                    float pitch = input.GeneratePitch * pitchFactor;

                    #region ExtraProperties
                    bool loop = false;
                    if (input.AudioProp != null)
                    {
                        loop = input.AudioProp.Looping;
                    }

                    float spatialBlend = 1.0f;
                    MDistanceAttenuation.Rolloff rollOff = MDistanceAttenuation.Rolloff.Linear;
                    AnimationCurve curve = null;
                    double minDistance = 1.0f;
                    double maxDistance = 50.0f;
                    float pan = 0.0f;
                    float depth = 1.0f;
                    bool hrtf = false;
                    float spread = 0.0f;
                    float doppler = 1.0f;

                    // Blend is accumulated only for 3D playback; 2D playback keeps 1 here and is
                    // forced to 0 just below.
                    if (!_2Dplayback)
                    {
                        spatialBlend = AccumSpatialBlend();
                    }

                    // A blend under 0.01 counts as 2D unless Config.Spatial2D is set. In that case
                    // pan and depth come from GetPan, and the rolloff, distance, HRTF, spread and
                    // doppler locals keep their defaults.
                    if (_2Dplayback || ((spatialBlend < 0.01f) && !MManager.Config.Spatial2D))
                    {
                        spatialBlend = 0.0f;
                        GetPan(out pan, out depth);
                    }
                    else
                    {
                        rollOff = AccumRolloff();
                        curve = null;
                        if (rollOff == MDistanceAttenuation.Rolloff.Custom)
                        {
                            curve = AccumCustomRolloff();
                        }

                        minDistance = AccumMinDist();
                        maxDistance = AccumMaxDist();
                        hrtf = AccumHrtf();
                        spread = AccumSpread();
                        doppler = AccumDoppler();
                    }

                    // Fades, filters, reverb mix and bypass flags are accumulated for 2D and 3D
                    // alike.
                    float fadeIn = AccumFadeIn();
                    float fadeOut = AccumFadeOut();
                    float lpf = 22000.0f;
                    float lpfQ = 1.0f;
                    float hpf = 10.0f;
                    float hpfQ = 1.0f;
                    // The initial values above are replaced, because both helpers assign their out
                    // parameters, defaults included.
                    AccumLpf(out lpf, out lpfQ);
                    AccumHpf(out hpf, out hpfQ);

                    float reverbMix = AccumReverbMix();

                    bool fx;
                    bool listenerFx;
                    bool pause;
                    bool volumeIgnore;
                    AccumBypassFx(out fx, out listenerFx, out pause, out volumeIgnore);

                    MPlayableItem leadInAction = null;
                    MPlayableItem followAction = null;

                    // Lead-in and follow actions are passed on only when the manager allows child
                    // actions and the action item has content; otherwise both stay null.
                    if (MManager.Instance != null && MManager.Config.EnableChildActions && input.AdvancedProp != null)
                    {
                        if (input.AdvancedProp.LeadInAction != null && input.AdvancedProp.LeadInAction.Content != null)
                        {
                            leadInAction = input.AdvancedProp.LeadInAction;
                        }

                        if (input.AdvancedProp.FollowAction != null && input.AdvancedProp.FollowAction.Content != null)
                        {
                            followAction = input.AdvancedProp.FollowAction;
                        }
                    }

                    #endregion
                    MMixerGroup mixerGroup = null;
                    AudioMixerGroup unityMixerGroup = null;

                    // The sound's own OutputGroup always becomes the MMixerGroup. If that group
                    // has no Unity group, only the Unity group is inherited from the stack, and
                    // the inherited MMixerGroup is discarded.
                    if (input.OutputGroup != null)
                    {
                        mixerGroup = input.OutputGroup;
                        unityMixerGroup = input.OutputGroup.GetGroup();

                        if (unityMixerGroup == null)
                        {
                            MMixerGroup inheritedGroup;
                            AccumMixerGroup(out inheritedGroup, out unityMixerGroup);
                        }
                    }
                    else
                    {
                        AccumMixerGroup(out mixerGroup, out unityMixerGroup);
                    }

                    // Registering the voice with its group also seeds it with the group's current
                    // linear volume.
                    if (mixerGroup != null)
                    {
                        voice.Group = mixerGroup;
                        voice.SetGroupVolume(mixerGroup.VolumeLinear);
                        mixerGroup.AddVoice(voice);
                    }

                    voice.SetProperties(tempClip, volume, pitch, loop, spatialBlend, unityMixerGroup, rollOff, curve, minDistance, maxDistance, fadeIn, fadeOut, pan, depth, hrtf, spread, doppler, lpf, lpfQ, hpf, hpfQ, reverbMix,
                        fx, listenerFx, pause, volumeIgnore, leadInAction, followAction);

                    // RTPC items are gathered over the whole stack and may be null when there are
                    // none.
                    List<MModulationItem> rtpcItems = AccumRtpc();
                    _returnInstance.AddVoice(voice, rtpcItems);
                }
            }

            HierarchyRemove(input);
            return voice;
        }
        #endregion
        #region Container
        /// <summary>
        /// Blending mode plays every item; any other mode plays one item chosen by PlaylistLogic.
        /// Nested objects recurse through RunLogic with the volume multiplied down. Bare clips are
        /// added to the shared instance through RunClip. Lead-in and follow actions are handled
        /// after all the items.
        /// </summary>
        private static void RunContainer(MContainer input, float volumeFactor = 1.0f, float pitchFactor = 1.0f)
        {
            if (!HierarchyAdd(input))
            {
                HierarchyRemove(input);
                return;
            }

            // After a successful push, the top of the stack is this container, so its own
            // generated volume and pitch scale the inherited factors.
            float volume = _soundHierarchy[_hierarchyLevel].GenerateVolume * volumeFactor;
            float pitch = _soundHierarchy[_hierarchyLevel].GeneratePitch * pitchFactor;

            MPlayableItem leadIn = null;
            if (input.AdvancedProp != null && input.AdvancedProp.LeadInAction != null && input.AdvancedProp.LeadInAction.Content != null)
            {
                leadIn = input.AdvancedProp.LeadInAction;
            }

            float itemVolume = 1.0f;
            MUtil.PlayMode playMode = input.Playmode;
            // Blending runs once per item; other modes run exactly once.
            int count = playMode == MUtil.PlayMode.Blending ? input.PItems.Count : 1;

            for (int i = 0; i < count; i++)
            {
                int index = playMode == MUtil.PlayMode.Blending ? i : MUtil.PlaylistLogic(input);

                // A playlist index of -1 yields null content, and the iteration is skipped.
                var obj = index >= 0 ? input.PItems[index].Content : null;
                if (obj is MObject)
                {
                    itemVolume = MUtil.DecibelToLinear(input.PItems[index].Volume);
                    RunLogic(input.PItems[index].Content as MObject, itemVolume * volume, pitch);
                }
                else if (obj is AudioClip)
                {
                    // Creates the shared instance when a clip arrives before any sound has made
                    // one; its priority is accumulated over the stack at that moment.
                    if (EnsureReturnInstance(obj))
                    {
                        itemVolume = MUtil.DecibelToLinear(input.PItems[index].Volume);
                        AudioMixerGroup mixerGroup = null;
                        MMixerGroup mGroup = null;
                        AccumMixerGroup(out mGroup, out mixerGroup);
                        // The clip is attached to the shared instance without starting it. It
                        // inherits only the blend and the mixer group and never loops.
                        RunClip(input.PItems[index].Content as AudioClip, _audioPosition, _returnInstance, itemVolume * volume, false, AccumSpatialBlend(), mixerGroup);
                    }
                }
            }

            // Actions run only when the container has advanced properties and some instance exists
            // after its items.
            if (input.AdvancedProp != null && _returnInstance != null)
            {
                if (leadIn != null)
                {
                    if (leadIn.Content is MSound)
                    {
                        // The lead-in sound runs with default factors of 1, not the container's
                        // volume, and its fades are zeroed afterwards.
                        MVoice tempVoice = RunSound(leadIn.Content as MSound);
                        if (tempVoice != null)
                        {
                            tempVoice.FadeIn = 0.0f;
                            tempVoice.FadeOut = 0.0f;
                        }
                    }

                    if (leadIn.Content is MContainer)
                    {
                        Debug.LogWarning("MContainer LeadIn-Action not supported yet");
                    }

                    if (leadIn.Content is AudioClip)
                    {
                        AudioMixerGroup mixerGroup = null;
                        MMixerGroup mGroup = null;
                        AccumMixerGroup(out mGroup, out mixerGroup);
                        RunClip(leadIn.Content as AudioClip, _audioPosition, _returnInstance, volume, false, AccumSpatialBlend(), mixerGroup);
                    }
                }

                if (input.AdvancedProp.FollowAction != null && input.AdvancedProp.FollowAction.Content != null)
                {
                    // The follow action is handed to the voice that GetLongestVoice selects; with
                    // no voice, the follow content is run at once through RunLogic at the
                    // container's volume and pitch.
                    MVoice tempVoice = Extended.CaldavoExtension.GetLongestVoice(_returnInstance);
                    if (tempVoice != null)
                    {
                        tempVoice.FollowAction = input.AdvancedProp.FollowAction;
                    }
                    else
                    {
                        RunLogic(input.AdvancedProp.FollowAction.Content as MObject, volume, pitch);
                    }
                }
            }

            HierarchyRemove(input);
        }
        #endregion
        #region QuadAmbience
        /// <summary>
        /// Builds its own MQuadInstance with four voices, one per corner clip FL, FR, RL, RR. All
        /// four share the ambience's own audio and spatial properties, with fixed fades of 0.5 in
        /// and 0.8 out. It is never pushed onto the stack, so no Accum helper applies. An existing
        /// instance or stack logs an error and pauses the editor, then execution continues.
        /// </summary>
        private static void RunQuadAmbience(MQuadAmbience input, float volumeFactor = 1.0f, float pitchFactor = 1.0f)
        {
            if (_returnInstance != null || (_soundHierarchy.Count > 0 && _soundHierarchy[0] != null))
            {
                Debug.LogError("Can't nest Quad Ambience (yet)!");
                Debug.Break();
            }

            MQuadInstance instance = new MQuadInstance();

            // Priority is 0 unless advanced properties give one; the rest of the advanced
            // properties are not applied.
            byte prio = input.AdvancedProp != null ? input.AdvancedProp.Priority : (byte)0;

            #region ExtraProps
            if (input.OutputGroup != null)
            {
                // The output group is registered with the mixer, but the voices are routed to the
                // audio properties' Unity group.
                MManager.Mixer.AddGroup(input.OutputGroup);
            }

            var audioProp = input.AudioProp;
            var spatialProp = input.SpatialProp;
            var advancedProp = input.AdvancedProp;
            var rtpcProp = input.RtpcProp;

            // Missing basic properties abort before any voice is taken, so _returnInstance stays
            // null and the trigger returns null.
            if (audioProp == null || spatialProp == null)
            {
                Debug.LogWarning("Check the basic properties of " + input.name);
                return;
            }
            if (advancedProp != null || rtpcProp != null)
            {
                Debug.LogWarning("Check the extra properties of " + input.name);
            }

            float volume = input.GenerateVolume * volumeFactor;

            float pitch = input.GeneratePitch * pitchFactor;
            bool loop = audioProp.Looping;

            float spatialBlend = spatialProp.SpatialBlend;

            AudioMixerGroup mixerGroup = audioProp.MixerGroup;

            MDistanceAttenuation.Rolloff rollOff = spatialProp.RollOff;
            AnimationCurve curve = spatialProp.CustomRollOff;
            double minDistance = spatialProp.MinDistance;
            double maxDistance = spatialProp.MaxDistance;
            float fadeIn = 0.5f;
            float fadeOut = 0.8f;
            bool hrtf = spatialProp.Hrtf;
            #endregion

            List<MVoice> tempVoices = new List<MVoice>();
            // A missing pooled voice skips that corner, so the instance can end up with fewer than
            // four voices.
            for (int i = 0; i < 4; i++)
            {
                MVoice voice = MPoolManager.Instance.GetVoice(prio);
                AudioClip tempClip = null;

                if (voice == null)
                {
                    Debug.LogError("Quad Ambience didn't get a proper child!");
                    continue;
                }
                else
                {
                    tempVoices.Add(voice);
                }

                switch (i)
                {
                    case 0:
                        tempClip = input.FL.Content as AudioClip;
                        break;
                    case 1:
                        tempClip = input.FR.Content as AudioClip;
                        break;
                    case 2:
                        tempClip = input.RL.Content as AudioClip;
                        break;
                    case 3:
                        tempClip = input.RR.Content as AudioClip;
                        break;
                }

                voice.ParentObject = input;
                voice.ParentSound = input;
                voice.SetPriority(prio);
                voice.SetProperties(tempClip, volume, pitch, loop, spatialBlend, mixerGroup, rollOff, curve, minDistance, maxDistance, fadeIn, fadeOut, 0.0f, 1.0f, hrtf, 0.0f, 1.0f, 22000.0f, 1.0f, 10.0f, 1.0f, 1.0f);
            }

            // A short count is only logged; the voices obtained are still used.
            if (tempVoices.Count != 4)
            {
                Debug.LogError("MQaudAmbience has invalid voiec count!");
            }

            instance.SetVoices(tempVoices);
            _returnInstance = instance;
        }
        #endregion 
        #region Hierarchy
        /// <summary>
        /// Refuses an object already on the stack, which would mean a container reaching itself.
        /// Otherwise it pushes the object and makes sure an instance exists.
        /// </summary>
        private static bool HierarchyAdd(MPlayable input)
        {
            if (_soundHierarchy.Contains(input))
            {
                Debug.LogError("Caldavo - Trigger Stackoverflow warning!");
                return false;
            }

            _hierarchyLevel++;
            _soundHierarchy.Add(input);
            return EnsureReturnInstance(input);
        }

        /// <summary>
        /// Only sounds and clips create an instance, so a container is pushed without one, and its
        /// first sound or clip creates it later.
        /// </summary>
        private static bool EnsureReturnInstance(Object input)
        {
            if (_returnInstance == null)
            {
                if (input is MSound || input is AudioClip)
                {
                    if (!SetInstance(AccumPriority()))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Pops the object. When the stack empties and the instance holds no voices, the instance
        /// goes back to the pool and is cleared, so ReturnInstance yields null. Otherwise the
        /// popped object's priority lowers the instance priority when smaller. For example, an
        /// instance at 128 and a popped container at 64 give 64.
        /// </summary>
        private static void HierarchyRemove(MPlayable input)
        {
            if (input == null || !_soundHierarchy.Contains(input))
                return;

            _soundHierarchy.Remove(input);
            _hierarchyLevel--;

            if (_returnInstance != null)
            {
                if (_hierarchyLevel == -1 && _returnInstance.GetVoiceCount() == 0)
                {
                    Debug.LogWarning("MCoreLogic: return instance has no children!");
                    MPoolManager.Instance.SetInstanceAvailable(_returnInstance);
                    _returnInstance = null;
                }
                else
                {
                    if (input.AdvancedProp != null)
                    {
                        var temp = input.AdvancedProp;
                        if (temp != null && temp.Priority < _returnInstance.GetPriority())
                        {
                            _returnInstance.SetPriority(temp.Priority);
                        }
                    }
                }
            }
        }
        #endregion

        #region Accumulator
        /// <summary>
        /// Walks from the top of the stack to the root, starting at 255. It keeps the smallest
        /// priority among levels with ParentOverride, and once the value reaches 0 no level can
        /// change it. For example, overriding levels at 200 and 50 give 50; with no overriding
        /// level the result is 255.
        /// </summary>
        private static byte AccumPriority()
        {
            byte priority = byte.MaxValue;

            for (int i = _hierarchyLevel; i >= 0; i--)
            {
                if (priority != 0)
                {
                    if (_soundHierarchy[i].AdvancedProp != null)
                    {
                        if (_soundHierarchy[i].AdvancedProp.Priority <= priority && _soundHierarchy[i].AdvancedProp.ParentOverride)
                        {
                            priority = _soundHierarchy[i].AdvancedProp.Priority;
                        }
                    }
                }
            }

            return priority;
        }

        /// <summary>
        /// The deepest level whose spatial properties override decides; the result is false without
        /// one.
        /// </summary>
        private static bool AccumForcePoint()
        {
            for (int i = _hierarchyLevel; i >= 0; i--)
            {
                if (_soundHierarchy[i].SpatialProp != null)
                {
                    if (_soundHierarchy[i].SpatialProp.ParentOverride)
                    {
                        return _soundHierarchy[i].SpatialProp.ForceToPoint;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The deepest overriding level sets all four flags together; with none, all four are
        /// false.
        /// </summary>
        private static void AccumBypassFx(out bool fx, out bool listener, out bool pause, out bool volume)
        {
            fx = listener = pause = volume = false;

            for (int i = _hierarchyLevel; i >= 0; i--)
            {
                if (_soundHierarchy[i].AdvancedProp != null)
                {
                    if (_soundHierarchy[i].AdvancedProp.ParentOverride)
                    {
                        fx = _soundHierarchy[i].AdvancedProp.BypassFx;
                        listener = _soundHierarchy[i].AdvancedProp.BypassListenerFx;
                        pause = _soundHierarchy[i].AdvancedProp.IgnoreListenerPause;
                        volume = _soundHierarchy[i].AdvancedProp.IgnoreListenerVolume;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// The deepest overriding level decides even with its filter off, in which case the open
        /// defaults of 22000 Hz and Q 1 remain and higher levels are not consulted.
        /// </summary>
        private static void AccumLpf(out float freq, out float q)
        {
            freq = 22000.0f;
            q = 1.0f;

            for (int i = _hierarchyLevel; i >= 0; i--)
            {
                if (_soundHierarchy[i].AdvancedProp != null)
                {
                    if (_soundHierarchy[i].AdvancedProp.ParentOverride)
                    {
                        if (_soundHierarchy[i].AdvancedProp.Lpf)
                        {
                            freq = _soundHierarchy[i].AdvancedProp.LpfFrequency;
                            q = _soundHierarchy[i].AdvancedProp.LpfQ;
                        }
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// The same rule as the low-pass filter, with an open default of 10 Hz and Q 1.
        /// </summary>
        private static void AccumHpf(out float freq, out float q)
        {
            freq = 10.0f;
            q = 1.0f;

            for (int i = _hierarchyLevel; i >= 0; i--)
            {
                if (_soundHierarchy[i].AdvancedProp != null)
                {
                    if (_soundHierarchy[i].AdvancedProp.ParentOverride)
                    {
                        if (_soundHierarchy[i].AdvancedProp.Hpf)
                        {
                            freq = _soundHierarchy[i].AdvancedProp.HpfFrequency;
                            q = _soundHierarchy[i].AdvancedProp.HpfQ;
                        }
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// The deepest overriding spatial level decides; the result is false without one.
        /// </summary>
        private static bool AccumHrtf()
        {
            for (int i = _hierarchyLevel; i >= 0; i--)
            {
                if (_soundHierarchy[i].SpatialProp != null)
                {
                    if (_soundHierarchy[i].SpatialProp.ParentOverride)
                    {
                        return _soundHierarchy[i].SpatialProp.Hrtf;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Multiplies the blends of every overriding level from the root down. A _3DPoint mode at
        /// any level forces 0, and the next pass ends the walk. With no overriding level the result
        /// is 0, not 1. For example, a root at 0.5 and a sound at 0.8 give 0.4.
        /// </summary>
        private static float AccumSpatialBlend()
        {
            float value = 1.0f;
            bool done = false;

            for (int i = 0; i <= _hierarchyLevel; i++)
            {
                if (value <= 0.0f)
                {
                    break;
                }

                if (_soundHierarchy[i].SpatialProp != null)
                {
                    if (_soundHierarchy[i].SpatialProp.ParentOverride)
                    {
                        if (_soundHierarchy[i].SpatialProp.spatialMode == MSpatialProp.SpatialMode._3DPoint)
                        {
                            value = 0.0f;
                        }
                        else
                        {
                            value *= _soundHierarchy[i].SpatialProp.SpatialBlend;
                        }
                        done = true;
                    }
                }
            }

            if (!done)
            {
                value = 0.0f;
            }

            return Mathf.Clamp01(value);
        }

        /// <summary>
        /// Unlike most helpers, this one searches from the root, so the highest overriding level
        /// supplies pan and depth. Without one, pan is 0 and depth is 1.
        /// </summary>
        private static void GetPan(out float pan, out float depth)
        {
            pan = 0.0f;
            depth = 1.0f;

            for (int i = 0; i <= _hierarchyLevel; i++)
            {
                if (_soundHierarchy[i].SpatialProp != null)
                {
                    if (_soundHierarchy[i].SpatialProp.ParentOverride)
                    {
                        pan = _soundHierarchy[i].SpatialProp.Pan;
                        depth = _soundHierarchy[i].SpatialProp.PanDepth;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Runs from the root down and later levels overwrite earlier ones, so the deepest
        /// overriding value wins; the result is clamped to 0 through 360.
        /// </summary>
        private static float AccumSpread()
        {
            float spread = 0.0f;

            for (int i = 0; i <= _hierarchyLevel; i++)
            {
                if (_soundHierarchy[i].AdvancedProp != null)
                {
                    if (_soundHierarchy[i].AdvancedProp.ParentOverride)
                    {
                        spread = _soundHierarchy[i].AdvancedProp.Spread;
                    }
                }
            }

            return Mathf.Clamp(spread, 0.0f, 360.0f);
        }

        /// <summary>
        /// Returns 1 with no overriding level, as the local default in RunSound.
        /// </summary>
        private static float AccumDoppler()
        {
            for (int i = _hierarchyLevel; i >= 0; i--)
            {
                if (_soundHierarchy[i].AdvancedProp != null)
                {
                    if (_soundHierarchy[i].AdvancedProp.ParentOverride)
                    {
                        return _soundHierarchy[i].AdvancedProp.DopplerLevel;
                    }
                }
            }
            return 1.0f;
        }

        /// <summary>
        /// The deepest overriding level decides; the default is 1.
        /// </summary>
        private static float AccumReverbMix()
        {
            for (int i = _hierarchyLevel; i >= 0; i--)
            {
                if (_soundHierarchy[i].AdvancedProp != null)
                {
                    if (_soundHierarchy[i].AdvancedProp.ParentOverride)
                    {
                        return _soundHierarchy[i].AdvancedProp.ReverbZoneMix;
                    }
                }
            }
            return 1.0f;
        }

        /// <summary>
        /// The deepest overriding level decides. The default is Linear, while TriggerClip uses
        /// Logarithmic.
        /// </summary>
        private static MDistanceAttenuation.Rolloff AccumRolloff()
        {
            for (int i = _hierarchyLevel; i >= 0; i--)
            {
                if (_soundHierarchy[i].SpatialProp != null)
                {
                    if (_soundHierarchy[i].SpatialProp.ParentOverride)
                    {
                        return _soundHierarchy[i].SpatialProp.RollOff;
                    }
                }
            }
            return MDistanceAttenuation.Rolloff.Linear;
        }

        /// <summary>
        /// Called only after AccumRolloff returned Custom, so the level found here is the same
        /// deepest overriding level.
        /// </summary>
        private static AnimationCurve AccumCustomRolloff()
        {
            for (int i = _hierarchyLevel; i >= 0; i--)
            {
                if (_soundHierarchy[i].SpatialProp != null)
                {
                    if (_soundHierarchy[i].SpatialProp.ParentOverride && _soundHierarchy[i].SpatialProp.RollOff == MDistanceAttenuation.Rolloff.Custom)
                    {
                        return _soundHierarchy[i].SpatialProp.CustomRollOff;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The defaults of 1 and 50 here and in AccumMaxDist match RunSound's locals.
        /// </summary>
        private static double AccumMinDist()
        {
            for (int i = _hierarchyLevel; i >= 0; i--)
            {
                if (_soundHierarchy[i].SpatialProp != null)
                {
                    if (_soundHierarchy[i].SpatialProp.ParentOverride)
                    {
                        return _soundHierarchy[i].SpatialProp.MinDistance;
                    }
                }
            }
            return 1.0f;
        }

        private static double AccumMaxDist()
        {
            for (int i = _hierarchyLevel; i >= 0; i--)
            {
                if (_soundHierarchy[i].SpatialProp != null)
                {
                    if (_soundHierarchy[i].SpatialProp.ParentOverride)
                    {
                        return _soundHierarchy[i].SpatialProp.MaxDistance;
                    }
                }
            }
            return 50.0f;
        }

        /// <summary>
        /// The search goes from the deepest level up and stops at the first Unity group found; the
        /// deepest OutputGroup is the MMixerGroup.
        /// </summary>
        private static void AccumMixerGroup(out MMixerGroup group, out AudioMixerGroup unityGroup)
        {
            group = null;
            unityGroup = null;

            for (int i = _hierarchyLevel; i >= 0; i--)
            {
                if (group == null)
                {
                    if (_soundHierarchy[i].OutputGroup != null)
                    {
                        group = _soundHierarchy[i].OutputGroup;
                        unityGroup = _soundHierarchy[i].OutputGroup.GetGroup();
                    }
                }

                if (unityGroup == null)
                {
                    if (_soundHierarchy[i].AudioProp != null)
                    {
                        if (_soundHierarchy[i].AudioProp.ParentOverride)
                        {
                            unityGroup = _soundHierarchy[i].AudioProp.MixerGroup;
                        }
                    }
                }

                if (unityGroup != null)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Keeps the longest positive fade-in among overriding levels, clamped to 120 s. -1 marks
        /// that none was found and gives 0. For example, fades of 2 and 5 give 5.
        /// </summary>
        private static float AccumFadeIn()
        {
            float fade = -1;

            for (int i = _hierarchyLevel; i >= 0; i--)
            {
                if (_soundHierarchy[i].AdvancedProp != null)
                {
                    if (_soundHierarchy[i].AdvancedProp.ParentOverride && _soundHierarchy[i].AdvancedProp.FadeInTime > 0.0f)
                    {
                        if (fade == -1)
                        {
                            fade = _soundHierarchy[i].AdvancedProp.FadeInTime;
                        }
                        else if (_soundHierarchy[i].AdvancedProp.FadeInTime > fade)
                        {
                            fade = _soundHierarchy[i].AdvancedProp.FadeInTime;
                        }
                    }
                }
            }

            if (fade == -1)
            {
                return 0.0f;
            }

            return Mathf.Clamp(fade, 0.0f, 120.0f);
        }

        /// <summary>
        /// Keeps the shortest positive fade-out among overriding levels, clamped to 120 s. For
        /// example, fades of 2 and 5 give 2; none found gives 0.
        /// </summary>
        private static float AccumFadeOut()
        {
            float fade = -1.0f;

            for (int i = _hierarchyLevel; i >= 0; i--)
            {
                if (_soundHierarchy[i].AdvancedProp != null)
                {
                    if (_soundHierarchy[i].AdvancedProp.ParentOverride && _soundHierarchy[i].AdvancedProp.FadeOutTime > 0.0f)
                    {
                        if (fade == -1)
                        {
                            fade = _soundHierarchy[i].AdvancedProp.FadeOutTime;
                        }
                        else if (_soundHierarchy[i].AdvancedProp.FadeOutTime < fade)
                        {
                            fade = _soundHierarchy[i].AdvancedProp.FadeOutTime;
                        }
                    }
                }
            }

            if (fade == -1)
            {
                return 0.0f;
            }

            return Mathf.Clamp(fade, 0.0f, 120.0f);
        }


        /// <summary>
        /// For each container on the stack, adds the RTPC items of its item whose content is the
        /// deepest object, which only a container holding it directly can match. Every level's own
        /// RtpcProp items are added too, root first, and duplicates are kept. Returns null rather
        /// than an empty list.
        /// </summary>
        private static List<MModulationItem> AccumRtpc()
        {
            List<MModulationItem> rtpcItems = new List<MModulationItem>();

            for (int i = 0; i <= _hierarchyLevel; i++)
            {
                if (_soundHierarchy[i] is MContainer)
                {
                    MContainer temp = _soundHierarchy[i] as MContainer;
                    MPlayableItem target = null;
                    for (int j = 0; j < temp.PItems.Count; j++)
                    {
                        if (temp.PItems[j].Content == _soundHierarchy[_hierarchyLevel])
                        {
                            target = temp.PItems[j];
                            break;
                        }
                    }

                    if (target != null)
                    {
                        for (int k = 0; k < target.Rtpc.Count; k++)
                        {
                            rtpcItems.Add(target.Rtpc[k]);
                        }
                    }
                }

                if (_soundHierarchy[i].RtpcProp != null)
                {
                    for (int j = 0; j < _soundHierarchy[i].RtpcProp.Items.Count; j++)
                    {
                        rtpcItems.Add(_soundHierarchy[i].RtpcProp.Items[j]);
                    }
                }
            }

            if (rtpcItems.Count > 0)
            {
                return rtpcItems;
            }

            return null;
        }
        #endregion
    }
}
