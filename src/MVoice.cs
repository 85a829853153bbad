using System;
using Caldavo.Extended;
using UnityEngine;
using UnityEngine.Audio;

namespace Caldavo {
	public class MVoice : MPoolable, IPoolable {
		public MInstance ParentInstance;
		public MObject ParentObject;
		public MPlayable ParentSound;
		public MMixerGroup Group;
		private MChild _child;

		/// <summary>
		/// Position inside the audio clip, in seconds.
		/// </summary>
		private float _playbackPosition;

		/// <summary>
		/// To be used by instance panners
		/// </summary>
		private float _instancePan;

		/// <summary>
		/// Has the leadInAction been triggered?
		/// </summary>
		private bool _leadInActionTriggered;

		/// <summary>
		/// Has the followAction been triggered?
		/// </summary>
		private bool _followActionTriggered;

		/// <summary>
		/// A paused voice stays virtual and holds its playback position until UnPause.
		/// </summary>
		private bool _paused;

		private Vector3 _position = Vector3.zero;

		//values modified by realtime modifiers
		private float _rtpcVolume = 1;
		private float _rtpcPitch = 1;
		private float _rtpcLpf = 22000;
		private float _rtpcHpf = 10;

		private float _triggerVolume = 1;
		private float _triggerPitch = 1;

		private float _cachedVolume = 1;
		private float _cachedPitch = 1;

		private float _groupVolume = 1;

		private float _volumeOverride = 1;
		private float _pitchOverride = 1;

		//these used to be instance variables in the playable sound itself
		//but they've been moved here to allow variation within a multi sound.
		private float _spatialBlend;
		private bool _hrtf;
		private float _pan;
		private float _panDepth;
		private float _spread;
		private float _doppler;
		private MDistanceAttenuation.Rolloff _rolloff;
		private AnimationCurve _rolloffCurve;
		internal double _minDistance;
		internal double _maxDistance;
		private float _lpfFreq;
		private float _lpfQ;
		private float _hpfFreq;
		private float _hpfQ;
		private float _reverbZoneMix;
		private MPlayableItem _leadInAction;
		private MPlayableItem _followAction;
		private AudioMixerGroup _mixerGroup;
		private float _fadeIn;
		private float _fadeOut;
		private bool _bypassFx;
		private bool _bypassEarFx;
		private bool _bypassEarPause;
		private bool _bypassEarVolume;

		public VoiceUnsubscription InstanceUnsubscription;

		internal Transform ChildTransform { get; private set; }
		internal bool HasChild => _child != null;
		public float PlaybackPosition => _playbackPosition;

		//realtime property internal setters
		internal float RtpcVolume {
			set { _rtpcVolume = value; }
		}

		internal float RtpcPitch {
			set { _rtpcPitch = value; }
		}

		internal float RtpcLpf {
			set { _rtpcLpf = value; }
		}

		internal float RtpcHpf {
			set { _rtpcHpf = value; }
		}

		/// <summary>
		/// Volume of the voice including distance attenuation.
		/// </summary>
		/// <value>The clamped volume of the voice.</value>
		private float _outputVolume =>
			Mathf.Clamp01(_triggerVolume
			 * _rtpcVolume
			 * _distanceVolume
			 * _volumeOverride
			 * _groupVolume);

		/// <summary>
		/// Combined pitch, clamped to 0.125..4. For example, 2 × 3 × 1 = 6 becomes 4.
		/// </summary>
		private float _outputPitch =>
			Mathf.Clamp(_triggerPitch
			 * _rtpcPitch
			 * _pitchOverride, 0.125f, 4f);

		/// <summary>
		/// A _distance of -1 means no explicit distance was set, so the distance to the listener is
		/// computed from _position. Near-2D voices (blend ≤ 0.01) with no explicit distance are not
		/// attenuated.
		/// </summary>
		private float _distanceVolume {
			get {
				if(_spatialBlend <= 0.01f && _distance == -1) return 1;
				if(_distance != -1) return MDistanceAttenuation.VolumeFactor(_distance, _minDistance, _maxDistance, _rolloff, _rolloffCurve);
				//set distance
				return MDistanceAttenuation.VolumeFactor(
					MDistanceAttenuation.DistanceToListener(_position.x, _position.y, _position.z),
					_minDistance, _maxDistance, _rolloff, _rolloffCurve);
			}
		}

