/*
 * Holds a named sweep's ordered signal list alongside a name-keyed dictionary for fast lookup, and
 * keeps the two in step on add, insert, remove and rename. Only the list, Name and StartTime are
 * data contract members; the dictionary is not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Melletor.Common.Domain
{
    [DataContract]
    public class Sweep
    {
        public Sweep()
        {
            this._signals = new List<Signal>();
            this._signalsDict = new Dictionary<string, Signal>();
        }

        #region Fields

        [DataMember]
        private List<Signal> _signals;
        private Dictionary<string, Signal> _signalsDict;
        
        #endregion

        #region Accessors

        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public double StartTime { get; set; }

        public IList<Signal> GetAllSignals()
        {
            return _signals;
        }
       
        /// <summary>
        /// Returns null instead of throwing when no signal has the given name.
        /// </summary>
        public Signal GetSignalByName(string name)
        {
            if (!_signalsDict.ContainsKey(name))
            {
                return null;
            }

            return _signalsDict[name];
        }

        #endregion

        /// <summary>
        /// Rekeys the same signal object under newName; throws if oldName is absent or newName is
        /// already a key.
        /// </summary>
        public void UpdateSignalsDictToReflectTheNewName(string oldName, string newName)
        {
            Signal signal = _signalsDict[oldName];
            _signalsDict.Remove(oldName);
            _signalsDict.Add(newName, signal);
        }

        public void RemoveSignal(Signal signal)
        {
            _signals.Remove(signal);
            _signalsDict.Remove(signal.Name);
        }

        /// <summary>
        /// Throws when a signal with the same name is already keyed.
        /// </summary>
        public void AddSignal(Signal signal)
        {
            _signals.Add(signal);

            if (!_signalsDict.ContainsKey(signal.Name))
            {
                _signalsDict.Add(signal.Name, signal); 
            }
            else
            {
                throw new Exception(string.Format("Signal with the same name ({0}) already exists in the sweep ({1})!", signal.Name, this.Name));
            }
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate name.
        /// </summary>
        public void InsertSignal(int position, Signal signal)
        {
            _signals.Insert(position, signal);
            _signalsDict.Add(signal.Name, signal);
        }

        /// <summary>
        /// Sorts by name but puts the signal named Constants.ExcSignalName first: B, that signal, A
        /// becomes that signal, A, B. Only the list is replaced.
        /// </summary>
        public void SortSignalsByName()
        {
            Signal excSignal = this.GetSignalByName(Constants.ExcSignalName);
            List<Signal> signals = this._signals.Where(s => s != excSignal).OrderBy(s => s.Name).ToList();

            if (excSignal != null)
                signals.Insert(0, excSignal);

            this._signals = signals;
        }
    }
}
