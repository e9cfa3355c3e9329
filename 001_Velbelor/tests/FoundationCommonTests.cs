/*
 * Pins down the Foundation.Common helpers the updater relies on: hashing a file and a
 * certificate's public key to hex strings, turning dotted version strings into comparable
 * integers, and polling a condition with a time limit. Each test uses fixed inputs, so any change
 * in output format or ordering fails an assertion here.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Foundation.Common.Threading;
using Foundation.Extensions;
using Xunit;

namespace Velbelor.Windows.Updater.Tests
{
    /// <summary>
    /// The rules of Foundation.Common that the updater's checks rest on.
    /// </summary>
    public class FoundationCommonTests
    {
        [Fact]
        public async Task TheSha256StringOfAKnownFile()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "abc", Encoding.ASCII);
            try
            {
                // The file holds exactly the three ASCII bytes written above, and the result is
                // compared without regard to case, so either hex letter case passes.
                string hash = await new FileInfo(path).ComputeHashStringAsync<SHA256>();

                Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", hash, ignoreCase: true);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public async Task ThePublicKeyHashOfATestCertificate()
        {
            // The expected value is the SHA-256 of the certificate's RSA public key, as openssl prints it.
            using (X509Certificate certificate = new X509Certificate(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "test-certificate.pem")))
            {
                string hash = await certificate.GetCertPublicKeyHashStringAsync<SHA256>();

                Assert.Equal("ab1de66a0891cbcb141bd78b276bdcbb602f300dbf78e57a89cb97e3784dcef4", hash, ignoreCase: true);
            }
        }

        [Fact]
        public void VersionCodesFollowTheVersionOrder()
        {
            // Components are compared as numbers, not text: 10 outranks 9 in minor and patch, a
            // missing patch equals zero, and 999 in a lower place stays below a higher major; a
            // component of 1000 is out of range.
            Assert.True("1.10.0".ToAppVersionInt32() > "1.9.0".ToAppVersionInt32());
            Assert.True("2.0.0".ToAppVersionInt32() > "1.999.999".ToAppVersionInt32());
            Assert.True("1.2.10".ToAppVersionInt32() > "1.2.9".ToAppVersionInt32());
            Assert.Equal("1.2.0".ToAppVersionInt32(), "1.2".ToAppVersionInt32());
            // Ties the test to the updater assembly's product version, whose code must be exactly
            // 1000000.
            Assert.Equal(1000000, typeof(UpdaterParameters).Assembly.GetProductVersion().ToAppVersionInt32());
            Assert.Throws<ArgumentOutOfRangeException>(() => "1.1000.0".ToAppVersionInt32());
        }

        [Fact]
        public async Task WaitUntilIsTrueOnceTheConditionHoldsAndFalseWhenTimeRunsOut()
        {
            DateTime start = DateTime.UtcNow;
            // The condition turns true after about 200 ms, well inside the 10 s limit; the next
            // check shows WaitUntil returns soon after that instead of waiting out the limit.
            Assert.True(await TaskServices.WaitUntil(() => DateTime.UtcNow - start > TimeSpan.FromMilliseconds(200), TimeSpan.FromSeconds(10)));
            Assert.True(DateTime.UtcNow - start < TimeSpan.FromSeconds(5));

            Assert.False(await TaskServices.WaitUntil(() => false, TimeSpan.FromMilliseconds(300)));
        }
    }
}
