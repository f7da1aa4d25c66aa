/*
 * Main turns the install strategy into a downloaded and started installer, and gives a distinct
 * exit code for each way it can end: 0 once the installer has run, 1 when the strategy has no
 * source URL, 2 when the download fails and 3 when the installer cannot start. The strategy
 * supplies both URLs and also picks which metric each step records. Every step passes its metric
 * to Record, which adds it to a MetricsClient whose batch files sit under local application data.
 * Every return happens inside the client's using block, so the client is disposed and its open
 * batch closed on each path.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

using Amazon.Client.Metrics;
using Amazon.Client.Metrics.Events;

using CloudDrive.Installer.Win.Configuration;
using CloudDrive.Installer.Win.Enums;
using CloudDrive.Installer.Win.Services;
using CloudDrive.Installer.Win.Strategy;
using CloudDrive.Installer.Win.Util;

namespace CloudDrive.Installer.Win
{
    public static class Program
    {
        private const string MetricsProgramName = "CloudDriveInstallerWin";

        /// <summary>
        /// Looks up this device's install deployment, downloads its package into the folder given as
        /// the argument, or the current folder, and runs it. The usage metrics of the steps are
        /// written as batches that the next start uploads.
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            // A relative argument resolves against the current directory when the path is used.
            var packageFolder = args.Length > 0 ? args[0] : Directory.GetCurrentDirectory();
            var metricsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CloudDriveInstaller", "MetricBatches");
            // The serial number is a hash of the machine name, so repeated runs on one machine
            // report the same device.
            var deviceInfo = new DeviceInfoManager
            {
                DeviceSerialNumber = ClientInfo.GetDeviceSerialNumber(),
                DeviceType = "YOUR_DEVICE_TYPE_ID",
                CountryOfResidence = Localization.AmazonRegion
            };

            using (var metricsClient = new MetricsClient(new MetricsClientConfiguration(), new MetricsFeedbackProvider(), deviceInfo, metricsFolder))
            {
                var strategy = await InstallDeploymentStrategy.Load();
                // A null SourceUrl means there is nothing to download; it is counted with the
                // strategy's download-error metric, although no download was started.
                if (strategy.SourceUrl == null)
                {
                    Record(metricsClient, strategy.DownloadErrored);
                    Console.WriteLine("No install deployment was found for this device.");
                    return 1;
                }

                Console.WriteLine($"Source: {strategy.SourceUrl}");
                Console.WriteLine($"Manifest: {strategy.ManifestUrl}");
                Record(metricsClient, strategy.DownloadStarted);
                var packagePath = Path.Combine(packageFolder, Path.GetFileName(new Uri(strategy.SourceUrl).LocalPath));
                try
                {
                    using (var httpClient = new HttpClient())
                    {
                        // The folder is created before writing, because WriteAllBytes does not
                        // create missing directories; the whole body is held in memory first.
                        Directory.CreateDirectory(packageFolder);
                        File.WriteAllBytes(packagePath, await httpClient.GetByteArrayAsync(strategy.SourceUrl));
                    }

                    Console.WriteLine($"Package written to {packagePath}");
                }
                catch (Exception exc) when (exc is HttpRequestException || exc is IOException || exc is UnauthorizedAccessException)
                {
                    // Only network, I/O and access errors are caught here; any other exception
                    // leaves Main.
                    Record(metricsClient, strategy.DownloadErrored);
                    Console.WriteLine($"The package could not be downloaded: {exc.Message}");
                    return 2;
                }

                Record(metricsClient, strategy.InstallStarted);
                try
                {
                    if (!OperatingSystem.IsWindows())
                    {
                        // Only the owner's execute bit is added, so that the downloaded file can
                        // be started directly; the guard is needed because the Unix file-mode APIs
                        // are not supported on Windows.
                        File.SetUnixFileMode(packagePath, File.GetUnixFileMode(packagePath) | UnixFileMode.UserExecute);
                    }

                    // With UseShellExecute false the file is run as an executable and not opened
                    // through a file association, so a file the system cannot execute raises
                    // Win32Exception.
                    using (var process = Process.Start(new ProcessStartInfo(packagePath) { UseShellExecute = false }))
                    {
                        process.WaitForExit();
                    }

                    // The installer's own exit code is not examined; any run that starts and exits
                    // gives 0.
                    return 0;
                }
                catch (Exception exc) when (exc is Win32Exception || exc is IOException || exc is UnauthorizedAccessException)
                {
                    Record(metricsClient, strategy.InstallErrored);
                    Console.WriteLine($"The installer could not be started: {exc.Message}");
                    return 3;
                }
            }
        }

        /// <summary>
        /// One counter, named by the metric, in an entry of its own.
        /// </summary>
        private static void Record(MetricsClient metricsClient, StubInstallerMetric metric)
        {
            // The entry and its single counter share the metric's name, and the counter is always
            // 1, so each call adds one occurrence.
            var entry = new MetricEntry(MetricsProgramName, metric.ToString());
            entry.AddCounter(metric.ToString(), 1);
            metricsClient.AddMetricEntry(entry);
        }
    }
}
