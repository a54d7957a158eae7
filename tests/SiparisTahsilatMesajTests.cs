/*
 * Tests the part-order, payment, refrigerant-gas, messaging and receipt-code rules, each against
 * its own demo database. Most facts open an Ortam, save through App.Kaydet with the silent option,
 * read the record back with Bul or Listele, and assert the fields the save derived or refused. The
 * last fact instead opens a database file in a temporary folder twice, to show that a code issued
 * before the reopen still verifies after it.
 */
using CY.Veri;
using Xunit;

namespace UstaRota.Tests;

/// <summary>Jobs 4–8: part orders, payments, F-gas records, messages and the receipt verification code.</summary>
public class SiparisTahsilatMesajTests
{
    /// <summary>
    /// One shared silent save option, passed as the last argument of every Kaydet call in these
    /// tests.
    /// </summary>
    static readonly KaydetSecenek Sessiz = KaydetSecenek.SessizSecenek;

    [Fact]
    public void Siparis_is_gunuyle_beklenir_gelince_maliyetle_stoga_girer()
    {
        using var o = new Ortam();
        var parca = o.Id("SELECT `id` FROM `parca` WHERE `stok_kodu` = 'BYZ-KLT'");
        // A null id inserts a new order; later calls pass the id to update it. Four units at a
        // total cost of 300 later give a unit cost of 300 / 4 = 75.
        var id = o.App.Kaydet("parca_siparis", new Kayit { ["parca_id"] = parca, ["miktar"] = 4, ["maliyet"] = 300, ["siparis_tarihi"] = "2026-10-23" }, null, null, Sessiz);
        var s = o.App.Bul("parca_siparis", id)!;
        // 7 working days from Friday 23 October skip the weekends and 29 October.
        Assert.Equal(("2026-11-04", "Çamaşır makinesi kapak kilidi", "talep"), (s.Metin("beklenen_tarih"), s.Metin("parca_aciklama"), s.Metin("durum")));
        Assert.Matches(@"^PS-\d{4}-\d{5}$", s.Metin("siparis_no"));
        // Late from 5 working days after the order: Monday 2 November.
        Assert.Equal(string.CompareOrdinal(Tr.Bugun(), "2026-11-02") >= 0, Ur.BilgiGecikti(o.App, s));
        // The demo data must contain a central warehouse; if it does not, .Value throws.
        var merkez = Ur.MerkezDepo(o.App)!.Value;
        var once = Ur.DepoStok(o.App, parca, merkez);
        // Setting the status to arrived on the existing id triggers the stock entry. The record is
        // read again afterwards because s still holds the old values.
        o.App.Kaydet("parca_siparis", new Kayit { ["durum"] = "geldi" }, id, null, Sessiz);
        s = o.App.Bul("parca_siparis", id)!;
        var giris = o.App.Bul("stok_hareket", s.Tam("giris_hareket_id"))!;
        // Stock rises by exactly the four ordered units, the entry carries the unit cost of 300 /
        // 4 = 75, and the arrival date is today.
        Assert.Equal((once + 4, 75m, Tr.Bugun()), (Ur.DepoStok(o.App, parca, merkez), giris.Ondalik("birim_maliyet"), s.Metin("gelis_tarihi")));
        Assert.False(Ur.BilgiGecikti(o.App, s));
        // A later save of an arrived order makes no second entry.
        o.App.Kaydet("parca_siparis", new Kayit { ["durum"] = "takildi" }, id, null, Sessiz);
        Assert.Equal(once + 4, Ur.DepoStok(o.App, parca, merkez));
    }

