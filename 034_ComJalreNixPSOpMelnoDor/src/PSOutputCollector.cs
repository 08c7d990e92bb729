/*
 * Sorts PowerShell output objects by the remote computer that produced them, and keeps objects
 * with no computer name in a separate local list. The name comes from a PSComputerName property
 * or, when that property is absent, from a wrapped remoting error record. A collector is filled at
 * construction by one of three factory methods. Local mode keeps everything in the local list,
 * multi mode groups each object under its own computer name, and single mode puts every named
 * object under the first name seen. Callers then read the names with GetTargets and each group
 * with GetTargetOutput.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace Com.JalreNix.PSOp.MelnoDor
{
    class PSOutputCollector
    {
        /// <summary>
        /// Uses the PSComputerName property when it exists; a property with a null value gives "".
        /// Only when the property is absent is the wrapped object tried as an ErrorRecord, so a
        /// base object that is not an error record also gives "".
        /// </summary>
        public static string GetPSComputerName(PSObject obj)
        {
            if (obj == null) return "";
            string target = "";

            PSMemberInfo info = obj.Properties["PSComputerName"];
            if (info == null)
            {
                // BaseObject is consulted only when ImmediateBaseObject is null.
                if (obj.ImmediateBaseObject != null)
                    target = GetPSComputerName((obj.ImmediateBaseObject as ErrorRecord));
                else if (obj.BaseObject != null)
                    target = GetPSComputerName((obj.BaseObject as ErrorRecord));
            }
            else if (info.Value != null)
                target = info.Value.ToString();

            return target;
        }

        /// <summary>
        /// Only a RemotingErrorRecord carries origin information; any other error record, or one
        /// with no computer name, gives "".
        /// </summary>
        public static string GetPSComputerName(ErrorRecord er)
        {
            if (er == null) return "";
            RemotingErrorRecord rer = er as RemotingErrorRecord;
            if (rer != null)
            {
                var info = rer.OriginInfo;
                if (info != null && info.PSComputerName != null) return info.PSComputerName;
            }
            return "";
        }

        /// <summary>
        /// Reads a leading bracketed prefix, so "[srv1] failed" gives "srv1". Text that does not
        /// start with "[" or has no "]" gives "", and "[]x" gives an empty name.
        /// </summary>
        public static string GetPSComputerName(string message)
        {
            if (String.IsNullOrEmpty(message)) return "";
            if (! message.StartsWith("[", StringComparison.Ordinal)) return "";
            int end = message.IndexOf(']');
            if (end > 0)
                return message.Substring(1, end-1);
            return "";
        }

        /// <summary>
        /// Named groups keyed by computer name, compared with the dictionary's default ordinal
        /// string comparison and created lazily through _GrantTarget.
        /// </summary>
        private IDictionary<string, PSObjects> _Outs;
        /// <summary>
        /// The first non-blank computer name seen in single mode; empty until then.
        /// </summary>
        private string _singletarget = "";
        private PSObjects _Local = new PSObjects();
        public PSOutputCollector()
        {
            _Outs = new Dictionary<string, PSObjects>();
        }
        public static PSOutputCollector CreateLocalOutput(IEnumerable<PSObject> items)
        {
            return new PSOutputCollector(items, true);
        }
        public static PSOutputCollector CreateSingleOutput(IEnumerable<PSObject> items)
        {
            return new PSOutputCollector(items, false, true);
        }
        public static PSOutputCollector CreateMultiOutput(IEnumerable<PSObject> items)
        {
            return new PSOutputCollector(items);
        }

        /// <summary>
        /// Local mode skips the name lookup entirely and keeps every non-null item in _Local.
        /// </summary>
        private PSOutputCollector(IEnumerable<PSObject> items, bool isLocal = false, bool isSingle = false) : this()
        {
            if (isLocal)
            {
                _Local.Add(items);
                return;
            }
            AddPSObject(items, isSingle);
        }

        private void AddPSObject(IEnumerable<PSObject> items, bool isSingle = false)
        {
            foreach (PSObject obj in items)
            {
                if (obj != null) AddPSObject(obj, isSingle);
            }
        }

        private string AddPSObject(PSObject item, bool isSingle = false)
        {
            if (item == null) return "";
            string target = GetPSComputerName(item);
            // A blank or whitespace-only name sends the object to the local list in every mode.
            if (String.IsNullOrWhiteSpace(target))
                _Local.Add(item);
            else if (! isSingle)
                _GrantTarget(target).Add(item); // Normal multidestination processing.
            else
            {
                // Single mode keeps the first name, so objects from A and then B both land under
                // A, and A is what is returned.
                if (String.IsNullOrEmpty(_singletarget))
                    _singletarget = target;
                _GrantTarget(_singletarget).Add(item);  // Special a single command to multiple computers.
                return _singletarget;
            }
            return target;
        }

        /// <summary>
        /// Returns the dictionary's live key view, so it also shows groups added later, including
        /// empty ones created by GetTargetOutput.
        /// </summary>
        public ICollection<string> GetTargets()
        {
            return _Outs.Keys;
        }

        /// <summary>
        /// An unknown name goes through _GrantTarget, so asking for it adds an empty group that
        /// GetTargets then lists.
        /// </summary>
        public IEnumerable<PSObject> GetTargetOutput(string target = null)
        {
            if (String.IsNullOrWhiteSpace(target))
                return _Local.GetPSObjects();
            var ps = _GrantTarget(target);
            return ps.GetPSObjects();
        }

        /// <summary>
        /// _AddTarget is reached only after TryGetValue fails, so its Add never sees a duplicate
        /// key.
        /// </summary>
        private PSObjects _GrantTarget(string target)
        {
            PSObjects ps;
            if (! _Outs.TryGetValue(target, out ps))
                ps = _AddTarget(target);
            return ps;
        }

        private PSObjects _AddTarget(string target)
        {
            PSObjects ps = new PSObjects();
            _Outs.Add(target, ps);
            return ps;
        }

        /// <summary>
        /// A list that drops null items; GetPSObjects hands out the list itself, not a copy.
        /// </summary>
        private class PSObjects
        {
            public void Add(PSObject item)
            {
                if (item != null) _Objects.Add(item);
            }

            public void Add(IEnumerable<PSObject> items)
            {
                foreach (var o in items)
                    if (o != null) _Objects.Add(o);
            }

            public IEnumerable<PSObject> GetPSObjects()
            {
                return _Objects;
            }

            private List<PSObject> _Objects = new List<PSObject>();
        }
    }
}
