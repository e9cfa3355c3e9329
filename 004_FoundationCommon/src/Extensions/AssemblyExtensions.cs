using System.Reflection;

namespace Foundation.Extensions
{
    public static class AssemblyExtensions
    {
        /// <summary>
        /// Gets the product name of the assembly (its AssemblyProduct attribute), or null when it has none.
        /// </summary>
        public static string GetProductName(this Assembly assembly)
        {
            return assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
        }

        /// <summary>
        /// Gets the product version of the assembly (its AssemblyInformationalVersion attribute), or null when it
        /// has none.
        /// </summary>
        public static string GetProductVersion(this Assembly assembly)
        {
            return assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        }
    }
}
