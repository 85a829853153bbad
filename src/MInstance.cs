using System.Collections.Generic;
using UnityEngine;

namespace Caldavo
{
	/// <summary>
	/// A caldavo representation of an event, which can be made of multiple voices.
	/// The class handles voice positioning and volume,
	/// it also serve as container for RTPC parameters.
	/// </summary>
	public class MInstance : MPoolable, IPoolable
	{
		// Not in interface

		#region Variables

		/// <summary>
		/// Data structure having settings on how to play audio,
		/// this allow to set parameter after instance are created.
		/// </summary>
		public MHandle Handle;

		/// <summary>
		/// Allow to override the position of the instance.
		/// </summary>
		internal PositionAction PositioningOverride;

		/// <summary>
		/// Container for all the voices available in this event.
		/// </summary>
		internal List<MVoice> _voices = new List<MVoice>();

		/// <summary>
		/// Real-time parameter lists per voice, kept until Play registers them with the RTPC
		/// manager; voices without parameters have no entry.
		/// </summary>
		internal Dictionary<MVoice, List<MModulationItem>> _rtpcs = 
			new Dictionary<MVoice, List<MModulationItem>>();

		private float _volumeOverride = 1f;
		private float _pitchOverride = 1f;
		private Transform _parentTransform;

		private float _panningPosition;

		#endregion

		#region Properties

		/// <summary>
		/// Distance between listener and instance.
		/// </summary>
		internal double Distance = -1;

		/// <summary>
		/// True if the instance has been given a position or a parent.
		/// </summary>
		public bool HasPosition { get; private set; }

		/// <summary>
		/// True if the instance is parented to another object.
		/// </summary>
		public bool IsParented { get; private set; }

		/// <summary>
		/// Instance world space position.
		/// </summary>
		public Vector3 Position { get; protected set; }

		/// <summary>
		/// Time since stamped by the manager.
		/// </summary>
		public float Age { get { return MUtil.Timestamp() - TimeStamp; } }

		/// <summary>
		/// Input value for this instance paramter.
		/// The read value may have changed if RTPC override are used.
		/// </summary>
		public float InputParameter
		{
			// Reads come back from the RTPC manager, so the value can differ from the last one set
			// when an override applies.
			get { return MRtpcManager.GetInstanceParameter(this); }
			set
			{
				_inputParameter = value;
				MRtpcManager.Instance.UpdateInstanceValue(this, _inputParameter);
			}
		}

		/// <summary>
		/// Internal parameter value, if input parameter is null
		/// the parameter is not observed or updated by the Game.
		/// Instead it's changed manually by the composer or by a modulator.
		/// This does not mean that the instance naturally supports the parameter.
		/// </summary>
		private float _inputParameter = -1;

		#endregion

		#region Methods IPoolable

		/// <summary>
		/// Parameter -1 is default and means panning depth is taken from the project configuration.
		/// </summary>
		private static float _panDepth = -1f;

		/// <summary>
		/// Create a new empty Instance instance.
		/// </summary>
		/// <returns>Return empty instance.</returns>
		public static MInstance CreateInstance()
		{
			return new MInstance();
		}

		/// <summary>
		/// Reset this instance to it's default values.
		/// This will also remove all voices and their settings,
		/// after this instance need to be repopulated.
		/// </summary>
		public override void Reset()
		{
			// Clear the instance of voices
			if (_voices == null)
			{
				// Nothing to clear when there is no list yet, so a new one is made instead.
				_voices = new List<MVoice>();
			}
			else
			{
				ClearVoices();
			}

			// Remove handle if exist
			if (Handle != null)
			{
				Handle.SetInstance(null);
				Handle = null;
			}

			// Remove this instance from the manager
			MRtpcManager.Instance.RemoveInstance(this);

			// Clear voice rtcp dictionary.
			_rtpcs.Clear();

			// Remove subscriptions
			if (MManager.Config.EnableInstanceUpdates)
			{
				// This removal mirrors the subscription made in UnPool under the same config flag.
				MManager.Instance.TimerUpdates -= InstanceUpdate;
			}
			if (MListener.CameraPositionChanged != null)
			{
				MListener.CameraPositionChanged -= SimpleUpdatePosition;
			}

			// Reset variables
			PositioningOverride = null;
			Distance = -1;
			HasPosition = false;
			IsParented = false;
			_parentTransform = null;
			Position = Vector3.zero;
			_inputParameter = -1;

			// Reset statics
			TimeStamp = -1;
			_priority = 128;
		}

