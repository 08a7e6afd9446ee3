/*
 * Repairs a failed update of the desktop app installed in the current working directory. Main
 * first refuses to run while app, updater or other UpdateFix processes exist. CleanOldData then
 * deletes the staging folder and update-version.json, saving that file's versions_to_install list
 * in the shared versionsToInstall field. ExtractUpdateFiles uses that field to choose zip packages
 * from App/updates, and ExtractUpdateFile unpacks each one over the install folder. This order is
 * required: extraction depends on the field that cleanup fills.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Text.Json;
using System.IO.Compression;
using System.Threading;

namespace UpdateFix
{
    internal class Program
    {
        /// <summary>
        /// Every path comes from the working directory at startup, not from where the executable is
        /// stored, so running from another folder points all operations there.
        /// </summary>
        static readonly string ScriptRoot = Directory.GetCurrentDirectory();
        static readonly string StagingFolder = Path.Combine(ScriptRoot, "staged-update");
        static readonly string UpdateVersionPath = Path.Combine(ScriptRoot, "update-version.json");
        static readonly string UpdatesPath = Path.Combine(ScriptRoot, "App", "updates");
        static readonly string NodeModulesPath = Path.Combine(ScriptRoot, "node_modules") + Path.DirectorySeparatorChar;
        static readonly string UpdateFixName = "UpdateFix.exe";
        static readonly string NodeModulesPrefix = "node_modules/";

        /// <summary>
        /// Only CleanOldData sets this field. It stays null when the JSON file is missing, cannot
        /// be parsed or has no versions_to_install property.
        /// </summary>
        public static string[] versionsToInstall = null;

        static void Main(string[] args)
        {
            // Checked before any file is touched; ReadLine keeps the console open so the message
            // can be read.
            if (HasIAProcesses())
            {
                System.Console.WriteLine("");
                System.Console.WriteLine("IA Desktop processes appear to be running. Please restart Windows before running UpdateFix.exe");
                System.Console.ReadLine();
                return;
            }

            // Extraction runs only after cleanup returns true, and cleanup must come first because
            // it fills versionsToInstall.
            if (CleanOldData())
            {
                ExtractUpdateFiles();
            }
        }

        public static bool HasIAProcesses()
        {
            try
            {
                // Uses case-sensitive substring matching on process names. The current process is
                // excluded by Id so this instance does not count itself, while a second UpdateFix
                // instance still blocks the run.
                var processes = Process.GetProcesses()
                    .Where(p =>
                        p.ProcessName.Contains("InspectionAssistant") ||
                        p.ProcessName.Contains("Inspection_Assistant") ||
                        (p.ProcessName.Contains("UpdateFix") && p.Id != Process.GetCurrentProcess().Id) ||
                        p.ProcessName.Contains("updater-win_x64")
                    )
                    .ToArray();

                if (processes.Length > 0)
                {
                    foreach (var p in processes)
                    {
                        Console.WriteLine($"IA process running: {p.ProcessName}, ID: {p.Id}");
                    }
                    return true;
                }

                Console.WriteLine("No active IA processes found, proceeding.");
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Encountered an error while checking for IA processes.");
                Console.WriteLine(ex.Message);
                Console.ReadLine();
                // On error this reports no processes, so after Enter is pressed Main goes on to
                // cleanup.
                return false;
            }
        }


        /// <summary>
        /// Cleans old data from broken IA Desktop updates.
        /// removes stage update folder
        /// removes the update version json file
        /// </summary>
        public static bool CleanOldData()
        {
            try
            {
                System.Console.WriteLine("Cleaning previous update data.");
                bool stagedUpdateExists = System.IO.Directory.Exists(StagingFolder);
                bool versionJsonExists = System.IO.File.Exists(UpdateVersionPath);
                if (stagedUpdateExists)
                {
                    System.Console.WriteLine("\n Removing broken Files");
                    // The recursive delete removes the whole staged-update tree, including its
                    // contents.
                    System.IO.Directory.Delete(StagingFolder, true);
                }
                else
                {
                    System.Console.WriteLine("\nStaged Update folder is not present. Update fix will now continue");
                }

                if (versionJsonExists)
                {
                    try
                    {
                        var jsonText = System.IO.File.ReadAllText(UpdateVersionPath);
                        using var doc = JsonDocument.Parse(jsonText);
                        // Each array element becomes a string through ToString, so ["2.1","2.2"]
                        // yields two strings; without the property the field keeps its previous
                        // value.
                        if (doc.RootElement.TryGetProperty("versions_to_install", out var versionsElem))
                        {
                            versionsToInstall = versionsElem.EnumerateArray().Select(v => v.ToString()).ToArray();
                        }
                        Console.WriteLine("Versions to install from update-version.json:" + (versionsToInstall != null ? string.Join(", ", versionsToInstall) : "None"));
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error reading versions_to_install from update-version.json:");
                        Console.WriteLine(ex.Message);
                    }
                    System.Console.WriteLine("\n Removing remaining broken files");
                    System.IO.File.Delete(UpdateVersionPath);
                }
                else
                {
                    System.Console.WriteLine("\nUpdate Version json file not found.");
                }
                return true;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Encountered an error while cleaning old update data.");
                System.Console.WriteLine(ex.Message);
                System.Console.ReadLine();
                return false;
            }
        }

        public static void ExtractUpdateFiles()
        {
            try
            {
                Console.WriteLine("Extracting files to fix update. Please do not close this window.");
                var updatesFolder = new DirectoryInfo(UpdatesPath);
                // Only two or more versions are installed one by one, in list order. One version
                // or none takes the else branch, which ignores the list and takes the newest
                // package.
                if (versionsToInstall != null && versionsToInstall.Length > 1)
                {
                    foreach (var version in versionsToInstall)
                    {
                        // Picks the newest file by LastWriteTime whose name starts with "delta-"
                        // plus the version. First throws when nothing matches; the catch below
                        // handles it and skips the remaining versions.
                        var updateFile = updatesFolder.GetFiles()
                            .Where(f => f.Name.StartsWith("delta-" + version, StringComparison.InvariantCultureIgnoreCase))
                            .OrderByDescending(f => f.LastWriteTime)
                            .First();
                        ExtractUpdateFile(updateFile);
                    }
                }
                else
                {
                    // Chooses the single newest "version" or "delta" package; an empty folder
                    // makes First throw, which the catch below reports.
                    var latestUpdateFile = updatesFolder.GetFiles()
                        .Where(f => f.Name.StartsWith("version", StringComparison.InvariantCultureIgnoreCase) ||
                                    f.Name.StartsWith("delta", StringComparison.InvariantCultureIgnoreCase))
                        .OrderByDescending(f => f.LastWriteTime)
                        .First();
                    ExtractUpdateFile(latestUpdateFile);
                }
                Console.WriteLine("Update completed. This window will close automatically in 5 seconds");
                Thread.Sleep(5000);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Encountered an error while extracting update files.");
                Console.WriteLine(ex.Message);
                Console.ReadLine();
            }
        }

        /// <summary>
        /// Appending a separator to the root stops a sibling such as "C:\AppOld" from matching
        /// "C:\App". Both paths are normalized first, so "..\x.txt" resolves outside the root and
        /// returns false; the comparison ignores case.
        /// </summary>
        private static bool IsUnderScriptRoot(string path)
        {
            var root = Path.GetFullPath(ScriptRoot);
            if (!Path.EndsInDirectorySeparator(root))
            {
                root += Path.DirectorySeparatorChar;
            }
            var fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        public static void ExtractUpdateFile(FileInfo updateFile)
        {
            try
            {
                Console.WriteLine("attempting to install " + updateFile.Name);
                // Update mode is needed because an entry is removed from the archive itself before
                // extraction.
                using (var zip = ZipFile.Open(updateFile.FullName, ZipArchiveMode.Update))
                {
                    // delete node modules if full update
                    if (updateFile.Name.StartsWith("version", StringComparison.InvariantCultureIgnoreCase))
                    {
                        Console.WriteLine("Full update detected. Purging old node modules");
                        try
                        {
                            Directory.Delete(NodeModulesPath, true);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("Encountered an error while trying to delete old node modules.");
                            Console.WriteLine(e.Message);
                        }
                    }

                    // Removing the UpdateFix.exe entry keeps extraction from overwriting the
                    // running executable. Disposing here writes that change to the package and
                    // releases the file so ExtractToDirectory can reopen it.
                    var updateFixEntry = zip.GetEntry(UpdateFixName);
                    updateFixEntry?.Delete();
                    zip.Dispose();

                    Console.WriteLine("Fixing IA Update");
                    // Extracts with overwrite enabled, placing entries at their archive paths
                    // relative to the install root.
                    ZipFile.ExtractToDirectory(updateFile.FullName, ScriptRoot, true);

                    // if delta update, handle deletions
                    if (updateFile.Name.StartsWith("delta", StringComparison.InvariantCultureIgnoreCase))
                    {
                        Console.WriteLine("Delta update detected. Performing deletions.");
                        try
                        {
                            var deletetxtPath = Path.Combine(ScriptRoot, "delete-list.txt");
                            foreach (var entryName in File.ReadAllLines(deletetxtPath))
                            {
                                // Path.Combine returns a rooted line unchanged, so absolute or
                                // ".." entries are checked by IsUnderScriptRoot before anything is
                                // deleted.
                                var entryPath = Path.Combine(ScriptRoot, entryName);
                                if (!IsUnderScriptRoot(entryPath))
                                {
                                    Console.WriteLine("Skipped entry outside the install folder: " + entryName);
                                    continue;
                                }
                                // Only existing files are deleted; directories and missing paths
                                // are passed over silently.
                                if (File.Exists(entryPath))
                                {
                                    File.Delete(entryPath);
                                    Console.WriteLine("Deleted: " + entryPath);
                                }
                            }
                            // The list is removed only after every line has been handled; if an
                            // exception occurs, it stays on disk.
                            File.Delete(deletetxtPath);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("Encountered an error while processing the delete list.");
                            Console.WriteLine(e.Message);
                            Console.ReadLine();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures from opening or extracting the package, so ExtractUpdateFiles
                // keeps going with the next version.
                Console.WriteLine("Encountered an error while extracting update files.");
                Console.WriteLine(ex.Message);
                Console.ReadLine();
            }
        }
    }
}
