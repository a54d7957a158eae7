// Stand-in for the maker's CY platform (CY.Arayuz): written from what UstaRota's code calls.
// The types in this file touch no WPF type, so the self-tests can load them on Linux.
using System.Globalization;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>A sector built on the platform: its brand, first-run texts, behaviour and screen scenarios.</summary>
public abstract class ArayuzSektoru
{
    public abstract Marka Marka { get; }
    /// <summary>Header line of the dashboard.</summary>
    public abstract string GirisBasligi { get; }
    /// <summary>Label of the firm-name question on first run.</summary>
    public abstract string FirmaEtiketi { get; }
    /// <summary>Hint shown in the empty firm-name box.</summary>
    public abstract string FirmaOrnegi { get; }
    /// <summary>Firm name used by <c>--demo</c>.</summary>
    public abstract string DemoFirmaAdi { get; }
    public abstract void Davranislar(Davranis d);
    public abstract IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app);
}

/// <summary>Product branding shown by the shell.</summary>
public sealed class Marka
{
    public string Ad { get; init; } = string.Empty;
    /// <summary>ASCII name, used for the data folder.</summary>
    public string AsciiAd { get; init; } = string.Empty;
    public string UrunKodu { get; init; } = string.Empty;
    public string Sektor { get; init; } = string.Empty;
    public string Slogan { get; init; } = string.Empty;
    /// <summary>Accent colour as #rrggbb.</summary>
    public string Renk { get; init; } = "#1d4ed8";
    public string Ikon { get; init; } = string.Empty;
    public string Surum { get; init; } = string.Empty;
    /// <summary>Dashboard bullet lines as "icon|text".</summary>
    public string[] GirisMaddeleri { get; init; } = [];
}

/// <summary>A screen saved by <c>--ekran</c>: <paramref name="Hedef"/> is "s:page" or "v:entity".</summary>
public sealed record EkranSenaryosu(string Ad, string Hedef, object? Parametre);

/// <summary>An option of a choice box: stored value and shown label.</summary>
public sealed record SecimOgesi(string Deger, string Etiket)
{
    public override string ToString() => Etiket;
}

/// <summary>A column of <see cref="Ui.Tablo"/>: width is a grid length text ("*", "2*", "Auto", "120").</summary>
public sealed class TabloSutunu
{
    public string Baslik { get; }
    public bool Saga { get; }
    public string Genis { get; }
    public double EnAz { get; }
    /// <summary>Cells shown in the muted colour.</summary>
    public bool Ikincil { get; }

    public TabloSutunu(string baslik, bool saga = false, string genis = "*", double enAz = 0, bool ikincil = false)
    {
        Baslik = baslik;
        Saga = saga;
        Genis = genis;
        EnAz = enAz;
        Ikincil = ikincil;
    }

    public static implicit operator TabloSutunu(string baslik) => new(baslik);
}

/// <summary>Width of a field in <see cref="Ui.Form"/>, in thirds of the row (Ucte and UcteBir are both one third).</summary>
public enum AlanGenisligi { Tam, Ucte, UcteBir, UcteIki }

/// <summary>What a page gets: its text parameters and a way to redraw itself.</summary>
public sealed class SayfaBaglami
{
    readonly Action<SayfaBaglami> yenile;

    public SayfaBaglami(Dictionary<string, string>? parametreler, Action<SayfaBaglami> yenile)
    {
        Parametreler = new Dictionary<string, string>(parametreler ?? new Dictionary<string, string>(), StringComparer.Ordinal);
        this.yenile = yenile;
    }

    public Dictionary<string, string> Parametreler { get; }

    /// <summary>The parameter's value, else <paramref name="yedek"/>.</summary>
    public string? Al(string k, string? yedek = null) => Parametreler.TryGetValue(k, out var d) ? d : yedek;

    /// <summary>The "id" parameter as a number (null when missing or not a number).</summary>
    public long? Id => long.TryParse(Al("id"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : null;

    /// <summary>Draws the same page again with the current parameters.</summary>
    public void Yenile() => yenile(this);
}
