/*
 * Declares attribute types that hold data but run no logic of their own: one for the assembly that
 * stores a Type, one for constructors and methods, one for classes and structs that stores a Type,
 * and one for parameters.
 */
using System;
using System.Diagnostics;

namespace Foundation.Annotations
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class ForceAssemblyReferenceAttribute : Attribute
    {
        public Type ForcedType { get; }

        [JetBrains.Annotations.UsedImplicitly]
        [InstanceInitializer]
        public ForceAssemblyReferenceAttribute(Type forcedType)
        {
            ForcedType = forcedType;
            new Action<Type>(_ => { })(ForcedType);
        }
    }

    /// <summary>
    /// With Conditional("DEBUG"), each use of this attribute is kept in metadata only when DEBUG is
    /// defined in the code where it is applied.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
    [Conditional("DEBUG")]
    internal sealed class InstanceInitializerAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
    [Conditional("DEBUG")]
    internal sealed class KeepNamespaceImportAttribute : Attribute
    {
        public Type NamespaceType { get; }

        [JetBrains.Annotations.UsedImplicitly]
        [InstanceInitializer]
        public KeepNamespaceImportAttribute(Type namespaceType)
        {
            NamespaceType = namespaceType;
        }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    internal sealed class ValidatedNotNullAttribute : Attribute
    {
        public ValidatedNotNullAttribute()
        {
        }
    }
}
