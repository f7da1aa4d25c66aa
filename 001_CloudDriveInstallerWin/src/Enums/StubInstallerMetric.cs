namespace CloudDrive.Installer.Win.Enums
{
    /// <summary>
    /// The usage metrics of the download and install steps; each is recorded as a counter named
    /// after the member.
    /// </summary>
    public enum StubInstallerMetric
    {
        DeploymentDownloadStarted,
        DeploymentDownloadErrored,
        DeploymentInstallStarted,
        DeploymentInstallErrored
    }
}
