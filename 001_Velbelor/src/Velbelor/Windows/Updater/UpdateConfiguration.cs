/*
 * Downloads a JSON update description and keeps its latest version number, update URL and
 * checksum. DownloadAndParseLatestConfig calls DownloadConfigFile, which calls PerformGetRequest.
 * Each layer reports failure as false, null or an empty string. A value present in the shared
 * quirk container replaces the downloaded value, and also the default config URL, each time a
 * property is read. Until a download succeeds, the properties return 0 or null unless an override
 * is set.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Foundation.Common.Data;
using Foundation.Common.Debugging;
using Foundation.Extensions;
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Velbelor.Windows.Updater
{
    internal sealed class UpdateConfiguration
    {
        private const string DefaultAccept = "application/json";

        /// <summary>
        /// JSON property names looked up case-insensitively in the downloaded object.
        /// </summary>
        private const string LatestAppVersionKey = "latest_version";
        private const string UpdateUrlKey = "update_url";
        private const string ChecksumKey = "checksum";

        /// <summary>
        /// Keys into the quirk container. A value found there wins over the downloaded field on
        /// every property read.
        /// </summary>
        private const string LatestVersionOverrideKey = "LatestVersion";
        private const string UpdateUrlOverrideKey = "UpdateUrl";
        private const string ChecksumOverrideKey = "Checksum";
        private const string UpdateConfigUrlOverrideKey = "UpdateConfigUrl";

        private const string DefaultUpdateConfigUrl = "https://updates.example/configs/windows_update_v1";

        #region Fields

        private static readonly QuirkContainer DebugOverrides = Quirks.Instance["UpdateConfiguration"];

        // ReSharper disable once InconsistentNaming
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        private int _latestVersion;
        private string _updateUrl;
        private string _checksum;

        #endregion

        #region Properties

        public int LatestVersion
        {
            // For int, GetDebugOverride's null check always passes, so a present LatestVersion key
            // overrides even when its value is 0.
            get { return GetDebugOverride<int>(LatestVersionOverrideKey)?.Value ?? _latestVersion; }
            private set { _latestVersion = value; }
        }

        public string UpdateUrl
        {
            get { return GetDebugOverride<string>(UpdateUrlOverrideKey)?.Value ?? _updateUrl; }
            private set { _updateUrl = value; }
        }

        public string Checksum
        {
            get { return GetDebugOverride<string>(ChecksumOverrideKey)?.Value ?? _checksum; }
            private set { _checksum = value; }
        }

        private static string UpdateConfigUrl
        {
            get { return GetDebugOverride<string>(UpdateConfigUrlOverrideKey)?.Value ?? DefaultUpdateConfigUrl; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns true only when the document downloads, parses to a non-empty object and all
        /// three fields convert. Any exception in the try block, including an invalid override URL
        /// passed to new Uri, is logged and gives false.
        /// </summary>
        public async Task<bool> DownloadAndParseLatestConfig()
        {
            Logger.Trace(nameof(DownloadAndParseLatestConfig));

            try
            {
                var json = await DownloadConfigFile(new Uri(UpdateConfigUrl));
                if (json == null || json.Count < 1)
                {
                    Logger.Error(CultureInfo.InvariantCulture, $"{nameof(DownloadAndParseLatestConfig)}: Configuration is empty.");
                    return false;
                }

                var version = json.GetValue(LatestAppVersionKey, StringComparison.OrdinalIgnoreCase);
                var updateUrl = json.GetValue(UpdateUrlKey, StringComparison.OrdinalIgnoreCase);
                var checksum = json.GetValue(ChecksumKey, StringComparison.OrdinalIgnoreCase);

                // Fields are assigned one by one, so if a later conversion throws, the earlier
                // ones keep their new values while the method returns false.
                LatestVersion = version.Value<int>();
                UpdateUrl = updateUrl.Value<string>();
                Checksum = checksum.Value<string>();

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, CultureInfo.InvariantCulture, $"{nameof(DownloadAndParseLatestConfig)}: Failed to download and parse latest configuration.");
            }

            return false;
        }

        private static async Task<JObject> DownloadConfigFile(Uri uri)
        {
            Logger.Trace(CultureInfo.InvariantCulture, $"{nameof(DownloadConfigFile)}({uri})");

            // PerformGetRequest signals every handled failure with string.Empty, which the
            // whitespace check below turns into a null result.
            var content = await PerformGetRequest(uri);
            
            // Round-trips through UTF-8, which replaces any unpaired surrogate with U+FFFD and
            // otherwise leaves the text as it was.
            var bytes = Encoding.UTF8.GetBytes(content);
            var correctCopy = Encoding.UTF8.GetString(bytes);

            if (string.IsNullOrWhiteSpace(correctCopy))
            {
                Logger.Error(CultureInfo.InvariantCulture, $"{nameof(DownloadConfigFile)}: Invalid configuration.");
                return null;
            }

            try
            {
                // JObject.Parse throws for text that is not a JSON object, such as an array. The
                // catch below turns that into null.
                var downloadedJson = JObject.Parse(correctCopy);
                // A parsed object with no properties, such as "{}", also ends in null.
                if (downloadedJson.Count > 0)
                {
                    return downloadedJson;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, CultureInfo.InvariantCulture, $"{nameof(DownloadConfigFile)}: Failed to parse configuration file.");
            }

            return null;
        }

        private static async Task<string> PerformGetRequest(Uri uri)
        {
            Logger.Trace(CultureInfo.InvariantCulture, $"{nameof(PerformGetRequest)}({uri})");
            // A fresh client is created and disposed for each request.
            using (var client = new HttpClient())
            {
                if (!client.DefaultRequestHeaders.Accept.TryParseAdd(DefaultAccept))
                {
                    Logger.Error(CultureInfo.InvariantCulture, $"{nameof(PerformGetRequest)}: Failed to add default 'Accept' header value ('{DefaultAccept}').");
                    return string.Empty;
                }

                try
                {
                    Logger.Trace(CultureInfo.InvariantCulture, $"{nameof(PerformGetRequest)}: Going to perform GET request from '{uri}'.");

                    using (var response = await client.GetAsync(uri))
                    {
                        // Any non-2xx status, for example 404, gives an empty string rather than
                        // an exception.
                        if (!response.IsSuccessStatusCode)
                        {
                            Logger.Error(CultureInfo.InvariantCulture, $"{nameof(PerformGetRequest)}: Server returned '{response.StatusCode}'.");
                            return string.Empty;
                        }

                        var result = await response.Content.ReadAsStringAsync();

                        Logger.Info(CultureInfo.InvariantCulture, $"{nameof(PerformGetRequest)}: Request performed successfully.");
                        Logger.Trace(CultureInfo.InvariantCulture, $"{nameof(PerformGetRequest)}: Received content:\n'{result}");

                        return result;
                    }
                }
                catch (HttpRequestException ex)
                {
                    Logger.Error(ex, CultureInfo.InvariantCulture, $"{nameof(PerformGetRequest)}: Failed to perform GET request from '{uri}'.");
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Returns null, meaning "no override", when the key is absent from the container or its
        /// value is null. Otherwise it returns the container's provider. A null key yields a
        /// provider holding default(TValue). Each property getter calls this, so an override is
        /// logged on every read.
        /// </summary>
        private static IValueProvider<TValue> GetDebugOverride<TValue>(string key)
        {
            Logger.Trace(CultureInfo.InvariantCulture, $"{nameof(GetDebugOverride)}({key})");
            if (key == null)
            {
                return ValueProvider.Create<TValue>(default(TValue));
            }

            if (!DebugOverrides.PropertyNames.Contains(key))
            {
                return null;
            }

            var provider = DebugOverrides.Get<TValue>(key);
            if (provider.Value != null)
            {
                Logger.Info(CultureInfo.InvariantCulture, $"{nameof(GetDebugOverride)}: Property '{key}' is quirked to '{provider.Value}'.");
                return provider;
            }

            return null;
        }

        #endregion
    }
}