		/// <summary>
		/// -1 marks "no distance set". SetDistance replaces it and ResetRTProperties restores it.
		/// </summary>
		private double _distance = -1d;

		private float Pan {
			get {
				MDebug.DebugFilter(Clip.name, "intance pan: " + _instancePan);
				return MUtil.GetPanValue((_pan + _instancePan) * _panDepth);
			}
		}

		//definitive Interface

		private byte _priority = 128;

		public AudioClip Clip { get; private set; }

		public bool Loop { get; private set; }

		public MPlayableItem LeadInAction {
			get => _leadInAction;
			set => _leadInAction = value;
		}

		public MPlayableItem FollowAction {
			get => _followAction;
			set => _followAction = value;
		}

		public float FadeIn {
			get => _fadeIn;
			set => _fadeIn = value;
		}

		public float FadeOut {
			get => _fadeOut;
			set => _fadeOut = value;
		}
		public static MVoice CreateInstance() { return new MVoice(); }

		public override void Reset() {
			ParentInstance = null;
			// The voice is marked InTransition before detaching so that UpdatePlaybackPosition
			// does not try to stop it again while it is being reset.
			Status = MUtil.PoolState.InTransition;

			//unassign from parents
			if(InstanceUnsubscription != null) InstanceUnsubscription(this);
			InstanceUnsubscription = null;
			MRtpcManager.Instance.RemoveVoice(this);
			if(Group != null) Group.RemoveVoice(this);
			Group = null;
			_groupVolume = 1;
			RemoveChild();

			//reset properties to default
			ParentSound = null;
			_leadInAction = null;
			_leadInActionTriggered = false;
			_followAction = null;
			_followActionTriggered = false;
			_paused = false;

			//clear cached data

			ResetRTProperties();

			SetProperties(null, 1f, 1f, false, 1f, null, MDistanceAttenuation.Rolloff.Logarithmic,
				null, 1, 50, 0, 0, 0, 1, false,
				0, 1, 22000, 1, 10, 1, 1, false,
				false, false, false);

			//clear runtime data
			RemoveChild();
			ChildTransform = null;
			_position = Vector3.zero;
			_playbackPosition = 0;
			TimeStamp = -1;
			_priority = 128;
		}

		private void ResetRTProperties() {
			_rtpcVolume = 1;
			_rtpcPitch = 1;
			_rtpcLpf = 22000;
			_rtpcHpf = 10;

			_triggerVolume = 1;
			_triggerPitch = 1;

			_cachedVolume = _outputVolume;
			_cachedPitch = _outputPitch;

			_groupVolume = 1;
			_volumeOverride = 1;
			_pitchOverride = 1;
			_distance = -1;
			_instancePan = 0;
			_followActionTriggered = false;
		}

		/// <summary>
		/// Resolves the fade-in time and starts the voice, dropping to virtual playback when no
		/// audio source can be obtained. A negative fadeTime, or one shorter than the voice's own
		/// fade-in, is replaced by the fade-in, so the longer of the two is used.
		/// </summary>
		internal void Play(float fadeTime = -1) {
			//assign final fadeIn values
			if(fadeTime < 0 || _fadeIn > fadeTime) fadeTime = _fadeIn;
			//commit as active, voices should be committed before any children
			Status = MUtil.PoolState.Active;

			//start playback as child
			//avoid playback of extremely quiet signals
			if(!SetChildProperties()) {
				MPoolManager.Instance.SetVoiceVirtual(this);
				return;
			}

			MPoolManager.Instance.SetVoiceActive(this);

			//trigger lead in action
			TriggerLeadInAction();

			_child.Position = _position;
			_child.TimeStamp = TimeStamp;
			_child.Play(fadeTime);
		}

