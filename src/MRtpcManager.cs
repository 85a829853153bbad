/*
 * Maps parameter values to per-voice volume, pitch and filter settings through the curves of
 * modulation items. Values are kept per instance and per RTPC hash; the static setters store a
 * value and, if it changed, mark it dirty, and Update then recomputes, once each, every voice
 * subscribed to a dirty value. AddVoice subscribes a voice to the values its items read and
 * computes it at once, while RemoveVoice and RemoveInstance drop the bookkeeping. The most
 * recently constructed manager is the static Instance behind the static accessors.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Caldavo
{
    public class MRtpcManager
    {
        private static MRtpcManager _instance;
        private Dictionary<MInstance, InstanceValue> _instValues = new Dictionary<MInstance, InstanceValue>();
        private Dictionary<int, RtpcValue> _rtpcValues = new Dictionary<int, RtpcValue>();
        /// <summary>
        /// Keyed by value-object identity, since ParameterValue defines no equality; each list
        /// holds the voices to recompute when that value changes.
        /// </summary>
        private Dictionary<ParameterValue, List<MVoice>> _parameterAssignments = new Dictionary<ParameterValue, List<MVoice>>();
        private Dictionary<MVoice, List<MModulationItem>> _voiceMods = new Dictionary<MVoice, List<MModulationItem>>();
        /// <summary>
        /// Results of trigger-only items, computed on a voice's first update and kept until
        /// RemoveVoice.
        /// </summary>
        private Dictionary<MVoice, TriggerValues> _voiceTriggers = new Dictionary<MVoice, TriggerValues>();
        /// <summary>
        /// Both dirty lists are checked with Contains before adding, so each entry appears at most
        /// once.
        /// </summary>
        private List<ParameterValue> _dirtyValues = new List<ParameterValue>();
        private List<MVoice> _dirtyVoices = new List<MVoice>();

        public static MRtpcManager Instance
        {
            get { return _instance; }
            private set { _instance = value; }
        }

        public MRtpcManager()
        {
            _instance = this;
        }

        public void Update()
        {
            // First pass: expand changed values into their subscribed voices; a voice reached
            // through several values is queued once.
            for (int i = 0; i < _dirtyValues.Count; i++)
            {
                if (_parameterAssignments.ContainsKey(_dirtyValues[i]))
                {
                    for (int j = 0; j < _parameterAssignments[_dirtyValues[i]].Count; j++)
                    {
                        MVoice item = _parameterAssignments[_dirtyValues[i]][j];
                        if (!_dirtyVoices.Contains(item))
                        {
                            _dirtyVoices.Add(item);
                        }
                    }
                }
            }
            _dirtyValues.Clear();
            // Second pass: each queued voice is recomputed from all of its items, not only from
            // the ones whose values changed.
            for (int k = 0; k < _dirtyVoices.Count; k++)
            {
                MVoice voice = _dirtyVoices[k];
                UpdateVoice(voice);
            }
            _dirtyVoices.Clear();
        }

        public enum Parameters
        {
            NONE,
            Instance,
            RTPC
        }

        public enum Targets
        {
            volume,
            pitch,
            lpf,
            hpf
        }

        /// <summary>
        /// Combines a voice's modulation items into its four Rtpc outputs: gains and pitch factors
        /// multiply, low-pass cut-offs keep the lowest value and high-pass cut-offs the highest,
        /// starting from 1, 1, 22000 and 10.
        /// </summary>
        private void UpdateVoice(MVoice voice)
        {
            if (!_voiceMods.ContainsKey(voice))
            {
                if (MConfig.DebugMode)
                {
                    Debug.LogError("Voice not subscribed to RTPC updates properly!");
                }
                return;
            }
            TriggerValues val = null;
            // No trigger entry means this is the voice's first update, so trigger-only items are
            // evaluated now into values kept for later updates.
            bool doVal = !_voiceTriggers.ContainsKey(voice);
            if (doVal)
            {
                _voiceTriggers.Add(voice, new TriggerValues());
            }
            val = _voiceTriggers[voice];
            if (doVal)
            {
                val.Volume = 1;
                val.Pitch = 1;
                val.Lpf = 22000;
                val.Hpf = 10;
            }
            float finalPitchmod = 1;
            float finalGainmod = 1;
            float finalLpf = 22000;
            float finalHpf = 10;
            for (int i = 0; i < _voiceMods[voice].Count; i++)
            {
                MModulationItem mod = _voiceMods[voice][i];
                // Trigger-only items apply only on the first update; on later updates they are
                // taken out of the voice's list, and i is stepped back so the following item is
                // not skipped.
                if (!mod.TriggerOnly || doVal)
                {
                    ParameterValue curVal = null;
                    switch (mod.Input)
                    {
                        case Parameters.Instance:
                            curVal = _instValues[voice.ParentInstance];
                            break;

                        case Parameters.RTPC:
                            curVal = GetVal(mod, voice.ParentInstance);
                            break;

                        case Parameters.NONE:
                        default:
                            break;
                    }
                    if (curVal == null)
                    {
                        continue;
                    }
                    switch (mod.Output)
                    {
                        case Targets.volume:
                            // The curve output is in decibels and becomes a linear factor; two
                            // items with factors 0.5 and 0.8 give 0.4.
                            float gainmodval = MUtil.DecibelToLinear(mod.Curve.Evaluate(curVal.GetValue()));
                            if (mod.TriggerOnly)
                            {
                                val.Volume *= gainmodval;
                            }
                            else
                            {
                                finalGainmod *= gainmodval;
                            }
                            break;

                        case Targets.pitch:
                            // The curve output goes through MUtil.St2pitch and multiplies like
                            // gain.
                            float pitchmodval = MUtil.St2pitch(mod.Curve.Evaluate(curVal.GetValue()));
                            if (mod.TriggerOnly)
                            {
                                val.Pitch *= pitchmodval;
                            }
                            else
                            {
                                finalPitchmod *= pitchmodval;
                            }
                            break;

                        case Targets.lpf:
                            float lpfVal = mod.Curve.Evaluate(curVal.GetValue());
                            // The lowest low-pass wins: items at 8000 and 12000 leave 8000.
                            if (mod.TriggerOnly)
                            {
                                if (lpfVal < val.Lpf)
                                {
                                    val.Lpf = lpfVal;
                                }
                            }
                            else if (lpfVal < finalLpf)
                            {
                                finalLpf = lpfVal;
                            }
                            break;

                        case Targets.hpf:
                            // The highest high-pass wins, mirroring the low-pass rule.
                            float hpfVal = mod.Curve.Evaluate(curVal.GetValue());
                            if (mod.TriggerOnly)
                            {
                                if (hpfVal > val.Hpf)
                                {
                                    val.Hpf = hpfVal;
                                }
                            }
                            else if (hpfVal > finalHpf)
                            {
                                finalHpf = hpfVal;
                            }
                            break;

                        default:
                            break;
                    }
                }
                else
                {
                    _voiceMods[voice].Remove(mod);
                    i--;
                }
            }
            // Trigger results are folded in last: a continuous low-pass of 8000 and a trigger
            // low-pass of 5000 give 5000.
            finalGainmod *= val.Volume;
            finalPitchmod *= val.Pitch;
            finalLpf = finalLpf < val.Lpf ? finalLpf : val.Lpf;
            finalHpf = finalHpf > val.Hpf ? finalHpf : val.Hpf;

            voice.RtpcVolume = finalGainmod;
            voice.RtpcPitch = finalPitchmod;
            voice.RtpcLpf = finalLpf;
            voice.RtpcHpf = finalHpf;
        }

        internal void UpdateInstanceValue(MInstance instance, float value)
        {
            InstanceValue val = null;
            if (!_instValues.ContainsKey(instance))
            {
                // A new entry is always queued as dirty, even when the value equals the initial
                // -1; an existing one only when SetValue reports a change.
                val = new InstanceValue(instance);
                val.SetValue(value);
                _instValues.Add(instance, val);
            }
            else
            {
                val = _instValues[instance];
                if (!val.SetValue(value))
                {
                    return;
                }
            }
            if (!_dirtyValues.Contains(val))
            {
                _dirtyValues.Add(val);
            }
        }

        internal void UpdateRtpcValue(int hash, float value)
        {
            RtpcValue val = null;
            if (!_rtpcValues.ContainsKey(hash))
            {
                val = new RtpcValue(hash);
                val.SetValue(value);
                _rtpcValues.Add(hash, val);
            }
            else
            {
                val = _rtpcValues[hash];
                if (!val.SetValue(value))
                {
                    return;
                }
            }
            if (!_dirtyValues.Contains(val))
            {
                _dirtyValues.Add(val);
            }
        }

        /// <summary>
        /// Returns the stored value clamped to 0..1, or 0 when the instance has no entry.
        /// </summary>
        internal float GetInstValue(MInstance instance)
        {
            if (Instance._instValues != null)
            {
                if (Instance._instValues.ContainsKey(instance))
                {
                    return Instance._instValues[instance].GetValue();
                }
            }
            return 0;
        }

        internal float GetRtpcValue(int hash)
        {
            if (Instance._rtpcValues != null)
            {
                if (Instance._rtpcValues.ContainsKey(hash))
                {
                    return Instance._rtpcValues[hash].GetValue();
                }
            }
            return 0;
        }

        private ParameterValue GetVal(MModulationItem mod, MInstance instance)
        {
            switch (mod.Input)
            {
                case Parameters.Instance:
                    if (!_instValues.ContainsKey(instance))
                    {
                        _instValues.Add(instance, new InstanceValue(instance));
                    }
                    return _instValues[instance];

                case Parameters.RTPC:
                    // Creates the RTPC entry on first use, so a voice can subscribe before any
                    // value is set; an unset entry reads as 0.
                    if (mod.RtpcHash != 0 && !_rtpcValues.ContainsKey(mod.RtpcHash))
                    {
                        _rtpcValues.Add(mod.RtpcHash, new RtpcValue(mod.RtpcHash));
                    }
                    // An item left at hash 0 names no RTPC, and callers skip the null.
                    RtpcValue rtpc;
                    _rtpcValues.TryGetValue(mod.RtpcHash, out rtpc);
                    return rtpc;

                default:
                    return null;
            }
        }

        public static bool InstanceCheck()
        {
            return Instance != null;
        }

        /// <summary>
        /// Returns -1 when no manager exists, outside the 0..1 range of stored values.
        /// </summary>
        public static float GetInstanceParameter(MInstance instance)
        {
            if (!InstanceCheck())
            {
                return -1f;
            }
            return Instance.GetInstValue(instance);
        }

        public static void SetInstanceParameter(MInstance instance, float value)
        {
            if (!InstanceCheck())
            {
                return;
            }
            Instance.UpdateInstanceValue(instance, value);
        }

        public static float GetRtpc(int hash)
        {
            if (!InstanceCheck())
            {
                return -1f;
            }
            return Instance.GetRtpcValue(hash);
        }

        public static void SetRtpc(int hash, float value)
        {
            if (!InstanceCheck())
            {
                return;
            }
            Instance.UpdateRtpcValue(hash, value);
        }

        /// <summary>
        /// An already registered voice is ignored, so a second call keeps the first item list; the
        /// list is stored by reference, so UpdateVoice's removal of trigger-only items changes the
        /// caller's list.
        /// </summary>
        public void AddVoice(MVoice voice, MInstance instance, List<MModulationItem> mods)
        {
            if (_voiceMods.ContainsKey(voice))
            {
                return;
            }
            _voiceMods.Add(voice, mods);
            foreach (MModulationItem mod in mods)
            {
                // Trigger-only items subscribe too, so changes to their values still queue the
                // voice.
                ParameterValue curVal = GetVal(mod, instance);
                if (curVal == null)
                {
                    continue;
                }
                if (!_parameterAssignments.ContainsKey(curVal))
                {
                    _parameterAssignments.Add(curVal, new List<MVoice>());
                }
                if (!_parameterAssignments[curVal].Contains(voice))
                {
                    _parameterAssignments[curVal].Add(voice);
                }
            }
            // Computed at once so the voice starts with its modulated settings instead of waiting
            // for a value change.
            UpdateVoice(voice);
        }

        public void RemoveVoice(MVoice voice)
        {
            if (_voiceMods.ContainsKey(voice))
            {
                _voiceMods.Remove(voice);
            }

            if (_voiceTriggers.ContainsKey(voice))
            {
                _voiceTriggers.Remove(voice);
            }

            if (_dirtyVoices.Contains(voice))
            {
                _dirtyVoices.Remove(voice);
            }

            // Only the voice is taken out of each list; emptied lists stay under their values.
            foreach (ParameterValue param in _parameterAssignments.Keys)
            {
                if (_parameterAssignments[param].Contains(voice))
                {
                    _parameterAssignments[param].Remove(voice);
                }
            }
        }

        /// <summary>
        /// Drops the instance's value together with its dirty mark and its subscriber list.
        /// </summary>
        public void RemoveInstance(MInstance instance)
        {
            if (_instValues.ContainsKey(instance))
            {
                InstanceValue val = _instValues[instance];
                if (_dirtyValues.Contains(val))
                {
                    _dirtyValues.Remove(val);
                }
                if (_parameterAssignments.ContainsKey(val))
                {
                    _parameterAssignments.Remove(val);
                }
                _instValues.Remove(instance);
            }
        }

        /// <summary>
        /// Holds a raw value starting at -1; GetValue clamps it to 0..1, so an unset value reads 0,
        /// and SetValue compares exactly and reports whether the value changed, which decides
        /// whether it is queued.
        /// </summary>
        private class ParameterValue
        {
            private float _value = -1f;
            public float GetValue()
            {
                return Mathf.Clamp01(_value);
            }

            public bool SetValue(float val)
            {
                if (_value != val)
                {
                    _value = val;
                    return true;
                }
                return false;
            }
        }

        private class InstanceValue : ParameterValue
        {
            public MInstance Key;

            public InstanceValue(MInstance key)
            {
                Key = key;
                SetValue(-1f);
            }
        }

        private class RtpcValue : ParameterValue
        {
            public int Key;

            public RtpcValue(int key)
            {
                Key = key;
                SetValue(-1f);
            }
        }

        /// <summary>
        /// Filled on a voice's first update with unit gain and pitch, a 22000 low-pass and a 10
        /// high-pass, then adjusted by trigger-only items.
        /// </summary>
        private class TriggerValues
        {
            public float Volume;
            public float Pitch;
            public float Lpf;
            public float Hpf;
        }
    }
}
