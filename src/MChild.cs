using UnityEngine;

// <summary>
// All the functions that can be called to any audio object in CALDAVO.
// ATPInstance are made of ATPChilds, and usually you can call
// the same function on any of them to modify their output.
// ATP Child don't know about ATP Clips and ATP Sets,
// the functions that bypass ATP Instances should not be called without knowing
// what you are doing.
// </summary>
namespace Caldavo
{
	/// <summary>
	/// Runtime representation of a playing audioclip.
	/// </summary>
	[ExecuteInEditMode]
	public class MChild : MPoolable, IPoolable
	{
		#region DEBUG
		private static int _childCount;
		/// <summary>
		/// Zero-pads the debug counter to three digits for GameObject names, so 7 gives "007" and
		/// 42 gives "042"; from 1000 on the number is used as it stands.
		/// </summary>
		private static string _count
		{
			get
			{
				string zeros = string.Empty;
				string count = _childCount.ToString();

				if (_childCount < 10)
				{
					zeros = "00";
				}
				else if (_childCount < 100)
				{
					zeros = "0";
				}

				return zeros + count;
			}
		}

		public delegate void ComponentCallback(GameObject go);

		public static ComponentCallback MChildComponentCallback;
		#endregion

		/// <summary>
		/// The logic layer that plays audio.
		/// </summary>
		protected MAudioSourceController Controller;

		/// <summary>
		/// Action subscribed when child is part of an ATPVIoce.
		/// </summary>
		public MManager.Action VoiceUnsubscription;

		#region public properties/getters
		public static int ChildCount
		{
			get { return _childCount; }
			private set { _childCount = value; }
		}

		public Vector3 Position
		{
			get
			{
				return Controller.Transform.position;
			}
			set
			{
				Controller.Transform.position = value;
			}
		}

		public bool IsPlaying
		{
			get { return Controller.IsPlaying; }
		}

		public AudioClip Clip
		{
			get { return Controller.Clip; }
			set { Controller.Clip = value; }
		}

		public float Volume
		{
			get { return Controller.Volume; }
			set { Controller.Volume = value; }
		}

		public float Pitch
		{
			get { return Controller.Pitch; }
			set { Controller.Pitch = value; }
		}

		public bool Loop
		{
			get { return Controller.Loop; }
			set { Controller.Loop = value; }
		}

		public float SpatialBlend
		{
			get { return Controller.SpatialBlend; }
			set { Controller.SpatialBlend = value; }
		}

		public UnityEngine.Audio.AudioMixerGroup MixerGroup
		{
			get { return Controller.MixerGroup; }
			set { Controller.MixerGroup = value; }
		}

		public float Pan
		{
			get { return Controller.Pan; }
			set { Controller.Pan = value; }
		}

		public bool Hrtf
		{
			get { return Controller.Hrtf; }
			set { Controller.Hrtf = value; }
		}

		public float Spread
		{
			get { return Controller.Spread; }
			set { Controller.Spread = value; }
		}

		public float Doppler
		{
			get { return Controller.Doppler; }
			set { Controller.Doppler = value; }
		}

		public float ReverbZoneMix
		{
			get { return Controller.ReverbZoneMix; }
			set { Controller.ReverbZoneMix = value; }
		}

		public bool BypassFx
		{
			get { return Controller.BypassFx; }
			set { Controller.BypassFx = value; }
		}

		public bool BypassEarFx
		{
			get { return Controller.BypassEarFx; }
			set { Controller.BypassEarFx = value; }
		}

		public bool BypassEarPause
		{
			get { return Controller.BypassEarPause; }
			set { Controller.BypassEarPause = value; }
		}

		public bool BypassEarVolume
		{
			get { return Controller.BypassEarVolume; }
			set { Controller.BypassEarVolume = value; }
		}

		public float SourcePosition
		{
			get { return Controller.SourcePosition; }
			set { Controller.SourcePosition = value; }
		}

		public float LpfFreq
		{
			get { return Controller.LpfFreq; }
			set { Controller.LpfFreq = value; }
		}

		public float LpfQ
		{
			get { return Controller.LpfQ; }
			set { Controller.LpfQ = value; }
		}

		public float HpfFreq
		{
			get { return Controller.HpfFreq; }
			set { Controller.HpfFreq = value; }
		}

		public float HpfQ
		{
			get { return Controller.HpfQ; }
			set { Controller.HpfQ = value; }
		}
		#endregion

