using System;
using System.Globalization;

using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Util.Entities.Framework
{
    /// <summary>
    /// Value conversions shared by the serializers. Text forms are culture invariant: booleans
    /// "true"/"false", DateTime round-trip ("o"), enums by name (enumStrings) or number.
    /// </summary>
    public static class SerializeHelper
    {
        private static readonly string RUNTIME_PREFIX = "RT_";

        /// <summary>Sort key of a schema: MN link schemata are grouped under "MNEntity.".</summary>
        public static string MNClassName(EntitySchema schema)
        {
            return schema.IsMNEntityType() ? EntitySchema.MNCLASSNAME + "." + schema.ClassName : schema.ClassName;
        }

        /// <summary>0 for null, empty or invalid text (0 is never a valid entity ID).</summary>
        public static long GetIDValue(string idstr)
        {
            long id;
            return long.TryParse(idstr, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) ? id : 0;
        }

        /// <summary>
        /// An unknown element only warns (instead of asserting) when it is a runtime value (RT_*)
        /// some other version wrote; those are never needed on load.
        /// </summary>
        public static bool IsWarnExcluded(string schemaName, string baseSchemaName, string propName)
        {
            return propName != null && propName.StartsWith(RUNTIME_PREFIX, StringComparison.Ordinal);
        }

        /// <summary>
        /// The value as text, or null when there is none (null) or it equals the value of
        /// defaults (spare mode).
        /// </summary>
        public static string GetSerializedData(SchemaDataProperty se, BaseEntity entity, bool enumStrings, BaseEntity defaults = null)
        {
            object value = se.GetData(entity);
            if (value == null)
                return null;
            if (defaults != null && value.Equals(se.GetData(defaults)))
                return null;

            if (value is string)
                return (string)value;
            if (value is bool)
                return (bool)value ? "true" : "false";
            if (value is DateTime)
                return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            if (value is Enum)
                return enumStrings ? value.ToString() : Convert.ToInt64(value).ToString(CultureInfo.InvariantCulture);
            if (value is IFormattable)
                return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        /// <summary>
        /// Parses val to the property's type and stores it without touching LastChanged. An enum
        /// field (stored as Int32/Int64) also takes the enum name. A value that does not parse is
        /// logged and ignored; returns whether the value was set.
        /// </summary>
        public static bool SetSerializedData(SchemaDataProperty se, BaseEntity entity, string val, bool enumStrings)
        {
            Type t = se.ClrType;
            object value;
            try
            {
                if (t == typeof(string))
                    value = val;
                else if (t == typeof(bool))
                    value = (val == "1") || (val != "0" && bool.Parse(val.Trim()));
                else if (t == typeof(DateTime))
                    value = DateTime.Parse(val, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                else if (t == typeof(int) || t == typeof(long))
                {
                    long num;
                    if (!long.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out num))
                    {
                        object current = se.GetData(entity);
                        if (!(current is Enum))
                            throw new FormatException("Not a number.");
                        num = Convert.ToInt64(Enum.Parse(current.GetType(), val, true));
                    }
                    value = (t == typeof(int)) ? (object)checked((int)num) : num;
                }
                else
                    value = Convert.ChangeType(val, t, CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                Log.FrmWrk.WarnFormat("Ignoring invalid value for {0}.{1} of {2}: '{3}' ({4})",
                    se.Owner.ClassName, se.Name, entity, Log.LimitLength(val, 40), e.Message);
                return false;
            }
            se.SetDataPrivileged(entity, value);
            return true;
        }
    }
}
