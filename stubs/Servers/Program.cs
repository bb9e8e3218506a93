// Stand-in servers: one ASP.NET Core minimal-API program on 127.0.0.1 that holds every service the code talks to, in memory.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Servers
{
    /// <summary>
    /// Settings come from the command line (or environment): --port (default 5080, 0 = any free port) and each
    /// service's own keys (see ClaraGateway, PlatformStore, LobbyApi). Each service maps its endpoints under its own
    /// path prefix: /clara, /platform, /lobby.
    /// </summary>
    public static class StandInServers
    {
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            int port = builder.Configuration.GetValue("port", 5080);
            builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
            builder.Services.AddSingleton<PlatformStore>();
            var app = builder.Build();
            ClaraGateway.Map(app);
            PlatformApi.Map(app);
            LobbyApi.Map(app);
            return app;
        }

        public static void Main(string[] args) => Create(args).Run();
    }
}
