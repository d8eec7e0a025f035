/*
 * Models an outgoing parse request naming the center, file, week folder and storage. ToString
 * sends these fields together with type "parse" and the creation date as JSON.
 */
namespace SharedLib.models
{
    public class ParseMessage : Message
    {
        public string centerId { get; set; }
        public string fileName { get; set; }
        public string weekFolder { get; set; }
        public string storage { get; set; }


        public ParseMessage(string centerId, string fileName, string weekFolder, string storage): base(MSG_PARSE)
        {
            this.centerId = centerId;
            this.fileName = fileName;
            this.weekFolder = weekFolder;
            this.storage = storage;
        }
    }
}
