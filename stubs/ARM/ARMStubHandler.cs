// Stand-in for Azure Resource Manager (https://management.azure.com), which can't be reached here.
// An HttpMessageHandler for the caller's HttpClient: it answers each call that ARMHTTPClientService makes
// from a small tenant read from a JSON file (see tenant.json beside it). Lists are paged with nextLink,
// errors have ARM's shape: {"error":{"code":"...","message":"..."}}.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;

namespace Stubs.ARM
{
    public class ARMStubHandler : HttpMessageHandler
    {
        private const string Scope = @"(/subscriptions/[^/]+(?:/resourceGroups/[^/]+)?)";
        private readonly JsonObject _tenant;
        private readonly int _pageSize;

        public ARMStubHandler(string tenantFile)
        {
            _tenant = JsonNode.Parse(File.ReadAllText(tenantFile))!.AsObject();
            _pageSize = (int?)_tenant["pageSize"] ?? 100;
        }

        /// <summary>
        /// The Authorization header and the api-version query are ignored here. Azure Resource
        /// Manager answers 401 without a valid bearer token and 400 when api-version is missing.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Uri uri = request.RequestUri!;
            string path = uri.AbsolutePath.TrimEnd('/');
            string filter = HttpUtility.ParseQueryString(uri.Query)["$filter"] ?? "";
            string body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
            Match m;

            if (request.Method == HttpMethod.Get && path.Equals("/subscriptions", StringComparison.OrdinalIgnoreCase))
            {
                // The state is always Enabled here, whereas ARM reports each subscription's real
                // state, such as Disabled or Warned.
                return Page(Subscriptions().Select(s => new JsonObject
                {
                    ["id"] = "/subscriptions/" + s["subscriptionId"],
                    ["subscriptionId"] = s["subscriptionId"]!.ToString(),
                    ["displayName"] = s["displayName"]!.ToString(),
                    ["state"] = "Enabled"
                }), uri);
            }
            if ((m = Route(request, HttpMethod.Post, path, @"/providers/Microsoft.ResourceGraph/resources")).Success)
            {
                return Graph(JsonNode.Parse(body)!);
            }
            if ((m = Route(request, HttpMethod.Post, path, @"(/subscriptions/[^/]+/resourceGroups/[^/]+/providers/Microsoft.Security/locations/[^/]+/jitNetworkAccessPolicies/[^/]+)/initiate")).Success)
            {
                return Initiate(m.Groups[1].Value, JsonNode.Parse(body)!);
            }
            if (request.Method != HttpMethod.Get || !(m = Regex.Match(path, "^" + Scope, RegexOptions.IgnoreCase)).Success)
            {
                return Error(HttpStatusCode.NotFound, "NotFound", $"The path '{path}' is not served.");
            }

            string scope = m.Groups[1].Value;
            string[] parts = scope.Split('/');
            JsonObject? sub = Subscriptions().FirstOrDefault(s => s["subscriptionId"]!.ToString().Equals(parts[2], StringComparison.OrdinalIgnoreCase));
            if (sub == null)
            {
                return Error(HttpStatusCode.NotFound, "SubscriptionNotFound", $"The subscription '{parts[2]}' could not be found.");
            }
            string subId = "/subscriptions/" + sub["subscriptionId"];
            if (parts.Length == 5 && !Items(sub, "resourceGroups").Any(rg => rg.ToString().Equals(parts[4], StringComparison.OrdinalIgnoreCase)))
            {
                return Error(HttpStatusCode.NotFound, "ResourceGroupNotFound", $"Resource group '{parts[4]}' could not be found.");
            }
            string rest = path.Substring(scope.Length);

