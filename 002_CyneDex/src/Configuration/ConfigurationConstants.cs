/*
 * Holds two fixed string names related to debug mode.
 */
namespace CyneDex.Configuration
{
    static class ConfigurationConstants
    {
        public static readonly string MinervaDebugFilename = "minerva-debug";
        public static readonly string MinervaClientDebugMode = "MinervaClientDebugMode";
    }
}
