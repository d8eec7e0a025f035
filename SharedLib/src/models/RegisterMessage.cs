/*
 * Models the registration message sent when the socket opens. Its token is centerId joined to the
 * date, encrypted by SimpleAES.
 */
namespace SharedLib.models
{
    public class RegisterMessage : Message
    {
        public string token { get; set; }
        public string centerId { get; set; }

        public RegisterMessage(string centerId): base(MSG_REGISTER)
        {
            this.centerId = centerId;
            // The base constructor has already set the date at this point, so the token covers it.
            token = GenerateToken();
        }

        string GenerateToken()
        {
            SimpleAES aes = new SimpleAES();           
            return aes.EncryptToString(centerId + date);
        }
    }
}
