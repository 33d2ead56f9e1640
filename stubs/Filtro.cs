// Part of the Service Layer stand-in: the OData $filter that the agent sends, evaluated over a
// document: names, 'quoted' strings ('' for a quote), numbers, null, eq, ge, and, or, parentheses.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace EcfSapAgente.Stubs;

internal sealed class Filtro
{
    private readonly List<string> _t;
    private int _i;

    /// <summary>Every field that the filter names.</summary>
    public HashSet<string> Nombres { get; } = [];
    public Func<JsonObject, bool> Cumple { get; }

    public Filtro(string texto)
    {
        _t = Regex.Matches(texto, @"'(?:[^']|'')*'|[()]|[^\s()]+").Select(m => m.Value).ToList();
        Cumple = O();
        if (_i < _t.Count) throw new FormatException($"Sobra «{_t[_i]}» en $filter.");
    }

    private string Siguiente() => _i < _t.Count ? _t[_i++] : throw new FormatException("$filter incompleto.");

    private bool Es(string palabra)
    {
        if (_i >= _t.Count || !_t[_i].Equals(palabra, StringComparison.OrdinalIgnoreCase)) return false;
        _i++;
        return true;
    }

    private Func<JsonObject, bool> O()
    {
        var e = Y();
        while (Es("or")) { var a = e; var b = Y(); e = d => a(d) || b(d); }
        return e;
    }

    private Func<JsonObject, bool> Y()
    {
        var e = Termino();
        while (Es("and")) { var a = e; var b = Termino(); e = d => a(d) && b(d); }
        return e;
    }

    private Func<JsonObject, bool> Termino()
    {
        if (Es("("))
        {
            var e = O();
            return Es(")") ? e : throw new FormatException("Falta «)» en $filter.");
        }
        var nombre = Siguiente();
        Nombres.Add(nombre);
        var op = Siguiente().ToLowerInvariant();
        var valor = Valor(Siguiente());
        // Only eq and ge are accepted here; the Service Layer's OData $filter also takes ne, gt,
        // lt and le, which throw FormatException in this stub.
        Func<int, bool> cumple = op switch
        {
            "eq" => c => c == 0,
            "ge" => c => c >= 0,
            _ => throw new FormatException($"Operador «{op}» no admitido en $filter."),
        };
        return d => Comparar(d[nombre], valor) is int c && cumple(c);
    }

    private static object? Valor(string t)
    {
        if (t == "null") return null;
        if (t.StartsWith('\'') && t.EndsWith('\'') && t.Length > 1) return t[1..^1].Replace("''", "'");
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
            ? n : throw new FormatException($"Valor «{t}» no válido en $filter.");
    }

    /// <summary>A field that the document lacks is null; values of different kinds do not compare.</summary>
    private static int? Comparar(JsonNode? campo, object? valor) => (campo?.GetValueKind(), valor) switch
    {
        (null or JsonValueKind.Null, null) => 0,
        (JsonValueKind.String, string s) => string.CompareOrdinal(campo!.GetValue<string>(), s),
        (JsonValueKind.Number, double n) => campo!.GetValue<double>().CompareTo(n),
        _ => null,
    };
}
