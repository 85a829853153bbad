/*
 * Extends the generic pool with priority-based stealing. UpdatePriorityDict groups the pooled
 * objects by their current priority into a cache, and StealObject picks a victim from that cache,
 * removing it from both the pool and the cache. The cache is only a snapshot, so objects added or
 * reprioritised after the last refresh are invisible to stealing.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Caldavo
{
    //-------------------------------------------------------
    //CaldavoClass: MStealablePool
    //Responsibility: stealable object pool
    //-------------------------------------------------------
    public class MStealablePool : MGenericPool
    {
        /// <summary>
        /// Priority value to the objects holding it as of the last refresh; a key whose list
        /// empties during stealing is removed.
        /// </summary>
        Dictionary<byte, List<MPoolable>> _priorityCache;

        #region Public functions

        //-------------------------------------------------------
        //CaldavoMethod: MStealablePool
        //Description: constructor
        //opt: initialCapacity, maxCapacity, creationFunc, warnOnCreate -  (default: 0, 0, null, false) 
        //return: -      
        //-------------------------------------------------------
        public MStealablePool(int initialCapacity = 0, int maxCapacity = 0
            , System.Func<MPoolable> creationFunc = null
            , bool warnOnCreate = false) : base(0, 0, null, false)
        {
            // The base is built empty, and Init then applies the real arguments.
            Init(initialCapacity, maxCapacity, creationFunc, warnOnCreate);
            _priorityCache = new Dictionary<byte, List<MPoolable>>();
        }

        #endregion

        public void UpdatePriorityDict()
        {
            // Rebuilt from scratch, so objects that have left the pool since the last call drop
            // out.
            _priorityCache.Clear();
            for (int i = 0; i < _objects.Count; i++)
            {
                byte priority = _objects[i].GetPriority();
                if (_priorityCache.ContainsKey(priority))
                {
                    _priorityCache[priority].Add(_objects[i]);
                }
                else
                {
                    _priorityCache.Add(priority, new List<MPoolable>());
                    _priorityCache[priority].Add(_objects[i]);
                }
            }
        }

        /// <summary>
        /// Takes only objects whose priority value is above the request, or equal to it when
        /// stealSamePriority is set. For example, a request at 10 can take 12 but not 10. Keys are
        /// scanned from the highest value (the least important) down, and the scan stops at the
        /// first key below the request.
        /// </summary>
        public MPoolable StealObject(byte priority, bool stealSamePriority)
        {
            // At priority 0, equal-priority stealing is turned off, so a request at 0 never takes
            // another object at 0.
            if(priority == 0)
            {
                stealSamePriority = false;
            }
            List<byte> priorityList = new List<byte>();
            foreach (byte prio in _priorityCache.Keys)
            {
                priorityList.Add(prio);
            }
            if (priorityList.Count <= 0)
            {
                return null;
            }
            // Descending order: for keys 200, 50 and 10, a request at 20 tries 200 first and stops
            // before reaching 10.
            priorityList.Sort((a, b) => b.CompareTo(a));
            MPoolable victim = null;
            byte victimPriority = 255;
            bool found = false;
            for (int i = 0; i < priorityList.Count; i++)
            {
                // An equal key without stealSamePriority, or a higher key with an empty list, is
                // passed over and the scan moves to the next key.
                if (priorityList[i] > priority || (priorityList[i] == priority && stealSamePriority))
                {
                    if (_priorityCache[priorityList[i]].Count > 0)
                    {
                        found = true;
                    }
                }
                else if (priorityList[i] < priority)
                {
                    break;
                }
                if (found)
                {
                    victimPriority = priorityList[i];
                    // The first object listed under the chosen key is the victim.
                    victim = _priorityCache[victimPriority][0];
                    // If the base pool refuses the removal, null is returned without trying other
                    // objects.
                    if (RemoveObject(victim))
                    {
                        _priorityCache[victimPriority].Remove(victim);
                        if (_priorityCache[victimPriority].Count == 0)
                        {
                            _priorityCache.Remove(victimPriority);
                        }
                        return victim;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            return null;
        }
    }
}
