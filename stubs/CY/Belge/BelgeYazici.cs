// Stand-in for the maker's CY platform (CY.Belge): written from what UstaRota's code calls.
using System.Text;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using PdfSharpCore.Drawing;

namespace CY.Belge;

/// <summary>A signature box: its title and, when known, the signer's name.</summary>
public record Imza(string Baslik, string? Ad = null);

/// <summary>Text markup used by every text in a document: **bold**, "\n" line breaks, "\" escapes the next character.</summary>
public static class BelgeBicim
{
    /// <summary>Escapes user text so '*' and '\' print literally; null becomes "".</summary>
    public static string Kacis(string? s) => (s ?? string.Empty).Replace("\\", "\\\\").Replace("*", "\\*");

    /// <summary>The markup parser: bold/regular runs in order; a null text stands for a line break.</summary>
    internal static List<(string? Metin, bool Kalin)> Parcala(string? metin)
    {
        var s = metin ?? string.Empty;
        var sonuc = new List<(string?, bool)>();
        var parca = new StringBuilder();
        var kalin = false;
        void Bosalt()
        {
            if (parca.Length > 0) sonuc.Add((parca.ToString(), kalin));
            parca.Clear();
        }
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            if (c == '\\' && i + 1 < s.Length && s[i + 1] != '\n' && s[i + 1] != '\r') parca.Append(s[++i]);
            else if (c == '*' && i + 1 < s.Length && s[i + 1] == '*') { Bosalt(); kalin = !kalin; i++; }
            else if (c == '\n') { Bosalt(); sonuc.Add((null, false)); }
            else if (c == '\t') parca.Append(' ');
            else if (c != '\r') parca.Append(c);
        }
        Bosalt();
        return sonuc;
    }

    /// <summary>Appends marked-up text to a paragraph.</summary>
    internal static void Yaz(Paragraph p, string? metin)
    {
        foreach (var (parca, kalin) in Parcala(metin))
            if (parca == null) p.AddLineBreak();
            else if (kalin) p.AddFormattedText(parca, TextFormat.Bold);
            else p.AddText(parca);
    }

    /// <summary>Width (pt) of the longest unbreakable word of a marked-up text at the given size.</summary>
    internal static double EnUzunKelime(string? metin, double boyut)
    {
        var olcu = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
        XFont? normal = null, kalin = null;
        double enUzun = 0;
        foreach (var (parca, k) in Parcala(metin))
            foreach (var kelime in (parca ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var f = k ? kalin ??= new XFont(YaziTipi.Aile, boyut, XFontStyle.Bold) : normal ??= new XFont(YaziTipi.Aile, boyut, XFontStyle.Regular);
                enUzun = Math.Max(enUzun, olcu.MeasureString(kelime, f).Width);
            }
        return enUzun;
    }
}

/// <summary>
/// Writes document blocks into a page body or into a cell of an enclosing block; nested writers share
/// the document and know the width they may use (points).
/// </summary>
public sealed class BelgeYazici
{
    private static readonly Color Cizgi = new(0x99, 0x99, 0x99), Zemin = new(0xEE, 0xEE, 0xEE), Soluk = new(0x55, 0x55, 0x55);
    private const double Bosluk = 3;
    internal Document Belge { get; }
    private readonly DocumentElements hedef;
    private readonly double genislik;

    internal BelgeYazici(Document belge, DocumentElements hedef, double genislik)
    {
        Belge = belge;
        this.hedef = hedef;
        this.genislik = genislik;
    }

    /// <summary>A bordered box with a shaded title; the action writes its content.</summary>
    public void Kutu(string baslik, Action<BelgeYazici> icerik)
    {
        var t = YeniTablo(4, genislik);
        t.Borders.Width = 0.5;
        t.Borders.Color = Cizgi;
        var bas = t.AddRow();
        bas.Shading.Color = Zemin;
        bas.KeepWith = 1;
        BelgeBicim.Yaz(bas.Cells[0].AddParagraph(), "**" + baslik + "**");
        var hucre = t.AddRow().Cells[0];
        icerik(new BelgeYazici(Belge, hucre.Elements, genislik - 8));
    }

