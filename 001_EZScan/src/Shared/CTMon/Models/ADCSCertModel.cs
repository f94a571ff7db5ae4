namespace CTMon.Shared.Models
{
    /// <summary>
    /// A certificate issued by an ADCS certificate authority
    /// </summary>
    public class ADCSCertModel
    {
        public string RequestID { get; set; }
        public string RequesterName { get; set; }
        public string CertificateTemplate { get; set; }
        public string Base64Cert { get; set; }
        public List<string> Domains { get; set; } = new();
        public string IssuingCA { get; set; }
        public DateTime NotBefore { get; set; }
    }
}
