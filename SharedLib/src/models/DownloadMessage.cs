/*
 * Models an incoming download instruction. FromString fills it from JSON through Newtonsoft; the
 * constructor presets type to "download", and JSON fields present in the message then overwrite
 * it.
 */
using Newtonsoft.Json;

namespace SharedLib.models
{
    public class DownloadMessage : Message
    {
        public string fileName { get; set; }
        public string centerId { get; set; }
        public string weekFolder { get; set; }
        public string storage { get; set; }

        public DownloadMessage(): base(MSG_DOWNLOAD)
        {
        }

        public static DownloadMessage FromString(string msg)
        {
            var data = JsonConvert.DeserializeObject<DownloadMessage>(msg); 
            return data;
        }
    }
}
