/*
 * Updates the program folder in place, then restarts the service and its GUI. It first asks
 * S3Uploader for an update, and if that throws, it downloads a zip from a host chosen by test mode
 * and extracts it into the executable's folder. If any file there ends in .new, it stops the
 * service and kills the GUI, puts each .new file in place of its namesake, and keeps the old copy
 * as .bak. Each stage writes its errors to the console instead of ending the run, and the finally
 * block restarts the service and GUI whatever happened.
 */
using System;
using System.IO;
using System.Linq;
using SharedLib;
using System.Net;
using System.IO.Compression;
using System.Reflection;

namespace EvbeRex
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                string exeFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                // Set only when the first download throws, and the fallback download runs only
                // then.
                bool downloadFailed = false;
                try
                {
                    S3Uploader s3 = new S3Uploader(null);
                    s3.downloadUpdate(null);
                    Console.WriteLine("download check Done");
                }
                catch (Exception ex)
                {
                    downloadFailed = true;
                    Console.WriteLine(ex.Message);
                    Console.WriteLine(ex.StackTrace);
                }
                if (downloadFailed)
                {
                    try
                    {
                        S3Uploader s3 = new S3Uploader(null);
                        // isTestMode picks the host prefix, so test installs fetch the zip from
                        // the test host.
                        string environment = s3.isTestMode() ? "test." : "www.";
                        using (var client = new WebClient())
                        {
                            client.DownloadFile("https://" + environment + "clubportal.example/public/updates/update.zip", exeFolder + "\\update.zip");
                        }
                        // The zip is extracted straight into the executable's folder, so the .new
                        // check below sees whatever it placed there.
                        ZipFile.ExtractToDirectory(exeFolder + "\\update.zip", exeFolder);
                    }
                    catch(Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        Console.WriteLine(ex.StackTrace);
                        Console.WriteLine("Alternate File Download Failed");
                    }
                }

                // The service is stopped only when there is something to swap, but the finally
                // block still calls startService either way.
                if (checkFiles(exeFolder))
                {
                    stopService();
                    Console.WriteLine("Service Stoped");
                    moveFiles(exeFolder);
                    Console.WriteLine("Files updated");
                }
                else
                {
                    Console.WriteLine("Already up to date");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
            finally
            {
                // The try block's exeFolder is out of scope here, so the path is worked out again.
                // This block runs on success, after caught errors and when already up to date.
                string exeFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                startService(exeFolder);
                Console.WriteLine("Service started");
            }
        }

        static private void startService(string exeFolder)
        {
            try
            {
                ServiceControl.startService();
                System.Diagnostics.Process.Start(exeFolder + "\\LPGUI.exe");

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
        }

        static private void stopService()
        {
            try
            {
                ServiceControl.stopService();
                Utils.KillGui();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
        }

        /// <summary>
        /// Only files directly in the folder are listed, not subfolders, and the extension match is
        /// case-sensitive, so .NEW is not counted.
        /// </summary>
        static private bool checkFiles(string exeFolder)
        {
            bool hasNewFiles = false;
            DirectoryInfo d = new DirectoryInfo(exeFolder);
            FileInfo[] Files = d.GetFiles();
            foreach (FileInfo file in Files)
            {
                if (file.Extension == ".new")
                {
                    hasNewFiles = true;
                    break;
                }
            }

            return hasNewFiles;
        }

        static private void moveFiles(string exeFolder)
        {
            // Only the most recent failure is kept, so the loop still handles the remaining files
            // before reporting it.
            Exception failed = null;
            DirectoryInfo d = new DirectoryInfo(exeFolder);
            FileInfo[] Files = d.GetFiles();
            foreach (FileInfo file in Files)
            {
                if (file.Extension == ".new")
                {
                    try
                    {
                        // The target is looked up in the listing taken before any moves. For
                        // example, LPGUI.exe.new maps to LPGUI.exe.
                        FileInfo target = Files.Where(f => f.FullName == file.FullName.Replace(".new", "")).First();
                        FileInfo backup = new FileInfo(target.FullName + ".bak");
                        if (backup.Exists)
                        {
                            backup.Delete();
                        }
                        // Any earlier .bak is deleted first because MoveTo throws if the
                        // destination exists, so only one backup is kept.
                        target.MoveTo(target.FullName + ".bak");
                    }
                    catch (InvalidOperationException)
                    {
                        // No file of that name yet: the new one is only put in place.
                    }
                    catch (Exception ex)
                    {
                        // The file in place can't be kept as .bak: its .new stays for the next run.
                        failed = ex;
                        continue;
                    }
                    // Reached after the backup, or when no target existed. For example,
                    // LPGUI.exe.new becomes LPGUI.exe.
                    file.MoveTo(file.FullName.Replace(".new", ""));
                }
            }
            if (failed != null)
            {
                // Rethrown to Main's outer catch, which logs it before the finally block restarts
                // the service.
                throw failed;
            }
        }
    }
}
