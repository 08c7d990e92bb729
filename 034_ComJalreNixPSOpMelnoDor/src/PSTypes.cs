/*
 * Classifies PowerShell pipeline values by their type names and copies remote-session settings
 * from the "PSSessionOption" section of an INI source. GetBaseType reports a value's type name,
 * while IsObjectType uses the private suffix matcher _hasType to reject strings and informational
 * records. The two LoadOptionFromIni overloads read the same keys with the same parsing rules: one
 * writes onto a PSSessionOption instance and the other into a dictionary keyed by the option's
 * property name. Neither overload clears anything, so settings absent from the INI keep whatever
 * the target already held.
 */
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Remoting;
using System.Management.Automation.Runspaces;
using Com.JalreNix.Util.INI;

namespace Com.JalreNix.PSOp.MelnoDor
{
    internal static class PSTypes
    {
        /// Returns the base type of the current value, e.g. "System.String"
        public static string GetBaseType(object o)
        {
            var thisBase = o.GetType().FullName;
            // For a PSObject whose BaseObject is non-null, the returned name is the first entry of
            // its TypeNames list, which is the name PowerShell shows for the wrapped value. A
            // PSObject whose BaseObject is null keeps the wrapper's own type name.
            if (o is PSObject thisPSo)
            {
                var thisPSObj = thisPSo.BaseObject;
                if (thisPSObj != null)
                {
                    thisBase = thisPSObj.GetType().FullName;
                    thisBase = thisPSo.TypeNames[0];
                }
            }

            return thisBase;
        }

