// Example of the library as the back end's service uses it, with the settings in config.xml beside
// this exe. "s3" or "dropbox": one sync cycle of that uploader, then a few seconds in which the
// server's download requests are answered. "s3 update" or "dropbox update": a release newer than
// LPGUI.exe beside this exe is downloaded there as <name>.new.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using SharedLib;

namespace SyncExample
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0 || (args[0] != "s3" && args[0] != "dropbox"))
            {
                Console.WriteLine("Usage: SyncExample.exe s3|dropbox [update]");
                return 1;
            }
            string folder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            if (!Config.checkValidity(Config.getConfig()))
            {
                Console.WriteLine("The center is missing in " + Path.Combine(folder, "config.xml"));
                return 1;
            }

            IUploader uploader = args[0] == "dropbox" ? (IUploader)new DropboxUploader(null) : new S3Uploader(null);
            if (args.Length > 1 && args[1] == "update")
            {
                uploader.downloadUpdate(null);
                Console.WriteLine("Update files: " + string.Join(", ", Directory.GetFiles(folder, "*.new").Select(Path.GetFileName)));
                return 0;
            }

            // The websocket registers in the background; parse messages are only sent once it has.
            Thread.Sleep(2000);
            uploader.initStatus();
            uploader.DownloadFilesFromDirectory(null);
            uploader.SendDirectoryFiles(null);
            uploader.tickIncrement();
            Console.WriteLine("Status: " + uploader.status);
            Console.WriteLine(File.ReadAllText(folder + @"\status.xml"));

            Console.WriteLine("Waiting 10 seconds for download requests.");
            Thread.Sleep(10000);
            return 0;
        }
    }
}
