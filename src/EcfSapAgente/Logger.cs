namespace EcfSapAgente;

/// <summary>El agente corre sin nadie mirando: en consola cuando se corre a mano y a un archivo en el taskschd/cron.</summary>
public sealed class Logger(string path)
{
    private void Write(string level, string msg)
    {
        var linea = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {msg}";
        Console.WriteLine(linea);
        // An empty path logs to the console only.
        if (path.Length == 0) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            // The size check runs before the append, so the file can pass 5,000,000 bytes by one
            // line. The old ".1" file is replaced, which keeps at most two files.
            if (File.Exists(path) && new FileInfo(path).Length > 5_000_000)
                File.Move(path, path + ".1", overwrite: true);   // el log no crece sin medida
            File.AppendAllText(path, linea + Environment.NewLine);
        }
        catch { /* el log nunca tumba una emisión */ }
    }

    public void Info(string m) => Write("INFO ", m);
    public void Warn(string m) => Write("AVISO", m);
    public void Error(string m) => Write("ERROR", m);
}