        /// <summary>
        /// Returns true when any name in types ends with type, ignoring case under the invariant
        /// culture. For example, "Deserialized.System.String" matches "System.String". An empty
        /// sequence yields false.
        /// </summary>
        private static bool _hasType(IEnumerable<string> types, string type)
        {
            foreach (var t in types)
            {
                if (t.EndsWith(type, System.StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns false when any type name ends with "System.String" or "InformationalRecord", and
        /// true otherwise, including for a PSObject with an empty TypeNames list. Because TypeNames
        /// lists the inheritance chain, warning, verbose and debug records that derive from
        /// InformationalRecord are excluded as well.
        /// </summary>
        public static bool IsObjectType(PSObject o)
        {
            var types = o.TypeNames;
            if (_hasType(types, "System.String"))
            {
                return false;
            }

            if (_hasType(types, "InformationalRecord"))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each key is applied only when the INI holds it and its value parses; otherwise the
        /// option keeps its current value. Calling this on an already configured instance therefore
        /// overlays the file's settings on top of it.
        /// </summary>
        public static void LoadOptionFromIni(PSSessionOption op, IINI ini)
        {
            // Timeout keys are whole seconds: CancelTimeout=60 becomes a TimeSpan of one minute.
            if (ini.TryGetLong("PSSessionOption", "CancelTimeout", out long iValue))
            {
                op.CancelTimeout = System.TimeSpan.FromSeconds(iValue);
            }

            if (ini.TryGetLong("PSSessionOption", "IdleTimeout", out iValue))
            {
                op.IdleTimeout = System.TimeSpan.FromSeconds(iValue);
            }

            if (ini.TryGetBool("PSSessionOption", "IncludePortInSPN", out bool value))
            {
                op.IncludePortInSPN = value;
            }

            if (ini.TryGetLong("PSSessionOption", "MaximumConnectionRedirectionCount", out iValue))
            {
                // Size and count keys are read as long and cast to int to match the property
                // types.
                op.MaximumConnectionRedirectionCount = (int)iValue;
            }

            if (ini.TryGetLong("PSSessionOption", "MaximumReceivedDataSizePerCommand", out iValue))
            {
                op.MaximumReceivedDataSizePerCommand = (int)iValue;
            }

            if (ini.TryGetLong("PSSessionOption", "MaximumReceivedObjectSize", out iValue))
            {
                op.MaximumReceivedObjectSize = (int)iValue;
            }

            if (ini.TryGetBool("PSSessionOption", "NoCompression", out value))
            {
                op.NoCompression = value;
            }

            if (ini.TryGetBool("PSSessionOption", "NoEncryption", out value))
            {
                op.NoEncryption = value;
            }

            if (ini.TryGetBool("PSSessionOption", "NoMachineProfile", out value))
            {
                op.NoMachineProfile = value;
            }

            if (ini.TryGetLong("PSSessionOption", "OpenTimeout", out iValue))
            {
                op.OpenTimeout = System.TimeSpan.FromSeconds(iValue);
            }

            if (ini.TryGetLong("PSSessionOption", "OperationTimeout", out iValue))
            {
                op.OperationTimeout = System.TimeSpan.FromSeconds(iValue);
            }

            // Enum names go through the case-sensitive Enum.TryParse overload, so "Block" parses
            // but "block" does not, and a numeric string such as "1" also parses. A failed parse
            // leaves the option untouched.
            if (ini.TryGetString("PSSessionOption", "OutputBufferingMode", out string sValue)
                && System.Enum.TryParse(sValue, out OutputBufferingMode bmValue))
            {
                op.OutputBufferingMode = bmValue;
            }

            if (ini.TryGetString("PSSessionOption", "ProxyAccessType", out sValue)
                && System.Enum.TryParse(sValue, out ProxyAccessType patValue))
            {
                op.ProxyAccessType = patValue;
            }

            if (ini.TryGetString("PSSessionOption", "ProxyAuthentication", out sValue)
                && System.Enum.TryParse(sValue, out AuthenticationMechanism amValue))
            {
                op.ProxyAuthentication = amValue;
            }

            if (ini.TryGetBool("PSSessionOption", "SkipCACheck", out value))
            {
                op.SkipCACheck = value;
            }

            if (ini.TryGetBool("PSSessionOption", "SkipCNCheck", out value))
            {
                op.SkipCNCheck = value;
            }

            if (ini.TryGetBool("PSSessionOption", "SkipRevocationCheck", out value))
            {
                op.SkipRevocationCheck = value;
            }

            if (ini.TryGetBool("PSSessionOption", "UseUTF16", out value))
            {
                op.UseUTF16 = value;
            }
        }

        /// <summary>
        /// Mirrors the PSSessionOption overload key for key, storing typed values (TimeSpan, int,
        /// bool or enum) under the option's property name. The indexer adds a missing entry or
        /// overwrites an existing one. Keys absent from the INI are neither added nor removed.
        /// </summary>
        public static void LoadOptionFromIni(Dictionary<string, object> op, IINI ini)
        {
            if (ini.TryGetLong("PSSessionOption", "CancelTimeout", out long iValue))
            {
                op["CancelTimeout"] = System.TimeSpan.FromSeconds(iValue);
            }

            if (ini.TryGetLong("PSSessionOption", "IdleTimeout", out iValue))
            {
                op["IdleTimeout"] = System.TimeSpan.FromSeconds(iValue);
            }

            if (ini.TryGetBool("PSSessionOption", "IncludePortInSPN", out bool value))
            {
                op["IncludePortInSPN"] = value;
            }

            if (ini.TryGetLong("PSSessionOption", "MaximumConnectionRedirectionCount", out iValue))
            {
                op["MaximumConnectionRedirectionCount"] = (int)iValue;
            }

            if (ini.TryGetLong("PSSessionOption", "MaximumReceivedDataSizePerCommand", out iValue))
            {
                op["MaximumReceivedDataSizePerCommand"] = (int)iValue;
            }

            if (ini.TryGetLong("PSSessionOption", "MaximumReceivedObjectSize", out iValue))
            {
                op["MaximumReceivedObjectSize"] = (int)iValue;
            }

            if (ini.TryGetBool("PSSessionOption", "NoCompression", out value))
            {
                op["NoCompression"] = value;
            }

            if (ini.TryGetBool("PSSessionOption", "NoEncryption", out value))
            {
                op["NoEncryption"] = value;
            }

            if (ini.TryGetBool("PSSessionOption", "NoMachineProfile", out value))
            {
                op["NoMachineProfile"] = value;
            }

            if (ini.TryGetLong("PSSessionOption", "OpenTimeout", out iValue))
            {
                op["OpenTimeout"] = System.TimeSpan.FromSeconds(iValue);
            }

            if (ini.TryGetLong("PSSessionOption", "OperationTimeout", out iValue))
            {
                op["OperationTimeout"] = System.TimeSpan.FromSeconds(iValue);
            }

            // The same case-sensitive enum parsing applies here, so an entry with an unparseable
            // value is simply not written.
            if (ini.TryGetString("PSSessionOption", "OutputBufferingMode", out string sValue)
                && System.Enum.TryParse(sValue, out OutputBufferingMode bmValue))
            {
                op["OutputBufferingMode"] = bmValue;
            }

            if (ini.TryGetString("PSSessionOption", "ProxyAccessType", out sValue)
                && System.Enum.TryParse(sValue, out ProxyAccessType patValue))
            {
                op["ProxyAccessType"] = patValue;
            }

            if (ini.TryGetString("PSSessionOption", "ProxyAuthentication", out sValue)
                && System.Enum.TryParse(sValue, out AuthenticationMechanism amValue))
            {
                op["ProxyAuthentication"] = amValue;
            }

            if (ini.TryGetBool("PSSessionOption", "SkipCACheck", out value))
            {
                op["SkipCACheck"] = value;
            }

            if (ini.TryGetBool("PSSessionOption", "SkipCNCheck", out value))
            {
                op["SkipCNCheck"] = value;
            }

            if (ini.TryGetBool("PSSessionOption", "SkipRevocationCheck", out value))
            {
                op["SkipRevocationCheck"] = value;
            }

            if (ini.TryGetBool("PSSessionOption", "UseUTF16", out value))
            {
                op["UseUTF16"] = value;
            }
        }
    }
}