            if (parts.Length == 3 && rest.Equals("/resources", StringComparison.OrdinalIgnoreCase))
            {
                // Only a resourceType eq filter at subscription scope is served here. ARM also
                // lists the resources of a resource group and accepts other filter terms.
                string type = Regex.Match(filter, @"resourceType eq '([^']+)'").Groups[1].Value;
                return Page(Items(sub, "resources").Where(r => r["type"]!.ToString().Equals(type, StringComparison.OrdinalIgnoreCase)).Select(r => new JsonObject
                {
                    ["id"] = ResourceId(subId, r),
                    ["name"] = r["name"]!.ToString(),
                    ["type"] = r["type"]!.ToString(),
                    ["location"] = r["location"]!.ToString()
                }), uri);
            }
            if (parts.Length == 3 && rest.Equals("/resourcegroups", StringComparison.OrdinalIgnoreCase))
            {
                return Page(Items(sub, "resourceGroups").Select(rg => new JsonObject
                {
                    ["id"] = $"{subId}/resourceGroups/{rg}",
                    ["name"] = rg.ToString()
                }));
            }
            if (rest.Equals("/providers/Microsoft.Authorization/roleAssignments", StringComparison.OrdinalIgnoreCase))
            {
                // Assignment names here are their index in the tenant file, whereas ARM names role
                // assignments with GUIDs.
                Match assignedTo = Regex.Match(filter, @"assignedTo\('((?:[^']|'')*)'\)");
                // assignedTo(): the principal's assignments at, above and below the scope; atScope(): all at the scope and above
                return Page(Items(sub, "roleAssignments").Select((a, i) => (a, i, at: AssignmentScope(subId, a)))
                    .Where(x => assignedTo.Success
                        ? x.a["principalId"]!.ToString() == assignedTo.Groups[1].Value.Replace("''", "'") && (Within(x.at, scope) || Within(scope, x.at))
                        : Within(scope, x.at))
                    .Select(x => new JsonObject
                    {
                        ["id"] = $"{x.at}/providers/Microsoft.Authorization/roleAssignments/{x.i}",
                        ["properties"] = new JsonObject
                        {
                            ["scope"] = x.at,
                            ["roleDefinitionId"] = $"{subId}/providers/Microsoft.Authorization/roleDefinitions/{_tenant["roleDefinitions"]![x.a["role"]!.ToString()]}",
                            ["principalId"] = x.a["principalId"]!.ToString()
                        }
                    }));
            }
            if (rest.Equals("/providers/Microsoft.Authorization/roleDefinitions", StringComparison.OrdinalIgnoreCase))
            {
                // Every definition here is BuiltInRole and assignable at '/'. ARM also lists
                // custom roles, typed CustomRole, with their own assignable scopes.
                return Page(_tenant["roleDefinitions"]!.AsObject().Select(d => new JsonObject
                {
                    ["id"] = $"{scope}/providers/Microsoft.Authorization/roleDefinitions/{d.Value}",
                    ["name"] = d.Value!.ToString(),
                    ["properties"] = new JsonObject { ["roleName"] = d.Key, ["type"] = "BuiltInRole", ["assignableScopes"] = new JsonArray("/") }
                }));
            }
            // Policies are listed only at subscription scope here, whereas ARM also lists them per
            // resource group.
            if (parts.Length == 3 && rest.Equals("/providers/Microsoft.Security/jitNetworkAccessPolicies", StringComparison.OrdinalIgnoreCase))
            {
                return Page(Policies(sub));
            }
            return Error(HttpStatusCode.NotFound, "NotFound", $"The path '{path}' is not served.");
        }

        private static Match Route(HttpRequestMessage request, HttpMethod method, string path, string pattern)
        {
            return request.Method == method ? Regex.Match(path, "^" + pattern + "$", RegexOptions.IgnoreCase) : Match.Empty;
        }

        private static bool Within(string inner, string outer)
        {
            return inner.Equals(outer, StringComparison.OrdinalIgnoreCase) || inner.StartsWith(outer + "/", StringComparison.OrdinalIgnoreCase);
        }

        private IEnumerable<JsonObject> Subscriptions() => Items(_tenant, "subscriptions").Select(s => s.AsObject());

        private static IEnumerable<JsonNode> Items(JsonNode node, string name) => node[name]?.AsArray().Select(n => n!) ?? Enumerable.Empty<JsonNode>();

