/*
 * Checks that when a process with the updater's name is running, UpdateFix prints that process and
 * a restart request and leaves staged-update untouched.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace UpdateFix.Tests
{
    public class GuardTests
    {
        [Fact]
        public void RunningUpdaterIsListedAndNothingIsTouched()
        {
            using var folder = new InstallFolder();
            Directory.CreateDirectory(folder.PathOf("staged-update"));
            var updater = folder.PathOf("updater-win_x64");
            // Copying sleep under the updater's file name and starting it for 60 seconds keeps a
            // process of that name alive while UpdateFix runs.
            File.Copy("/bin/sleep", updater);
            using var standIn = Process.Start(updater, "60");
            try
            {
                var output = folder.RunUpdateFix();

                Assert.Contains("IA process running: updater-win_x64", output);
                Assert.Contains("Please restart Windows before running UpdateFix.exe", output);
                Assert.True(Directory.Exists(folder.PathOf("staged-update")));
            }
            finally
            {
                // Killing in finally ends the process even when an assertion fails.
                standIn.Kill();
            }
        }
    }
}
