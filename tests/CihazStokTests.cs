/*
 * Checks the fields the app fills in when a device, customer or stock movement is saved through
 * App.Kaydet, and the checks that refuse bad stock movements or deletions. Each test starts from a
 * fresh seeded Ortam. Writes that must skip those rules go straight through App.Db.Guncelle or
 * App.Db.Sorgu. Refusals come out as a Hata exception, and the stock test also confirms that a
 * refused movement writes nothing.
 */
using CY.Veri;
using Xunit;

namespace UstaRota.Tests;

/// <summary>Job 2 (device and customer rules) and job 3 (depot stock).</summary>
public class CihazStokTests
{
    static readonly KaydetSecenek Sessiz = KaydetSecenek.SessizSecenek;

    [Fact]
    public void Cihaz_garanti_bitisi_sonraki_bakim_ve_co2e_hesaplanir()
    {
        using var o = new Ortam();
        var daikin = o.Id("SELECT `id` FROM `marka` WHERE `ad` = 'Daikin'");
        // A null id makes Kaydet insert a row and return the new row's id.
        var id = o.App.Kaydet("cihaz", new Kayit
        {
            ["musteri_id"] = o.Id("SELECT MIN(`id`) FROM `musteri`"), ["cihaz_turu"] = "klima_vrf", ["marka_id"] = daikin, ["satin_alma_tarihi"] = "2025-01-31",
            ["montaj_tarihi"] = "2025-02-03", ["gaz_tipi"] = "R32", ["gaz_sarj_kg"] = 2, ["garanti_uzama_gun"] = 5,
        }, null, null, Sessiz);
        var c = o.App.Bul("cihaz", id)!;
        // Daikin's default is 36 months: 2028-01-31, plus 5 repair days.
        Assert.Equal(("2028-02-05", 36L), (c.Metin("garanti_bitis"), c.Tam("garanti_suresi_ay")));
        // VRF is serviced every 6 months from the installation; 2 kg × 675 / 1000 = 1.35 t CO2e.
        Assert.Equal(("2025-08-03", 1.35m, "aktif", "CH-"), (c.Metin("sonraki_bakim"), c.Ondalik("gaz_co2e_ton"), c.Metin("durum"), c.Metin("cihaz_no")[..3]));
        // After this update the test expects the next service to follow the last service date,
        // 2026-03-10 plus 6 months = 2026-09-10, and no CO2e for a gas type with no known factor.
        o.App.Kaydet("cihaz", new Kayit { ["son_bakim"] = "2026-03-10", ["gaz_tipi"] = "bilinmeyen" }, id, null, Sessiz);
        c = o.App.Bul("cihaz", id)!;
        Assert.Equal("2026-09-10", c.Metin("sonraki_bakim"));
        Assert.True(c.Bos("gaz_co2e_ton"));
    }

    [Fact]
    public void Iys_onay_tarihi_ilk_onayda_yazilir_yeniden_kayitta_korunur()
    {
        using var o = new Ortam();
        var m = o.App.Kaydet("musteri", new Kayit { ["ad_soyad"] = "Onaysız", ["telefon"] = "05550001122" }, null, null, Sessiz);
        Assert.True(o.App.Bul("musteri", m)!.Bos("iys_onay_tarihi"));
        o.App.Kaydet("musteri", new Kayit { ["iys_onay"] = 1 }, m, null, Sessiz);
        Assert.Equal(Tr.Bugun(), o.App.Bul("musteri", m)!.Metin("iys_onay_tarihi"));
        // Writing the date straight to the table skips Kaydet's rules, so the next save shows
        // whether an existing date gets overwritten; it must stay 2026-01-05.
        o.App.Db.Guncelle("musteri", new Kayit { ["iys_onay_tarihi"] = "2026-01-05" }, m);
        o.App.Kaydet("musteri", new Kayit { ["notlar"] = "tekrar" }, m, null, Sessiz);
        Assert.Equal("2026-01-05", o.App.Bul("musteri", m)!.Metin("iys_onay_tarihi"));
    }

