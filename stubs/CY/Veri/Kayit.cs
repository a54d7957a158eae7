// Stand-in for the maker's CY platform (CY.Veri): written from what UstaRota's code calls.
using System.Collections;
using System.Globalization;

namespace CY.Veri;

/// <summary>A record: field name → value; a missing key reads as null.</summary>
public class Kayit : Dictionary<string, object?>
{
    public Kayit() : base(StringComparer.Ordinal) { }
    public Kayit(IDictionary<string, object?> kaynak) : base(kaynak, StringComparer.Ordinal) { }

    public new object? this[string alan]
    {
        get => TryGetValue(alan, out var d) ? d : null;
        set => base[alan] = value;
    }

    public long Id { get => Cevir.Tam(this["id"]); set => this["id"] = value; }
    public string Metin(string alan) => Cevir.Metin(this[alan]);
    public string? MetinVeyaNull(string alan) => Cevir.NullVeyaBos(this[alan]) ? null : Metin(alan);
    public bool Bos(string alan) => Cevir.Bos(this[alan]);
    public long Tam(string alan) => Cevir.Tam(this[alan]);
    public long? TamVeyaNull(string alan) => Cevir.NullVeyaBos(this[alan]) ? null : Tam(alan);
    public decimal Ondalik(string alan) => Cevir.Ondalik(this[alan]);
    public decimal? OndalikVeyaNull(string alan) => Cevir.NullVeyaBos(this[alan]) ? null : Ondalik(alan);
    public Kayit Kopya() => new(this);
}

/// <summary>A filter: "alan" equals, "alan !=", "alan &gt;=", "alan &lt;=", "alan &lt;", "alan &gt;", "alan ara" (contains).</summary>
public class Kosul : Dictionary<string, object?>
{
    public Kosul() : base(StringComparer.Ordinal) { }
}

/// <summary>Loose value conversions (invariant culture).</summary>
public static class Cevir
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static string Metin(object? x) => x switch
    {
        null => string.Empty,
        string s => s,
        bool b => b ? "1" : "0",
        DateTime t => t.ToString(t.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", Inv),
        IFormattable f => f.ToString(null, Inv),
        _ => x.ToString() ?? string.Empty,
    };

    public static decimal Ondalik(object? x)
    {
        switch (x)
        {
            case null: return 0m;
            case decimal d: return d;
            case bool b: return b ? 1m : 0m;
            case double f: return double.IsFinite(f) ? (decimal)f : 0m;
            case float f: return float.IsFinite(f) ? (decimal)f : 0m;
            case IConvertible c when x is not string: return c.ToDecimal(Inv);
        }
        var s = Metin(x).Trim();
        // Both "1234.5" and the Turkish "1.234,5" are accepted.
        if (decimal.TryParse(s, NumberStyles.Number, Inv, out var v)) return v;
        return decimal.TryParse(s, NumberStyles.Number, Bicim.Kultur, out v) ? v : 0m;
    }

    public static long Tam(object? x) => x switch
    {
        null => 0L,
        long l => l,
        int i => i,
        bool b => b ? 1L : 0L,
        _ => (long)decimal.Truncate(Ondalik(x)),
    };

    /// <summary>Null, blank text, numeric zero or false.</summary>
    public static bool Bos(object? x) => x switch
    {
        null => true,
        string s => string.IsNullOrWhiteSpace(s),
        bool b => !b,
        IEnumerable e => !e.GetEnumerator().MoveNext(),
        IConvertible => Ondalik(x) == 0m,
        _ => false,
    };

    /// <summary>Null or blank text only (zero is a value).</summary>
    public static bool NullVeyaBos(object? x) => x is null || x is string s && string.IsNullOrWhiteSpace(s);

    public static bool SayisalMi(object? x) => x switch
    {
        null => false,
        string s => decimal.TryParse(s.Trim(), NumberStyles.Number, Inv, out _),
        bool => false,
        IConvertible => true,
        _ => false,
    };
}

public class Hata : Exception
{
    public Hata(string mesaj) : base(mesaj) { }
}

/// <summary>Required fields left empty: field → message.</summary>
public class DogrulamaHatasi : Hata
{
    public Dictionary<string, string> Hatalar { get; }
    public DogrulamaHatasi(Dictionary<string, string> hatalar) : base(string.Join(" ", hatalar.Values)) => Hatalar = hatalar;
}

public class KaydetSecenek
{
    /// <summary>No "kaydedildi" notice.</summary>
    public bool Sessiz { get; set; }
    /// <summary>Required-field validation (on by default).</summary>
    public bool Denetim { get; set; } = true;
    public static KaydetSecenek SessizSecenek => new() { Sessiz = true };
}
