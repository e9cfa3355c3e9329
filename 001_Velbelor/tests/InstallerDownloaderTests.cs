/*
 * Checks where the updater stores a downloaded installer and how a download reports success. Both
 * tests write Quirks.json, so they sit in the Quirks collection and never run beside other tests
 * that rewrite it.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Velbelor.Windows.Updater.Tests
{
    [Collection("Quirks")]
    public class InstallerDownloaderTests
    {
        [Fact]
        public void TheInstallerPathIsPerVersionUnderCommonApplicationDataUnlessQuirked()
        {
            string expected = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Velbelor", "Updates", "VelbelorForWindows1002003.exe");
            // Without a quirk, the path is CommonApplicationData\Velbelor\Updates with the version
            // code in the file name: 1002003 gives VelbelorForWindows1002003.exe.
            Assert.Equal(expected, InstallerDownloader.GetInstallerPath(1002003));

            using (new QuirksFile("{ \"InstallerDownloader\": { \"InstallerPath\": \"/tmp/quirked.exe\" } }"))
            {
                Assert.Equal("/tmp/quirked.exe", InstallerDownloader.GetInstallerPath(1002003));
            }
        }

        [Fact]
        public async Task GetAsyncDownloadsTheInstallerOrGivesFalseForABadUrl()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".exe");
            using (LoopbackServer server = new LoopbackServer(200, "installer bytes"))
            using (new QuirksFile("{ \"InstallerDownloader\": { \"InstallerPath\": \"" + path + "\" } }"))
            // Another updater's handle keeps the machine-wide event alive between the calls.
            using (EventWaitHandle otherUpdater = new EventWaitHandle(true, EventResetMode.AutoReset, "Velbelor.Windows.Logic.Updater.SingleEventHandler"))
            {
                // A string that isn't a URL must give false before anything is written at the
                // quirked path.
                Assert.False(await InstallerDownloader.GetAsync(1, "not a url"));
                Assert.False(File.Exists(path));
                Assert.True(otherUpdater.WaitOne(TimeSpan.Zero), "a failed download must signal the event for the next caller");
                // The WaitOne above reset the auto-reset event, so it is signalled again before
                // the second GetAsync call.
                otherUpdater.Set();

                Assert.True(await InstallerDownloader.GetAsync(1, server.Url + "VelbelorSetup.exe"));
                Assert.Equal("installer bytes", File.ReadAllText(path));
            }

            File.Delete(path);
        }
    }
}
