using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace EcfSapAgente;

/// <summary>Cliente del Service Layer de SAP B1: sesión, consulta, actualización y UDF.</summary>
public sealed class ServiceLayer : IDisposable
{
    private readonly HttpClient _http;
    private readonly string _base;

    /// <summary>Nombre completo del UDF (U_ + prefijo + nombre).</summary>
    public string Udf(string name) => "U_" + Prefix + name;

    /// <summary>
    /// With the default prefix, Udf("ENCF") gives "U_ECF_ENCF". EnsureUdfs reads the prefix when it
    /// runs, so set it before calling either.
    /// </summary>
    public string Prefix { get; set; } = "ECF_";

    public ServiceLayer(Config cfg)
    {
        // The trailing slash matters: without it, relative paths such as "Login" would replace the
        // last path segment of the base address instead of being appended to it.
        _base = cfg.ServiceLayer + "/";
        // The cookie container keeps the session cookie from Login for every later call on this
        // client.
        var handler = new HttpClientHandler { CookieContainer = new CookieContainer(), UseCookies = true };
        if (cfg.AceptarCertificadoLocal && IsLocal(new Uri(_base).Host))
            handler.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;
        _http = new HttpClient(handler) { BaseAddress = new Uri(_base), Timeout = TimeSpan.FromSeconds(60) };
    }

    // Solo un host local (localhost, nombre sin dominio, .local, loopback o IPv4 privada)
    // acepta un certificado autofirmado; el resto pasa por la validación normal.
    private static bool IsLocal(string host)
    {
        if (host == "localhost" || !host.Contains('.')) return true;
        if (!System.Net.IPAddress.TryParse(host, out var ip)) return host.EndsWith(".local", StringComparison.OrdinalIgnoreCase);
        if (System.Net.IPAddress.IsLoopback(ip)) return true;
        var b = ip.GetAddressBytes();
        // `&&` binds tighter than `||`, so this matches 10.x, 172.16–172.31 and 192.168.x.
        if (b.Length == 4) return b[0] == 10 || b[0] == 172 && b[1] >= 16 && b[1] <= 31 || b[0] == 192 && b[1] == 168;
        return false; // IPv6: sin red privada conocida aquí
    }

    /// <summary>
    /// Extrae el mensaje de error de SAP que trae una respuesta del Service Layer. Si la
    /// respuesta no viene en JSON (por ejemplo una página de error del servidor), devuelve
    /// un extracto del cuerpo para no ocultar la causa con una excepción de formato.
    /// </summary>
    private static async Task<string> Error(HttpResponseMessage r)
    {
        // The body is read as text first so the catch can still show it when it is not JSON. That
        // excerpt is capped at 300 characters.
        var body = await r.Content.ReadAsStringAsync();
        try
        {
            var n = JsonNode.Parse(body);
            // Takes the message from error.message.value, or from error.message when that is a
            // plain string; otherwise the whole body is used.
            var m = n?["error"]?["message"];
            return $"HTTP {(int)r.StatusCode}: " + ((m as JsonObject)?["value"] ?? m ?? body);
        }
        catch { return $"HTTP {(int)r.StatusCode}: " + body[..Math.Min(body.Length, 300)]; }
    }

    /// <summary>Inicia la sesión con el usuario técnico; la cookie de sesión queda dentro del cliente.</summary>
    public async Task Login(Config cfg)
    {
        var r = await _http.PostAsJsonAsync("Login", new { CompanyDB = cfg.CompanyDb, UserName = cfg.Usuario, Password = cfg.Clave });
        if (!r.IsSuccessStatusCode) throw new InvalidOperationException("Service Layer rechazó el inicio de sesión: " + await Error(r));
    }

    /// <summary>Cierra la sesión; un error aquí no debe ocultar el resultado del trabajo hecho.</summary>
    public async Task Logout()
    {
        try { await _http.PostAsync("Logout", null); } catch { }
    }

