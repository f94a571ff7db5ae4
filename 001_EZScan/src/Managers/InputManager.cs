/*
 * Turns command-line arguments into the settings EZScan runs with and checks that they fit
 * together. ParseInput builds System.CommandLine options for the CA, DNS, Azure identity, ports
 * and agent details, and its handler copies every bound value into the public properties through
 * GetInputs. ValidateInput is meant to run afterwards: it rejects half-given DNS or
 * app-authentication pairs, then fills in and normalizes the port list in place. The properties
 * are the state the two steps share.
 */
using ezsshShared.Helpers;
using ezsshShared.Services;
using System.CommandLine;
using System.Text.RegularExpressions;

namespace EZScan.Managers
{
    public class InputManager
    {
        /// <summary>
        /// Each property is written by GetInputs when the command handler runs, so all of them stay
        /// null if parsing fails or only help or version is shown; ValidatePorts later rewrites
        /// _portsScan.
        /// </summary>
        public string _dnsServer { get; set; }
        public string _caName { get; set; }
        public string _appInsights { get; set; }
        public string _templateNames { get; set; }
        public string _tenantID { get; set; }
        public string _subID { get; set; }
        public string _certCN { get; set; }
        public string _appID { get; set; }
        public string _portsScan { get; set; }
        public string _dnsDomain { get; set; }
        public string _agentName { get; set; }
        public string _networkName { get; set; }

        //Parse the inputs and set the public properties
        //Returns the exit code of the command invocation, or 1 when it only showed help or version
        public async Task<int> ParseInput(string[] args)
        {
            var caOption = CreateCAOption();
            var templatesOption = CreateTemplateOption();
            var dnsServerOption = CreateDNSOption();
            var tenantOption = CreateTenantOption();
            var subIDOption = CreateSubIDOption();
            var certSubOption = CreateCertSubOption();
            var azAppOption = CreateAZAppOption();
            var dnsDomain = CreateDNSDomainOption();
            var ports = CreatePortsOption();
            var appInsightsOption = CreateAppInsightsOption();
            var agentNameOption = CreateAgentNameOption();
            var networkNameOption = CreateNetworkNameOption();

            var rootCommand = new RootCommand("")
            {
                caOption
            };
            rootCommand.Description = "EZScan will scan your endpoints specified in EZMonitor. EZScan can also scan your ADCS CAs and your Active Directory DNS to find new endpoints to scan";
            rootCommand.AddOption(templatesOption);
            rootCommand.AddOption(dnsServerOption);
            rootCommand.AddOption(tenantOption);
            rootCommand.AddOption(subIDOption);
            rootCommand.AddOption(certSubOption);
            rootCommand.AddOption(azAppOption);
            rootCommand.AddOption(ports);
            rootCommand.AddOption(dnsDomain);
            rootCommand.AddOption(appInsightsOption);
            rootCommand.AddOption(agentNameOption);
            rootCommand.AddOption(networkNameOption);

            // Values bind by position: the lambda parameters line up with the trailing option list
            // in that order, not the order the options were added, so reordering one list without
            // the other silently swaps values.
            rootCommand.SetHandler( (ca, dnsServer, template, appInsightsKey, tenantID, subID, certCN, appID, ports, dnsDomain, agentName, networkName) =>
            {
                GetInputs(ca, dnsServer, template, appInsightsKey, tenantID, subID, certCN, appID, ports,dnsDomain, agentName, networkName);
            }, caOption, dnsServerOption, templatesOption, appInsightsOption, tenantOption, subIDOption,
               certSubOption, azAppOption, ports, dnsDomain, agentNameOption, networkNameOption);

            // InvokeAsync parses args, reports parse errors such as a missing required option, and
            // runs the handler only when parsing succeeds.
            int exitCode = await rootCommand.InvokeAsync(args);
            // help and version don't run the handler, so the required tenant stays unset
            return exitCode == 0 && _tenantID == null ? 1 : exitCode;
        }

        public bool ValidateInput(IOutputService consoleService)
        {
            // Both DNS settings must be given or both left empty; comparing the two emptiness
            // checks works as an exclusive-or. Example: -dns set with -domain empty gives false !=
            // true, so the input is rejected, while both empty passes.
            if (string.IsNullOrWhiteSpace(_dnsServer) != string.IsNullOrWhiteSpace(_dnsDomain))
            {
                consoleService.WriteError("Error: DNS server and DNS zone are required for a DNS Scan");
                return false;
            }

            // The same pairing rule applies to app authentication: an app ID without a certificate
            // subject, or the reverse, fails, and both empty passes.
            if (string.IsNullOrWhiteSpace(_appID) != string.IsNullOrWhiteSpace(_certCN))
            {
                consoleService.WriteError("Error: Both app ID and certificate subject name are required for app authentication");
                return false;
            }
            // Ports are checked last, so an early return above leaves _portsScan unnormalized.
            return ValidatePorts(consoleService);
        }

