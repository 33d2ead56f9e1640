// Stand-in for SAP Business One's Service Layer (https://…/b1s/v1): only what
// src/EcfSapAgente/ServiceLayer.cs calls, over the documents of documentos.json kept in memory.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace EcfSapAgente.Stubs;

public static class ServiceLayerStandin
{
    private static readonly Dictionary<string, string> Tablas = new() { ["OINV"] = "Invoices", ["ORIN"] = "CreditNotes" };

    public static WebApplication Crear(IConfiguration cfg)
    {
        var app = Standins.App(cfg.GetValue<int>("puerto"), Certificado());
        var docs = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "documentos.json")))!.AsObject();
        var campos = new HashSet<string>();   // "Invoices.U_ECF_ENCF", once UserFieldsMD created it
        var sesiones = new HashSet<string>();

        JsonObject? Buscar(string obj, int id) =>
            (docs[obj] as JsonArray)?.Select(d => d!.AsObject()).FirstOrDefault(d => (int)d["DocEntry"]! == id);
        string? Desconocido(string obj, IEnumerable<string> nombres) =>
            nombres.FirstOrDefault(n => n.StartsWith("U_") && !campos.Contains($"{obj}.{n}"));

        app.Use(async (ctx, next) =>
        {
            bool viva;
            lock (docs) viva = sesiones.Contains(ctx.Request.Cookies["B1SESSION"] ?? "");
            if (viva || ctx.Request.Path == "/b1s/v1/Login") await next();
            else await Error(401, 301, "Sesión no válida o vencida: inicie sesión con Login.").ExecuteAsync(ctx);
        });
        var api = app.MapGroup("/b1s/v1");

        api.MapPost("Login", (JsonObject b, HttpContext ctx) =>
        {
            if ((string?)b["CompanyDB"] != cfg["companyDb"] || (string?)b["UserName"] != cfg["usuario"]
                || (string?)b["Password"] != cfg["clave"])
                return Error(401, 100, "Compañía, usuario o contraseña no válidos.");
            var id = Guid.NewGuid().ToString();
            lock (docs) sesiones.Add(id);
            ctx.Response.Cookies.Append("B1SESSION", id, new CookieOptions { Path = "/b1s", HttpOnly = true, Secure = true });
            // Sessions here never expire and are removed only by Logout, unlike the Service Layer,
            // which ends a session after SessionTimeout idle minutes.
            return Results.Json(new JsonObject { ["SessionId"] = id, ["SessionTimeout"] = 30 });
        });

        api.MapPost("Logout", (HttpContext ctx) =>
        {
            lock (docs) sesiones.Remove(ctx.Request.Cookies["B1SESSION"] ?? "");
            return Results.NoContent();
        });

        api.MapPost("UserFieldsMD", (JsonObject b) =>
        {
            var tabla = (string?)b["TableName"] ?? "";
            if (!Tablas.TryGetValue(tabla, out var obj)) return Error(400, 200, $"Tabla «{tabla}» no admitida.");
            lock (docs)
                if (!campos.Add($"{obj}.U_{b["Name"]}"))
                    return Error(400, -2035, $"El campo U_{b["Name"]} ya existe en {tabla}.");
            return Results.Json(b, statusCode: 201);
        });

        api.MapGet("{obj}", (string obj, HttpRequest q) =>
        {
            lock (docs)
            {
                if (docs[obj] is not JsonArray lista) return Error(404, 404, $"Recurso «{obj}» desconocido.");
                Filtro f;
                // A query without $filter gives no tokens, so Filtro throws and the stub answers
                // 400. The Service Layer lists the collection unfiltered.
                try { f = new Filtro(q.Query["$filter"].ToString()); }
                catch (FormatException e) { return Error(400, 201, e.Message); }
                if (Desconocido(obj, f.Nombres) is { } u) return Error(400, 202, $"Propiedad no válida: '{u}'.");
                var top = int.TryParse(q.Query["$top"], out var t) ? t : 20;
                var select = q.Query["$select"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries);
                var valor = lista.Select(d => d!.AsObject()).Where(f.Cumple).OrderBy(d => (int)d["DocEntry"]!).Take(top)
                    .Select(d => select.Length == 0 ? d.DeepClone()
                        : new JsonObject(select.Select(s => KeyValuePair.Create(s, d[s]?.DeepClone()))));
                return Results.Json(new JsonObject { ["value"] = new JsonArray(valor.ToArray()) });
            }
        });

        api.MapGet("{obj}({id})", (string obj, int id) =>
        {
            lock (docs) return Buscar(obj, id) is { } d ? Results.Json(d.DeepClone()) : NoExiste(obj, id);
        });

        api.MapPatch("{obj}({id})", (string obj, int id, JsonObject cambios) =>
        {
            lock (docs)
            {
                if (Buscar(obj, id) is not { } d) return NoExiste(obj, id);
                if (Desconocido(obj, cambios.Select(c => c.Key)) is { } u) return Error(400, 202, $"Propiedad no válida: '{u}'.");
                foreach (var (k, v) in cambios) d[k] = v?.DeepClone();
                return Results.NoContent();
            }
        });
        return app;
    }

    private static IResult NoExiste(string obj, int id) => Error(404, -2028, $"No existe {obj}({id}).");

    /// <summary>The error body as the Service Layer sends it.</summary>
    private static IResult Error(int status, int code, string mensaje) => Results.Json(new JsonObject
    {
        ["error"] = new JsonObject { ["code"] = code, ["message"] = new JsonObject { ["lang"] = "es", ["value"] = mensaje } },
    }, statusCode: status);

    /// <summary>Self-signed, made at each start, as a Service Layer installed on site has.</summary>
    private static X509Certificate2 Certificado()
    {
        using var key = ECDsa.Create();
        var req = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        using var c = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(c.Export(X509ContentType.Pfx), null);
    }
}
