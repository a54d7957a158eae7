/*
 * Checks the rules that run when the real registrations save a service record. These cover fields
 * copied from the device, totals and VAT from the lines, validation, warranty and authorisation
 * checks, status transitions, workshop deadlines, rollback on delete, the technician role's
 * limits, and list colours and action conditions. Every save here uses the quiet option, except
 * the validation case, which uses the default.
 */
using CY.Veri;
using Xunit;

namespace UstaRota.Tests;

/// <summary>Job 1 (service record rules), job 12 (what Davranislar registers) and job 14 (technician role).</summary>
public class ServisKurallariTests
{
    static readonly KaydetSecenek Sessiz = KaydetSecenek.SessizSecenek;

    [Fact]
    public void Kayit_cihazdan_musteri_marka_tur_alir_toplamlar_satirlardan_hesaplanir()
    {
        using var o = new Ortam();
        var cihaz = o.YeniCihaz("camasir");
        // Only the device, the fault and the scope are given. The customer, brand and type come
        // from the device.
        var id = o.App.Kaydet("servis_kaydi", new Kayit { ["cihaz_id"] = cihaz, ["ariza_tanimi"] = "Su almıyor", ["garanti_kapsami"] = "garanti_disi", ["ucret_onayi"] = "onaylandi" }, null,
            [Ortam.Satir("iscilik", 2, 500, iskonto: 10), Ortam.Satir("yol_ucreti", 1, 100, garanti: 1)], Sessiz);
        var s = o.Servis(id);
        var c = o.App.Bul("cihaz", cihaz)!;
        Assert.Equal((c.Tam("musteri_id"), c.Tam("marka_id"), "camasir"), (s.Tam("musteri_id"), s.Tam("marka_id"), s.Metin("cihaz_turu")));
        // The service number is SF, four digits and five digits, separated by dashes.
        Assert.Matches(@"^SF-\d{4}-\d{5}$", s.Metin("servis_no"));
        // 2 × 500 − 10 % = 900 paid; the warranty line counts in the gross only; VAT 20 % comes from the line default.
        Assert.Equal((1000m, 900m, 180m, 1080m, 1080m), (s.Ondalik("brut_toplam"), s.Ondalik("ara_toplam"), s.Ondalik("kdv_toplam"), s.Ondalik("genel_toplam"), s.Ondalik("kalan_tutar")));
        Assert.All(o.App.Kalemler("servis_kaydi", id), k => Assert.Equal(20m, k.Ondalik("kdv_orani")));
        Assert.Equal(Ur.IsGunuEkle(o.App, Ur.Gun(s.Metin("kayit_tarihi")), 20), s.Metin("azami_bitis"));
        // A line without a type is labour (schema default); 12,25 at 10 % VAT rounds half away from zero to 1,23.
        var ikinci = o.App.Kaydet("servis_kaydi", new Kayit { ["cihaz_id"] = cihaz, ["ariza_tanimi"] = "x", ["garanti_kapsami"] = "garanti_disi", ["ucret_onayi"] = "onaylandi" }, null,
            [new Kayit { ["aciklama"] = "Tespit", ["miktar"] = 1, ["birim_fiyat"] = 12.25m, ["kdv_orani"] = 10 }], Sessiz);
        var kalem = o.App.Kalemler("servis_kaydi", ikinci).Single();
        // 13.48 is 12.25 plus the rounded VAT of 1.23.
        Assert.Equal(("iscilik", 1.23m, 13.48m), (kalem.Metin("kalem_turu"), kalem.Ondalik("kdv_tutari"), o.Servis(ikinci).Ondalik("genel_toplam")));

        // Saving without lines keeps the stored lines and totals.
        o.App.Kaydet("servis_kaydi", new Kayit { ["notlar"] = "not" }, id, null, Sessiz);
        Assert.Equal(1080m, o.Servis(id).Ondalik("genel_toplam"));
        // Both of the first save's lines are still there.
        Assert.Equal(2, o.App.Kalemler("servis_kaydi", id).Count);
    }