		/// <summary>
		/// Remove all voices from and have within this instance.
		/// </summary>
		private void ClearVoices()
		{
			for (int i = _voices.Count - 1; i >= 0; --i)
			{
				if (_voices[i] != null)
				{
					// The unsubscription callback is cleared before removal, so the voice cannot
					// call back into this instance while the list is being walked.
					_voices[i].InstanceUnsubscription = null;
					RemoveVoice(_voices[i]);
				}
			}

			// RemoveVoice pools the instance once the last voice leaves, so clearing voices from
			// Reset can lead back into Pool.
			_voices.Clear();
		}

		/// <summary>
		/// Set pool status for this instance and all contained childs to active.
		/// </summary>
		public override void UnPool()
		{
			// Subscribe checkups to the manager
			if (MManager.Config.EnableInstanceUpdates)
			{
				// Taking the update off first keeps a repeated UnPool from adding InstanceUpdate
				// twice, also after RunClip has made the instance active through the pool.
				MManager.Instance.TimerUpdates -= InstanceUpdate;
				MManager.Instance.TimerUpdates += InstanceUpdate;
			}

			MPoolManager.Instance.SetInstanceActive(this);
		}

		/// <summary>
		/// Set pool status for this instance and all contained childs to available.
		/// </summary>
		public override void Pool()
		{
			// Stop and reset all childs
			Reset();

			// Pool in the manager
			MPoolManager.Instance.SetInstanceAvailable(this);
		}

		/// <summary>
		/// Play all the voices in this instance.
		/// Return the instance after starting playback.
		/// </summary>
		/// <param name="fadeTime"></param>
		/// <returns></returns>
		public MInstance Play(float fadeTime = -1)
		{
			// Pool as active
			UnPool();

			// We only want this call to apply on play
			TimeStamp = MUtil.Timestamp();

			// Position instantenous
			UpdatePosition(true);

			// Play all child in instance
			for (int i = _voices.Count - 1; i >= 0; --i)
			{
				MVoice voice = _voices[i];

				if (voice != null)
				{
					// Voices registered without parameter lists are played without joining the
					// RTPC manager.
					if (_rtpcs.ContainsKey(voice))
					{
						MRtpcManager.Instance.AddVoice(voice, this, _rtpcs[voice]);
					}

					voice.TimeStamp = TimeStamp;
					voice.Play(fadeTime);
				}
			}

			// Update status after updates
			UpdateState();

			return this;
		}

		/// <summary>
		/// Stop all voices in this instance,
		/// and pool the instance when no voices are left.
		/// </summary>
		/// <param name="fadeTime"></param>
		public void Stop(float fadeTime = -1)
		{
			for (int i = _voices.Count - 1; i >= 0; --i)
			{
				// Stop all clips in container
				if (_voices[i] != null)
				{
					_voices[i].Stop(fadeTime);
				}
			}

			// When voices are left, they are allowed to finish their fades; pooling happens later
			// once the last voice has been removed.
			if (_voices.Count > 0)
			{
				return;
			}

			Pool();
		}

		/// <summary>
		/// Pause all childs in this instance.
		/// The pool and status update is skipped because instance audio logic may need to be updated
		/// during gameplay, and it can't do that if it doesn't run update function.
		/// </summary>
		public void Pause(float fadeTime = -1)
		{
			for (int i = _voices.Count - 1; i >= 0; --i)
			{
				// Stop all clips in container
				if (_voices[i] != null)
				{
					_voices[i].Pause(fadeTime);
				}
			}

			// The instance goes virtual rather than back to the pool, so its timer update keeps
			// running while paused.
			MPoolManager.Instance.SetInstanceVirtual(this);
		}

		/// <summary>
		/// Unpause all clips in this multi clip.
		/// This function bypass the pool, it will work on both paused and active objects.
		/// </summary>
		public void UnPause(float fadeTime = -1)
		{
			for (int i = _voices.Count - 1; i >= 0; --i)
			{
				// Stop all clips in container
				if (_voices[i] != null)
				{
					_voices[i].UnPause(fadeTime);
				}
			}

			MPoolManager.Instance.SetInstanceActive(this);
		}
		#endregion

		#region Methods voices
		/// <summary>
		/// Update playback position and check all voices for progress.
		/// This function is subscribed to the manager and will only
		/// update if voices need it, for example when using 3dstatus ATPVoices.
		/// </summary>
		/// <param name="deltaTime"></param>
		internal void InstanceUpdate(float deltaTime)
		{
			if (Status == MUtil.PoolState.Active || Status == MUtil.PoolState.Virtual) 
			{
				UpdatePlayback(deltaTime);

				if (_voices.Count == 0)
				{
					return;
				}

				// A failed position update means the parent transform was destroyed, so the whole
				// event is stopped.
				if (!SimpleUpdatePosition())
				{
					Stop();
					return;
				}

				// Check voice status
				UpdateState();

				// Update volume and pitch
				UpdateVoices();
			}
		}

