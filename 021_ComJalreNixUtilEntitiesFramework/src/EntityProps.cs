/*
 * Holds a long bit mask that describes a property. Low bits mark kinds such as auto-increment,
 * runtime or virtual, and the bits from 0x0100 mark exclusions from ID, serialization and trivial
 * comparison. A long converts to it implicitly, so the constants can be passed wherever an
 * EntityProps is expected.
 */
using Com.JalreNix.Util.Entities.Framework;
using System;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;


namespace Com.JalreNix.Util.Entities.Framework {
    /// <summary>
    /// EntityProps is used as a binary-flags type-mask for entityproperties.
    /// </summary>
    [DebuggerDisplay("{DebuggerDisplay,nq}", Type = "EntityProps")]
    public class EntityProps {
        public const long IS_NONE          = 0x0000;
        public const long IS_AUTOINCREMENT = 0x0001;
        public const long IS_RUNTIME       = 0x0002;
        public const long IS_VIRTUAL       = 0x0004;
        public const long PROP_EXCLUDE_ID               = 0x0100;
        public const long PROP_EXCLUDE_SERIALIZE        = 0x0200;
        public const long PROP_EXCLUDE_TRIVIAL_COMPARE  = 0x0400;

        private String DebuggerDisplay { get { return String.Format("{0}", Value); } }
        public override string ToString() { return DebuggerDisplay; }

        public static implicit operator EntityProps(long properties) { return new EntityProps(properties); }

        public EntityProps(long properties) { Value = properties; }
        public long Value { get; internal set; }

        public Boolean Has(EntityProps properties) { return Has(properties.Value); }
        /// <summary>
        /// True if any of the given bits is set. For Value 0x0003, Has(0x0101) is true.
        /// </summary>
        public Boolean Has(long properties) { return (Value & properties) != 0; }

        public Boolean Is (EntityProps properties) { return Is(properties.Value); }
        /// <summary>
        /// True only if all of the given bits are set. For Value 0x0003, Is(0x0101) is false while
        /// Is(0x0003) is true. Is(0) is always true.
        /// </summary>
        public Boolean Is (long properties) { return (Value & properties) == properties; }
}   } // namespace
