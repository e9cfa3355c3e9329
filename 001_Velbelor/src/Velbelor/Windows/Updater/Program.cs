/*
 * Runs the update as its own process. It takes a named mutex, downloads the update configuration
 * and compares the latest version code with the current one, then makes sure an installer for that
 * version is on disk and passes the checksum and signature checks. Unless it is told only to
 * check, it may wait for running Velbelor processes to end. It then starts the installer with /qn
 * on a worker task while the main thread shows a modal loading window. Many outcomes end the
 * process directly through Environment.Exit with an ExitCode value instead of returning.
 * _latestVersion is written in Start and read later by InstallNewVersion on the worker.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Common;
using Foundation.Common.Debugging;
using Foundation.Common.Interop;
using Foundation.Common.Threading;
using Foundation.Extensions;
using Newtonsoft.Json;
using NLog;

namespace Velbelor.Windows.Updater
{
    /// <summary>
    /// Represents the update (separated process) entry point.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Machine-wide name of the mutex, so a second updater process sees the first and exits
        /// with UpdaterIsRunning.
        /// </summary>
        private const string MutexName = "Velbelor.Windows.Updater.single.mutex.object";
        private const string CurrentVersionKey = "CurrentVersion";
        private const string VelbelorProcessName = "Velbelor";

        /// <summary>
        /// Asks for initial ownership when constructed. If another process already created this
        /// mutex, the request has no effect, and the zero-timeout WaitOne in AsyncMain decides
        /// whether this run may go on. Mutex ownership belongs to a thread, so ReleaseMutex must
        /// run on the thread that acquired it.
        /// </summary>
        private static readonly Mutex Mutex = new Mutex(true, MutexName);
        /// <summary>
        /// Unscoped override container, unlike the one in InstallerDownloader; only its
        /// CurrentVersion key is read here.
        /// </summary>
        private static readonly QuirkContainer DebugOverrides = Quirks.Instance;
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Limit for the --wait-for-exit wait in Start; when it runs out, the update is given up
        /// with UpdateAvailable.
        /// </summary>
        private static readonly TimeSpan WaitForExitTimeout = TimeSpan.FromMinutes(1);

        private static LoadingView _popupLoadingView;
        /// <summary>
        /// Holds 0 until Start stores the configured latest version, which must happen before
        /// RunInstaller's task calls InstallNewVersion.
        /// </summary>
        private static int _latestVersion = 0;

        /// <summary>
        /// The updater application entry point. Parameters are used to initialize the updater behavior, see <see cref="UpdaterParameters"/>.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // The code is captured inside the lambda and returned once Await comes back.
            // [STAThread] matters because ShowLoading opens a WPF window, and WPF needs an STA
            // thread.
            var exitCode = 0;
            SingleThreadedSynchronizationContext.Await(async () =>
            {
                exitCode = await AsyncMain(args);
            });
            return exitCode;
        }

        private static async Task<int> AsyncMain(string[] args)
        {
            Logger.Trace($"{nameof(Main)}");

            // A zero timeout makes this check return at once, so a second instance exits instead
            // of queuing behind the first.
            if (!Mutex.WaitOne(TimeSpan.Zero, true))
            {
                Logger.Warn("Updater is already running, exit.");
                return ExitCode.UpdaterIsRunning;
            }
            try
            {
                // Parsing happens inside the try, so bad arguments end as UpdaterFailure like any
                // other exception from Start.
                await Start(UpdaterParameters.Parse(args));
                return ExitCode.Success;
            }
            catch (Exception exception)
            {
                Logger.Error(exception, CultureInfo.InvariantCulture, "{0}: Failed to start updater!", nameof(Main));
                return ExitCode.UpdaterFailure;
            }
            finally
            {
                // Paths that end through Environment.Exit inside Start never reach this finally
                // block.
                Mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// The actual updater entry point.
        /// </summary>
        private static async Task Start(UpdaterParameters parameters)
        {
            Logger.Trace($"{nameof(Start)}");

            var updateConfiguration = new UpdateConfiguration();
            Logger.Info(CultureInfo.InvariantCulture, "{0}: Updater config file download started.", nameof(Start));
            if (!await updateConfiguration.DownloadAndParseLatestConfig())
            {
                Logger.Error(CultureInfo.InvariantCulture, "{0}: Updater config file download failed. Exiting...", nameof(Start));
                // Environment.Exit ends the process here, so no code after this line runs on the
                // failure path.
                Environment.Exit(ExitCode.UpdateConfigurationDownloadFailed);
            }

            _latestVersion = updateConfiguration.LatestVersion;
            Logger.Info(CultureInfo.InvariantCulture, "{0}: The latest version is '{1}'.", nameof(Start), _latestVersion);
            // Example: latest 1234 against a current code of 1234, or of anything higher, exits
            // with Success and nothing is downloaded.
            if (_latestVersion <= GetVelbelorExecutableVersion())
            {
                Logger.Info(CultureInfo.InvariantCulture, "{0}: Velbelor is already updated", nameof(Start));
                Environment.Exit(ExitCode.Success);
            }

            // UpdateFileExists deletes a file that fails its checks, so a bad file leads to a
            // fresh download here.
            if (!await UpdateFileExists(parameters, updateConfiguration))
            {
                if (!await DownloadAndValidateUpdateFile(parameters, updateConfiguration))
                {
                    Logger.Error(CultureInfo.InvariantCulture, "{0}: Update file download failed. Exiting...", nameof(Start));
                    Environment.Exit(ExitCode.UpdateFileDownloadFailed);
                }
            }

            // Check-only still downloads and validates the installer before exiting, so a later
            // full run can reuse the file.
            if (parameters.CheckOnly)
            {
                Logger.Info(CultureInfo.InvariantCulture, "{0}: Don't update due to --check-only command line argument specified.", nameof(Start));
                Environment.Exit(ExitCode.UpdateAvailable);
            }

            // A running Velbelor without --wait-for-exit exits with the same UpdateAvailable code
            // as check-only, so a caller cannot tell the two outcomes apart.
            if (IsVelbelorRunning())
            {
                if (!parameters.WaitForExit)
                {
                    Logger.Error(CultureInfo.InvariantCulture, "{0}: Velbelor is already running. Exiting...", nameof(Start));
                    Environment.Exit(ExitCode.UpdateAvailable);
                }
                else
                {
                    Logger.Info(CultureInfo.InvariantCulture, "{0}: Velbelor is already running. Waiting for termination due to --wait-for-exit command line argument specified.", nameof(Start));
                    // A false result, meaning Velbelor was still running when WaitForExitTimeout
                    // ran out, ends the run with UpdateAvailable.
                    if (!await TaskServices.WaitUntil(() => !IsVelbelorRunning(), WaitForExitTimeout))
                    {
                        Logger.Error(CultureInfo.InvariantCulture, "{0}: Failed to wait until Velbelor is terminated, exiting...", nameof(Start));
                        Environment.Exit(ExitCode.UpdateAvailable);
                    }

                    Logger.Info(CultureInfo.InvariantCulture, "{0}: Velbelor application is finished, proceed with update...", nameof(Start));
                }
            }

            // RunInstaller only starts a task and returns at once, and ShowDialog then blocks this
            // thread. The order matters: with the calls swapped, the installer would not start
            // until the dialog closed.
            RunInstaller();
            ShowLoading();
        }

        private static void RunInstaller()
        {
            Logger.Trace($"{nameof(RunInstaller)}");

            // The worker never returns normally; it ends the whole process through
            // Environment.Exit, which also closes the loading dialog.
            Task.Run(() =>
            {
                try
                {
                    InstallNewVersion();

                    Logger.Info(CultureInfo.InvariantCulture, "{0}: Opening Velbelor...", nameof(RunInstaller));
                    OpenVelbelor();

                    Logger.Info(CultureInfo.InvariantCulture, "{0}: Update process finished successfully, exiting...", nameof(RunInstaller));
                    Environment.Exit(ExitCode.Success);
                }
                catch (Exception e)
                {
                    Logger.Error(e, CultureInfo.InvariantCulture, "{0}: Failed to install update.", nameof(RunInstaller));
                    Environment.Exit(ExitCode.UpdaterFailure);
                }
            });
        }

        private static void ShowLoading()
        {
            Logger.Trace($"{nameof(ShowLoading)}");
            _popupLoadingView = new LoadingView();
            _popupLoadingView.ShowDialog();
        }

        private static void OpenVelbelor()
        {
            Logger.Trace($"{nameof(OpenVelbelor)}");

            // The new Velbelor is started through the runas verb, with the fixed argument string
            // passed through unchanged.
            var startInfo = new ProcessStartInfo()
            {
                Verb = "runas",
                FileName = GetVelbelorExecutorPath(),
                Arguments = "--reason a_update"
            };

            Process.Start(startInfo);
        }

        private static void InstallNewVersion()
        {
            Logger.Trace($"{nameof(InstallNewVersion)}");

            Logger.Info(CultureInfo.InvariantCulture, "{0}: Installing...", nameof(InstallNewVersion));
            var installerPath = InstallerDownloader.GetInstallerPath(_latestVersion);
            // This switch goes to the installer unchanged; nothing here checks that the installer
            // accepts it.
            const string arguments = "/qn";

            var startInfo = new ProcessStartInfo()
            {
                Arguments = arguments,
                FileName = installerPath,
                Verb = "runas"
            };

            // Process.Start can return null, which is why the wait and the exit code check below
            // allow for it.
            var process = Process.Start(startInfo);
            Logger.Info(CultureInfo.InvariantCulture, "{0}: Update is in progress. Please wait...", nameof(InstallNewVersion));

            try
            {
                // Blocks the worker, with no timeout, until the installer ends.
                process?.WaitForExit();
            }
            catch (Exception e)
            {
                Logger.Error(e, "{0}: Failed to wait for the updater process exit.");
            }

            // Check the update process exit code.
            if (process != null && process.ExitCode == 0)
            {
                // Only a zero exit code deletes the installer. Any other code, or no process,
                // leaves it for a later run to revalidate and throws below, so RunInstaller exits
                // with 3 instead of opening Velbelor.
                Logger.Info(CultureInfo.InvariantCulture, "{0}: Update has applied successfully.", nameof(InstallNewVersion));
                try
                {
                    File.Delete(installerPath);
                    Logger.Info(CultureInfo.InvariantCulture, "{0}: Update file '{1}' deleted.", nameof(InstallNewVersion), installerPath);
                }
                catch (Exception exception)
                {
                    Logger.Error(exception, CultureInfo.InvariantCulture, "{0}: Failed to delete update file '{1}'.", nameof(InstallNewVersion), installerPath);
                }
            }
            else
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Installer '{0}' failed, exit code '{1}'.", installerPath, process?.ExitCode));
            }
        }

        private static bool IsVelbelorRunning()
        {
            Logger.Trace($"{nameof(IsVelbelorRunning)}");

            // GetVelbelorExecutorPath throws if Program Files holds no usable version folder, and
            // that exception is not caught here.
            var velbelorFile = new FileInfo(GetVelbelorExecutorPath());
            var velbelorDirectoryName = velbelorFile.DirectoryName;
            // With no directory to compare against, the check reports not running.
            if (string.IsNullOrWhiteSpace(velbelorDirectoryName))
            {
                return false;
            }

            try
            {
                // Only processes named Velbelor whose main module lies under the chosen install
                // folder count. For example, C:\Program Files (x86)\Velbelor\2.1.0\Velbelor.exe
                // matches, while a Velbelor.exe elsewhere does not.
                var velbelorProcessesList = Process.GetProcessesByName(VelbelorProcessName);
                return velbelorProcessesList.FirstOrDefault(p => p.MainModule.FileName.StartsWith(velbelorDirectoryName, StringComparison.OrdinalIgnoreCase)) != null;
            }
            catch (System.ComponentModel.Win32Exception exception)
            {
                // One failing process aborts the whole scan. An access error counts as still
                // running, and a process gone mid-check counts as terminated.
                Logger.Error(exception, "{0}: Exception while enumerating processes list, assume that Velbelor is still running...", nameof(IsVelbelorRunning));
                return true;
            }
            catch (InvalidOperationException exception)
            {
                Logger.Error(exception, "{0}: Exception while accessing Velbelor process, assume that Velbelor is terminated...", nameof(IsVelbelorRunning));
                return false;
            }
        }

        /// <summary>
        /// Validation runs in order: checksum, embedded signature, then signer key against the
        /// trusted list. Any failure deletes the file and returns false, so a later run downloads
        /// it again.
        /// </summary>
        private static async Task<bool> DownloadAndValidateUpdateFile(UpdaterParameters parameters, UpdateConfiguration updateConfiguration)
        {
            Logger.Trace($"{nameof(DownloadAndValidateUpdateFile)}");

            var version = updateConfiguration.LatestVersion;
            var updateUrl = updateConfiguration.UpdateUrl;

            // Download the installer.
            var downloadResult = await InstallerDownloader.GetAsync(version, updateUrl);
            if (!downloadResult)
            {
                Logger.Error(CultureInfo.InvariantCulture, "{0}: Failed to download update file for version '{1}' from '{2}'.", nameof(DownloadAndValidateUpdateFile), version, updateUrl);
                return false;
            }

            // The path comes from the same version code that GetAsync used, so it points at the
            // file just written, or at the override path.
            var installerPath = InstallerDownloader.GetInstallerPath(version);
            var checksum = updateConfiguration.Checksum;
            if (!await ValidateChecksum(installerPath, checksum))
            {
                Logger.Info(CultureInfo.InvariantCulture, "{0}: Update file '{1}' is corrupted, going to delete it.", nameof(DownloadAndValidateUpdateFile), installerPath);
                File.Delete(installerPath);
                return false;
            }

            // The thumbprint comparison runs only when the embedded signature check passes, so
            // both checks must succeed.
            bool signatureValidation = ValidateSignature(installerPath);
            if (signatureValidation)
            {
                signatureValidation = await ValidateSignature(installerPath, parameters.Thumbprints).ConfigureAwait(continueOnCapturedContext: false);
            }
            if (!signatureValidation)
            {
                Logger.Info(CultureInfo.InvariantCulture, "{0}: Update file '{1}' has signature problem, going to delete it.", nameof(DownloadAndValidateUpdateFile), installerPath);
                File.Delete(installerPath);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Applies the same checks as DownloadAndValidateUpdateFile to a file left by an earlier
        /// run, so a valid leftover skips the download.
        /// </summary>
        private static async Task<bool> UpdateFileExists(UpdaterParameters parameters, UpdateConfiguration configuration)
        {
            var version = configuration.LatestVersion;
            var checksum = configuration.Checksum;
            Logger.Trace(CultureInfo.InvariantCulture, "{0}({1}, {2})", nameof(UpdateFileExists), version, checksum);

            var path = InstallerDownloader.GetInstallerPath(version);

            Logger.Info(CultureInfo.InvariantCulture, "{0}: Update file path is '{1}'.", nameof(UpdateFileExists), path);
            if (!File.Exists(path))
            {
                Logger.Info(CultureInfo.InvariantCulture, "{0}: Update file '{1}' does not exist.", nameof(UpdateFileExists), path);
                return false;
            }

            if (!await ValidateChecksum(path, checksum).ConfigureAwait(false))
            {
                Logger.Info(CultureInfo.InvariantCulture, "{0}: Update file '{1}' is corrupted, going to delete it.", nameof(UpdateFileExists), path);
                File.Delete(path);
                return false;
            }

            bool signatureValidation = ValidateSignature(path);
            if (signatureValidation)
            {
                signatureValidation = await ValidateSignature(path, parameters.Thumbprints).ConfigureAwait(false);
            }
            if (!signatureValidation)
            {
                Logger.Info(CultureInfo.InvariantCulture, "{0}: Update file '{1}' has signature problem, going to delete it.", nameof(UpdateFileExists), path);
                File.Delete(path);
                return false;
            }

            Logger.Info(CultureInfo.InvariantCulture, "{0}: Update file '{1}' is valid.", nameof(UpdateFileExists), path);
            return true;
        }

        /// <summary>
        /// The comparison ignores case, so a configured "AB12" matches a computed "ab12".
        /// </summary>
        private static async Task<bool> ValidateChecksum(string path, string checksum) =>
            string.Equals(await GetFileSha256Checksum(path), checksum, StringComparison.OrdinalIgnoreCase);

        private static bool ValidateSignature(string path) => WinTrust.IsEmbeddedSignatureValid(path);

        /// <summary>
        /// The file is accepted when its signer value is in the passed set, or else equals the
        /// value for this updater's own signer. Both values come from
        /// GetCertPublicKeyHashStringAsync&lt;SHA256&gt;, so the entries in thumbprints must be in
        /// that same form.
        /// </summary>
        private static async Task<bool> ValidateSignature(string path, System.Collections.Immutable.IImmutableSet<string> thumbprints)
        {
            X509Certificate fromSignedFile = null;
            try
            {
                // For a signed executable, this constructor reads the signer certificate. An
                // unsigned file throws CryptographicException, which is caught below and leads to
                // false.
                fromSignedFile = new X509Certificate(path);
                var thumbprint = await fromSignedFile.GetCertPublicKeyHashStringAsync<SHA256>();
                if (string.IsNullOrWhiteSpace(thumbprint))
                {
                    Logger.Warn(CultureInfo.InvariantCulture, "{0}: Update file '{1}' does not contain any certificate", nameof(ValidateSignature), path);
                    return false;
                }
                Logger.Trace("Certificate thumbprint loaded from update '{0}': '{1}'", path, thumbprint);

                if (thumbprints.Contains(thumbprint, StringComparer.OrdinalIgnoreCase))
                    return true;
                Logger.Trace("No matching remote thumbprint.");

                // Fallback: a file signed by the same signer as this updater passes even when the
                // configured set does not list it.
                var embeddedThumbprint = await GetEmbeddedCertThumbprint();
                if (string.Equals(thumbprint, embeddedThumbprint, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch (CryptographicException exception)
            {
                Logger.Error(exception, "Can't load certificate from path '{0}'.", path);
            }
            finally
            {
                fromSignedFile.TryDispose();
            }

            return false;
        }

        private static async Task<string> GetEmbeddedCertThumbprint()
        {
            var module = typeof(Program).Module;
            X509Certificate fromSignedModule = null;
            try
            {
                // GetSignerCertificate returns null for a module without an Authenticode
                // signature.
                fromSignedModule = module.GetSignerCertificate();
                if (fromSignedModule == null)
                {
                    Logger.Warn("The module '{0}' does not contain any certificate", module);
                    return string.Empty;
                }
                
                var thumbprint = await fromSignedModule.GetCertPublicKeyHashStringAsync<SHA256>();
                Logger.Trace("Certificate thumbprint loaded from module '{0}': '{1}'", module, thumbprint);
                return thumbprint;
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Can't load certificate from '{0}' module.", module);
            }
            finally
            {
                fromSignedModule.TryDispose();
            }

            // The empty result never matches, because a blank thumbprint from the file was already
            // rejected.
            return string.Empty;
        }

        private static async Task<string> GetFileSha256Checksum(string filePath)
        {
            Logger.Trace(CultureInfo.InvariantCulture, "{0}({1})", nameof(GetFileSha256Checksum), filePath);

            var fileInfo = new FileInfo(filePath);
            var sha256 = await fileInfo.ComputeHashStringAsync<SHA256>().ConfigureAwait(false);
            Logger.Info(CultureInfo.InvariantCulture, "{0}: SHA256 checksum for '{1}' is '{2}'.", nameof(GetFileSha256Checksum), filePath, sha256);

            return sha256;
        }

        private static int GetVelbelorExecutableVersion()
        {
            Logger.Trace($"{nameof(GetVelbelorExecutableVersion)}");

            // When the override is present, it replaces the assembly version entirely, for
            // instance to force or skip an update.
            if (DebugOverrides.PropertyNames.Contains(CurrentVersionKey))
            {
                var quirkedVersion = DebugOverrides.Get<int>(CurrentVersionKey).Value;
                Logger.Info(CultureInfo.InvariantCulture, "{0}: Velbelor version is quirked to '{1}'.", nameof(GetVelbelorExecutableVersion), quirkedVersion);
                return quirkedVersion;
            }

            // Get the Velbelor version.
            var velbelorVersion = typeof(Program).Assembly.GetProductVersion();
            // Read from this updater assembly's product version, not from Velbelor.exe.
            Logger.Info(CultureInfo.InvariantCulture, "{0}: Installed Velbelor version is '{1}'.", nameof(GetVelbelorExecutableVersion), velbelorVersion);

            // Convert it to the version code.
            var velbelorVersionCode = velbelorVersion.ToAppVersionInt32();
            Logger.Info(CultureInfo.InvariantCulture, "{0}: Use '{1}' as version value.", nameof(GetVelbelorExecutableVersion), velbelorVersionCode);

            return velbelorVersionCode;
        }

        private static string GetVelbelorExecutorPath()
        {
            Logger.Trace($"{nameof(GetVelbelorExecutorPath)}");

            // On a 64-bit OS this looks under Program Files (x86). The layout is
            // <ProgramFiles>\Velbelor\<version>\Velbelor.exe.
            string programFilesPath = Path.Combine(
                Environment.Is64BitOperatingSystem
                    ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
                    : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), VelbelorProcessName);

            // Each folder path is cut down to its last segment, so ...\Velbelor\2.1.0 becomes
            // "2.1.0".
            var directoryNames = Directory.EnumerateDirectories(programFilesPath).Select(x => x.Substring(x.LastIndexOf(Path.DirectorySeparatorChar) + 1));
            // Parsing as Version sorts by number, so 10.0 comes before 9.5, which a string sort
            // would not do. A folder name that is not a version, or no folders at all, throws.
            var latest = directoryNames.Select(x => new Version(x)).OrderByDescending(x => x).First().ToString();

            string velbelorExecutorPath = Path.Combine(programFilesPath, latest);
            Logger.Info(CultureInfo.InvariantCulture, "{0}: Release build, use executable file from the installed application directory ('{1}')", nameof(GetVelbelorExecutorPath), velbelorExecutorPath);

            return Path.Combine(velbelorExecutorPath, "Velbelor.exe");
        }
    }
}
