using System.Text;
using System.Text.Json.Nodes;
using EcfSapAgente;

internal class Program
{
    /// <summary>Programador de Tareas: no se cuelgue nunca al pedir una clave.</summary>
    internal static string LeerClave()
    {
        // When input is redirected, as under a scheduled task, ReadKey would throw, so a whole
        // line is read instead; end of input gives an empty string.
        if (Console.IsInputRedirected) return Console.ReadLine() ?? "";
        var b = new StringBuilder();
        while (true)
        {
            var k = Console.ReadKey(true);
            if (k.Key == ConsoleKey.Enter) return b.ToString();
            // Backspace drops the last character only if there is one. Every other key is appended
            // as its KeyChar, except a control character (arrows, Tab, Escape…).
            if (k.Key == ConsoleKey.Backspace) { if (b.Length > 0) b.Length--; }
            else if (!char.IsControl(k.KeyChar)) b.Append(k.KeyChar);
        }
    }

    private static async Task<int> Main(string[] args)
    {
        // With no argument the agent does a normal run. Commands match case-insensitively.
        var cmd = args.Length > 0 ? args[0].ToLowerInvariant() : "corrida";
        Logger? log = null;

        try
        {
            // Único paso manual de toda la integración: cifrar la clave del usuario de SAP.
            if (cmd == "proteger-clave")
            {
                Console.Write("Contraseña del usuario de SAP: ");
                Config.ProtectPassword(LeerClave());
                Console.WriteLine("\nGuardada cifrada (DPAPI de esta máquina) en appsettings.json.");
                return 0;
            }

            var cfg = Config.Load();
            log = new Logger(cfg.LogPath);

            // Nunca dos corridas a la vez: el campo de estado marca lo que está en vuelo,
            // pero un arranque traslapado podría duplicar.
            FileStream mutex;
            try
            {
                // FileShare.None turns this file into a lock between processes. A second instance
                // gets IOException and exits with 0, so the scheduler does not record a failure.
                // The lock is released when mutex is disposed.
                mutex = new FileStream(
                    Path.Combine(Path.GetTempPath(), "ecf-sap-agente.lock"),
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                log.Info("Otra corrida sigue en curso; se omite esta.");
                return 0;
            }

            using (mutex)
            {
                using var ecf = new EcfApi(cfg);
                using var sl = new ServiceLayer(cfg);

                var info = await ecf.Info();
                // The field prefix comes from the API before logging in to SAP. "ECF_" is used
                // when the response lacks it.
                sl.Prefix = info["prefijoCampos"]?.GetValue<string>() ?? "ECF_";
                await sl.Login(cfg);
                try
                {
                    switch (cmd)
                    {
                        case "preparar":          // crea (una sola vez) los campos U_ECF_* del marco
                            foreach (var l in await sl.EnsureUdfs()) log.Info(l);
                            break;
                        case "probar":
                            log.Info($"facturacion.example: {info["empresa"]} (RNC {info["rnc"]}), ambiente {info["ambiente"]}, emite desde {info["desde"]}.");
                            log.Info($"SAP Business One: sesión abierta en {cfg.CompanyDb}.");
                            break;
                        default:               // "corrida"
                            await new Runner(cfg, ecf, sl, log, info).Run();
                            break;
                    }
                }
                finally { await sl.Logout(); }
            }

            return 0;
        }
        catch (Exception e)
        {
            // Any failure exits with 1. Configuration errors occur before the logger exists, so
            // they go to stderr.
            if (log != null) log.Error(e.Message);
            else Console.Error.WriteLine(e.Message);
            return 1;
        }
    }
}