    [Fact]
    public void Zorunlu_alan_bos_kalirsa_dogrulama_hatasi_ve_hicbir_sey_yazilmaz()
    {
        using var o = new Ortam();
        var once = o.App.Say("servis_kaydi", null);
        // The default options are used here. The error keys its messages by field, and
        // ariza_tanimi is among them.
        var e = Assert.Throws<DogrulamaHatasi>(() => o.App.Kaydet("servis_kaydi", new Kayit { ["cihaz_id"] = o.YeniCihaz() }));
        Assert.Contains("ariza_tanimi", e.Hatalar.Keys);
        // The count is unchanged, so the failed save left no partial row behind.
        Assert.Equal(once, o.App.Say("servis_kaydi", null));
        // Phone fields are stored as digits, so a digit search finds them.
        var m = o.App.Kaydet("musteri", new Kayit { ["ad_soyad"] = "Deneme", ["telefon"] = "0 (532) 765-43-21" }, null, null, Sessiz);
        Assert.Equal("05327654321", o.App.Bul("musteri", m)!.Metin("telefon"));
        Assert.Single(o.App.Listele("musteri", new Kosul { ["telefon ara"] = "5327654321" }));
        // "ara" compares in Turkish lower case, so either case finds "Ayşe Çelik".
        Assert.Single(o.App.Listele("musteri", new Kosul { ["ad_soyad ara"] = "çelik" }));
        Assert.Single(o.App.Listele("musteri", new Kosul { ["ad_soyad ara"] = "AYŞE" }));
    }

    [Fact]
    public void Garanti_ve_yetki_denetimleri()
    {
        using var o = new Ortam();
        var arcelik = o.Id("SELECT `id` FROM `marka` WHERE `ad` = 'Arçelik'");
        // Bought 100 days ago, so still under warranty, and the brand is Arçelik.
        var garantide = o.YeniCihaz("buzdolabi", Ur.GunEkle(Tr.Bugun(), -100), arcelik);
        // In warranty, brand not authorised: the customer must be told about the authorised service first.
        var e = Assert.Throws<Hata>(() => o.App.Kaydet("servis_kaydi", new Kayit { ["cihaz_id"] = garantide, ["ariza_tanimi"] = "x" }, null, null, Sessiz));
        Assert.Contains("Yetkili servis bilgisi verildi", e.Message);
        // Once the referral is marked, the save goes through and the scope is set to garanti_disi
        // even though none was given.
        var id = o.App.Kaydet("servis_kaydi", new Kayit { ["cihaz_id"] = garantide, ["ariza_tanimi"] = "x", ["yonlendirme_bilgisi"] = 1 }, null, null, Sessiz);
        Assert.Equal("garanti_disi", o.Servis(id).Metin("garanti_kapsami"));
        // In-warranty work cannot be opened for a brand that is not authorised.
        Assert.Throws<Hata>(() => o.App.Kaydet("servis_kaydi", new Kayit { ["garanti_kapsami"] = "garanti_ici" }, id, null, Sessiz));
        // A brand whose authorisation ended is not authorised any more.
        var demirdokum = o.App.Bul("marka", o.Id("SELECT `id` FROM `marka` WHERE `ad` = 'Demirdöküm'"))!;
        Assert.False(Ur.YetkiliMarka(demirdokum));
        // The list row for the expired brand is coloured red.
        Assert.Equal("kirmizi", o.App.ListeSatirlari("marka").Single(r => r.Kayit.Id == demirdokum.Id).Renk);
        // Vaillant's payout: labour unit 650 + travel unit 150 once + the warranty part line 3400.
        var vaillant = o.Id("SELECT `id` FROM `marka` WHERE `ad` = 'Vaillant'");
        var pompa = o.Id("SELECT `id` FROM `parca` WHERE `stok_kodu` = 'KMB-PMP'");
        // The entered prices of 900, 200 and 50 are not what the payout uses. It takes the brand's
        // units: 650 for labour, 150 for travel counted once across both travel lines, plus the
        // 3400 part line.
        var gi = o.App.Kaydet("servis_kaydi", new Kayit { ["cihaz_id"] = o.YeniCihaz("kombi", Ur.GunEkle(Tr.Bugun(), -100), vaillant), ["ariza_tanimi"] = "x" }, null,
            [Ortam.Satir("iscilik", 1, 900, garanti: 1), Ortam.Satir("yol_ucreti", 1, 200, garanti: 1), Ortam.Satir("yol_ucreti", 1, 50, garanti: 1), Ortam.Satir("parca", 1, 3400, pompa, garanti: 1)], Sessiz);
        // The scope is derived as garanti_ici because Vaillant is authorised and the device was
        // bought 100 days ago.
        Assert.Equal(("garanti_ici", 4200m), (o.Servis(gi).Metin("garanti_kapsami"), o.Servis(gi).Ondalik("hakedis_tutari")));
    }

