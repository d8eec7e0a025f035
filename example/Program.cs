// Example of the library as the back end's service uses it: sync cycles of an uploader ("s3", the
// default, or "dropbox") with the settings in config.xml beside this exe, one at the start and one
// for each line read from standard input; meanwhile it answers the server's download requests.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using SharedLib;

namespace SyncExample
{
    class Program
    {
        static void Main(string[] args)
        {
            IUploader uploader = args.Length > 0 && args[0] == "dropbox" ? (IUploader)new DropboxUploader(null) : new S3Uploader(null);
            // The websocket registers in the background; parse messages are only sent once it has.
            Thread.Sleep(2000);

            do
            {
                uploader.initStatus();
                uploader.DownloadFilesFromDirectory(null);
                uploader.SendDirectoryFiles(null);
                uploader.tickIncrement();

                Console.WriteLine("Status: " + uploader.status);
                Console.WriteLine(File.ReadAllText(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\status.xml"));
                Console.WriteLine("Enter: another cycle. End of input: stop.");
            }
            while (Console.ReadLine() != null);
        }
    }
}
