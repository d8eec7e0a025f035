/*
 * Tests StatusWriter, which keeps its last run time, uploaded files and errors in status.xml
 * beside the test exe. One test shows how a new instance takes over from the previous one, and the
 * other shows how errors are worded in the return value and in the file.
 */
using System;
using System.IO;
using SharedLib;
using Xunit;

namespace Backend.Tests
{
    public class StatusWriterTests
    {
        /// <summary>
        /// Every test here uses this same file, which is why the assembly runs its tests one at a
        /// time.
        /// </summary>
        private static readonly string statusFile = Path.Combine(Standins.ExeFolder, "status.xml");

        [Fact]
        public void TheNextInstanceReadsThePreviousRunTimeAndStartsTheFileAnew()
        {
            File.Delete(statusFile);
            DateTime before = DateTime.UtcNow;
            StatusWriter first = new StatusWriter();
            DateTime after = DateTime.UtcNow;
            first.addUploadedFile("a-LP.r01");
            Assert.Equal(DateTime.MinValue, first.getLastRunTime());

            StatusWriter second = new StatusWriter();

            // The second instance reports when the first one was made, which falls between before
            // and after, and it rewrites the file, so the first instance's upload entry is gone.
            Assert.InRange(second.getLastRunTime(), before, after);
            Assert.DoesNotContain("a-LP.r01", File.ReadAllText(statusFile));
        }

        [Fact]
        public void ErrorsAreRecordedWithContextMessageAndStackTrace()
        {
            StatusWriter writer = new StatusWriter();
            Exception thrown;
            try
            {
                throw new IOException("disk gone");
            }
            catch (IOException e)
            {
                thrown = e;
            }

            string text = writer.addError(thrown, "Retrying upload");
            writer.addError("Unable to find directory");

            Assert.StartsWith("Retrying upload: disk gone", text);
            Assert.Contains(nameof(ErrorsAreRecordedWithContextMessageAndStackTrace), text);
            Assert.StartsWith("disk gone", writer.addError(thrown));
            string status = File.ReadAllText(statusFile);
            Assert.Contains("Retrying upload: disk gone", status);
            Assert.Contains("Unable to find directory", status);
        }
    }
}
