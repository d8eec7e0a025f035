using System;
using System.IO;
using System.Reflection;
using System.Xml;

namespace SharedLib
{
    /// <summary>
    /// Writes status.xml beside the entry exe for one uploader cycle: the time of the run, the
    /// files uploaded, downloaded and seen in the store, and the errors. Each entry is saved at
    /// once; the previous run's time is read back from the file before it is started anew.
    /// </summary>
    public class StatusWriter
    {
        private string filePath;
        private XmlDocument doc;
        private DateTime lastRunTime;

        public StatusWriter()
        {
            filePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\status.xml";
            doc = new XmlDocument();
            lastRunTime = DateTime.MinValue;
            if (File.Exists(filePath))
            {
                doc.Load(filePath);
                lastRunTime = XmlConvert.ToDateTime(doc.DocumentElement.GetAttribute("runTime"), XmlDateTimeSerializationMode.Utc);
            }

            doc.RemoveAll();
            XmlElement status = doc.CreateElement("status");
            status.SetAttribute("runTime", XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc));
            doc.AppendChild(status);
            doc.Save(filePath);
        }

        public DateTime getLastRunTime()
        {
            return lastRunTime;
        }

        public void addUploadedFile(string file)
        {
            addEntry("uploadedFile", file);
        }

        public void addDownloadFile(string file)
        {
            addEntry("downloadFile", file);
        }

        public void addSourceFile(string file)
        {
            addEntry("sourceFile", file);
        }

        public string addError(Exception e)
        {
            return addError(e, "");
        }

        /// <summary>
        /// Records the context, message and stack trace, e.g. "Retrying upload: Timeout" and the
        /// trace below it, and returns that text for the event log.
        /// </summary>
        public string addError(Exception e, string context)
        {
            string text = (context != "" ? context + ": " : "") + e.Message + Environment.NewLine + e.StackTrace;
            addError(text);
            return text;
        }

        public void addError(string message)
        {
            addEntry("error", message);
        }

        private void addEntry(string name, string value)
        {
            XmlElement entry = doc.CreateElement(name);
            entry.InnerText = value;
            doc.DocumentElement.AppendChild(entry);
            doc.Save(filePath);
        }
    }
}
