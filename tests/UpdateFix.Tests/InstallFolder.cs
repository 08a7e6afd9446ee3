using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UpdateFix.Tests
{
    /// <summary>
    /// An install folder of the desktop application made under a temp folder, in which the built
    /// UpdateFix is run as a user runs it: from that folder, with standard input closed. The
    /// folder stands inside a temp folder of its own, so that "../" leads to a place the test owns.
    /// </summary>
    internal sealed class InstallFolder : IDisposable
    {
        readonly string parent = Path.Combine(Path.GetTempPath(), "UpdateFix.Tests", Guid.NewGuid().ToString("N"));

        public string Root => Path.Combine(parent, "install");

        public InstallFolder() => Directory.CreateDirectory(Path.Combine(Root, "App", "updates"));

        public string PathOf(string relativePath) => Path.Combine(Root, relativePath);

        public void WriteFile(string relativePath, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf(relativePath))!);
            File.WriteAllText(PathOf(relativePath), content);
        }

        /// <summary>Writes a package into App/updates, one entry a (name, content) pair.</summary>
        public string AddPackage(string name, params (string Entry, string Content)[] entries)
        {
            var path = PathOf(Path.Combine("App", "updates", name));
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            foreach (var (entry, content) in entries)
            {
                using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
                writer.Write(content);
            }
            return path;
        }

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

        public void Dispose() => Directory.Delete(parent, true);
    }
}
