using System;

namespace Foundation.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Converts a dotted version such as "1.10.2" to its integer version code,
        /// Major * 1000000 + Minor * 1000 + Build, so that a later version always gives a larger code
        /// (1.10.0 gives 1010000, above 1.9.0 with 1009000). A missing Build counts as 0; a revision and a
        /// suffix after '-' or '+' are not part of the code.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">Minor or Build is above 999, or Major above 2146.</exception>
        public static int ToAppVersionInt32(this string version)
        {
            Version parsed = Version.Parse(version.Split('-', '+')[0]);
            if (parsed.Major > 2146 || parsed.Minor > 999 || parsed.Build > 999)
            {
                throw new ArgumentOutOfRangeException(nameof(version), version, "Each version part must fit its place in the version code.");
            }

            return parsed.Major * 1000000 + parsed.Minor * 1000 + Math.Max(parsed.Build, 0);
        }
    }
}
