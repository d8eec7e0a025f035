/*
 * Declares what an uploader exposes: a status property, download and send operations over a
 * directory that log to an event log, and hooks for status, ticks and updates.
 */
using System.Diagnostics;

namespace SharedLib
{
    public interface IUploader
    {
        Enums.UploaderStatuses status { get; set; }
        
        bool DownloadFilesFromDirectory(EventLog log);

        bool SendDirectoryFiles(EventLog log);

        void uploadStatus();

        void initStatus();

        void tickIncrement();

        void downloadUpdate(EventLog log);
    }
}
