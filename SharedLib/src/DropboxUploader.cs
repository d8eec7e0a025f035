/*
 * Keeps a local folder and a per-center Dropbox area in step, and fetches program updates.
 * SendDirectoryFiles uploads new local files into a Dropbox folder named after today's date, and
 * DownloadFilesFromDirectory pulls files from the center's "current" folder. Both use the upTime
 * and downTime maps so a file that was just transferred is not sent back the other way.
 * uploadStatus then pushes status.xml into the same dated folder. downloadUpdate writes files from
 * newer version folders beside the executable with a ".new" suffix. initStatus must run before any
 * transfer, because every error path writes to statusWriter, which is created only there.
 */
using Dropbox.Api;
using System;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Collections.Generic;
using Dropbox.Api.Files;
using System.Diagnostics;
using System.Threading;
using System.Reflection;
using CredentialManagement;
using System.Net;
using Microsoft.Win32;
using SharedLib.models;

namespace SharedLib
{
    /// <summary>
    /// Every Dropbox call is asynchronous but is run through Task.Run(...).Result, so each public
    /// method blocks the calling thread until its network work and any retry sleeps finish. The
    /// status property tells callers whether a pass is running (Busy) or has ended (Idle or
    /// UploadEnabled).
    /// </summary>
    public class DropboxUploader : IUploader
    {
        private DropboxClient client = null;
        private Dictionary<string, string> config;
        private string centerID;
        /// <summary>
        /// Maps a bare file name, without folder, to the UTC time its upload last finished. It
        /// lives only in memory, so it is empty after a restart and every file counts as new again.
        /// </summary>
        private Dictionary<string, DateTime> upTime;
        /// <summary>
        /// Maps a bare file name to the UTC time its download last finished. It is written only by
        /// the two-argument DownloadFile, so update downloads never appear here.
        /// </summary>
        private Dictionary<string, DateTime> downTime;
        private WSClient wsClient;
        private EventLog _log;
        private StatusWriter statusWriter;
        /// <summary>
        /// Set to Busy at the start of each pass. It ends as Idle, or as UploadEnabled after a
        /// download pass that did not fail.
        /// </summary>
        public Enums.UploaderStatuses status { get; set; }
        private IList<FileInfo> filteredFiles { get; set; }
        private IList<Metadata> filteredDropboxFiles { get; set; }
        /// <summary>
        /// Matches names ending in "-LP." followed by r, s or b and two digits, such as "x-LP.s00"
        /// or "x-LP.r12". Callers lower-case the text first, and IgnoreCase lets the upper-case
        /// "LP" in the pattern still match it.
        /// </summary>
        private string validExt = ".+-LP\\.(r|s|b)[0-9][0-9]$";
        /// <summary>
        /// Same as validExt but without the s letter, so "x-LP.s00" can be uploaded but is never
        /// picked for download.
        /// </summary>
        private string validEnd = ".+-LP\\.(r|b)[0-9][0-9]$";
        /// <summary>
        /// Matches any name ending in ".s" and two digits. An upload that matches it triggers a
        /// parse message.
        /// </summary>
        private string validS00End = ".+\\.s[0-9][0-9]$";
        private string dropboxKey = "YOUR_DROPBOX_ACCESS_TOKEN";
        /// <summary>
        /// These two flags are reset at the start of each pass and set once a pass has actually
        /// moved files. uploadStatus reads them to decide whether status.xml must be sent.
        /// </summary>
        private bool didDownload = false;
        private bool didUpload = false;
        /// <summary>
        /// Counts calls to tickIncrement and is reset to 0 after any real transfer. uploadStatus
        /// also sends status.xml whenever the count is a multiple of 20.
        /// </summary>
        private int tickCount = 0;
        /// <summary>
        /// Reads the configuration, so a missing "center" key throws here. It makes sure "/center"
        /// and "/center/current" exist in Dropbox, then connects the WSClient. From then on,
        /// incoming download messages go to OnDownloadMessage.
        /// </summary>
        public DropboxUploader(EventLog log)
        {
            status = Enums.UploaderStatuses.Idle;
            client = new DropboxClient(dropboxKey);
            upTime = new Dictionary<string, DateTime>();
            downTime = new Dictionary<string, DateTime>();
            _log = log;
            config = Config.getConfig();
            centerID = config["center"];
            initFolder(centerID);
            initFolder(centerID + "/current");
            // This comes last so that a message can only arrive after the client, the config and
            // the folders are ready.
            wsClient = new WSClient(centerID, _log, OnDownloadMessage);

        }
        /// <summary>
        /// Any exception is swallowed, so the call can be made on every start and every day without
        /// checking first whether the folder exists. The log entry is written only when the create
        /// call returns.
        /// </summary>
        private void initFolder(string folderName)
        {
            try
            {
                FolderMetadata f = Task.Run(() => client.Files.CreateFolderAsync("/" + folderName)).Result;
                if (_log != null)
                {
                    _log.WriteEntry("Folder: " + folderName + " created", EventLogEntryType.Warning);
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Builds the Dropbox path "/centerId/weekFolder/fileName" from the message and downloads
        /// it into the resolved local folder. Errors are logged inside DownloadFile and not
        /// rethrown, so a failed pushed download never reaches the WSClient.
        /// </summary>
        private void OnDownloadMessage(object sender, DownloadMessage e)
        {
            DownloadFile(new FileMetadata(e.fileName, "/" + e.centerId + "/" + e.weekFolder + "/" + e.fileName), getRealPath(config["path"]));
        }
        /// <summary>
        /// Returns "center/yyyy-MM-dd" using the local date, with no leading slash.
        /// UploadFileToDropbox adds the slash, and UploadFileToDropbox's parse message takes index
        /// 1 of this path split on '/' as the folder name.
        /// </summary>
        private string getUploadPath()
        {
            string currentDir = DateTime.Now.ToString("yyyy-MM-dd");
            string path = centerID + "/" + currentDir;
            return path;
        }
        /// <summary>
        /// A local file counts as new only if it was written after its last recorded download and
        /// after its last recorded upload. Example: a file downloaded at 10:00:05 UTC was written
        /// by the download just before that time, so it is not sent back up. Editing it at 10:30
        /// makes it new again.
        /// </summary>
        private bool isNewLocalToUpload(FileInfo localFile)
        {
            bool isNew = false;
            if (downTime.ContainsKey(localFile.Name))
            {
                isNew = localFile.LastWriteTimeUtc > this.downTime[localFile.Name];
            }
            else
            {
                isNew = true;
            }
            if (upTime.ContainsKey(localFile.Name))
            {
                isNew = isNew && localFile.LastWriteTimeUtc > this.upTime[localFile.Name];
            }
            return isNew;
        }
        /// <summary>
        /// A Dropbox file counts as new unless this process uploaded it at or after its server
        /// time. An upload sets the server time just before upTime is recorded, so the file just
        /// sent is not pulled back down.
        /// </summary>
        private bool isNewLocalToDownload(Metadata dropboxFile)
        {
            bool isNew = false;
            //Timestamp at dropbox is local
            DateTime dropboxLastWriteTimeUtc = dropboxFile.AsFile.ServerModified.ToUniversalTime();
            if (upTime.ContainsKey(dropboxFile.Name))
            {
                isNew = dropboxLastWriteTimeUtc > this.upTime[dropboxFile.Name];
            }
            else
            {
                isNew = true;
            }
            return isNew;
        }
        /// <summary>
        /// Records the current UTC time only after the upload succeeded, as the upload's end time.
        /// </summary>
        private void addFileToUploadList(string localFileName)
        {
            if (!upTime.ContainsKey(localFileName))
            {
                upTime.Add(localFileName, DateTime.UtcNow);
            }
            else
            {
                upTime[localFileName] = DateTime.UtcNow;
            }
        }
        /// <summary>
        /// Same as addFileToUploadList, for downloads. The key is the metadata's Name, so files
        /// with the same name in different folders share one entry.
        /// </summary>
        private void addFileToDownloadList(Metadata dropboxFile)
        {
            if (!downTime.ContainsKey(dropboxFile.Name))
            {
                downTime.Add(dropboxFile.Name, DateTime.UtcNow);
            }
            else
            {
                downTime[dropboxFile.Name] = DateTime.UtcNow;
            }
        }
        /// <summary>
        /// Must be called before each pass: it creates the statusWriter that all error paths use.
        /// It also clears the transfer flags and creates today's dated Dropbox folder ahead of the
        /// upload.
        /// </summary>
        public void initStatus()
        {
            statusWriter = new StatusWriter();
            didDownload = false;
            didUpload = false;
            initFolder(this.centerID + "/" + DateTime.Now.ToString("yyyy-MM-dd"));
        }
        /// <summary>
        /// tickCount is incremented and is reset to 0 only after it passes 20001, so it stays
        /// between 0 and 20001 and never overflows.
        /// </summary>
        public void tickIncrement()
        {
            tickCount++;
            if (tickCount > 20001)
            {
                tickCount = 0;
            }
        }
        /// <summary>
        /// Sends status.xml from the executable's folder into today's dated folder, but only if
        /// this cycle moved files or the tick count is a multiple of 20. Failures end in Idle, the
        /// same as success.
        /// </summary>
        public void uploadStatus()
        {//Upload status.xml to dropbox
            this.status = Enums.UploaderStatuses.Busy;
            if (_log != null)
            {
                _log.WriteEntry("Service Status: Busy", EventLogEntryType.SuccessAudit);
            }

            // Example: with no transfers and tickCount 40, the file is sent; with tickCount 41 it
            // is skipped.
            bool uploadStatus = didUpload || didDownload || tickCount % 20 == 0;
            try
            {
                if (uploadStatus)
                {
                    string exeFolder = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                    string statusPath = exeFolder + "\\status.xml";
                    string path = getUploadPath();
                    // errorFree is true, so a final upload failure of the status file is not added
                    // to the error list. Only the per-attempt retry warnings are recorded.
                    UploadFileToDropbox(statusPath, path, "status.xml", true, false, DateTime.UtcNow);
                }
                this.status = Enums.UploaderStatuses.Idle;
                if (_log != null)
                {
                    _log.WriteEntry("Service Status: Idle", EventLogEntryType.SuccessAudit);
                }
            }
            catch (Exception)
            {
                this.status = Enums.UploaderStatuses.Idle;
                if (_log != null)
                {
                    _log.WriteEntry("Service Status: Idle", EventLogEntryType.SuccessAudit);
                }
            }
        }
        /// <summary>
        /// Returns true in every case, so callers learn about problems only through the log and
        /// status. Any path that ends without an exception finishes in uploadStatus, which leaves
        /// the status Idle. The exception path sets Idle itself and skips the status upload.
        /// </summary>
        public bool SendDirectoryFiles(EventLog log)
        {
            _log = log;
            this.status = Enums.UploaderStatuses.Busy;
            if (_log != null)
            {
                _log.WriteEntry("Service Status: Busy", EventLogEntryType.SuccessAudit);
            }
            didUpload = false;
            try
            { //Get files from directory => Filter by files in Dropbox in the same directory => Upload them
                // A mapped drive letter is turned into its network path first, so the folder can
                // still be reached where the drive letter is not mapped.
                String path = getRealPath(config["path"]);
                // A null result means the folder could not be read. An empty list means there is
                // nothing to send, and each case is logged differently below.
                List<FileInfo> currentFilesInDir = filterFilesByExt(path);
                if (currentFilesInDir != null)
                {
                    if (currentFilesInDir.Count > 0)
                    {
                        string currentDir = DateTime.Now.ToString("yyyy-MM-dd");
                        string uploadPath = getUploadPath();
                        // A null result means Dropbox listing failed. An empty list means today's
                        // folder exists but holds nothing yet.
                        ListFolderResult currentFilesInDropbox = GetDropboxFileList(centerID, currentDir);
                        bool doNewFolderCheck = false;
                        if (currentFilesInDropbox != null)
                        { //If all goes well, the folder will exists, even if its empty
                            //Filter files by modified and timestamp
                            filteredFiles = filterUploadFiles(currentFilesInDir, currentFilesInDropbox);
                            // When today's folder is empty, every local file is uploaded. Parse
                            // messages are then sent only for head files changed since the last
                            // run, so files uploaded on a new day do not all trigger a parse
                            // again.
                            doNewFolderCheck = (currentFilesInDropbox.Entries.Count == 0);
                            if (_log != null)
                            {
                                _log.WriteEntry(("Folder " + currentDir + " has " + currentFilesInDropbox.Entries.Count + " files. ") + (doNewFolderCheck ? "Service will check files modification date." : ""), EventLogEntryType.Warning);
                            }
                        }
                        else
                        {
                            // Clearing the field marks the listing failure, so the branch below
                            // logs "Unable to list" instead of "No files".
                            this.filteredFiles = null;
                            doNewFolderCheck = true;
                        }
                        if (this.filteredFiles != null && this.filteredFiles.Count > 0)
                        {
                            if (_log != null)
                            {
                                _log.WriteEntry("Sending " + this.filteredFiles.Count + " files.");
                            }
                            int uploadedFiles = 0;
                            foreach (FileInfo file in this.filteredFiles)
                            {
                                // Each file is recorded in the status before its upload is tried.
                                // UploadFileToDropbox does not throw, so a failed upload is still
                                // counted and the loop goes on.
                                statusWriter.addUploadedFile(file.FullName);
                                if (_log != null)
                                {
                                    _log.WriteEntry("Sending " + file.FullName + ". Folder check: " + doNewFolderCheck, EventLogEntryType.Information);
                                }
                                UploadFileToDropbox(file.FullName, uploadPath, file.Name, false, doNewFolderCheck, file.LastWriteTimeUtc);
                                uploadedFiles++;
                            }
                            this.didUpload = true;
                            tickCount = 0;
                            if (_log != null)
                            {
                                _log.WriteEntry("Done Uploading: " + uploadedFiles + " files.", EventLogEntryType.SuccessAudit);
                            }
                            // didUpload is now true, so this call always sends status.xml.
                            this.uploadStatus();
                        }
                        else
                        {
                            if (_log != null)
                            {
                                if (this.filteredFiles != null && this.filteredFiles.Count == 0)
                                {
                                    _log.WriteEntry("No files to upload.");
                                }
                                else
                                {
                                    _log.WriteEntry("Unable to list dropbox folder.", EventLogEntryType.Warning);
                                }
                            }
                            this.uploadStatus();
                        }
                    }
                    else
                    {
                        if (_log != null)
                        {
                            _log.WriteEntry("No files to upload in " + path);
                        }
                        this.uploadStatus();
                    }
                }
                else
                {
                    this.uploadStatus();
                }
            }
            catch (Exception e)
            {
                string message = statusWriter.addError(e);
                if (_log != null)
                {
                    _log.WriteEntry(message, EventLogEntryType.Error);
                }
                this.status = Enums.UploaderStatuses.Idle;
            }
            return true;
        }
        /// <summary>
        /// Pages through "/center/current" with the returned cursor until HasMore is false, then
        /// downloads what FilterDropboxFiles selects. A failed listing lands in the catch, so the
        /// pass ends Idle rather than UploadEnabled. Returns true in every case.
        /// </summary>
        public bool DownloadFilesFromDirectory(EventLog log)
        {
            _log = log;
            didDownload = false;
            this.status = Enums.UploaderStatuses.Busy;
            try
            {
                bool hasMore = false;
                string cursor = null;
                IList<Metadata> dropboxFiles = new List<Metadata>();
                //Get files from directory => Filter by files in Dropbox in the same directory => Download them 
                String path = getRealPath(config["path"]);

                do
                {
                    ListFolderResult list = null;
                    if (cursor == null)
                    {
                        list = Task.Run(() => client.Files.ListFolderAsync(path: "/" + centerID + "/current")).Result;
                    }
                    else
                    {
                        list = Task.Run(() => client.Files.ListFolderContinueAsync(cursor)).Result;
                    }

                    hasMore = list.HasMore;
                    cursor = list.Cursor;
                    // Pages are joined in order into one list, so a folder larger than one page is
                    // still handled in full.
                    dropboxFiles = dropboxFiles.Concat(list.Entries).ToList();
                }
                while (hasMore);

                List<FileInfo> currentFilesInDir = filterFilesByExt(path);
                if (currentFilesInDir != null)
                {
                    // A null result means filtering failed and was already logged; it is treated
                    // the same as no files.
                    filteredDropboxFiles = FilterDropboxFiles(dropboxFiles, currentFilesInDir);
                    if (filteredDropboxFiles != null && filteredDropboxFiles.Count > 0)
                    {
                        if (_log != null)
                        {
                            _log.WriteEntry("Downloading " + filteredDropboxFiles.Count + " files.");
                        }
                        foreach (Metadata dropboxFile in filteredDropboxFiles)
                        {
                            if (dropboxFile.IsFile)
                            {
                                statusWriter.addDownloadFile(dropboxFile.AsFile.PathDisplay);
                                // This overload logs its own errors and does not throw, so one
                                // failed file does not stop the others.
                                DownloadFile(dropboxFile.AsFile, path);
                            }
                        }
                        this.didDownload = true;
                        tickCount = 0;
                        // UploadEnabled marks a download pass that ended without an exception,
                        // whether or not files were fetched.
                        this.status = Enums.UploaderStatuses.UploadEnabled;
                    }
                    else
                    {
                        if (_log != null)
                        {
                            _log.WriteEntry("No files to Download.");
                        }

                        this.status = Enums.UploaderStatuses.UploadEnabled;
                    }
                }
                else
                {
                    this.status = Enums.UploaderStatuses.UploadEnabled;
                }
            }
            catch (Exception e)
            {
                string message = statusWriter.addError(e);
                if (_log != null)
                {
                    _log.WriteEntry(message, EventLogEntryType.Error);
                }
                this.status = Enums.UploaderStatuses.Idle;
            }
            return true;
        }
        /// <summary>
        /// Returns false if the name contains any of the listed accented letters, punctuation or
        /// path characters, or any whitespace. A new Regex is built on every call.
        /// </summary>
        private bool isValidFileName(string filename)
        {
            string regularExpr = @"[ÑÇÜüéâàåäæïçêëèïîìÖÜéôòûùÿö@#%,;^ÁáâÉáíóúÀèÈÌÒÙ/:*Ä?Ñ!""<>|&'\s]+";
            var options = RegexOptions.None;
            var regex = new Regex(regularExpr, options);
            return regex.Matches(filename).Count == 0;
        }
        /// <summary>
        /// Keeps only entries that are files, whose path matches validEnd and whose name passes
        /// isValidFileName, and that checkIfNeedDownload approves. On any exception the whole
        /// result is null, not a partial list.
        /// </summary>
        private IList<Metadata> FilterDropboxFiles(IList<Metadata> dropboxFiles, List<FileInfo> currentFilesInDir)
        {
            try
            {
                IList<Metadata> filteredFiles = new List<Metadata>();
                var regexOptions = RegexOptions.IgnoreCase;
                foreach (Metadata file in dropboxFiles)
                {
                    if (file.IsFile && new Regex(this.validEnd, regexOptions).Matches(file.AsFile.PathDisplay.ToLower()).Count > 0 && isValidFileName(file.AsFile.Name))
                    {
                        // Every eligible Dropbox file is listed in the status as a source, even if
                        // it is not downloaded.
                        statusWriter.addSourceFile(file.AsFile.PathDisplay);
                        Metadata fileNeedToDownload = checkIfNeedDownload(currentFilesInDir, file);
                        if (fileNeedToDownload != null)
                        {
                            filteredFiles.Add(fileNeedToDownload);
                        }

                    }
                }
                return filteredFiles;
            }
            catch (Exception e)
            {
                string message = statusWriter.addError(e);
                if (_log != null)
                {
                    _log.WriteEntry(message, EventLogEntryType.Error);
                }
                this.status = Enums.UploaderStatuses.Idle;
                return null;
            }
        }
        /// <summary>
        /// If the Dropbox folder is empty, the same localFiles list is returned without checking
        /// each file. Otherwise each file goes through checkIfNeedUpload. Any exception gives null.
        /// </summary>
        private List<FileInfo> filterUploadFiles(List<FileInfo> localFiles, ListFolderResult currentFilesInDropbox)
        {
            try
            {
                List<FileInfo> filteredFiles = new List<FileInfo>();
                if (currentFilesInDropbox.Entries.Count > 0)
                {
                    foreach (FileInfo file in localFiles)
                    {
                        FileInfo fileNeedToUpload = checkIfNeedUpload(currentFilesInDropbox, file);
                        if (fileNeedToUpload != null)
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
            catch (Exception e)
            {
                string message = statusWriter.addError(e);
                if (_log != null)
                {
                    _log.WriteEntry(message, EventLogEntryType.Error);
                }
                this.status = Enums.UploaderStatuses.Idle;
                return null;
            }
        }
        /// <summary>
        /// Returns the Dropbox file if no local file has the same name; names are compared exactly,
        /// so case matters. If a local file has the name, it is returned only when the local copy
        /// is older than the server time and this process did not upload it later. On an exception
        /// the value set so far is returned, which is normally null.
        /// </summary>
        private Metadata checkIfNeedDownload(List<FileInfo> currentFilesInDir, Metadata dropboxFile)
        {
            Metadata newFile = null;
            try
            {
                bool found = false;
                foreach (FileInfo file in currentFilesInDir)
                {
                    string dropboxName = dropboxFile.Name;
                    //Timestamp at dropbox is local
                    DateTime dropboxLastWriteTimeUtc = dropboxFile.AsFile.ServerModified.ToUniversalTime();
                    // Only the first local file with that name is checked, because of the break.
                    if (file.Name == dropboxName)
                    {
                        found = true;
                        if (file.LastWriteTimeUtc < dropboxLastWriteTimeUtc && isNewLocalToDownload(dropboxFile))
                        {
                            newFile = dropboxFile;
                        }

                        break;
                    }
                }
                if (!found)
                {
                    newFile = dropboxFile;
                }
            }
            catch (Exception e)
            {
                string message = statusWriter.addError(e);
                if (_log != null)
                {
                    _log.WriteEntry(message, EventLogEntryType.Error);
                }
                this.status = Enums.UploaderStatuses.Idle;
            }
            return newFile;
        }
        /// <summary>
        /// Returns the local file if no Dropbox file of the same name is found. If one is found, it
        /// is returned only when the local copy is newer than the server time and
        /// isNewLocalToUpload also agrees. On an exception it returns whatever was set, normally
        /// null.
        /// </summary>
        private FileInfo checkIfNeedUpload(ListFolderResult currentDropboxFiles, FileInfo localFile)
        {
            FileInfo newFileInfo = null;
            try
            {
                bool found = false;
                foreach (Metadata dropboxFile in currentDropboxFiles.Entries)
                {
                    string dropboxFileName = dropboxFile != null ? dropboxFile.Name : "";
                    // Folder entries give a null AsFile and are skipped, so only files can match.
                    if (dropboxFile != null && dropboxFile.AsFile != null && dropboxFile.AsFile.ServerModified != null)
                    {
                        //Timestamp at dropbox is local
                        DateTime dropboxLastModifiedUTC = dropboxFile.AsFile.ServerModified.ToUniversalTime();
                        if (localFile != null && localFile.Name == dropboxFileName)
                        {
                            found = true;
                            bool isReallyNew = isNewLocalToUpload(localFile);
                            if (localFile.LastWriteTimeUtc > dropboxLastModifiedUTC && isReallyNew)
                            {
                                newFileInfo = localFile;
                            }
                            break;
                        }
                    }
                }
                if (!found)
                {
                    newFileInfo = localFile;
                }

            }
            catch (Exception e)
            {
                string message = statusWriter.addError(e);
                if (_log != null)
                {
                    _log.WriteEntry(message, EventLogEntryType.Error);
                }
                this.status = Enums.UploaderStatuses.Idle;
            }
            return newFileInfo;
        }
        /// <summary>
        /// Used for updates: it writes the file as its name plus ext, does not record the download
        /// in downTime, and rethrows every error. The rethrow is what makes downloadUpdate retry.
        /// </summary>
        private void DownloadFile(FileMetadata dropboxFile, string path, string ext)
        {
            try
            {
                var response = Task.Run(() => client.Files.DownloadAsync(dropboxFile.PathDisplay)).Result;

                var content = Task.Run(() => response.GetContentAsByteArrayAsync()).Result;

                // Example: name "LPGUI.exe" with ext ".new" is written as "LPGUI.exe.new".
                // WriteAllBytes replaces any earlier file of that name.
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(path, dropboxFile.Name + ext), content);
            }
            catch (ApiException<DownloadError> ex)
            {
                string message = statusWriter.addError(ex, "DownloadFile OTA (DownloadError)");
                if (_log != null)
                {
                    _log.WriteEntry(message, EventLogEntryType.Error);
                }
                // This rethrow skips the status reset of the general catch, so the status stays as
                // the caller last set it.
                throw;
            }
            catch (Exception e)
            {
                string message = statusWriter.addError(e);
                if (_log != null)
                {
                    _log.WriteEntry(message, EventLogEntryType.Error);
                }
                this.status = Enums.UploaderStatuses.Idle;
                throw;
            }
        }
        /// <summary>
        /// Used for synchronization: it replaces or creates the local file and records the time in
        /// downTime only after the write succeeds. Errors are logged and swallowed, so callers
        /// cannot tell whether it failed.
        /// </summary>
        private void DownloadFile(FileMetadata dropboxFile, string path)
        {
            try
            {
                var response = Task.Run(() => client.Files.DownloadAsync(dropboxFile.PathDisplay)).Result;
                var content = Task.Run(() => response.GetContentAsByteArrayAsync()).Result;

                    // File.Create truncates an existing file, so the local copy is fully replaced
                    // by the Dropbox content.
                    using (var fileStream = System.IO.File.Create(System.IO.Path.Combine(path, dropboxFile.Name)))
                {
                    fileStream.Write(content, 0, content.Length);
                }

                addFileToDownloadList(dropboxFile);
            }
            catch (ApiException<DownloadError> ex)
            {
                string message = statusWriter.addError(ex, "DownloadFile (DownloadError)");
                if (_log != null)
                {
                    _log.WriteEntry(message, EventLogEntryType.Error);
                }
            }
            catch (Exception e)
            {
                string message = statusWriter.addError(e);
                if (_log != null)
                {
                    _log.WriteEntry(message, EventLogEntryType.Error);
                }
            }
        }
        /// <summary>
        /// Gathers every page of "/centerID/folderName" into one result. If any page fails, the
        /// whole result becomes null and the loop stops, so callers never see a partial listing.
        /// </summary>
        private ListFolderResult GetDropboxFileList(string centerID, string folderName)
        {
            // Accumulates entries across pages. Only its Entries list is read later, so its own
            // cursor and more-pages values are never used.
            ListFolderResult Files = new ListFolderResult(new List<Metadata>(), "1", false);
            bool hasMore = false;
            string cursor = null;

            do
            {
                ListFolderResult list = null;
                try
                {
                    if (cursor == null)
                    {
                        list = Task.Run(() => client.Files.ListFolderAsync(path: "/" + centerID + "/" + folderName)).Result;
                    }
                    else
                    {
                        list = Task.Run(() => client.Files.ListFolderContinueAsync(cursor)).Result;
                    }

                    foreach (var file in list.Entries)
                    {
                        Files.Entries.Add(file);
                    }
                    cursor = list.Cursor;
                    hasMore = list.HasMore;
                }
                catch (Exception exception)
                {
                    // This null tells SendDirectoryFiles that the folder could not be listed,
                    // which can happen while a just-created folder is not listed yet.
                    Files = null;
                    hasMore = false;
                    string message = statusWriter.addError(exception, "Waiting for Folder " + folderName + " to be listed by Dropbox");
                    if (_log != null)
                    {
                        _log.WriteEntry(message, EventLogEntryType.Warning);
                    }
                    this.status = Enums.UploaderStatuses.Idle;
                }


            } while (hasMore);

            return Files;
        }
        /// <summary>
        /// Uploads with overwrite and retries until it succeeds or has failed five times. It
        /// returns false after five failures. It never throws, because every failure is caught
        /// inside the loop. errorFree only controls whether the final failure is added to the error
        /// list.
        /// </summary>
        private bool UploadFileToDropbox(string localFilePath, string subDirectoryInDropbox, string fileNameInDropbox, bool errorFree, bool newFolderCheck, DateTime lastWriteTimeUtc)
        {
            int attempts = 0;
            Exception controlError = null;
            bool uploaded = false;
            do
            {
                try
                {
                    // The file is opened with FileMode.Open, so a missing or locked file fails and
                    // goes to the retry path the same way a network error does.
                    using (var fileStream = System.IO.File.Open(localFilePath, System.IO.FileMode.Open))
                    {
                        string path = "/" + subDirectoryInDropbox + "/" + fileNameInDropbox;
                        // The path is "/" + folder + "/" + name, for example
                        // "/center/yyyy-MM-dd/x-LP.s00". Overwrite replaces any copy already in
                        // that folder.
                        Task<FileMetadata> t = Task.Run(() => client.Files.UploadAsync(path, WriteMode.Overwrite.Instance, body: fileStream));
                        string rev = t.Result.Rev;
                        //Send parse message if is a head file
                        if (new Regex(this.validS00End, RegexOptions.IgnoreCase).Matches(localFilePath.ToLower()).Count > 0)
                        {
                            // subDirectoryInDropbox is "center/date" from getUploadPath, so index
                            // 1 of this split is the date folder sent with the parse message.
                            string[] splitedDir = subDirectoryInDropbox.Split(new char[] { '/' });
                            bool sendParseMsg = true;
                            // With newFolderCheck, a head file is announced only if it changed
                            // after the statusWriter's last run time. Otherwise it is always
                            // announced.
                            if (newFolderCheck)
                            {
                                if (_log != null)
                                {
                                    _log.WriteEntry("TimeStamp check for " + localFilePath, EventLogEntryType.Information);
                                }
                                sendParseMsg = lastWriteTimeUtc > statusWriter.getLastRunTime();
                                string message = fileNameInDropbox + "(will send parse msg: " + sendParseMsg + ") -  file last modified time: " + lastWriteTimeUtc + " status last time run: " + statusWriter.getLastRunTime();
                                if (_log != null)
                                {
                                    _log.WriteEntry(message, EventLogEntryType.Information);
                                }
                            }
                            else if (_log != null)
                            {
                                _log.WriteEntry("NO TimeStamp check for " + localFilePath, EventLogEntryType.Information);
                            }
                            if (sendParseMsg)
                            {
                                // The parse message is sent inside the try, after the upload. If
                                // sending it throws, the whole upload is retried, and the file is
                                // uploaded again.
                                wsClient.SendParse(config["center"], fileNameInDropbox, splitedDir[1], "dropbox");
                            }
                        }
                        uploaded = true;
                    }
                    // This runs only when the upload did not throw, so upTime records only files
                    // that reached Dropbox.
                    addFileToUploadList(fileNameInDropbox);
                    controlError = null;
                    if (_log != null)
                    {
                        // attempts counts only the failed tries, so a first-try success reports 0.
                        _log.WriteEntry("Done Sending " + localFilePath + " after " + attempts + " attempt. ", EventLogEntryType.Information);
                    }
                }
                catch (Exception exception)
                {
                    controlError = exception;
                    attempts++;
                    string attemptMessage = "Retrying upload (attempt " + attempts + ") " + localFilePath;
                    string message = statusWriter.addError(exception, attemptMessage);

                    if (_log != null)
                    {
                        _log.WriteEntry(message, EventLogEntryType.Warning);
                    }
                    // The wait is 10 s times the attempt number, doubled from the third attempt
                    // on: 10, 20, 60, 80 and 100 s. That is 270 s of waiting before giving up,
                    // because the wait also happens after the fifth failure.
                    Thread.Sleep((10000 * attempts) * (attempts < 3 ? 1 : 2));
                    // Setting uploaded ends the loop after the fifth failure. controlError is
                    // still set, so the method reports failure.
                    uploaded = attempts >= 5;
                }
            } while (!uploaded);

            if (controlError != null)
            {
                if (!errorFree)
                {
                    string attemptMessage = "Unable to upload " + localFilePath;
                    string message = statusWriter.addError(controlError, attemptMessage);
                    if (_log != null)
                    {
                        _log.WriteEntry(message, EventLogEntryType.Error);
                    }
                }
                return false;
            }
            return true;
        }
        /// <summary>
        /// Builds a cache of the Windows Credential Manager entries of type DomainPassword, keyed
        /// by a UNC URI of their target and tied to the Basic scheme.
        /// </summary>
        private CredentialCache getCredsCache()
        {
            CredentialCache credCache = new CredentialCache();
            CredentialSet credentialSet = new CredentialSet();
            credentialSet.Load();
            foreach (var credential in credentialSet)
            {//store your credentials in windows starting with \\, match others excluding, so you can filter
                if (credential.Type == CredentialType.DomainPassword)
                {
                    NetworkCredential nCred = new NetworkCredential(credential.Username, credential.Password);
                    credCache.Add(new Uri("\\\\" + credential.Target), "Basic", nCred);
                }
            }
            return credCache;
        }
        /// <summary>
        /// Replaces a mapped drive letter with its network path from the user's registry section,
        /// "Network\&lt;letter&gt;\RemotePath". A path that has no colon, or whose letter is not
        /// listed there, is returned unchanged.
        /// </summary>
        private String getRealPath(String path)
        {
            if (path.Contains(":"))
            {
                // Example: for "Z:\data", where Network\Z has RemotePath "\\host\share", the
                // result is "\\host\share\data". Only the text between the first and second colon
                // is kept after the letter.
                string[] splitedPath = path.Split(new char[] { ':' });
                string driveLetter = splitedPath[0];
                RegistryKey mapsInRegistry = Registry.CurrentUser.OpenSubKey("Network");
                if (mapsInRegistry != null)
                {
                    string[] netLetters = mapsInRegistry.GetSubKeyNames();
                    for (int i = 0; i < netLetters.Length; i++)
                    {
                        if (netLetters[i] == driveLetter)
                        {
                            using (RegistryKey letterKey = mapsInRegistry.OpenSubKey(netLetters[i]))
                            {
                                object netPath = letterKey.GetValue("RemotePath", path);
                                path = netPath.ToString() + splitedPath[1];
                            }
                        }
                    }
                    mapsInRegistry.Close();
                }
            }
            return path;
        }
        /// <summary>
        /// Lists only the top level of the folder and keeps files whose lower-cased full path
        /// matches validExt. On any failure it logs, records the error, sets Idle and returns null,
        /// which callers read as "folder unavailable".
        /// </summary>
        private List<FileInfo> filterFilesByExt(String path)
        {
            try
            {
                CredentialCache credCache = getCredsCache();
                DirectoryInfo dir = new DirectoryInfo(path);
                FileInfo[] fileList = dir.GetFiles();
                List<FileInfo> filteredFile = new List<FileInfo>();
                var regexOptions = RegexOptions.IgnoreCase;
                foreach (FileInfo file in fileList)
                {
                    if (new Regex(validExt, regexOptions).Matches(file.FullName.ToLower()).Count > 0)
                    {
                        filteredFile.Add(file);
                    }
                }
                return filteredFile;
            }
            catch (Exception e)
            {
                string message = e.Message + " - " + e.Source + " - " + e.StackTrace;
                // A missing directory gets a clearer message, because a dropped network share
                // shows up this way.
                if (e is DirectoryNotFoundException)
                {
                    message = "Unable to find directory: " + path + "  - Posible cause: The specified network name is no longer available. The service will stay in IDDLE mode until the path is available again.";
                }
                if (_log != null)
                {
                    _log.WriteEntry(message, EventLogEntryType.Error);
                }
                statusWriter.addError(message);
                this.status = Enums.UploaderStatuses.Idle;
                return null;
            }
        }
        private IList<Metadata> getFilesUpdatesFor(string version, IList<Metadata> dropboxFiles)
        {
            IList<Metadata> ret = new List<Metadata>();
            string[] versionParts = version.Split(new char[] { '.' });
            bool isNewer = false;
            foreach (Metadata dropboxFile in dropboxFiles)
            {
                if (dropboxFile.IsFolder)
                {
                    // Each folder is listed before its version is compared, so every folder costs
                    // one Dropbox call even when it is not newer. Only the first page of each
                    // folder is read.
                    IList<Metadata> files = Task.Run(() => client.Files.ListFolderAsync(path: dropboxFile.AsFolder.PathLower)).Result.Entries;
                    string[] folderParts = dropboxFile.AsFolder.Name.Split(new char[] { '.' });
                    isNewer = false;
                    for (int index = 0; index < versionParts.Length && index < folderParts.Length; index++)
                    {
                        // A part that is not a number counts as 0.
                        int.TryParse(folderParts[index], out int folderPart);
                        // int.Parse throws if the running version has a part that is not a number.
                        // That exception goes to downloadUpdate's retry loop.
                        int currentPart = int.Parse(versionParts[index]);
                        if (folderPart != currentPart)
                        {
                            isNewer = folderPart > currentPart;
                            break;
                        }
                    }
                    // Files from every newer folder are added. If two newer folders hold the same
                    // name, the later download overwrites the earlier one on disk.
                    if (isNewer)
                    {
                        foreach (Metadata file in files)
                        {
                            if (file.IsFile)
                            {
                                ret.Add(file);
                            }
                        }
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// Compares the file version of LPGUI.exe next to the entry assembly with the version
        /// folders in the Dropbox update folder, and downloads the newer files beside it with a
        /// ".new" suffix. Failures are retried up to 15 times, and the whole file list is
        /// downloaded again on each retry. The pass ends UploadEnabled after downloading files and
        /// Idle otherwise.
        /// </summary>
        public void downloadUpdate(EventLog log)
        {
            _log = log;
            this.status = Enums.UploaderStatuses.Busy;
            string path = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            Console.WriteLine("Downloading to " + path);
            int attempts = 0;
            bool control = false;
            do
            {
                try
                {
                    IList<Metadata> dropboxFiles = Task.Run(() => client.Files.ListFolderAsync(path: "/dorrono-update")).Result.Entries;

                    // A missing executable throws here and is handled like any other failure: it
                    // is retried, not reported directly.
                    FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(Path.Combine(path, "LPGUI.exe"));
                    string version = versionInfo.FileVersion;

                    IList<Metadata> files = getFilesUpdatesFor(version, dropboxFiles);
                    if (files != null && files.Count > 0)
                    {
                        if (log != null)
                        {
                            log.WriteEntry("Downloading update for " + version + " version.");
                        }
                        else
                        {
                            Console.WriteLine("Downloading update for " + version + " version.");
                        }
                        foreach (Metadata dropboxFile in files)
                        {

                            // This overload rethrows, so one failed file sends the whole pass into
                            // the retry path below.
                            DownloadFile(dropboxFile.AsFile, path, ".new");
                        }
                        control = true;
                        this.status = Enums.UploaderStatuses.UploadEnabled;
                    }
                    else
                    {
                        if (_log != null)
                        {
                            _log.WriteEntry("No files to Download.");
                        }
                        control = true;
                        this.status = Enums.UploaderStatuses.Idle;
                    }
                }
                catch (Exception)
                {
                    attempts++;
                    string mesage = "Retrying update (attempt " + attempts + ") ";
                    Console.WriteLine(mesage);
                    if (_log != null)
                    {
                        _log.WriteEntry(mesage, EventLogEntryType.Warning);
                    }
                    // This uses the same backoff as uploads, but the loop stops only after 15
                    // failed attempts. The waits add up to 10 + 20 + 20 × (3 + … + 15) = 2370 s,
                    // about 40 minutes, before the method gives up.
                    Thread.Sleep((10000 * attempts) * (attempts < 3 ? 1 : 2));
                    // Once the attempts are used up, the loop ends with the status set to Idle and
                    // no exception reaches the caller.
                    control = attempts >= 15;
                    if (control)
                    {
                        this.status = Enums.UploaderStatuses.Idle;
                    }
                }
            } while (!control);
        }
    }
}
