/*
 * Entry point that locates every install through MinerexRegistry. For each install it loads the
 * path and version into a single reused UpdateActions and runs the action map against it. Success
 * or failure is printed for each install, finding no install ends with exit code -1, and the
 * console waits for a key press before exiting.
 */
using System;
using System.Collections.Generic;

namespace DraveNia
{
    class Program
    {
        static int Main(string[] args)
        {
            try
            {
                MinerexRegistry minerexRegistry = new MinerexRegistry();
                List<AppInstallData> appInstallDataList = minerexRegistry.GetMinerexInstallPaths();

                // One instance serves all installs. Every property it reads is reassigned at the
                // top of each iteration, so nothing carries over from the previous install.
                UpdateActions updateProcessor = new UpdateActions();

                bool bFoundMinerexInstalls = false;
                foreach (var appInstallData in appInstallDataList)
                {
                    bFoundMinerexInstalls = true;
                    Console.WriteLine("Attempting to patch MINEREX version {0} in {1}", appInstallData.AppInstallVersion, appInstallData.AppInstallPath);

                    updateProcessor.AppInstallPath = appInstallData.AppInstallPath;
                    updateProcessor.AppInstallVersion = appInstallData.AppInstallVersion;
                    updateProcessor.AppInstallMajorVersion = appInstallData.MajorVersion;
                    updateProcessor.AppInstallMinorVersion = appInstallData.MinorVersion;
                    updateProcessor.AppInstallBuildVersion = appInstallData.BuildVersion;
                    // This path is relative to the working directory, and ExecuteActions reads the
                    // file again for each install.
                    updateProcessor.ActionCsvFilePath = "Resources\\ActionMap.csv";

                    // False means either that an action failed or that no row matched this
                    // install's version.
                    if (updateProcessor.ExecuteActions())
                    {
                        Console.WriteLine("Patch applied successfully");
                    }
                    else
                    {
                        Console.Error.WriteLine("Patch failed");
                    }
                    Console.WriteLine();
                }

                // report error if haven't found any version of Minerex. 
                if (!bFoundMinerexInstalls)
                {
                    Console.Error.WriteLine("No MINEREX installation found");
                    Console.Error.WriteLine("Patch failed");
                    Console.ReadKey();
                    // This is the only non-zero exit; failed patches and caught exceptions still
                    // fall through to return 0.
                    return -1;
                }
            }
            catch (Exception ex)
            {
                // Any exception that escapes the registry or update code, such as a malformed CSV
                // row or a failed file copy, stops the remaining installs and lands here.
                Console.WriteLine("Error during update: {0}", ex.Message);
                Console.WriteLine(ex);
                Console.WriteLine(ex.StackTrace);
            }
            Console.ReadKey();
            return 0;
        }
    }
}