		/// <summary>
		/// A fadeTime of 0 stops at once. A negative fadeTime also triggers the follow action and
		/// uses the voice's own fade-out; a positive one is cut to that fade-out when it is shorter.
		/// </summary>
		internal void Stop(float fadeTime = -1) {
			if(fadeTime == 0) {
				StopImmediate();
				return;
			}
			//trigger follow action
			if(fadeTime < 0) TriggerFollowAction();
			if(fadeTime < 0 || (_fadeOut > 0 && _fadeOut < fadeTime))
				fadeTime = _fadeOut;

			// Negative fade times are passed to the child as 0.
			RemoveChild(fadeTime > 0 ? fadeTime : 0);
			Reset();
			MPoolManager.Instance.SetVoiceAvailable(this);
		}

		internal void StopImmediate() {
			RemoveChild();
			Reset();
			MPoolManager.Instance.SetVoiceAvailable(this);
		}

		internal void Pause(float fadeTime = -1) {
			if(fadeTime < 0 || (_fadeOut > 0 && _fadeOut < fadeTime))
				fadeTime = _fadeOut;

			_paused = true;
			RemoveChild(fadeTime);
			MPoolManager.Instance.SetVoiceVirtual(this);
		}

		internal void UnPause(float fadeTime = -1) {
			_paused = false;
			//assign final fadeIn values
			if(_fadeIn > fadeTime || fadeTime < 0) fadeTime = _fadeIn;

			if(!SetChildProperties()) {
				MPoolManager.Instance.SetVoiceVirtual(this);
				return;
			}

			_child.Position = _position;
			_child.TimeStamp = TimeStamp;
			// Playback resumes at the stored position with the same fade-in rule as Play.
			_child.UnPause(_playbackPosition, fadeTime);
			MPoolManager.Instance.SetVoiceActive(this);
		}

		/// <summary>
		/// Looping lead-ins are rejected. The flag is set before triggering so the lead-in fires at
		/// most once per voice, and it only sounds while the voice is Active. Its instance is
		/// merged into this voice's parent instance.
		/// </summary>
		internal bool TriggerLeadInAction() {
			if(_leadInActionTriggered || _leadInAction == null || _leadInAction.Content == null)
				return false;
			//if the lead in action is looping, abort
			if(_leadInAction.Content is MPlayable && (_leadInAction.Content as MPlayable).AudioProp != null && (_leadInAction.Content as MPlayable).AudioProp.Looping) {
				Debug.LogError("Looping leadIn Action detected! Aborting! (" + ParentSound.name + ")");
				return false;
			}


			_leadInActionTriggered = true;

			if(Status == MUtil.PoolState.Active) {
				var handle = _leadInAction.Trigger(_position, 1, 1, false, _spatialBlend, _mixerGroup);
				handle.SetPosition(_position);
				handle.Play();
				CaldavoExtension.MergeInstance(ParentInstance, CaldavoExtension.GetInstance(handle));
			}

			return true;
		}

		internal void TriggerFollowAction() {
			if(_followActionTriggered || _followAction == null || _followAction.Content == null)
				return;
			_followActionTriggered = true;

			// InTransition is accepted so a follow action can still start while the voice is being
			// stopped.
			if(Status == MUtil.PoolState.Active || Status == MUtil.PoolState.InTransition) {
				var handle = _followAction.Trigger(_position, 1, 1, false, _spatialBlend, _mixerGroup);
				handle.SetPosition(_position);
				handle.Play();
				CaldavoExtension.MergeInstance(ParentInstance, CaldavoExtension.GetInstance(handle));
			}
		}

		internal void SetDistance(double distance) { _distance = distance; }

		internal void SetPosition(Vector3 position) {
			if(_position == position) return;
			_position = position;
			if(_child == null) return;
			_child.Position = _position;
		}

		internal void SetInstancePanning(float pan) {
			_instancePan = pan;
			//if has child, dynamic update pan
			if(_child != null) _child.Pan = Pan;
		}

		internal void SetVolume(float volume) {
			if(_volumeOverride == volume) return;
			_volumeOverride = volume;
		}