		/// <summary>
		/// Update playback position of all voices and stop when no voices are left.
		/// </summary>
		internal void UpdatePlayback(float deltaTime)
		{
			for (int i = _voices.Count - 1; i >= 0; --i)
			{
				_voices[i].UpdatePlaybackPosition(deltaTime);
			}

			// Only an active instance with no voices stops here; a virtual instance with no voices
			// is left as it is.
			if (Status == MUtil.PoolState.Active && _voices.Count == 0)
			{
				Stop();
			}
		}

		/// <summary>
		/// Update only the instance position.
		/// This overload notify that all custom positioning will need to cause voice update anyway,
		/// custom positioning is achieved using code on <see cref="PositioningOverride"/>.
		/// This function exist to serve as subscriber point, if the method is passed it
		/// would keep the same signature from <see cref="MListener.PositionAction"/> .
		/// This is used when the instance is not subscribed to manager update.
		/// </summary>
		public bool SimpleUpdatePosition()
		{
			return UpdatePosition(false);
		}

		/// <summary>
		/// Update instance position and notify when voice updates are needed.
		/// If force is false the function will report if external update are needed.
		/// This overload notify that all custom positioning will need to cause voice update anyway,
		/// custom positioning is achieved using code on <see cref="PositioningOverride"/>.
		/// If PositioningOverride is not null, it is force enabled.
		/// </summary>
		internal virtual bool UpdatePosition(bool force)
		{
			// A parented instance whose parent has been destroyed reports failure without moving
			// any voice.
			if (IsParented && _parentTransform == null)
			{
				return false;
			}

			// Set instance position based on parent/listener
			if (HasPosition && IsParented && (_parentTransform.position != Position || force))
			{
				Position = _parentTransform.position;
				// A position taken from the parent forces the voice push below, even when the
				// caller did not ask for it.
				force = true;
			}

			// Now uses custom logic
			if (PositioningOverride != null)
			{
				// Both branches behave the same: any override always forces voice updates.
				if (_parentTransform != null)
				{
					PositioningOverride(this, Position);
					force = true;
				}
				else
				{
					PositioningOverride(this, Position);
					force = true;
				}
			}

			if (force)
			{
				// Stream through voice status and update if available
				for (int i = _voices.Count - 1; i >= 0; --i)
				{
					if (_voices[i] != null)
					{
						// A distance of -1 means none was measured, so voices keep the distance
						// they had.
						if (Distance != -1)
						{
							_voices[i].SetDistance(Distance);
						}

						_voices[i].SetPosition(Position);
						_voices[i].SetInstancePanning(_panningPosition);
					}
				}
			}

			return true;
		}
		
		/// <summary>
		/// Check voice status and update own instance.
		/// </summary>
		internal void UpdateState()
		{
			bool virtualFound = false;
			bool activeFound = false;
			bool availableFound = false;

			// Stream through voice status and update if available
			for (int i = _voices.Count - 1; i >= 0; --i)
			{
				if (_voices[i] == null)
				{
					continue;
				}

				// Update instance status
				switch (_voices[i].Status)
				{
					case MUtil.PoolState.InTransition:
						{
							break;
						}
					case MUtil.PoolState.Active:
						{
							activeFound = true;
							break;
						}
					case MUtil.PoolState.Virtual:
						{
							virtualFound = true;
							break;
						}
					case MUtil.PoolState.Available:
						{
							availableFound = true;
							break;
						}
				}
			}

			if (availableFound && MConfig.DebugMode)
			{
				Debug.LogWarning("MInstance contains available voice!");
			}

			// The instance turns virtual only when no voice is active and at least one is virtual;
			// a virtual instance is never raised back here.
			if (Status != MUtil.PoolState.Virtual)
			{
				if (!activeFound)
				{
					if (virtualFound)
					{
						MPoolManager.Instance.SetInstanceVirtual(this);
					}
				}
			}
		}

		/// <summary>
		/// Update volume and pitch on all childs.
		/// </summary>
		internal void UpdateVoices()
		{
			for (int i = _voices.Count - 1; i >= 0; --i)
			{
				MVoice voice = _voices[i];

				if (voice != null)
				{
					voice.SetVolume(_volumeOverride);
					voice.SetPitch(_pitchOverride);
					voice.RealTimeUpdate();
				}
			}

			if (Status == MUtil.PoolState.Active && _voices.Count == 0)
			{
				Stop();
			}
		}
		#endregion

		#region Report Accessors
		/// <summary>
		/// Set Pool status on this instance
		/// and propagate the same status to all childs.
		/// </summary>
		/// <param name="status"></param>
		public override void SetStatus(MUtil.PoolState status)
		{
			// Statuses are only pushed to voices on a real change, which avoids looping on every
			// voice for repeated calls.
			if (Status == status)
			{
				return;
			}
			
			Status = status;
			for (int i = _voices.Count - 1; i >= 0; --i)
			{
				_voices[i].SetStatus(Status);
			}
		}

