/*
 * Agent models. InternalAgentModel is an agent as EZMonitor returns it, with its endpoints.
 * DBInternalAgent copies its settings without the endpoint list. DBInternalEndpointToScan is one
 * host name and IP address, tied to an agent by its ID.
 */
namespace CTMon.Shared.Models
{
    /// <summary>
    /// An agent as EZMonitor describes it, with the endpoints it scans
    /// </summary>
    public class InternalAgentModel
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string NetworkName { get; set; }
        public string IPRange { get; set; }
        public string DNSRange { get; set; }
        /// <summary>
        /// Each entry is one scan target; ScanningManager pairs it with every port.
        /// </summary>
        public List<DBInternalEndpointToScan> Domains { get; set; } = new();
    }

    public class DBInternalAgent
    {
        public DBInternalAgent(InternalAgentModel agent)
        {
            ID = agent.ID;
            Name = agent.Name;
            NetworkName = agent.NetworkName;
            IPRange = agent.IPRange;
            DNSRange = agent.DNSRange;
        }

        public string ID { get; set; }
        public string Name { get; set; }
        public string NetworkName { get; set; }
        public string IPRange { get; set; }
        public string DNSRange { get; set; }
    }

    public class DBInternalEndpointToScan
    {
        /// <summary>
        /// With two public constructors, System.Text.Json uses this parameterless one when the
        /// Domains list is read from JSON.
        /// </summary>
        public DBInternalEndpointToScan() { }

        public DBInternalEndpointToScan(InternalAgentModel agent, string endpoint, string ipAddress)
        {
            AgentID = agent.ID;
            Endpoint = endpoint;
            IPAddress = ipAddress;
        }

        public string AgentID { get; set; }
        public string Endpoint { get; set; }
        public string IPAddress { get; set; }
    }
}
