using System;
using System.Diagnostics;
using System.IO;
using Xunit;
using static Backend.Tests.Standins;

namespace Backend.Tests
{
    public class EvbeRexTests : IDisposable
    {
        public void Dispose()
        {
            ClearUpdateBucket();
        }

        private static string Run(string folder)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "EvbeRex.exe") { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void EvbeRexSwapsInANewerReleaseThenFindsNothingNewer()
        {
            // An installed copy: EvbeRex, its libraries, config.xml and the stand-in LPGUI at 1.2.0.0.
            string folder = Path.Combine(Path.GetTempPath(), NewName("installed"));
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(ExeFolder, "*.dll"))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            foreach (string name in new[] { "EvbeRex.exe", "LPGUI.exe", "config.xml" })
            {
                File.Copy(Path.Combine(ExeFolder, name), Path.Combine(folder, name));
            }
            byte[] oldGui = File.ReadAllBytes(Path.Combine(folder, "LPGUI.exe"));
            byte[] newGui = File.ReadAllBytes(Path.Combine(ExeFolder, "update", "LPGUI.exe"));
            S3.PutObject(new Amazon.S3.Model.PutObjectRequest { BucketName = UpdateBucket, Key = "1.3.0.0/LPGUI.exe", InputStream = new MemoryStream(newGui) });

            string first = Run(folder);

            Assert.Contains("Files updated", first);
            Assert.Equal(newGui, File.ReadAllBytes(Path.Combine(folder, "LPGUI.exe")));
            Assert.Equal(oldGui, File.ReadAllBytes(Path.Combine(folder, "LPGUI.exe.bak")));
            Assert.Equal("1.3.0.0", FileVersionInfo.GetVersionInfo(Path.Combine(folder, "LPGUI.exe")).FileVersion);
            Assert.Contains("Already up to date", Run(folder));
        }
    }
}
