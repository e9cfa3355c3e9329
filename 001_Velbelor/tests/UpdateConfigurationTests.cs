/*
 * Feeds bodies from a loopback server to UpdateConfiguration.DownloadAndParseLatestConfig, with
 * the config URL set through the UpdateConfiguration quirk, and checks the result flag and the
 * parsed values. Each case rewrites Quirks.json, hence the shared Quirks collection.
 */
using System;
using System.Threading.Tasks;
using Xunit;

namespace Velbelor.Windows.Updater.Tests
{
    [Collection("Quirks")]
    public class UpdateConfigurationTests
    {
        /// <summary>
        /// Carries all three keys the parser reads, latest_version, update_url and checksum; the
        /// bad cases drop some or all of them.
        /// </summary>
        private const string GoodConfig = "{ \"latest_version\": 1002003, \"update_url\": \"http://127.0.0.1/VelbelorSetup.exe\", \"checksum\": \"ABCDEF\" }";

        /// <summary>
        /// Serves the body on a loopback server that the UpdateConfigUrl quirk points at, downloads it, and checks
        /// the result while the quirks are in place.
        /// </summary>
        private static async Task Download(int status, string body, string quirks, Action<bool, UpdateConfiguration> check)
        {
            using (LoopbackServer server = new LoopbackServer(status, body))
            using (new QuirksFile("{ \"UpdateConfiguration\": { \"UpdateConfigUrl\": \"" + server.Url + "config\"" + quirks + " } }"))
            {
                UpdateConfiguration configuration = new UpdateConfiguration();
                // The check runs inside the using blocks, while the server and the quirks are
                // still in place.
                check(await configuration.DownloadAndParseLatestConfig(), configuration);
            }
        }

        [Fact]
        public Task AGoodConfigGivesItsValues()
        {
            return Download(200, GoodConfig, string.Empty, (result, configuration) =>
            {
                Assert.True(result);
                Assert.Equal(1002003, configuration.LatestVersion);
                Assert.Equal("http://127.0.0.1/VelbelorSetup.exe", configuration.UpdateUrl);
                Assert.Equal("ABCDEF", configuration.Checksum);
            });
        }

        /// <summary>
        /// Cases in order: no checksum, no keys at all, a body that isn't JSON, and a good body
        /// behind a 404 status; each must give false.
        /// </summary>
        [Theory]
        [InlineData(200, "{ \"latest_version\": 1002003, \"update_url\": \"http://127.0.0.1/\" }")]
        [InlineData(200, "{ }")]
        [InlineData(200, "<html>not json</html>")]
        [InlineData(404, GoodConfig)]
        public Task ABadConfigGivesFalse(int status, string body)
        {
            return Download(status, body, string.Empty, (result, _) => Assert.False(result));
        }

        [Fact]
        public Task ALatestVersionQuirkWinsOverTheDownloadedValue()
        {
            // The LatestVersion quirk replaces only the downloaded version; the checksum still
            // comes from the body.
            return Download(200, GoodConfig, ", \"LatestVersion\": 7", (result, configuration) =>
            {
                Assert.True(result);
                Assert.Equal(7, configuration.LatestVersion);
                Assert.Equal("ABCDEF", configuration.Checksum);
            });
        }
    }
}
