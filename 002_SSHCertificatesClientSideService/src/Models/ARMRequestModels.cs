/*
 * Request bodies for Resource Graph queries and JIT access requests. The attribute makes
 * Newtonsoft.Json write camelCase names, so VirtualMachines goes out as virtualMachines and
 * AllowedSourceAddressPrefix as allowedSourceAddressPrefix.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace SSHCertificatesClientSide.Models
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class AzureResourceGraphClientRequestModel
    {
        /// <summary>
        /// The bare subscription ids the query runs over.
        /// </summary>
        public List<string> Subscriptions { get; set; } = new();
        public string Query { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class JITRequestModel
    {
        public List<JITVirtualMachineModel> VirtualMachines { get; set; } = new();
        public string Justification { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class JITVirtualMachineModel
    {
        public string Id { get; set; }
        public List<JITPortModel> Ports { get; set; } = new();
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class JITPortModel
    {
        public int Number { get; set; }
        /// <summary>
        /// An ISO 8601 duration, such as "PT1H" for one hour.
        /// </summary>
        public string Duration { get; set; }
        public string AllowedSourceAddressPrefix { get; set; }
    }
}
