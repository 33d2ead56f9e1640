using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace EcfSapAgente.Tests;

/// <summary>The rules and error paths that the commands rest on, grouped by the part that holds them.</summary>
public class ReglasTests : ConStandins
{
    /// <summary>
    /// Builds the document JSON that a scripted emitir or estado answer carries. Its encf is a
    /// fixed prefix plus the id, so id "1" gives "E310000000001". Its camposSap holds only
    /// U_ECF_ESTADO and U_ECF_MSG, so those are the only fields the runner can be asked to write.
    /// </summary>
    private static string Documento(string id, string estado, string? mensaje = null) => new JsonObject
    {
        ["id"] = id, ["encf"] = "E31000000000" + id, ["estado"] = estado, ["qrUrl"] = "https://q/" + id, ["imprimible"] = true,
        ["camposSap"] = new JsonObject { ["U_ECF_ESTADO"] = estado, ["U_ECF_MSG"] = mensaje },
    }.ToJsonString();

    /// <summary>An e-CF API that answers info with these fields and emitir with what the test says of each document.</summary>
    private static Task<WebApplication> Api(string info, Func<string, string> emitir,
        Func<JsonNode, string>? estado = null) => Agente.Guion((ruta, b) =>
        ruta.EndsWith("/info") ? (200, $$"""{"desde":"2026-01-01",{{info}}}""")
        : ruta.EndsWith("/emitir") ? (200, emitir($"{b!["objeto"]}{b["documentoB1"]!["DocEntry"]}"))
        : ruta.EndsWith("/estado") ? (200, $$"""{"items":[{{string.Join(",", b!["items"]!.AsArray().Select(i => estado!(i!)))}}]}""")
        : ruta.EndsWith("/qr") ? (500, "sin QR") : (200, "{}"));

    private async Task<JsonObject> Preparado(WebApplication api)
    {
        var ajustes = Agente.Ajustes(Sap.Url(), api.Url(), Qr);
        await Agente.Correr(ajustes, "preparar");
        return ajustes;
    }

    /// <summary>
    /// Each row blanks one setting and checks only the start of the error message. companyDb and
    /// usuario share the serviceLayer message. The token row sets a value rather than blanking it,
    /// so a token without the expected prefix is reported as missing.
    /// </summary>
    [Theory]
    [InlineData("ecf.token", "prueba_sin_prefijo", "Falta ecf.token")]
    [InlineData("sap.serviceLayer", "", "Complete sap.serviceLayer")]
    [InlineData("sap.companyDb", "", "Complete sap.serviceLayer")]
    [InlineData("sap.usuario", "", "Complete sap.serviceLayer")]
    [InlineData("sap.clave", "", "Falta la contraseña de SAP")]
    public void Config_rechaza_lo_que_falta(string clave, string valor, string mensaje)
    {
        var ajustes = Agente.Ajustes("https://localhost:1", "http://localhost:1");
        var ruta = clave.Split('.');
        ajustes[ruta[0]]![ruta[1]] = valor;
        // Config.Load reads Config.FilePath itself, so the edited settings must be written there
        // before it is called.
        File.WriteAllText(Config.FilePath, ajustes.ToJsonString());
        Assert.StartsWith(mensaje, Assert.Throws<InvalidOperationException>(Config.Load).Message);
    }

    /// <summary>
    /// The rows show the limits: maxPorCorrida 500 becomes 100, 0 becomes 1, and 7 stays 7. A JSON
    /// false and the string "FALSE" both turn certificate acceptance off, while "no" leaves it on.
    /// </summary>
    [Theory]
    [InlineData("500", "false", 100, false)]
    [InlineData("0", "\"FALSE\"", 1, false)]
    [InlineData("7", "\"no\"", 7, true)]
    public void Config_limita_maxPorCorrida_y_solo_false_apaga_el_certificado(string max, string aceptar, int esperado, bool acepta)
    {
        var ajustes = Agente.Ajustes("https://localhost:1", "http://localhost:1");
        ajustes["maxPorCorrida"] = JsonNode.Parse(max);
        ajustes["sap"]!["aceptarCertificadoLocal"] = JsonNode.Parse(aceptar);
        File.WriteAllText(Config.FilePath, ajustes.ToJsonString());
        var cfg = Config.Load();
        Assert.Equal((esperado, acepta), (cfg.MaxPorCorrida, cfg.AceptarCertificadoLocal));
    }

