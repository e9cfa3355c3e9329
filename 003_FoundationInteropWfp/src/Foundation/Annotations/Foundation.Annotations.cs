using System;
using System.Diagnostics;

namespace Foundation.Annotations
{
    /// <summary>
    /// Marks a parameter that the method checks for null, so code analysis treats it as non-null
    /// afterwards.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    internal sealed class ValidatedNotNullAttribute : Attribute { }

    /// <summary>
    /// Because of Conditional("DEBUG"), uses of this attribute are kept only in builds that define
    /// DEBUG.
    /// </summary>
    [Conditional("DEBUG")]
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
    internal sealed class KeepNamespaceImportAttribute : Attribute
    {
        public KeepNamespaceImportAttribute(Type namespaceType)
        {
            NamespaceType = namespaceType;
        }

        public Type NamespaceType { get; }
    }

    /// <summary>
    /// Forces dependent assemblies to reference the given assembly by type.
    /// This is needed due to the way the C# compiler only adds assemblies to the Imports if they are directly used.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class ForceAssemblyReferenceAttribute : Attribute
    {
        public ForceAssemblyReferenceAttribute(Type forcedType)
        {
            ForcedType = forcedType;
            // Invokes an empty delegate with the type. It has no effect beyond touching
            // ForcedType.
            new Action<Type>(_ => { }).Invoke(ForcedType);
        }

        public Type ForcedType { get; }
    }

    /// <summary>
    /// Like KeepNamespaceImport, this attribute is kept only in DEBUG builds.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    [Conditional("DEBUG")]
    internal sealed class InstanceInitializerAttribute : Attribute { }
}
