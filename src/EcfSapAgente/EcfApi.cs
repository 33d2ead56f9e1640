/*
 * Calls the public SAP API of the invoicing service through one HttpClient that sends the bearer
 * token from Config on every request. Each action goes through Send, which requests the base URL
 * plus the action name and parses the reply as a JSON object. Send turns 401 and 5xx replies into
 * exceptions, while other statuses, 4xx included, reach the caller with their body. QrPng bypasses
 * Send and fetches raw bytes from a path outside the base.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EcfSapAgente;

/// <summary>
/// Cliente de la API pública: info, emitir, estado, escrito, QR.
/// </summary>
public sealed class EcfApi : IDisposable
{
    private readonly HttpClient _http;
    private readonly string _base;

    public EcfApi(Config cfg)
    {
        // The added "/" pairs with Config trimming it, so "info" resolves to ".../v1/info".
        _base = cfg.Api + "/";
        // The 90-second timeout applies to each request separately.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
        _http.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", cfg.Token);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("ecf-sap-agente/1.0");
    }

    private async Task<(int Status, JsonObject Json)> Send(HttpMethod method, string action,
                                                           JsonObject? body = null)
    {
        using var req = new HttpRequestMessage(method, _base + action);
        if (body is not null)
            req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

        var r = await _http.SendAsync(req);
        string raw = await r.Content.ReadAsStringAsync();

        JsonObject json;
        // An empty or "null" body becomes an empty object. A body that is not a JSON object
        // becomes one holding an "error" message, so callers can always index Json.
        try { json = JsonNode.Parse(raw)?.AsObject() ?? new JsonObject(); }
        catch { json = new JsonObject { ["error"] = $"Respuesta no JSON (HTTP {(int)r.StatusCode})" }; }

        // These checks run after parsing so that the 5xx message can include the server's "error"
        // field.
        if (r.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            throw new InvalidOperationException(
                "facturacion.example rechazó el token de la conexión (revocado, inactivo o mal copiado).");
        if ((int)r.StatusCode >= 500)
            throw new InvalidOperationException($"facturacion.example no disponible (HTTP " +
                                                $"{(int)r.StatusCode}): {json["error"]}");
        return ((int)r.StatusCode, json);
    }

    public async Task<JsonObject> Info() => (await Send(HttpMethod.Get, "info")).Json;

    /// <summary>
    /// DeepClone is needed because a JsonNode can have only one parent, and attaching the caller's
    /// node directly would fail if it already sits in another tree.
    /// </summary>
    public async Task<JsonObject> Emitir(string objeto, JsonObject documentoB1) =>
        (await Send(HttpMethod.Post, "emitir", new JsonObject
        {
            ["objeto"] = objeto,
            ["documentoB1"] = documentoB1.DeepClone(),
        })).Json;

    /// <summary>
    /// All pairs go out in one request. A reply without "items" yields an empty array.
    /// </summary>
    public async Task<JsonArray> Estado(IEnumerable<(string Objeto, string Id)> items)
    {
        var arr = new JsonArray();
        foreach (var (o, i) in items) arr.Add(new JsonObject { ["objeto"] = o, ["id"] = i });
        var r = await Send(HttpMethod.Post, "estado", new JsonObject { ["items"] = arr });
        return r.Json["items"]?.AsArray() ?? new JsonArray();
    }

    /// <summary>
    /// The reply is discarded, so only a 401 or 5xx surfaces as an error here.
    /// </summary>
    public async Task Escrito(string objeto, string id) =>
        await Send(HttpMethod.Post, "escrito", new JsonObject { ["objeto"] = objeto, ["id"] = id });

    /// <summary>PNG del QR, generado por el servidor de la API.</summary>
    public async Task<byte[]> QrPng(string qrUrl, int escala)
    {
        var host = new Uri(_base).GetLeftPart(UriPartial.Authority);
        return await _http.GetByteArrayAsync(
            $"{host}/api/public/sap/qr?s={escala}&u={Uri.EscapeDataString(qrUrl)}");
    }

    public void Dispose() => _http.Dispose();
}
