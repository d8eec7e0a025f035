/*
 * Tests S3Uploader against the test S3 buckets: objects under <center>/current are downloaded,
 * valid local files go to <center>/<Today>, and release folders in the update bucket arrive beside
 * the exe as .new. Each test takes its own center from NewName and starts a cycle by configuring
 * it, constructing the uploader and calling initStatus; Dispose empties the update bucket after
 * each test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SharedLib;
using Xunit;
using static Backend.Tests.Standins;

namespace Backend.Tests
{
    public class S3UploaderTests : IDisposable
    {
        public void Dispose()
        {
            ClearUpdateBucket();
        }

        private static S3Uploader NewCycle(string center, out string folder)
        {
            folder = Configure(center);
            S3Uploader uploader = new S3Uploader(null);
            uploader.initStatus();
            return uploader;
        }

        [Fact]
        public void DownloadFilesFromDirectoryFetchesMissingAndOlderFiles()
        {
            string center = NewName("S3D");
            S3Uploader uploader = NewCycle(center, out string folder);
            Put(Bucket, center + "/current/a-LP.r01", "roster a");
            Put(Bucket, center + "/current/b-LP.b01", "board b");
            // Fifty more rosters, 00-LP.r02 to 49-LP.r02, make the listing hold 52 keys; a and b
            // must still be found among them.
            for (int i = 0; i < 50; i++)
            {
                Put(Bucket, center + "/current/" + i.ToString("D2") + "-LP.r02", "roster " + i);
            }
            // The local b is a day older than the stored object, so it is replaced.
            WriteFile(folder, "b-LP.b01", "old board b", ageHours: 24);

            uploader.DownloadFilesFromDirectory(null);

            Assert.Equal("roster a", File.ReadAllText(Path.Combine(folder, "a-LP.r01")));
            Assert.Equal("board b", File.ReadAllText(Path.Combine(folder, "b-LP.b01")));
        }

        [Fact]
        public void DownloadFilesFromDirectoryLeavesNewerLocalFilesAlone()
        {
            string center = NewName("S3N");
            S3Uploader uploader = NewCycle(center, out string folder);
            Put(Bucket, center + "/current/a-LP.r01", "roster a");
            // An hour in the future, the local copy is newer than the stored object and must be
            // kept.
            WriteFile(folder, "a-LP.r01", "edited here", ageHours: -1);

            uploader.DownloadFilesFromDirectory(null);

            Assert.Equal("edited here", File.ReadAllText(Path.Combine(folder, "a-LP.r01")));
        }

        [Fact]
        public void SendDirectoryFilesUploadsValidNamesToTheDateFolderThenTheStatus()
        {
            string center = NewName("S3U");
            S3Uploader uploader = NewCycle(center, out string folder);
            // Rejected names: a-LP.r1 has one digit, a-LP.t01 has the letter t, a.r01 lacks -LP
            // and notes.txt lacks the whole pattern.
            foreach (string name in new[] { "a-LP.r01", "a-LP.s01", "a-LP.b12", "a-LP.r1", "a-LP.t01", "a.r01", "notes.txt" })
            {
                WriteFile(folder, name, "content of " + name);
            }

            uploader.SendDirectoryFiles(null);

            string prefix = center + "/" + Today + "/";
            // status.xml is uploaded after the files and lists them, as the check for a-LP.b12 in
            // it shows.
            Assert.Equal(new[] { "a-LP.b12", "a-LP.r01", "a-LP.s01", "status.xml" }, new SortedSet<string>(List(Bucket, prefix).Keys));
            Assert.Equal("content of a-LP.s01", Get(Bucket, prefix + "a-LP.s01"));
            Assert.Contains("a-LP.b12", Get(Bucket, prefix + "status.xml"));
        }

        [Fact]
        public void TheNextSendDirectoryFilesUploadsOnlyTheChangedFiles()
        {
            string center = NewName("S3C");
            S3Uploader uploader = NewCycle(center, out string folder);
            WriteFile(folder, "a-LP.r01", "first a");
            WriteFile(folder, "b-LP.r01", "first b");
            uploader.SendDirectoryFiles(null);
            string prefix = center + "/" + Today + "/";
            // first keeps the time List gives each key, to compare after the second cycle.
            Dictionary<string, DateTime> first = List(Bucket, prefix);

            uploader.initStatus();
            // Only b is rewritten, 0.1 hours (six minutes) ahead, so it is newer than its first
            // upload.
            WriteFile(folder, "b-LP.r01", "second b", ageHours: -0.1);
            uploader.SendDirectoryFiles(null);

            Dictionary<string, DateTime> second = List(Bucket, prefix);
            // An unchanged time for a shows it was not uploaded again.
            Assert.Equal(first["a-LP.r01"], second["a-LP.r01"]);
            Assert.Equal("second b", Get(Bucket, prefix + "b-LP.r01"));
        }

        [Fact]
        public void UploadStatusSendsTheStatusOnlyOnEveryTwentiethTickWhenNothingMoved()
        {
            string center = NewName("S3T");
            S3Uploader uploader = NewCycle(center, out string folder);
            string key = center + "/" + Today + "/status.xml";

            // A single tick after a cycle that moved nothing leaves the status unsent.
            uploader.tickIncrement();
            uploader.uploadStatus();
            Assert.DoesNotContain("status.xml", List(Bucket, center + "/").Keys);

            // After nineteen more, twenty in all, uploadStatus must store exactly the text of
            // status.xml.
            for (int i = 0; i < 19; i++)
            {
                uploader.tickIncrement();
            }
            // Read first: after the upload returns, the uploader's progress handler may still hold the file.
            string status = File.ReadAllText(Path.Combine(ExeFolder, "status.xml"));
            uploader.uploadStatus();
            Assert.Equal(status, Get(Bucket, key));
        }

        [Fact]
        public void DownloadUpdateFetchesFilesOfANewerVersionFolderAsNew()
        {
            // LPGUI.exe beside the test exe is the stand-in at 1.2.0.0.
            string a = NewName("UpdA") + ".dll", b = NewName("UpdB") + ".exe";
            Put(UpdateBucket, "1.2.5.0/" + a, "new " + a);
            Put(UpdateBucket, "1.2.5.0/" + b, "new " + b);
            Configure(NewName("S3V"));

            new S3Uploader(null).downloadUpdate(null);

            Assert.Equal("new " + a, File.ReadAllText(Path.Combine(ExeFolder, a + ".new")));
            Assert.Equal("new " + b, File.ReadAllText(Path.Combine(ExeFolder, b + ".new")));
        }

        [Fact]
        public void DownloadUpdateSkipsVersionFoldersThatAreNotNewer()
        {
            string older = NewName("Old") + ".dll", same = NewName("Same") + ".dll", shorter = NewName("Short") + ".dll", named = NewName("Named") + ".dll";
            Put(UpdateBucket, "1.1.9.0/" + older, "older");
            Put(UpdateBucket, "1.2.0.0/" + same, "same");
            // Neither "1.2", the same version in fewer parts, nor "beta", which is no version, may
            // count as newer, and beta must not make the call throw.
            Put(UpdateBucket, "1.2/" + shorter, "same, in fewer parts");
            Put(UpdateBucket, "beta/" + named, "not a version");
            Configure(NewName("S3O"));

            new S3Uploader(null).downloadUpdate(null);

            foreach (string name in new[] { older, same, shorter, named })
            {
                Assert.False(File.Exists(Path.Combine(ExeFolder, name + ".new")));
            }
        }

        [Fact]
        public void DownloadUpdateFailsWhenAFileCanNotBeWrittenBesideTheExe()
        {
            string a = NewName("Unwritable") + ".dll";
            Put(UpdateBucket, "1.2.5.0/" + a, "new " + a);
            // A directory already at the .new path makes writing the file fail.
            Directory.CreateDirectory(Path.Combine(ExeFolder, a + ".new"));
            Configure(NewName("S3W"));

            Task update = Task.Run(() => new S3Uploader(null).downloadUpdate(null));

            // ContinueWith waits for the task to end without rethrowing its error, which Wait on
            // the faulted task itself would do; the update must fault within 30 seconds, not hang.
            Assert.True(update.ContinueWith(t => { }).Wait(30000), "downloadUpdate did not return");
            Assert.True(update.IsFaulted);
            Directory.Delete(Path.Combine(ExeFolder, a + ".new"));
        }

        [Fact]
        public void AnUploadedFileHeldOpenElsewhereIsWaitedForWithoutSpinning()
        {
            S3Uploader uploader = NewCycle(NewName("S3H"), out string folder);
            WriteFile(folder, "a-LP.r01", "roster a");
            // While this handle is open the uploader can't take the file; the test then measures
            // one second of the process's CPU time and allows under half of it, so the wait must
            // not be a busy loop.
            using (File.Open(Path.Combine(folder, "a-LP.r01"), FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                uploader.SendDirectoryFiles(null);
                // Half a second lets the upload's handler start waiting before the measurement.
                Thread.Sleep(500);
                TimeSpan before = Process.GetCurrentProcess().TotalProcessorTime;
                Thread.Sleep(1000);
                TimeSpan used = Process.GetCurrentProcess().TotalProcessorTime - before;
                Assert.True(used < TimeSpan.FromMilliseconds(500), "the upload's handler used " + used + " of CPU in a second");
            }
            // The handler now takes the file, then status.xml, which the next test writes.
            Thread.Sleep(500);
        }
    }
}
