using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UpdateFix.Tests
{
    /// <summary>
    /// An install folder of the desktop application made under a temp folder, in which the built
    /// UpdateFix is run as a user runs it: from that folder, with standard input closed.
    /// </summary>
    internal sealed class InstallFolder : IDisposable
    {
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "UpdateFix.Tests", Guid.NewGuid().ToString("N"));

        public InstallFolder() => Directory.CreateDirectory(Root);

        public string PathOf(string relativePath) => Path.Combine(Root, relativePath);

        /// <summary>Runs UpdateFix.dll from beside the test assembly and hands back what it printed.</summary>
        public string RunUpdateFix()
        {
            var startInfo = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = Root,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "UpdateFix.dll"));
            using var process = Process.Start(startInfo)!;
            process.StandardInput.Close();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        public void Dispose() => Directory.Delete(Root, true);
    }
}
