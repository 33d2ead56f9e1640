// Stand-in for the public SAP API of facturacion.example's e-CF service (…/api/public/sap/v1 and
// …/api/public/sap/qr): only what src/EcfSapAgente/EcfApi.cs and Runner.cs call, every answer
// computed from what it is sent, its state kept in memory.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using QRCoder;

namespace EcfSapAgente.Stubs;

public static class EcfApiStandin
{
    public static WebApplication Crear(IConfiguration cfg)
    {
        var app = Standins.App(cfg.GetValue<int>("puerto"), null);
        var p = "U_" + cfg["prefijoCampos"];
        var emitidos = new Dictionary<string, JsonObject>();   // "Invoices/7"
        var secuencias = new Dictionary<string, int>();        // por tipo de e-CF

        JsonObject Documento(string id, string estado, string? error = null, string? tipo = null,
                             string? encf = null, string? codigo = null, string? firma = null, string? qr = null) => new()
        {
            ["id"] = id, ["encf"] = encf, ["estado"] = estado, ["error"] = error, ["qrUrl"] = qr, ["imprimible"] = encf != null,
            ["camposSap"] = new JsonObject
            {
                [p + "TIPO"] = tipo, [p + "ENCF"] = encf, [p + "CODSEG"] = codigo, [p + "ESTADO"] = estado,
                [p + "FFIRMA"] = firma, [p + "QR"] = qr, [p + "ID"] = id, [p + "MSG"] = error?[..Math.Min(error.Length, 254)],
            },
        };

        JsonObject Emitir(string objeto, JsonObject b1)
        {
            var id = b1["DocEntry"]?.ToString() ?? "";
            if (emitidos.TryGetValue($"{objeto}/{id}", out var previo))
                return Respuesta("existing", previo.DeepClone(), "Ya se había emitido.");
            var fecha = b1["DocDate"]?.ToString() ?? "";
            if (string.CompareOrdinal(fecha, cfg["desde"]) < 0)
                return Respuesta("before_start", Documento(id, "SIN_EMITIR"), $"Fecha {fecha} anterior al inicio de la emisión ({cfg["desde"]}).");

            var tipo = objeto == "CreditNotes" ? "34"
                : Regex.IsMatch(b1["FederalTaxID"]?.ToString().Replace("-", "") ?? "", @"^\d{9}(\d{2})?$") ? "31" : "32";
            var total = (decimal?)b1["DocTotal"] ?? 0;
            var error = tipo == "34" && string.IsNullOrEmpty(b1[p + "NCFMOD"]?.ToString()) ? $"La nota de crédito no indica el e-NCF que modifica ({p}NCFMOD)."
                : (b1["DocumentLines"] as JsonArray)?.Count is null or 0 ? "El documento no tiene líneas."
                : total <= 0 ? "El total debe ser mayor que cero." : null;
            if (error != null) return Respuesta("rejected", Documento(id, "RECHAZADO", error, tipo), error);

            secuencias[tipo] = secuencias.GetValueOrDefault(tipo) + 1;
            var encf = $"E{tipo}{secuencias[tipo]:D10}";
            var firma = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");
            var codigo = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{cfg["rnc"]}|{encf}|{b1["CardCode"]}|{total}|{firma}")))[..6];
            var qr = $"https://facturacion.example/consulta-timbre?rnc={cfg["rnc"]}&encf={encf}" +
                     $"&monto={total.ToString("0.00", CultureInfo.InvariantCulture)}&codigo={codigo}";
            var doc = emitidos[$"{objeto}/{id}"] = Documento(id, "EN_PROCESO", null, tipo, encf, codigo, firma, qr);
            return Respuesta("emitted", doc.DeepClone(), "Emitido; la respuesta de la autoridad tributaria llega al consultar el estado.");
        }

        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Headers.Authorization == $"Bearer {cfg["token"]}") await next();
            else await Results.Json(new JsonObject { ["error"] = "Token no válido o revocado." }, statusCode: 401).ExecuteAsync(ctx);
        });
        var v1 = app.MapGroup("/api/public/sap/v1");

        v1.MapGet("info", () => new JsonObject
        {
            ["empresa"] = cfg["empresa"], ["rnc"] = cfg["rnc"], ["ambiente"] = cfg["ambiente"], ["desde"] = cfg["desde"],
            ["objetosB1"] = new JsonArray("Invoices", "CreditNotes"), ["escribirEnSap"] = true, ["prefijoCampos"] = cfg["prefijoCampos"],
        });

        v1.MapPost("emitir", (JsonObject b) =>
        {
            var objeto = (string?)b["objeto"];
            if (objeto is not ("Invoices" or "CreditNotes") || b["documentoB1"] is not JsonObject b1)
                return Results.BadRequest(new JsonObject { ["error"] = $"Objeto no admitido: {objeto}." });
            lock (emitidos) return Results.Json(Emitir(objeto, b1));
        });

        // The tax authority's answer to an emission in EN_PROCESO comes when its state is asked.
        v1.MapPost("estado", (JsonObject b) =>
        {
            lock (emitidos)
                return new JsonObject { ["items"] = new JsonArray(b["items"]!.AsArray().Select(i =>
                {
                    var id = i!["id"]!.ToString();
                    if (!emitidos.TryGetValue($"{i["objeto"]}/{id}", out var d)) return Documento(id, "SIN_EMITIR");
                    if ((string?)d["estado"] == "EN_PROCESO")
                    {
                        d["estado"] = "ACEPTADO";
                        d["camposSap"]![p + "ESTADO"] = "ACEPTADO";
                    }
                    return d.DeepClone();
                }).ToArray()) };
        });

        v1.MapPost("escrito", (JsonObject b) =>
        {
            lock (emitidos)
            {
                if (!emitidos.TryGetValue($"{b["objeto"]}/{b["id"]}", out var d))
                    return Results.NotFound(new JsonObject { ["error"] = "Documento no emitido." });
                d["escritoEnSap"] = DateTime.Now.ToString("s");
                return Results.Ok(new JsonObject { ["ok"] = true });
            }
        });

        app.MapGet("/api/public/sap/qr", (int s, string u) =>
            Results.File(PngByteQRCodeHelper.GetQRCode(u, QRCodeGenerator.ECCLevel.M, s), "image/png"));
        return app;
    }

    private static JsonObject Respuesta(string resultado, JsonNode documento, string mensaje) =>
        new() { ["resultado"] = resultado, ["documento"] = documento, ["mensaje"] = mensaje };
}
