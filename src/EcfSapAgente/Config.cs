/*
 * Reads appsettings.json from the executable's folder into an immutable settings object. When a
 * protected SAP password is present it is decrypted. Incomplete configurations are rejected with
 * messages that tell the operator what to fill in. ProtectPassword rewrites the same file so the
 * encrypted value replaces the plain one, and Load prefers that value on the next start. Both
 * directions go through Dpapi, so the stored password only reads back on the machine that wrote
 * it.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EcfSapAgente;

public sealed class Config
{
    public static string FilePath =>
        Path.Combine(AppContext.BaseDirectory, "appsettings.json");

    public static Config Load()
    {
        var root = JsonNode.Parse(File.ReadAllText(FilePath))
            ?? throw new InvalidOperationException("appsettings.json vacío");

        // Walks a dotted path such as "sap.usuario" one key at a time, and a missing key at any
        // level yields the default. A number or boolean comes back as its JSON text, so "escala":
        // 8 gives "8".
        string S(string path, string def = "")
        {
            JsonNode? n = root;
            foreach (var p in path.Split('.')) n = n?[p];
            if (n is null || n.GetValueKind() != JsonValueKind.String) return n?.ToString() ?? def;
            return n.GetValue<string>();
        }
        // Falls back to the default when the value is missing or not an integer, so "escala": "x"
        // gives 6.
        int I(string path, int def)
            => int.TryParse(S(path), out var v) ? v : def;

        // La clave del usuario de SAP se guarda cifrada (DPAPI): en claro quedaría
        // en un archivo que tanto SAP como Windows dejan en texto plano.
        var cifrada = S("sap.claveProtegida");
        // A non-empty protected value wins, and the plain sap.clave is read only when no protected
        // value exists.
        var clave = cifrada.Length > 0 ? Dpapi.Unprotect(cifrada) : S("sap.clave");

        // URLs lose trailing slashes so callers can append "/" plus a path. Only the literal
        // "false", in any case, turns off accepting the local certificate; a missing or other
        // value leaves it on. The per-run maximum is clamped, so 0 becomes 1 and 500 becomes 100.
        var c = new Config
        {
            Api           = S("ecf.api", "https://facturacion.example/api/public/sap/v1").TrimEnd('/'),
            Token         = S("ecf.token"),
            ServiceLayer  = S("sap.serviceLayer").TrimEnd('/'),
            CompanyDb     = S("sap.companyDb"),
            Usuario       = S("sap.usuario"),
            Clave         = clave,
            AceptarCertificadoLocal = !string.Equals(S("sap.aceptarCertificadoLocal", "true"),
                                                     "false", StringComparison.OrdinalIgnoreCase),
            QrCarpeta     = S("qr.carpeta"),
            QrEscala      = I("qr.escala", 6),
            MaxPorCorrida = Math.Clamp(I("maxPorCorrida", 20), 1, 100),
            LogPath       = S("log"),
        };

        // The checks run in order: token, then SAP connection fields, then password. The first one
        // that fails stops loading.
        if (!c.Token.StartsWith("sapc_"))
            throw new InvalidOperationException(
                "Falta ecf.token (sapc_…) en appsettings.json. Cópielo del panel de " +
                "facturacion.example → SAP.");
        if (c.ServiceLayer.Length == 0 || c.CompanyDb.Length == 0 || c.Usuario.Length == 0)
            throw new InvalidOperationException(
                "Complete sap.serviceLayer, sap.companyDb y sap.usuario en appsettings.json.");
        if (c.Clave.Length == 0)
            throw new InvalidOperationException(
                "Falta la contraseña de SAP: ejecute «ecf-sap-agente proteger-clave».");

        return c;
    }

    /// <summary>Reescribe appsettings.json guardando la clave cifrada con DPAPI.</summary>
    public static void ProtectPassword(string plain)
    {
        // The whole file is parsed as one object, and a missing "sap" section is created. Every
        // other key is written back, now indented.
        var root = JsonNode.Parse(File.ReadAllText(FilePath))!.AsObject();
        var sap = root["sap"]?.AsObject() ?? new JsonObject();
        sap["claveProtegida"] = Dpapi.Protect(plain);
        // Blanking the plain value leaves the password only in encrypted form. Load would ignore
        // it anyway once claveProtegida is set.
        sap["clave"] = "";
        root["sap"] = sap;
        File.WriteAllText(FilePath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// These defaults only matter for objects built without Load, since Load assigns every
    /// property.
    /// </summary>
    public string Api { get; init; } = "https://facturacion.example/api/public/sap/v1";
    public string Token { get; init; } = "";
    public string ServiceLayer { get; init; } = "https://localhost:50000/b1s/v1";
    public string CompanyDb { get; init; } = "";
    public string Usuario { get; init; } = "";
    public string Clave { get; init; } = "";
    public bool AceptarCertificadoLocal { get; init; } = true;
    public string QrCarpeta { get; init; } = "";
    public int QrEscala { get; init; } = 6;
    public int MaxPorCorrida { get; init; } = 20;
    public string LogPath { get; init; } = "";
}
