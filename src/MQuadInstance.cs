using System.Collections.Generic;
using UnityEngine;

namespace Caldavo
{
	public class MQuadInstance : MInstance
	{
		public static Transform ListenerTransform;

		public override void Pool()
		{
			// Reset also unsubscribes SimpleUpdatePosition from camera moves, but not
			// UpdateQuadPosition, which SetVoices subscribed.
			Reset();
			MPoolManager.Instance.SetInstanceAvailable(this);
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

			// The empty override makes UpdatePosition always force voice updates, while the quad
			// placement itself comes from UpdateQuadPosition.
			PositioningOverride = QuadFakeUpdatePosition;

			// SetPosition runs before _voices is replaced, so its forced update reaches the voices
			// from the previous list.
			SetPosition(ListenerTransform.position);
			MListener.CameraPositionChanged += UpdateQuadPosition;

			// Each voice sits one OffsetFactor to the side and one forward or back; with a factor
			// of 2, front left is at listener plus (2, 0, -2).
			flOffset = new Vector3(1, 0, -1) * OffsetFactor;
			frOffset = new Vector3(-1, 0, -1) * OffsetFactor;
			rlOffset = new Vector3(1, 0, 1) * OffsetFactor;
			rrOffset = new Vector3(-1, 0, 1) * OffsetFactor;

			// The caller's list is stored as it is, not copied, so later changes to that list
			// change this instance's voices.
			_voices = voiceInput;

			UpdateQuadPosition();
		}

		public static void QuadFakeUpdatePosition(MInstance inst, Vector3 position)
		{
			// Positioning of the quad voices is done in UpdateQuadPosition,
			// which follows the listener instead of a parent transform.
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
