/*
 * Caches Unity coroutine wait objects so that repeated waits reuse one object. It keeps one shared
 * end-of-frame wait, one fixed-update wait, and one WaitForSeconds per distinct duration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Caldavo
{
    public static class MYielders
    {
        static Dictionary<float, WaitForSeconds> _timeInterval = new Dictionary<float, WaitForSeconds>(100, new FloatComparer());
        static WaitForEndOfFrame _endOfFrame = new WaitForEndOfFrame();
        static WaitForFixedUpdate _fixedUpdate = new WaitForFixedUpdate();

        public static WaitForEndOfFrame EndOfFrame { get { return _endOfFrame; } }
        public static WaitForFixedUpdate FixedUpdate { get { return _fixedUpdate; } }

        public static WaitForSeconds Get(float seconds)
        {
            WaitForSeconds wfs;
            // Each duration is added the first time it is requested and is never removed. Lookups
            // use exact float equality, so 0.1 and 0.1000001 get separate entries.
            if (!_timeInterval.TryGetValue(seconds, out wfs))
                _timeInterval.Add(seconds, wfs = new WaitForSeconds(seconds));

            return wfs;
        }

        private class FloatComparer : IEqualityComparer<float>
        {
            bool IEqualityComparer<float>.Equals(float x, float y) { return x == y; }
            int IEqualityComparer<float>.GetHashCode(float obj) { return obj.GetHashCode(); }
        }
    }
}
