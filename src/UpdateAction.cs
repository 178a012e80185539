/*
 * Models one row of the action map: an action kind, a version pattern, a bundled file's path and
 * name, and its install subfolder.
 */
namespace DraveNia
{
    public enum EUpdateAction
    {
        Install = 0,
        VersionNotSupported = 1
    };

    public class UpdateAction
    {
        public EUpdateAction Action { get; set; }
        public string Version { get; set; }
        public string ResourceFilePath { get; set; }
        public string FileName { get; set; }
        public string RelativeInstallPath { get; set; }
    }
}
