// Stand-in for the EZMonitor service, which can't be had here: it answers an agent's details from an agents file,
// takes certificate uploads and scan results for an agent, keeps them in memory and prints a line per item received.
// Calls without a bearer token are refused. Usage: EZMonitor <agents.json> --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

await EZMonitorServer.Build(args).RunAsync();

public static class EZMonitorServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args[1..]);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var agents = JsonNode.Parse(File.ReadAllText(args[0]))!.AsArray();
        var received = new ConcurrentDictionary<string, JsonArray>();
        const string agentRoute = "/api/subscriptions/{subscription}/networks/{network}/agents/{agent}";

        JsonNode? Find(string subscription, string network, string agent, string key) => agents.FirstOrDefault(a =>
            a!["subscriptionId"]!.ToString().Equals(subscription, StringComparison.OrdinalIgnoreCase)
            && a["networkName"]!.ToString() == network && a[key]!.ToString() == agent);

        IResult Receive(string subscription, string network, string agent, string kind, JsonArray items, Func<JsonNode, string> describe)
        {
            if (Find(subscription, network, agent, "id") == null)
            {
                return Results.NotFound();
            }
            JsonArray kept = received.GetOrAdd($"{agent}/{kind}", _ => new JsonArray());
            lock (kept)
            {
                foreach (JsonNode? item in items)
                {
                    Console.WriteLine($"EZMonitor: agent {agent} {kind}: {describe(item!)}");
                    kept.Add(item!.DeepClone());
                }
            }
            return Results.Ok(new { received = items.Count });
        }

        app.Use(async (context, next) =>
        {
            string authorization = context.Request.Headers.Authorization.ToString();
            if (!authorization.StartsWith("Bearer ") || authorization.Length <= 7)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next();
        });
        app.MapGet(agentRoute, (string subscription, string network, string agent) =>
            Find(subscription, network, agent, "name") is JsonNode found ? Results.Json(found) : Results.NotFound());
        app.MapPut(agentRoute + "/certificates", (string subscription, string network, string agent, JsonArray items) =>
            Receive(subscription, network, agent, "certificates", items, c => $"{c["requestID"]} {c["certificateTemplate"]} {string.Join(",", c["domains"]!.AsArray())}"));
        app.MapPost(agentRoute + "/scans", (string subscription, string network, string agent, JsonArray items) =>
            Receive(subscription, network, agent, "scans", items, s => $"{s["endpoint"]} {s["ipAddress"]}:{s["port"]} {s["subject"]} {s["thumbprint"]}"));
        app.MapGet(agentRoute + "/{kind}", (string agent, string kind) =>
            Results.Json(received.TryGetValue($"{agent}/{kind}", out JsonArray? kept) ? kept : new JsonArray()));
        return app;
    }
}
