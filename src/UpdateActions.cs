/*
 * Applies the rows of a CSV action map to one install whose path and version the caller sets
 * beforehand. ExecuteActions loads the rows through GetActions, and for each row ExecuteAction
 * asks ValidateAction whether the row's version pattern fits the install. Rows that do not fit are
 * skipped, a matching Install row copies a bundled file into the install folder, and a matching
 * VersionNotSupported row stops the run with failure. Rows run in file order, so files copied by
 * earlier matching rows stay in place when a later row fails.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualBasic.FileIO;
using System.IO;

namespace DraveNia
{
    public class UpdateActions
    {
        public string ActionCsvFilePath { get; set; }

        public string AppInstallVersion { get; set; }

        public int AppInstallMajorVersion { get; set; }

        public int AppInstallMinorVersion { get; set; }

        public int AppInstallBuildVersion { get; set; }

        public string AppInstallPath { get; set; }


        /// <summary>
        /// Returns true only if no row failed and at least one row matched the install's version.
        /// An empty or wholly non-matching map returns false.
        /// </summary>
        public bool ExecuteActions()
        {
            List<UpdateAction> actionData = GetActions();
            bool bPatchedSomething = false;
            foreach (var action in actionData)
            {
                if (!ExecuteAction(action))
                {
                    Console.Error.WriteLine("Patch failed");
                    return false;
                }
                // ValidateAction runs again here only to record whether this row matched.
                bPatchedSomething |= ValidateAction(action);
            }
            return bPatchedSomething;
        }

        private List<UpdateAction> GetActions()
        {
            List<UpdateAction> actionData = new List<UpdateAction>();

            //Reads and parses Actionmaps CSV text file 
            using (TextFieldParser parser = new TextFieldParser(ActionCsvFilePath))
            {
                parser.TextFieldType = FieldType.Delimited;
                parser.SetDelimiters(new string[] { "," });
                while (!parser.EndOfData)
                {
                    // Each row needs at least four fields, or the indexing throws. A row whose
                    // first field is not an EUpdateAction name or number, such as a header, is
                    // skipped by TryParse.
                    string[] fields = parser.ReadFields();
                    string actionString = fields[0];
                    string versionString = fields[1];
                    string resourceFilePath = fields[2];
                    string relativeInstallPath = fields[3];

                    UpdateAction updateAction = new UpdateAction();
                    EUpdateAction updateActionEnum;

                    if (Enum.TryParse(actionString, out updateActionEnum))
                    {
                        updateAction.Action = updateActionEnum;
                        updateAction.Version = versionString;
                        updateAction.ResourceFilePath = resourceFilePath;
                        // Only the file name is kept for the destination, so a resource path of
                        // sub\a.dll installs a.dll directly into the row's relative install
                        // folder.
                        updateAction.FileName = Path.GetFileName(resourceFilePath);
                        updateAction.RelativeInstallPath = relativeInstallPath;
                        actionData.Add(updateAction);
                    }
                }
            }
            return actionData;
        }

        /// <summary>
        /// Matches a pattern of exactly three dot-separated parts, where each part is either an
        /// integer equal to the install's part or a literal *. With install 3.2.15, "3.2.*"
        /// matches, "3.*.16" fails on the build part, and "3.x.15" fails because x is neither.
        /// </summary>
        private bool ValidateAction(UpdateAction updateAction)
        {
            string[] versionParts = updateAction.Version.Split('.');
            int versionMajor = 0;
            int versionMinor = 0;
            int versionBuild = 0;

            if (versionParts.Length != 3)
            {
                return false;
            }

            bool hasVersionMajor = versionParts.Length >= 1 ? int.TryParse(versionParts[0], out versionMajor) : false;
            bool hasVersionMinor = versionParts.Length >= 2 ? int.TryParse(versionParts[1], out versionMinor) : false;
            bool hasVersionBuild = versionParts.Length >= 3 ? int.TryParse(versionParts[2], out versionBuild) : false;

            if (hasVersionMajor && versionMajor != this.AppInstallMajorVersion)
            {
                return false;
            }
            
            if (hasVersionMinor && versionMinor != this.AppInstallMinorVersion)
            {
                return false;
            }

            if (hasVersionBuild && versionBuild != this.AppInstallBuildVersion)
            {
                return false;
            }

            // A part that is not an integer is accepted only if it is exactly *, so surrounding
            // spaces make it fail.
            if (!hasVersionMajor && !versionParts[0].Equals("*"))
            {
                return false;
            }

            if (!hasVersionMinor && !versionParts[1].Equals("*"))
            {
                return false;
            }

            if (!hasVersionBuild && !versionParts[2].Equals("*"))
            {
                return false;
            }

            return true;
        }

        private bool ExecuteAction(UpdateAction updateAction)
        {
            // A row for another version counts as success, so the loop moves on to the next row.
            if (ValidateAction(updateAction) == false)
            {
                return true;
            }

            switch (updateAction.Action)
            {
                case EUpdateAction.Install:
                    return ExecuteInstallAction(updateAction);

                case EUpdateAction.VersionNotSupported:
                    Console.Error.WriteLine("This version of MINEREX is not supported. Patch failed.");
                    return false;
            }
            // This is reached only for an action value outside the two named cases, which TryParse
            // allows when the field is an undefined number.
            return false;
        }

        private bool ExecuteInstallAction(UpdateAction updateAction)
        {
            // Both paths are relative to the working directory. The resource lives under
            // Resources\Files, with the separator character added on each side.
            string resourceFilePath = "." + Path.DirectorySeparatorChar +
                                        "Resources\\Files" + Path.DirectorySeparatorChar +
                                        updateAction.ResourceFilePath;

            string liveFilePath = this.AppInstallPath + Path.DirectorySeparatorChar +
                                        updateAction.RelativeInstallPath + Path.DirectorySeparatorChar +
                                        updateAction.FileName;
            // Creates any missing folders on the way to the destination. File.Copy then overwrites
            // an existing file, and any failure propagates to the caller.
            new FileInfo(liveFilePath).Directory.Create();
            File.Copy(resourceFilePath, liveFilePath, true);

            Console.WriteLine("Resource File: {0,-40}   \nInstalled File: {1}\n",
                                resourceFilePath, liveFilePath);
            return true;
        }
    }
}
