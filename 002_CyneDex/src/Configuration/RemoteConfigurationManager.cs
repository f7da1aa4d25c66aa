/*
 * Keeps the metrics configuration helper fed with remotely fetched settings. On construction it
 * applies any copy saved on disk earlier, then schedules a download at once and again every eight
 * hours. Each downloaded body is parsed, written back to disk, narrowed to this domain's section
 * by the asset file parser, and handed to SetMetricsConfiguration, so the next start can use the
 * last fetched settings before any network call. Forbidden, not-found and other status codes,
 * download exceptions and parse errors all leave the current configuration as it was. Shutdown
 * cancels the scheduled work and then releases the HTTP client.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Text;
using System.Threading.Tasks;
using CyneDex.Api;
using CyneDex.Infrastructure;
using Newtonsoft.Json.Linq;

namespace CyneDex.Configuration
{
    internal class RemoteConfigurationManager : IRemoteConfigurationManager
    {
        private const string Tag = "RemoteConfigurationManager";

        /// Name of the configuration file, which is stored on disk.
        private const string ConfigurationFileName = "remote-config.json";

        /// Frequency of refreshing configuration.
        private static readonly TimeSpan UpdatePeriod = TimeSpan.FromHours(8);

        /// URL to fetch remote configuration; the environment variable CYNEDEX_CONFIGURATION_URL may point it elsewhere.
        private static string ConfigurationUrl =>
            Environment.GetEnvironmentVariable("CYNEDEX_CONFIGURATION_URL") ?? "https://metrics-config.example/configuration.json";
        private readonly IDirectoryInfo _dataDirectoryPath;
        private readonly AssetFileParser _assetFileParser;
        private readonly IMetricsConfigurationHelper _metricsConfigurationHelper;
        private readonly IScheduler _scheduler;
        private readonly CompositeDisposable _compositeDisposable;
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Rebuilt on each access from the data directory, so loading and saving always use the
        /// same file.
        /// </summary>
        private string FilePath => Path.Combine(_dataDirectoryPath.FullName, ConfigurationFileName);

        public RemoteConfigurationManager(IDirectoryInfo dataDirectoryPath,
            HttpMessageHandler httpMessageHandler,
            AssetFileParser assetFileParser,
            IMetricsConfigurationHelper metricsConfigurationHelper,
            IScheduler scheduler)
        {
            _dataDirectoryPath = dataDirectoryPath;
            _assetFileParser = assetFileParser;
            _metricsConfigurationHelper = metricsConfigurationHelper;
            _scheduler = scheduler;
            _compositeDisposable = new CompositeDisposable();
            _httpClient = new HttpClient(httpMessageHandler);

            // Loading from disk comes first so the saved settings apply before the first download,
            // which is scheduled with zero delay.
            LoadConfigurationFromDisk();
            StartPeriodicRefresh();
        }

        /// <summary>
        /// Starts periodic refresh of configuration.
        /// </summary>
        private void StartPeriodicRefresh()
        {
            // Disposing this cancels its token; it is added to the composite so that Shutdown also
            // cancels a download in progress.
            var dispose = new CancellationDisposable();
            _compositeDisposable.Add(dispose);

            var cancelablePeriodicSchedule = new SingleAssignmentDisposable();
            // A recursive schedule: the next run is requested only after the awaited refresh ends,
            // so the eight hours are counted from the end of each refresh, not on a fixed clock.
            cancelablePeriodicSchedule.Disposable = _scheduler.Schedule(TimeSpan.Zero,
                scheduler =>
                {
                    Task.Run(async () =>
                    {
                        try
                        {
                            await RefreshConfigurationAsync(dispose.Token).ConfigureAwait(false);
                        }
                        catch (Exception exception)
                        {
                            // Refresh errors are logged and swallowed here, so a bad body or a
                            // helper failure still lets the loop reschedule below.
                            CyneDex.Log.Error(exception, $"[{Tag}] Remote configuration refresh failed.");
                        }
                        scheduler(UpdatePeriod);
                    }, dispose.Token);
                });
            _compositeDisposable.Add(cancelablePeriodicSchedule);
        }

        /// <summary>
        /// Refresh the configuration
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <exception cref="Exception">If refreshing configuration fails</exception>
        private async Task RefreshConfigurationAsync(System.Threading.CancellationToken cancellationToken)
        {
            // A null result covers every non-success outcome of the download, so nothing is saved
            // and the helper is not touched.
            var remoteConfiguration = await DownloadRemoteContentAsync(cancellationToken).ConfigureAwait(false);
            if (remoteConfiguration == null)
            {
                return;
            }

            // Parsing comes before saving, so a body that is not valid JSON throws before it can
            // replace the good copy on disk.
            JObject jsonObject = JObject.Parse(remoteConfiguration);

            // Save to disk
            SaveConfigurationToDisk(remoteConfiguration);

            // Update the helper
            var remoteConfigJson = _assetFileParser.GetDomainMetricsConfiguration(jsonObject);
            // SetMetricsConfiguration returns early on null, so if the domain section yields null
            // the current settings stay.
            _metricsConfigurationHelper.SetMetricsConfiguration(remoteConfigJson);
        }

        /// <summary>
        /// Download remote content
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        private async Task<string> DownloadRemoteContentAsync(System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                var response = await _httpClient.GetAsync(ConfigurationUrl, cancellationToken);
                switch (response.StatusCode)
                {
                    case HttpStatusCode.OK:
                        return await response.Content.ReadAsStringAsync();
                    case HttpStatusCode.Forbidden:
                    // Both codes mean no remote file is in use, so they return null without a
                    // warning, unlike the default branch.
                    case HttpStatusCode.NotFound:
                        // Disable external file if it does not exist or is misconfigured
                        return null;
                    default:
                        // Status code did not succeed
                        CyneDex.Log.Warning($"[{Tag}] Failed to fetch remote configuration with status {response.StatusCode}");
                        return null;
                }
            }
            catch (Exception exception)
            {
                // Exceptions, including a cancelled request, become a null result instead of
                // propagating to the caller.
                CyneDex.Log.Error(exception, $"[{Tag}] Failed to download remote configuration data.");
            }

            return null;
        }

        /// <summary>
        /// Saves configuration to disk
        /// </summary>
        /// <param name="configuration"> Configuration to save</param>
        private void SaveConfigurationToDisk(string configuration)
        {
            try
            {
                // Overwrites the whole file each time, so the disk always holds the last body that
                // parsed successfully.
                File.WriteAllText(FilePath, configuration, Encoding.UTF8);
            }
            catch (Exception exception)
            {
                CyneDex.Log.Error(exception, $"[{Tag}] Failed to write remote configuration to disk.");
            }
        }

        /// <summary>
        /// Loads configuration from disk
        /// </summary>
        private void LoadConfigurationFromDisk()
        {
            // On a first run with no saved file, the helper keeps the settings it already has.
            if (!File.Exists(FilePath))
            {
                return;
            }

            try
            {
                var content = File.ReadAllText(FilePath, Encoding.UTF8);
                // A damaged file throws here and is only logged, so construction continues and
                // periodic refresh still starts.
                JObject jsonObject = JObject.Parse(content);

                // Update the helper
                var remoteConfigJson = _assetFileParser.GetDomainMetricsConfiguration(jsonObject);
                _metricsConfigurationHelper.SetMetricsConfiguration(remoteConfigJson);
            }
            catch (Exception exception)
            {
                CyneDex.Log.Error(exception, $"[{Tag}] Failed to read remote configuration from disk.");
            }
        }

        /// <summary>
        /// Shuts down the manager
        /// </summary>
        public void Shutdown()
        {
            // The composite goes first so any pending download is cancelled before the client it
            // uses is disposed.
            _compositeDisposable.Dispose();
            _httpClient.Dispose();
        }
    }
}