    /// <summary>A bordered box with a title and a text.</summary>
    public void Kutu(string baslik, string metin) => Kutu(baslik, k => BelgeBicim.Yaz(k.Paragraf(), metin));

    /// <summary>Label/value pairs, <paramref name="sutun"/> pairs per row.</summary>
    public void TanimTablosu(IEnumerable<(string, string)> satirlar, int sutun = 1)
    {
        sutun = Math.Max(1, sutun);
        var cift = genislik / sutun;
        var t = YeniTablo(2, Enumerable.Range(0, sutun).SelectMany(_ => new[] { Math.Min(cift * 0.38, 140), cift - Math.Min(cift * 0.38, 140) }).ToArray());
        Row? satir = null;
        var i = 0;
        foreach (var (etiket, deger) in satirlar)
        {
            if (i % sutun == 0) satir = t.AddRow();
            var e = satir!.Cells[2 * (i % sutun)].AddParagraph();
            e.Format.Font.Color = Soluk;
            BelgeBicim.Yaz(e, etiket);
            BelgeBicim.Yaz(satir.Cells[2 * (i % sutun) + 1].AddParagraph(), deger);
            i++;
        }
    }

    /// <summary>Two columns side by side.</summary>
    public void IkiSutun(Action<BelgeYazici> sol, Action<BelgeYazici> sag)
    {
        var t = YeniTablo(0, genislik / 2, genislik / 2);
        var satir = t.AddRow();
        // A gap of 2 × 4 pt between the columns.
        t.Columns[0].RightPadding = 4;
        t.Columns[1].LeftPadding = 4;
        sol(new BelgeYazici(Belge, satir.Cells[0].Elements, genislik / 2 - 4));
        sag(new BelgeYazici(Belge, satir.Cells[1].Elements, genislik / 2 - 4));
    }

    /// <summary>A ruled table: a repeated shaded header row, relative column widths, right-aligned columns and a minimum row height (pt).</summary>
    public void Tablo(IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar, IEnumerable<int>? sagaYasla = null,
        IEnumerable<float>? genislik = null, double? satirYuksekligi = null)
    {
        var n = basliklar.Count;
        if (n == 0) return;
        var agirlik = (genislik ?? []).Select(g => Math.Max(0.01, (double)g)).Concat(Enumerable.Repeat(1.0, n)).Take(n).ToArray();
        var toplam = agirlik.Sum();
        var saga = (sagaYasla ?? []).ToHashSet();
        var satirListesi = satirlar.ToList();
        var en = agirlik.Select(a => this.genislik * a / toplam).ToArray();
        // Columns too narrow for their longest word are widened; the others give up their spare room in proportion.
        var asgari = Enumerable.Range(0, n).Select(i => 2 * Bosluk + 1 + Math.Max(BelgeBicim.EnUzunKelime("**" + basliklar[i] + "**", 9),
            satirListesi.Select(s => i < s.Count ? BelgeBicim.EnUzunKelime(s[i], 9) : 0).DefaultIfEmpty(0).Max())).ToArray();
        var eksik = Enumerable.Range(0, n).Sum(i => Math.Max(0, asgari[i] - en[i]));
        var fazla = Enumerable.Range(0, n).Sum(i => Math.Max(0, en[i] - asgari[i]));
        if (eksik > 0 && fazla > 0)
            for (var i = 0; i < n; i++)
                en[i] = en[i] < asgari[i] ? en[i] + (asgari[i] - en[i]) * Math.Min(1, fazla / eksik) : en[i] - (en[i] - asgari[i]) * Math.Min(1, eksik / fazla);
        var t = YeniTablo(Bosluk, en);
        t.Borders.Width = 0.5;
        t.Borders.Color = Cizgi;
        foreach (var i in saga.Where(i => i >= 0 && i < n)) t.Columns[i].Format.Alignment = ParagraphAlignment.Right;
        var bas = t.AddRow();
        bas.HeadingFormat = true;
        bas.Shading.Color = Zemin;
        for (var i = 0; i < n; i++) BelgeBicim.Yaz(bas.Cells[i].AddParagraph(), "**" + basliklar[i] + "**");
        foreach (var s in satirListesi)
        {
            var satir = t.AddRow();
            if (satirYuksekligi is double h) { satir.Height = Unit.FromPoint(h); satir.HeightRule = RowHeightRule.AtLeast; }
            for (var i = 0; i < n; i++) BelgeBicim.Yaz(satir.Cells[i].AddParagraph(), i < s.Count ? s[i] : string.Empty);
        }
    }

