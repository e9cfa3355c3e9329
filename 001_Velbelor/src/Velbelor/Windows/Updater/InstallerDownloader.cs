/*
 * Downloads the installer executable for a version code into a Velbelor\Updates folder under the
 * common application data directory, and reports the outcome as a bool instead of throwing.
 * GetAsync holds a named, machine-wide auto-reset event while it works, so one caller at a time,
 * in any process, runs the body. Inside it, GetAsync creates the folder if needed, parses the URL
 * and hands off to DownloadInstallerFile. GetInstallerPath builds the target file name from the
 * version code, unless the DebugOverrides container holds an InstallerPath entry, in which case
 * that value is returned unchanged. A file already at the target path counts as a finished
 * download.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Common.Debugging;
using NLog;

namespace Velbelor.Windows.Updater
{
    /// <summary>
    /// Downloads the Velbelor installer and resolves its local path.
    /// </summary>
    internal static class InstallerDownloader
    {
        /// <summary>
        /// Name of the system-wide event that makes GetAsync callers take turns across processes;
        /// every process must use this exact string for the exclusion to hold.
        /// </summary>
        private const string SingleEventHandler = "Velbelor.Windows.Logic.Updater.SingleEventHandler";
        private const string InstallerPathKey = "InstallerPath";

        /// <summary>
        /// Override container looked up by this class's name; only its InstallerPath key is
        /// consulted, in GetInstallerPath.
        /// </summary>
        private static readonly QuirkContainer DebugOverrides = Quirks.Instance[nameof(InstallerDownloader)];
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Downloads the up-to-date build via the specific download path.
        /// </summary>
        /// <param name="newVersionCode">Version number.</param>
        /// <param name="downloadUrl">Url to get updated installer file from.</param>
        /// <returns>Successful update flag.</returns>
        public static async Task<bool> GetAsync(int newVersionCode, string downloadUrl)
        {
            Logger.Trace(CultureInfo.InvariantCulture, "{0}({1}, {2})", nameof(GetAsync), newVersionCode, downloadUrl);

            // The event is created signaled and auto-reset, so the first WaitOne passes and resets
            // it, and later callers in this or another process block until the finally sets it
            // again. If an event with this name already exists, its current state applies and the
            // initial state given here is ignored.
            using var setEventHandle = new EventWaitHandle(true, EventResetMode.AutoReset, SingleEventHandler);
            setEventHandle.WaitOne();

            try
            {
                string updaterFolder = GetUpdaterFolder();
                Logger.Info(CultureInfo.InvariantCulture, "{0}: Updater folder is '{1}'.", nameof(GetAsync), updaterFolder);
                if (!Directory.Exists(updaterFolder))
                {
                    Logger.Info(CultureInfo.InvariantCulture, "{0}: Updater folder does not exist, going to create it.", nameof(GetAsync));
                    Directory.CreateDirectory(updaterFolder);
                }

                Uri downloadUri;
                try
                {
                    // A null or malformed URL throws here and becomes a false result, and the
                    // finally below still releases the event.
                    downloadUri = new Uri(downloadUrl);
                }
                catch (Exception exception)
                {
                    Logger.Error(exception, CultureInfo.InvariantCulture, "{0}: Failed to parse download url '{1}'.", nameof(GetAsync), downloadUrl);
                    return false;
                }

                // For version code 1234 this is VelbelorForWindows1234.exe in the updater folder,
                // unless a debug override replaces it.
                string installerPath = GetInstallerPath(newVersionCode);
                Logger.Info(CultureInfo.InvariantCulture, "{0}: Going to download installer file from '{1}' to '{2}'.", nameof(GetAsync), downloadUrl, installerPath);
                bool result = await DownloadInstallerFile(installerPath, downloadUri);

                if (result)
                {
                    Logger.Info(CultureInfo.InvariantCulture, "{0}: Update file downloaded successfully.", nameof(GetAsync));
                }
                else
                {
                    Logger.Info(CultureInfo.InvariantCulture, "{0}: Failed to download update file.", nameof(GetAsync));
                }

                return result;
            }
            finally
            {
                // Every path, a failure included, signals the event, so the next caller is not
                // blocked.
                setEventHandle.Set();
            }
        }

        /// <summary>
        /// Returns the installer path for the given version code, honoring debug overrides.
        /// </summary>
        /// <param name="newVersionCode">The version code update.</param>
        /// <returns>The path to the installer.</returns>
        public static string GetInstallerPath(int newVersionCode)
        {
            Logger.Trace(CultureInfo.InvariantCulture, "{0}({1})", nameof(GetInstallerPath), newVersionCode);

            if (DebugOverrides.PropertyNames.Contains(InstallerPathKey))
            {
                string quirkedPath = DebugOverrides.Get<string>(InstallerPathKey).Value;
                Logger.Info(CultureInfo.InvariantCulture, "{0}: Installer path is quirked to '{1}'.", nameof(GetInstallerPath), quirkedPath);
                return quirkedPath;
            }

            string installerFileName = $"VelbelorForWindows{newVersionCode}.exe";
            // The file name depends only on the version code, so a retry for the same version
            // finds the earlier file and DownloadInstallerFile skips the transfer.
            string installerPath = Path.Combine(GetUpdaterFolder(), installerFileName);
            Logger.Info(CultureInfo.InvariantCulture, "{0}: Installer path is '{1}'.", nameof(GetInstallerPath), installerPath);
            return installerPath;
        }

        private static async Task<bool> DownloadInstallerFile(string installerPath, Uri downloadUrl)
        {
            Logger.Trace(CultureInfo.InvariantCulture, "{0}({1}, {2})", nameof(DownloadInstallerFile), installerPath, downloadUrl);

            // An existing file counts as success without any look at its content; the callers in
            // Program check its checksum and signature afterwards.
            if (File.Exists(installerPath))
            {
                Logger.Info(CultureInfo.InvariantCulture, "{0}: Installer file '{1}' already exists.", nameof(DownloadInstallerFile), installerPath);
                return true;
            }

            try
            {
                Logger.Info(CultureInfo.InvariantCulture, "{0}: Downloading from '{1}' to '{2}'.", nameof(DownloadInstallerFile), downloadUrl, installerPath);
                using (var client = new WebClient())
                {
                    // Any exception from the transfer, such as a network or file error, is caught
                    // below and reported as false instead of being thrown.
                    await client.DownloadFileTaskAsync(downloadUrl, installerPath);
                }

                Logger.Info(CultureInfo.InvariantCulture, "{0}: Update file downloaded successfully.", nameof(DownloadInstallerFile));
                return true;
            }
            catch (Exception exception)
            {
                Logger.Error(exception, CultureInfo.InvariantCulture, "{0}: Failed to download update file.", nameof(DownloadInstallerFile));
                return false;
            }
        }

        private static string GetUpdaterFolder()
        {
            Logger.Trace($"{nameof(GetUpdaterFolder)}");
            // On a typical Windows install this resolves to C:\ProgramData\Velbelor\Updates.
            // GetAsync creates this folder even when an override sends the installer somewhere
            // else.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Velbelor", "Updates");
        }
    }
}
