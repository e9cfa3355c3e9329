/*
 * Turns command-line arguments into two flags and a set of 64-digit hex thumbprints. Parse walks
 * the arguments once and matches option names case-insensitively. Unknown arguments are ignored.
 * The thumbprint option consumes the next argument and splits it on spaces, commas and semicolons.
 * Repeated thumbprint options add to one list, and the constructor then filters that list into an
 * immutable, case-insensitive set.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Foundation.Annotations;
using Foundation.Common.Data;
using NLog;

namespace Velbelor.Windows.Updater
{
    internal sealed class UpdaterParameters
    {
        private const string CheckOnlyParameterKey = "--CHECK-ONLY";
        private const string WaitForExitParameterKey = "--WAIT-FOR-EXIT";
        private const string ThumbprintParameterKey = "--THUMBPRINTS";

        #region Fields

        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Exactly 64 hex digits in either case, with nothing before or after.
        /// </summary>
        private static readonly Regex HashRegex = new Regex("^[A-Fa-f0-9]{64}$");

        #endregion

        #region Constructors

        private UpdaterParameters(bool checkOnly, bool waitForExit, IEnumerable<string> thumbprints)
        {
            Logger.Trace(CultureInfo.InvariantCulture, $"{nameof(UpdaterParameters)}({checkOnly}, {waitForExit})");
            
            CheckOnly = checkOnly;
            WaitForExit = waitForExit;
            Thumbprints = GetThumbprints(thumbprints);
        }

        #endregion

        #region Properties

        internal bool CheckOnly { get; }
        internal bool WaitForExit { get; }
        internal IImmutableSet<string> Thumbprints { get; }

        #endregion

        #region Methods
        
        internal static UpdaterParameters Parse(string[] args)
        {
            Check.NotNull(args, nameof(args));
            Logger.Trace(CultureInfo.InvariantCulture, $"{nameof(Parse)}({string.Join(" ", args)})");

            var checkOnly = false;
            var waitForExit = false;
            var thumbprints = new List<string>(4);

            
            // An explicit enumerator lets the thumbprint case advance past its value, so that
            // value is not examined again as an option.
            using (var e = ((IEnumerable<string>)args).GetEnumerator())
            {
                while (e.MoveNext())
                {
                    var parameter = e.Current;
                    // A null argument matches no case and is skipped. Upper-casing lets
                    // "--check-only" match CheckOnlyParameterKey.
                    switch (parameter?.ToUpperInvariant())
                    {
                        case CheckOnlyParameterKey:
                            checkOnly = true;
                            break;
                        case WaitForExitParameterKey:
                            waitForExit = true;
                            break;
                        case ThumbprintParameterKey:
                            // When the option is the last argument, nothing is added.
                            // "--thumbprints" followed by "A;B, C" adds A, B and C.
                            if (e.MoveNext())
                            {
                                parameter = e.Current;
                                if (parameter != null)
                                {
                                    thumbprints.AddRange(parameter.Split(new[] { ' ', ',', ';' },
                                        StringSplitOptions.RemoveEmptyEntries));
                                }
                                
                            }
                            break;
                    }
                }
            }
            return new UpdaterParameters(checkOnly, waitForExit, thumbprints);
        }

        private static IImmutableSet<string> GetThumbprints(IEnumerable<string> thumbprints)
        {
            // Entries are trimmed, and any entry that is not 64 hex digits is dropped silently.
            // The same hash in upper and lower case is kept once.
            return thumbprints?.Select(thumbprint => thumbprint?.Trim())
                              .Where(thumbprint => !string.IsNullOrWhiteSpace(thumbprint) && HashRegex.IsMatch(thumbprint))
                              .ToImmutableHashSet(StringComparer.OrdinalIgnoreCase) ?? ImmutableHashSet<string>.Empty;
        }

        #endregion
    }
}
