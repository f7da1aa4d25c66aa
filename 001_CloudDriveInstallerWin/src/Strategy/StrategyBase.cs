using CloudDrive.Installer.Win.Enums;

namespace CloudDrive.Installer.Win.Strategy
{
    /// <summary>
    /// Where the installer gets its package from, and the usage metrics it records on the way.
    /// </summary>
    public abstract class StrategyBase
    {
        /// <summary>
        /// Null when there is nothing to download.
        /// </summary>
        public abstract string SourceUrl { get; }
        public abstract string ManifestUrl { get; }
        public abstract StubInstallerMetric DownloadStarted { get; }
        public abstract StubInstallerMetric DownloadErrored { get; }
        public abstract StubInstallerMetric InstallStarted { get; }
        public abstract StubInstallerMetric InstallErrored { get; }
    }
}