		#region public methods
		/// <summary>
		/// Create a new gameobject in the editor with an audiosource component.
		/// </summary>
		/// <returns></returns>
		public static MChild CreateInstance()
		{
			// Debug
			_childCount++;

			// GameObject creation
			GameObject go = new GameObject("MChild_" + _count);
			// Every child object lives under the manager transform, so the scene hierarchy holds
			// one flat list of children.
			go.transform.parent = MManager.Transform;

			// ATP Child creation and setup
			MChild child = new MChild();
			// The controller must be created and linked back to this child before Init runs, so
			// Init can already reach its owning child.
			child.Controller = go.AddComponent<MAudioSourceController>();
			child.Controller.Child = child;
			child.Controller.Init();

			if (MChildComponentCallback != null)
			{
				MChildComponentCallback(go);
			}

			return child;
		}

		#region IPoolable

		/// <summary>
		/// Set priority value of this child and mark it has priority set.
		/// </summary>
		/// <param name="priority"></param>
		public override void SetPriority(byte priority)
		{
			_priority = priority;
		}

		/// <summary>
		/// Retrieve priority value of this child.
		/// </summary>
		public override byte GetPriority()
		{
			// The returned priority is derived from both the stored priority and the play
			// timestamp, so two children with equal priority can still rank apart by age.
			return MUtil.GeneratePriority(_priority, TimeStamp);
		}

		/// <summary>
		/// Set pool status of this object.
		/// In case Virtual is set the function will ignore the assignation.
		/// </summary>
		/// <param name="status"></param>
		public override void SetStatus(MUtil.PoolState status)
		{
			// Ignore, Virtual is only for instances and voices
			if (status == MUtil.PoolState.Virtual)
			{
				// Virtual is dropped on purpose: a child keeps its last real state while its
				// instance or voice goes virtual.
				return;
			}

			Status = status;
		}

		/// <summary>
		/// Set pool status of this child to available.
		/// </summary>
		public override void Pool()
		{
			// Stop the child and reset values + empty up events called
			Reset();

			// Pool in the manager
			MPoolManager.Instance.SetChildAvailable(this);
		}

		/// <summary>
		/// Set pool status of this child to active.
		/// </summary>
		public override void UnPool()
		{
			// Pool in the manager
			MPoolManager.Instance.SetChildActive(this);
		}

		/// <summary>
		/// Reset values and stop audio source.
		/// </summary>
		public override void Reset()
		{
			// The voice unsubscription runs before the stop, so the owning voice drops this child
			// while it still holds its clip and settings.
			if (VoiceUnsubscription != null)
			{
				VoiceUnsubscription();
			}

			VoiceUnsubscription = null;

			// The fields below are the defaults a pooled child must have before reuse:
			// untimestamped, priority 128, not looping, full volume.
			Controller.Stop();
			TimeStamp = -1;
			SetPriority(128);
			Loop = false;
			Volume = 1;
		}
		#endregion

		/// <summary>
		/// Play this audio child, fading in when a fade time is given.
		/// </summary>
		/// <returns>True is audio is playing.</returns>
		public bool Play(float fadeTime = 0f)
		{
			// Pool this child as active
			UnPool();

			// Play with fade in
			if (fadeTime > 0f)
			{
				// The fade is set up before Play starts the source, so playback begins at the
				// fade's start level rather than at full volume.
				Controller.FadeIn(fadeTime);
				Controller.Play();
				return IsPlaying;
			}

			// Play without fade in
			Controller.Play();

			return IsPlaying;
		}

		/// <summary>
		/// Stop playback of this child and return it's stopping point.
		/// Overload allow to set fade time.
		/// </summary>
		/// <param name="position">Where playback stops.</param>
		/// <param name="fadeTime">How long to fadeout in seconds.</param>
		public void Stop(out float position, float fadeTime = 0f)
		{
			// The reported stop point includes the fade length, since playback continues through
			// the fade; with position 2.5 and fade 1.0 the result is 3.5. A negative fade adds
			// nothing.
			position = SourcePosition + Mathf.Clamp(fadeTime, 0, float.MaxValue);

			// Fade out
			if (fadeTime > 0f)
			{
				Controller.FadeOut(fadeTime);
				// A fading child is not pooled here; it stays active until the fade out ends.
				return;
			}

			// Immediate stop
			Controller.Stop();

			// Pool
			Pool();
		}

		/// <summary>
		/// Immediately stop an un-pool
		/// </summary>
		internal void StopAndPool()
		{
			Controller.Stop();
			Pool();
		}

		/// <summary>
		/// Start playback from the timestamp and return true if playing.
		/// </summary>
		/// <param name="playbackTime"></param>
		/// <returns></returns>
		public bool UnPause(float playbackTime, float fadeTime = 0f)
		{
			// Unpooling first marks the child active again, so the pool does not hand it out while
			// it resumes.
			UnPool();

			if (fadeTime > 0f)
			{
				Controller.FadeIn(fadeTime);
			}

			Controller.UnPause(playbackTime);

			return IsPlaying;
		}
		#endregion
	}
}
