/*
 * Runs the program's built-in self-tests through its real entry point. It also checks that the
 * demo company holds every record the screen scenarios and pages depend on: scenario names, a
 * technician login, several device groups, a customer without consent, and payments.
 */
using CY.Veri;
using Xunit;

namespace UstaRota.Tests;

/// <summary>Job 13: the demo data and the program's own self-tests, each through the real registrations.</summary>
public class OzTestTests
{
    [Fact]
    public void Program_test_argumaniyla_oz_testleri_calistirir()
    {
        // Console output is captured so the summary line can be checked, and the finally block
        // restores it even if Main throws.
        var eski = Console.Out;
        var yaz = new StringWriter();
        Console.SetOut(yaz);
        try { Assert.Equal(0, Giris.Main(["--test"])); }
        finally { Console.SetOut(eski); }
        Assert.Contains("6 passed, 0 failed", yaz.ToString());
    }

    [Fact]
    public void Demo_verisi_senaryolarin_ve_sayfalarin_dayandigi_kayitlari_tasir()
    {
        using var o = new Ortam();
        var senaryolar = new UstaRotaSektoru().EkranSenaryolari(o.App).Select(e => e.Ad).ToList();
        // Both the order and the full set of scenario names are compared, so adding or renaming a
        // scenario fails this test.
        Assert.Equal(new[] { "sayfa-saha-teknisyen", "sayfa-saha-yolda", "sayfa-saha-tamamlanan", "sayfa-saha-is-bitir", "sayfa-hizli-kayit-cihaz", "sayfa-hizli-kayit-sonuc",
            "sayfa-hizli-kayit-arama", "sayfa-hizli-kayit-dogrula", "sayfa-tamir-takip-parca", "sayfa-bakim-kampanya-kombi", "sayfa-planlama-secili", "liste-servis-parca-bekleyen" }, senaryolar);
        Assert.True(o.App.Kimlik.GirisYap("murat"));
        Assert.Equal("teknisyen", o.App.Kimlik.Rol);
        // Device types are mapped to groups through Ur.CihazGrup, and at least three distinct
        // groups must appear. A type missing from the map counts as a null group.
        Assert.True(o.App.Listele("cihaz", null).Select(c => Ur.CihazGrup.GetValueOrDefault(c.Metin("cihaz_turu"))).Distinct().Count() >= 3);
        // At least one customer must have an empty iys_onay.
        Assert.Contains(o.App.Listele("musteri", null), m => m.Bos("iys_onay"));
        Assert.True(o.App.Say("tahsilat", null) >= 2);
    }
}
