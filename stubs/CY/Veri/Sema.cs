// Stand-in for the maker's CY platform (CY.Veri): written from what UstaRota's code calls.
using System.Reflection;
using System.Text.Json;

namespace CY.Veri;

/// <summary>The sector's schema: entities, fields, options, numbering, line items, actions, labels and setting defaults.</summary>
public sealed class Sema
{
    public List<VarlikTanimi> Varliklar { get; } = [];
    public Dictionary<string, string> Sayfalar { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Raporlar { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Belgeler { get; } = new(StringComparer.Ordinal);
    /// <summary>Sector setting defaults (JSON values: text, number, bool).</summary>
    public Dictionary<string, object?> Ayarlar { get; } = new(StringComparer.Ordinal);

    public VarlikTanimi? Varlik(string ad) => Varliklar.FirstOrDefault(v => v.Ad == ad);

    /// <summary>Reads the schema file the sector assembly embeds (the first *.json resource).</summary>
    public static Sema Yukle(Assembly asm)
    {
        var ad = asm.GetManifestResourceNames().First(n => n.EndsWith(".json", StringComparison.OrdinalIgnoreCase));
        using var akis = asm.GetManifestResourceStream(ad)!;
        return Oku(JsonDocument.Parse(akis).RootElement);
    }

    static string? S(JsonElement e, string ad) => e.TryGetProperty(ad, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
    static bool B(JsonElement e, string ad) => e.TryGetProperty(ad, out var p) && p.ValueKind == JsonValueKind.True;

    static Sema Oku(JsonElement kok)
    {
        var s = new Sema();
        foreach (var v in kok.GetProperty("varliklar").EnumerateObject())
        {
            var e = v.Value;
            var t = new VarlikTanimi { Ad = v.Name, Etiket = S(e, "etiket") ?? v.Name, GorunumAdi = S(e, "gorunum") ?? "id", NumaraAlani = S(e, "numara"), NumaraOnek = S(e, "onek") ?? string.Empty };
            if (e.TryGetProperty("kalemler", out var k)) t.Kalemler = new KalemTanimi(S(k, "varlik")!, S(k, "baglanti")!);
            if (e.TryGetProperty("islemler", out var i))
                foreach (var x in i.EnumerateArray()) t.Islemler.Add(new IslemTanimi(S(x, "etiket")!, S(x, "sayfa")!));
            if (e.TryGetProperty("belgeler", out var b))
                foreach (var x in b.EnumerateArray()) t.BelgeAnahtarlari.Add(x.GetString()!);
            foreach (var a in e.GetProperty("alanlar").EnumerateObject())
            {
                var f = a.Value;
                var alan = new AlanTanimi
                {
                    Ad = a.Name, Tur = S(f, "tur") ?? "metin", Etiket = S(f, "etiket") ?? a.Name, Zorunlu = B(f, "zorunlu"),
                    Sanal = B(f, "sanal"), Liste = B(f, "liste"), Iliski = S(f, "iliski"),
                    Varsayilan = f.TryGetProperty("varsayilan", out var vs) ? Deger(vs) : null,
                };
                // Options are "label" or "label|colour".
                if (f.TryGetProperty("secenekler", out var sec))
                    foreach (var o in sec.EnumerateObject())
                    {
                        var p = o.Value.GetString()!.Split('|');
                        alan.Secenekler[o.Name] = p[0];
                        if (p.Length > 1) alan.Renkler[o.Name] = p[1];
                    }
                t.Alanlar.Add(alan);
            }
            s.Varliklar.Add(t);
        }
        foreach (var (ad, hedef) in new[] { ("sayfalar", s.Sayfalar), ("raporlar", s.Raporlar), ("belgeler", s.Belgeler) })
            if (kok.TryGetProperty(ad, out var l))
                foreach (var o in l.EnumerateObject()) hedef[o.Name] = o.Value.GetString()!;
        if (kok.TryGetProperty("ayarlar", out var ay))
            foreach (var o in ay.EnumerateObject())
                s.Ayarlar[o.Name] = Deger(o.Value);
        return s;
    }

    static object? Deger(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Number => e.GetDecimal(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Array => string.Join(",", e.EnumerateArray().Select(x => x.GetString())),
        JsonValueKind.String => e.GetString(),
        _ => null,
    };
}

public sealed class VarlikTanimi
{
    public string Ad { get; init; } = string.Empty;
    public string Etiket { get; init; } = string.Empty;
    /// <summary>The display field.</summary>
    public string GorunumAdi { get; init; } = "id";
    /// <summary>The number field filled on insert as ONEK-yyyy-00001.</summary>
    public string? NumaraAlani { get; init; }
    public string NumaraOnek { get; init; } = string.Empty;
    public List<AlanTanimi> Alanlar { get; } = [];
    public KalemTanimi? Kalemler { get; set; }
    public List<IslemTanimi> Islemler { get; } = [];
    public List<string> BelgeAnahtarlari { get; } = [];
    public AlanTanimi? Alan(string ad) => Alanlar.FirstOrDefault(a => a.Ad == ad);
    /// <summary>Stored fields (virtual ones are computed, not columns).</summary>
    public IEnumerable<AlanTanimi> Kolonlar => Alanlar.Where(a => !a.Sanal);
}

public sealed class AlanTanimi
{
    public string Ad { get; init; } = string.Empty;
    /// <summary>metin, uzun_metin, tam, ondalik, para, tarih, tarih_saat, secim, coklu_secim, onay, telefon, iliski.</summary>
    public string Tur { get; init; } = "metin";
    public string Etiket { get; init; } = string.Empty;
    public bool Zorunlu { get; init; }
    public bool Sanal { get; init; }
    public bool Liste { get; init; }
    public string? Iliski { get; init; }
    /// <summary>Filled on insert when empty; ":simdi" / ":bugun" give the current time / day.</summary>
    public object? Varsayilan { get; init; }
    public OrderedDictionary<string, string> Secenekler { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Renkler { get; } = new(StringComparer.Ordinal);
}

public sealed record KalemTanimi(string Varlik, string Baglanti);
public sealed record IslemTanimi(string Etiket, string Sayfa);
