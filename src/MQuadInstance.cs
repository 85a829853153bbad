using System.Collections.Generic;
using UnityEngine;

namespace Caldavo
{
	public class MQuadInstance : MInstance
	{
		public static Transform ListenerTransform;

		public override void Pool()
		{
			// Reset unsubscribes SimpleUpdatePosition from camera moves; UpdateQuadPosition, which
			// SetVoices subscribed, is taken off here.
			MListener.CameraPositionChanged -= UpdateQuadPosition;
			Reset();
			MPoolManager.Instance.SetInstanceAvailable(this);
		}

		/// <summary>
		/// Every position update places the four voices around the listener.
		/// </summary>
		internal override bool UpdatePosition(bool force)
		{
			UpdateQuadPosition();
			return true;
		}

		public static float OffsetFactor = 1;

		private Vector3 flOffset;
		private Vector3 frOffset;
		private Vector3 rlOffset;
		private Vector3 rrOffset;

		public void SetVoices(List<MVoice> voiceInput)
		{
			if (voiceInput.Count != 4)
			{
				Debug.LogError("QuadAmbience instance received invalid amount of voices!");
			}

			if (ListenerTransform == null)
			{
				ListenerTransform = MListener.Instance.ListenerGameObject.transform;
			}

			// SetPosition runs before the voices join, so its forced update places none of them.
			SetPosition(ListenerTransform.position);
			MListener.CameraPositionChanged += UpdateQuadPosition;

			// Each voice sits one OffsetFactor to the side and one forward or back; with a factor
			// of 2, front left is at listener plus (2, 0, -2).
			flOffset = new Vector3(1, 0, -1) * OffsetFactor;
			frOffset = new Vector3(-1, 0, -1) * OffsetFactor;
			rlOffset = new Vector3(1, 0, 1) * OffsetFactor;
			rrOffset = new Vector3(-1, 0, 1) * OffsetFactor;

			// The voices join through AddVoice, so each one leaves the instance when it stops.
			for (int i = 0; i < voiceInput.Count; i++)
			{
				AddVoice(voiceInput[i]);
			}

			UpdateQuadPosition();
		}

		public bool UpdateQuadPosition()
		{
			Position = ListenerTransform.position;

			// Voices are placed by index, so anything other than exactly four voices leaves them
			// unplaced.
			if (_voices.Count != 4)
			{
				if (MConfig.DebugMode)
				{
					Debug.LogWarning("MQuadAmbience has invalid amount of voices!");
				}
				return false;
			}

			_voices[0].SetPosition(Position + flOffset);
			_voices[1].SetPosition(Position + frOffset);
			_voices[2].SetPosition(Position + rlOffset);
			_voices[3].SetPosition(Position + rrOffset);

			return true;
		}
	}
}
