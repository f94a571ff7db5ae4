/*
 * Holds one certificate found by a TLS probe: where it answered (host name, IP address and port)
 * and what it states (subject, issuer, alternative names, validity window and thumbprint).
 */
namespace ScanningLibrary.Models
{
    /// <summary>
    /// The certificate an endpoint presented on a port
    /// </summary>
    public class ScanResultModel
    {
        public string Endpoint { get; set; }
        public string IPAddress { get; set; }
        public int Port { get; set; }
        public string Subject { get; set; }
        public string Issuer { get; set; }
        public List<string> Names { get; set; } = new();
        public DateTime NotBefore { get; set; }
        public DateTime NotAfter { get; set; }
        public string Thumbprint { get; set; }
    }
}
