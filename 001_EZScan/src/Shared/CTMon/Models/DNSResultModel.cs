namespace CTMon.Shared.Models
{
    /// <summary>
    /// An A record as the DNS script prints it
    /// </summary>
    public class DNSResultModel
    {
        public string HostName { get; set; }
        public string IPAddressToString { get; set; }
    }
}
