// Stand-in for the maker's CY platform (CY.Belge): written from what UstaRota's code calls.
using System.IO;
using CY.Arayuz;
using CY.Veri;
using MigraDocCore.Rendering;
using PdfSharpCore.Fonts;

namespace CY.Belge;

/// <summary>Renders documents to PDF files in the "belgeler" folder next to the database.</summary>
public static class DisaAktar
{
    /// <summary>Renders <paramref name="yazici"/> to "belgeler/&lt;ad&gt;.pdf" beside app.Dosya, opens it and returns the full path.</summary>
    public static string Pdf(Uygulama app, BelgeYazici yazici, string ad)
    {
        YaziTipi.Kur();
        var klasor = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(app.Dosya)) ?? ".", "belgeler");
        Directory.CreateDirectory(klasor);
        var yol = Path.Combine(klasor, GuvenliAd(ad) + ".pdf");
        var r = new PdfDocumentRenderer(true) { Document = yazici.Belge };
        r.RenderDocument();
        r.PdfDocument.Info.Title = yazici.Belge.Info.Title;
        r.PdfDocument.Info.Author = app.Ayar("firma_adi") ?? string.Empty;
        r.PdfDocument.Save(yol);
        // No program opens PDFs here: the file is still written, so say where it is.
        if (!Ileti.Ac(yol)) app.Bildir("bilgi", "Belge kaydedildi: " + yol);
        return yol;
    }

    /// <summary>A file name valid on Windows and Linux: forbidden and control characters become '-'.</summary>
    internal static string GuvenliAd(string? ad)
    {
        var yasak = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").ToHashSet();
        var s = new string((ad ?? string.Empty).Select(c => yasak.Contains(c) || char.IsControl(c) ? '-' : c).ToArray()).Trim().Trim('.', ' ');
        if (s.Length > 120) s = s[..120].TrimEnd('.', ' ');
        return s.Length == 0 ? "belge" : s;
    }
}

/// <summary>PdfSharpCore font resolver: every family maps to one regular/bold pair that covers Turkish letters and "₺".</summary>
internal sealed class YaziTipi : IFontResolver
{
    internal const string Aile = "BelgeYazi";
    private const string Normal = Aile + "#Normal", Kalin = Aile + "#Kalin";
    private static readonly object Kilit = new();
    private readonly Dictionary<string, byte[]> yuzler = new();
    private readonly bool sahteKalin;

    /// <summary>Installs the resolver once per process.</summary>
    internal static void Kur()
    {
        lock (Kilit)
            if (GlobalFontSettings.FontResolver is not YaziTipi) GlobalFontSettings.FontResolver = new YaziTipi();
    }

    private YaziTipi()
    {
        var win = Environment.GetEnvironmentVariable("WINDIR");
        var yerel = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var klasorler = new List<string> { "/usr/share/fonts/truetype/dejavu", "/usr/share/fonts/dejavu", "/usr/share/fonts/TTF" };
        if (!string.IsNullOrEmpty(win)) klasorler.Add(Path.Combine(win, "Fonts"));
        if (!string.IsNullOrEmpty(yerel)) klasorler.Add(Path.Combine(yerel, "Microsoft", "Windows", "Fonts"));
        // DejaVu Sans anywhere wins; Arial (Windows) is the fallback pair.
        foreach (var (normal, kalin) in new[] { ("DejaVuSans.ttf", "DejaVuSans-Bold.ttf"), ("arial.ttf", "arialbd.ttf") })
            foreach (var k in klasorler)
                if (File.Exists(Path.Combine(k, normal)))
                {
                    var n = File.ReadAllBytes(Path.Combine(k, normal));
                    yuzler[Normal] = n;
                    yuzler[Kalin] = File.Exists(Path.Combine(k, kalin)) ? File.ReadAllBytes(Path.Combine(k, kalin)) : n;
                    sahteKalin = !File.Exists(Path.Combine(k, kalin));
                    return;
                }
        throw new Hata("Belge için yazı tipi bulunamadı (DejaVu Sans veya Arial).");
    }

    public string DefaultFontName => Aile;

    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) =>
        new(isBold && !sahteKalin ? Kalin : Normal, isBold && sahteKalin, isItalic);

    public byte[] GetFont(string faceName) => yuzler[faceName == Kalin ? Kalin : Normal];
}
