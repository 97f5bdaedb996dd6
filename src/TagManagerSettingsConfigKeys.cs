/*
 * Holds the configuration key name for the tag manager container id.
 */
namespace QuareFen.TagManagerDownloader.Service
{
    public static class TagManagerSettingsConfigKeys
    {
        public const string ContainerIdKeyName = "TagManagerSettings:ContainerId";
    }
}