    /// <summary>Right-aligned label/amount lines; the last one is bold over a rule.</summary>
    public void Toplamlar(IEnumerable<(string, string)> satirlar)
    {
        var liste = satirlar.ToList();
        var en = Math.Min(genislik, 250);
        var t = YeniTablo(Bosluk, en * 0.6, en * 0.4);
        t.Rows.LeftIndent = Unit.FromPoint(genislik - en);
        t.Format.Alignment = ParagraphAlignment.Right;
        for (var i = 0; i < liste.Count; i++)
        {
            var satir = t.AddRow();
            var son = i == liste.Count - 1;
            if (son) { satir.Borders.Top.Width = 0.75; satir.Format.Font.Bold = true; satir.Format.Font.Size = 10; }
            BelgeBicim.Yaz(satir.Cells[0].AddParagraph(), liste[i].Item1);
            BelgeBicim.Yaz(satir.Cells[1].AddParagraph(), liste[i].Item2);
        }
    }

    /// <summary>A paragraph of text.</summary>
    public void Not(string metin) => BelgeBicim.Yaz(Paragraf(), metin);

    /// <summary>Signature boxes side by side: title, name and a line to sign on.</summary>
    public void Imzalar(params Imza[] imzalar)
    {
        if (imzalar.Length == 0) return;
        var en = genislik / imzalar.Length;
        var t = YeniTablo(12, Enumerable.Repeat(en, imzalar.Length).ToArray());
        t.Format.Alignment = ParagraphAlignment.Center;
        var satir = t.AddRow();
        for (var i = 0; i < imzalar.Length; i++)
        {
            var h = satir.Cells[i];
            BelgeBicim.Yaz(h.AddParagraph(), "**" + imzalar[i].Baslik + "**");
            BelgeBicim.Yaz(h.AddParagraph(), imzalar[i].Ad ?? string.Empty);
            var cizgi = h.AddParagraph();
            cizgi.Format.SpaceBefore = 32;
            cizgi.Format.Borders.Bottom.Width = 0.5;
            var alt = h.AddParagraph("İmza");
            alt.Format.Font.Size = 7;
            alt.Format.Font.Color = Soluk;
        }
    }

    /// <summary>Signature boxes with titles only.</summary>
    public void Imzalar(params string[] basliklar) => Imzalar(basliklar.Select(b => new Imza(b)).ToArray());

    /// <summary>A paragraph spaced from the previous block.</summary>
    private Paragraph Paragraf()
    {
        var p = hedef.AddParagraph();
        if (hedef.Count > 1) p.Format.SpaceBefore = 5;
        return p;
    }

    /// <summary>A small spacer when something precedes the next block, so blocks do not touch.</summary>
    private DocumentElements Ara()
    {
        if (hedef.Count > 0) hedef.AddParagraph().Format.Font.Size = 3;
        return hedef;
    }

    /// <summary>An unruled table with cell padding <paramref name="ic"/> and the given column widths (pt).</summary>
    private Table YeniTablo(double ic, params double[] sutunlar)
    {
        var t = Ara().AddTable();
        t.LeftPadding = t.RightPadding = ic;
        t.TopPadding = t.BottomPadding = 1.5;
        // Without an explicit indent MigraDoc moves the table left by its padding; 0 keeps the border on the margin.
        t.Rows.LeftIndent = 0;
        foreach (var s in sutunlar) t.AddColumn(Unit.FromPoint(s));
        return t;
    }
}
