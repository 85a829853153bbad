using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace Caldavo
{
    //-------------------------------------------------------
    //CaldavoClass: MMixerGroup
    //Responsibility: volume, mute and voice limit shared by the voices that output to it
    //-------------------------------------------------------
    public class MMixerGroup : ScriptableObject
    {
        public AudioMixerGroup UnityGroup = null;
        public float VolumeLinear = 1f;
        public bool Mute = false;
        /// <summary>
        /// 0 is no limit.
        /// </summary>
        public int MaxVoices = 0;
        /// <summary>
        /// At the limit, Newest keeps new voices silent and Oldest stops the oldest voice.
        /// </summary>
        public MUtil.AgeEdgeItem PoolCulling = MUtil.AgeEdgeItem.Newest;

        private List<MVoice> _voices = new List<MVoice>();

        public AudioMixerGroup GetGroup()
        {
            return UnityGroup;
        }

        /// <summary>
        /// Voices that hold a child.
        /// </summary>
        public int VoiceCount
        {
            get
            {
                int count = 0;
                for (int i = 0; i < _voices.Count; i++)
                {
                    if (_voices[i].HasChild)
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// Joining its first voice also registers the group with the mixer, which updates it.
        /// </summary>
        public void AddVoice(MVoice voice)
        {
            if (!_voices.Contains(voice))
            {
                _voices.Add(voice);
            }
            MManager.Mixer.AddGroup(this);
        }

        public void RemoveVoice(MVoice voice)
        {
            _voices.Remove(voice);
        }

        /// <summary>
        /// Stops the oldest voice that holds a child; false when there is none.
        /// </summary>
        public bool StopOldestVoice()
        {
            MVoice oldest = null;
            for (int i = 0; i < _voices.Count; i++)
            {
                if (_voices[i].HasChild && (oldest == null || _voices[i].TimeStamp < oldest.TimeStamp))
                {
                    oldest = _voices[i];
                }
            }
            if (oldest == null)
            {
                return false;
            }
            oldest.Stop(-1);
            return true;
        }

        public void Update()
        {
            for (int i = 0; i < _voices.Count; i++)
            {
                _voices[i].SetGroupVolume(VolumeLinear);
            }
        }
    }
}
