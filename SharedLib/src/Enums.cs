/*
 * Nests the uploader's three status values inside an otherwise empty class.
 */
namespace SharedLib
{
    public class Enums
    {
        public Enums()
        {
        }

        public enum UploaderStatuses { Idle, Busy, UploadEnabled };
    }
}
