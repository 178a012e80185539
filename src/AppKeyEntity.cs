/*
 * Names one registry key to probe, and holds the install path and version that are later read from
 * that key.
 */
using Microsoft.Win32;

namespace DraveNia
{
    public class AppKeyEntity
    {
        public RegistryHive RegistryHive { get; set; }
        public RegistryView RegistryView { get; set; }
        public string AppKeyPath { get; set; }
        public string AppKeyName { get; set; }
        public string AppInstallPath { get; set; }
        public string AppInstallVersion { get; set; }
    }
}
