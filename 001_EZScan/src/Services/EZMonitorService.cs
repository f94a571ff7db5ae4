/*
 * Client of the EZMonitor REST API. SendAsync builds each request as
 * {base}/api/subscriptions/{subscription}/networks/{network}/agents/{agent}{path}, attaches a
 * bearer token for the configured app id, and throws on any status that is not a success.
 * GetAgentDetailsAsync reads the agent from the JSON answer. The two update calls go through
 * UpdateAsync, which turns the response text or the exception message into an APIResultModel.
 * Every failure is written to the output and returned as null or as Success = false, never thrown.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using CTMon.Shared.Models;
using ezsshShared.Services;
using Microsoft.Azure.Services.AppAuthentication;
using ScanningLibrary.Models;
using SSHManWeb.Shared.Models;

namespace EZScan.Services
{
    /// <summary>
    /// Client of the EZMonitor API; every call carries a bearer token for EZMonitor's application id
    /// </summary>
    public class EZMonitorService : IEZMonitorService
    {
        private readonly IOutputService _output;
        private readonly AzureServiceTokenProvider _tokenProvider;
        private readonly HttpClient _httpClient;
        private readonly string _baseUri;
        private readonly string _appId;
        private readonly string _subscriptionId;

        public EZMonitorService(IOutputService output, AzureServiceTokenProvider tokenProvider, HttpClient httpClient, string baseUri, string appId, string subscriptionId)
        {
            _output = output;
            _tokenProvider = tokenProvider;
            _httpClient = httpClient;
            // Trailing slashes are trimmed so that a base ending in '/' does not produce "//api"
            // in the request URL.
            _baseUri = baseUri.TrimEnd('/');
            _appId = appId;
            _subscriptionId = subscriptionId;
        }

        public async Task<InternalAgentModel?> GetAgentDetailsAsync(string agentName, string networkName)
        {
            try
            {
                HttpResponseMessage response = await SendAsync(HttpMethod.Get, _subscriptionId, networkName, agentName, "", null);
                return await response.Content.ReadFromJsonAsync<InternalAgentModel>();
            }
            catch (Exception ex)
            {
                _output.WriteError(ex);
                return null;
            }
        }

        public Task<APIResultModel> UpdateCACertsAsync(string networkName, string agentId, List<ADCSCertModel> certificates)
        {
            return UpdateAsync(HttpMethod.Put, _subscriptionId, networkName, agentId, "/certificates", certificates);
        }

        public Task<APIResultModel> UpdateScanResultsAsync(string subscriptionId, string networkName, string agentId, List<ScanResultModel> results)
        {
            // Unlike the other two calls, this one uses the caller's subscription id rather than
            // the one given to the constructor.
            return UpdateAsync(HttpMethod.Post, subscriptionId, networkName, agentId, "/scans", results);
        }

        private async Task<APIResultModel> UpdateAsync(HttpMethod method, string subscriptionId, string networkName, string agent, string path, object body)
        {
            try
            {
                HttpResponseMessage response = await SendAsync(method, subscriptionId, networkName, agent, path, body);
                // Success is true for any 2xx answer, since SendAsync has already thrown for all
                // others. Message is the raw response body.
                return new APIResultModel { Success = true, Message = await response.Content.ReadAsStringAsync() };
            }
            catch (Exception ex)
            {
                _output.WriteError(ex);
                return new APIResultModel { Success = false, Message = ex.Message };
            }
        }

        private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string subscriptionId, string networkName, string agent, string path, object? body)
        {
            // Each segment goes through Uri.EscapeDataString, so "net 1" becomes "net%201" and a
            // '/' in a name stays inside its segment. The path is appended as it is and must be
            // empty or start with '/'.
            var request = new HttpRequestMessage(method, $"{_baseUri}/api/subscriptions/{Uri.EscapeDataString(subscriptionId)}/networks/{Uri.EscapeDataString(networkName)}/agents/{Uri.EscapeDataString(agent)}{path}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _tokenProvider.GetAccessTokenAsync(_appId));
            if (body != null)
            {
                request.Content = JsonContent.Create(body);
            }
            HttpResponseMessage response = await _httpClient.SendAsync(request);
            // Throws HttpRequestException for a status outside 2xx; both callers catch it.
            response.EnsureSuccessStatusCode();
            return response;
        }
    }
}
