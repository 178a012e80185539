/*
 * Runs the built program under mono against a throwaway folder and checks its exit code, its
 * combined console output and the files it leaves in each fake installation folder. Each test
 * first registers uninstall entries with Register, which writes XML value files into a private
 * Mono registry, and writes action rows with Map. It then calls Run and inspects the result, using
 * Files to list what landed in an installation. xUnit builds a new instance for each test, so each
 * test gets its own random root, and Dispose deletes that root afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace DraveNia.Tests
{
    /// <summary>
    /// Runs the built DraveNia.exe under mono, as a user does, in a temp folder of its own with its
    /// own Resources and its own Mono registry (MONO_REGISTRY_PATH) holding the installations.
    /// </summary>
    public class PatcherTests : IDisposable
    {
        /// <summary>
        /// Key paths below LocalMachine where Register creates entry folders; the wow6432node one
        /// is the 32-bit registry view.
        /// </summary>
        const string Uninstall = "software/microsoft/windows/currentversion/uninstall";
        const string Wow64Uninstall = "software/wow6432node/microsoft/windows/currentversion/uninstall";
        /// <summary>
        /// Used as uninstall key names; Second and Third are each registered twice in the discovery
        /// test, under both views.
        /// </summary>
        const string FirstCode = "{cf0a4d87-8def-40c0-9619-3f10823f421c}";
        const string SecondCode = "{d3b18505-b4d7-4086-87be-aa5851f5c0dc}";
        const string ThirdCode = "{c7dc442c-5959-4d38-b346-9592922104eb}";

        /// <summary>
        /// Random folder under the temp path that holds all of this test's files.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        string WorkDir => Path.Combine(root, "work");
        string RegistryDir => Path.Combine(root, "registry");

        public PatcherTests()
        {
            // Map writes the resource files into this folder, so it must exist before any test
            // calls Map.
            Directory.CreateDirectory(Path.Combine(WorkDir, "Resources", "Files"));
            Directory.CreateDirectory(RegistryDir);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>Registers an uninstall entry; a null value is left out of it.</summary>
        string Register(string code, string version, string uninstallPath = Uninstall, string location = null)
        {
            // Only null gets a fresh empty folder; an empty string passes through as an empty
            // InstallLocation.
            location = location ?? Directory.CreateDirectory(Path.Combine(root, Path.GetRandomFileName())).FullName;
            string key = Path.Combine(RegistryDir, "LocalMachine", uninstallPath, code);
            Directory.CreateDirectory(key);
            // One values.xml per key folder in the Mono registry's file layout; a null version
            // omits DisplayVersion entirely.
            File.WriteAllText(Path.Combine(key, "values.xml"),
                "<values><value name=\"InstallLocation\" type=\"string\">" + location + "</value>" +
                (version == null ? "" : "<value name=\"DisplayVersion\" type=\"string\">" + version + "</value>") +
                "</values>");
            return location;
        }

        /// <summary>Writes the action rows, and a resource file holding its own name for each row.</summary>
        void Map(params string[] rows)
        {
            File.WriteAllLines(Path.Combine(WorkDir, "Resources", "ActionMap.csv"), rows);
            // The third comma field is the resource file name, and each file's content is that
            // name, so a test can tell which row produced a copied file.
            foreach (string file in rows.Select(row => row.Split(',')[2]))
            {
                File.WriteAllText(Path.Combine(WorkDir, "Resources", "Files", file), file);
            }
        }

        (int ExitCode, string Output) Run()
        {
            // Starts the assembly that holds UpdateActions, meaning the built program itself, with
            // its path quoted in case it contains spaces.
            var start = new ProcessStartInfo("mono", "\"" + typeof(UpdateActions).Assembly.Location + "\"")
            {
                WorkingDirectory = WorkDir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Mono reads its registry from this folder rather than the user's.
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = RegistryDir;
            // Makes Mono map path case and separators, which the upper-case install path in the
            // discovery test depends on.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(start))
            {
                // Closing stdin gives any console read an immediate end of input instead of a
                // wait.
                process.StandardInput.Close();
                // Stderr is drained asynchronously while stdout is read, so neither full pipe
                // buffer can stall the child.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Both streams are joined, so Contains checks match text from either one.
                return (process.ExitCode, output + error.Result);
            }
        }

        static string[] Files(string folder)
        {
            // The folder prefix plus one separator is cut off, so install/Sub/New.txt becomes
            // Sub/New.txt, and the sorted order keeps the array comparisons stable.
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Select(file => file.Substring(folder.Length + 1)).OrderBy(file => file).ToArray();
        }

        [Fact]
        public void Patch_CopiesMatchingFilesIntoTheInstallation()
        {
            string install = Register(FirstCode, "4.7.2");
            File.WriteAllText(Path.Combine(install, "Old.txt"), "before");
            // The fourth field is the target subfolder. For version 4.7.2 the first two patterns
            // match and 4.7.3 does not, and Old.txt is overwritten with its own name.
            Map("Install,4.*.*,New.txt,Sub",
                "Install,*.7.2,Old.txt,.",
                "Install,4.7.3,Other.txt,.");

            var result = Run();

            Assert.Equal(0, result.ExitCode);
            Assert.Contains("Patch applied successfully", result.Output);
            Assert.Equal(new[] { "Old.txt", Path.Combine("Sub", "New.txt") }, Files(install));
            Assert.Equal("New.txt", File.ReadAllText(Path.Combine(install, "Sub", "New.txt")));
            Assert.Equal("Old.txt", File.ReadAllText(Path.Combine(install, "Old.txt")));
        }

        [Fact]
        public void UnsupportedVersion_FailsAndStopsBeforeLaterRows()
        {
            string install = Register(FirstCode, "4.7.2");
            // A VersionNotSupported row that matches comes first, so the Install row after it must
            // not be applied.
            Map("VersionNotSupported,4.7.*,Refused.txt,.",
                "Install,*.*.*,New.txt,.");

            var result = Run();

            Assert.Contains("This version of MINEREX is not supported", result.Output);
            Assert.Contains("Patch failed", result.Output);
            Assert.Empty(Files(install));
        }

        [Fact]
        public void NoInstallation_ExitsWithMinusOne()
        {
            Register(FirstCode, "4.7.2", location: "");
            Map("Install,*.*.*,New.txt,.");

            var result = Run();

            // The program exits with -1, which shows up here as 255 because Unix exit statuses
            // keep only eight bits.
            Assert.Equal(255, result.ExitCode);
            Assert.Contains("No MINEREX installation found", result.Output);
        }

        [Fact]
        public void RowsForOtherVersionsOnly_ReportPatchFailed()
        {
            // 3.0.0 fails 4.*.*, so no row applies.
            string install = Register(FirstCode, "3.0.0");
            Map("Install,4.*.*,New.txt,.");

            var result = Run();

            Assert.Contains("Patch failed", result.Output);
            Assert.DoesNotContain("Patch applied successfully", result.Output);
            Assert.Empty(Files(install));
        }

        [Fact]
        public void Discovery_PatchesEachFolderOnceAndSkipsEntriesWithoutAFullVersion()
        {
            // The same folder appears under two codes, once in upper case. The third code has no
            // version or only two parts, so one patch attempt is expected.
            string install = Register(FirstCode, "4.7.2");
            string upperCase = Path.Combine(root, Path.GetFileName(install).ToUpperInvariant());
            Register(SecondCode, "4.7.2", Wow64Uninstall, upperCase);
            Register(SecondCode, "4.7.2", Uninstall, install);
            string noVersion = Register(ThirdCode, null);
            string shortVersion = Register(ThirdCode, "4.7", Wow64Uninstall);
            Map("Install,*.*.*,New.txt,.");

            var result = Run();

            Assert.Single(Regex.Matches(result.Output, "Attempting to patch").Cast<Match>());
            Assert.Equal(new[] { "New.txt" }, Files(install));
            Assert.Empty(Files(noVersion));
            Assert.Empty(Files(shortVersion));
        }

        [Fact]
        public void VersionPatterns_ApplyOnlyFullMatchesOfKnownActions()
        {
            string install = Register(FirstCode, "4.7.2");
            // Only 4.*.2 fits 4.7.2; a lone star, the letter x and the Upgrade action must be
            // ignored.
            Map("Install,4.*.2,Match.txt,.",
                "Install,4.*.3,OtherBuild.txt,.",
                "Install,*,Star.txt,.",
                "Install,4.x.2,Letter.txt,.",
                "Upgrade,*.*.*,Unknown.txt,.");

            var result = Run();

            Assert.Contains("Patch applied successfully", result.Output);
            Assert.Equal(new[] { "Match.txt" }, Files(install));
        }
    }
}
