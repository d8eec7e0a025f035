/*
 * Tests DropboxUploader against the local Dropbox store under DropboxRoot, where each center has a
 * current folder to download from and a folder for the day to upload into. Each test takes its own
 * center from NewName and starts a cycle as the service does: configure, construct, then
 * initStatus. Tests of parse messages first wait until the center has registered on the websocket,
 * since messages are only sent after that, and then read the server's log.
 */
using System;
using System.IO;
using System.Linq;
using SharedLib;
using Xunit;
using static Backend.Tests.Standins;

namespace Backend.Tests
{
    public class DropboxUploaderTests
    {
        /// <summary>
        /// Returns the uploader ready for a cycle and, through folder, the local folder that
        /// Configure set up for the center.
        /// </summary>
        private static DropboxUploader NewCycle(string center, out string folder)
        {
            folder = Configure(center);
            DropboxUploader uploader = new DropboxUploader(null);
            uploader.initStatus();
            return uploader;
        }

        private static string Stored(string center, string folder)
        {
            return Path.Combine(DropboxRoot, center, folder);
        }

        [Fact]
        public void TheConstructorAndInitStatusCreateTheCenterFolders()
        {
            string center = NewName("DBF");
            Configure(center);
            new DropboxUploader(null);
            // The constructor alone must create the center's current folder; the day folder is
            // checked only after initStatus on a second uploader.
            Assert.True(Directory.Exists(Stored(center, "current")));

            DropboxUploader again = new DropboxUploader(null);
            again.initStatus();

            Assert.True(Directory.Exists(Stored(center, Today)));
        }

        [Fact]
        public void DownloadFilesFromDirectoryFetchesMissingAndOlderRosterFiles()
        {
            string center = NewName("DBD");
            DropboxUploader uploader = NewCycle(center, out string folder);
            WriteFile(Stored(center, "current"), "a-LP.r01", "roster a");
            WriteFile(Stored(center, "current"), "b-LP.b01", "board b");
            WriteFile(Stored(center, "current"), "c-LP.s01", "match c");
            // The local b is a day older than the stored one, so it counts as out of date and is
            // replaced.
            WriteFile(folder, "b-LP.b01", "old board b", ageHours: 24);

            uploader.DownloadFilesFromDirectory(null);

            Assert.Equal("roster a", File.ReadAllText(Path.Combine(folder, "a-LP.r01")));
            Assert.Equal("board b", File.ReadAllText(Path.Combine(folder, "b-LP.b01")));
            // The match file (.s01) is not fetched: only the roster (.r) and board (.b) files are
            // expected to be downloaded.
            Assert.False(File.Exists(Path.Combine(folder, "c-LP.s01")));
        }

        [Fact]
        public void DownloadFilesFromDirectoryLeavesNewerLocalFilesAlone()
        {
            string center = NewName("DBN");
            DropboxUploader uploader = NewCycle(center, out string folder);
            WriteFile(Stored(center, "current"), "a-LP.r01", "roster a");
            // A negative age puts the local file an hour in the future, newer than the stored
            // copy, so it must be kept.
            WriteFile(folder, "a-LP.r01", "edited here", ageHours: -1);

            uploader.DownloadFilesFromDirectory(null);

            Assert.Equal("edited here", File.ReadAllText(Path.Combine(folder, "a-LP.r01")));
        }