    [Fact]
    public void Durum_gecisleri_iptal_tamamlama_teslim_kapanis_denetlenir()
    {
        using var o = new Ortam();
        var id = o.App.Kaydet("servis_kaydi", new Kayit { ["cihaz_id"] = o.YeniCihaz(), ["ariza_tanimi"] = "x", ["garanti_kapsami"] = "garanti_disi" }, null,
            [Ortam.Satir("iscilik", 1, 1000)], Sessiz);
        // Lines without an approval leave ucret_onayi at bekliyor.
        Assert.Equal("bekliyor", o.Servis(id).Metin("ucret_onayi"));
        Assert.Throws<Hata>(() => o.App.Kaydet("servis_kaydi", new Kayit { ["durum"] = "iptal" }, id, null, Sessiz));
        Assert.Throws<Hata>(() => o.App.Kaydet("servis_kaydi", new Kayit { ["durum"] = "tamamlandi", ["ucret_onayi"] = "onaylandi" }, id, null, Sessiz));
        // Delivery with the work text but no approval is refused, and the message names the charge
        // approval.
        var onaysiz = Assert.Throws<Hata>(() => o.App.Kaydet("servis_kaydi", new Kayit { ["durum"] = "teslim_edildi", ["yapilan_islem"] = "Onarıldı" }, id, null, Sessiz));
        Assert.Contains("ücret onayı", onaysiz.Message);
        // Giving the approval in the same save as the delivery passes.
        o.App.Kaydet("servis_kaydi", new Kayit { ["durum"] = "teslim_edildi", ["yapilan_islem"] = "Onarıldı", ["ucret_onayi"] = "onaylandi" }, id, null, Sessiz);
        var s = o.Servis(id);
        // Delivery stamps the delivery, completion and approval times, and records the approval as
        // signed.
        Assert.False(s.Bos("teslim_tarihi") || s.Bos("tamamlanma_tarihi") || s.Bos("onay_zamani"));
        Assert.Equal("imza", s.Metin("onay_sekli"));
        // Closing needs the balance collected and an invoice number.
        Assert.Contains("Kalan tutar", Assert.Throws<Hata>(() => o.App.Kaydet("servis_kaydi", new Kayit { ["durum"] = "kapandi" }, id, null, Sessiz)).Message);
        // 1200 is the 1000 labour plus 20 % VAT, which clears the balance; what is still missing
        // is the invoice number.
        o.App.Kaydet("tahsilat", new Kayit { ["servis_kaydi_id"] = id, ["tutar"] = 1200, ["odeme_sekli"] = "havale" }, null, null, Sessiz);
        Assert.Contains("fatura", Assert.Throws<Hata>(() => o.App.Kaydet("servis_kaydi", new Kayit { ["durum"] = "kapandi" }, id, null, Sessiz)).Message);
        o.App.Kaydet("servis_kaydi", new Kayit { ["durum"] = "kapandi", ["fatura_no"] = "GIB2026000001" }, id, null, Sessiz);
        Assert.Equal("kapandi", o.Servis(id).Metin("durum"));
        // A closed job is shown grey in the list.
        Assert.Equal("gri", o.App.ListeSatirlari("servis_kaydi", new Kosul { ["id"] = id }).Single().Renk);
        // A job with payments is not deleted.
        Assert.Throws<Hata>(() => o.App.Sil("servis_kaydi", id));
    }