    [Fact]
    public async Task Runner_no_escribe_lo_ocupado_lo_anterior_al_inicio_ni_el_error_de_comunicacion()
    {
        // Invoices1 answers busy, Invoices2 before_start, and CreditNotes1 an error result with
        // ERROR_COMUNICACION. Any other key, here CreditNotes2, gets a body with only an error.
        // The output names that last document as CreditNotes 5002.
        await using var api = await Api("\"prefijoCampos\":\"ECF_\"", d => d switch
        {
            "Invoices1" => """{"resultado":"busy","documento":{"estado":"EN_PROCESO"},"mensaje":"ocupado"}""",
            "Invoices2" => """{"resultado":"before_start","documento":{"estado":"SIN_EMITIR"},"mensaje":"antes"}""",
            "CreditNotes1" => """{"resultado":"error","documento":{"estado":"ERROR_COMUNICACION","error":"sin red"}}""",
            _ => """{"error":"sin documento"}""",
        });
        var salida = (await Agente.Correr(await Preparado(api))).Salida;

        Assert.Contains("Corrida terminada: 0 emitidos, 2 con error o en revisión.", salida);
        Assert.Contains("CreditNotes 5002: sin documento", salida);
        foreach (var (obj, id) in new[] { ("Invoices", 1), ("Invoices", 2), ("CreditNotes", 1) })
            Assert.Null((await Agente.EnSap(obj, id))["U_ECF_ESTADO"]);
    }

    [Fact]
    public async Task Runner_sin_imagen_QR_solo_avisa_y_escribe_los_campos()
    {
        // d[^1..] keeps the last character of the key, so "Invoices1" answers with a document
        // whose id is "1". Because Api fails every QR request with 500, this test sees the runner
        // warn about the image and still write the other fields.
        await using var api = await Api("\"escribirEnSap\":true", d => $$"""{"resultado":"emitted","documento":{{Documento(d[^1..], "ACEPTADO")}}}""");
        var salida = (await Agente.Correr(await Preparado(api))).Salida;

        Assert.Contains("Invoices 1: no se pudo guardar la imagen QR", salida);
        var factura = await Agente.EnSap("Invoices", 1);
        Assert.Equal("ACEPTADO", (string?)factura["U_ECF_ESTADO"]);
        // No image was saved, so the image path field is left empty while U_ECF_ESTADO is written.
        Assert.Null(factura["U_ECF_QRIMG"]);
    }

    [Fact]
    public async Task Runner_con_escribirEnSap_false_no_escribe_nada()
    {
        // With escribirEnSap false in info, all four documents still count as emitted, but
        // U_ECF_ESTADO stays null in SAP.
        await using var api = await Api("\"escribirEnSap\":false", d => $$"""{"resultado":"emitted","documento":{{Documento(d[^1..], "ACEPTADO")}}}""");
        var salida = (await Agente.Correr(await Preparado(api))).Salida;

        Assert.Contains("Corrida terminada: 4 emitidos, 0 con error o en revisión.", salida);
        Assert.Null((await Agente.EnSap("Invoices", 1))["U_ECF_ESTADO"]);
    }

    [Fact]
    public async Task Runner_en_el_seguimiento_solo_escribe_un_estado_final()
    {
        // Only CreditNotes2 reaches ACEPTADO here. FIRMADO, SIN_EMITIR and EN_PROCESO are the
        // states the test expects the runner not to write during follow-up.
        var estados = new Dictionary<string, string>
        {
            ["Invoices1"] = "FIRMADO", ["Invoices2"] = "SIN_EMITIR", ["CreditNotes1"] = "EN_PROCESO", ["CreditNotes2"] = "ACEPTADO",
        };
        // Emission always answers EN_PROCESO, so each state in the dictionary reaches the runner
        // only through the estado answers. Every such answer carries the message "seguimiento",
        // which is how a write shows up in U_ECF_MSG.
        await using var api = await Api("\"escribirEnSap\":true",
            d => $$"""{"resultado":"emitted","documento":{{Documento(d[^1..], "EN_PROCESO")}}}""",
            i => Documento((string)i["id"]!, estados[$"{i["objeto"]}{i["id"]}"], "seguimiento"));
        await Agente.Correr(await Preparado(api));

        foreach (var (obj, id) in new[] { ("Invoices", 1), ("Invoices", 2), ("CreditNotes", 1) })
            Assert.Null((await Agente.EnSap(obj, id))["U_ECF_MSG"]);
        Assert.Equal("seguimiento", (string?)(await Agente.EnSap("CreditNotes", 2))["U_ECF_MSG"]);
    }