		/// <summary>
		/// Set priority for this instance and mark priority as set.
		/// </summary>
		/// <param name="priority"></param>
		public override void SetPriority(byte priority)
		{
			_priority = priority;
		}

		/// <summary>
		/// Return the priority of this instance.
		/// </summary>
		/// <returns></returns>
		public override byte GetPriority()
		{
			return _priority;
		}
		#endregion

		#region Report Accessors For Instance Voices
		/// <summary>
		/// Set instance panning.
		/// If this value is set to -1 value form configuration will be used.
		/// </summary>
		/// <param name="pan">Pan from -1 to 1 float.</param>
		public void SetPanning(float pan)
		{
			// The pan limit is read from config once and cached for all instances; with a limit of
			// 0.8, a pan of -1 becomes -0.8.
			if (_panDepth == -1)
			{
				_panDepth = MManager.Config.PanDebth;
			}

			pan = Mathf.Clamp(pan, -_panDepth, _panDepth);
			_panningPosition = pan;

			// Playing voices take the new pan at once.
			for (int i = _voices.Count - 1; i >= 0; --i)
			{
				_voices[i].SetInstancePanning(_panningPosition);
			}
		}

		/// <summary>
		/// Parent this instance to a transform,
		/// its position will follow the parent.
		/// </summary>
		/// <param name="parent"></param>
		public void SetParent(Transform parent)
		{
			if (parent == null)
			{
				return;
			}

			_parentTransform = parent;
			IsParented = true;
			HasPosition = true;
			SimpleUpdatePosition();
		}

		/// <summary>
		/// Set position of this instance.
		/// This will detac instance from be linked to another object.
		/// This will also cause voice updates.
		/// </summary>
		/// <param name="position"></param>
		public void SetPosition(Vector3 position)
		{
			_parentTransform = null;
			IsParented = false;
			HasPosition = true;

			// Detaching from the parent always happens, but voices are only updated when the
			// position actually changes.
			if (position == Position)
			{
				return;
			}

			Position = position;

			UpdatePosition(true);
		}

		/// <summary>
		/// Set volume of instance and if called with passed values
		/// propagate volume to contained childs.
		/// </summary>
		/// <param name="volume"></param>
		public void SetVolume(float volume)
		{
			if (volume == _volumeOverride)
			{
				return;
			}

			// Only the stored value changes here; voices receive it on the next UpdateVoices call.
			_volumeOverride = volume;
		}

		/// <summary>
		/// Set pitch of instance and if called with passed values
		/// propagate pitch change to containing childs.
		/// </summary>
		/// <param name="pitch"></param>
		internal void SetPitch(float pitch)
		{
			if (pitch == _pitchOverride)
			{
				return;
			}

			_pitchOverride = pitch;
		}

		internal void SetHrtf(bool hrtf)
		{
			// Stream through voice status and update if available
			for (int i = _voices.Count - 1; i >= 0; --i)
			{
				_voices[i].SetHrtf(hrtf);
			}
		}

		internal void AddVoice(MVoice voice, List<MModulationItem> rtpcs = null)
		{
			voice.InstanceUnsubscription = RemoveVoice;
			voice.ParentInstance = this;
			voice.TimeStamp = TimeStamp;

			if (rtpcs != null)
			{
				// A voice added again replaces the parameter list it brought before.
				_rtpcs[voice] = rtpcs;
			}

			// Duplicates are skipped, but the links and the timestamp above are still reassigned.
			if (_voices.Contains(voice))
			{
				return;
			}

			_voices.Add(voice);
		}

		public int GetVoiceCount()
		{
			return _voices.Count;
		}

		internal void RemoveVoice(MVoice voice)
		{
			voice.InstanceUnsubscription = null;

			if (_voices.Contains(voice))
			{
				_voices.Remove(voice);
			}

			if (_rtpcs.ContainsKey(voice))
			{
				MRtpcManager.Instance.RemoveVoice(voice);
				_rtpcs.Remove(voice);
			}

			if (_voices.Count == 0)
			{
				// Removing the last voice returns the whole instance to the pool.
				Pool();
			}
		}

		internal void SetDistance(double distance)
		{
			Distance = distance;
		}

		internal void SeekTo(float seekPosition)
		{
			// Stream through voice status and update if available
			for (int i = _voices.Count - 1; i >= 0; --i)
			{
				_voices[i].SeekTo(seekPosition);
			}
		}
		#endregion

		/// <summary>
		/// Used for callback on position.
		/// </summary>
		/// <param name="inst"></param>
		/// <param name="position"></param>
		public delegate void PositionAction(MInstance inst, Vector3 position);
	}
}
