using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

namespace EcfSapAgente.Tests;

/// <summary>One test a command, each run as its users run it, against the stand-ins.</summary>
public class TrabajosTests : ConStandins
{
    [Fact]
    public async Task Sin_token_se_detiene_con_su_mensaje()
    {
        var ajustes = Ajustes;
        ajustes["ecf"]!["token"] = "";
        var (codigo, salida) = await Agente.Correr(ajustes, "probar");
        Assert.Equal(1, codigo);
        Assert.StartsWith("Falta ecf.token (sapc_…) en appsettings.json.", salida);
    }

    [Fact]
    public async Task Corrida_emite_escribe_en_SAP_y_sigue_hasta_ACEPTADO()
    {
        await Agente.Correr(Ajustes, "preparar");
        var (codigo, salida) = await Agente.Correr(Ajustes);

        Assert.Equal(0, codigo);
        Assert.Contains("Corrida terminada: 3 emitidos, 1 con error o en revisión.", salida);
        var factura = await Agente.EnSap("Invoices", 1);
        Assert.Equal("E310000000001", (string?)factura["U_ECF_ENCF"]);
        Assert.Equal("ACEPTADO", (string?)factura["U_ECF_ESTADO"]);
        Assert.Matches("^[0-9A-F]{6}$", (string?)factura["U_ECF_CODSEG"]);
        Assert.Contains("E310000000001", (string?)factura["U_ECF_QR"]);
        Assert.Equal(Path.Combine(Qr, "Invoices_1.png"), (string?)factura["U_ECF_QRIMG"]);
        // 0x89 is the first byte of the PNG signature.
        Assert.Equal(0x89, File.ReadAllBytes(Path.Combine(Qr, "Invoices_1.png"))[0]);
        Assert.Equal("RECHAZADO", (string?)(await Agente.EnSap("CreditNotes", 2))["U_ECF_ESTADO"]);
        Assert.Null((await Agente.EnSap("Invoices", 3))["U_ECF_ESTADO"]);   // anulada
        Assert.Null((await Agente.EnSap("Invoices", 4))["U_ECF_ESTADO"]);   // antes del inicio

        Assert.Contains("Corrida terminada: 0 emitidos, 0 con error", (await Agente.Correr(Ajustes)).Salida);
    }

    [Fact]
    public async Task Preparar_crea_los_campos_y_despues_los_encuentra()
    {
        var primera = (await Agente.Correr(Ajustes, "preparar")).Salida;
        var segunda = (await Agente.Correr(Ajustes, "preparar")).Salida;
        // 24 fields across OINV and ORIN are created on the first run, and all 24 are reported as
        // already existing on the second.
        Assert.Equal(24, Regex.Matches(primera, @"(OINV|ORIN)\.U_ECF_\w+: creado").Count);
        Assert.Equal(24, Regex.Matches(segunda, @"(OINV|ORIN)\.U_ECF_\w+: ya existía").Count);
    }

    [Fact]
    public async Task Probar_muestra_la_empresa_y_la_sesion_de_SAP()
    {
        var (codigo, salida) = await Agente.Correr(Ajustes, "probar");
        Assert.Equal(0, codigo);
        Assert.Contains("facturacion.example: Distribuidora de Prueba SRL (RNC 101000001), ambiente pruebas, emite desde 2026-01-01.", salida);
        Assert.Contains("SAP Business One: sesión abierta en SBO_PRUEBA.", salida);
    }

    [Fact]
    public async Task Proteger_clave_fuera_de_Windows_no_toca_appsettings()
    {
        File.WriteAllText(Config.FilePath, Ajustes.ToJsonString());
        // The agent DLL runs as its own process so the password can be typed on standard input and
        // the exit code and standard error read as a user would see them.
        using var agente = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "ecf-sap-agente.dll"), "proteger-clave"])
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true })!;
        await agente.StandardInput.WriteLineAsync("clave-prueba");
        agente.StandardInput.Close();
        var error = await agente.StandardError.ReadToEndAsync();
        await agente.WaitForExitAsync();

        Assert.Equal(1, agente.ExitCode);
        Assert.Equal("DPAPI solo existe en Windows.", error.Trim());
        // Comparing the file text checks that appsettings.json was left byte for byte as written.
        Assert.Equal(Ajustes.ToJsonString(), File.ReadAllText(Config.FilePath));
    }
}