    /// <summary>Lee documentos con el filtro OData dado, ordenados por DocEntry.</summary>
    public async Task<List<JsonObject>> Query(string obj, string filter, int top, string select = "DocEntry,DocNum")
    {
        var url = $"{obj}?$select={select}&$filter={Uri.EscapeDataString(filter)}&$orderby=DocEntry&$top={top}";
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // Asks for the whole result in one page. Only the first page's "value" array is read, so
        // any rows past the server's page size would be dropped.
        req.Headers.Add("Prefer", $"odata.maxpagesize={top}");
        var r = await _http.SendAsync(req);
        if (!r.IsSuccessStatusCode) throw new InvalidOperationException($"No se pudieron leer {obj}: " + await Error(r));
        var node = JsonNode.Parse(await r.Content.ReadAsStringAsync());
        // A response without "value" yields an empty list.
        var value = node?["value"]?.AsArray() ?? new JsonArray();
        return value.Select(n => n!.AsObject()).ToList();
    }

    public async Task<JsonObject> Get(string obj, string docEntry)
    {
        var r = await _http.GetAsync($"{obj}({docEntry})");
        if (!r.IsSuccessStatusCode) throw new InvalidOperationException($"No se pudo leer {obj}({docEntry}): " + await Error(r));
        return JsonNode.Parse(await r.Content.ReadAsStringAsync())!.AsObject();
    }

    public async Task Patch(string obj, string docEntry, JsonObject fields)
    {
        using var req = new HttpRequestMessage(HttpMethod.Patch, $"{obj}({docEntry})")
        { Content = new StringContent(fields.ToJsonString(), Encoding.UTF8, "application/json") };
        var r = await _http.SendAsync(req);
        if (!r.IsSuccessStatusCode) throw new InvalidOperationException($"No se pudo escribir en {obj}({docEntry}): " + await Error(r));
    }

    /// <summary>
    /// Crea los UDF en OINV y ORIN si no existen. Devuelve las líneas para el log.
    /// </summary>
    public async Task<List<string>> EnsureUdfs()
    {
        var p = Prefix;
        var defs = new[]
        {
            (p+"TIPO", "Tipo e-CF (31, 32...)", "db_Alpha", 3), (p+"ENCF", "e-NCF", "db_Alpha", 13),
            (p+"CODSEG", "Código de seguridad e-CF", "db_Alpha", 6), (p+"ESTADO", "Estado e-CF", "db_Alpha", 30),
            (p+"FFIRMA", "Fecha y hora de firma e-CF", "db_Alpha", 25), (p+"QR", "URL del QR e-CF (DGII)", "db_Memo", 0),
            (p+"QRIMG", "Ruta de la imagen QR", "db_Alpha", 254), (p+"ID", "Id del comprobante en e-CF", "db_Alpha", 36),
            (p+"MSG", "Mensaje e-CF", "db_Alpha", 254), (p+"NCFMOD", "e-NCF modificado (notas)", "db_Alpha", 19),
            (p+"FNCFMOD", "Fecha del e-NCF modificado", "db_Date", 0), (p+"CORREO", "Correo para enviar el e-CF", "db_Alpha", 100)
        };
        var lines = new List<string>();
        foreach (var table in new[] { "OINV", "ORIN" })
            foreach (var (name, desc, type, size) in defs)
            {
                var body = new JsonObject { ["Name"] = name, ["Description"] = desc, ["Type"] = type, ["TableName"] = table };
                // Memo and date fields have size 0 and are sent without Size; ENCF, for example,
                // gets Size and EditSize 13.
                if (size > 0) { body["Size"] = size; body["EditSize"] = size; }
                var r = await _http.PostAsync("UserFieldsMD", new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"));
                if (r.IsSuccessStatusCode) lines.Add($"{table}.U_{name}: creado");
                else
                {
                    var e = await Error(r);
                    // A field counts as already present when the error mentions "exist" or carries
                    // -2035. Any other error is logged as is and the loop goes on without
                    // throwing.
                    lines.Add($"{table}.U_{name}: {(e.Contains("exist", StringComparison.OrdinalIgnoreCase) || e.Contains("-2035") ? "ya existía" : e)}");
                }
            }
        return lines;
    }

    public void Dispose() => _http.Dispose();
}
