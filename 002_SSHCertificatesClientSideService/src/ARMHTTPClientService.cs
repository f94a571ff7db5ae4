/*
 * Wraps Azure Resource Manager REST calls that list subscriptions, resource groups, Key Vaults,
 * IoT Hubs and provisioning services, read role assignments, start just-in-time access and run
 * Resource Graph queries for SSH endpoints. Every public method funnels its request through
 * SendGetToARM or SendPostToARM, which run SendMessageAsync under the shared retry policy and turn
 * the response or exception into an APIResultModel holding the body text and a success flag. List
 * methods follow each NextLink page until it is blank and log failures rather than throw,
 * returning whatever items were gathered. Role-assignment helpers instead throw with the ARM error
 * message.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Polly;
using Polly.Retry;
using SSHCertificatesClientSide.Models;
using SSHManWeb.Shared.Models;
using SSHManWeb.Shared.Services;
using System.Net;
using System.Text;

namespace SSHCertificatesClientSide.Services
{
    /// <summary>
    /// Holds no per-call state beyond the injected HttpClient, logger and the retry policy built
    /// once in the constructor, so concurrent calls (as in GetScopesUserOwnsAsync and
    /// GetAzureEndpointsAsync) share those three objects.
    /// </summary>
    public class ARMHTTPClientService
    {
        /// <summary>
        /// All ARM requests go out through this client; the code sets no headers or base address
        /// here, so any authorization must already be configured on the injected instance.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Shared by SendGetToARM and SendPostToARM so every GET and POST gets the same retry
        /// rules.
        /// </summary>
        private readonly AsyncRetryPolicy<HttpResponseMessage> _retryPolicy;
        /// <summary>
        /// Every use goes through the null-conditional operator, so a null logger silently drops
        /// error logs instead of throwing.
        /// </summary>
        private readonly ILogger _logger;


        public ARMHTTPClientService(HttpClient httpClient, ILogger<ARMHTTPClientService> logger)
        {
            _logger = logger;
            _httpClient = httpClient;
            // Only these five status codes trigger another attempt; 4xx errors such as 401, 403 or
            // 404 come back on the first try.
            var httpStatusCodesWorthRetrying = new[] {
                HttpStatusCode.RequestTimeout, // 408
                HttpStatusCode.InternalServerError, // 500
                HttpStatusCode.BadGateway, // 502
                HttpStatusCode.ServiceUnavailable, // 503
                HttpStatusCode.GatewayTimeout // 504
            };

            // Retries on HttpRequestException, on a TaskCanceledException seen directly or as an
            // inner exception, or on a listed status code, waiting 2, 4 then 8 seconds: at most
            // four attempts and 14 seconds of waiting. If the last attempt still returns a listed
            // status, that response is handed back; if it still throws, the exception propagates
            // to the caller's catch.
            _retryPolicy = Policy
                .Handle<HttpRequestException>()
                .OrInner<TaskCanceledException>()
                .OrResult<HttpResponseMessage>(r => httpStatusCodesWorthRetrying.Contains(r.StatusCode))
                .WaitAndRetryAsync(new[]
                {
                    TimeSpan.FromSeconds(2),
                    TimeSpan.FromSeconds(4),
                    TimeSpan.FromSeconds(8)
                });

        }

        /// <summary>
        /// Get all the subscriptions the caller can access
        /// </summary>
        /// <returns></returns>
        public async Task<List<SubscriptionValue>> GetSubscriptionsAsync()
        {
            // Created before the try so the method returns an empty or partly filled list, never
            // null, when a call or deserialization fails.
            List<SubscriptionValue> subscriptions = new List<SubscriptionValue>();
            try
            {
                APIResultModel r = await SendGetToARM($"https://management.azure.com/subscriptions?api-version=2020-01-01");
                if (r.Success)
                {
                    // The first page's items are added before the loop so a single-page reply with
                    // a blank NextLink returns just those items.
                    ARMSubscriptionResultModel armSubResult = JsonConvert.DeserializeObject<ARMSubscriptionResultModel>(r.Message)!;
                    //get all subscriptions from results
                    subscriptions.AddRange(armSubResult.Value);
                    //check if more results to extract
                    while (!string.IsNullOrWhiteSpace(armSubResult.NextLink))
                    {
                        // NextLink is used as a full URL, so each later page goes straight to the
                        // address ARM supplied.
                        r = await SendGetToARM(armSubResult.NextLink);
                        if (!r.Success)
                        {
                            // Throwing here jumps to the catch below, which logs and returns the
                            // pages already collected rather than discarding them.
                            throw new Exception(r.Message);
                        }
                        armSubResult = JsonConvert.DeserializeObject<ARMSubscriptionResultModel>(r.Message)!;
                        //get all subscriptions from results
                        subscriptions.AddRange(armSubResult.Value);
                    }
                }
                else
                {
                    // A failed first page ends up in the catch as well, so the caller receives an
                    // empty list plus a log entry.
                    throw new Exception(r.Message);
                }
            }
            catch (Exception err)
            {
                _logger?.LogError(err, "Error getting subscription list");
            }
            return subscriptions;

        }


        /// <summary>
        /// Get all Azure Key Vault in subscription
        /// </summary>
        /// <param name="subID"></param>
        /// <returns></returns>
        public async Task<List<AKVResultChild>> GetSubAKVs(string subID)
        {
            // Same paging pattern as GetSubscriptionsAsync: pages are appended until NextLink is
            // blank, and any failure leaves the items gathered so far.
            List<AKVResultChild> akvs = new List<AKVResultChild>();
            try
            {
                // The generic resources endpoint is filtered by resource type, so only Key Vault
                // resources of the subscription come back; subID is placed into the path as given.
                APIResultModel r = await SendGetToARM($"https://management.azure.com/subscriptions/{subID}/resources?$filter=resourceType eq 'Microsoft.KeyVault/vaults'&api-version=2019-09-01");
                if (r.Success)
                {
                    ARMAKVResultModel armAKVResult = JsonConvert.DeserializeObject<ARMAKVResultModel>(r.Message)!;
                    //get all key vaults from results
                    akvs.AddRange(armAKVResult.Value);
                    //check if more results to extract
                    while (!string.IsNullOrWhiteSpace(armAKVResult.NextLink))
                    {
                        r = await SendGetToARM(armAKVResult.NextLink);
                        if (!r.Success)
                        {
                            throw new Exception(r.Message);
                        }
                        armAKVResult = JsonConvert.DeserializeObject<ARMAKVResultModel>(r.Message)!;
                        //get all key vaults from results
                        akvs.AddRange(armAKVResult.Value);
                    }
                }
                else
                {
                    throw new Exception(r.Message);
                }
            }
            catch (Exception err)
            {
                _logger?.LogError(err, "Error getting subscription list");
            }
            return akvs;

        }

        /// <summary>
        /// Get all IoT Hubs in subscription
        /// </summary>
        /// <param name="subID"></param>
        /// <returns></returns>
        public async Task<List<IoTHubResultChild>> GetSubIoTHubsAsync(string subID)
        {
            // Mirrors the Key Vault listing with the IoT Hub resource type; a failed page stops
            // paging and returns what was read before it.
            List<IoTHubResultChild> iotHubs = new();
            try
            {
                // The api-version differs from the Key Vault listing, but the response is read
                // with the same Value and NextLink shape.
                APIResultModel r = await SendGetToARM($"https://management.azure.com/subscriptions/{subID}/resources?$filter=resourceType eq 'Microsoft.Devices/IotHubs'&api-version=2021-04-01");
                if (r.Success)
                {
                    ARMIoTHubResultModel armIoTHubResult = JsonConvert.DeserializeObject<ARMIoTHubResultModel>(r.Message)!;
                    //get all IotHubs from results
                    iotHubs.AddRange(armIoTHubResult.Value);
                    //check if more results to extract
                    while (!string.IsNullOrWhiteSpace(armIoTHubResult.NextLink))
                    {
                        r = await SendGetToARM(armIoTHubResult.NextLink);
                        if (!r.Success)
                        {
                            throw new Exception(r.Message);
                        }
                        armIoTHubResult = JsonConvert.DeserializeObject<ARMIoTHubResultModel>(r.Message)!;
                        //get all IotHubs from results
                        iotHubs.AddRange(armIoTHubResult.Value);
                    }
                }
                else
                {
                    throw new Exception(r.Message);
                }
            }
            catch (Exception err)
            {
                _logger?.LogError(err, "Error getting IoT Hubs list");
            }
            return iotHubs;

        }

        /// <summary>
        /// Get device provisioning hubs in sub
        /// </summary>
        /// <param name="subID"></param>
        /// <returns></returns>
        public async Task<List<DPSResultChild>> GetSubDPSAsync(string subID)
        {
            // Same paging pattern again, filtered to device provisioning service resources; errors
            // are logged and the partial list returned.
            List<DPSResultChild> provisioningServices = new();
            try
            {
                APIResultModel r = await SendGetToARM($"https://management.azure.com/subscriptions/{subID}/resources?$filter=resourceType eq 'Microsoft.Devices/ProvisioningServices'&api-version=2021-04-01");
                if (r.Success)
                {
                    ARMDeviceProvisioningResultModel armDPSResult = JsonConvert.DeserializeObject<ARMDeviceProvisioningResultModel>(r.Message)!;
                    //get all DPS from results
                    provisioningServices.AddRange(armDPSResult.Value);
                    //check if more results to extract
                    while (!string.IsNullOrWhiteSpace(armDPSResult.NextLink))
                    {
                        r = await SendGetToARM(armDPSResult.NextLink);
                        if (!r.Success)
                        {
                            throw new Exception(r.Message);
                        }
                        armDPSResult = JsonConvert.DeserializeObject<ARMDeviceProvisioningResultModel>(r.Message)!;
                        //get all DPSs from results
                        provisioningServices.AddRange(armDPSResult.Value);
                    }
                }
                else
                {
                    throw new Exception(r.Message);
                }
            }
            catch (Exception err)
            {
                _logger?.LogError(err, "Error getting DPS list");

            }
            return provisioningServices;

        }

        /// <summary>
        /// Finds the subscriptions and resource groups where the given user holds either of two
        /// specific role definitions. It lists subscriptions first, then queries each one
        /// concurrently and concatenates the per-subscription results; no de-duplication happens
        /// across subscriptions.
        /// </summary>
        public async Task<List<ScopeInfoModel>> GetScopesUserOwnsAsync(string userID)
        {
            List<SubscriptionValue> subscription = await GetSubscriptionsAsync();
            List<Task<IEnumerable<ScopeInfoModel>>> tasks = new List<Task<IEnumerable<ScopeInfoModel>>>();



            List<ScopeInfoModel> scopesOwned = new List<ScopeInfoModel>();

            foreach (SubscriptionValue sub in subscription)
            {
                // Tasks start as they are added, so role-assignment lookups for all subscriptions
                // run in parallel against the shared client.
                tasks.Add(GetScopesUserOwnsInsideSubAsync(sub, userID));
            }

            // Task.WhenAll waits for all lookups; since GetScopesUserOwnsInsideSubAsync catches
            // its own errors, one failing subscription does not fail the whole call.
            IEnumerable<ScopeInfoModel>[] outputs = await Task.WhenAll(tasks);
            foreach (IEnumerable<ScopeInfoModel> item in outputs)
            {
                scopesOwned.AddRange(item);
            }





            return scopesOwned;
        }

        /// <summary>
        /// Returns the raw ARM result for role definitions at a scope, so the caller must check
        /// Success and parse Message itself. A blank scope throws before any request is sent.
        /// </summary>
        public async Task<APIResultModel> GetScopeRoles(string scope)
        {
            if (string.IsNullOrWhiteSpace(scope))
            {
                throw new ArgumentNullException("scope cannot be null");
            }
            // The URL is not an interpolated string; the literal {scope} token is swapped by
            // Replace, so scope must start with a slash, for example /subscriptions/{id}.
            APIResultModel r = await SendGetToARM("https://management.azure.com{scope}/providers/Microsoft.Authorization/roleDefinitions/?api-version=2015-07-01".Replace("{scope}", scope));

            return r;
        }

        /// <summary>
        /// Turns the user's role assignments in one subscription into owned scopes. A failure
        /// reading assignments is logged and treated as none, so this method yields an empty
        /// sequence instead of throwing.
        /// </summary>
        private async Task<IEnumerable<ScopeInfoModel>> GetScopesUserOwnsInsideSubAsync(SubscriptionValue sub, string userID)
        {

            List<ARMACLs> scopes;
            int scopeLevel;
            try
            {
                scopes = await GetUserScopeACLs(sub.Id, userID);
            }
            catch (Exception err)
            {
                _logger?.LogError(err, "Error getting scopes");

                scopes = new List<ARMACLs>();
            }
            List<ScopeInfoModel> scopesOwned = new List<ScopeInfoModel>();
            foreach (ARMACLs item in scopes)
            {
                // Counts slash-separated parts: "/subscriptions/abc" splits into "",
                // "subscriptions", "abc" for 3, and "/subscriptions/abc/resourceGroups/rg" gives
                // 5. Any other depth, such as a single resource, is ignored.
                scopeLevel = item.Properties.Scope.Split('/').Length;
                if (scopeLevel == 3)
                {
                    // The role check is a case-insensitive substring match on the role definition
                    // path, so the same definition matches whatever scope prefix ARM puts before
                    // it.
                    if (item.Properties.RoleDefinitionId.Contains("/providers/Microsoft.Authorization/roleDefinitions/8e3af657-a8ff-443c-a75c-2fe8c4bcb635", StringComparison.InvariantCultureIgnoreCase)
                                || item.Properties.RoleDefinitionId.Contains("/providers/Microsoft.Authorization/roleDefinitions/b24988ac-6180-42a0-ab88-20f7382dd24c", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // A matching assignment at subscription level adds the subscription itself
                        // and then every resource group in it, since the role covers them all.
                        scopesOwned.Add(new ScopeInfoModel(sub));
                        try
                        {
                            // A failure listing resource groups is logged but keeps the
                            // subscription entry already added.
                            scopesOwned.AddRange(await GetAllRGsInSub(sub));
                        }
                        catch (Exception err)
                        {
                            _logger?.LogError(err, "Error getting resource groups");
                        }
                    }
                }
                if (scopeLevel == 5)
                {
                    if (item.Properties.RoleDefinitionId.Contains("/providers/Microsoft.Authorization/roleDefinitions/8e3af657-a8ff-443c-a75c-2fe8c4bcb635", StringComparison.InvariantCultureIgnoreCase)
                                || item.Properties.RoleDefinitionId.Contains("/providers/Microsoft.Authorization/roleDefinitions/b24988ac-6180-42a0-ab88-20f7382dd24c", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // A matching assignment at resource-group level adds only that group's
                        // scope string.
                        scopesOwned.Add(new ScopeInfoModel(item.Properties.Scope));

                    }
                }
            }
            // Distinct relies on ScopeInfoModel's own equality to drop repeats, such as a group
            // reached both through a subscription-level and a group-level assignment.
            return scopesOwned.Distinct();
        }

        /// <summary>
        /// Maps every resource group ID from GetSubRGs into a ScopeInfoModel; errors from GetSubRGs
        /// propagate to the caller.
        /// </summary>
        private async Task<List<ScopeInfoModel>> GetAllRGsInSub(SubscriptionValue sub)
        {
            List<ScopeInfoModel> scopesOwned = new List<ScopeInfoModel>();
            List<SubscriptionValue> RGs = await GetSubRGs(sub.Id);
            foreach (string? item in RGs.Select(i => i.Id))
            {
                scopesOwned.Add(new ScopeInfoModel(item));
            }
            return scopesOwned;
        }

        /// <summary>
        /// Reads a single page of resource groups using the subscription result model, whose Value
        /// list also fits resource group entries. subScope must be a path such as
        /// /subscriptions/{id}.
        /// </summary>
        private async Task<List<SubscriptionValue>> GetSubRGs(string subScope)
        {

            ARMError? armError = null;
            ARMSubscriptionResultModel armRGResult = new ARMSubscriptionResultModel();
            try
            {
                APIResultModel r = await SendGetToARM($"https://management.azure.com{subScope}/resourcegroups?api-version=2020-06-01");
                if (r.Success)
                {
                    armRGResult = JsonConvert.DeserializeObject<ARMSubscriptionResultModel>(r.Message)!;

                }
                else
                {
                    // On a non-success reply the body is parsed as an ARM error and thrown after
                    // the try block, so that error is not swallowed by the local catch.
                    armError = JsonConvert.DeserializeObject<ARMError>(r.Message)!;
                }
            }
            catch (Exception err)
            {
                // Exceptions raised inside the try, such as a failed deserialization, are only
                // logged, and the method then returns the Value of the model it started with.
                _logger?.LogError(err, "Error getting resource groups list");

            }
            if (armError != null)
            {
                throw new Exception(armError.Message);
            }
            return armRGResult.Value;
        }

        /// <summary>
        /// Lists role assignments that apply to the user at or under the given scope, throwing with
        /// the ARM error message when ARM rejects the request.
        /// </summary>
        private async Task<List<ARMACLs>> GetUserScopeACLs(string scope, string userID)
        {
            ARMError? armError = null;
            ARMRBACResponseModel armRBACResult = new();
            try
            {
                // Single quotes in userID are doubled to form a valid OData string literal: "o'b"
                // becomes "o''b". A null userID yields an empty literal through the
                // null-conditional call.
                APIResultModel r = await SendGetToARM($"https://management.azure.com{scope}/providers/Microsoft.Authorization/roleAssignments?$filter=assignedTo('{userID?.Replace("'", "''")}')&api-version=2020-04-01-preview");
                if (r.Success)
                {
                    armRBACResult = JsonConvert.DeserializeObject<ARMRBACResponseModel>(r.Message)!;
                }
                else
                {

                    armError = JsonConvert.DeserializeObject<ARMError>(r.Message)!;
                }
            }
            catch (Exception err)
            {
                _logger?.LogError(err, "Error getting user Scopes");

            }
            if (armError != null)
            {
                throw new Exception(armError.Message);
            }
            return armRBACResult.Value;
        }

        /// <summary>
        /// Runs the VM and HDInsight Resource Graph queries for one subscription, optionally
        /// narrowed to a resource group, and returns both raw results. Task.WhenAll keeps request
        /// order, so index 0 holds the VM result and index 1 the HDInsight result.
        /// </summary>
        public async Task<APIResultModel[]> GetAzureEndpointsAsync(string subId, string resourceGroup = null)
        {
            // A subscription ID that FormatCheckerService.IsGuid rejects throws
            // ArgumentNullException before any query is built.
            if (!FormatCheckerService.IsGuid(subId))
            {
                throw new ArgumentNullException("sub Id cannot be empty");
            }
            List<AzureResourceGraphClientRequestModel> azureResourceGraphRequests = BuildGraphRequests(subId, resourceGroup);
            List<Task<APIResultModel>> tasks = new List<Task<APIResultModel>>();
            foreach (AzureResourceGraphClientRequestModel req in azureResourceGraphRequests)
            {
                // Both POSTs start together; each request object is serialized to JSON for the
                // body.
                tasks.Add(SendPostToARM("https://management.azure.com/providers/Microsoft.ResourceGraph/resources?api-version=2019-04-01", JsonConvert.SerializeObject(req)));

            }
            APIResultModel[] generalSSHResult = await Task.WhenAll(tasks);

            return generalSSHResult;
        }



        /// <summary>
        /// Gets the JIT network access policies of the subscription
        /// </summary>
        /// <param name="subId"></param>
        /// <returns></returns>
        public async Task<APIResultModel> GetSubscriptionsJITPolicies(string subId)
        {


            // Same GUID check as GetAzureEndpointsAsync, so the subscription ID is vetted before
            // it is spliced into the URL below.
            if (!FormatCheckerService.IsGuid(subId))
            {
                throw new ArgumentNullException("sub Id cannot be empty");
            }

            // Returns the raw result listing JIT network access policies; the caller parses
            // Message when Success is true.
            APIResultModel arm = await SendGetToARM("https://management.azure.com/subscriptions/{SUBID}/providers/Microsoft.Security/jitNetworkAccessPolicies?api-version=2020-01-01".Replace("{SUBID}", subId));

            return arm;
        }



        /// <summary>
        /// Sends jitTicket to Azure JIT endpoint to enable SSH access for user from network node
        /// </summary>
        /// <param name="jitPolicy"></param>
        /// <param name="jITRequest"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        public async Task<APIResultModel> SendAzureJIT(string jitPolicy, JITRequestModel jITRequest)
        {


            // Both checks run before any request, so a missing policy or request fails fast with
            // ArgumentNullException.
            if (string.IsNullOrEmpty(jitPolicy))
            {
                throw new ArgumentNullException("JIT policyID cannot be null");
            }
            if (jITRequest == null)
            {
                throw new ArgumentNullException("JIT request cannot be null");
            }

            // jitPolicy is a full resource ID starting with a slash, and /initiate is appended to
            // it to ask ARM to open access as described by the serialized request.
            APIResultModel arm = await SendPostToARM("https://management.azure.com{JITID}/initiate?api-version=2020-01-01".Replace("{JITID}", jitPolicy), JsonConvert.SerializeObject(jITRequest));

            return arm;
        }

        /// <summary>
        /// Returns the role assignments set directly at a subscription or resource-group scope,
        /// using the same part count as GetScopesUserOwnsInsideSubAsync: 3 for a subscription, 5
        /// for a group.
        /// </summary>
        public async Task<List<ARMACLs>> GetScopeACLs(string scope)
        {
            int scopeLevel = scope.Split('/').Length;

            // Any other depth throws ArgumentNullException with the accepted formats in its
            // message; a null scope throws NullReferenceException on Split above.
            if (scopeLevel != 3 && scopeLevel != 5)
            {
                throw new ArgumentNullException($"scope {scope}is not properly formated acceptable formats: /subscriptions/{{subGuid}}/resourceGroups/{{RG name}} or /subscriptions/{{subGuid}}");
            }
            ARMError? armError = null;
            ARMRBACResponseModel armRBACResult = new();
            try
            {
                // The atScope() filter limits results to assignments at this scope and above it,
                // leaving out those on child resources.
                APIResultModel r = await SendGetToARM($"https://management.azure.com{scope}/providers/Microsoft.Authorization/roleAssignments?$filter=atScope()&api-version=2015-07-01");
                if (r.Success)
                {
                    armRBACResult = JsonConvert.DeserializeObject<ARMRBACResponseModel>(r.Message)!;

                }
                else
                {
                    armError = JsonConvert.DeserializeObject<ARMError>(r.Message)!;
                }
            }
            catch (Exception err)
            {
                _logger?.LogError(err, "Error getting Scope ACLs");

            }
            if (armError != null)
            {
                throw new Exception(armError.Message);
            }
            return armRBACResult.Value;
        }

        /// <summary>
        /// Never throws for HTTP failures: the body text and IsSuccessStatusCode go into the
        /// result, and exceptions that outlast the retries become Success = false with their
        /// message.
        /// </summary>
        private async Task<APIResultModel> SendGetToARM(string url)
        {
            var apiResult = new APIResultModel();
            try
            {
                var responseMessage = await _retryPolicy.ExecuteAsync(async () =>
            await SendMessageAsync(new HttpRequestMessage(HttpMethod.Get, url)));
                apiResult.Message = await responseMessage.Content.ReadAsStringAsync();
                apiResult.Success = responseMessage.IsSuccessStatusCode;

            }
            catch (Exception err)
            {
                apiResult.Success = false;
                // When the message carries the aggregate wording, the inner exception's message is
                // used instead because it names the actual cause.
                if (err.Message.Contains("One or more errors"))
                {
                    apiResult.Message = err.InnerException.Message;

                }
                else
                {
                    apiResult.Message = err.Message;
                }

            }
            return apiResult;
        }


        /// <summary>
        /// Builds the two Resource Graph requests in a fixed order, VM first and HDInsight second,
        /// which GetAzureEndpointsAsync's result order follows.
        /// </summary>
        private List<AzureResourceGraphClientRequestModel> BuildGraphRequests(string subId, string? resourceGroup)
        {

            var actions = new List<AzureResourceGraphClientRequestModel>() { BuildVMGraphRequest(subId, resourceGroup), BuildHDInsightGraphRequest(subId, resourceGroup) };
            return actions;
        }

        /// <summary>
        /// Backslashes are escaped before quotes; reversing the order would double the backslash
        /// just added for a quote. Example: "rg'1" becomes "rg\'1", and "a\b" becomes "a\\b".
        /// </summary>
        private static string EscapeKqlString(string value)
        {
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        private static AzureResourceGraphClientRequestModel BuildVMGraphRequest(string subId, string? resourceGroup)
        {
            AzureResourceGraphClientRequestModel graphClientRequestModel = new AzureResourceGraphClientRequestModel();

            graphClientRequestModel.Subscriptions.Add(subId);
            // Only null skips the filter; an empty string still adds a resourceGroup match against
            // an empty name.
            if (resourceGroup is not null)
            {
                // The placeholder sits inside the first where clause, so the inserted "and
                // resourceGroup =~ '...'" extends that clause with a case-insensitive group match.
                // The query keeps Linux VMs, takes the primary NIC and its primary IP
                // configuration, joins the public IP address and FQDN, and projects vmId, vmName,
                // OSType, publicIpAddress, fqdn and location.
                graphClientRequestModel.Query = @"Resources | where type =~ 'microsoft.compute/virtualmachines' $RESOURCEGROUPSTATEMENT$ | extend nics=array_length(properties.networkProfile.networkInterfaces),     OSType = tostring(properties.storageProfile.osDisk.osType)    | mv-expand nic=properties.networkProfile.networkInterfaces     | where nics == 1 or nic.properties.primary =~ 'true' or isempty(nic)     | project vmId = id, vmName = name, location, vmSize=tostring(properties.hardwareProfile.vmSize),     nicId = tostring(nic.id) , OSType    | where OSType =~ 'Linux'    | join kind=leftouter (Resources     | where type =~ 'microsoft.network/networkinterfaces'      | extend ipConfigsCount=array_length(properties.ipConfigurations)     | mv-expand ipconfig=properties.ipConfigurations      | where ipConfigsCount == 1 or ipconfig.properties.primary =~ 'true'     | project nicId = id, publicIpId = tostring(ipconfig.properties.publicIPAddress.id))on nicId    | project-away nicId1    | summarize by vmId, vmName, location, vmSize, nicId, publicIpId, OSType    | join kind=leftouter (    Resources        | where type =~ 'microsoft.network/publicipaddresses'        | project publicIpId = id, publicIpAddress = properties.ipAddress,     fqdn = properties.dnsSettings.fqdn)on publicIpId    | project-away publicIpId1    | project vmId, vmName,  OSType, publicIpAddress, fqdn, location"
                    .Replace("$RESOURCEGROUPSTATEMENT$", $" and resourceGroup =~ '{EscapeKqlString(resourceGroup)}' ");

            }
            else
            {
                // With no group the placeholder is removed, so the same query covers the whole
                // subscription.
                graphClientRequestModel.Query = @"Resources | where type =~ 'microsoft.compute/virtualmachines' $RESOURCEGROUPSTATEMENT$ | extend nics=array_length(properties.networkProfile.networkInterfaces),     OSType = tostring(properties.storageProfile.osDisk.osType)    | mv-expand nic=properties.networkProfile.networkInterfaces     | where nics == 1 or nic.properties.primary =~ 'true' or isempty(nic)     | project vmId = id, vmName = name, location, vmSize=tostring(properties.hardwareProfile.vmSize),     nicId = tostring(nic.id) , OSType    | where OSType =~ 'Linux'    | join kind=leftouter (Resources     | where type =~ 'microsoft.network/networkinterfaces'      | extend ipConfigsCount=array_length(properties.ipConfigurations)     | mv-expand ipconfig=properties.ipConfigurations      | where ipConfigsCount == 1 or ipconfig.properties.primary =~ 'true'     | project nicId = id, publicIpId = tostring(ipconfig.properties.publicIPAddress.id))on nicId    | project-away nicId1    | summarize by vmId, vmName, location, vmSize, nicId, publicIpId, OSType    | join kind=leftouter (    Resources        | where type =~ 'microsoft.network/publicipaddresses'        | project publicIpId = id, publicIpAddress = properties.ipAddress,     fqdn = properties.dnsSettings.fqdn)on publicIpId    | project-away publicIpId1    | project vmId, vmName,  OSType, publicIpAddress, fqdn, location"
                    .Replace("$RESOURCEGROUPSTATEMENT$", "");
            }

            return graphClientRequestModel;
        }

        private static AzureResourceGraphClientRequestModel BuildHDInsightGraphRequest(string subId, string? resourceGroup)
        {
            AzureResourceGraphClientRequestModel graphClientRequestModel = new AzureResourceGraphClientRequestModel();

            graphClientRequestModel.Subscriptions.Add(subId);
            if (resourceGroup is not null)
            {
                // Keeps only the SSH connectivity endpoint of each HDInsight cluster and returns
                // its location as both publicIpAddress and fqdn, giving the same column names as
                // the VM query so callers can read both results alike.
                graphClientRequestModel.Query = @"resources | where  type == 'microsoft.hdinsight/clusters' $RESOURCEGROUPSTATEMENT$ | extend  conectivity=(properties.connectivityEndpoints), OSType=tostring(properties.osType)  | mvexpand conectivity  | extend conectivitytype=(conectivity.name) | where conectivitytype=='SSH' | extend publicIpAddress=(conectivity.location) | project vmId = id, vmName = name, OSType, publicIpAddress, fqdn=publicIpAddress, location"
                    .Replace("$RESOURCEGROUPSTATEMENT$", $" and resourceGroup =~ '{EscapeKqlString(resourceGroup)}' ");

            }
            else
            {
                graphClientRequestModel.Query = @"resources | where  type == 'microsoft.hdinsight/clusters' $RESOURCEGROUPSTATEMENT$ | extend  conectivity=(properties.connectivityEndpoints), OSType=tostring(properties.osType)  | mvexpand conectivity  | extend conectivitytype=(conectivity.name) | where conectivitytype=='SSH' | extend publicIpAddress=(conectivity.location) | project vmId = id, vmName = name, OSType, publicIpAddress, fqdn=publicIpAddress, location"
                    .Replace("$RESOURCEGROUPSTATEMENT$", "");
            }

            return graphClientRequestModel;
        }

        /// <summary>
        /// POST counterpart of SendGetToARM with the same retry and error mapping; the JSON payload
        /// is sent as UTF-8 application/json.
        /// </summary>
        private async Task<APIResultModel> SendPostToARM(string url, string jsonPayload)
        {
            var apiResult = new APIResultModel();
            try
            {
                // The content is rebuilt with the message on each attempt, since a sent request
                // and its content cannot be reused.
                var responseMessage = await _retryPolicy.ExecuteAsync(async () =>
            await SendMessageAsync(new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json")
            }));
                apiResult.Message = await responseMessage.Content.ReadAsStringAsync();
                apiResult.Success = responseMessage.IsSuccessStatusCode;

            }
            catch (Exception err)
            {
                apiResult.Success = false;
                if (err.Message.Contains("One or more errors"))
                {
                    apiResult.Message = err.InnerException.Message;

                }
                else
                {
                    apiResult.Message = err.Message;
                }

            }
            return apiResult;


        }


        /// <summary>
        /// Single point through which the retry policy's attempts reach the HttpClient; the
        /// response is returned as-is for the policy to judge by status code.
        /// </summary>
        private async Task<HttpResponseMessage> SendMessageAsync(HttpRequestMessage requestMessage)
        {
            return await _httpClient.SendAsync(requestMessage);
        }

    }
}
