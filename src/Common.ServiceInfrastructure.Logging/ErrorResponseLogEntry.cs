/*
 * A request log entry extended with an error's status code, stack trace and tags.
 */
namespace Common.ServiceInfrastructure.Logging
{
    public class ErrorResponseLogEntry : ServiceRequestLogEntry
    {
        public string StackTrace { get; set; }
        public string[] Tags { get; set; }
        public int StatusCode { get; set; }
    }
}