        private static string AssignmentScope(string subId, JsonNode assignment)
        {
            return assignment["resourceGroup"] == null ? subId : $"{subId}/resourceGroups/{assignment["resourceGroup"]}";
        }

        private static string ResourceId(string subId, JsonNode resource)
        {
            string[] type = resource["type"]!.ToString().Split('/', 2);
            return $"{subId}/resourceGroups/{resource["resourceGroup"]}/providers/{type[0]}/{type[1]}/{resource["name"]}";
        }

        private static IEnumerable<JsonObject> Policies(JsonObject sub)
        {
            string subId = "/subscriptions/" + sub["subscriptionId"];
            return Items(sub, "jitPolicies").Select(p => new JsonObject
            {
                ["id"] = $"{subId}/resourceGroups/{p["resourceGroup"]}/providers/Microsoft.Security/locations/{p["location"]}/jitNetworkAccessPolicies/{p["name"]}",
                ["name"] = p["name"]!.ToString(),
                ["location"] = p["location"]!.ToString(),
                ["properties"] = new JsonObject
                {
                    ["virtualMachines"] = new JsonArray(Items(p, "virtualMachines").Select(vm => (JsonNode)new JsonObject
                    {
                        ["id"] = ResourceId(subId, new JsonObject { ["type"] = "Microsoft.Compute/virtualMachines", ["resourceGroup"] = p["resourceGroup"]!.ToString(), ["name"] = vm["name"]!.ToString() }),
                        ["ports"] = new JsonArray(Items(vm, "ports").Select(port => (JsonNode)new JsonObject
                        {
                            // Protocol, source prefix and maximum duration are fixed here, whereas
                            // ARM returns each policy's configured values.
                            ["number"] = (int)port,
                            ["protocol"] = "*",
                            ["allowedSourceAddressPrefix"] = "*",
                            ["maxRequestAccessDuration"] = "PT3H"
                        }).ToArray())
                    }).ToArray()),
                    ["provisioningState"] = "Succeeded"
                }
            });
        }

        private HttpResponseMessage Initiate(string policyId, JsonNode request)
        {
            JsonObject? policy = Subscriptions().SelectMany(Policies).FirstOrDefault(p => p["id"]!.ToString().Equals(policyId, StringComparison.OrdinalIgnoreCase));
            if (policy == null)
            {
                return Error(HttpStatusCode.NotFound, "NotFound", $"The JIT network access policy '{policyId}' could not be found.");
            }
            var result = new JsonArray();
            foreach (JsonNode vm in Items(request, "virtualMachines"))
            {
                JsonNode? allowed = Items(policy["properties"]!, "virtualMachines").FirstOrDefault(v => v["id"]!.ToString().Equals(vm["id"]?.ToString(), StringComparison.OrdinalIgnoreCase));
                var ports = new JsonArray();
                foreach (JsonNode port in Items(vm, "ports"))
                {
                    if (allowed == null || !Items(allowed, "ports").Any(p => (int)p["number"]! == (int)port["number"]!))
                    {
                        return Error(HttpStatusCode.BadRequest, "BadRequest", $"Port {port["number"]} of virtual machine '{vm["id"]}' is not in the policy.");
                    }
                    ports.Add(new JsonObject
                    {
                        ["number"] = (int)port["number"]!,
                        ["allowedSourceAddressPrefix"] = port["allowedSourceAddressPrefix"]?.ToString(),
                        ["endTimeUtc"] = DateTime.UtcNow.Add(XmlConvert.ToTimeSpan(port["duration"]!.ToString())).ToString("o"),
                        ["status"] = "Initiated",
                        ["statusReason"] = "UserRequested"
                    });
                }
                result.Add(new JsonObject { ["id"] = vm["id"]!.ToString(), ["ports"] = ports });
            }
            return Json(HttpStatusCode.Accepted, new JsonObject
            {
                ["virtualMachines"] = result,
                ["startTimeUtc"] = DateTime.UtcNow.ToString("o"),
                ["justification"] = request["justification"]?.ToString()
            });
        }

