namespace Caldavo
{
    using Extended;
    using UnityEngine;
    using Event = Caldavo.MEvent.Event;
    using Events = Caldavo.MEvent.Event.Events;

    /// <summary>
    /// Every operation quietly does nothing when there is no instance. Getters return -1 or 255
    /// instead.
    /// </summary>
    public class MHandle
    {
        internal MInstance _instance;

        public bool HasInstance
        {
            get
            {
                return _instance != null;
            }
        }
        /// <summary>
        /// Through SetInstance, the instance is linked back to this handle. Flat panning relies on
        /// that link.
        /// </summary>
        public MHandle(MInstance inst)
        {
            SetInstance(inst);
        }

        /// <summary>
        /// There is only a setter. Values set without an instance are dropped.
        /// </summary>
        public float InputParameter
        {
            set
            {
                if (HasInstance)
                {
                    _instance.InputParameter = value;
                }
            }
        }

        public float TimeStamp
        {
            get
            {
                if (_instance != null)
                {
                    return _instance.TimeStamp;
                }
                return -1;
            }
        }

        public float Age
        {
            get
            {
                if (HasInstance)
                {
                    return _instance.Age;
                }
                return -1;
            }
        }

        public void SetInstance(MInstance inst)
        {
            // The back-link moves to whichever handle set the instance last.
            _instance = inst;
            if (HasInstance)
                _instance.Handle = this;
        }

        /// <summary>
        /// Merge a param handle inside this one
        /// </summary>
        /// <param name="input"></param>
        public void MergeHandle(MHandle input)
        {
            // Both sides need an instance. The input's instance is merged into this one.
            if (!HasInstance || !input.HasInstance)
                return;

            _instance.MergeInstance(input._instance);
        }

        /// <summary>
        /// Resume a paused instance
        /// </summary>
        /// <param name="fadeTime">fadeTime on time/param transitions</param>
        public MHandle Play(float fadeTime = -1)
        {
            // Returns this so calls can be chained, as PlayFlat does, also without an instance.
            if (!HasInstance)
                return this;

            _instance.Play(fadeTime);
            return this;
        }

        /// <summary>
        /// Stop spawned instance
        /// </summary>
        /// <param name="fadeTime">fadeTime on time/param transitions</param>
        public void Stop(float fadeTime = -1)
        {
            if (!HasInstance)
                return;

            _instance.Stop(fadeTime);
        }

        /// <summary>
        /// Pause the spawned instance
        /// </summary>
        /// <param name="fadeTime">fadeTime on time/param transitions</param>
        public void Pause(float fadeTime = -1)
        {
            if (!HasInstance)
                return;

            _instance.Pause(fadeTime);
        }

        /// <summary>
        /// UnPauses the instance.
        /// </summary>
        /// <param name="fadeTime">fadeTime on time/param transitions.</param>
        public void UnPause(float fadeTime = -1)
        {
            if (!HasInstance)
                return;

            _instance.UnPause(fadeTime);
        }

        /// <summary>
        /// Sets the instance priority (lower = higher )
        /// </summary>
        /// <param name="priority">Instance priority.</param>
        public void SetPriority(byte priority)
        {
            if (!HasInstance)
                return;

            _instance.SetPriority(priority);
        }

        /// <summary>
        /// Gets the instance priority.
        /// </summary>
        /// <returns>The instance priority.</returns>
        public byte GetPriority()
        {
            // 255 is the lowest priority, since lower values mean higher priority.
            if (!HasInstance)
                return 255;

            return _instance.GetPriority();
        }

        /// <summary>
        /// Sets instance panning.
        /// </summary>
        /// <param name="pan">Instance panning.</param>
        public void SetPanning(float pan)
        {
            if (!HasInstance)
                return;

            _instance.SetPanning(pan);
        }

        /// <summary>
        /// Sets instance parent.
        /// </summary>
        /// <param name="parent">Instance parent.</param>
        public void SetParent(Transform parent)
        {
            if (!HasInstance)
                return;

            _instance.SetParent(parent);
        }

        /// <summary>
        /// Sets instance position.
        /// </summary>
        /// <param name="position">Instance position.</param>
        public void SetPosition(Vector3 position)
        {
            if (!HasInstance)
                return;

            _instance.SetPosition(position);
        }

        /// <summary>
        /// Sets instance volume.
        /// </summary>
        /// <param name="volume">Instance volume.</param>
        public void SetVolume(float volume)
        {
            if (!HasInstance)
                return;

            _instance.SetVolume(volume);
        }

        internal void SetPitch(float pitch)
        {
            if (!HasInstance)
                return;

            _instance.SetPitch(pitch);
        }

        public void SetHrtf(bool hrtf)
        {
            if (!HasInstance)
                return;

            _instance.SetHrtf(hrtf);
        }

        /// <summary>
        /// Distance and seeking are internal. Flat panning sets distance itself from the screen
        /// position.
        /// </summary>
        internal void SetDistance(double distance)
        {
            if (HasInstance)
                _instance.SetDistance(distance);
        }

        internal void SeekTo(float seekPosition)
        {
            if (HasInstance)
                _instance.SeekTo(seekPosition);
        }
    }
}