    [Fact]
    public void Stok_hareketleri_depo_bakiyesi_transfer_sayim_ve_eksi_stok_reddi()
    {
        using var o = new Ortam();
        var merkez = Ur.MerkezDepo(o.App)!.Value;
        var arac = o.App.Bul("teknisyen", o.Teknisyen("Emre Kaya"))!.Tam("depo_id");
        var parca = o.Id("SELECT `id` FROM `parca` WHERE `stok_kodu` = 'BYZ-KLT'");
        var toplam = o.App.Bul("parca", parca)!.Ondalik("toplam_stok");
        // Inserts one movement through Kaydet, so every rule runs, and returns its id.
        long Hareket(Kayit h) => o.App.Kaydet("stok_hareket", h, null, null, Sessiz);

        Assert.Contains("aynı olamaz", Assert.Throws<Hata>(() => Hareket(new Kayit { ["hareket_turu"] = "transfer", ["parca_id"] = parca, ["kaynak_depo_id"] = merkez, ["hedef_depo_id"] = merkez, ["miktar"] = 1 })).Message);
        Assert.Throws<Hata>(() => Hareket(new Kayit { ["hareket_turu"] = "fire", ["parca_id"] = parca, ["miktar"] = 1 }));
        // A purchase entry only adds to a target depot, so the stray source depot is expected to
        // be dropped.
        var giris = Hareket(new Kayit { ["hareket_turu"] = "alis_girisi", ["parca_id"] = parca, ["hedef_depo_id"] = merkez, ["miktar"] = 4, ["kaynak_depo_id"] = arac });
        Assert.True(o.App.Bul("stok_hareket", giris)!.Bos("kaynak_depo_id"));
        Assert.Equal(260m, o.App.Bul("stok_hareket", giris)!.Ondalik("birim_maliyet"));
        Hareket(new Kayit { ["hareket_turu"] = "transfer", ["parca_id"] = parca, ["kaynak_depo_id"] = merkez, ["hedef_depo_id"] = arac, ["miktar"] = 3 });
        // A transfer moves stock between depots and leaves the part's total alone.
        Assert.Equal((toplam + 4, 2m, 3m), (o.App.Bul("parca", parca)!.Ondalik("toplam_stok"), Ur.DepoStok(o.App, parca, merkez), Ur.DepoStok(o.App, parca, arac)));
        // More than the van holds is refused and nothing is written.
        var sayi = o.App.Say("stok_hareket", null);
        // The van holds 3, so a loss of 5 is refused.
        Assert.Contains("yeterli", Assert.Throws<Hata>(() => Hareket(new Kayit { ["hareket_turu"] = "fire", ["parca_id"] = parca, ["kaynak_depo_id"] = arac, ["miktar"] = 5 })).Message);
        Assert.Equal(sayi, o.App.Say("stok_hareket", null));
        // Deleting the entry would leave the central depot below zero.
        Assert.Throws<Hata>(() => o.App.Sil("stok_hareket", giris));
        // A depot that allows negative stock takes it.
        o.App.Kaydet("depo", new Kayit { ["eksi_stok_izni"] = 1 }, arac, null, Sessiz);
        // With negative stock allowed, counting 5 short from the van's 3 leaves −2, and the
        // movement's date without its time becomes the depot's last count date.
        Hareket(new Kayit { ["hareket_turu"] = "sayim_eksik", ["parca_id"] = parca, ["kaynak_depo_id"] = arac, ["miktar"] = 5, ["tarih"] = "2026-12-01 18:00:00" });
        Assert.Equal((-2m, "2026-12-01"), (Ur.DepoStok(o.App, parca, arac), o.App.Bul("depo", arac)!.Metin("son_sayim_tarihi")));
        // The total went up 4 with the purchase and down 5 with the count, a net −1; transfers
        // left it alone.
        Assert.Equal(toplam - 1, o.App.Bul("parca", parca)!.Ondalik("toplam_stok"));
    }

    [Fact]
    public void Servis_kullanimi_elle_silinemez_ve_siparis_onerisi_tuketime_gore()
    {
        using var o = new Ortam();
        var kullanim = o.App.Listele("stok_hareket", new Kosul { ["hareket_turu"] = "servis_kullanim" }).First();
        // A servis_kullanim movement cannot be deleted by hand.
        Assert.Throws<Hata>(() => o.App.Sil("stok_hareket", kullanim.Id));
        var parca = o.App.Bul("parca", kullanim.Tam("parca_id"))!;
        // Set straight on the row so the suggestion rests only on these numbers: no minimum, 1 in
        // stock and a 5-day lead time.
        o.App.Db.Guncelle("parca", new Kayit { ["min_stok"] = 0, ["toplam_stok"] = 1, ["ortalama_tedarik_gun"] = 5 }, parca.Id);
        // Replaces the part's usage history with one 45-unit row dated now, so the 90-day window
        // sees exactly 45.
        o.App.Db.Sorgu("DELETE FROM `stok_hareket` WHERE `parca_id` = ? AND `hareket_turu` = 'servis_kullanim'", parca.Id);
        o.App.Db.Sorgu("INSERT INTO `stok_hareket` (`tarih`, `hareket_turu`, `parca_id`, `miktar`) VALUES (?, 'servis_kullanim', ?, 45)", Tr.Simdi(), parca.Id);
        // 45 used in 90 days with a 5-day lead time: 45 / 90 × 20 = 10, less the 1 in stock.
        Assert.Equal(9m, Ur.SiparisOnerisi(o.App, o.App.Bul("parca", parca.Id)!));
    }
}
