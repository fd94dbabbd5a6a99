// Stand-in for the gateway's logon API, where no gateway can be had.
// Start: dotnet Gateway.dll PORT KEY. It listens on https://localhost:PORT with a self-signed
// certificate for localhost, made on its first start beside this program (localhost.pfx, and
// localhost.crt for Mono's cert-sync) and reused after. POST /api/domainservice/logon answers
// 401 without the right X-DomainLogon-Key header, 400 for a JSON body without username or
// ip_address, else records that user at that address, prints it, and answers 200 naming both.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

var port = int.Parse(args[0]);
var key = args[1];

var pfx = Path.Combine(AppContext.BaseDirectory, "localhost.pfx");
if (!File.Exists(pfx))
{
    using var rsa = RSA.Create(2048);
    // A subject of its own per certificate: cert-sync files certificates by subject, and one that
    // replaced an older localhost certificate of the same subject could be deleted with it.
    var request = new CertificateRequest($"CN=localhost, OU={Guid.NewGuid()}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("localhost");
    request.CertificateExtensions.Add(names.Build());
    using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
    File.WriteAllText(Path.ChangeExtension(pfx, ".crt"), made.ExportCertificatePem());
    File.WriteAllBytes(pfx, made.Export(X509ContentType.Pfx));
}
var certificate = X509CertificateLoader.LoadPkcs12FromFile(pfx, null);

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(port, listen => listen.UseHttps(certificate)));
var app = builder.Build();

app.MapPost("/api/domainservice/logon", async (HttpRequest request) =>
{
    if (request.Headers["X-DomainLogon-Key"] != key)
    {
        return Results.StatusCode(401);
    }

    JsonElement body;
    try
    {
        body = JsonDocument.Parse(await new StreamReader(request.Body).ReadToEndAsync()).RootElement;
    }
    catch (JsonException)
    {
        return Results.BadRequest();
    }
    if (body.ValueKind != JsonValueKind.Object ||
        !body.TryGetProperty("username", out var username) || !body.TryGetProperty("ip_address", out var ipAddress))
    {
        return Results.BadRequest();
    }

    Console.WriteLine($"Gateway recorded {username} at {ipAddress}");
    return Results.Json(new { username = username.ToString(), ip_address = ipAddress.ToString() });
});

app.Start();
Console.WriteLine($"Gateway stand-in listening on https://localhost:{port}");
app.WaitForShutdown();
