/*
 * Wraps a Data payload under a property named data.
 */
namespace SharedLib.models
{
    public class Response
    {
        public Data data { get; set; }

        public Response()
        {
        }
    }
}