    [Fact]
    public void Atolye_azami_sure_teslim_alma_gununden_marka_suresiyle_sayilir_ve_bakim_tarihi_ilerler()
    {
        using var o = new Ortam();
        var vaillant = o.App.Bul("marka", o.Id("SELECT `id` FROM `marka` WHERE `ad` = 'Vaillant'"))!;
        // The brand's repair limit becomes 15 working days.
        o.App.Kaydet("marka", new Kayit { ["azami_tamir_is_gunu"] = 15 }, vaillant.Id, null, KaydetSecenek.SessizSecenek);
        var cihaz = o.YeniCihaz("kombi", null, vaillant.Id);
        var id = o.App.Kaydet("servis_kaydi", new Kayit
        {
            ["cihaz_id"] = cihaz, ["ariza_tanimi"] = "Bakım", ["servis_tipi"] = "periyodik_bakim", ["garanti_kapsami"] = "garanti_disi",
            ["durum"] = "atolyede", ["cihaz_teslim_alma_tarihi"] = "2026-10-23", ["teknisyen_id"] = o.Teknisyen("Murat Yılmaz"), ["ucret_onayi"] = "onaylandi",
        }, null, [Ortam.Satir("parca", 1, 420, o.Id("SELECT `id` FROM `parca` WHERE `stok_kodu` = 'KMB-ELK'"))], Sessiz);
        var s = o.Servis(id);
        // A job saved as atolyede is placed in the workshop, and its deadline is counted from the
        // pickup date.
        Assert.Equal(("atolye", "2026-10-23"), (s.Metin("servis_yeri"), s.Metin("azami_baslangic")));
        // A workshop job's part comes from the central depot, not the technician's van.
        Assert.Equal(Ur.MerkezDepo(o.App), o.App.Listele("stok_hareket", new Kosul { ["servis_kaydi_id"] = id }).Single().Tam("kaynak_depo_id"));
        // The brand's 15 days take the place of the 20 used for the first record above.
        Assert.Equal(Ur.IsGunuEkle(o.App, "2026-10-23", 15), s.Metin("azami_bitis"));
        // Delivering a periodic-maintenance job moves the device's last service to today and its
        // next service to 12 months later.
        o.App.Kaydet("servis_kaydi", new Kayit { ["durum"] = "teslim_edildi", ["yapilan_islem"] = "Bakım yapıldı" }, id, null, Sessiz);
        var c = o.App.Bul("cihaz", cihaz)!;
        Assert.Equal(Tr.Bugun(), c.Metin("son_bakim"));
        Assert.Equal(Ur.AyEkle(Tr.Bugun(), 12), c.Metin("sonraki_bakim"));
    }

    [Fact]
    public void Silme_hazirlanan_mesajlari_ve_parca_kullanimini_geri_alir()
    {
        using var o = new Ortam();
        var murat = o.App.Bul("teknisyen", o.Teknisyen("Murat Yılmaz"))!;
        var parca = o.Id("SELECT MIN(`id`) FROM `parca`");
        var once = Ur.DepoStok(o.App, parca, murat.Tam("depo_id"));
        var id = o.App.Kaydet("servis_kaydi", new Kayit { ["cihaz_id"] = o.YeniCihaz(), ["ariza_tanimi"] = "x", ["garanti_kapsami"] = "garanti_disi", ["teknisyen_id"] = murat.Id, ["ucret_onayi"] = "onaylandi" },
            null, [Ortam.Satir("parca", 1, 100, parca)], Sessiz);
        // Prepares a kayit_alindi message for the job, so the delete has a message to remove.
        Ur.MesajYaz(o.App, "kayit_alindi", o.Servis(id));
        Assert.Equal(once - 1, Ur.DepoStok(o.App, parca, murat.Tam("depo_id")));
        // Deleting the job returns the part to the van and removes its messages and lines with it.
        o.App.Sil("servis_kaydi", id);
        Assert.Null(o.App.Bul("servis_kaydi", id));
        Assert.Equal(once, Ur.DepoStok(o.App, parca, murat.Tam("depo_id")));
        Assert.Equal(0, o.App.Say("mesaj_kaydi", new Kosul { ["servis_kaydi_id"] = id }));
        Assert.Equal(0, o.App.Say("servis_kalem", new Kosul { ["servis_kaydi_id"] = id }));
    }

