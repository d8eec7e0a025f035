using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using SharedLib;
using WebSocket4Net;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    /// <summary>
    /// What the tests share: the config.xml beside the test exe, the stand-ins that stubs/start.sh
    /// runs (S3 on AWS_ENDPOINT_URL_S3, the websocket server logging to ws-standin.log in the temp folder) and the
    /// Dropbox stand-in's folder.
    /// </summary>
    static class Standins
    {
        public const string Bucket = "club-files";
        public const string UpdateBucket = "dorrono-update-new";
        public static readonly string ExeFolder = Path.GetDirectoryName(typeof(Standins).Assembly.Location);
        /// <summary>
        /// Fixed once, in local time, when the class is first used; tests compare it with the
        /// weekFolder that the uploader sends.
        /// </summary>
        public static readonly string Today = DateTime.Now.ToString("yyyy-MM-dd");
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each run gets its own Dropbox
        /// folder.
        /// </summary>
        public static readonly string DropboxRoot = Path.Combine(Path.GetTempPath(), "dropbox-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly IAmazonS3 S3 = new AmazonS3Client("YOUR_AWS_ACCESS_KEY_ID", "YOUR_AWS_SECRET_ACCESS_KEY", new AmazonS3Config { RegionEndpoint = RegionEndpoint.USEast1 });

        static Standins()
        {
            // A static constructor runs before any member of Standins is first used, so the
            // variable is already set in this process when any helper here is called.
            Environment.SetEnvironmentVariable("DROPBOX_STANDIN_ROOT", DropboxRoot);
        }

        public static string NewName(string prefix)
        {
            // Eight hex digits keep names short yet distinct between tests; for example,
            // NewName("WSP") gives something like "WSP-3f9a0c12".
            return prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// Points config.xml at a new center and a new empty local folder, which it returns.
        /// </summary>
        public static string Configure(string center)
        {
            string folder = Path.Combine(Path.GetTempPath(), NewName("lp"));
            Directory.CreateDirectory(folder);
            // Each call writes a new center and folder, so tests do not see each other's files or
            // registration.
            Config.saveConfig(new Dictionary<string, string> { { "center", center }, { "path", folder }, { "test-mode", "false" } });
            return folder;
        }

        public static void WriteFile(string folder, string name, string content, double ageHours = 0)
        {
            string file = Path.Combine(folder, name);
            Directory.CreateDirectory(folder);
            File.WriteAllText(file, content);
            // This is set after writing because writing resets the time to now; ageHours 2 dates
            // the file two hours back, and the default 0 leaves it at about now.
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddHours(-ageHours));
        }

        public static void Put(string bucket, string key, string content)
        {
            S3.PutObject(new PutObjectRequest { BucketName = bucket, Key = key, ContentBody = content });
        }

        /// <summary>
        /// Empties the update bucket, so that each updater test finds only the releases it puts there.
        /// </summary>
        public static void ClearUpdateBucket()
        {
            foreach (S3Object release in S3.ListObjects(UpdateBucket).S3Objects)
            {
                S3.DeleteObject(UpdateBucket, release.Key);
            }
        }

        public static string Get(string bucket, string key)
        {
            using (GetObjectResponse response = S3.GetObject(bucket, key))
            using (StreamReader reader = new StreamReader(response.ResponseStream))
            {
                return reader.ReadToEnd();
            }
        }

        public static Dictionary<string, DateTime> List(string bucket, string prefix)
        {
            // Keys come back with the prefix cut off and map to their last-modified time; for
            // example, prefix "C1/" and key "C1/2026-W50/a" give "2026-W50/a".
            return S3.ListObjects(new ListObjectsRequest { BucketName = bucket, Prefix = prefix }).S3Objects.ToDictionary(o => o.Key.Substring(prefix.Length), o => o.LastModified);
        }

        public static string WsLog()
        {
            return File.ReadAllText(Path.Combine(Path.GetTempPath(), "ws-standin.log"));
        }

        public static void WaitFor(Func<bool> condition, string what)
        {
            // Checks at most 100 times, 200 ms apart, so a wait lasts about 20 seconds before
            // failing.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(200);
            }
            // One more check after the loop, so a condition that turns true during the final sleep
            // still passes.
            Assert.True(condition(), "timed out waiting for " + what);
        }

        public static void WaitForRegistered(string center)
        {
            // The trailing newline keeps center "C1" from matching a log line for "C12".
            WaitFor(() => WsLog().Contains("registered center " + center + "\n"), "registration of " + center);
        }

        /// <summary>
        /// Sends one message to the websocket stand-in from a client of the test's own.
        /// </summary>
        public static void SendToServer(string message)
        {
            string endpoint = Config.getConfig()["ws"];
            WebSocket socket = new WebSocket(endpoint);
            ManualResetEvent opened = new ManualResetEvent(false);
            socket.Opened += (sender, e) => opened.Set();
            socket.Open();
            Assert.True(opened.WaitOne(10000), "could not open " + endpoint);
            socket.Send(message);
            // Gives the message half a second to go out before the socket is closed.
            Thread.Sleep(500);
            socket.Close();
        }
    }
}
