/*
 * Owns the pools behind playback: children, instances and voices, each kept in an available pool
 * and moved to an active or, for instances and voices, a virtual pool. Get methods take an object
 * from an available pool and mark it InTransition; the Set methods remove it from its kind's other
 * pools, set its status and put it into the target pool. Only the available pools create objects;
 * when no child is free, GetChild steals one from the active child pool by priority. Update
 * refreshes the active voice cache and the stealable pool's priority snapshot.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Caldavo
{
    //-------------------------------------------------------
    //CaldavoClass: MPoolManager
    //-------------------------------------------------------
    public class MPoolManager
    {
        #region Private variables
        /// <summary>
        /// Set by the first constructor only; a later construction returns early and creates no
        /// pools of its own.
        /// </summary>
        static MPoolManager _instance = null;
        public static MPoolManager Instance
        {
            get { return _instance; }
            private set { _instance = value; }
        }

        /// <summary>
        /// Runs before the constructor body and stays null when no manager exists yet; EnsurePools
        /// retries the lookup.
        /// </summary>
        MConfig _config = MManager.Instance != null ? MManager.Config : null;
        #endregion

        #region Public variables
        /// <summary>
        /// Maps a sound or a played root object to the voices filed under it; SetVoiceActive adds
        /// entries, and SetVoiceAvailable removes the voice from every set but leaves emptied sets
        /// in place.
        /// </summary>
        internal Dictionary<MPlayable, HashSet<MVoice>> objectVoices = new Dictionary<MPlayable, HashSet<MVoice>>();
        /// <summary>
        /// Rebuilt in each Update from the active voice pool.
        /// </summary>
        internal HashSet<MVoice> activePoolCache = new HashSet<MVoice>();
        internal MGenericPool _cAvailable = null;
        internal MStealablePool _cActive = null;
        internal MGenericPool _iAvailable = null;
        internal MGenericPool _iActive = null;
        internal MGenericPool _iVirtual = null;
        internal MGenericPool _vAvailable = null;
        internal MGenericPool _vActive = null;
        internal MGenericPool _vVirtual = null;
        internal List<MPoolable> activePoolables = new List<MPoolable>();
        #endregion

        #region Public functions
        /// <summary>
        /// Creates a new Caldavo Pool Manager object based on the manager's config
        /// </summary>
        public MPoolManager()
        {
            if (_instance != null)
            {
                return;
            }
            // Instance is assigned before EnsurePools, so it is set even when pool creation fails
            // for want of a config.
            _instance = this;
            if (!EnsurePools())
            {
                MDebug.LogError("MPoolManager attempted creating pools but could not get a config file!");
            }
        }
        #endregion

        public void Update()
        {
            if (activePoolCache == null)
            {
                activePoolCache = new HashSet<MVoice>();
            }
            else
            {
                activePoolCache.Clear();
            }
            // Replaces the list with the active voice pool's current objects, then the cache is
            // rebuilt from it.
            activePoolables = _vActive.GetObjects();
            for (int i = 0; i < activePoolables.Count; i++)
            {
                MVoice v = activePoolables[i] as MVoice;
                activePoolCache.Add(v);
            }
            // More than 100 virtual voices only logs a warning; nothing is dropped.
            if(_vVirtual.Count > 100)
            {
                Debug.LogWarning("Caldavo: check the virtual voice pool. It's a bit full now...");
            }

            // StealObject sees only this snapshot, so children activated or reprioritised since
            // the previous call cannot be stolen until it runs.
            _cActive.UpdatePriorityDict();
        }

        /// <summary>
        /// Creates each pool that is still null, so a repeat call only fills gaps; returns false,
        /// creating nothing, while no manager config can be found.
        /// </summary>
        private bool EnsurePools()
        {
            if (_config == null)
            {
                if (MManager.Instance != null && MManager.Config != null)
                {
                    _config = MManager.Config;
                }
                else
                {
                    return false;
                }
            }
            if (_cAvailable == null)
            {
                // Only the available pools get a creation function: the child pool gets the
                // config's minimum and maximum voice counts, the voice pool the minimum with 0 as
                // maximum, and the instance pool starts empty.
                _cAvailable = new MGenericPool(_config.MinVoiceCount, _config.MaxVoiceCount, MChild.CreateInstance, MConfig.VerboseLogging);
            }
            if (_cActive == null)
            {
                // The active child pool is the stealable one, so playing children can be reclaimed
                // by priority.
                _cActive = new MStealablePool(0, 0, null, false);
            }
            if (_iAvailable == null)
            {
                _iAvailable = new MGenericPool(0, 0, MInstance.CreateInstance, MConfig.VerboseLogging);
            }
            if (_iActive == null)
            {
                _iActive = new MGenericPool(0, 0, null, false);
            }
            if (_iVirtual == null)
            {
                _iVirtual = new MGenericPool(0, 0, null, false);
            }
            if (_vAvailable == null)
            {
                _vAvailable = new MGenericPool(_config.MinVoiceCount, 0, MVoice.CreateInstance, MConfig.VerboseLogging);
            }
            if (_vActive == null)
            {
                _vActive = new MGenericPool(0, 0, null, false);
            }
            if (_vVirtual == null)
            {
                _vVirtual = new MGenericPool(0, 0, null, false);
            }
            return true;
        }

        /// <summary>
        /// EnsureBuffer's result is treated as the number of objects it could not supply. Each
        /// missing child is taken from the active pool at priority 0, which can take any victim
        /// whose priority is above 0, and is reset, so its voice lets go of it first.
        /// </summary>
        public void EnsureBuffers()
        {
            //children
            int childBuffer = _cAvailable.EnsureBuffer(MManager.Config.VoiceBuffer);
            for (int i = 0; i < childBuffer; i++)
            {
                // A steal at priority 0 can take a child of any higher priority value; the loop
                // stops at the first failed steal.
                MChild child = (MChild)_cActive.StealObject(0, false);
                if (child == null)
                {
                    break;
                }
                child.Pool();
            }

            //instances
            if (_iAvailable.EnsureBuffer(MManager.Config.VoiceBuffer * 2) > 0)
            {
                // Instances and voices are buffered at twice the child buffer, and a shortfall is
                // only logged.
                MDebug.LogError("Caldavo: MInstance pool could not ensure buffer!");
            }

            //voices
            if (_vAvailable.EnsureBuffer(MManager.Config.VoiceBuffer * 2) > 0)
            {
                MDebug.LogError("Caldavo: MVoice pool could not ensure buffer!");
            }
        }

        public int AvailableVoiceCount { get { return _cAvailable.Count; } }
        public int ActiveVoiceCount { get { return _cActive.Count; } }


        internal MInstance GetInstance(byte priority)
        {
            // With no free instance this returns null; nothing is stolen.
            MInstance instance = (MInstance)_iAvailable.GetObject();
            if (instance == null && MConfig.DebugMode)
            {
                MDebug.LogWarning("Instance stealing not implemented!");
            }
            if (instance == null)
            {
                return null;
            }
            // InTransition is the status until one of the Set methods files the instance in a
            // pool.
            instance.SetStatus(MUtil.PoolState.InTransition);
            instance.SetPriority(priority);
            return instance;
        }

        internal bool SetInstanceAvailable(MInstance input)
        {
            _iActive.RemoveObject(input);
            _iVirtual.RemoveObject(input);
            input.SetStatus(MUtil.PoolState.Available);
            // A quad instance is marked available but not put back into the available pool, and
            // the call still reports success.
            if (input is MQuadInstance)
            {
                return true;
            }
            return _iAvailable.PutObject(input);
        }

        internal bool SetInstanceActive(MInstance input)
        {
            _iAvailable.RemoveObject(input);
            _iVirtual.RemoveObject(input);
            input.SetStatus(MUtil.PoolState.Active);
            return _iActive.PutObject(input);
        }

        internal bool SetInstanceVirtual(MInstance input)
        {
            _iActive.RemoveObject(input);
            _iAvailable.RemoveObject(input);
            input.SetStatus(MUtil.PoolState.Virtual);
            return _iVirtual.PutObject(input);
        }

        internal MVoice[] GetVoices(MPlayable input)
        {
            if (objectVoices.ContainsKey(input))
            {
                // ToArray returns a copy, so the result stays unchanged when voices are later
                // filed or removed.
                return objectVoices[input].ToArray();
            }
            return new MVoice[0];
        }

        /// <summary>
        /// The input's voices that play, that is hold a child; virtual ones are not counted.
        /// </summary>
        internal int GetVoiceCount(MPlayable input)
        {
            if (objectVoices.ContainsKey(input))
            {
                return objectVoices[input].Count(v => v.HasChild);
            }
            return 0;
        }

        internal MVoice GetVoice(byte priority)
        {
            // As with instances, an empty pool yields null and nothing is stolen.
            MVoice voice = (MVoice)_vAvailable.GetObject();
            if (voice == null && MConfig.DebugMode)
            {
                MDebug.LogWarning("Voice stealing not implemented!");
            }
            if (voice == null)
            {
                return null;
            }
            voice.SetStatus(MUtil.PoolState.InTransition);
            return voice;
        }

        internal bool SetVoiceAvailable(MVoice input)
        {
            // The voice is removed from every object's set, not only from its own parents' sets.
            _vVirtual.RemoveObject(input);
            _vActive.RemoveObject(input);
            input.SetStatus(MUtil.PoolState.Available);
            foreach (HashSet<MVoice> voices in objectVoices.Values)
            {
                voices.Remove(input);
            }
            return _vAvailable.PutObject(input);
        }

        internal bool SetVoiceActive(MVoice input)
        {
            _vVirtual.RemoveObject(input);
            _vAvailable.RemoveObject(input);
            input.SetStatus(MUtil.PoolState.Active);
            // A voice is filed by its sound and by the root that was played, so both can stop it.
            foreach (MPlayable key in new[] { input.ParentSound, input.ParentObject as MPlayable })
            {
                // ParentObject is cast with as, so a parent that is not an MPlayable is skipped
                // like a null one.
                if (key == null)
                {
                    continue;
                }
                if (!objectVoices.ContainsKey(key))
                {
                    objectVoices.Add(key, new HashSet<MVoice>());
                }
                objectVoices[key].Add(input);
            }
            return _vActive.PutObject(input);
        }

        internal bool SetVoiceVirtual(MVoice input)
        {
            _vAvailable.RemoveObject(input);
            _vActive.RemoveObject(input);
            input.SetStatus(MUtil.PoolState.Virtual);
            return _vVirtual.PutObject(input);
        }

        internal MChild GetChild(byte priority, bool stealSamePriority)
        {
            // A free child is taken first and stealing is the fallback; a stolen child is Reset
            // before reuse.
            MChild child = (MChild)_cAvailable.GetObject();
            if (child == null)
            {
                child = (MChild)_cActive.StealObject(priority, stealSamePriority);
                if (child == null)
                {
                    return null;
                }
                child.Reset();
            }
            child.SetStatus(MUtil.PoolState.InTransition);       
            
            return child;
        }

        internal bool SetChildAvailable(MChild input)
        {
            // Children have no virtual pool, so only the active pool is cleared before the child
            // is returned.
            _cActive.RemoveObject(input);            
            input.SetStatus(MUtil.PoolState.Available);           
            return _cAvailable.PutObject(input);
        }

        internal bool SetChildActive(MChild input)
        {
            _cAvailable.RemoveObject(input);            
            input.SetStatus(MUtil.PoolState.Active);            
            // The child becomes stealable only once UpdatePriorityDict next runs.
            return _cActive.PutObject(input);
        }
    }
}