        /// <summary>
        /// Normalizes _portsScan in place as a side effect, so callers should read the port list
        /// only after ValidateInput has returned true.
        /// </summary>
        private bool ValidatePorts(IOutputService consoleService)
        {
            // Default ports
            if (string.IsNullOrWhiteSpace(_portsScan))
            {
                // Covers an empty or whitespace value, such as an explicit empty -p, which the
                // option default does not replace; the list matches the one in CreatePortsOption.
                _portsScan = "25,80,110,443,465,563,587,636,990,989,992,993,995,1433,2484,27017,3306,3389,5432,6514,6697,8080,8443,8883,9200,9999";
            }

            // Whitespace is stripped before splitting, so "80, 443" becomes "80,443" and then the
            // entries "80" and "443".
            _portsScan = Regex.Replace(_portsScan, @"\s+", "");

            var ports = _portsScan.Split(',');

            var portsAreOk = true;
            // Every entry is checked and each bad one is reported, rather than stopping at the
            // first. An empty entry from "80,,443" or a trailing comma fails TryParse, while "0"
            // and "70000" fail the 1 to 65535 range check.
            foreach (var port in ports)
            {
                if(!int.TryParse(port, out var portNumber) || portNumber < 1 || portNumber > 65535)
                {
                    var errorMessage = $"Error: {port} is not a valid port number";
                    consoleService.WriteError(errorMessage);
                    portsAreOk = false;
                }
            }

            return portsAreOk;
        }

        /// <summary>
        /// Called only from the command handler; its parameter order follows the SetHandler lambda,
        /// not the order of the properties.
        /// </summary>
        private void GetInputs(string ca, string dnsServer, string template, string appInsightsKey, string tenantID, string subID, string certCN, string appID, string ports, string dnsDomain, string agentName, string networkName)
        {
            _caName = ca;
            _dnsServer = dnsServer;
            _appInsights = appInsightsKey;
            _templateNames = template;
            _tenantID = tenantID;
            _subID = subID;
            _certCN = certCN;
            _appID = appID;
            _portsScan = ports;
            _dnsDomain = dnsDomain;
            _agentName = agentName;
            _networkName = networkName;
        }

        private Option<string> CreateCAOption()
        {
            // Without a default, _caName stays null when --ca is omitted.
            var caOption = new Option<string>(new[] { "--ca", "-ca" }, "CA Name, if Empty Certificates will not be pulled from CA")
            {
                IsRequired = false
            };

            return caOption;
        }

        private Option<string> CreateTemplateOption()
        {
            // "*" is passed on when -t is omitted.
            var templatesOption = new Option<string>(new[] { "--templates", "-t" }, getDefaultValue: () => { return "*"; }, description: "Templates to get certificates for, if empty, all CA certificates will be returned")
            {
                IsRequired = false
            };
            return templatesOption;
        }

        private Option<string> CreateDNSOption()
        {
            // With an empty default, an omitted -dns reads as empty, which ValidateInput accepts
            // only if the DNS domain is empty too.
            var dnsServerOption = new Option<string>(new[] { "--DNSServer", "-dns" }, getDefaultValue: () => { return ""; }, description: "DNS server to query, If empty, DNS will not be queried")
            {
                IsRequired = false
            };

            return dnsServerOption;
        }

        private Option<string> CreateDNSDomainOption()
        {
            var dnsZoneOption = new Option<string>(new[] { "--DNSDomain", "-domain" }, getDefaultValue: () => { return ""; }, description: "DNS Zone to query from DNS server")
            {
                IsRequired = false
            };
            return dnsZoneOption;
        }

        private Option<string> CreateTenantOption()
        {
            // Tenant and subscription have no default; ParseInput relies on the tenant being
            // required to tell a real run from help or version output.
            var tenant = new Option<string>(new[] { "--tenant", "-azt" }, description: "Azure Tenant where EZMonitor is registered")
            {
                IsRequired = true
            };
            return tenant;
        }

        private Option<string> CreateSubIDOption()
        {
            var subIDVal = new Option<string>(new[] { "--subscriptionID", "-sub" }, description: "EZMonitor Subscription ID")
            {
                IsRequired = true
            };

            return subIDVal;
        }

        private Option<string> CreateCertSubOption()
        {
            var certSubVal = new Option<string>(new[] { "--certificate", "-cert" }, description: "Certificate subject Name for Azure App Authentication. If no certificate is provided, EZScan will try to use your AZ CLI identity.")
            {
                IsRequired = false
            };

            return certSubVal;
        }

        private Option<string> CreateAZAppOption()
        {
            var azAppOption = new Option<string>(new[] { "--appid", "-app" }, description: "Azure Application ID, this is required if using application authentication.")
            {
                IsRequired = false
            };

            return azAppOption;
        }

        private Option<string> CreatePortsOption()
        {
            // The same default list is repeated in ValidatePorts; changing one without the other
            // makes the ports scanned depend on whether -p was omitted or given empty.
            var portsOption = new Option<string>(new[] { "--ports", "-p" }, getDefaultValue: () => { return "25,80,110,443,465,563,587,636,990,989,992,993,995,1433,2484,27017,3306,3389,5432,6514,6697,8080,8443,8883,9200,9999"; }, "Ports to scan")
            {
                IsRequired = true
            };

            return portsOption;
        }

        private Option<string> CreateAppInsightsOption()
        {
            var appInsightsOption = new Option<string>(new[] { "--appInsights", "-ai" }, getDefaultValue: () => { return ""; }, description: "Application Insights Connection string")
            {
                IsRequired = false
            };

            return appInsightsOption;
        }

        private Option<string> CreateAgentNameOption()
        {
            var agentNameOption = new Option<string>(new[] { "--agentName", "-a" }, getDefaultValue: () => { return ""; }, description: "Agent Name")
            {
                IsRequired = true
            };

            return agentNameOption;
        }

        private Option<string> CreateNetworkNameOption()
        {
            var networkNameOption = new Option<string>(new[] { "--networkName", "-n" }, getDefaultValue: () => { return ""; }, description: "Network Name in EZMonitor")
            {
                IsRequired = true
            };

            return networkNameOption;
        }
    }
}
