/*
 * Holds fixed names for generic query variables and logon modes, and builds and checks
 * slot-prefixed keys, where a key carries its storage slot ahead of the ':' separator. StrHelper
 * does the splitting and joining, and HasSlot, RemoveSlot and MaySlotUseToken compare the
 * extracted prefix without regard to case.
 */
using System;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;

namespace Com.JalreNix.Base.ModelData
{
    public static class WellKnownStrings
    {
        public const string GenericVarSearchBase = "SearchBase";

        public const string GenericVarInput1 = "Input1";
        public const string GenericVarInput2 = "Input2";
        public const string GenericVarInput3 = "Input3";
        /// <summary>
        /// The prefix plus a digit gives the numbered names: "Input" + 2 equals GenericVarInput2.
        /// </summary>
        public const string GenericVarInputPraefix = "Input";

        public static readonly string Unrestricted = "unrestricted";
        public static readonly string AnonymousLogon = "anonymous";
        public static readonly string DefaultLogon = "default";
        public static readonly string QueryParameterHint = "query";

        /// <summary>
        /// All three local target names are the same string, so comparing against one matches the
        /// others.
        /// </summary>
        public static readonly string TargetLocalRunAs = "LOCAL";
        public static readonly string TargetLocalLoopback = "LOCAL";
        public static readonly string TargetLocalImpersonate = "LOCAL";

        public const char SLOTSEPARATOR = ':';
        public const string SLOTCREDMAN = "DALVIREN";
        public const string SLOTPWDMODE = "ASRV";
        public const string SLOTSECMODE = "SECM";
        public const string SLOTCERTMODE = "CERT";
        public const string SLOTSSHMODE0 = "SSH0";
        public const string SLOTSSHMODE1 = "SSH1";

        /// <summary>
        /// otherslot lets a caller accept either of two slots, such as SLOTSSHMODE0 or
        /// SLOTSSHMODE1; a null or empty otherslot is skipped.
        /// </summary>
        public static bool HasSlot(string key, string slot, string otherslot = null)
        {
            var pfix = StrHelper.GetPrefix(key, SLOTSEPARATOR);
            if (pfix.Equals(slot, StringComparison.OrdinalIgnoreCase))
                return true;
            if (!string.IsNullOrEmpty(otherslot) && pfix.Equals(otherslot, StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }

        public static string AddSlot(string key, string slot)
        {
            return StrHelper.SetPrefix(key, slot, SLOTSEPARATOR);
        }

        /// <summary>
        /// Strips the slot prefix from a key such as "DALVIREN:name". Null or empty gives "", and a key
        /// whose prefix is not slot throws even in builds where the assertion is silent.
        /// </summary>
        public static string RemoveSlot(string key, string slot)
        {
            if (string.IsNullOrEmpty(key))
            {
                return "";
            }

            // drop first slot if any
            if (!Log.DALVIREN.DbgAssertFormat(HasSlot(key, slot), "Unexpected CredManKey prefix in '{0}', expected '{1}'", key, slot))
            {
                throw new Exception(string.Format("Error: Unexpected CredManKey prefix: '{0}', expected '{1}'", key, slot)); 
            }
            // Reached only when HasSlot accepted the single given slot; unlike HasSlot, no second
            // slot is allowed here.
            return StrHelper.RemovePrefix(key, SLOTSEPARATOR);
        }

        /// <summary>
        /// Matches any prefix that starts with "DALVIREN", so "ASRV" keys qualify as well as "DALVIREN" keys.
        /// </summary>
        public static bool MaySlotUseToken(string key)
        {
            // Uses StartsWith, so any prefix beginning with DALVIREN, in any case, qualifies,
            // while an exact slot such as SECM does not.
            var pfix = StrHelper.GetPrefix(key, SLOTSEPARATOR);
            if (pfix.StartsWith(SLOTCREDMAN, StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }
    }
}