    [Fact]
    public void Tahsilat_kalan_tutari_asamaz_kasa_durumu_odeme_sekline_gore()
    {
        using var o = new Ortam();
        // Takes the first delivered job that still has money owed; First throws if the demo has
        // none.
        var s = o.App.Listele("servis_kaydi", new Kosul { ["kalan_tutar >"] = 0, ["durum"] = "teslim_edildi" }).First();
        var kalan = s.Ondalik("kalan_tutar");
        var bakiye = Ur.MusteriBakiye(o.App, s.Tam("musteri_id"));
        // One more than the amount still owed is refused with Hata.
        Assert.Throws<Hata>(() => o.App.Kaydet("tahsilat", new Kayit { ["servis_kaydi_id"] = s.Id, ["tutar"] = kalan + 1 }, null, null, Sessiz));
        // A card payment with a collector is recorded as already in the bank, and the save copies
        // the customer from the service record.
        var kart = o.App.Kaydet("tahsilat", new Kayit { ["servis_kaydi_id"] = s.Id, ["tutar"] = 100, ["odeme_sekli"] = "kredi_karti", ["tahsil_eden_id"] = o.Teknisyen("Emre Kaya") }, null, null, Sessiz);
        // No payment method or collector is given, so the defaults checked below apply.
        var nakit = o.App.Kaydet("tahsilat", new Kayit { ["servis_kaydi_id"] = s.Id, ["tutar"] = 50 }, null, null, Sessiz);
        var t1 = o.App.Bul("tahsilat", kart)!;
        var t2 = o.App.Bul("tahsilat", nakit)!;
        Assert.Equal(("bankada", s.Tam("musteri_id")), (t1.Metin("kasa_durumu"), t1.Tam("musteri_id")));
        // Cash with no collector counts as handed in at once.
        Assert.Equal(("nakit", "kasaya_teslim"), (t2.Metin("odeme_sekli"), t2.Metin("kasa_durumu")));
        Assert.False(t2.Bos("tarih"));
        // A cancelled job of the same customer leaves the balance alone.
        o.App.Kaydet("servis_kaydi", new Kayit { ["cihaz_id"] = s["cihaz_id"], ["ariza_tanimi"] = "x", ["garanti_kapsami"] = "garanti_disi", ["durum"] = "iptal", ["iptal_nedeni"] = "musteri_vazgecti" }, null,
            [Ortam.Satir("iscilik", 1, 1000)], Sessiz);
        // The two payments total 100 + 50 = 150. The cancelled 1000 labour job adds nothing, so
        // both the job and the customer balance fall by exactly 150.
        Assert.Equal((kalan - 150, bakiye - 150), (o.Servis(s.Id).Ondalik("kalan_tutar"), Ur.MusteriBakiye(o.App, s.Tam("musteri_id"))));
        o.App.Sil("tahsilat", nakit);
        // Deleting the 50 cash payment gives it back: the amount owed is now kalan − 100.
        Assert.Equal(kalan - 100, o.Servis(s.Id).Ondalik("kalan_tutar"));
        // An edit may raise a payment up to the balance plus its own old amount, no further.
        Assert.Throws<Hata>(() => o.App.Kaydet("tahsilat", new Kayit { ["tutar"] = kalan + 1 }, kart, null, Sessiz));
        o.App.Kaydet("tahsilat", new Kayit { ["tutar"] = kalan }, kart, null, Sessiz);
        // Raising the card payment to kalan settles the job to zero.
        Assert.Equal(0m, o.Servis(s.Id).Ondalik("kalan_tutar"));
    }

    [Fact]
    public void Gaz_kaydi_teknisyen_ve_belge_ister_sizinti_periyodu_co2e_bandina_gore()
    {
        using var o = new Ortam();
        var otel = o.Cihaz("J71002233");
        // A gas record with no technician is refused.
        Assert.Contains("teknisyeni seçin", Assert.Throws<Hata>(() => o.App.Kaydet("gaz_kaydi", new Kayit { ["islem"] = "ilave_dolum", ["cihaz_id"] = otel, ["miktar_kg"] = 1 }, null, null, Sessiz)).Message);
        var belgesiz = o.App.Kaydet("teknisyen", new Kayit { ["ad_soyad"] = "Belgesiz" }, null, null, Sessiz);
        // A technician who exists but has no certificate is refused as well.
        Assert.Contains("tanımlı değil", Assert.Throws<Hata>(() => o.App.Kaydet("gaz_kaydi", new Kayit { ["islem"] = "ilave_dolum", ["cihaz_id"] = otel, ["teknisyen_id"] = belgesiz, ["miktar_kg"] = 1 }, null, null, Sessiz)).Message);
        // From the service record: device and technician; the gas type comes from the device.
        var servis = o.Id("SELECT `id` FROM `servis_kaydi` WHERE `cihaz_id` = ? AND `durum` = 'yolda'", otel);
        var g = o.App.Bul("gaz_kaydi", o.App.Kaydet("gaz_kaydi", new Kayit { ["islem"] = "sizinti_kontrolu", ["servis_kaydi_id"] = servis, ["miktar_kg"] = 0.5m, ["tarih"] = Tr.Bugun() }, null, null, Sessiz))!;
        // 0.5 kg × a GWP of 2088 / 1000 = 1.044 t CO2e for this record.
        Assert.Equal((otel, o.Teknisyen("Emre Kaya"), "R410A", 2088L, 1.044m), (g.Tam("cihaz_id"), g.Tam("teknisyen_id"), g.Metin("gaz_tipi"), g.Tam("gwp"), g.Ondalik("co2e_ton")));
        // 3.5 kg R410A is 7.308 t CO2e: a leak check every 12 months. Under 5 t there is no period.
        Assert.Equal(Ur.AyEkle(Tr.Bugun(), 12), o.App.Bul("cihaz", otel)!.Metin("sonraki_sizinti_kontrol"));
        // The bands are 500 t and over for 3 months, 50 t for 6 and 5 t for 12. The 5 t boundary
        // itself falls in the 12-month band.
        Assert.Equal(new int?[] { 3, 6, 12, null }, new[] { Ur.SizintiPeriyot(500), Ur.SizintiPeriyot(50), Ur.SizintiPeriyot(5), Ur.SizintiPeriyot(4.99m) });
    }

