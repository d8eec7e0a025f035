using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;
using SharedLib;
using SharedLib.models;
using Xunit;
using static Backend.Tests.Standins;

namespace Backend.Tests
{
    public class WSClientTests
    {
        [Fact]
        public void TheUploaderRegistersThenAsksToParseAnUploadedMatchFile()
        {
            string center = NewName("WSP");
            string folder = Configure(center);
            // Making the uploader is enough to start registration, which the next line waits for.
            S3Uploader uploader = new S3Uploader(null);
            WaitForRegistered(center);
            WriteFile(folder, "p-LP.s02", "match p");
            WriteFile(folder, "p-LP.r02", "roster p");
            uploader.initStatus();

            uploader.SendDirectoryFiles(null);

            // Only the .s02 file leads to a parse message, carrying the center, today's date as
            // weekFolder and s3 storage.
            WaitFor(() => WsLog().Contains("{\"centerId\":\"" + center + "\",\"fileName\":\"p-LP.s02\",\"weekFolder\":\"" + Today + "\",\"storage\":\"s3\""), "the parse message");
            Assert.DoesNotContain("\"fileName\":\"p-LP.r02\"", WsLog());
        }

        [Fact]
        public void NothingIsSentBeforeTheServerAnswersRegistered()
        {
            // The stand-in answers no register_service whose centerId is blank.
            int start = WsLog().Length;
            WSClient client = new WSClient("", null, null);
            // The log length taken above lets this wait look only at lines written after this
            // client starts.
            WaitFor(() => WsLog().Substring(start).Contains("\"centerId\":\"\",\"date\""), "the register message");
            string fileName = NewName("unregistered") + "-LP.s01";

            client.SendParse("", fileName, Today, "s3");

            // Gives the client a second in which it could send; the file name still missing from
            // the log afterwards shows that the parse was held back.
            Thread.Sleep(1000);
            Assert.DoesNotContain(fileName, WsLog());
        }

        [Fact]
        public void ADownloadRequestFromTheServerFetchesTheNamedFileFromTheBucket()
        {
            string center = NewName("WSD");
            string folder = Configure(center);
            S3Uploader uploader = new S3Uploader(null);
            uploader.initStatus();
            uploader.DownloadFilesFromDirectory(null);
            Put(Bucket, center + "/2026-W50/m-LP.s03", "match m");
            WaitForRegistered(center);

            // The uploader registered for center must fetch center/2026-W50/m-LP.s03 from Bucket
            // into its folder; the wait below checks both the file and its content.
            SendToServer("{\"type\":\"download\",\"centerId\":\"" + center + "\",\"weekFolder\":\"2026-W50\",\"fileName\":\"m-LP.s03\",\"storage\":\"s3\"}");

            string local = Path.Combine(folder, "m-LP.s03");
            WaitFor(() => File.Exists(local) && File.ReadAllText(local) == "match m", "the requested file");
        }

        [Fact]
        public void MessagesCarryTheirTypeAndTheDateAsUnixSecondsText()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            JObject register = JObject.Parse(new RegisterMessage("C1").ToString());
            JObject parse = JObject.Parse(new ParseMessage("C1", "a-LP.s01", Today, "s3").ToString());
            string download = "{\"type\":\"download\",\"date\":\"100\",\"centerId\":\"C1\",\"weekFolder\":\"w\",\"fileName\":\"f\",\"storage\":\"s3\"}";

            Assert.Equal("register_service", (string)register["type"]);
            Assert.InRange(long.Parse((string)register["date"]), now - 5, now + 5);
            // The token is the SimpleAES encryption of the center id followed by the date text;
            // for example, "C1" + "1700000000".
            Assert.Equal(new SimpleAES().EncryptToString("C1" + (string)register["date"]), (string)register["token"]);
            Assert.Equal("parse", (string)parse["type"]);
            Assert.Equal("a-LP.s01", (string)parse["fileName"]);
            Assert.Equal("download", Message.GetType(download));
            DownloadMessage message = DownloadMessage.FromString(download);
            // The date stays as the text that was sent, "100", rather than a parsed number.
            Assert.Equal("100", message.date);
            Assert.Equal("w", message.weekFolder);
        }
    }
}
