/*
 * Exercises UpdateFix's repair on throwaway install folders. Each test lays out staged files,
 * update-version.json and zip packages in App/updates, runs the tool, and checks the files left
 * behind and the text it printed. The cases cover a full version package after cleanup, a delta
 * package's delete list, the order of pending versions, the fallback when the version file cannot
 * be read, and missing packages.
 */
using System;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace UpdateFix.Tests
{
    public class RepairTests
    {
        /// <summary>
        /// Printed text expected whenever a needed package is absent, shared by both cases of the
        /// missing-package test.
        /// </summary>
        const string ExtractError = "Encountered an error while extracting update files.";

        [Fact]
        public void CleanThenFullPackageReplacesNodeModulesAndKeepsRunningCopy()
        {
            using var folder = new InstallFolder();
            folder.WriteFile("staged-update/partial.js", "partial");
            folder.WriteFile("update-version.json", "{\"versions_to_install\": [\"1.2.0\"]}");
            folder.WriteFile("node_modules/old/index.js", "old");
            // An UpdateFix.exe both on disk and in the package checks two things: extraction keeps
            // the copy on disk, and the entry is removed from the zip.
            folder.WriteFile("UpdateFix.exe", "running copy");
            var package = folder.AddPackage("version-1.2.0.zip",
                ("app.js", "new app"), ("node_modules/new/index.js", "new"), ("UpdateFix.exe", "packaged copy"));

            folder.RunUpdateFix();

            Assert.False(Directory.Exists(folder.PathOf("staged-update")));
            Assert.False(File.Exists(folder.PathOf("update-version.json")));
            Assert.False(Directory.Exists(folder.PathOf("node_modules/old")));
            Assert.True(File.Exists(folder.PathOf("node_modules/new/index.js")));
            Assert.Equal("new app", File.ReadAllText(folder.PathOf("app.js")));
            Assert.Equal("running copy", File.ReadAllText(folder.PathOf("UpdateFix.exe")));
            using var zip = ZipFile.OpenRead(package);
            Assert.Null(zip.GetEntry("UpdateFix.exe"));
        }

        [Fact]
        public void DeltaPackageDeletesListedFilesInsideInstallFolderOnly()
        {
            using var folder = new InstallFolder();
            folder.WriteFile("obsolete.js", "obsolete");
            // ../outside.txt lands in the test's own parent temp folder, so a delete that escaped
            // the install folder would remove it.
            folder.WriteFile("../outside.txt", "outside");
            folder.AddPackage("delta-1.3.0.zip", ("delete-list.txt", "obsolete.js\n../outside.txt\n"));

            var output = folder.RunUpdateFix();

            Assert.False(File.Exists(folder.PathOf("obsolete.js")));
            Assert.True(File.Exists(folder.PathOf("../outside.txt")));
            Assert.Contains("Skipped entry outside the install folder: ../outside.txt", output);
            // The delete list itself must not be extracted into the install folder.
            Assert.False(File.Exists(folder.PathOf("delete-list.txt")));
        }

        [Fact]
        public void PendingVersionsAreAppliedInListedOrder()
        {
            using var folder = new InstallFolder();
            folder.WriteFile("update-version.json", "{\"versions_to_install\": [\"1.3.0\", \"1.4.0\"]}");
            var first = folder.AddPackage("delta-1.3.0.zip", ("feature.js", "added by 1.3.0"), ("delete-list.txt", ""));
            var second = folder.AddPackage("delta-1.4.0.zip", ("delete-list.txt", "feature.js\n"));
            // Write times run opposite to the listed order, so only update-version.json can decide
            // the order: 1.3.0 adds feature.js, then 1.4.0 deletes it.
            File.SetLastWriteTime(second, DateTime.Now.AddHours(-1));
            File.SetLastWriteTime(first, DateTime.Now);

            var output = folder.RunUpdateFix();

            Assert.Contains("Deleted: " + folder.PathOf("feature.js"), output);
            Assert.False(File.Exists(folder.PathOf("feature.js")));
        }

        [Fact]
        public void UnreadableVersionFileFallsBackToNewestPackageByWriteTime()
        {
            using var folder = new InstallFolder();
            folder.WriteFile("update-version.json", "not json");
            // Version numbers and write times disagree here: 2.0.0 is older on disk, so which.txt
            // reading 1.0.0 shows the pick is by write time, not by name.
            var older = folder.AddPackage("version-2.0.0.zip", ("which.txt", "2.0.0"));
            var newer = folder.AddPackage("version-1.0.0.zip", ("which.txt", "1.0.0"));
            File.SetLastWriteTime(older, DateTime.Now.AddHours(-1));
            File.SetLastWriteTime(newer, DateTime.Now);

            var output = folder.RunUpdateFix();

            Assert.Contains("Error reading versions_to_install from update-version.json:", output);
            Assert.False(File.Exists(folder.PathOf("update-version.json")));
            Assert.Equal("1.0.0", File.ReadAllText(folder.PathOf("which.txt")));
        }

        [Fact]
        public void MissingPackageIsReported()
        {
            // First case: App/updates holds no packages at all.
            using (var emptyUpdates = new InstallFolder())
            {
                Assert.Contains(ExtractError, emptyUpdates.RunUpdateFix());
            }

            using var missingVersion = new InstallFolder();
            // Second case: 9.9.9 has no package, and feature.js still existing shows that the
            // 1.3.0 changes stay applied when the missing one is reported.
            missingVersion.WriteFile("update-version.json", "{\"versions_to_install\": [\"1.3.0\", \"9.9.9\"]}");
            missingVersion.AddPackage("delta-1.3.0.zip", ("feature.js", "added by 1.3.0"), ("delete-list.txt", ""));
            Assert.Contains(ExtractError, missingVersion.RunUpdateFix());
            Assert.True(File.Exists(missingVersion.PathOf("feature.js")));
        }
    }
}
