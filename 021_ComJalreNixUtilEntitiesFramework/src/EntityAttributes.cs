using System;

namespace Com.JalreNix.Util.Entities.Framework
{
    /// <summary>Where a property must not be persisted (the model XSD writes it as Exclude="...").</summary>
    public enum Persistence { NONE = 0, ALL = 1 }

    /// <summary>Framework-level class the editors do not offer for creation.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SystemClassAttribute : Attribute { }

    /// <summary>Class whose entities must exist at startup.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StartupEntityAttribute : Attribute { }

    /// <summary>Names the concrete class that holds the entities of this (base) class.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContainedEntityAttribute : Attribute
    {
        public ContainedEntityAttribute(Type containedType) { ContainedType = containedType; }
        public Type ContainedType { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    public sealed class DescriptionAttribute : Attribute
    {
        public DescriptionAttribute(string description) { Description = description; }
        public string Description { get; private set; }
    }

    /// <summary>Label shown in editors instead of the property name.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DisplayTextAttribute : Attribute
    {
        public DisplayTextAttribute(string text) { Text = text; }
        public string Text { get; private set; }
    }

    /// <summary>Property exists at runtime only (DYNTAGS.RUNTIME).</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RuntimeOnlyAttribute : Attribute { }

    /// <summary>Property value is computed, never assigned from data (DYNTAGS.COMPUTED).</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ComputedValueAttribute : Attribute { }

    /// <summary>Property has no backing storage (DYNTAGS.VIRTUAL).</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class VirtualValueAttribute : Attribute { }

    /// <summary>Property is a navigation or helper, not a data column.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class NotDataAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class NotPersistentAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class HiddenInEditorAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ExcludeFromAttribute : Attribute
    {
        public ExcludeFromAttribute(Persistence persistence) { Persistence = persistence; }
        public Persistence Persistence { get; private set; }
    }

    /// <summary>The property is also reachable from associatedType through its navigation property.</summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public sealed class AlsoAssociatedWithAttribute : Attribute
    {
        public AlsoAssociatedWithAttribute(Type associatedType, object property) { AssociatedType = associatedType; Property = property; }
        public Type AssociatedType { get; private set; }
        public object Property { get; private set; }
    }
}
