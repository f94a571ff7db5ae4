/*
 * Lists the A records of one DNS zone by running a PowerShell script against a given DNS server.
 * It parses the JSON output into `DNSResultModel` entries whose host names are made fully
 * qualified.
 */
using EZScan.Managers;
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;
using CTMon.Shared.Models;
using System.Text.Json;
using ezsshShared.Services;

namespace EZScan.Services
{
    public class DNSService
    {
        private readonly IOutputService _consoleService;

        public DNSService(IOutputService consoleService)
        {
            _consoleService = consoleService;
        }

        /// <summary>
        /// Returns an empty list when the script reports an error, and null when an exception is
        /// thrown. The caller treats null as a failure and an empty list as having nothing to add.
        /// </summary>
        public List<DNSResultModel>? GetDNSDomains(string windowsDomain, string dnsServer)
        {

            // Single quotes are doubled because that is how PowerShell escapes them inside
            // single-quoted strings. Wrapping the records in @() makes ConvertTo-Json produce an
            // array even when there is only one record.
            string script = @"Import-Module DnsServer
$DNSServer = '" + dnsServer?.Replace("'", "''") + @"'
$DomainName = '" + windowsDomain?.Replace("'", "''") + @"'
$Zones = @(Get-DnsServerZone -ComputerName $DNSServer)
ForEach ($Zone in $Zones) {
    if($Zone.ZoneName -eq $DomainName){
	    ConvertTo-Json -InputObject @($Zone | Get-DnsServerResourceRecord -RRType 'A' -ComputerName $DNSServer | Select-Object -Property HostName -ExpandProperty RecordData | Select-Object -Property HostName  -ExpandProperty IPv4Address | Select-Object -Property HostName, IPAddressToString) }}";

            List<DNSResultModel>? hosts = new List<DNSResultModel>();

            try
            {
                string result = TerminalService.RunPowerShell(script, true, _consoleService, true);

                if (result.StartsWith("Error:"))
                {
                    if (result.Contains("was not loaded because no valid module file was found in any module directory."))
                    {
                        _consoleService.WriteError("RSAT-DNS-Server is not installed please run 'Add-WindowsFeature RSAT-DNS-Server' from an elevated command line");
                    }
                    else
                    {
                        _consoleService.WriteError(result);
                    }
                    return hosts;
                }

                hosts = JsonSerializer.Deserialize<List<DNSResultModel>>(result);
                if (hosts == null){
                    hosts = new List<DNSResultModel>();
                }

                // Removes the zone apex record "@" and the DomainDnsZones and ForestDnsZones
                // entries.
                hosts.RemoveAll(i => i.HostName.Equals("@") || i.HostName.Equals("DomainDnsZones") || i.HostName.Equals("ForestDnsZones"));

                foreach (var host in hosts)
                {
                    // Appends the zone name to each host, so "web01" in "corp.local" becomes
                    // "web01.corp.local".
                    host.HostName = host.HostName + "." + windowsDomain;
                }
            }
            catch (Exception ex)
            {
                _consoleService.WriteError(ex);
                return null;
            }
            return hosts;
        }
    }


}
