/*
 * True when Guid.TryParse accepts the value; false otherwise, including for null.
 */
namespace SSHManWeb.Shared.Services
{
    public static class FormatCheckerService
    {
        public static bool IsGuid(string value)
        {
            return Guid.TryParse(value, out _);
        }
    }
}