    [Theory]
    [InlineData(401, "{}", "facturacion.example rechazó el token de la conexión")]
    [InlineData(503, "{\"error\":\"mantenimiento\"}", "facturacion.example no disponible (HTTP 503): mantenimiento")]
    [InlineData(200, "<html>", "Respuesta no JSON (HTTP 200)")]
    public async Task EcfApi_detiene_en_401_y_5xx_y_marca_lo_que_no_es_JSON(int status, string cuerpo, string mensaje)
    {
        // The scripted server ignores route and body and answers every request with the row's
        // status and body.
        await using var api = await Agente.Guion((_, _) => (status, cuerpo));
        using var ecf = new EcfApi(new Config { Api = api.Url(), Token = "sapc_x" });
        // A 200 answer does not throw. Its non-JSON body comes back as an object whose "error"
        // holds the message. The 401 and 503 rows must throw InvalidOperationException from Info
        // instead.
        var error = status == 200 ? (string?)(await ecf.Info())["error"]
            : (await Assert.ThrowsAsync<InvalidOperationException>(ecf.Info)).Message;
        Assert.StartsWith(mensaje, error);
    }

    [Fact]
    public async Task ServiceLayer_rechaza_una_clave_equivocada()
    {
        var ajustes = Ajustes;
        ajustes["sap"]!["clave"] = "otra";
        var (codigo, salida) = await Agente.Correr(ajustes, "probar");
        Assert.Equal(1, codigo);
        Assert.Contains("Service Layer rechazó el inicio de sesión: HTTP 401: Compañía, usuario o contraseña no válidos.", salida);
    }

    /// <summary>
    /// The two rows differ only in the shape of message: an object with value, or a plain string.
    /// Both must yield the same text.
    /// </summary>
    [Theory]
    [InlineData("""{"error":{"code":-2035,"message":{"lang":"en-us","value":"already exists"}}}""")]
    [InlineData("""{"error":{"code":-2035,"message":"already exists"}}""")]
    public async Task ServiceLayer_toma_el_mensaje_de_error_de_SAP(string cuerpo)
    {
        await using var sap = await Agente.Guion((_, _) => (400, cuerpo));
        using var sl = new ServiceLayer(new Config { ServiceLayer = sap.Url() });
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => sl.Patch("Invoices", "1", new JsonObject()));
        Assert.Equal("No se pudo escribir en Invoices(1): HTTP 400: already exists", e.Message);
    }

    [Fact]
    public async Task Program_omite_la_corrida_mientras_otra_tiene_el_candado()
    {
        // Opening the lock file with FileShare.None holds the lock, and it is held only inside
        // this using block. A run started meanwhile must exit 0 with the skip message rather than
        // fail.
        using (new FileStream(Path.Combine(Path.GetTempPath(), "ecf-sap-agente.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            var (codigo, salida) = await Agente.Correr(Ajustes);
            Assert.Equal(0, codigo);
            Assert.Contains("Otra corrida sigue en curso; se omite esta.", salida);
        }
    }

    [Fact]
    public void Logger_escribe_un_nombre_sin_carpeta_y_rota_pasados_5000000_bytes()
    {
        // The current directory is process-wide, so it is moved to Qr to keep the bare
        // "agente.log" there and is restored in finally even when an assertion fails.
        var antes = Environment.CurrentDirectory;
        Environment.CurrentDirectory = Qr;
        try
        {
            new Logger("agente.log").Info("primera");
            Assert.Contains("primera", File.ReadAllText("agente.log"));
            // This is 5,000,001 bytes, one past the limit. The next write through a new Logger
            // must move the whole file to agente.log.1 and start agente.log afresh with "segunda".
            File.WriteAllBytes("agente.log", new byte[5_000_001]);
            new Logger("agente.log").Info("segunda");
            Assert.Equal(5_000_001, new FileInfo("agente.log.1").Length);
            Assert.EndsWith("segunda" + Environment.NewLine, File.ReadAllText("agente.log"));
        }
        finally { Environment.CurrentDirectory = antes; }
    }
}
