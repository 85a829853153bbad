/*
 * Keeps a list of mixer groups and forwards the per-frame Update to each of them in insertion
 * order; the most recently constructed mixer becomes the static Instance.
 */
using System.Collections.Generic;
using UnityEngine;
using System;

namespace Caldavo
{
    //-------------------------------------------------------
    //CaldavoClass: MMixer
    //-------------------------------------------------------
    public class MMixer
    {
       /// <summary>
       /// Assigned by every constructor call, so a later MMixer replaces the earlier one as
       /// Instance.
       /// </summary>
       private static MMixer _instance;

        public static MMixer Instance
        {
            get { return _instance; }
        }

        public bool Mute = false;
        #region Private variables
        List<MMixerGroup> _groups = new List<MMixerGroup>();
        #endregion

        #region Public functions
        //-------------------------------------------------------
        //CaldavoMethod: constructor
        //return: -      
        //-------------------------------------------------------
        public MMixer(MConfig config)
        {
            _instance = this;
        }
        #endregion

        public void Update()
        {
            if (_groups != null)
            {
                for (int i = 0; i < _groups.Count; i++)
                {
                    _groups[i].Update();
                }
            }
        }

        /// <summary>
        /// Null groups are ignored and a group already in the list is not added again, so each
        /// group is updated once per frame.
        /// </summary>
        public void AddGroup(MMixerGroup group)
        {
            if (group == null)
                return;
            if (_groups == null)
                _groups = new List<MMixerGroup>();
            if (!_groups.Contains(group))
                _groups.Add(group);
        }

        /// <summary>
        /// Removing a null group or one that is not in the list does nothing.
        /// </summary>
        public void RemoveGroup(MMixerGroup group)
        {
            if (group == null)
                return;
            if (_groups == null)
                _groups = new List<MMixerGroup>();
            if (_groups.Contains(group))
                _groups.Remove(group);
        }
    }
}
