// Stand-in for the update site, https://updates.example and https://launcher-updates.example:
// serves one folder over HTTPS on 127.0.0.1:443 for both names, answers byte ranges and gives
// 404 for what is missing. Arguments: the site folder and the server certificate (.pfx).
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseShutdownTimeout(TimeSpan.FromSeconds(2));
var certificate = X509CertificateLoader.LoadPkcs12FromFile(args[1], "");
builder.WebHost.ConfigureKestrel(server => server.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate)));
var app = builder.Build();
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(Path.GetFullPath(args[0])),
    ServeUnknownFileTypes = true,
    DefaultContentType = "application/octet-stream",
});
app.Run();