		internal void SetPitch(float pitch) {
			if(_pitchOverride == pitch) return;
			_pitchOverride = pitch;
		}

		internal void SetHrtf(bool hrtf) {
			if(_hrtf == hrtf) return;
			_hrtf = hrtf;
			if(_child != null) _child.Hrtf = _hrtf;
		}

		internal void SetProperties(
			AudioClip clip, float volume = 1, float pitch = 1, bool loop = false,
			float spatialBlend = 1, AudioMixerGroup mixerGroup = null,
			MDistanceAttenuation.Rolloff rolloff = MDistanceAttenuation.Rolloff.Logarithmic,
			AnimationCurve rolloffCurve = null, double minDistance = 1, double maxDistance = 50,
			float fadeIn = 0, float fadeOut = 0, float pan = 0, float panDepth = 1,
			bool hrtf = false, float spread = 0, float doppler = 1,
			float lpfFreq = 22000, float lpfQ = 1, float hpfFreq = 10,
			float hpfQ = 1, float reverbZoneMix = 1,
			bool bypassFx = false, bool bypassEarFx = false, bool bypassEarPause = false,
			bool bypassEarVolume = false, MPlayableItem leadInAction = null,
			MPlayableItem followAction = null) {
			Clip = clip;
			_triggerVolume = volume;
			_triggerPitch = pitch;
			Loop = loop;
			_spatialBlend = spatialBlend;
			_hrtf = hrtf;
			_pan = pan;
			_panDepth = panDepth;
			_spread = spread;
			_doppler = doppler;
			_rolloff = rolloff;
			_rolloffCurve = rolloffCurve;
			_minDistance = minDistance;
			_maxDistance = maxDistance;
			_lpfFreq = lpfFreq;
			_lpfQ = lpfQ;
			_hpfFreq = hpfFreq;
			_hpfQ = hpfQ;
			_reverbZoneMix = reverbZoneMix;
			_mixerGroup = mixerGroup;
			_fadeIn = fadeIn;
			_fadeOut = fadeOut;
			_bypassFx = bypassFx;
			_bypassEarFx = bypassEarFx;
			_bypassEarPause = bypassEarPause;
			_bypassEarVolume = bypassEarVolume;
			_leadInAction = leadInAction;
			_followAction = followAction;
		}

		/// <summary>
		/// Returns false when no child could be obtained. RealTimeUpdate runs first because, with
		/// the status set to Active, it is the step that requests a child and refreshes the cached
		/// volume and pitch pushed below.
		/// </summary>
		private bool SetChildProperties() {
			SetStatus(MUtil.PoolState.Active);
			RealTimeUpdate();
			MPoolManager.Instance.SetVoiceActive(this);
			if(_child == null) return false;
			_child.SetPriority(_priority);
			_child.Clip = Clip;
			_child.Volume = _cachedVolume;
			_child.Pitch = _cachedPitch;
			_child.Loop = Loop;
			_child.SpatialBlend = _spatialBlend;
			_child.MixerGroup = _mixerGroup;
			_child.Pan = Pan;
			_child.Hrtf = _hrtf;
			_child.Spread = _spread;
			_child.Doppler = _doppler;
			_child.ReverbZoneMix = _reverbZoneMix;
			_child.LpfFreq = _lpfFreq;
			_child.LpfQ = _lpfQ;
			_child.HpfFreq = _hpfFreq;
			_child.HpfQ = _hpfQ;
			_child.BypassFx = _bypassFx;
			_child.BypassEarFx = _bypassEarFx;
			_child.BypassEarPause = _bypassEarPause;
			_child.BypassEarVolume = _bypassEarVolume;

			return true;
		}

