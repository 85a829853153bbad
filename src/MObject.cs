/*
 * A serializable sound asset with delay, probability, hash and output group settings. The three
 * Play entry points differ only in how they trigger an instance: in 2D with panning, attached to a
 * parent, or at a world position. Each wraps the instance in an MHandle. It then either plays the
 * instance at once or, when the combined delay is positive, starts the Delay coroutine on the
 * MDelay singleton. A null return means no instance was triggered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Caldavo
{
    [Serializable]
    public class MObject : ScriptableObject, ISerializationCallbackReceiver
    {
        public float PlaybackDelay = 0;
        public float RandomDelay = 0;

        public int Hash = -1;
        public float Probability = 100f;
        [SerializeField]public MMixerGroup OutputGroup = null;

        /// <summary>
        /// Recomputed on every read as PlaybackDelay plus a random float from 0 to RandomDelay, so
        /// two reads can differ. With PlaybackDelay 0.5 and RandomDelay 0.2, it falls between 0.5
        /// and 0.7.
        /// </summary>
        private float _delayTime { get { return PlaybackDelay + UnityEngine.Random.Range(0, RandomDelay); } }

        /// <summary>
        /// Only playables can return an instance. An MSound always does, and a container does when
        /// any item is an AudioClip or returns one, checked recursively through nested containers.
        /// </summary>
        public virtual bool ReturnsInstance
        {
            get
            {
                if (this is MPlayable)
                {
                    if (this is MSound)
                        return true;

                    if (this is MContainer)
                    {
                        MContainer container = this as MContainer;
                        for (int x = 0; x < container.PItems.Count; x++)
                        {
                            // Returns at the first item that is a clip or that yields an instance
                            // itself, so later items are not checked.
                            if (container.PItems[x].Content is AudioClip || (container.PItems[x].Content as MObject).ReturnsInstance)
                                return true;
                        }
                    }
                }
                return false;
            }
        }



        public virtual void OnBeforeSerialize()
        {
            // Only -1 counts as unset, so a hash taken from the name is kept even if the asset is
            // later renamed.
            if (Hash == -1)
                Hash = Animator.StringToHash(name);
        }

        public virtual void OnAfterDeserialize() { }

        public MHandle Play2D(float panning = 0, float inputParameter = -1, float volume = 1, float delayTime = 0)
        {
            var inst = MCoreLogic.Trigger2D(this, panning, volume, inputParameter);

            if (inst != null)
            {
                var handle = new MHandle(inst);
                // The random delay is read once here, so the same value decides both the branch
                // and the wait. PlaybackDelay 0.5, RandomDelay 0 and delayTime 0.25 give a 0.75
                // wait.
                var playDelay = _delayTime + delayTime;
                if (playDelay > 0)
                    MDelay.Instance.StartCoroutine(Delay(playDelay, handle));
                else
                    inst.Play(-1);
                // The handle comes back at once, before a delayed start has happened, so callers
                // can stop or adjust it during the wait.
                return handle;
            }
            return null;
        }

        public MHandle Play(Transform parent, float inputParameter = -1, float volume = 1, float delayTime = 0)
        {
            var inst = MCoreLogic.Trigger(this, parent, volume, inputParameter);

            if (inst != null)
            {
                var handle = new MHandle(inst);
                var playDelay = _delayTime + delayTime;
                if (playDelay > 0)
                    MDelay.Instance.StartCoroutine(Delay(playDelay, handle));
                else
                    inst.Play(-1);
                return handle;
            }
            return null;
        }

        public MHandle Play(Vector3 position, float inputParameter = -1, float volume = 1, float delayTime = 0)
        {
            var inst = MCoreLogic.Trigger(this, position, volume, inputParameter);

            if (inst != null)
            {
                var handle = new MHandle(inst);
                var playDelay = _delayTime + delayTime;
                if (playDelay > 0)
                    MDelay.Instance.StartCoroutine(Delay(playDelay, handle));
                else
                    inst.Play(-1);
                 return handle;
            }
            return null;
        }

        /// <summary>
        /// The wait object comes from the shared cache, so repeated equal delays reuse one object.
        /// A handle stopped during the wait has lost its instance, and nothing starts.
        /// </summary>
        IEnumerator Delay(float time, MHandle handle)
        {
            yield return MYielders.Get(time);
            handle.Play(-1);
        }
    }
}
