/*
 * Holds a response payload: a user type, a success flag and a center id.
 */
namespace SharedLib.models
{
    public class Data
    {
        public int userType { get; set; }
        public bool success { get; set; }
        public string centerId { get; set; }

        public Data() { }
    }
}
