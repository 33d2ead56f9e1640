using System.Text.Json.Nodes;
using EcfSapAgente.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Xunit;

// The agent takes one lock file and reads one appsettings.json: its runs never overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EcfSapAgente.Tests;

/// <summary>Runs the agent in this process through its own Main, on an appsettings.json written beside it.</summary>
internal static class Agente
{
    public static async Task<(int Codigo, string Salida)> Correr(JsonObject ajustes, params string[] args)
    {
        File.WriteAllText(Config.FilePath, ajustes.ToJsonString());
        var salida = new StringWriter();
        var (o, e) = (Console.Out, Console.Error);
        Console.SetOut(salida);
        Console.SetError(salida);
        try { return ((int)(await Task.Run(() => typeof(Config).Assembly.EntryPoint!.Invoke(null, [args])))!, salida.ToString()); }
        finally { Console.SetOut(o); Console.SetError(e); }
    }

    /// <summary>Settings for the stand-ins of stubs.json at these addresses.</summary>
    public static JsonObject Ajustes(string sap, string ecf, string qr = "") => new()
    {
        ["ecf"] = new JsonObject { ["api"] = ecf + "/api/public/sap/v1", ["token"] = "sapc_prueba_0123456789" },
        ["sap"] = new JsonObject
        {
            ["serviceLayer"] = sap + "/b1s/v1", ["companyDb"] = "SBO_PRUEBA", ["usuario"] = "manager", ["clave"] = "clave-prueba",
        },
        ["qr"] = new JsonObject { ["carpeta"] = qr, ["escala"] = 2 },
    };

    /// <summary>A document as SAP holds it now, read through the agent's own client.</summary>
    public static async Task<JsonObject> EnSap(string obj, int id)
    {
        var cfg = Config.Load();
        using var sl = new ServiceLayer(cfg);
        await sl.Login(cfg);
        return await sl.Get(obj, id.ToString());
    }

    /// <summary>A loopback server that answers (status, body) to (path, JSON body), for answers the stand-ins never give.</summary>
    public static async Task<WebApplication> Guion(Func<string, JsonNode?, (int, string)> responder)
    {
        var app = Standins.App(0, null);
        app.Run(async ctx =>
        {
            var cuerpo = ctx.Request.ContentLength > 0 ? await JsonNode.ParseAsync(ctx.Request.Body) : null;
            var (status, texto) = responder(ctx.Request.Path, cuerpo);
            ctx.Response.StatusCode = status;
            await ctx.Response.WriteAsync(texto);
        });
        await app.StartAsync();
        return app;
    }

    public static string Url(this WebApplication app) => app.Urls.First();
}

/// <summary>Each test gets its own stand-ins, fresh from stubs/, on free ports.</summary>
public abstract class ConStandins : IAsyncLifetime
{
    protected WebApplication Sap = null!, Ecf = null!;
    protected readonly string Qr = Directory.CreateTempSubdirectory("ecf-qr").FullName;

    protected JsonObject Ajustes => Agente.Ajustes(Sap.Url(), Ecf.Url(), Qr);

    public async Task InitializeAsync() => (Sap, Ecf) = await Standins.Iniciar(["--sap:puerto=0", "--ecf:puerto=0"]);

    public async Task DisposeAsync()
    {
        await Sap.DisposeAsync();
        await Ecf.DisposeAsync();
        Directory.Delete(Qr, true);
    }
}
