/*
 * Carries one install that was found: its folder, its raw version text, and the first three
 * numeric parts of that version.
 */
namespace DraveNia
{
    public class AppInstallData
    {
        public string AppInstallPath { get; set; }
        public string AppInstallVersion { get; set; }
        public int MajorVersion { get; set; }
        public int MinorVersion { get; set; }
        public int BuildVersion { get; set; }
    }
}
