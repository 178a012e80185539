/*
 * Finds installs of the application by probing a fixed set of uninstall registry keys, and turns
 * each usable entry into an AppInstallData. GetMinerexInstallPaths takes the key list from
 * GetMinerexRegistryKeyLocations and passes each AppKeyEntity to GetMinerexInstallPath. That
 * method writes the InstallLocation and DisplayVersion values into the same object, and the caller
 * then reads them back from the entity instead of using the returned string. Each entry is
 * filtered and split into major, minor and build numbers before it is collected, and each accepted
 * install is echoed to the console. Nothing is cached, so every call opens the registry again.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraveNia
{
    public class MinerexRegistry
    {
        /// <summary>
        /// Each candidate key is probed; entries lacking either value, with an empty path, or with a
        /// version not starting with three integer parts are skipped. Duplicate paths, compared
        /// case-insensitively, are kept once, so the same install seen through several views is
        /// patched only once.
        /// </summary>
        public List<AppInstallData> GetMinerexInstallPaths()
        {
            var resultList = new List<AppInstallData>();
            var appKeyDataList = GetMinerexRegistryKeyLocations();

            foreach (var appKeyData in appKeyDataList)
            {
                // The return value is not used. The path and version arrive through the properties
                // this call sets on appKeyData, and they stay null when the key is absent or
                // cannot be read.
                GetMinerexInstallPath(appKeyData);


                // Both values must be present. See the note in GetMinerexInstallPath about a key
                // that has a path but a null version.
                if (!string.IsNullOrEmpty(appKeyData.AppInstallPath) && appKeyData.AppInstallVersion != null)
                {
                    string[] versionParts = appKeyData.AppInstallVersion.Split('.');
                    int versionMajor = 0;
                    int versionMinor = 0;
                    int versionBuild = 0;

                    if (versionParts.Length >= 3 &&
                        int.TryParse(versionParts[0], out versionMajor) && 
                        int.TryParse(versionParts[1], out versionMinor) &&
                        int.TryParse(versionParts[2], out versionBuild))
                    {
                        // The first key that reports a given path wins, so the order of the key
                        // list decides which version text is kept for a shared folder.
                        if (!resultList.Any(aid => aid.AppInstallPath.Equals(appKeyData.AppInstallPath, StringComparison.InvariantCultureIgnoreCase)))
                        {
                            resultList.Add(new AppInstallData { AppInstallPath = appKeyData.AppInstallPath,
                                                                AppInstallVersion = appKeyData.AppInstallVersion,
                                                                MajorVersion = versionMajor,
                                                                MinorVersion = versionMinor,
                                                                BuildVersion = versionBuild});

                            Console.WriteLine("Minerex Install Path: {0}", appKeyData.AppInstallPath);
                            Console.WriteLine("Minerex Install Version: {0}", appKeyData.AppInstallVersion);
                            Console.WriteLine();
                        }
                    }
                }
            }
            return resultList;
        }

        /// <summary>
        /// Returns twelve locations: three product GUIDs, each under the 32-bit and 64-bit registry
        /// views and under both the plain and the Wow6432Node uninstall paths. Every combination of
        /// view and path is therefore looked up for each GUID.
        /// </summary>
        private List<AppKeyEntity> GetMinerexRegistryKeyLocations()
        {
            return new List<AppKeyEntity>()
            {
                new AppKeyEntity()
                {
                    RegistryHive = RegistryHive.LocalMachine,
                    RegistryView = RegistryView.Registry32,
                    AppKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                    AppKeyName = "{CF0A4D87-8DEF-40C0-9619-3F10823F421C}"
                },
                new AppKeyEntity()
                {
                    RegistryHive = RegistryHive.LocalMachine,
                    RegistryView = RegistryView.Registry32,
                    AppKeyPath = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
                    AppKeyName = "{CF0A4D87-8DEF-40C0-9619-3F10823F421C}"
                },
                new AppKeyEntity()
                {
                    RegistryHive = RegistryHive.LocalMachine,
                    RegistryView = RegistryView.Registry64,
                    AppKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                    AppKeyName = "{CF0A4D87-8DEF-40C0-9619-3F10823F421C}"
                },
                new AppKeyEntity()
                {
                    RegistryHive = RegistryHive.LocalMachine,
                    RegistryView = RegistryView.Registry64,
                    AppKeyPath = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
                    AppKeyName = "{CF0A4D87-8DEF-40C0-9619-3F10823F421C}"
                },
                new AppKeyEntity()
                {
                    RegistryHive = RegistryHive.LocalMachine,
                    RegistryView = RegistryView.Registry32,
                    AppKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                    AppKeyName = "{D3B18505-B4D7-4086-87BE-AA5851F5C0DC}"
                },
                new AppKeyEntity()
                {
                    RegistryHive = RegistryHive.LocalMachine,
                    RegistryView = RegistryView.Registry32,
                    AppKeyPath = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
                    AppKeyName = "{D3B18505-B4D7-4086-87BE-AA5851F5C0DC}"
                },
                new AppKeyEntity()
                {
                    RegistryHive = RegistryHive.LocalMachine,
                    RegistryView = RegistryView.Registry64,
                    AppKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                    AppKeyName = "{D3B18505-B4D7-4086-87BE-AA5851F5C0DC}"
                },
                new AppKeyEntity()
                {
                    RegistryHive = RegistryHive.LocalMachine,
                    RegistryView = RegistryView.Registry64,
                    AppKeyPath = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
                    AppKeyName = "{D3B18505-B4D7-4086-87BE-AA5851F5C0DC}"
                },
                new AppKeyEntity()
                {
                    RegistryHive = RegistryHive.LocalMachine,
                    RegistryView = RegistryView.Registry32,
                    AppKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                    AppKeyName = "{C7DC442C-5959-4D38-B346-9592922104EB}"
                },
                new AppKeyEntity()
                {
                    RegistryHive = RegistryHive.LocalMachine,
                    RegistryView = RegistryView.Registry32,
                    AppKeyPath = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
                    AppKeyName = "{C7DC442C-5959-4D38-B346-9592922104EB}"
                },
                new AppKeyEntity()
                {
                    RegistryHive = RegistryHive.LocalMachine,
                    RegistryView = RegistryView.Registry64,
                    AppKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                    AppKeyName = "{C7DC442C-5959-4D38-B346-9592922104EB}"
                },
                new AppKeyEntity()
                {
                    RegistryHive = RegistryHive.LocalMachine,
                    RegistryView = RegistryView.Registry64,
                    AppKeyPath = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
                    AppKeyName = "{C7DC442C-5959-4D38-B346-9592922104EB}"
                }
            };
        }

        /// <summary>
        /// Opens the key under the entity's hive and view, copies the two values into appKeyData,
        /// and returns the path. It returns null when the subkey cannot be opened or when any step
        /// throws.
        /// </summary>
        private string GetMinerexInstallPath(AppKeyEntity appKeyData)
        {
            try
            {
                string MINEREXInstallLocationRegistryValueName = "InstallLocation";
                string MINEREXInstallVersionRegistryValueName = "DisplayVersion";
                // The parent path and GUID key name are joined with a backslash to form the subkey
                // path below the hive root.
                string fullAppKeyName = appKeyData.AppKeyPath + @"\" + appKeyData.AppKeyName;

                // The using declarations dispose both keys when the method exits, including on the
                // early returns.
                using var baseKey = RegistryKey.OpenBaseKey(appKeyData.RegistryHive, appKeyData.RegistryView);
                if (baseKey == null)
                {
                    return null;
                }

                using var subKey = baseKey.OpenSubKey(fullAppKeyName);
                if (subKey == null)
                {
                    return null;
                }
                // GetValue returns null for a missing value, so ToString throws and the catch
                // returns null. Because the path is assigned before the version is read, a key
                // without DisplayVersion leaves a path set but the version null.
                appKeyData.AppInstallPath = subKey.GetValue(MINEREXInstallLocationRegistryValueName).ToString();
                appKeyData.AppInstallVersion = subKey.GetValue(MINEREXInstallVersionRegistryValueName).ToString();
                return appKeyData.AppInstallPath;
            }
            catch
            {
                // Every exception, including permission errors from opening the key, ends in null
                // here; the caller sees it only as properties that were never set.
                return null;
            }
        }
    }
}
