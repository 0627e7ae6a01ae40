// Stand-in host: plays the control server, the SolarWinds Information Service and the video endpoints in one web application.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

const int SolarWindsPort = 17778;
var dataPath = Path.GetFullPath(args.Length > 0 ? args[0]
    : new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() }.Select(d => Path.Combine(d, "data.json")).FirstOrDefault(File.Exists) ?? "data.json");
var data = JsonNode.Parse(File.ReadAllText(dataPath)).AsObject();
var controlPort = (int)data["controlPort"];
var control = new ControlServer(data, Path.GetDirectoryName(dataPath));
// Endpoints are told apart only by their port on the loopback address, taken from the last ':'
// part of each entry's address, where real endpoints are separate hosts. Two entries with the same
// port make ToDictionary throw at startup.
var endpoints = data["endpoints"].AsArray().Select(e => e.AsObject())
    .ToDictionary(e => int.Parse(e["address"].ToString().Split(':').Last()));

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var certificate = MakeCertificate();
builder.WebHost.ConfigureKestrel(k =>
{
    foreach (var port in endpoints.Keys) k.Listen(IPAddress.Loopback, port);
    k.Listen(IPAddress.Loopback, SolarWindsPort, o => o.UseHttps(certificate));
    // "localhost" may resolve to ::1 first.
    if (CanBindIPv6Loopback()) k.Listen(IPAddress.IPv6Loopback, SolarWindsPort, o => o.UseHttps(certificate));
    // Bound last: once the control server answers, every other port listens too.
    k.Listen(IPAddress.Loopback, controlPort);
});
var app = builder.Build();
app.Run(ctx =>
{
    var port = ctx.Connection.LocalPort;
    if (port == controlPort) return control.Handle(ctx);
    if (port == SolarWindsPort) return SolarWinds.Handle(ctx, data);
    return EndpointStandIn.Handle(ctx, endpoints[port]);
});
Console.WriteLine($"Stand-ins from {dataPath}: control server http://127.0.0.1:{controlPort}, SolarWinds https://localhost:{SolarWindsPort}, endpoints on {string.Join(", ", endpoints.Keys)}");
app.Run();

static bool CanBindIPv6Loopback()
{
    try
    {
        using var socket = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
        socket.Bind(new IPEndPoint(IPAddress.IPv6Loopback, 0));
        return true;
    }
    catch (SocketException) { return false; }
}

// Self-signed certificate for localhost / 127.0.0.1, re-imported as PKCS12 so Kestrel can use its key.
static X509Certificate2 MakeCertificate()
{
    using var rsa = RSA.Create(2048);
    var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var san = new SubjectAlternativeNameBuilder();
    san.AddDnsName("localhost");
    san.AddIpAddress(IPAddress.Loopback);
    san.AddIpAddress(IPAddress.IPv6Loopback);
    request.CertificateExtensions.Add(san.Build());
    using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
}
