/*
 * Emits fiscal numbers for SAP Business One documents and writes the results back through the
 * Service Layer. For each object type, a first pass looks up uncancelled documents dated from
 * "desde" that have neither a number nor a status, sends each one to Emitir and sorts the reply. A
 * second pass re-checks documents still marked EN_PROCESO or FIRMADO in one batched Estado call
 * and writes back those that reached another state. Both passes share Write, which patches SAP and
 * then reports the document as written. The emitted and failed counts are logged once at the end.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EcfSapAgente;

/// <summary>Una corrida del agente: buscar documentos sin número fiscal, emitirlos, y reescribir lo que
/// falte hacia SAP (la imagen del QR entre ellos).</summary>
public sealed class Runner(Config cfg, EcfApi ecf, ServiceLayer sl, Logger log, JsonObject info)
{
    /// <summary>
    /// States the second pass treats as unfinished: documents still in them are skipped and asked
    /// about again on a later run.
    /// </summary>
    private static readonly string[] Pending = ["EN_PROCESO", "FIRMADO"];

    public async Task Run()
    {
        // Without "desde", only documents dated today or later match, because the filter uses
        // DocDate ge.
        var desde = info["desde"]?.GetValue<string>() ?? DateTime.Today.ToString("yyyy-MM-dd");
        var objetos = info["objetosB1"]?.AsArray().Select(n => n!.GetValue<string>()).ToArray()
                      ?? ["Invoices", "CreditNotes"];
        var escribir = info["escribirEnSap"]?.GetValue<bool>() ?? true;

        int emitidos = 0, fallidos = 0;

        foreach (var obj in objetos)
        {
            // 1) Lo que todavía no tiene número, que no esté anulado.
            var filtro = $"DocDate ge '{desde.Replace("'", "''")}' and {sl.Udf("ENCF")} eq null and " +
                         $"({sl.Udf("ESTADO")} eq null or {sl.Udf("ESTADO")} eq '') and CancelStatus eq 'csNo'";
            // Only DocEntry and DocNum come back, at most MaxPorCorrida per object type; the full
            // document is fetched per item below.
            var docs = await sl.Query(obj, filtro, cfg.MaxPorCorrida, "DocEntry,DocNum");

            foreach (var d in docs)
            {
                var docEntry = d["DocEntry"]!.ToString();
                try
                {
                    var doc = await sl.Get(obj, docEntry);
                    var r = await ecf.Emitir(obj, doc);
                    var resultado = r["resultado"]?.GetValue<string>();
                    var res = r["documento"]?.AsObject();
                    if (res is null)
                    {
                        fallidos++;
                        log.Error($"{obj} {d["DocNum"]}: {r["error"] ?? "respuesta sin documento"}");
                        continue;
                    }

                    var estado = res["estado"]?.GetValue<string>() ?? "";

                    // Busy or not-yet-started replies count neither way and write nothing, so the
                    // document can match this filter again on the next run.
                    if (resultado is "busy" or "before_start")
                    {
                        log.Info($"{obj} {d["DocNum"]}: {r["mensaje"]}");
                        continue;
                    }
                    // Communication errors count as failed but are not written to SAP, so the
                    // document is retried later.
                    if (estado == "ERROR_COMUNICACION")
                    {
                        fallidos++;
                        log.Warn($"{obj} {d["DocNum"]}: {res["error"]} (se reintentará)");
                        continue;
                    }

                    // Any other result, such as a rejection, counts as failed but is still written
                    // back so SAP records its status.
                    if (resultado is "emitted" or "existing") emitidos++; else fallidos++;
                    if (escribir) await Write(obj, docEntry, res);
                    log.Info($"{obj} {d["DocNum"]}: {res["encf"] ?? "-"} {estado}"
                             + (res["error"] is { } err ? $" — {err}" : ""));
                }
                catch (Exception ex)
                {
                    fallidos++;
                    log.Error($"{obj} {d["DocNum"]}: {ex.Message}");
                }
            }

            // 2) Seguimiento: lo que quedó en proceso o firmado se consulta de nuevo y se escribe en SAP.
            var pendientes = await sl.Query(obj,
                string.Join(" or ", Pending.Select(p => $"{sl.Udf("ESTADO")} eq '{p}'")),
                50, "DocEntry,DocNum");
            if (pendientes.Count > 0)
            {
                // A single call carries up to 50 pairs of object type and DocEntry; each reply's
                // "id" is used as the DocEntry.
                var estados = await ecf.Estado(pendientes.Select(p => (obj, p["DocEntry"]!.ToString())));
                foreach (var n in estados.Select(x => x!.AsObject()))
                {
                    var e = n["estado"]?.GetValue<string>();
                    // Replies that are still pending, SIN_EMITIR or have no status are left for a
                    // later run.
                    if (e is null || Pending.Contains(e) || e == "SIN_EMITIR") continue;
                    try
                    {
                        if (escribir) await Write(obj, n["id"]!.GetValue<string>(), n);
                        log.Info($"{obj} {n["id"]}: {n["encf"]} {e}");
                    }
                    catch (Exception ex) { log.Error($"{obj} {n["id"]}: {ex.Message}"); }
                }
            }
        }

        log.Info($"Corrida terminada: {emitidos} emitidos, {fallidos} con error o en revisión.");
    }

    private async Task Write(string obj, string docEntry, JsonObject d)
    {
        // Cloning lets QRIMG be added without changing the reply object.
        var fields = d["camposSap"]?.AsObject().DeepClone().AsObject() ?? new JsonObject();

        var url = d["qrUrl"]?.GetValue<string>();

        // Imagen del QR: se guarda y su ruta queda en SAP para imprimir.
        if (!string.IsNullOrEmpty(url))
        {
            // The image is saved only when the reply marks it printable and a folder is
            // configured.
            if ((d["imprimible"]?.GetValue<bool>() ?? false) && cfg.QrCarpeta.Length > 0)
            {
                try
                {
                    Directory.CreateDirectory(cfg.QrCarpeta);
                    // The name is built from the object type and DocEntry, so a rerun replaces the
                    // same file.
                    var file = Path.Combine(cfg.QrCarpeta, $"{obj}_{docEntry}.png");
                    var qr = await ecf.QrPng(url, cfg.QrEscala);
                    await File.WriteAllBytesAsync(file, qr);
                    fields[sl.Udf("QRIMG")] = file;
                }
                catch (Exception ex)
                {
                    log.Warn($"{obj} {docEntry}: no se pudo guardar la imagen QR ({ex.Message}); queda la URL en {sl.Udf("QR")}.");
                }
            }
        }

        // Escrito runs only after Patch succeeds, because any exception from Patch propagates
        // first.
        await sl.Patch(obj, docEntry, fields);
        await ecf.Escrito(obj, docEntry);
    }
}
