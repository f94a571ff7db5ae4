/*
 * Shapes of ARM list answers. ARMListResultModel is one page of items plus the link to the next
 * page. Each empty subclass fixes the item type for one list, such as subscriptions, key vaults,
 * IoT hubs, provisioning services or role assignments.
 */
namespace SSHCertificatesClientSide.Models
{
    /// <summary>
    /// A page of an ARM list: {"value":[...],"nextLink":"..."}
    /// </summary>
    public class ARMListResultModel<T>
    {
        public List<T> Value { get; set; } = new();
        /// <summary>
        /// Null on the last page; otherwise the URL to request for the next page.
        /// </summary>
        public string? NextLink { get; set; }
    }

    public class SubscriptionValue
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// An ARM resource of a subscription
    /// </summary>
    public class ARMResourceModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Location { get; set; }
    }

    public class AKVResultChild : ARMResourceModel { }

    public class IoTHubResultChild : ARMResourceModel { }

    public class DPSResultChild : ARMResourceModel { }

    public class ARMSubscriptionResultModel : ARMListResultModel<SubscriptionValue> { }

    public class ARMAKVResultModel : ARMListResultModel<AKVResultChild> { }

    public class ARMIoTHubResultModel : ARMListResultModel<IoTHubResultChild> { }

    public class ARMDeviceProvisioningResultModel : ARMListResultModel<DPSResultChild> { }

    public class ARMRBACResponseModel : ARMListResultModel<ARMACLs> { }
}