        // Resource Graph: the resources of the query's type literal (and resource group literal), rows of its last projection
        private HttpResponseMessage Graph(JsonNode request)
        {
            string query = request["query"]!.ToString();
            // Resource Graph runs the whole Kusto query, but here only these literals and the last
            // project clause are read. Where, extend and all other operators are ignored.
            string type = Regex.Match(query, @"type\s*(?:=~|==)\s*'([^']+)'").Groups[1].Value;
            Match rg = Regex.Match(query, @"resourceGroup\s*=~\s*'((?:[^'\\]|\\.)*)'");
            Match os = Regex.Match(query, @"OSType\s*=~\s*'([^']+)'");
            string[][] columns = Regex.Match(query, @"\|\s*project\s+([^|]*)$").Groups[1].Value.Split(',')
                .Select(c => c.Split('=').Select(s => s.Trim()).ToArray()).ToArray();
            var subscriptions = Items(request, "subscriptions").Select(s => s.ToString()).ToList();

            var rows = new JsonArray();
            foreach (JsonObject sub in Subscriptions().Where(s => subscriptions.Contains(s["subscriptionId"]!.ToString(), StringComparer.OrdinalIgnoreCase)))
            {
                foreach (JsonNode resource in Items(sub, "resources"))
                {
                    if (!resource["type"]!.ToString().Equals(type, StringComparison.OrdinalIgnoreCase)
                        || (rg.Success && !resource["resourceGroup"]!.ToString().Equals(Regex.Replace(rg.Groups[1].Value, @"\\(.)", "$1"), StringComparison.OrdinalIgnoreCase))
                        || (os.Success && !os.Groups[1].Value.Equals(Column(sub, resource, "osType"), StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }
                    rows.Add(new JsonArray(columns.Select(c => (JsonNode?)Column(sub, resource, c[^1])).ToArray()));
                }
            }
            // Every column is typed string here, whereas Resource Graph reports each column's
            // actual type.
            return Json(HttpStatusCode.OK, new JsonObject
            {
                ["totalRecords"] = rows.Count,
                ["count"] = rows.Count,
                ["data"] = new JsonObject
                {
                    ["columns"] = new JsonArray(columns.Select(c => (JsonNode)new JsonObject { ["name"] = c[0], ["type"] = "string" }).ToArray()),
                    ["rows"] = rows
                },
                ["facets"] = new JsonArray(),
                ["resultTruncated"] = "false"
            });
        }

        private static string? Column(JsonObject sub, JsonNode resource, string expression)
        {
            switch (expression.ToLowerInvariant())
            {
                case "id":
                case "vmid":
                    return ResourceId("/subscriptions/" + sub["subscriptionId"], resource);
                case "name":
                case "vmname":
                    return resource["name"]!.ToString();
                case "location":
                    return resource["location"]!.ToString();
                default:
                    return resource["properties"]?.AsObject().FirstOrDefault(p => p.Key.Equals(expression, StringComparison.OrdinalIgnoreCase)).Value?.ToString();
            }
        }

        // A list answer; with the request's uri, one page of it and the nextLink to the rest
        private HttpResponseMessage Page(IEnumerable<JsonObject> items, Uri? uri = null)
        {
            int skip = int.TryParse(HttpUtility.ParseQueryString(uri?.Query ?? "")["$skipToken"], out int token) ? token : 0;
            int size = uri == null ? int.MaxValue : _pageSize;
            var all = items.ToList();
            var page = new JsonObject { ["value"] = new JsonArray(all.Skip(skip).Take(size).ToArray<JsonNode>()) };
            if (uri != null && skip + size < all.Count)
            {
                page["nextLink"] = Regex.Replace(uri.AbsoluteUri, @"&\$skipToken=\d+", "") + "&$skipToken=" + (skip + size);
            }
            return Json(HttpStatusCode.OK, page);
        }

        private static HttpResponseMessage Error(HttpStatusCode status, string code, string message)
        {
            return Json(status, new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } });
        }

        private static HttpResponseMessage Json(HttpStatusCode status, JsonNode body)
        {
            return new HttpResponseMessage(status) { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };
        }
    }
}