    [Fact]
    public void Mesaj_sablonlari_kampanya_iys_onayi_ve_whatsapp_baglantisi()
    {
        using var o = new Ortam();
        // Single also asserts that the demo holds exactly one job on the way.
        var yolda = o.App.Listele("servis_kaydi", new Kosul { ["durum"] = "yolda" }).Single();
        // The text is built from the job, and the checks below cover the customer, the technician,
        // the authorised-service line and the closing signature.
        var metin = Ur.MesajMetni(o.App, "teknisyen_yolda", yolda);
        Assert.Contains("Uludağ Termal Otel", metin);
        Assert.Contains("Emre Kaya", metin);
        Assert.Contains("Daikin yetkili servisidir (yetki belge no: YS-16-007730)", metin);
        Assert.EndsWith("Uludağ Teknik Isı Klima Servis · 0224 211 00 00", metin);
        // Campaign messages are commercial: refused without IYS consent.
        var mehmet = o.Cihaz("DD7788120");
        Assert.Contains("İYS", Assert.Throws<Hata>(() => Ur.MesajYaz(o.App, "bakim_hatirlatma", new Kayit { ["cihaz_id"] = mehmet, ["musteri_id"] = o.App.Bul("cihaz", mehmet)!["musteri_id"] })).Message);
        // MesajYaz returns the id of the message record it saved.
        var id = Ur.MesajYaz(o.App, "randevu", yolda);
        var satir = o.App.ListeSatirlari("mesaj_kaydi", new Kosul { ["id"] = id }).Single();
        // The stored link is a WhatsApp link that carries the message as its text parameter.
        Assert.StartsWith("https://wa.me/902242334455?text=", Cevir.Metin(satir.Kayit["wa_link"]));
        // A new message shows yellow in the list, keeps the job's customer, and starts with no
        // reply.
        Assert.Equal(("sari", yolda.Tam("musteri_id"), "yok"), (satir.Renk, satir.Kayit.Tam("musteri_id"), satir.Kayit.Metin("yanit")));
        Assert.Null(Ur.Wa("", "x"));
        // Eleven addresses give two links, so the stops are spread across more than one route
        // link.
        Assert.Equal(2, Ur.RotaLinkleri(Enumerable.Range(1, 11).Select(i => "Adres " + i)).Count);
    }

    [Fact]
    public void Fis_dogrulama_kodu_teslim_edilmis_iste_gecerli_anahtar_yeniden_acilista_korunur()
    {
        // A unique folder keeps separate runs from sharing a database file; it is removed at the
        // end.
        var klasor = Path.Combine(Path.GetTempPath(), "ur-anahtar-" + Guid.NewGuid().ToString("N"));
        var dosya = Path.Combine(klasor, "ur.db");
        string no, kod;
        // Uygulama.Ac is called directly with Ortam's behaviour and schema, so the same file path
        // can be opened again below.
        using (var app = Uygulama.Ac(dosya, Ortam.Davranis, Ortam.Sema))
        {
            app.DemoYukle("Deneme");
            var s = app.Listele("servis_kaydi", new Kosul { ["durum"] = "teslim_edildi" }).First();
            (no, kod) = (s.Metin("servis_no"), Ur.DogrulamaKodu(app, s));
            // The code is two groups of five uppercase hexadecimal digits.
            Assert.Matches("^[0-9A-F]{5}-[0-9A-F]{5}$", kod);
            var acik = app.Listele("servis_kaydi", new Kosul { ["durum"] = "yeni" }).First();
            // A job that is still new does not verify, even with its own code.
            Assert.Null(Ur.FisDogrula(app, acik.Metin("servis_no"), Ur.DogrulamaKodu(app, acik)));
            // A workshop job that is done but not handed over has no delivery day yet, so its
            // completion message gives no code that would stop verifying after delivery.
            var atolye = app.Listele("servis_kaydi", new Kosul { ["durum"] = "atolyede" }).First();
            // Completion is saved together with the work done and price approval.
            app.Kaydet("servis_kaydi", new Kayit { ["durum"] = "tamamlandi", ["yapilan_islem"] = "Pompa değiştirildi.", ["ucret_onayi"] = "onaylandi" }, atolye.Id, null, Sessiz);
            Assert.DoesNotContain("doğrulama kodu", Ur.MesajMetni(app, "tamamlandi", app.Bul("servis_kaydi", atolye.Id)!));
            app.Kaydet("servis_kaydi", new Kayit { ["durum"] = "teslim_edildi" }, atolye.Id, null, Sessiz);
            var teslim = app.Bul("servis_kaydi", atolye.Id)!;
            // Once the job is delivered, the completion message includes the code.
            Assert.Contains(Ur.DogrulamaKodu(app, teslim), Ur.MesajMetni(app, "tamamlandi", teslim));
        }
        // The secret made at the first start is read back, so printed codes keep verifying.
        using (var app = Uygulama.Ac(dosya, Ortam.Davranis, Ortam.Sema))
        {
            // Verification accepts a leading space, lowercase letters, and a space in place of the
            // dash.
            Assert.NotNull(Ur.FisDogrula(app, " " + no.ToLowerInvariant(), kod.ToLowerInvariant().Replace("-", " ")));
            // A shortened code fails.
            Assert.Null(Ur.FisDogrula(app, no, kod[..9]));
        }
        // Recursive delete runs after both using blocks have closed the file. It is reached only
        // if every assertion passed.
        Directory.Delete(klasor, true);
    }
}
