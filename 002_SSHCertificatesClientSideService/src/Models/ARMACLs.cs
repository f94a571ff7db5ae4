namespace SSHCertificatesClientSide.Models
{
    public class ARMACLs
    {
        public string Id { get; set; }
        public ARMACLProperties Properties { get; set; }
    }

    public class ARMACLProperties
    {
        public string Scope { get; set; }
        public string RoleDefinitionId { get; set; }
        public string PrincipalId { get; set; }
    }

    /// <summary>
    /// A scope (subscription or resource group id); two models of one scope are equal
    /// </summary>
    public record ScopeInfoModel(string Scope)
    {
        public ScopeInfoModel(SubscriptionValue subscription) : this(subscription.Id) { }
    }

    /// <summary>
    /// ARM error body: {"error":{"code":"...","message":"..."}}
    /// </summary>
    public class ARMError
    {
        public ARMErrorDetail Error { get; set; }
        public string? Message => Error?.Message;
    }

    public class ARMErrorDetail
    {
        public string Code { get; set; }
        public string Message { get; set; }
    }
}