        [Fact]
        public void SendDirectoryFilesUploadsValidNamesToTheDateFolderAndAsksToParseMatches()
        {
            string center = NewName("DBU");
            DropboxUploader uploader = NewCycle(center, out string folder);
            WaitForRegistered(center);
            // a-LP.r1 has one digit after the letter and notes.txt lacks the pattern, so neither
            // should be uploaded; two digits, as in b12, are accepted.
            foreach (string name in new[] { "a-LP.r01", "a-LP.s01", "a-LP.b12", "a-LP.r1", "notes.txt" })
            {
                WriteFile(folder, name, "content of " + name);
            }

            uploader.SendDirectoryFiles(null);

            Assert.Equal(new[] { "a-LP.b12", "a-LP.r01", "a-LP.s01", "status.xml" }, Directory.GetFiles(Stored(center, Today)).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal("content of a-LP.s01", File.ReadAllText(Path.Combine(Stored(center, Today), "a-LP.s01")));
            Assert.Contains("a-LP.b12", File.ReadAllText(Path.Combine(Stored(center, Today), "status.xml")));
            // The parse request may arrive after the call returns, so the log is polled; only the
            // match file (.s01) gets one.
            WaitFor(() => WsLog().Contains("{\"centerId\":\"" + center + "\",\"fileName\":\"a-LP.s01\",\"weekFolder\":\"" + Today + "\",\"storage\":\"dropbox\""), "the parse message");
            Assert.DoesNotContain("\"fileName\":\"a-LP.r01\",\"weekFolder\":\"" + Today + "\",\"storage\":\"dropbox\"", WsLog());
        }

        [Fact]
        public void TheNextSendDirectoryFilesUploadsOnlyTheChangedFiles()
        {
            string center = NewName("DBC");
            DropboxUploader uploader = NewCycle(center, out string folder);
            WriteFile(folder, "a-LP.r01", "first a");
            WriteFile(folder, "b-LP.r01", "first b");
            uploader.SendDirectoryFiles(null);
            string storedA = Path.Combine(Stored(center, Today), "a-LP.r01");
            DateTime firstA = File.GetLastWriteTimeUtc(storedA);

            // A second cycle: initStatus again, then only b is rewritten, with a time after the
            // first upload.
            uploader.initStatus();
            WriteFile(folder, "b-LP.r01", "second b", ageHours: -0.1);
            uploader.SendDirectoryFiles(null);

            // The stored a keeps its write time, so it was not uploaded again.
            Assert.Equal(firstA, File.GetLastWriteTimeUtc(storedA));
            Assert.Equal("second b", File.ReadAllText(Path.Combine(Stored(center, Today), "b-LP.r01")));
        }

        [Fact]
        public void UploadStatusSendsTheStatusOnlyOnEveryTwentiethTickWhenNothingMoved()
        {
            string center = NewName("DBT");
            DropboxUploader uploader = NewCycle(center, out string folder);
            string stored = Path.Combine(Stored(center, Today), "status.xml");

            // One tick after a cycle that moved no files does not upload the status.
            uploader.tickIncrement();
            uploader.uploadStatus();
            Assert.False(File.Exists(stored));

            // Nineteen more make twenty, and the status is then uploaded as an exact copy of
            // status.xml beside the exe.
            for (int i = 0; i < 19; i++)
            {
                uploader.tickIncrement();
            }
            uploader.uploadStatus();
            Assert.Equal(File.ReadAllText(Path.Combine(ExeFolder, "status.xml")), File.ReadAllText(stored));
        }

        [Fact]
        public void DownloadUpdateFetchesFilesOfANewerVersionFolderAsNew()
        {
            // LPGUI.exe beside the test exe is the stand-in at 1.2.0.0.
            string a = NewName("DbUpdA") + ".dll", b = NewName("DbUpdB") + ".cfg";
            WriteFile(Path.Combine(DropboxRoot, "dorrono-update", "1.10.0.0"), a, "new " + a);
            WriteFile(Path.Combine(DropboxRoot, "dorrono-update", "1.10.0.0"), b, "new " + b);
            Configure(NewName("DBV"));

            new DropboxUploader(null).downloadUpdate(null);

            Assert.Equal("new " + a, File.ReadAllText(Path.Combine(ExeFolder, a + ".new")));
            Assert.Equal("new " + b, File.ReadAllText(Path.Combine(ExeFolder, b + ".new")));
        }

        [Fact]
        public void DownloadUpdateSkipsVersionFoldersThatAreNotNewer()
        {
            string older = NewName("DbOld") + ".dll", same = NewName("DbSame") + ".dll";
            WriteFile(Path.Combine(DropboxRoot, "dorrono-update", "1.1.9.0"), older, "older");
            // A folder at the same version as LPGUI.exe counts as not newer, like the older one.
            WriteFile(Path.Combine(DropboxRoot, "dorrono-update", "1.2.0.0"), same, "same");
            Configure(NewName("DBO"));

            new DropboxUploader(null).downloadUpdate(null);

            Assert.False(File.Exists(Path.Combine(ExeFolder, older + ".new")));
            Assert.False(File.Exists(Path.Combine(ExeFolder, same + ".new")));
        }

        [Fact]
        public void ADownloadRequestFromTheServerFetchesTheNamedFile()
        {
            string center = NewName("DBW");
            DropboxUploader uploader = NewCycle(center, out string folder);
            WriteFile(Path.Combine(DropboxRoot, center, "2026-W50"), "m-LP.s03", "match m");
            WaitForRegistered(center);

            // This request, sent through the test server for the center, must make the uploader
            // fetch the named file from that week folder into the center's local folder; it is
            // handled after the call returns, so the test polls.
            SendToServer("{\"type\":\"download\",\"centerId\":\"" + center + "\",\"weekFolder\":\"2026-W50\",\"fileName\":\"m-LP.s03\",\"storage\":\"dropbox\"}");

            string local = Path.Combine(folder, "m-LP.s03");
            WaitFor(() => File.Exists(local) && File.ReadAllText(local) == "match m", "the requested file");
        }
    }
}
