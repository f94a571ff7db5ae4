// Calls every public method of ARMHTTPClientService on the ARM stand-in and prints what each returns.
// Usage: ARMExample <tenant.json> <user principal id>
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SSHCertificatesClientSide.Models;
using SSHCertificatesClientSide.Services;
using Stubs.ARM;

// Requests go to ARMStubHandler, which answers them from the tenant file in args[0] without any
// network call.
var arm = new ARMHTTPClientService(new HttpClient(new ARMStubHandler(args[0])), NullLogger<ARMHTTPClientService>.Instance);

// Awaits the call and prints either its result as JSON or its exception's type and message. On an
// exception it returns default, which is null for reference types, so the remaining calls still
// run.
async Task<T?> Show<T>(string title, Func<Task<T>> call)
{
    try
    {
        T result = await call();
        Console.WriteLine($"{title}: {JsonConvert.SerializeObject(result)}");
        return result;
    }
    catch (Exception ex)
    {
        Console.WriteLine($"{title}: {ex.GetType().Name}: {ex.Message}");
        return default;
    }
}

var subscriptions = await Show("Subscriptions", arm.GetSubscriptionsAsync);
var owned = await Show($"Scopes {args[1]} owns", () => arm.GetScopesUserOwnsAsync(args[1]));
string? jitPolicy = null;
string? jitVM = null;
// Both subscriptions and owned must have succeeded; if Show returned null for either, the !
// dereferences throw NullReferenceException.
foreach (SubscriptionValue sub in subscriptions!)
{
    // The Id has the form "/subscriptions/{id}", so Split gives "", "subscriptions" and "{id}",
    // and index 2 is the bare id.
    string subId = sub.Id.Split('/')[2];
    await Show($"{sub.DisplayName} key vaults", () => arm.GetSubAKVs(subId));
    await Show($"{sub.DisplayName} IoT hubs", () => arm.GetSubIoTHubsAsync(subId));
    await Show($"{sub.DisplayName} DPS", () => arm.GetSubDPSAsync(subId));
    await Show($"{sub.DisplayName} role definitions", () => arm.GetScopeRoles(sub.Id));
    await Show($"{sub.DisplayName} ACLs", () => arm.GetScopeACLs(sub.Id));
    await Show($"{sub.DisplayName} Azure endpoints", () => arm.GetAzureEndpointsAsync(subId));
    // The trailing "/" keeps only the scopes below the subscription. For
    // "/subscriptions/{id}/resourceGroups/rg1", Split('/')[4] is "rg1".
    foreach (ScopeInfoModel rg in owned!.Where(s => s.Scope.StartsWith(sub.Id + "/", StringComparison.OrdinalIgnoreCase)))
    {
        await Show($"{sub.DisplayName} Azure endpoints in {rg.Scope.Split('/')[4]}", () => arm.GetAzureEndpointsAsync(subId, rg.Scope.Split('/')[4]));
    }
    var jit = await Show($"{sub.DisplayName} JIT policies", () => arm.GetSubscriptionsJITPolicies(subId));
    // Message is parsed as a JSON object. An empty or missing "value" array leaves policy null.
    JToken? policy = JObject.Parse(jit!.Message)["value"]?.FirstOrDefault();
    // Only the first policy found across all subscriptions is kept, together with its first
    // virtual machine, for the initiate call at the end.
    if (policy != null && jitPolicy == null)
    {
        jitPolicy = policy["id"]!.ToString();
        jitVM = policy["properties"]!["virtualMachines"]![0]!["id"]!.ToString();
    }
}

await Show("Azure endpoints of a subscription id that is not a GUID", () => arm.GetAzureEndpointsAsync("not-a-guid"));
await Show("ACLs of a malformed scope", () => arm.GetScopeACLs("/subscriptions"));
await Show("ACLs of an unknown subscription", () => arm.GetScopeACLs("/subscriptions/99999999-9999-9999-9999-999999999999"));
if (jitPolicy != null)
{
    var request = new JITRequestModel { Justification = "SSH maintenance" };
    request.VirtualMachines.Add(new JITVirtualMachineModel { Id = jitVM, Ports = { new JITPortModel { Number = 22, Duration = "PT1H", AllowedSourceAddressPrefix = "192.0.2.10" } } });
    await Show($"JIT initiate on {jitPolicy}", () => arm.SendAzureJIT(jitPolicy, request));
}
