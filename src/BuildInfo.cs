/*
 * Holds the plugin's version string and unique identifier as compile-time constants.
 */
namespace BaseOutlines
{
    internal static class BuildInfo
    {
        public const string Version = "1.0.0";
        public const string Guid = "SOLDERA.BaseOutlines";
    }
}