    [Fact]
    public void Teknisyen_rolu_yalniz_kendi_kayitlarini_gorur_iskonto_ve_kasa_teslimi_sinirlanir()
    {
        using var o = new Ortam();
        Assert.True(o.App.Kimlik.GirisYap("murat"));
        var murat = o.Teknisyen("Murat Yılmaz");
        // The login is linked to Murat's technician record.
        Assert.Equal(murat, Ur.BenimTeknisyenim(o.App)!.Id);
        var isler = o.App.ListeSatirlari("servis_kaydi");
        Assert.NotEmpty(isler);
        // Every row in the list belongs to Murat, so the role's filter hides other technicians'
        // jobs.
        Assert.All(isler, r => Assert.Equal(murat, r.Kayit.Tam("teknisyen_id")));
        // The technician role does not pass a check that allows only operator.
        Assert.False(o.App.Kimlik.RolIzinli(["operator"]));

        var id = o.App.Kaydet("servis_kaydi", new Kayit { ["cihaz_id"] = o.YeniCihaz(), ["ariza_tanimi"] = "x", ["garanti_kapsami"] = "garanti_disi", ["ucret_onayi"] = "onaylandi" }, null, null, Sessiz);
        // Murat's cap is 10 %.
        Assert.Contains("iskonto", Assert.Throws<Hata>(() => o.App.Kaydet("servis_kaydi", new Kayit(), id, [Ortam.Satir("iscilik", 1, 1000, iskonto: 15)], Sessiz)).Message);
        // Exactly 10 % is allowed, so the limit includes the cap itself.
        o.App.Kaydet("servis_kaydi", new Kayit(), id, [Ortam.Satir("iscilik", 1, 1000, iskonto: 10)], Sessiz);
        // The technician is recorded as the collector and cannot hand cash in himself.
        Assert.Throws<Hata>(() => o.App.Kaydet("tahsilat", new Kayit { ["servis_kaydi_id"] = id, ["tutar"] = 100, ["odeme_sekli"] = "nakit", ["kasa_durumu"] = "kasaya_teslim" }, null, null, Sessiz));
        // The Emre given as collector is replaced by Murat, as the assert below shows.
        var t = o.App.Kaydet("tahsilat", new Kayit { ["servis_kaydi_id"] = id, ["tutar"] = 100, ["odeme_sekli"] = "nakit", ["tahsil_eden_id"] = o.Teknisyen("Emre Kaya") }, null, null, Sessiz);
        Assert.Equal((murat, "teknisyende"), (o.App.Bul("tahsilat", t)!.Tam("tahsil_eden_id"), o.App.Bul("tahsilat", t)!.Metin("kasa_durumu")));
        // The demo's payments are Hakan's: Murat's list holds only his own.
        Assert.Equal(new[] { t }, o.App.ListeSatirlari("tahsilat").Select(r => r.Kayit.Id));
        // kasadaki_nakit is the 100 of cash he has just collected and not handed in.
        Assert.Equal(100m, o.App.ListeSatirlari("teknisyen", new Kosul { ["id"] = murat }).Single().Kayit.Ondalik("kasadaki_nakit"));
    }

    [Fact]
    public void Liste_renkleri_sanal_alanlar_ve_islem_kosullari()
    {
        using var o = new Ortam();
        var musteriler = o.App.ListeSatirlari("musteri");
        // Exactly one demo customer is blacklisted, and that row is red.
        Assert.Equal("kirmizi", musteriler.Single(r => !r.Kayit.Bos("kara_liste")).Renk);
        // Some customer with a positive balance is shown yellow.
        Assert.Contains(musteriler, r => r.Renk == "sari" && r.Kayit.Ondalik("bakiye") > 0);
        var bekleyen = o.App.ListeSatirlari("servis_kaydi", new Kosul { ["durum"] = "parca_bekliyor" }).Single();
        // Reported 12 days ago under warranty: 20 working days from the report, less those gone by.
        Assert.Equal(20 - Ur.IsGunuFarki(o.App, Ur.GunEkle(Tr.Bugun(), -12), Tr.Bugun()), bekleyen.Kayit.TamVeyaNull("kalan_is_gunu"));
        var yeni = o.App.Listele("servis_kaydi", new Kosul { ["durum"] = "yeni" }).First();
        var teslim = o.App.Listele("servis_kaydi", new Kosul { ["durum"] = "teslim_edildi" }).First();
        // Action 0 (field screen) needs an open, assigned job; action 1 (planning) only yeni/planlandi.
        Assert.Equal((false, true), (o.App.IslemIzinli("servis_kaydi", 0, yeni), o.App.IslemIzinli("servis_kaydi", 1, yeni)));
        Assert.Equal((false, false), (o.App.IslemIzinli("servis_kaydi", 0, teslim), o.App.IslemIzinli("servis_kaydi", 1, teslim)));
        // A new line comes with its defaults already filled in: 20 % VAT and labour as its type.
        var yeniKalem = o.App.YeniKayit("servis_kalem");
        Assert.Equal((20m, "iscilik"), (Cevir.Ondalik(yeniKalem["kdv_orani"]), yeniKalem.Metin("kalem_turu")));
        var hakan = o.App.ListeSatirlari("teknisyen").Single(r => r.Kayit.Metin("ad_soyad") == "Hakan Demir");
        Assert.Equal("kirmizi", hakan.Renk);
        Assert.Equal("Garanti içi", o.App.Goster("cihaz", "garanti_durumu", "garanti_ici"));
        // Goster turns stored codes into labels, and a comma-separated value becomes labels joined
        // by a comma and a space.
        Assert.Equal("Kombi / şofben, Beyaz eşya", o.App.Goster("teknisyen", "uzmanlik", "kombi,beyaz_esya"));
    }
}
