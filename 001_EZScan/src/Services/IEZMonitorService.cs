/*
 * Declares the EZMonitor calls the scanner uses: reading an agent's details, and posting CA
 * certificates or scan results for an agent. The posts answer with an APIResultModel.
 */
using CTMon.Shared.Models;
using ScanningLibrary.Models;
using SSHManWeb.Shared.Models;

namespace EZScan.Services
{
    public interface IEZMonitorService
    {
        public Task<InternalAgentModel?> GetAgentDetailsAsync(string agentName, string networkName);
        public Task<APIResultModel> UpdateCACertsAsync(string networkName, string agentId, List<ADCSCertModel> certificates);
        public Task<APIResultModel> UpdateScanResultsAsync(string subscriptionId, string networkName, string agentId, List<ScanResultModel> results);
    }
}
