/*
 * Pins down how UpdaterParameters.Parse reads the updater's command line: flags in any letter
 * case, unknown and null entries skipped, and a thumbprints option whose values from every
 * occurrence merge into one set.
 */
using System;
using Xunit;

namespace Velbelor.Windows.Updater.Tests
{
    public class UpdaterParametersTests
    {
        /// <summary>
        /// Three 64-character hex strings, all lower case, all upper case and mixed, to exercise
        /// letter-case handling.
        /// </summary>
        private static readonly string HashA = new string('a', 64);
        private static readonly string HashB = new string('B', 64);
        private static readonly string HashC = "0123456789abcdef" + new string('F', 48);

        [Fact]
        public void FlagsAreMatchedInAnyLetterCase()
        {
            UpdaterParameters parameters = UpdaterParameters.Parse(new[] { "--Check-Only", "unknown", null, "--WAIT-for-exit" });

            Assert.True(parameters.CheckOnly);
            Assert.True(parameters.WaitForExit);
            Assert.Empty(parameters.Thumbprints);
        }

        [Fact]
        public void ThumbprintsAreCollectedSplitAndFiltered()
        {
            UpdaterParameters parameters = UpdaterParameters.Parse(new[]
            {
                "--thumbprints", HashA + " , " + HashB + ";" + HashC,
                "--THUMBPRINTS", HashA.ToUpperInvariant() + ",not-a-hash," + HashC.Substring(1),
            });

            // HashA in upper case counts once with HashA, so the set ignores letter case;
            // "not-a-hash" and the 63-character tail of HashC are dropped.
            Assert.Equal(3, parameters.Thumbprints.Count);
            Assert.True(parameters.Thumbprints.SetEquals(new[] { HashA, HashB, HashC }));
        }

        [Fact]
        public void TheValueAfterThumbprintsIsConsumedAndATrailingThumbprintsIsIgnored()
        {
            // --thumbprints takes the next argument as its value even when it looks like a flag,
            // so --check-only is swallowed and stays false.
            UpdaterParameters consumed = UpdaterParameters.Parse(new[] { "--thumbprints", "--check-only", "--wait-for-exit" });
            Assert.False(consumed.CheckOnly);
            Assert.True(consumed.WaitForExit);
            Assert.Empty(consumed.Thumbprints);

            UpdaterParameters trailing = UpdaterParameters.Parse(new[] { "--check-only", "--thumbprints" });
            Assert.True(trailing.CheckOnly);
            Assert.Empty(trailing.Thumbprints);

            Assert.Throws<ArgumentNullException>(() => UpdaterParameters.Parse(null));
        }
    }
}