		/// <summary>
		/// Update the playback position of this voice according to child and advancement received.
		/// </summary>
		/// <param name="advancement">Adds this amount to the playback position.</param>
		/// <returns>-1 if the audio ended, otherwise the current playback position.</returns>
		internal float UpdatePlaybackPosition(float advancement = 0) {

			if(_child != null) {
				_playbackPosition = _child.SourcePosition;
				if(!_child.IsPlaying && Status != MUtil.PoolState.InTransition) {
					Stop();
					return -1;
				}
			}
			else if(!_paused) {
				//add realtime advancement to playback position
				_playbackPosition += advancement;
			}

			//Validate if this sound has ended playing and should be stopped
			switch (Status) {
				case MUtil.PoolState.Active:
					// Playback ends fadeOut seconds before the clip end so the fade fits, e.g. a 5
					// s clip with a 1 s fade-out stops after 4 s.
					if(!Loop && _playbackPosition > Clip.length - Mathf.Clamp(_fadeOut, 0, float.MaxValue)) {
						Stop();
						return -1;
					}

					break;
				case MUtil.PoolState.Virtual:
					if(!Loop) {
						if(_playbackPosition > Clip.length - Mathf.Clamp(_fadeOut, 0, float.MaxValue)) {
							StopImmediate();
							return -1;
						}
					}
					else {
						// A looping virtual voice wraps by one clip length per update.
						if(Loop && _playbackPosition > Clip.length)
							_playbackPosition -= Clip.length;
					}

					break;
				case MUtil.PoolState.InTransition:
					break;
				default:
					return -1;
			}

			return _playbackPosition;
		}

		internal void RealTimeUpdate() {
			if(Status == MUtil.PoolState.Available) return;

			if(Group != null) {
				_groupVolume = Group.Mute ? 0 : Group.VolumeLinear;
			}

			float newVolume = _outputVolume;
			float newPitch = _outputPitch;
			// The stricter filter wins. The low-pass takes the lower cutoff, e.g. RTPC 8000
			// against a setting of 12000 gives 8000. The high-pass takes the higher cutoff.
			float lpfFreq = _rtpcLpf < _lpfFreq ? _rtpcLpf : _lpfFreq;
			float hpfFreq = _rtpcHpf > _hpfFreq ? _rtpcHpf : _hpfFreq;

			bool hasChanged = false;

			if(newVolume != _cachedVolume) {
				hasChanged = true;
				_cachedVolume = _outputVolume;
			}

			if(newPitch != _cachedPitch) {
				hasChanged = true;
				_cachedPitch = _outputPitch;
			}

			//too quiet, mute
			if(_cachedVolume <= MManager.Config.CullingVolumeLinear || _cachedPitch <= 0) {
				if(Status != MUtil.PoolState.Virtual) {
					if(_child != null) RemoveChild(0);
					MPoolManager.Instance.SetVoiceVirtual(this);
				}

				return;
			}

			//try getting child every frame until we do
			if(_child == null) {
				// A virtual voice may not steal a source of equal priority, but an active one may.
				switch(Status) {
					case MUtil.PoolState.Virtual:
						if(_paused || GetChild(false) == null) return;
						UnPause();
						MPoolManager.Instance.SetVoiceActive(this);
						break;

					case MUtil.PoolState.Active:
						if(GetChild(true) == null) return;
						break;
					case MUtil.PoolState.InTransition:
						return;
					case MUtil.PoolState.Available:
						return;
					default:
						return;
				}
			}

			//if changes, apply changes to child; filters follow the RTPC back to neutral too
			if(!hasChanged && _child.LpfFreq == lpfFreq && _child.HpfFreq == hpfFreq) return;
			_child.Volume = _cachedVolume;
			_child.Pitch = _cachedPitch;
			_child.LpfFreq = lpfFreq;
			_child.LpfQ = _lpfQ;
			_child.HpfFreq = hpfFreq;
			_child.HpfQ = _hpfQ;
		}

