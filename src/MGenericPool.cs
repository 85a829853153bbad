using System;
using System.Collections.Generic;
using UnityEngine;

namespace Caldavo
{
    //-------------------------------------------------------
    //CaldavoClass: MGenericPool
    //Responsibility: object pool that creates on demand up to a cap
    //-------------------------------------------------------
    public class MGenericPool
    {
        protected List<MPoolable> _objects = new List<MPoolable>();
        private int _maxCapacity;
        private Func<MPoolable> _creationFunc;
        private bool _warnOnCreate;
        private int _created;

        #region Public functions
        public MGenericPool(int initialCapacity = 0, int maxCapacity = 0
            , Func<MPoolable> creationFunc = null
            , bool warnOnCreate = false)
        {
            Init(initialCapacity, maxCapacity, creationFunc, warnOnCreate);
        }

        /// <summary>
        /// maxCapacity caps how many objects this pool ever creates; 0 is no cap. The pool starts
        /// with initialCapacity new objects.
        /// </summary>
        public void Init(int initialCapacity, int maxCapacity, Func<MPoolable> creationFunc, bool warnOnCreate)
        {
            _maxCapacity = maxCapacity;
            _creationFunc = creationFunc;
            _warnOnCreate = warnOnCreate;
            EnsureBuffer(initialCapacity);
        }
        #endregion

        public int Count
        {
            get { return _objects.Count; }
        }

        /// <summary>
        /// Takes a pooled object out of the pool, else creates one; null when neither can be done.
        /// </summary>
        public MPoolable GetObject()
        {
            if (_objects.Count > 0)
            {
                MPoolable obj = _objects[_objects.Count - 1];
                _objects.RemoveAt(_objects.Count - 1);
                return obj;
            }
            return Create();
        }

        /// <summary>
        /// False for null and for an object already in the pool, which is not added twice.
        /// </summary>
        public bool PutObject(MPoolable obj)
        {
            if (obj == null || _objects.Contains(obj))
            {
                return false;
            }
            _objects.Add(obj);
            return true;
        }

        public bool RemoveObject(MPoolable obj)
        {
            return _objects.Remove(obj);
        }

        /// <summary>
        /// A copy, so the pool may change while the caller walks it.
        /// </summary>
        public List<MPoolable> GetObjects()
        {
            return new List<MPoolable>(_objects);
        }

        /// <summary>
        /// Creates objects until the pool holds n; returns how many it could not create.
        /// </summary>
        public int EnsureBuffer(int n)
        {
            while (_objects.Count < n)
            {
                MPoolable obj = Create();
                if (obj == null)
                {
                    return n - _objects.Count;
                }
                _objects.Add(obj);
            }
            return 0;
        }

        private MPoolable Create()
        {
            if (_creationFunc == null || (_maxCapacity > 0 && _created >= _maxCapacity))
            {
                return null;
            }
            _created++;
            if (_warnOnCreate)
            {
                Debug.LogWarning("Caldavo: pool creates a new object, " + _created + " so far.");
            }
            return _creationFunc();
        }
    }
}
