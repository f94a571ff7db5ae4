/*
 * Exercises ARMHTTPClientService through a real HttpClient whose handler is an ARMStubHandler
 * built on the stub tenant.json, so every expected name, scope and message below has to agree with
 * that file. Some methods give typed models, checked by their names, and others give an
 * APIResultModel whose Message holds a JSON body that the tests parse with JObject. Besides the
 * results, the tests pin down which bad arguments make the service throw ArgumentNullException,
 * which give an unsuccessful result and which surface the service's error text as a plain
 * Exception.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using SSHCertificatesClientSide.Models;
using SSHCertificatesClientSide.Services;
using SSHManWeb.Shared.Models;
using Stubs.ARM;
using Xunit;

public class ARMHTTPClientServiceTests
{
    /// <summary>
    /// Subscription ID that tenant.json has to hold, together with the key vaults, IoT hub, DPS and
    /// resource groups asserted below.
    /// </summary>
    private const string Production = "11111111-1111-1111-1111-111111111111";
    private const string User = "aaaaaaaa-aaaa-aaaa-aaaa-aaaaaaaaaaaa";
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so each test gets its own
    /// HttpClient and handler; NullLogger drops everything the service logs.
    /// </summary>
    private readonly ARMHTTPClientService _arm = new(new HttpClient(new ARMStubHandler(Paths.Stubs("ARM/tenant.json"))), NullLogger<ARMHTTPClientService>.Instance);

    [Fact]
    public async Task ListsSubscriptionsAcrossPages()
    {
        var subscriptions = await _arm.GetSubscriptionsAsync();
        // Assert.Equal on two sequences compares order as well, so the service has to keep the
        // order in which the data lists the subscriptions.
        Assert.Equal(new[] { "Production", "Development", "Sandbox" }, subscriptions.Select(s => s.DisplayName));
    }

    [Fact]
    public async Task ListsResourcesOfASubscriptionAcrossPages()
    {
        Assert.Equal(new[] { "kv-web", "kv-iot", "kv-data" }, (await _arm.GetSubAKVs(Production)).Select(r => r.Name));
        Assert.Equal("hub-factory", Assert.Single(await _arm.GetSubIoTHubsAsync(Production)).Name);
        Assert.Equal("dps-factory", Assert.Single(await _arm.GetSubDPSAsync(Production)).Name);
    }

    [Fact]
    public async Task ScopesUserOwnsAreOwnerOrContributorScopesWithTheirResourceGroups()
    {
        // The expected order is the subscription scope, then its three resource groups, then a
        // resource group of a second subscription; any other order fails Assert.Equal.
        var scopes = await _arm.GetScopesUserOwnsAsync(User);
        Assert.Equal(new[]
        {
            $"/subscriptions/{Production}",
            $"/subscriptions/{Production}/resourceGroups/rg-web",
            $"/subscriptions/{Production}/resourceGroups/rg-iot",
            $"/subscriptions/{Production}/resourceGroups/rg-data",
            "/subscriptions/22222222-2222-2222-2222-222222222222/resourceGroups/rg-dev"
        }, scopes.Select(s => s.Scope));
    }

    [Fact]
    public async Task GetsRoleDefinitionsOfAScope()
    {
        var roles = await _arm.GetScopeRoles($"/subscriptions/{Production}");
        Assert.True(roles.Success);
        // Message carries the role definitions as raw JSON, and the test reads properties.roleName
        // of each item in its value array.
        Assert.Contains("Owner", JObject.Parse(roles.Message)["value"]!.Select(r => r["properties"]!["roleName"]!.ToString()));
    }

    [Fact]
    public async Task FindsLinuxVMAndHDInsightEndpointsOfASubscriptionOrResourceGroup()
    {
        // Reads column 1 of each row under data.rows in a result's JSON Message, which holds the
        // endpoint name.
        string[] Names(APIResultModel result) => JObject.Parse(result.Message)["data"]!["rows"]!.Select(r => r[1]!.ToString()).ToArray();

        // The list holds two results: index 0 gives the Linux VM names and index 1 the HDInsight
        // names, as the expected values show; with rg-web both are narrowed to that group, which
        // leaves no HDInsight cluster.
        var all = await _arm.GetAzureEndpointsAsync(Production);
        Assert.Equal(new[] { "vm-web", "vm-etl" }, Names(all[0]));
        Assert.Equal(new[] { "hdi-data" }, Names(all[1]));
        var inGroup = await _arm.GetAzureEndpointsAsync(Production, "rg-web");
        Assert.Equal(new[] { "vm-web" }, Names(inGroup[0]));
        Assert.Empty(Names(inGroup[1]));
        // A resource group name put where the subscription ID belongs throws
        // ArgumentNullException.
        await Assert.ThrowsAsync<ArgumentNullException>(() => _arm.GetAzureEndpointsAsync("rg-web"));
    }

    [Fact]
    public async Task GetsJITPoliciesOfASubscriptionAndInitiatesOne()
    {
        var policies = await _arm.GetSubscriptionsJITPolicies(Production);
        JToken policy = JObject.Parse(policies.Message)["value"]![0]!;
        // One VM from the first policy asks for port 22 for one hour (ISO 8601 duration PT1H) from
        // a documentation-range address.
        var request = new JITRequestModel { Justification = "maintenance" };
        request.VirtualMachines.Add(new JITVirtualMachineModel
        {
            Id = policy["properties"]!["virtualMachines"]![0]!["id"]!.ToString(),
            Ports = { new JITPortModel { Number = 22, Duration = "PT1H", AllowedSourceAddressPrefix = "192.0.2.10" } }
        });

        var initiated = await _arm.SendAzureJIT(policy["id"]!.ToString(), request);
        Assert.True(initiated.Success);
        Assert.Equal("Initiated", JObject.Parse(initiated.Message)["virtualMachines"]![0]!["ports"]![0]!["status"]!.ToString());
        // A policy ID the data does not know gives an unsuccessful result instead of an exception,
        // while an empty ID, a null request or a plain word in place of the subscription ID throw
        // ArgumentNullException.
        Assert.False((await _arm.SendAzureJIT(policy["id"] + "x", request)).Success);
        await Assert.ThrowsAsync<ArgumentNullException>(() => _arm.SendAzureJIT("", request));
        await Assert.ThrowsAsync<ArgumentNullException>(() => _arm.SendAzureJIT(policy["id"]!.ToString(), null));
        await Assert.ThrowsAsync<ArgumentNullException>(() => _arm.GetSubscriptionsJITPolicies("production"));
    }

    [Fact]
    public async Task GetsRoleAssignmentsAtAScope()
    {
        // Assert.Single with a predicate needs exactly one assignment whose scope ends in rg-web;
        // assignments at other scopes may also come back and are ignored.
        var acl = Assert.Single(await _arm.GetScopeACLs($"/subscriptions/{Production}/resourceGroups/rg-web"), a => a.Properties.Scope.EndsWith("rg-web"));
        Assert.EndsWith("acdd72a7-3385-48ef-bd42-f606fba81ae7", acl.Properties.RoleDefinitionId);
        // A scope that ends at resourceGroups with no group name is refused with
        // ArgumentNullException.
        await Assert.ThrowsAsync<ArgumentNullException>(() => _arm.GetScopeACLs($"/subscriptions/{Production}/resourceGroups"));
        // ThrowsAsync<Exception> matches the exact type Exception, not a subclass, and the message
        // has to be the not-found text for the unknown subscription word for word.
        var error = await Assert.ThrowsAsync<Exception>(() => _arm.GetScopeACLs("/subscriptions/99999999-9999-9999-9999-999999999999"));
        Assert.Equal("The subscription '99999999-9999-9999-9999-999999999999' could not be found.", error.Message);
    }
}
