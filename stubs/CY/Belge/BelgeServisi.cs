// Stand-in for the maker's CY platform (CY.Belge): written from what UstaRota's code calls.
using CY.Veri;
using MigraDocCore.DocumentObjectModel;

namespace CY.Belge;

/// <summary>Creates document writers and produces the documents a sector registers by key.</summary>
public static class BelgeServisi
{
    /// <summary>A new A4 document whose page header carries the firm name, title, subtitle, number and date.</summary>
    public static BelgeYazici Yazici(Uygulama app, string baslik, string? altBaslik = null, string? belgeNo = null, DateTime? tarih = null)
    {
        YaziTipi.Kur();
        var belge = new Document();
        belge.Info.Title = baslik;
        var normal = belge.Styles[StyleNames.Normal];
        normal.Font.Name = YaziTipi.Aile;
        normal.Font.Size = 9;
        var bolum = belge.AddSection();
        var ps = bolum.PageSetup;
        ps.PageFormat = PageFormat.A4;
        ps.LeftMargin = ps.RightMargin = Unit.FromCentimeter(1.5);
        ps.TopMargin = Unit.FromCentimeter(3.2);
        ps.BottomMargin = Unit.FromCentimeter(1.8);
        ps.HeaderDistance = Unit.FromCentimeter(1);
        var genislik = Unit.FromCentimeter(21 - 2 * 1.5).Point;

        // Header: firm, title and subtitle on the left; number and date on the right.
        var ust = bolum.Headers.Primary.AddTable();
        ust.Borders.Bottom.Width = 0.75;
        ust.AddColumn(Unit.FromPoint(genislik * 0.72));
        ust.AddColumn(Unit.FromPoint(genislik * 0.28)).Format.Alignment = ParagraphAlignment.Right;
        ust.LeftPadding = ust.RightPadding = 0;
        ust.BottomPadding = 4;
        var satir = ust.AddRow();
        var firma = app.Ayar("firma_adi");
        if (!string.IsNullOrWhiteSpace(firma)) Bicim(satir.Cells[0].AddParagraph(), "**" + BelgeBicim.Kacis(firma) + "**", 10);
        Bicim(satir.Cells[0].AddParagraph(), "**" + baslik + "**", 14);
        if (!string.IsNullOrEmpty(altBaslik)) Bicim(satir.Cells[0].AddParagraph(), altBaslik, 9);
        if (!string.IsNullOrEmpty(belgeNo)) Bicim(satir.Cells[1].AddParagraph(), "No: **" + belgeNo + "**", 9);
        Bicim(satir.Cells[1].AddParagraph(), Tr.TarihBicim(tarih ?? Saat.Simdi), 9);
        return new BelgeYazici(belge, bolum.Elements, genislik);
    }

    /// <summary>Writes the document registered under <paramref name="anahtar"/> for record <paramref name="id"/> of <paramref name="v"/>; returns the PDF path.</summary>
    public static string Uret(Uygulama app, string v, long id, string anahtar)
    {
        var kayit = app.Bul(v, id) ?? throw new Hata("Kayıt bulunamadı.");
        if (app.Davranis.BelgeKosullari.TryGetValue(anahtar, out var kosul) && !kosul(kayit, app))
            throw new Hata("Bu belge bu kayıt için düzenlenemez.");
        if (!app.Davranis.BelgeYazicilari.TryGetValue(anahtar, out var yaz)) throw new Hata($"Belge tanımlı değil: {anahtar}");
        var ad = app.GorunumAdi(v, id);
        var b = Yazici(app, app.Sema.Belgeler.TryGetValue(anahtar, out var etiket) ? etiket : anahtar, BelgeBicim.Kacis(ad));
        yaz(b, kayit, app);
        return DisaAktar.Pdf(app, b, anahtar + "-" + ad);
    }

    private static void Bicim(Paragraph p, string metin, double boyut)
    {
        p.Format.Font.Size = boyut;
        BelgeBicim.Yaz(p, metin);
    }
}
