/*
 * Runs one scan pass. It parses and validates the command-line arguments, builds a logger and an
 * Azure AD token provider, and fetches the agent's endpoint list through `eZMonitor`. It then
 * uploads matching CA certificates, adds DNS host names and expanded IP addresses to that list,
 * and passes the list to `ScanningManager`. Every step writes to one `ConsoleService` and shares
 * the one `endpoints` object, which the later steps extend in place. The order matters: the IP
 * step skips addresses that the DNS step has already added.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography.X509Certificates;
using NetTools;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.ApplicationInsights;
using Microsoft.Extensions.Logging.EventLog;
using EZScan.Managers;
using EZScan.Services;
using CTMon.Shared.Services;
using System.Net;
using Microsoft.Azure.Services.AppAuthentication;
using ezsshShared.Services;
using ScanningLibrary.Services;
using ScanningLibrary.Manager;

namespace EZScan
{
    internal class Program
    {
        static async Task Main(string[] args)
        {

            InputManager inputManager = new InputManager();
            int inputParse = await inputManager.ParseInput(args);
            // A non-zero parse result ends the run before the logger exists.
            if (inputParse != 0) return;

            // The logger can only be built after parsing, because the Application Insights
            // connection string comes from the arguments.
            var logger = CreateLogger(inputManager._appInsights);
            ConsoleService consoleService = new ConsoleService(logger);

            if (!inputManager.ValidateInput(consoleService))
            {
                return;
            }

            AzureServiceTokenProvider azureServiceTokenProvider;
            // Without a certificate subject, the provider uses its default connection chain. With
            // one, it signs in as an app using that certificate.
            if (string.IsNullOrWhiteSpace(inputManager._certCN))
            {
                azureServiceTokenProvider = new AzureServiceTokenProvider(azureAdInstance: "https://login.microsoftonline.com/");
            }
            else
            {
                // The certificate is only looked up to get its thumbprint. The connection string
                // below then points the provider at the CurrentUser store.
                X509Certificate2 certificate = WindowsCertStoreService.GetCertFromWinStoreBySubject(inputManager._certCN);
                if (certificate == null)
                {
                    consoleService.WriteError("Error: Certificate with subject name " + inputManager._certCN + " was not found in user store");
                    return;
                }
                string thumbprint = certificate.Thumbprint;
                azureServiceTokenProvider = new AzureServiceTokenProvider(
                    "RunAs=App;" +
                    $"AppId={inputManager._appID};" +
                    $"TenantId={inputManager._tenantID};" +
                    $"CertificateThumbprint={thumbprint};" +
                    "CertificateStoreLocation=CurrentUser",
                    azureAdInstance: "https://login.microsoftonline.com/");
            }

            HttpClient http = new HttpClient();

            ICAService caService = new CAService(consoleService);
            DNSService dnsService = new DNSService(consoleService);

            // Environment variables, when set, override the built-in service address and app id.
            string baseUri = Environment.GetEnvironmentVariable("EZMONITOR_URI") ?? "https://portal.scanhub.example";
            string appId = Environment.GetEnvironmentVariable("EZMONITOR_APPID") ?? "<app-id>";

            IEZMonitorService eZMonitor = new EZMonitorService(consoleService, azureServiceTokenProvider, http, baseUri, appId, inputManager._subID);

            var scanningService = new ScanningService(consoleService, consoleService, new HttpClient(), eZMonitor);
            var scanningManager = new ScanningManager(consoleService, consoleService, eZMonitor, scanningService);


            consoleService.WriteInformation(@"Getting Domains and IPs to scan");

            var endpoints = await eZMonitor.GetAgentDetailsAsync(inputManager._agentName, inputManager._networkName);

            // A null result means the call failed. An agent that has no domains and two blank
            // ranges has nothing to scan, so it is rejected next.
            if (endpoints == null)
            {
                consoleService.WriteError("There was an error getting the endpoints, please see exception in Application Insights to get more details");
                return;
            }

            if (!endpoints.Domains.Any() && string.IsNullOrWhiteSpace(endpoints.IPRange) && string.IsNullOrWhiteSpace(endpoints.DNSRange))
            {
                consoleService.WriteError("There are no domains or IPs to scan, please check the agent configuration in EZMonitor");
                return;
            }

            if (!string.IsNullOrWhiteSpace(inputManager._caName))
            {
                // The CA name must be in the form "server.fqdn\CA name", so a name without a
                // backslash stops the run.
                if (!inputManager._caName.Contains("\\"))
                {
                    consoleService.WriteError("Error: Please enter a valid CA Name with the format server.fqdn\\CA name");
                    return;
                }


                consoleService.WriteInformation(@"Getting Certificates from " + inputManager._caName);


                var caresult = caService.GetCACerts(inputManager._caName, inputManager._templateNames);
                // GetCACerts returns null when the read failed and an empty list when nothing
                // matched. A failure here is reported, but the scan still goes on.
                if (caresult == null)
                {
                    consoleService.WriteError("There was an error getting CA certificates, please see exception in Application Insights to get more details");
                }
                else if (caresult.Any())
                {
                    consoleService.WriteInformation("Updating EZMonitor certificates");

                    // The upload is sent in batches of 150; for example, 400 certificates make
                    // three calls of 150, 150 and 100. A failed batch is reported and the loop
                    // carries on with the next one.
                    foreach (var chunk in caresult.Chunk(150))
                    {
                        var putResult = await eZMonitor.UpdateCACertsAsync(endpoints.NetworkName, endpoints.ID, chunk.ToList());
                        if (putResult.Success)
                        {
                            consoleService.WriteSuccess("Successfully updated EZMonitor certificates");
                        }
                        else
                        {
                            consoleService.WriteError(putResult.Message);
                        }
                    }
                }

            }

            // Validation runs after the CA upload, so an invalid configuration stops only the DNS,
            // IP and scan steps.
            var validationResult = CTValidationService.ValidateInternalAgent(new CTMon.Shared.Models.DBInternalAgent(endpoints));
            if (!validationResult.Success)
            {
                consoleService.WriteError("Error Invalid Agent Configuration");
                return;
            }

            // DNS lookup needs both a server argument and a DNSRange on the agent.
            if (!string.IsNullOrWhiteSpace(inputManager._dnsServer) && !string.IsNullOrWhiteSpace(endpoints.DNSRange))
            {
                consoleService.WriteInformation("Getting DNS Endpoints from DNS server " + inputManager._dnsServer);
                var dnsresult = dnsService.GetDNSDomains(inputManager._dnsDomain, inputManager._dnsServer);

                if (dnsresult == null)
                {
                    consoleService.WriteError("There was an error getting DNS entries, please see exception in Application Insights to get more details");
                }
                else if (dnsresult.Any())
                {
                    consoleService.WriteInformation("Updating EZMonitor DNS entries");
                    // DNSRange is read as two letters joined by '-', and only the first character
                    // of each side is used. The filter compares characters by code, so case
                    // matters. With "a-m", "db01.corp.local" is kept and "web01.corp.local" is
                    // dropped, and so is any name already listed.
                    string[] ranges = endpoints.DNSRange.Split('-');

                    char firstLetter = ranges[0][0];
                    char lastLetter = ranges[1][0];

                    //Re get DNS results
                    dnsresult = dnsresult.Where(s => s.HostName.Length > 0 && s.HostName[0] >= firstLetter && s.HostName[0] <= lastLetter && !endpoints.Domains.Select(x => x.Endpoint).Contains(s.HostName)).ToList();


                    List<CTMon.Shared.Models.DBInternalEndpointToScan> insert = new List<CTMon.Shared.Models.DBInternalEndpointToScan>();
                    foreach (var res in dnsresult)
                    {
                        // Each DNS hit becomes an endpoint that carries both its host name and its
                        // IPv4 address. This lets the IP step below skip that address.
                        insert.Add(new CTMon.Shared.Models.DBInternalEndpointToScan(endpoints, res.HostName, res.IPAddressToString));
                    }
                    if (insert.Any())
                    {
                        endpoints.Domains.AddRange(insert);
                    }


                }
            }


            if (!string.IsNullOrWhiteSpace(endpoints.IPRange))
            {

                var ips = IPAddressRange.Parse(endpoints.IPRange).AsEnumerable().Select(ip => ip.ToString()).ToArray();

                // Addresses that already appear as an endpoint's IP or as its name are dropped, so
                // no host is scanned twice.
                ips = ips.Where(x => !endpoints.Domains.Select(i => i.IPAddress).Contains(x)).ToArray();
                ips = ips.Where(x => !endpoints.Domains.Select(i => i.Endpoint).Contains(x)).ToArray();

                // Bare addresses are added with an empty host name.
                endpoints.Domains.AddRange(ips.Select(ip => new CTMon.Shared.Models.DBInternalEndpointToScan(endpoints, "", ip)));
            }


            consoleService.WriteInformation(@"Starting scan");

            // The ports argument is split on commas, so "443,8443" becomes two entries.
            await scanningManager.ScanEndpointsAsync(endpoints, inputManager._portsScan.Split(','), inputManager._subID);

            consoleService.WriteInformation(@"Finished scan");
        }

        /// <summary>
        /// The logger comes from a service provider, because the Application Insights and Event Log
        /// providers are registered through the logging builder.
        /// </summary>
        private static ILogger CreateLogger(string appInsightsKey)
        {

            ServiceCollection services = new ServiceCollection();

            services.AddLogging(builder =>
            {
                // The argument is used as a connection string. When it is blank, Application
                // Insights is not added, and on systems other than Windows the logger then has no
                // providers.
                if (!string.IsNullOrWhiteSpace(appInsightsKey))
                {
                    builder.AddApplicationInsights(
                    configureTelemetryConfiguration: (config) => config.ConnectionString = appInsightsKey,
                    configureApplicationInsightsLoggerOptions: (options) => { }
                );
                }
                if (OperatingSystem.IsWindows())
                {
                    builder.AddEventLog();
                }

            });

            var serviceProvider = services.BuildServiceProvider();
            // disposing the providers sends what Application Insights still holds
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => serviceProvider.Dispose();
            // The provider is kept alive until the process exits so that the returned logger stays
            // usable.
            return serviceProvider.GetRequiredService<ILogger<Program>>();
        }

    }

}
