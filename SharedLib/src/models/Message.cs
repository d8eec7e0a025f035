/*
 * Base of the socket messages. It stamps each message with its type and with its creation time as
 * Unix seconds, and it serializes the whole object, subclass fields included, to JSON.
 */
using Newtonsoft.Json;
using System;

namespace SharedLib.models
{
    public class Message : EventArgs
    {
        public const string MSG_REGISTER = "register_service";
        public const string MSG_REGISTERED = "registered";
        public const string MSG_RESPONSE = "response";
        public const string MSG_PARSE = "parse";
        public const string MSG_DOWNLOAD = "download";

        public string date { get; set; }
        public string type { get; set; }

        public Message(string type)
        {
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Integer division truncates to whole seconds, so 1.9 s after the epoch gives "1".
            var unixTime = (DateTime.UtcNow.Subtract(epoch).Ticks / TimeSpan.TicksPerSecond);
            date = unixTime.ToString();
            this.type = type;
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }

        public static string GetType(string msg)
        {
            // Only the type field is used; other JSON fields are ignored.
            var data = JsonConvert.DeserializeObject<Message>(msg);            
            return data.type;
        }
    }
}
