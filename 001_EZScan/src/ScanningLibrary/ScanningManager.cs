/*
 * Scans all of an agent's endpoints and reports the certificates it finds. Each entry of
 * agent.Domains is paired with each port, and ScanningService probes the pairs with at most 64 in
 * flight. Each certificate returned is printed and collected. Once every probe has finished, the
 * list is posted to EZMonitor and the outcome of the upload is printed.
 */
using System.Collections.Concurrent;
using CTMon.Shared.Models;
using EZScan.Services;
using ezsshShared.Services;
using ScanningLibrary.Models;
using ScanningLibrary.Services;

namespace ScanningLibrary.Manager
{
    public class ScanningManager
    {
        private readonly IOutputService _output;
        private readonly IEZMonitorService _ezMonitor;
        private readonly ScanningService _scanningService;

        public ScanningManager(IOutputService output, ConsoleService consoleService, IEZMonitorService ezMonitor, ScanningService scanningService)
        {
            _output = output;
            _ezMonitor = ezMonitor;
            _scanningService = scanningService;
        }

        /// <summary>
        /// Scans every endpoint of the agent on every port, prints the certificates found and sends them to EZMonitor
        /// </summary>
        public async Task ScanEndpointsAsync(InternalAgentModel agent, string[] ports, string subscriptionId)
        {
            // A ConcurrentBag is used because the probe bodies add results from many threads at
            // once. Its order does not follow the order of the targets.
            var results = new ConcurrentBag<ScanResultModel>();
            // Example: two endpoints and ports {"443", "8443"} give four targets. The query is
            // lazy, so int.Parse runs while Parallel.ForEachAsync enumerates it. A port that is
            // not a number then throws FormatException out of the whole scan.
            var targets = agent.Domains.SelectMany(endpoint => ports.Select(port => (endpoint, port: int.Parse(port))));
            await Parallel.ForEachAsync(targets, new ParallelOptions { MaxDegreeOfParallelism = 64 }, async (target, cancel) =>
            {
                ScanResultModel? result = await _scanningService.ScanEndpointAsync(target.endpoint, target.port);
                if (result != null)
                {
                    results.Add(result);
                    _output.WriteSuccess($"{(string.IsNullOrEmpty(result.Endpoint) ? "" : result.Endpoint + " ")}{result.IPAddress}:{result.Port} {result.Subject} issued by {result.Issuer}, names: {string.Join(", ", result.Names)}, valid {result.NotBefore:u} to {result.NotAfter:u}, thumbprint {result.Thumbprint}");
                }
            });
            _output.WriteInformation($"Found {results.Count} certificates on {agent.Domains.Count} endpoints");

            var sent = await _ezMonitor.UpdateScanResultsAsync(subscriptionId, agent.NetworkName, agent.ID, results.ToList());
            if (sent.Success)
            {
                _output.WriteSuccess("Successfully sent scan results to EZMonitor");
            }
            else
            {
                _output.WriteError(sent.Message);
            }
        }
    }
}
