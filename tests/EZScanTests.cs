/*
 * Runs EZScan in the test process against stubs: the fixture starts the EZMonitor stub on a
 * loopback port and sets environment variables that lead EZScan to it, to the az and PowerShell
 * module stubs and to the DNS zone and CA database folders. Most tests call EZScan's non-public
 * Program.Main by reflection and assert on the captured console text, which also holds the lines
 * the in-process EZMonitor stub prints for each item it receives. Console and environment
 * variables are process-wide, so tests that change them restore them in finally blocks, relying on
 * xUnit running one class's tests one after another.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CTMon.Shared.Models;
using CTMon.Shared.Services;
using EZScan.Managers;
using EZScan.Services;
using ezsshShared.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging;
using Xunit;

public class EZScanFixture : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets the OS pick a free port; Build reads the agents file from the first argument and
    /// passes the rest to the web host.
    /// </summary>
    public WebApplication EZMonitor = EZMonitorServer.Build(new[] { Paths.Stubs("data/agents.json"), "--urls", "http://127.0.0.1:0" });

    public async Task InitializeAsync()
    {
        await EZMonitor.StartAsync();
        // Set only after StartAsync, because Urls then holds the address with the port actually
        // bound.
        Environment.SetEnvironmentVariable("EZMONITOR_URI", EZMonitor.Urls.First());
        Environment.SetEnvironmentVariable("EZMONITOR_APPID", "api://ezmonitor");
        // Selects Azure CLI sign-in; the PATH entry below puts the az stub folder first, so that
        // is the az that gets run.
        Environment.SetEnvironmentVariable("AzureServicesAuthConnectionString", "RunAs=Developer; DeveloperTool=AzureCli");
        // ':' is the Unix PATH separator, so this setup assumes a Unix host.
        Environment.SetEnvironmentVariable("PATH", $"{Paths.Stubs("az")}:{Path.Combine(Paths.Root, ".tools")}:{Environment.GetEnvironmentVariable("PATH")}");
        // Lets PowerShell load modules from the stubs folder; ReadsTheARecordsOfTheDNSZone points
        // it elsewhere to make the DNS module unavailable.
        Environment.SetEnvironmentVariable("PSModulePath", Paths.Root + "/stubs");
        Environment.SetEnvironmentVariable("DNSSERVER_ZONES", Paths.Stubs("data/dns"));
        Environment.SetEnvironmentVariable("CERTADMIN_DATABASE", Paths.Stubs("data/ca"));
    }

    public Task DisposeAsync() => EZMonitor.StopAsync();
}

public class EZScanTests : IClassFixture<EZScanFixture>
{
    private const string CA = @"dc01.contoso.local\ContosoCA";
    /// <summary>
    /// A port that was free when the class loaded and has been released again, so connections to it
    /// are refused unless something else takes it in the meantime.
    /// </summary>
    private static readonly int ClosedPort = FreePort();

    /// <summary>
    /// The fixture is taken only so that xUnit starts it once before this class's tests and
    /// disposes it after them.
    /// </summary>
    public EZScanTests(EZScanFixture fixture) { }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Out and Error go to one writer, so error text and the EZMonitor stub's lines end up in one
    /// string; the finally restores both even when run throws.
    /// </summary>
    private static async Task<string> Capture(Func<Task> run)
    {
        var output = new StringWriter();
        TextWriter console = Console.Out, errors = Console.Error;
        Console.SetOut(output);
        Console.SetError(output);
        try
        {
            await run();
        }
        finally
        {
            Console.SetOut(console);
            Console.SetError(errors);
        }
        return output.ToString();
    }

    private static Task<string> Run(params string[] args)
    {
        // Main is non-public and static and its result is cast to Task, so it has to be an async
        // Main; faults inside the Task show when Capture awaits it, while anything thrown before
        // Main returns its Task comes out wrapped in TargetInvocationException.
        MethodInfo main = typeof(InputManager).Assembly.GetType("EZScan.Program")!.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        return Capture(() => (Task)main.Invoke(null, new object[] { new[] { "-azt", "contoso", "-sub", "11111111-1111-1111-1111-111111111111", "-n", "corp" }.Concat(args).ToArray() })!);
    }

    private static X509Certificate2 Certificate(string subject)
    {
        // Self-signed ECDSA certificate valid from a day ago for a year, so it is within its
        // validity whenever the test runs.
        return new CertificateRequest("CN=" + subject, ECDsa.Create(), HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
    }

    /// <summary>
    /// The accept loop runs in the background until Stop makes AcceptTcpClientAsync throw, which
    /// ends the task unobserved; clients are served one at a time and each is disposed once serve
    /// finishes.
    /// </summary>
    private static TcpListener Listen(Func<TcpClient, Task> serve)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using TcpClient client = await listener.AcceptTcpClientAsync();
                // ContinueWith swallows a failed serve, such as a scanner dropping the connection
                // mid-handshake, so the loop keeps accepting.
                await serve(client).ContinueWith(_ => { });
            }
        });
        return listener;
    }

    [Fact]
    public async Task CommandLineShowsHelpAndRefusesMissingOrInconsistentOptions()
    {
        string help = await Run("--help");
        Assert.Contains("EZScan will scan your endpoints", help);
        // Help has to end the run before any scanning starts.
        Assert.DoesNotContain("Getting Domains and IPs to scan", help);
        int exitCode = 0;
        // ParseInput returns the exit code; the assignment inside the lambda keeps it for the
        // check below.
        Assert.Contains("Option '--tenant' is required", await Capture(async () => exitCode = await new InputManager().ParseInput(new[] { "-sub", "s" })));
        Assert.NotEqual(0, exitCode);

        var input = new InputManager();
        var console = new ConsoleService(null);
        string output = await Capture(async () =>
        {
            // Options are set one at a time: a DNS server without a zone fails, an app ID without
            // a certificate subject fails, a port list with a non-number fails at that entry, and
            // a null port list passes and is filled with the default list asserted at the end.
            input._dnsServer = "dc01";
            Assert.False(input.ValidateInput(console));
            input._dnsDomain = "contoso.local";
            input._appID = "app";
            Assert.False(input.ValidateInput(console));
            input._certCN = "cert";
            input._portsScan = "443, x1";
            Assert.False(input.ValidateInput(console));
            input._portsScan = null;
            Assert.True(input.ValidateInput(console));
        });
        Assert.Contains("DNS server and DNS zone are required", output);
        Assert.Contains("Both app ID and certificate subject name are required", output);
        Assert.Contains("Error: x1 is not a valid port number", output);
        Assert.StartsWith("25,80,110,443,", input._portsScan);
    }

    [Fact]
    public async Task ScansEveryEndpointOfTheAgentWithItsDNSAndIPRangeAndReportsToEZMonitor()
    {
        X509Certificate2 certificate = Certificate("ezscan-test");
        // One listener completes a TLS handshake with a self-signed certificate, one sends an
        // SMTP-style banner in plain text, and ClosedPort accepts nothing, so only the TLS port
        // yields a certificate.
        TcpListener tls = Listen(client => new SslStream(client.GetStream()).AuthenticateAsServerAsync(certificate));
        TcpListener plain = Listen(client => client.GetStream().WriteAsync("220 ready\r\n"u8.ToArray()).AsTask());
        int tlsPort = ((IPEndPoint)tls.LocalEndpoint).Port;

        string output = await Run("-a", "agent1", "-dns", "dc01.contoso.local", "-domain", "contoso.local", "-p", $"{((IPEndPoint)plain.LocalEndpoint).Port},{tlsPort},{ClosedPort}");
        // Stopping the listeners after the run ends their accept loops.
        tls.Stop();
        plain.Stop();

        // localhost, five DNS hosts from a to m, and the agent's IP range less the addresses already known
        Assert.Contains("Found 1 certificates on 9 endpoints", output);
        // The stub prints the agent from the upload route: EZScan looked the agent up by the name
        // agent1 and uploads under its id 1, since the stub only accepts uploads by id.
        Assert.Contains($"EZMonitor: agent 1 scans: localhost 127.0.0.1:{tlsPort} CN=ezscan-test {certificate.Thumbprint}", output);
        Assert.Contains("Successfully sent scan results to EZMonitor", output);
    }

    [Fact]
    public async Task AgentMustBeKnownAndHaveSomethingToScan()
    {
        // nobody is not in the agents file, so the stub's GET gives 404; idle is a known agent
        // with nothing to scan.
        Assert.Contains("There was an error getting the endpoints", await Run("-a", "nobody"));
        Assert.Contains("There are no domains or IPs to scan", await Run("-a", "idle"));
    }

    [Fact]
    public async Task SignsInWithTheAppCertificateFromTheUserStore()
    {
        string[] args = { "-a", "agent1", "-app", "00000000-0000-0000-0000-000000000001", "-cert", "ezscan-app" };
        // With no such certificate in the CurrentUser My store, the run stops with this message.
        Assert.Contains("Certificate with subject name ezscan-app was not found in user store", await Run(args));

        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        X509Certificate2 certificate = Certificate("ezscan-app");
        // Added to the real user store, so the finally removes it even when an assertion fails.
        store.Add(certificate);
        try
        {
            string output = await Run(args);
            Assert.Contains("CertificateThumbprint=" + certificate.Thumbprint, output);
            // The thumbprint shows in the printed text, yet the run still fails to get the
            // endpoints.
            Assert.Contains("There was an error getting the endpoints", output);
        }
        finally
        {
            store.Remove(certificate);
        }
    }

    [Fact]
    public async Task UploadsTheCACertificatesOfTheTemplatesThatAreNotExpired()
    {
        // The CCertView stub gives each certificate its position in the sorted CA folder as
        // request ID, so 2 and 4 below are the second and fourth files; with -t WebServer exactly
        // two uploads are printed.
        string output = await Run("-a", "agent1", "-ca", CA, "-t", "WebServer", "-p", $"{ClosedPort}");
        Assert.Equal(2, output.Split("EZMonitor: agent 1 certificates:").Length - 1);
        // The domains appear as the EZMonitor stub joins them, the repeated name included.
        Assert.Contains("certificates: 4 WebServer web01.contoso.local,www.contoso.local,127.0.0.11,web01.contoso.local", output);
        Assert.Contains("certificates: 2 WebServer mail.contoso.local", output);

        // With template "*" three requesters come back in the folder's sorted order, so
        // certificates[2] is web01.
        var certificates = new CAService(new ConsoleService(null)).GetCACerts(CA, "*");
        Assert.Equal(new[] { "jdoe", "mail", "web01" }, certificates.Select(c => c.RequesterName));
        Assert.Equal("CN=Contoso Issuing CA, DC=contoso, DC=local", certificates[2].IssuingCA);
        // Compared in UTC, so the host's time zone does not change the result.
        Assert.Equal(new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc), certificates[2].NotBefore.ToUniversalTime());

        // A CA name with no server part is refused; a server\CA pair whose folder is missing makes
        // the CCertView stub throw COMException, reported as an error getting CA certificates.
        Assert.Contains("Please enter a valid CA Name", await Run("-a", "agent1", "-ca", "ContosoCA"));
        Assert.Contains("There was an error getting CA certificates", await Run("-a", "agent1", "-ca", @"dc01\NoSuchCA", "-p", $"{ClosedPort}"));
    }

    [Fact]
    public async Task UploadsCACertificatesInChunksOf150()
    {
        // 151 certificates, one more than a chunk of 150, so the upload splits into 150 and 1: the
        // stub prints 151 lines and EZScan reports two updates; host{i:000} keeps sorted name
        // order equal to numeric order.
        string database = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(database, "BigCA"));
        for (int i = 0; i < 151; i++)
        {
            File.WriteAllText(Path.Combine(database, "BigCA", $"host{i:000}.pem"), Certificate($"host{i}.contoso.local").ExportCertificatePem());
        }
        Environment.SetEnvironmentVariable("CERTADMIN_DATABASE", database);
        try
        {
            string output = await Run("-a", "agent1", "-ca", @"dc01\BigCA", "-p", $"{ClosedPort}");
            Assert.Equal(151, output.Split("EZMonitor: agent 1 certificates:").Length - 1);
            Assert.Equal(2, output.Split("Successfully updated EZMonitor certificates").Length - 1);
        }
        finally
        {
            // Puts back the fixture's CA folder for the other tests.
            Environment.SetEnvironmentVariable("CERTADMIN_DATABASE", Paths.Stubs("data/ca"));
        }
    }

    [Fact]
    public async Task ValidatesTheAgentConfiguration()
    {
        static DBInternalAgent Agent(string name, string dnsRange, string ipRange) =>
            new(new InternalAgentModel { Name = name, NetworkName = "corp", DNSRange = dnsRange, IPRange = ipRange });

        // Valid: letter range a-m with a /28, and no DNS range with a first-last IP range.
        // Invalid: no name, a DNS range such as north, a /33 prefix (33 bits exceed the 32 of
        // IPv4) and a range whose first address is above its last.
        Assert.True(CTValidationService.ValidateInternalAgent(Agent("a", "a-m", "10.0.0.0/28")).Success);
        Assert.True(CTValidationService.ValidateInternalAgent(Agent("a", "", "10.0.0.1-10.0.0.9")).Success);
        Assert.False(CTValidationService.ValidateInternalAgent(Agent("", "a-m", "")).Success);
        Assert.False(CTValidationService.ValidateInternalAgent(Agent("a", "north", "")).Success);
        Assert.False(CTValidationService.ValidateInternalAgent(Agent("a", "", "10.0.0.0/33")).Success);
        Assert.False(CTValidationService.ValidateInternalAgent(Agent("a", "", "10.0.0.9-10.0.0.1")).Success);
        // An agent from the agents file with a bad configuration stops the run with this message.
        Assert.Contains("Error Invalid Agent Configuration", await Run("-a", "misconfigured"));
    }

    [Fact]
    public async Task ReadsTheARecordsOfTheDNSZone()
    {
        var dns = new DNSService(new ConsoleService(null));
        List<DNSResultModel> hosts = null;
        string output = await Capture(async () => hosts = dns.GetDNSDomains("contoso.local", "dc01.contoso.local"));
        Assert.Equal(new[] { "dc01.contoso.local", "app01.contoso.local", "app01.contoso.local", "intranet.contoso.local", "mail.contoso.local", "www.contoso.local" },
            hosts.Select(h => h.HostName));
        Assert.Equal("127.0.0.12", hosts[2].IPAddressToString);
        Assert.Equal("build.lab.contoso.local", Assert.Single(dns.GetDNSDomains("lab.contoso.local", "dc01.contoso.local")).HostName);

        // An unknown server gives an empty list and prints the Get-DnsServerZone error.
        output = await Capture(async () => Assert.Empty(dns.GetDNSDomains("contoso.local", "dc02.contoso.local")));
        Assert.Contains("Error: Get-DnsServerZone : Failed to enumerate zones from the server dc02.contoso.local.", output);

        // With PSModulePath pointing away from the stubs folder the DNS server module cannot load,
        // which EZScan reports as RSAT-DNS-Server missing; the finally restores the fixture's
        // value.
        Environment.SetEnvironmentVariable("PSModulePath", Paths.Root);
        try
        {
            output = await Capture(async () => dns.GetDNSDomains("contoso.local", "dc01.contoso.local"));
            Assert.Contains("RSAT-DNS-Server is not installed", output);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PSModulePath", Paths.Root + "/stubs");
        }
    }

    [Fact]
    public async Task WritesToTheConsoleAndTheLogger()
    {
        var logger = new RecordingLogger();
        // WriteError prints the message with an Error: prefix and passes the exception to the
        // logger, which Assert.Single checks happens exactly once.
        string output = await Capture(async () => new ConsoleService(logger).WriteError(new InvalidOperationException("boom")));
        Assert.Equal("Error: boom", output.Trim());
        Assert.Equal("boom", Assert.Single(logger.Errors).Message);
    }

    [Fact]
    public async Task SendsTheLogToApplicationInsights()
    {
        // HttpListener plays the Application Insights ingestion endpoint on a free port.
        using var ingestion = new HttpListener();
        int port = FreePort();
        ingestion.Prefixes.Add($"http://127.0.0.1:{port}/");
        ingestion.Start();
        Task<HttpListenerContext> track = ingestion.GetContextAsync();

        // EZScan runs as its own process this time, with the unknown agent nobody, and the
        // connection string sends its telemetry to the listener.
        var ezscan = Process.Start("dotnet", new[] { typeof(InputManager).Assembly.Location, "-azt", "contoso", "-sub", "11111111-1111-1111-1111-111111111111", "-n", "corp", "-a", "nobody",
            "-ai", $"InstrumentationKey=00000000-0000-0000-0000-000000000000;IngestionEndpoint=http://127.0.0.1:{port}/" });
        // Fails if no request arrives within 30 seconds, since WhenAny then returns the delay
        // task.
        Assert.Same(track, await Task.WhenAny(track, Task.Delay(30000)));
        HttpListenerContext context = await track;
        Assert.Equal("/v2/track", context.Request.Url!.AbsolutePath);
        // Answers the request so the process can finish sending and exit.
        context.Response.Close();
        await ezscan.WaitForExitAsync();
    }

    /// <summary>
    /// Accepts every level and keeps the exception of every Log call, whatever the level;
    /// BeginScope gives no scope.
    /// </summary>
    private class RecordingLogger : ILogger
    {
        public List<Exception> Errors = new();

        public IDisposable BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) => Errors.Add(exception);
    }
}
