/*
 * Syncs a local folder of files named like "x-LP.s01" with an S3 bucket, and fetches program
 * updates from a second bucket. initStatus must run before each pass, because the passes write to
 * the StatusWriter it creates. SendDirectoryFiles uploads local files that are missing from, or
 * newer than, today's bucket folder. DownloadFilesFromDirectory pulls newer objects from the
 * center's "current" folder. The in-memory upTime and downTime maps record when each file name was
 * last sent or fetched, so a file does not bounce back the other way. Progress callbacks count
 * finished files in processedFiles and move status to Idle or UploadEnabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.ServiceProcess;
using System.Timers;
using System.Net;
using System.Reflection;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon;
using Amazon.S3.Transfer;
using Microsoft.Win32;
using System.Diagnostics;
using Dropbox.Api;
using Dropbox.Api.Files;
using CredentialManagement;
using System.Linq;
using SharedLib.models;

namespace SharedLib
{
    public class S3Uploader : IUploader
    {
        /// <summary>
        /// Set to Busy at the start of each pass. It becomes Idle after uploads or errors, and
        /// UploadEnabled once a download pass or an update download has written every file.
        /// downloadUpdate keeps looping until it sees UploadEnabled.
        /// </summary>
        public Enums.UploaderStatuses status { get; set; }
        /// <summary>
        /// Read once in the constructor. The keys used are "center", "path", "test-mode", "bucket"
        /// and "bucket-test", and each is read by indexer, so a missing key throws
        /// KeyNotFoundException where it is used.
        /// </summary>
        Dictionary<string, string> config;
        StatusWriter statusWriter;
        /// <summary>
        /// Maps a file name (no folder) to the UTC time its upload finished. It is compared with S3
        /// LastModified so a file just uploaded is not downloaded back. It lives only in memory, so
        /// it starts empty after every restart.
        /// </summary>
        Dictionary<string, DateTime> upTime;
        /// <summary>
        /// Maps a file name to the UTC time its download finished. It is compared with the local
        /// write time so a file just downloaded is not uploaded again.
        /// </summary>
        Dictionary<string, DateTime> downTime;
        private System.Diagnostics.EventLog _log = null;
        /// <summary>
        /// Bound to the configured center. Its download messages arrive in OnDownloadMessage, and
        /// finished uploads of ".s" files are announced through its SendParse.
        /// </summary>
        private WSClient wsClient;

        /// <summary>
        ///  Object used to store the list of processed files
        /// </summary>
        private List<string> processedFiles { get; set; }
        /// <summary>
        /// Object used to store the local files that need to be uploaded
        /// </summary>
		private List<FileInfo> filteredFiles { get; set; }

        /// <summary>
        /// Object used to store the S3 files that aren't in local repo
        /// </summary>
		private List<S3Object> filteredS3Files { get; set; }

        /// <summary>
        /// Matches paths ending in "-LP." followed by r, s or b and two digits, such as
        /// "game-LP.r01" or "game-LP.s12". It picks the local files that take part in sync, and
        /// IgnoreCase makes letter case irrelevant.
        /// </summary>
        private string validExt = @".+-LP\.(r|s|b)[0-9][0-9]$";
        /// <summary>
        /// The same ending limited to r and b. It is used only when listing the bucket root, where
        /// such files are kept alongside .exe and .dll files.
        /// </summary>
        private string validRosterEnd = @".+-LP\.(r|b)[0-9][0-9]$";
        /// <summary>
        /// Any key ending in ".s" plus two digits. A finished upload whose key matches triggers a
        /// SendParse message.
        /// </summary>
        private string validMatchEnd = @".+\.s[0-9][0-9]$";

        // Amazon client variables
        private string key { get; set; }
        private string secret { get; set; }

        /// <summary>
        /// used to store the client to connect to S3 buckets
        /// </summary>
        private IAmazonS3 client { get; set; }
        /// <summary>
        /// Boolean values to check if we download or upload something
        /// </summary>
        private bool didDownload = false;
        /// <summary>
        /// If either flag is set, uploadStatus sends status.xml on this pass. initStatus clears
        /// both, and each pass clears its own flag at its start.
        /// </summary>
        private bool didUpload = false;

        /// <summary>
        /// Counts calls to tickIncrement. status.xml is sent whenever the count is a multiple of
        /// 20, and a pass that transfers files resets it to 0, so the next periodic send is 20
        /// ticks away.
        /// </summary>
        private int tickCount = 0;

        /// <summary>
        /// Reads the config once and builds the S3 client for the US East 1 region. It also creates
        /// a WSClient for the configured center, whose download messages go to OnDownloadMessage.
        /// The EventLog may be null, and every write checks for that.
        /// </summary>
        public S3Uploader(EventLog log)
        {
            status = Enums.UploaderStatuses.Idle;
            key = "YOUR_AWS_ACCESS_KEY_ID";
            secret = "YOUR_AWS_SECRET_ACCESS_KEY";
            config = Config.getConfig();
            upTime = new Dictionary<string, DateTime>();
            downTime = new Dictionary<string, DateTime>();
            AmazonS3Config s3Config = new AmazonS3Config { RegionEndpoint = RegionEndpoint.USEast1 };
            client = new AmazonS3Client(key, secret, s3Config);
            _log = log;
            wsClient = new WSClient(config["center"], log, OnDownloadMessage);
        }

        /// <summary>
        /// True only for the exact string "true", so "True" or "1" count as false.
        /// </summary>
        public bool isTestMode()
        {
            return config["test-mode"] == "true";
        }

        /// <summary>
        /// Downloads one named object straight away, outside the regular passes. The key is built
        /// as "&lt;centerId&gt;/&lt;weekFolder&gt;/&lt;fileName&gt;" from the message, and the file
        /// is written into the resolved local path, replacing any file of that name. downloadS3File
        /// logs failures instead of throwing them.
        /// </summary>
        private void OnDownloadMessage(object sender, SharedLib.models.DownloadMessage e)
        {
            string bucket = isTestMode() ? config["bucket-test"] : config["bucket"];
            downloadS3File(new S3Object { Key = e.centerId + "/" + e.weekFolder + "/" + e.fileName }, bucket, getRealPath(config["path"]));
        }

        /// <summary>
        /// Gives "&lt;center&gt;/&lt;yyyy-MM-dd&gt;" from the local date, so uploads go into a new
        /// folder each day and the first pass of a day finds that folder empty.
        /// </summary>
        private string getUploadPath()
        {
            string UID = config["center"];
            string path = UID + "/" + DateTime.Now.ToString("yyyy-MM-dd");

            return path;
        }

        /// <summary>
        /// Stops a file that this service downloaded or already uploaded from being sent again.
        /// downTime is stamped after the file is written, so a fresh download leaves
        /// LastWriteTimeUtc at or before downTime. Example: downloaded and written at 10:02 gives
        /// false. Edited at 10:07 with no later upload gives true, but an upload stamped at 10:08
        /// makes it false again.
        /// </summary>
        private bool isNewLocalToUpload(FileInfo localFile)
        {
            bool isNew = false;

            if (downTime.ContainsKey(localFile.Name))
            {
                isNew = localFile.LastWriteTimeUtc > downTime[localFile.Name];
            }
            else
            {
                isNew = true;
            }

            if (upTime.ContainsKey(localFile.Name))
            {
                isNew = isNew && localFile.LastWriteTimeUtc > upTime[localFile.Name];
            }

            return isNew;
        }

        /// <summary>
        /// The name is the part of the key after the last '/'. An object counts as new unless this
        /// service uploaded that name at or after the object's LastModified. upTime is stamped
        /// after the upload returns, so S3's copy of our own upload normally compares as not new. A
        /// name that was never uploaded is always new.
        /// </summary>
        private bool isNewLocalToDownload(S3Object s3File)
        {
            bool isNew = false;
            DateTime lastModified = s3File.LastModified.ToUniversalTime();
            string filename = s3File.Key.Substring(s3File.Key.LastIndexOf("/") + 1);

            if (upTime.ContainsKey(filename))
            {
                isNew = lastModified > upTime[filename];
            }
            else
            {
                isNew = true;
            }

            return isNew;
        }

        /// <summary>
        /// Receives the name used in S3, which for regular uploads equals the local file name, so
        /// isNewLocalToUpload can find it by FileInfo.Name. Status uploads stamp "status.xml" here
        /// as well.
        /// </summary>
        private void addFileToUploadList(string localFileName)
        {
            if(!upTime.ContainsKey(localFileName))
            {
                upTime.Add(localFileName, DateTime.UtcNow);
            } else
            {
                upTime[localFileName] = DateTime.UtcNow;
            }
        }

        private void addFileToDownloadList(S3Object s3File)
        {
            // Keyed on the part after the last '/', which is the same name downloadS3File writes
            // locally.
            string filename = s3File.Key.Substring(s3File.Key.LastIndexOf("/") + 1);
            if (!downTime.ContainsKey(filename))
            {
                downTime.Add(filename, DateTime.UtcNow);
            }
            else
            {
                downTime[filename] = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Starts a fresh StatusWriter for the cycle. SendDirectoryFiles,
        /// DownloadFilesFromDirectory and their error handlers write to it, so it must exist before
        /// they run.
        /// </summary>
        public void initStatus()
        {
            statusWriter = new StatusWriter();
            didDownload = false;
            didUpload = false;
        }

        public void tickIncrement()
        {
            tickCount++;
            // Keeps the counter bounded: the value after 20001 wraps to 0. Since 0 is a multiple
            // of 20, the wrapping tick also sends status.xml.
            if (tickCount > 20001)
            {
                tickCount = 0;
            }
        }

        /// <summary>
        /// Sends status.xml from the entry assembly's folder into today's bucket folder. It does so
        /// when this pass uploaded or downloaded something, or when the tick count is a multiple of
        /// 20 (ticks 0, 20, 40 and so on). Any failure is swallowed, and status still returns to
        /// Idle.
        /// </summary>
        public void uploadStatus()
        {
            status = Enums.UploaderStatuses.Busy;

            if (_log != null)
            {
                _log.WriteEntry("Service Status: Busy", EventLogEntryType.SuccessAudit);
            }

            bool sendStatusfile = didUpload || didDownload || (tickCount % 20 == 0);

            try
            {
                if (sendStatusfile)
                {
                    // Joined with a literal backslash, the Windows path separator.
                    string filePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\status.xml";
                    string folder = getUploadPath();
                    string bucket = config["test-mode"] == "true" ? config["bucket-test"] : config["bucket"];
                    // isStatus routes completion to uploadProgressStatus, and a false
                    // newFolderCheck skips the last-run comparison.
                    sendMyFileToS3(filePath, bucket, folder, "status.xml", false, DateTime.UtcNow, true);
                }

                status = Enums.UploaderStatuses.Idle;
                if (_log != null)
                {
                    _log.WriteEntry("Service Status: Idle", EventLogEntryType.SuccessAudit);
                }

            }
            catch (Exception)
            {
                status = Enums.UploaderStatuses.Idle;
                if (_log != null)
                {
                    _log.WriteEntry("Service Status: Idle", EventLogEntryType.SuccessAudit);
                }
            }
        }

        /// <summary>
        /// Upload pass. It lists the matching local files and today's bucket folder, keeps files
        /// that are missing there or newer than both the S3 copy and this service's own transfers,
        /// and uploads them one at a time. Every branch ends in uploadStatus. Errors go to the
        /// StatusWriter and the event log, status becomes Idle, and the method returns true
        /// regardless.
        /// </summary>
        public bool SendDirectoryFiles(EventLog log)
        {
            _log = log;
            status = Enums.UploaderStatuses.Busy;
            didUpload = false;

            if (_log != null)
            {
                _log.WriteEntry("Service Status: Busy", EventLogEntryType.SuccessAudit);
            }


			// Emptied so upload completions count from zero; checkFileToProcessed compares its
			// size with filteredFiles.
			processedFiles = new List<string>();
            // A mapped drive path is turned into the network path recorded for that drive letter;
            // see getRealPath.
            string path = getRealPath(config["path"]);

            try
            {
                List<FileInfo> localFilesFiltered = filterFilesByExt(path);
                if(localFilesFiltered != null)
                {
                    if (localFilesFiltered.Count > 0)
                    {
                        string folder = getUploadPath();
                        string bucket = config["test-mode"] == "true" ? config["bucket-test"] : config["bucket"];

                        // Get all the files from bucket
                        List<S3Object> s3FilesInBucket = getS3FileList(bucket, folder);
                        // An empty folder means filterUploadFiles returns every local file. This
                        // flag then makes sendMyFileToS3 compare each file with the StatusWriter's
                        // last run time to decide whether to announce it.
                        bool newFolderCheck = s3FilesInBucket.Count == 0;

                        if (_log != null)
                        {
                            _log.WriteEntry("Folder " + folder + " has " + s3FilesInBucket.Count + " files. " + (newFolderCheck ? "Service will check files modification date." : ""), EventLogEntryType.Warning);
                        }

                        filteredFiles = filterUploadFiles(localFilesFiltered, s3FilesInBucket);

                        if (filteredFiles != null && filteredFiles.Count > 0)
                        {
                            if (_log != null)
                            {
                                _log.WriteEntry("Sending " + filteredFiles.Count + " files.");
                            }

                            int files = 0;
                            foreach (FileInfo file in filteredFiles)
                            {
                                statusWriter.addUploadedFile(file.FullName);
                                if (_log != null)
                                {
                                    _log.WriteEntry("Sending " + file.FullName + ". Folder check: " + newFolderCheck, EventLogEntryType.Information);
                                }
                                // The upload runs synchronously, so its completion callback fires
                                // inside this call. That callback can already run uploadStatus
                                // once every file has been counted.
                                sendMyFileToS3(file.FullName, bucket, folder, file.Name, newFolderCheck, file.LastWriteTimeUtc, false);
                                files++;
                            }
                            didUpload = true;
                            tickCount = 0;
                            if (_log != null)
                            {
                                _log.WriteEntry("Done Uploading: " + files + " files.", EventLogEntryType.SuccessAudit);
                            }
                            uploadStatus();
                        }
                        else
                        {
                            if (_log != null)
                            {
                                _log.WriteEntry("No files to upload.");
                            }
                            uploadStatus();
                        }
                    }
                    else
                    {
                        if (_log != null)
                        {
                            _log.WriteEntry("No files to upload in " + path);
                        }
                        uploadStatus();
                    }
                } else
                {
                    // A null list means the directory could not be read. filterFilesByExt has
                    // already logged that and set status to Idle.
                    uploadStatus();
                }
                
            }
            catch (Exception e)
            {
                // addError returns the text it recorded, and that text is reused for the event
                // log.
                string exception = statusWriter.addError(e, "");
                if (_log != null)
                {
                    _log.WriteEntry(exception, EventLogEntryType.Error);
                }
                status = Enums.UploaderStatuses.Idle;
            }

            return true;
        }

        /// <summary>
        /// Downloads the newer files from the bucket into the local directory.
        /// </summary>
        /// <returns>The files from directory.</returns>
        public bool DownloadFilesFromDirectory(EventLog log)
        {
            // Download pass. It compares objects under "<center>/current" with the matching local
            // files and fetches those that are missing locally, or newer than both the local copy
            // and this service's last upload of that name. status becomes UploadEnabled when
            // nothing needs fetching, or after downloads once downloadProgress has counted every
            // file. Errors leave it Idle. The method always returns true.
            _log = log;
            didDownload = false;
            status = Enums.UploaderStatuses.Busy;
            // Emptied because checkFileToDownloaded compares its count with filteredS3Files.
            processedFiles = new List<string>();

            string bucket = config["test-mode"] == "true" ? config["bucket-test"] : config["bucket"];
            string path = getRealPath(config["path"]);
            try
            {
                List<FileInfo> localFilesFiltered = filterFilesByExt(path);
                if (localFilesFiltered != null)
                {
                    // The prefix contains '/', so getS3FileList keeps every non-empty object under
                    // it, whatever its extension.
                    List<S3Object> s3FilesInBucket = getS3FileList(bucket, config["center"] + "/current"); // Get all the files from bucket
                    // If the local folder holds no matching files, the whole listing comes back
                    // without the file-name check.
                    filteredS3Files = filterS3Files(s3FilesInBucket, localFilesFiltered);
                    if (filteredS3Files != null && filteredS3Files.Count > 0)
                    {
                        if (_log != null)
                        {
                            _log.WriteEntry("Downloading " + filteredS3Files.Count + " files.");
                        }

                        foreach (S3Object file in filteredS3Files)
                        {
                            statusWriter.addDownloadFile(file.Key);
                            downloadS3File(file, bucket, path);
                        }
                        didDownload = true;
                        tickCount = 0;
                    }
                    else
                    {

                        if (_log != null)
                        {
                            _log.WriteEntry("No files to Download.");
                        }
                        status = Enums.UploaderStatuses.UploadEnabled;
                    }
                }
                else
                {
                    // Reached when the local folder could not be read; status is set to
                    // UploadEnabled over the Idle that filterFilesByExt set.
                    status = Enums.UploaderStatuses.UploadEnabled;
                }
            }
            catch (Exception e)
            {
                string exception = statusWriter.addError(e, "");
                if (_log != null)
                {
                    _log.WriteEntry(exception, EventLogEntryType.Error);
                }
                status = Enums.UploaderStatuses.Idle;
            }

            return true;
        }

        private bool isValidFileName(string filename)
        {
            // Rejects any name containing one of the listed symbols, a forward slash or any
            // whitespace. For example, "a b.s01" and "a&b.s01" fail, while "a_b-LP.s01" passes
            // because underscore, hyphen and dot are not in the set.
            string patt = @"[ªº@#%,;^·\/:*¿?¡!""<>|&'\s]+";
            MatchCollection matches = Regex.Matches(filename, patt);
            return matches.Count == 0;
        }

        /// <summary>
        /// Filters the S3 files. if there is no files in local dir, donwloads all from s3
        /// </summary>
        /// <returns>The S3 files.</returns>
        /// <param name="s3Files">S3 files.</param>
        /// <param name="currentFilesInDir">Current files in dir.</param>
        private List<S3Object> filterS3Files(List<S3Object> s3Files, List<FileInfo> currentFilesInDir)
        {
            // When local files exist, each object whose name passes isValidFileName is recorded as
            // a source file and kept if checkIfNeedDownload returns it; objects with rejected
            // names are dropped. When there are no local files, the input list itself is returned
            // unchecked.
            List<S3Object> filteredFiles = new List<S3Object>();
            if (currentFilesInDir.Count > 0)
            {
                foreach (S3Object s3File in s3Files)
                {
                    if (isValidFileName(s3File.Key.Substring(s3File.Key.LastIndexOf("/") + 1)))
                    {
                        statusWriter.addSourceFile(s3File.Key);

                        S3Object fileNeedToDownload = checkIfNeedDownload(currentFilesInDir, s3File);
                        if (fileNeedToDownload != null)
                        {
                            filteredFiles.Add(fileNeedToDownload);
                        }
                    }
                }
            }
            else
            {
                filteredFiles = s3Files;
            }
            return filteredFiles;
        }

        /// <summary>
        /// Filters the upload files.
        /// </summary>
        /// <returns>The upload files.</returns>
        /// <param name="localFiles">Local files.</param>
        /// <param name="currentFilesInS3">Current files in s3.</param>
        private List<FileInfo> filterUploadFiles(List<FileInfo> localFiles, List<S3Object> currentFilesInS3)
        {
            // An empty S3 folder returns the local list itself, so every file is uploaded.
            // Otherwise each local file goes through checkIfNeedUpload, and only the non-null
            // results are kept.
            List<FileInfo> filteredFiles = new List<FileInfo>();

            if (currentFilesInS3.Count > 0)
            {
                foreach (FileInfo localFile in localFiles)
                {
                    FileInfo fileNeedToUpload = checkIfNeedUpload(currentFilesInS3, localFile);
                    if(fileNeedToUpload != null)
                    {
                        filteredFiles.Add(fileNeedToUpload);
                    }
                }
            }
            else
            {
                filteredFiles = localFiles;
            }

            return filteredFiles;
        }

        /// <summary>
        /// Checks if file apply to be downloaded by canparing current files and LastModified So.
        /// if dont apply returns null.
        /// </summary>
        /// <returns>The if need download.</returns>
        /// <param name="currentFilesInDir">Current files in dir.</param>
        /// <param name="s3File">S3 file.</param>
        private S3Object checkIfNeedDownload(List<FileInfo> currentFilesInDir, S3Object s3File)
        {
            // Matches on the name after the last '/'. A local file of the same name blocks the
            // download unless it is older than the object and the object is newer than this
            // service's last upload of that name. No local match means download. Example: local
            // file written 09:00, object modified 09:30, never uploaded here, so it is downloaded.
            S3Object fileToDownload = null;
            bool hasFile = false;

            foreach (FileInfo file in currentFilesInDir)
            {
                string filename = s3File.Key.Substring(s3File.Key.LastIndexOf("/") + 1);
                DateTime lastModified = s3File.LastModified.ToUniversalTime();

                if (file.Name == filename)
                {
                    hasFile = true;
                    if (file.LastWriteTimeUtc < lastModified && isNewLocalToDownload(s3File))
                    {
                        fileToDownload = s3File;
                    }
                    break;
                }
            }

            if(!hasFile)
            {
                fileToDownload = s3File;
            }

            return fileToDownload;
        }

        /// <summary>
        /// Checks if need upload.
        /// </summary>
        /// <returns>The if need upload.</returns>
        /// <param name="currentS3Files">Current s3 files.</param>
        /// <param name="localFile">Local file.</param>
        private FileInfo checkIfNeedUpload(List<S3Object> currentS3Files, FileInfo localFile)
        {
            // Works like checkIfNeedDownload in the other direction. A same-named object blocks
            // the upload unless the local file is newer than it and newer than this service's last
            // download and upload of that name. No object of that name means upload. Any exception
            // is logged, and the value held at that point is returned, which is null unless it was
            // already set.
            FileInfo fileToUpload = null;
            try
            {
                bool hasFile = false;
                foreach (S3Object s3File in currentS3Files)
                {
                    // A null entry gets an empty name and is skipped by the check below.
                    string filename = s3File != null ? s3File.Key.Substring(s3File.Key.LastIndexOf("/") + 1) : "";
                    if (s3File != null && (s3File.LastModified != null))
                    {
                        DateTime lastModified = s3File.LastModified.ToUniversalTime();
                        if (localFile != null && localFile.Name == filename)
                        {
                            hasFile = true;

                            if (localFile.LastWriteTimeUtc > lastModified && isNewLocalToUpload(localFile))
                            {
                                fileToUpload = localFile;
                            }
                            break;
                        }
                    }
                }

                if(!hasFile)
                {
                    fileToUpload = localFile;
                }
            } catch(Exception e)
            {
                string exception = statusWriter.addError(e, "");
                if (_log != null)
                {
                    _log.WriteEntry(exception, EventLogEntryType.Error);
                }
            }


            return fileToUpload;
        }

        /// <summary>
        /// Downloads an S3 file to the given path, appending the given extension to its name.
        /// </summary>
        private void downloadS3File(S3Object s3File, string bucketName, string path, string ext)
        {
            // Used for updates. The file is written under the key's last segment plus ext, so
            // "app.dll" becomes "app.dll.new". Unlike the other overload, it stamps no downTime
            // and rethrows every failure so downloadUpdate stops. Access errors are rethrown
            // without logging, and all other failures are logged first.
            try
            {
                string filename = s3File.Key.Substring(s3File.Key.LastIndexOf("/") + 1) + ext;
                GetObjectRequest request = new GetObjectRequest();
                request.BucketName = bucketName;
                request.Key = s3File.Key;
                using (GetObjectResponse response = client.GetObject(request))
                {
                    //Write to file
                    string downloadPath = Path.Combine(path, filename);
                    // downloadProgress counts the file once writing reaches 100%, and that count
                    // drives the UploadEnabled status.
                    response.WriteObjectProgressEvent += new EventHandler<WriteObjectProgressArgs>(downloadProgress);
                    response.WriteResponseStreamToFile(downloadPath);
                }
            }
            catch (UnauthorizedAccessException)
            {
                // downloadUpdate waits for every file: it must hear of one that can't be written.
                throw;
            }
            catch (Exception e)
            {
                string exception = statusWriter.addError(e, "");
                if (_log != null)
                {
                    _log.WriteEntry(exception, EventLogEntryType.Error);
                }
                throw;
            }
        }

        private void downloadS3File(S3Object s3File, string bucketName, string path)
        {
            // Regular download. The file keeps its name and replaces any local file of that name.
            // Failures are logged and swallowed, so one bad object does not stop the loop in the
            // caller.
            try
            {
                string filename = s3File.Key.Substring(s3File.Key.LastIndexOf("/") + 1);
                GetObjectRequest request = new GetObjectRequest();
                request.BucketName = bucketName;
                request.Key = s3File.Key;
                using (GetObjectResponse response = client.GetObject(request))
                {
                    //Write to file
                    string downloadPath = Path.Combine(path, filename);

                    response.WriteObjectProgressEvent += new EventHandler<WriteObjectProgressArgs>(downloadProgress);
                    response.WriteResponseStreamToFile(downloadPath);
                }
                // Stamped after the write, so the new local write time is not later than downTime;
                // this keeps isNewLocalToUpload from sending the file back.
                addFileToDownloadList(s3File);
            }
            catch (Exception e)
            {
                string exception = statusWriter.addError(e, "");
                if (_log != null)
                {
                    _log.WriteEntry(exception, EventLogEntryType.Error);
                }
            }
        }

        /// <summary>
        /// List the files in given bucket.
        /// </summary>
        /// <returns>The file list.</returns>
        /// <param name="bucketName">Bucket name.</param>
        private List<S3Object> getS3FileList(string bucketName, string subDirectoryInBucket)
        {
            // Lists every object under the prefix, following pages with Marker and NextMarker
            // until a response is not truncated.
            var request = new ListObjectsRequest();
            request.BucketName = bucketName;

            List<S3Object> filesToDownload = new List<S3Object>();

            do
            {
                request.Prefix = subDirectoryInBucket;
                ListObjectsResponse response = client.ListObjects(request);

                // Process response. bool to check for root directory, to avoid expanded copy.
                bool rootCondition = subDirectoryInBucket.IndexOf("/") == -1;
                var currents = response.S3Objects.Where(x => x.Size != 0 && (rootCondition && ((Regex.Matches(x.Key.ToLower(), validRosterEnd, RegexOptions.IgnoreCase).Count > 0 || x.Key.ToLower().EndsWith(".exe") || x.Key.ToLower().EndsWith(".dll")) && (x.Key.Where(f => f == '/').Count() == 1)) || !rootCondition));
                filesToDownload.AddRange(currents.ToList());

                // If response is truncated, set the marker to get the next
                // set of keys.
                if (response.IsTruncated)
                {
                    request.Marker = response.NextMarker;
                }
                else
                {
                    request = null;
                }
            } while (request != null);

            return filesToDownload;
        }

        /// <summary>
        /// Sends my file to S3.
        /// </summary>
        /// <returns>The my file to S3.</returns>
        /// <param name="localFilePath">Local file path.</param>
        /// <param name="bucketName">Bucket name.</param>
        /// <param name="subDirectoryInBucket">Sub directory in bucket.</param>
        /// <param name="fileNameInS3">File name in s3.</param>
        private bool sendMyFileToS3(string localFilePath, string bucketName, string subDirectoryInBucket, string fileNameInS3, bool newFolderCheck, DateTime lastWriteTimeUtc, bool isStatus)
        {
            // input explained
            // file path: The full path to your file
            // Name in S3: The file key in S3

            TransferUtility utility = new TransferUtility(client);
            // Uploads synchronously to "<folder>/<name>", or to just the name when the folder is
            // empty or null. It then picks the completion handler and stamps upTime under the S3
            // name. It returns true when it finishes, and an upload failure throws to the caller.
            TransferUtilityUploadRequest request = new TransferUtilityUploadRequest();

            request.BucketName = bucketName;
            if (subDirectoryInBucket == "" || subDirectoryInBucket == null)
            {
                request.Key = fileNameInS3; //file name up in S3
            }
            else
            {
                request.Key = subDirectoryInBucket + "/" + fileNameInS3;
            }

            // didntRun decides whether a finished regular upload is announced. It stays true
            // unless the folder was empty, in which case only files written after the
            // StatusWriter's last run time count. Example: last run at 08:00, so a file written at
            // 07:30 is uploaded silently, while one written at 08:15 is announced if its key ends
            // in ".s" plus two digits.
            bool didntRun = true;
            if (newFolderCheck)
            {
                didntRun = lastWriteTimeUtc > statusWriter.getLastRunTime();
                string mensaje = "file last modified time: " + lastWriteTimeUtc + " status last time run: " + statusWriter.getLastRunTime();
                if (_log != null)
                {
                    _log.WriteEntry(mensaje, EventLogEntryType.Information);
                }
            }
            request.FilePath = localFilePath; //local file name
            // Status uploads are never announced, and their completion sets status to Idle instead
            // of counting toward filteredFiles.
            if (isStatus)
            {
                request.UploadProgressEvent += new EventHandler<UploadProgressArgs>(uploadProgressStatus);
            }
            else
            {
                if (didntRun)
                {
                    request.UploadProgressEvent += new EventHandler<UploadProgressArgs>(uploadProgress);
                }
                else
                {
                    request.UploadProgressEvent += new EventHandler<UploadProgressArgs>(uploadProgressNoMessage);
                }
            }
            utility.Upload(request); //commensing the upload

            // Stamped after Upload returns, so with clocks in step upTime is later than the
            // object's LastModified and isNewLocalToDownload will not fetch it back.
            addFileToUploadList(fileNameInS3);

            return true;
        }



        private CredentialCache getCredsCache()
        {
            // Builds a cache from every stored Windows credential of the domain-password type.
            // Each one is registered for Basic authentication under the UNC root "\\<target>".
            CredentialCache credCache = new CredentialCache();
            CredentialSet credSet = new CredentialSet();
            credSet.Load();
            foreach (Credential cred in credSet)
            {

                if (cred.Type == CredentialType.DomainPassword)
                {
                    //We need to create an actual NetworkCredential
                    NetworkCredential netCred = new NetworkCredential(cred.Username, cred.Password);
                    //Finally, add it to the CredentialCache.

                    credCache.Add(new Uri(@"\\" + cred.Target), "Basic", netCred);
                }
            }

            return credCache;
        }

        private string getRealPath(string path)
        {
            // Only paths containing a colon are rewritten. The text before the first colon is
            // looked up as a subkey of HKEY_CURRENT_USER\Network, where persistent mapped drives
            // keep a RemotePath, and the text after it is appended. Example: "Z:\games" with
            // RemotePath "\\server\share" becomes "\\server\share\games". The subkey name must
            // equal the letter exactly, and a letter with no subkey leaves the path unchanged.
            if (path.Contains(":"))
            {
                // Splits on every colon, but only the first two pieces are used.
                string[] pathParts = path.Split(':');
                string driveLetter = pathParts[0];
                RegistryKey userShareKey = Registry.CurrentUser.OpenSubKey("Network");

                if (userShareKey != null)
                {
                    string[] subLetters = userShareKey.GetSubKeyNames();

                    for (int i = 0; i < subLetters.Length; i++)
                    {
                        if (subLetters[i] == driveLetter)
                        {
                            using (RegistryKey letterKey = userShareKey.OpenSubKey(subLetters[i]))
                            {
                                object pathvalue = letterKey.GetValue("RemotePath", path);
                                path = pathvalue.ToString() + pathParts[1];
                            }
                        }
                    }
                    userShareKey.Close();
                }
            }
            return path;
        }

        /// <summary>
        /// Filters the files by ext.
        /// </summary>
        /// /// <param name="path">Path to directory.</param>
        private List<FileInfo> filterFilesByExt(string path)
        {
            try
            {
                // This seems to allow a basic authentication connection.
                CredentialCache credCache = getCredsCache();

                DirectoryInfo directory = new DirectoryInfo(path);

                // Top level only; subfolders are not searched.
                FileInfo[] Files = directory.GetFiles(); //Getting all files 
                List<FileInfo> filteredFiles = new List<FileInfo>();

                foreach (FileInfo file in Files)
                {
                    // The pattern is anchored at the end, so only the file's own suffix decides
                    // the match.
                    if (Regex.Matches(file.FullName.ToLower(), validExt, RegexOptions.IgnoreCase).Count > 0)
                    {
                        filteredFiles.Add(file);
                    }
                }
                return filteredFiles;
            }
            catch (Exception e)
            {
                // Any failure is logged with the first stack frame's position and recorded in the
                // StatusWriter. It also leaves status Idle and returns null, which both passes
                // treat as nothing to do.
                System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace(e, true);
                var stackFrame = st.GetFrame(0);
                var lineNumber = stackFrame.GetFileLineNumber();

                string exceptionDescription = e.Message + " - " + e.Source + " - Line: " + lineNumber + " - " + e.StackTrace;
                if (e is DirectoryNotFoundException)
                {
                    // A missing directory is reported with a readable message in place of the
                    // stack trace.
                    exceptionDescription = "Unable to find directory: " + path + "  - Posible cause: The specified network name is no longer available. The service will stay in IDDLE mode until the path is available again.";
                }
                if (_log != null)
                {
                    _log.WriteEntry(exceptionDescription, EventLogEntryType.Error);
                }
                statusWriter.addError(exceptionDescription);

                status = Enums.UploaderStatuses.Idle;

                return null;
            }
        }

        /// <summary>
        /// Used to confirm if all local files have been sent.
        /// </summary>
        private void uploadProgressGeneric(Object sender, UploadProgressArgs args, bool sendMessage, bool isStatus)
        {
            // Acts only at 100%. The sender is cast to the upload request, whose Key gives the
            // bucket path. When announcing, only keys ending in ".s" plus two digits are sent to
            // the WSClient, with the file name and date folder taken from the key's third and
            // second segments.
            if (args.PercentDone == 100)
            {
                TransferUtilityUploadRequest request = (TransferUtilityUploadRequest)sender;
                if (sendMessage)
                {
                    // Key is "<center>/<date>/<file name>".
                    string[] folderPath = request.Key.Split('/');
                    if (Regex.Matches(request.Key.ToLower(), validMatchEnd, RegexOptions.IgnoreCase).Count > 0)
                    {
                        wsClient.SendParse(config["center"], folderPath[2], folderPath[1], "s3");
                    }
                }

                if (_log != null)
                {
                    _log.WriteEntry("Done Sending " + request.Key, EventLogEntryType.Information);
                }
                checkFileToProcessed(args.FilePath, isStatus);
            }
        }

        /// <summary>
        /// Used to confirm if all local files have been sent.
        /// </summary>
        private void uploadProgress(Object sender, UploadProgressArgs args)
        {
            // Regular upload: counted, and announced if it is an ".s" file.
            uploadProgressGeneric(sender, args, true, false);
        }

        /// <summary>
        /// Used to confirm if all local files have been sent.
        /// </summary>
        private void uploadProgressNoMessage(Object sender, UploadProgressArgs args)
        {
            // Regular upload written before the last run into an empty folder: counted but not
            // announced.
            uploadProgressGeneric(sender, args, false, false);
        }
        private void uploadProgressStatus(Object sender, UploadProgressArgs args)
        {
            // status.xml upload: never announced, and its completion sets status Idle.
            uploadProgressGeneric(sender, args, false, true);
        }

        /// <summary>
        /// Used to confirm if all local files have been sent.
        /// </summary>
        private void downloadProgress(Object sender, WriteObjectProgressArgs args)
        {
            // Counts each object once its file write is complete; args.FilePath is the local file
            // written.
            if (args.PercentDone == 100)
            {
                checkFileToDownloaded(args.FilePath);
            }
        }

        /// <summary>
        /// Check if file is processed.
        /// </summary>
        private void checkFileToProcessed(string filePath, bool isStatus)
        {
            // Waits until the uploaded file can be opened exclusively, then counts it. It retries
            // about every millisecond for up to 10 seconds, and a file that never opens in that
            // time is not counted. For regular uploads, reaching filteredFiles' count runs
            // uploadStatus; a status.xml upload sets status Idle instead.
            FileInfo fileInfo = new FileInfo(filePath);
            FileStream stream = null;

            bool fileNotAvailable = true;
            DateTime giveUp = DateTime.UtcNow.AddSeconds(10);
            while (fileNotAvailable && DateTime.UtcNow < giveUp)
            {
                try
                {
                    stream = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.None);


                    processedFiles.Add(filePath);
                    fileNotAvailable = false;
                    if (!isStatus)
                    {
                        if (processedFiles.Count == filteredFiles.Count)
                        {
                            uploadStatus();
                        }
                    }
                    else
                    {
                        status = Enums.UploaderStatuses.Idle;
                    }
                }
                catch (IOException)
                {
                    // Still held by the upload (a few milliseconds), by another program, or gone: look again
                    // in a millisecond, for 10 seconds at most.
                    System.Threading.Thread.Sleep(1);
                }
                finally
                {
                    // Closes the probe handle at once so the file is not left locked.
                    if (stream != null) stream.Close();
                }
            }

        }

        /// <summary>
        /// Check if file is downloaded.
        /// </summary>
        private void checkFileToDownloaded(string filePath)
        {
            // When the count equals the number of objects chosen for this pass or update, status
            // becomes UploadEnabled, which ends downloadUpdate's wait loop.
            processedFiles.Add(filePath);
            if (processedFiles.Count == filteredS3Files.Count)
            {
                status = Enums.UploaderStatuses.UploadEnabled;
            }
        }

        private List<S3Object> getFilesUpdatesFor(string version, List<S3Object> s3Files)
        {
            List<S3Object> updateFiles = new List<S3Object>();

            string[] versionParts = version.Split('.');

            foreach (S3Object s3File in s3Files)
            {
                bool shoudDownload = false;
                string[] pathNames = s3File.Key.Split('/');
                // The root listing keeps only keys with one '/', so this is the folder name in
                // front of the file.
                string refVersion = pathNames[pathNames.Length - 2];
                string[] refVersionParts = refVersion.Split('.');
                for (int i = 0; i < versionParts.Length && i < refVersionParts.Length; i++)
                {
                    // A part that is not a number counts as 0.
                    Int32.TryParse(refVersionParts[i], out int refPart);
                    // The installed part must be numeric. Int32.Parse throws FormatException
                    // otherwise, and downloadUpdate turns that into its generic error.
                    int currentPart = Int32.Parse(versionParts[i]);
                    if (refPart != currentPart)
                    {
                        shoudDownload = refPart > currentPart;
                        break;
                    }
                }

                if (shoudDownload)
                {
                    updateFiles.Add(s3File);
                }
            }

            return updateFiles;
        }

        public void downloadUpdate(EventLog log)
        {
            _log = log;
            // Update pass. It reads the installed version from an executable beside the entry
            // assembly and lists the update bucket root. It then downloads each newer file beside
            // the program with ".new" appended, and waits until checkFileToDownloaded reports
            // every file written. Any failure is logged, status is set to Idle, and a plain
            // Exception is thrown to the caller.
            status = Enums.UploaderStatuses.Busy;
            processedFiles = new List<string>();

            string path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            try
            {
                List<S3Object> s3FilesInBucket = getS3FileList("dorrono-update-new", ""); // Get all the files from bucket
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(Path.Combine(path, "LPGUI.exe"));
                // getFilesUpdatesFor splits this version string on dots and parses each part as an
                // integer.
                string version = fileVersionInfo.FileVersion;
                filteredS3Files = getFilesUpdatesFor(version, s3FilesInBucket);
                if (filteredS3Files != null && filteredS3Files.Count > 0)
                {
                    if (_log != null)
                    {
                        _log.WriteEntry("Downloading update for " + version + " version.");
                    }

                    foreach (S3Object file in filteredS3Files)
                    {
                        downloadS3File(file, "dorrono-update-new", path, ".new");
                    }

                    // The downloads have already returned, so this loop waits only on the progress
                    // callbacks; each pass writes one event-log entry.
                    while (status != Enums.UploaderStatuses.UploadEnabled)
                    {
                        if (_log != null)
                        {
                            _log.WriteEntry("Waiting to finish downloads.");
                        }
                    }
                }
                else
                {

                    if (_log != null)
                    {
                        _log.WriteEntry("No files to Download.");
                    }
                    // Nothing newer was found, so status goes straight to Idle.
                    status = Enums.UploaderStatuses.Idle;
                }
            }
            catch (Exception e)
            {
                if (_log != null)
                {
                    _log.WriteEntry(e.Message, EventLogEntryType.Error);
                }
                status = Enums.UploaderStatuses.Idle;

                throw new Exception("There was an Error with S3");
            }
        }
    }


}
