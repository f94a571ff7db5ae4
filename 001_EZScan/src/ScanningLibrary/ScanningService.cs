/*
 * Probes one host and port for a TLS certificate. It opens a TCP connection, runs a client
 * handshake that accepts any server certificate, and copies that certificate's subject, issuer,
 * alternative names, validity and thumbprint into a ScanResultModel. Socket, I/O, timeout and
 * authentication failures give null instead of throwing.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using CTMon.Shared.Models;
using EZScan.Services;
using ezsshShared.Services;
using ScanningLibrary.Models;

namespace ScanningLibrary.Services
{
    public class ScanningService
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

        public ScanningService(IOutputService output, ConsoleService consoleService, HttpClient httpClient, IEZMonitorService ezMonitor)
        {
        }

        /// <summary>
        /// Connects to the endpoint (host name, else IP) on the port and reads the certificate of a TLS handshake
        /// </summary>
        /// <returns>The certificate found, null for a closed, silent or plain-text port</returns>
        public async Task<ScanResultModel?> ScanEndpointAsync(DBInternalEndpointToScan endpoint, int port)
        {
            // A blank or whitespace Endpoint falls back to IPAddress. Whichever is chosen is also
            // sent as the SNI name in the handshake.
            string host = string.IsNullOrWhiteSpace(endpoint.Endpoint) ? endpoint.IPAddress : endpoint.Endpoint;
            // The timer starts here, so connect and handshake share one five-second budget rather
            // than five seconds each.
            using var timeout = new CancellationTokenSource(Timeout);
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(host, port, timeout.Token);
                // The callback returns true, so expired, self-signed or name-mismatched
                // certificates are still read instead of failing the handshake.
                using var ssl = new SslStream(client.GetStream(), false, (sender, certificate, chain, errors) => true);
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, timeout.Token);
                var certificate = (X509Certificate2)ssl.RemoteCertificate!;
                // Only the first subject-alternative-name extension is read. DNS names come first,
                // then IP addresses as text. A certificate without the extension gets an empty
                // Names list.
                var names = certificate.Extensions.OfType<X509SubjectAlternativeNameExtension>().FirstOrDefault();
                return new ScanResultModel
                {
                    Endpoint = endpoint.Endpoint,
                    IPAddress = endpoint.IPAddress,
                    Port = port,
                    Subject = certificate.Subject,
                    Issuer = certificate.Issuer,
                    Names = names == null ? new() : names.EnumerateDnsNames().Concat(names.EnumerateIPAddresses().Select(ip => ip.ToString())).ToList(),
                    NotBefore = certificate.NotBefore,
                    NotAfter = certificate.NotAfter,
                    Thumbprint = certificate.Thumbprint
                };
            }
            catch (Exception ex) when (ex is SocketException || ex is IOException || ex is OperationCanceledException || ex is System.Security.Authentication.AuthenticationException)
            {
                return null;
            }
        }
    }
}
