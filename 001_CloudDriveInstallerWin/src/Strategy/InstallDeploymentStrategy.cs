/*
 * Supplies the install-deployment form of the stub installer's strategy. Load fetches deployment
 * details from a fixed query URL and wraps them, so the base class can read the source and
 * manifest URLs and the deployment metric identifiers. The constructor is private, so Load is the
 * only way to get an instance.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using CloudDrive.Installer.Win.Configuration;
using CloudDrive.Installer.Win.Models;
using CloudDrive.Installer.Win.Enums;
using CloudDrive.Installer.Win.Util;

namespace CloudDrive.Installer.Win.Strategy
{
    public sealed class InstallDeploymentStrategy : StrategyBase
    {
        /// <summary>
        /// Built once when the type is first used, so the device serial, OS version and region are
        /// read then and not on each Load; ToString(2) keeps major.minor, for example 10.0.
        /// </summary>
        private static readonly string _deploymentUrl = CDWS.Endpoint + "/photoapp/v1/deployments/install?" + HttpHelper.ToQueryString(new Dictionary<string, string>
        {
            { "dsn", ClientInfo.GetDeviceSerialNumber() },
            { "deviceTypeId", "YOUR_DEVICE_TYPE_ID" },
            { "osModel", "WIN" },
            { "osVersion", Environment.OSVersion.Version.ToString(2) },
            { "customerRegion", Localization.AmazonRegion }
        });

        private readonly Models.Deployment _deployment;

        private InstallDeploymentStrategy(Models.Deployment deployment)
        {
            _deployment = deployment;
        }
        
        /// <summary>
        /// Both URLs are null when the fetch returned no deployment.
        /// </summary>
        public override string SourceUrl => _deployment?.SourceUrl;
        public override string ManifestUrl => _deployment?.ManifestUrl;
        public override StubInstallerMetric DownloadStarted => StubInstallerMetric.DeploymentDownloadStarted;
        public override StubInstallerMetric DownloadErrored => StubInstallerMetric.DeploymentDownloadErrored;
        public override StubInstallerMetric InstallStarted => StubInstallerMetric.DeploymentInstallStarted;
        public override StubInstallerMetric InstallErrored => StubInstallerMetric.DeploymentInstallErrored;

        public static async Task<InstallDeploymentStrategy> Load()
        {
            var deployment = await HttpHelper.GetObjectOrDefault<Models.Deployment>(_deploymentUrl, 2u);
            return new InstallDeploymentStrategy(deployment);
        }
    }
}
