// Stand-in for Microsoft's cloud (Azure AD sign-in and tokens, Microsoft Graph, the Bot Framework channels, the
// Cognitive Services), which can't be reached here: serves HTTPS on 127.0.0.1 from directory.json and keeps what
// Chime posts in memory.
// dotnet MicrosoftCloud.dll [--port 44300] [--cert cert.pem --key key.pem] [--data directory.json]
using System.Net;
using System.Security.Cryptography.X509Certificates;
using MicrosoftCloud;

var options = new Dictionary<string, string> { ["--port"] = "44300", ["--data"] = Path.Combine(AppContext.BaseDirectory, "directory.json") };
for (var i = 0; i + 1 < args.Length; i += 2)
{
    options[args[i]] = args[i + 1];
}
var port = int.Parse(options["--port"]);
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen =>
{
    if (options.ContainsKey("--cert"))
    {
        listen.UseHttps(X509Certificate2.CreateFromPemFile(options["--cert"], options["--key"]));
    }
}));
var app = builder.Build();
var directory = CloudDirectory.Load(options["--data"], (options.ContainsKey("--cert") ? "https" : "http") + "://127.0.0.1:" + port);
SignIn.Map(app, directory);
Graph.Map(app, directory);
BotFramework.Map(app, directory);
Cognitive.Map(app, directory);
app.Run();