		private MChild GetChild(bool stealSamePriority) {
			//check if group for voice stealing or culling
			if(Group != null) {
				if(Group.Mute || _groupVolume <= MManager.Config.CullingVolumeLinear)
					return null;

				//check culling, newest or oldest
				if(Group.MaxVoices != 0 && Group.MaxVoices <= Group.VoiceCount) {
					if(Group.PoolCulling == MUtil.AgeEdgeItem.Newest) {
						return null;
					}
					else {
						if(!Group.StopOldestVoice()) return null;
					}
				}
			}

			//check custom limit
			if(ParentSound != null && ParentSound.AdvancedProp != null && ParentSound.AdvancedProp.MaxVoices > 0) {
				// The +1 counts this voice, so with a limit of 3 and 3 voices playing, the limit
				// is exceeded.
				if(MPoolManager.Instance.GetVoiceCount(ParentSound) + 1 > ParentSound.AdvancedProp.MaxVoices) {
					var voices = MPoolManager.Instance.GetVoices(ParentSound);
					if(ParentSound.AdvancedProp.DestroyOldest) {
						MVoice oldestVoice = null;
						// The playing voice with the smallest TimeStamp is treated as the oldest and
						// is stopped with its follow action.
						for(int i = voices.Length - 1; i >= 0; i--) {
							if(!voices[i].HasChild) continue;
							if(oldestVoice == null) {
								oldestVoice = voices[i];
								continue;
							}

							if(voices[i].TimeStamp < oldestVoice.TimeStamp)
								oldestVoice = voices[i];
						}

						oldestVoice.Stop(-1);
					}
					else return null;
				}
			}

			//voice passed culling and group voice limit, try to get a child
			//try getting a child from priority queue
			MChild child = MPoolManager.Instance.GetChild(GetPriority(), stealSamePriority);
			if(child == null) {
				return null;
			}

			SetChild(child);

			return _child;
		}

		private MChild SetChild(MChild child) {
			if(child == null) {
				_child = null;
				ChildTransform = null;
				return _child;
			}

			_child = child;
			// The child calls RemoveChild through this delegate when it releases itself, which
			// sends the voice back to virtual or stopped handling.
			_child.VoiceUnsubscription = RemoveChild;

			return _child;
		}

		/// <summary>
		/// Removes current child, if any
		/// </summary>
		private void RemoveChild() {
			if(_child != null) {
				// An active voice that loses its source is moved to virtual playback before the
				// source is released.
				if(Status == MUtil.PoolState.Active)
					MPoolManager.Instance.SetVoiceVirtual(this);
				RemoveChild(0);
			}
		}

		/// <summary>
		/// Removes child after a fade out
		/// </summary>
		/// <param name="fadeOutTime"></param>
		private void RemoveChild(float fadeOutTime) {
			// The unsubscription is cleared before stopping so the child cannot call back into
			// RemoveChild while it is being released. Stop also writes the child's last source
			// position back into _playbackPosition.
			if(_child != null && _child.VoiceUnsubscription != null) {
				_child.VoiceUnsubscription = null;
				_child.Stop(out _playbackPosition, fadeOutTime);
			}

			_child = null;
			ChildTransform = null;
			//if voice is finished, stop if not looping; a paused voice holds what it has left
			if(Clip == null || (!_paused && !Loop && ((Clip.length - (_playbackPosition > 0 ? _playbackPosition : 0)) / _cachedPitch < 2)
			 && (Status == MUtil.PoolState.Active || Status == MUtil.PoolState.Virtual))) StopImmediate();
		}

		public override void SetStatus(MUtil.PoolState status) {
			Status = status;
		}

		public override void SetPriority(byte priority) {
			_priority = priority;
		}

		public override byte GetPriority() {
			// Queue priority is derived from both the base priority (default 128) and the start
			// TimeStamp.
			return MUtil.GeneratePriority(_priority, TimeStamp);
		}

		public void SetGroupVolume(float volume) {
			if(volume == _groupVolume) return;
			_groupVolume = volume;
		}

		public void SeekTo(float seekPosition) {
			_playbackPosition = seekPosition;
			// Seeking past the end stops a non-looping voice. The source is only repositioned
			// while it is playing.
			if(!Loop && seekPosition > Clip.length) {
				Stop();
				return;
			}

			if(_child != null && _child.IsPlaying)
				_child.SourcePosition = _playbackPosition;
		}

		public delegate void VoiceUnsubscription(MVoice input);
	}
}
