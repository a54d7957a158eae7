/*
 * Prints documents for seeded service jobs through Gezgin.Yazdir, and the technician's daily list
 * through PlanlamaSayfasi.GunlukListe, then reads each PDF back as text with PdfPig and looks for
 * expected phrases. Every test builds its own Ortam and disposes it at the end. The document tests
 * must point the static Gezgin.Uygulama at that Ortam's app before printing. A refused document
 * shows up as a null path from Yazdir, with the reason as the newest entry in App.Bildirimler.
 */
using CY.Arayuz;
using CY.Veri;
using UglyToad.PdfPig;
using Xunit;

namespace UstaRota.Tests;

/// <summary>Job 11: the registered documents through Gezgin.Yazdir, and the daily list, read back from the PDF.</summary>
public class BelgeTests
{
    /// <summary>
    /// Joins the words of every page with single spaces, so a phrase broken across lines still
    /// matches a space-separated expected string, while the page layout itself is lost.
    /// </summary>
    static string Metin(string pdf)
    {
        using var d = PdfDocument.Open(pdf);
        return string.Join(" ", d.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));
    }

    [Fact]
    public void Servis_fisi_teslim_edilen_iste_tutar_yaziyla_ve_dogrulama_koduyla_basilir()
    {
        using var o = new Ortam();
        Gezgin.Uygulama = o.App;
        // Single throws unless the seed holds exactly one delivered job planned for today.
        var s = o.App.Listele("servis_kaydi", new Kosul { ["durum"] = "teslim_edildi", ["planlanan_tarih"] = Tr.Bugun() }).Single();
        var yol = Gezgin.Yazdir("servis_kaydi", s.Id, "servis-fisi");
        Assert.True(File.Exists(yol));
        Assert.Equal(Path.Combine(Path.GetDirectoryName(o.App.Dosya)!, "belgeler"), Path.GetDirectoryName(yol));
        var m = Metin(yol!);
        // The amount line expects the form Tr.Yaziyla gives for 600: six hundreds become
        // "altıyüz", and with no kuruş nothing follows "Türk lirası".
        foreach (var beklenen in new[] { "Uludağ Teknik Isı Klima Servis", "Servis fişi", s.Metin("servis_no"), "Mehmet Öztürk", "Bosch", "600,00 ₺", "Yalnız altıyüz Türk lirası",
            Ur.DogrulamaKodu(o.App, s), "Bu servis Bosch markasının yetkili servisi değildir.", "Servis yetkilisi", "Hakan Demir", "Tüketici" })
            Assert.Contains(beklenen, m);

        // An open job's receipt carries no verification code; a cancelled job gets none at all.
        var acik = o.App.Listele("servis_kaydi", new Kosul { ["durum"] = "yolda" }).Single();
        Assert.DoesNotContain("doğrulama kodu", Metin(Gezgin.Yazdir("servis_kaydi", acik.Id, "servis-fisi")!));
        o.App.Kaydet("servis_kaydi", new Kayit { ["durum"] = "iptal", ["iptal_nedeni"] = "musteri_vazgecti" }, acik.Id, null, KaydetSecenek.SessizSecenek);
        Assert.Null(Gezgin.Yazdir("servis_kaydi", acik.Id, "servis-fisi"));
        // Bildirimler[^1] is the newest notice, so the refused print is expected to leave an error
        // notice rather than fail silently.
        Assert.Equal("hata", o.App.Bildirimler[^1].Tur);
    }

    [Fact]
    public void Teslim_alma_belgesi_yalniz_atolye_isinde()
    {
        using var o = new Ortam();
        Gezgin.Uygulama = o.App;
        var atolye = o.App.Listele("servis_kaydi", new Kosul { ["durum"] = "atolyede" }).Single();
        var m = Metin(Gezgin.Yazdir("servis_kaydi", atolye.Id, "teslim-alma")!);
        foreach (var beklenen in new[] { "Cihaz teslim alma belgesi", atolye.Metin("servis_no"), Tr.TarihBicim(atolye["azami_bitis"]), "(20 iş günü)", "1.800,00 ₺",
            "Hortumlar ve kapak contası", "450,00 ₺ + KDV", "Teslim alan (servis)", "Teslim eden (tüketici)" })
            Assert.Contains(beklenen, m);
        var yerinde = o.App.Listele("servis_kaydi", new Kosul { ["durum"] = "yerinde" }).First();
        // A job done on site gets no drop-off receipt, so Yazdir gives null.
        Assert.Null(Gezgin.Yazdir("servis_kaydi", yerinde.Id, "teslim-alma"));
    }

    [Fact]
    public void Gunluk_liste_teknisyenin_gununu_rota_sirasiyla_yazar()
    {
        using var o = new Ortam();
        var murat = o.App.Bul("teknisyen", o.Teknisyen("Murat Yılmaz"))!;
        PlanlamaSayfasi.GunlukListe(o.App, murat, Tr.Bugun());
        // The file name joins the technician's short name with today's date; Tr.KisaAdYap makes
        // "murat-yilmaz" from "Murat Yılmaz".
        var pdf = Path.Combine(Path.GetDirectoryName(o.App.Dosya)!, "belgeler", "gunluk-liste-murat-yilmaz-" + Tr.Bugun() + ".pdf");
        Assert.Equal(("bilgi", "Belge kaydedildi: " + pdf), o.App.Bildirimler[^1]);
        var m = Metin(pdf);
        var isler = o.App.Listele("servis_kaydi", new Kosul { ["teknisyen_id"] = murat.Id, ["planlanan_tarih"] = Tr.Bugun() }, "rota_sira ASC");
        Assert.Equal(2, isler.Count);
        // The first job by rota_sira must appear earlier in the text, which shows the list keeps
        // route order.
        Assert.True(m.IndexOf(isler[0].Metin("servis_no"), StringComparison.Ordinal) < m.IndexOf(isler[1].Metin("servis_no"), StringComparison.Ordinal));
        foreach (var beklenen in new[] { "Günlük iş ve rota listesi", "16 ABC 123", "Fatma", "Güzelyalı", "09:00–12:00", "Teslim eden (operatör)", "Teknisyen" })
            Assert.Contains(beklenen, m);
    }
}
