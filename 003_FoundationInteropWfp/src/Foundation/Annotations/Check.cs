using System;

namespace Foundation.Annotations
{
    /// <summary>
    /// Argument checks that throw on a bad argument.
    /// </summary>
    internal static class Check
    {
        /// <summary>
        /// Returns the value when it is not null; throws otherwise.
        /// </summary>
        public static T NotNull<T>([ValidatedNotNull] T value, string parameterName) where T : class
        {
            if (value == null)
            {
                throw new ArgumentNullException(parameterName);
            }

            return value;
        }

        /// <summary>
        /// Throws when the string is null or empty.
        /// </summary>
        public static void NotEmpty([ValidatedNotNull] string value, string parameterName)
        {
            NotNull(value, parameterName);
            if (value.Length == 0)
            {
                throw new ArgumentException("Value cannot be empty.", parameterName);
            }
        }
    }
}
