/*
 * Runs EvbeRex.exe under mono in a fresh copy of the install folder, after putting release files
 * under a version prefix in the S3 update bucket, and checks from its output and the files which
 * of them were swapped in. xUnit creates a new instance for each test and calls Dispose after it,
 * so the update bucket is emptied between tests.
 */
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
            // Standard output is read to the end before WaitForExit; waiting first could block
            // forever once the pipe's buffer fills.
            ProcessStartInfo start = new ProcessStartInfo("mono", "EvbeRex.exe") { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// An installed copy: EvbeRex, its libraries, config.xml and the stand-in LPGUI at 1.2.0.0.
        /// </summary>
        private static string Install()
        {
            // The install goes under the temp path, in a folder named by NewName, away from the
            // test exe's own files.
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
            return folder;
        }

        [Fact]
        public void EvbeRexSwapsInANewerReleaseThenFindsNothingNewer()
        {
            string folder = Install();
            byte[] oldGui = File.ReadAllBytes(Path.Combine(folder, "LPGUI.exe"));
            byte[] newGui = File.ReadAllBytes(Path.Combine(ExeFolder, "update", "LPGUI.exe"));
            S3.PutObject(new Amazon.S3.Model.PutObjectRequest { BucketName = UpdateBucket, Key = "1.3.0.0/LPGUI.exe", InputStream = new MemoryStream(newGui) });

            string first = Run(folder);

            Assert.Contains("Files updated", first);
            Assert.Equal(newGui, File.ReadAllBytes(Path.Combine(folder, "LPGUI.exe")));
            // The replaced file is kept beside it as LPGUI.exe.bak.
            Assert.Equal(oldGui, File.ReadAllBytes(Path.Combine(folder, "LPGUI.exe.bak")));
            Assert.Equal("1.3.0.0", FileVersionInfo.GetVersionInfo(Path.Combine(folder, "LPGUI.exe")).FileVersion);
            Assert.Contains("Already up to date", Run(folder));
        }

        [Fact]
        public void AFileThatCanNotBeKeptAsBakKeepsItsNewFileAndTheOthersAreStillSwapped()
        {
            string folder = Install();
            for (int i = 0; i < 5; i++)
            {
                foreach (string name in new[] { "Free" + i + ".dll", "Held" + i + ".dll" })
                {
                    File.WriteAllText(Path.Combine(folder, name), "old " + name);
                    Put(UpdateBucket, "1.3.0.0/" + name, "new " + name);
                }
                // Its backup can't be removed, so the file in place can't be kept as .bak.
                Directory.CreateDirectory(Path.Combine(folder, "Held" + i + ".dll.bak"));
            }
            Put(UpdateBucket, "1.3.0.0/Added.dll", "new Added.dll");

            string output = Run(folder);

            // One file that could not be swapped is enough for the run not to report success.
            Assert.DoesNotContain("Files updated", output);
            // Added.dll has no earlier copy, so it is placed without needing a .bak.
            Assert.Equal("new Added.dll", File.ReadAllText(Path.Combine(folder, "Added.dll")));
            for (int i = 0; i < 5; i++)
            {
                Assert.Equal("new Free" + i + ".dll", File.ReadAllText(Path.Combine(folder, "Free" + i + ".dll")));
                Assert.Equal("old Held" + i + ".dll", File.ReadAllText(Path.Combine(folder, "Held" + i + ".dll")));
                // Each Held file stays at its old content, and its download is left beside it as
                // .new.
                Assert.Equal("new Held" + i + ".dll", File.ReadAllText(Path.Combine(folder, "Held" + i + ".dll.new")));
            }
        }
    }
}
