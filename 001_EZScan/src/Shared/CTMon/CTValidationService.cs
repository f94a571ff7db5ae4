/*
 * Checks an agent's settings and reports the first problem it finds. The checks run in order:
 * missing names, then a malformed DNS range, then an IP range that cannot be parsed.
 */
using System.Text.RegularExpressions;
using CTMon.Shared.Models;
using NetTools;
using SSHManWeb.Shared.Models;

namespace CTMon.Shared.Services
{
    public static class CTValidationService
    {
        /// <summary>
        /// Checks an agent's configuration: name and network, DNS range "a-z", IP range
        /// </summary>
        public static APIResultModel ValidateInternalAgent(DBInternalAgent agent)
        {
            string? error = null;
            if (string.IsNullOrWhiteSpace(agent.Name) || string.IsNullOrWhiteSpace(agent.NetworkName))
            {
                error = "Agent name and network name are required";
            }
            else if (!string.IsNullOrWhiteSpace(agent.DNSRange) && !Regex.IsMatch(agent.DNSRange, "^[A-Za-z]-[A-Za-z]$"))
            {
                // The range must be exactly one letter, a dash and one letter: "a-m" passes, while
                // "aa-z" and "a - z" fail. A blank range skips the check.
                error = $"DNS range {agent.DNSRange} must be two letters joined by '-'";
            }
            else if (!string.IsNullOrWhiteSpace(agent.IPRange) && !IPAddressRange.TryParse(agent.IPRange, out _))
            {
                error = $"IP range {agent.IPRange} is not valid";
            }
            // Success is true only when no check has set an error.
            return new APIResultModel { Success = error == null, Message = error ?? "Agent configuration is valid" };
        }
    }
}
