/*
 * Outcome of an API call: a success flag plus a message or response text.
 */
namespace SSHManWeb.Shared.Models
{
    public class APIResultModel
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
