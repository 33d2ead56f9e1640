// Stand-ins: starts the Service Layer and e-CF API stand-ins with the settings of stubs.json.
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace EcfSapAgente.Stubs;

public static class Standins
{
    /// <summary>Starts both on loopback; a port of 0 takes a free one, read back from Urls.</summary>
    public static async Task<(WebApplication Sap, WebApplication Ecf)> Iniciar(string[] args)
    {
        var cfg = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "stubs.json"))
            .AddCommandLine(args).Build();
        var sap = ServiceLayerStandin.Crear(cfg.GetSection("sap"));
        var ecf = EcfApiStandin.Crear(cfg.GetSection("ecf"));
        await sap.StartAsync();
        await ecf.StartAsync();
        return (sap, ecf);
    }

    /// <summary>A bare server on loopback, with no settings file or variable of its own.</summary>
    public static WebApplication App(int puerto, X509Certificate2? cert)
    {
        var b = WebApplication.CreateEmptyBuilder(new());
        b.Logging.AddConsole().SetMinimumLevel(LogLevel.Warning);
        b.Services.AddRoutingCore();
        b.WebHost.UseKestrelCore().ConfigureKestrel(k =>
            k.Listen(IPAddress.Loopback, puerto, l => { if (cert != null) l.UseHttps(cert); }));
        return b.Build();
    }
}
