/*
 * Drives the page actions against a fresh demo database per test: assignment suggestions, field
 * departure and arrival, close-out branches, repair tracking, the maintenance campaign and
 * planning. Each test then checks the records, van stock, payments, messages and notices the
 * actions leave. Every test opens its own Ortam, so nothing one test changes reaches another.
 * YerindeIs creates an assigned, out-of-warranty job planned for today on a brand-new device, so
 * jobs never share a device.
 */
using CY.Veri;
using Xunit;

namespace UstaRota.Tests;

/// <summary>Job 9 (assignment and route) and job 10 (the pages' actions on demo data).</summary>
public class SayfaIslemleriTests
{
    static readonly KaydetSecenek Sessiz = KaydetSecenek.SessizSecenek;

    /// <summary>
    /// Any yer other than "atolye" gives durum yerinde. Each call adds a new device through
    /// Ortam.YeniCihaz, and every job goes to Murat for today.
    /// </summary>
    static long YerindeIs(Ortam o, string tur = "kombi", string yer = "yerinde") => o.App.Kaydet("servis_kaydi", new Kayit
    {
        ["cihaz_id"] = o.YeniCihaz(tur), ["ariza_tanimi"] = "Çalışmıyor", ["garanti_kapsami"] = "garanti_disi", ["teknisyen_id"] = o.Teknisyen("Murat Yılmaz"),
        ["planlanan_tarih"] = Tr.Bugun(), ["durum"] = yer == "atolye" ? "atolyede" : "yerinde",
    }, null, null, Sessiz);

    [Fact]
    public void Atama_onerisi_uzmanlik_bolge_kapasite_ve_belgeye_gore_siralar()
    {
        using var o = new Ortam();
        // Single ties the test to the demo holding exactly one job with code F28.
        var f28 = o.App.Listele("servis_kaydi", new Kosul { ["hata_kodu"] = "F28" }).Single();
        // The demo plans no job after today, so tomorrow everyone is free.
        var oneri = Ur.AtamaOner(o.App, f28, Ur.GunEkle(Tr.Bugun(), 1));
        // Murat: kombi 40 + Nilüfer 30 + free day 20 + last on this device 10.
        Assert.Equal(new[] { "Murat Yılmaz", "Hakan Demir", "Emre Kaya" }, oneri.Select(x => x.Teknisyen.Metin("ad_soyad")));
        // Emre's 20 is the free-day score alone, which matches his two notes: he gets nothing for
        // expertise or region.
        Assert.Equal(new[] { 100, 90, 20 }, oneri.Select(x => x.Skor));
        Assert.Equal(new[] { "uzmanlık dışı", "bölge dışı" }, oneri[2].Notlar);
        // A gas-filling job on a demo device. For it, Hakan is blocked outright with score 0
        // rather than ranked low.
        var gaz = o.App.Kaydet("servis_kaydi", new Kayit { ["cihaz_id"] = o.Cihaz("E20931177"), ["ariza_tanimi"] = "Gaz", ["servis_tipi"] = "gaz_dolumu", ["garanti_kapsami"] = "garanti_disi" }, null, null, Sessiz);
        var hakan = Ur.AtamaOner(o.App, o.Servis(gaz), Tr.Bugun()).Single(x => x.Teknisyen.Metin("ad_soyad") == "Hakan Demir");
        Assert.Equal(("F-gaz belgesi geçersiz", 0), (hakan.Engel, hakan.Skor));
        // Emre's daily capacity drops to 1. The capacity note then appears for today, which means
        // the demo already gives him at least one job today.
        o.App.Kaydet("teknisyen", new Kayit { ["gunluk_kapasite"] = 1 }, o.Teknisyen("Emre Kaya"), null, Sessiz);
        Assert.Contains("kapasite dolu", Ur.AtamaOner(o.App, o.Servis(gaz), Tr.Bugun()).Single(x => x.Teknisyen.Metin("ad_soyad") == "Emre Kaya").Notlar);
        // The expected 3 follows the two jobs the planning test below finds for Murat today.
        Assert.Equal(3, Ur.SonrakiSira(o.App, o.Teknisyen("Murat Yılmaz"), Tr.Bugun()));
    }

    [Fact]
    public void Saha_yola_cikis_ve_varis()
    {
        using var o = new Ortam();
        var murat = o.Teknisyen("Murat Yılmaz");
        // DegerTam takes a single value, so this picks Murat's planned demo job.
        var id = o.Id("SELECT `id` FROM `servis_kaydi` WHERE `teknisyen_id` = ? AND `durum` = 'planlandi'", murat);
        // The departure prepares exactly one teknisyen_yolda message left at hazirlandi, so
        // nothing is sent yet.
        SahaSayfasi.YolaCik(o.App, id);
        Assert.Equal("yolda", o.Servis(id).Metin("durum"));
        Assert.Equal(1, o.App.Say("mesaj_kaydi", new Kosul { ["servis_kaydi_id"] = id, ["sablon"] = "teknisyen_yolda", ["durum"] = "hazirlandi" }));
        // The departure time is kept so the next check can show that arriving leaves it untouched.
        var cikis = o.Servis(id).Metin("yola_cikis");
        SahaSayfasi.Vardim(o.App, o.Servis(id));
        Assert.Equal(("yerinde", cikis), (o.Servis(id).Metin("durum"), o.Servis(id).Metin("yola_cikis")));
        // Arriving without a logged departure stamps both with the same time.
        var diger = o.App.Kaydet("servis_kaydi", new Kayit { ["cihaz_id"] = o.YeniCihaz(), ["ariza_tanimi"] = "x", ["teknisyen_id"] = murat, ["planlanan_tarih"] = Tr.Bugun(), ["garanti_kapsami"] = "garanti_disi" }, null, null, Sessiz);
        SahaSayfasi.Vardim(o.App, o.Servis(diger));
        Assert.Equal(o.Servis(diger).Metin("varis"), o.Servis(diger).Metin("yola_cikis"));
        // The notice list is read from its end, so only the last notice is checked.
        Assert.Equal(("basari", "Varış saati kaydedildi."), o.App.Bildirimler[^1]);
    }

    [Fact]
    public void Saha_bitir_yerinde_cozuldu_parca_aractan_duser_tahsilat_teknisyene_yazilir()
    {
        using var o = new Ortam();
        var murat = o.App.Bul("teknisyen", o.Teknisyen("Murat Yılmaz"))!;
        var depo = murat.Tam("depo_id");
        var parca = o.Id("SELECT `id` FROM `parca` WHERE `stok_kodu` = 'KMB-ELK'");
        // Stock in Murat's van depot is read before the close-out so the decrease can be measured.
        var once = Ur.DepoStok(o.App, parca, depo);
        var id = YerindeIs(o);
        // The (0, 2m) pair adds nothing to the totals checked below. UcretOnay supplies the charge
        // approval that delivery needs. The padded text checks trimming.
        SahaSayfasi.Bitir(o.App, o.Servis(id), murat.Id, depo, new SahaSayfasi.BitirGirdisi
        {
            YapilanIslem = " Elektrot değiştirildi ", Parcalar = [(parca, 1m), (0, 2m)], Iscilik = 500, Yol = 100, UcretOnay = true,
            Tahsilat = 300, SuBasinci = 1.4m, Kontrol = ["baca", "gaz_kacak"], Memnuniyet = 5,
        });
        // The remaining 924 is 1224 less the 300 collected. A job resolved on site ends at
        // teslim_edildi rather than tamamlandi.
        var s = o.Servis(id);
        // 420 + 500 + 100 = 1020 + 20 % VAT.
        Assert.Equal(("teslim_edildi", "whatsapp", "Elektrot değiştirildi", 1224m, 924m), (s.Metin("durum"), s.Metin("fis_gonderim"), s.Metin("yapilan_islem"), s.Ondalik("genel_toplam"), s.Ondalik("kalan_tutar")));
        Assert.Equal(("baca,gaz_kacak", 5L, 1.4m), (s.Metin("kontrol_listesi"), s.Tam("memnuniyet_puani"), s.Ondalik("olcum_su_basinci")));
        // Exactly one unit of the part leaves the technician's van.
        Assert.Equal(once - 1, Ur.DepoStok(o.App, parca, depo));
        var t = o.App.Listele("tahsilat", new Kosul { ["servis_kaydi_id"] = id }).Single();
        // A payment taken during close-out is booked to the closing technician and stays with him
        // until handed in.
        Assert.Equal((murat.Id, "teknisyende"), (t.Tam("tahsil_eden_id"), t.Metin("kasa_durumu")));
        Assert.Equal(1, o.App.Say("mesaj_kaydi", new Kosul { ["servis_kaydi_id"] = id, ["sablon"] = "tamamlandi" }));
        Assert.StartsWith(s.Metin("servis_no") + ": Teslim edildi.", o.App.Bildirimler[^1].Metin);
    }

    [Fact]
    public void Saha_bitir_sonuc_dallari()
    {
        using var o = new Ortam();
        var murat = o.App.Bul("teknisyen", o.Teknisyen("Murat Yılmaz"))!;
        // Always closes as Murat from his van depot, and re-reads the job so the asserts see
        // stored values.
        Kayit Bitir(long id, SahaSayfasi.BitirGirdisi g)
        {
            SahaSayfasi.Bitir(o.App, o.Servis(id), murat.Id, murat.Tam("depo_id"), g);
            return o.Servis(id);
        }

        var atolye = YerindeIs(o, "kombi", "atolye");
        // A workshop job closes as tamamlandi instead of being delivered, and it sends no
        // tamamlandi message.
        Assert.Equal("tamamlandi", Bitir(atolye, new() { YapilanIslem = "Onarıldı", Iscilik = 400, UcretOnay = true }).Metin("durum"));
        Assert.Equal(0, o.App.Say("mesaj_kaydi", new Kosul { ["servis_kaydi_id"] = atolye, ["sablon"] = "tamamlandi" }));

        // Tomorrow made a holiday: 5 working days from today always end after today + 5 calendar days.
        o.App.AyarYaz("resmi_tatiller", Ur.GunEkle(Tr.Bugun(), 1));
        var parca = YerindeIs(o);
        // Parts needed: the job waits for parts, no work text is stored, and an open order carries
        // the finding as its description.
        var p = Bitir(parca, new() { Sonuc = "parca_gerekli", Tespit = "Pompa yanık" });
        // The expected date comes from Ur.IsGunuEkle under the same holiday setting, so the
        // holiday is skipped.
        Assert.Equal(("parca_bekliyor", true, "Pompa yanık", Ur.IsGunuEkle(o.App, Tr.Bugun(), 5)), (p.Metin("durum"), p.Bos("yapilan_islem"), Ur.AcikSiparis(o.App, parca).Metin("parca_aciklama"), Ur.AcikSiparis(o.App, parca).Metin("beklenen_tarih")));
        Assert.Equal(1, o.App.Say("mesaj_kaydi", new Kosul { ["servis_kaydi_id"] = parca, ["sablon"] = "parca_bekliyor" }));

        // Taking the device to the workshop switches the place to atolye and stamps today as the
        // pickup date.
        var alindi = Bitir(YerindeIs(o), new() { Sonuc = "atolyeye_alindi" });
        Assert.Equal(("atolyede", "atolye", Tr.Bugun()), (alindi.Metin("durum"), alindi.Metin("servis_yeri"), alindi.Metin("cihaz_teslim_alma_tarihi")));

        // Without customer approval the estimate is stored and the approval stays pending.
        var onay = Bitir(YerindeIs(o), new() { Sonuc = "onay_alinamadi", Tahmini = 2500 });
        Assert.Equal(("onay_bekliyor", 2500m, "bekliyor"), (onay.Metin("durum"), onay.Ondalik("tahmini_tutar"), onay.Metin("ucret_onayi")));

        // A refused repair keeps only the inspection fee (450 + VAT), whatever else was entered.
        var red = YerindeIs(o);
        // 450 plus 20 % VAT is 540. The labour entered is dropped, and the 540 collected clears
        // the balance to 0.
        var r = Bitir(red, new() { Sonuc = "fiyat_reddi", Iscilik = 900, Tahsilat = 540 });
        Assert.Equal(("teslim_edildi", "onaylandi", 540m, 0m), (r.Metin("durum"), r.Metin("ucret_onayi"), r.Ondalik("genel_toplam"), r.Ondalik("kalan_tutar")));
        Assert.Equal("tespit_ucreti", o.App.Kalemler("servis_kaydi", red).Single().Metin("kalem_turu"));
        Assert.StartsWith("Arıza tespiti yapıldı", r.Metin("yapilan_islem"));

        // A rule refusal rolls the whole close-out back: no lines, no payment.
        var hata = YerindeIs(o);
        // No UcretOnay is given on a job without approval, so delivery is refused. This is the
        // same rule the service-rules tests show on direct saves.
        Assert.Throws<Hata>(() => Bitir(hata, new() { YapilanIslem = "Onarıldı", Iscilik = 400, Tahsilat = 100 }));
        Assert.Equal(("yerinde", 0, 0), (o.Servis(hata).Metin("durum"), o.App.Kalemler("servis_kaydi", hata).Count, o.App.Say("tahsilat", new Kosul { ["servis_kaydi_id"] = hata })));
    }

    [Fact]
    public void Tamir_takip_bildirildi_parca_geldi_durum_metni()
    {
        using var o = new Ortam();
        // The demo holds exactly one job waiting for parts, and its customer is Zeynep Arslan.
        var s = o.App.Listele("servis_kaydi", new Kosul { ["durum"] = "parca_bekliyor" }).Single();
        var sip = Ur.AcikSiparis(o.App, s.Id);
        // The expected date appears in the text as Tr.TarihBicim formats it.
        Assert.Contains("Parçanın tahmini geliş tarihi: " + Tr.TarihBicim(sip["beklenen_tarih"]), TamirTakipSayfasi.DurumMetni(o.App, s));
        Assert.Contains("Sayın Zeynep Arslan", TamirTakipSayfasi.DurumMetni(o.App, s));
        // The write goes through Db.Guncelle, past the save rules, to backdate the last notice by
        // 20 days and so make the order overdue for information.
        o.App.Db.Guncelle("parca_siparis", new Kayit { ["son_bilgilendirme"] = Ur.GunEkle(Tr.Bugun(), -20) + " 10:00:00" }, sip.Id);
        Assert.True(Ur.BilgiGecikti(o.App, o.App.Bul("parca_siparis", sip.Id)!));
        // Logging the notice clears the overdue flag and leaves no message for the job at
        // hazirlandi.
        TamirTakipSayfasi.Bildirildi(o.App, s.Id);
        Assert.False(Ur.BilgiGecikti(o.App, o.App.Bul("parca_siparis", sip.Id)!));
        Assert.Equal(0, o.App.Say("mesaj_kaydi", new Kosul { ["servis_kaydi_id"] = s.Id, ["durum"] = "hazirlandi" }));
        Assert.Equal(2, o.App.Say("mesaj_kaydi", new Kosul { ["servis_kaydi_id"] = s.Id, ["sablon"] = "parca_bekliyor", ["durum"] = "gonderildi" }));
        // On another open job the notice carries the status text.
        var atolye = o.App.Listele("servis_kaydi", new Kosul { ["durum"] = "atolyede" }).Single();
        TamirTakipSayfasi.Bildirildi(o.App, atolye.Id);
        Assert.Contains("güncel durumu: Atölyede.", o.App.Listele("mesaj_kaydi", new Kosul { ["servis_kaydi_id"] = atolye.Id, ["sablon"] = "serbest" }).Single().Metin("mesaj_metni"));

        // When the part arrives, the order becomes geldi and the job returns to yeni with its
        // planned date cleared, so it can be planned again. A parca_geldi message is logged.
        TamirTakipSayfasi.ParcaGeldi(o.App, sip.Id);
        var yeni = o.Servis(s.Id);
        Assert.Equal(("geldi", "yeni", true), (o.App.Bul("parca_siparis", sip.Id)!.Metin("durum"), yeni.Metin("durum"), yeni.Bos("planlanan_tarih")));
        Assert.Equal(1, o.App.Say("mesaj_kaydi", new Kosul { ["servis_kaydi_id"] = s.Id, ["sablon"] = "parca_geldi" }));
        // An order id that does not exist raises Hata.
        Assert.Throws<Hata>(() => TamirTakipSayfasi.ParcaGeldi(o.App, 9999));
    }

    [Fact]
    public void Bakim_kampanyasi_gonderim_yanit_randevu()
    {
        using var o = new Ortam();
        // Every expected value is computed from the same clock, so the test passes in any month.
        var yil = Saat.Simdi.Year;
        // January still belongs to the previous year's kombi autumn season.
        Assert.Equal(($"KOMBI-{(Saat.Simdi.Month == 1 ? yil - 1 : yil)}-SONBAHAR", $"KLIMA-{yil}-ILKBAHAR", $"BAKIM-{yil}"), (BakimKampanyaSayfasi.KampanyaKodu("kombi"), BakimKampanyaSayfasi.KampanyaKodu("klima"), BakimKampanyaSayfasi.KampanyaKodu("tumu")));
        // Kombi from August to January, klima from March to June, tumu in February and July.
        Assert.Equal(new[] { "kombi", "tumu", "klima", "klima", "klima", "klima", "tumu", "kombi", "kombi", "kombi", "kombi", "kombi" }[Saat.Simdi.Month - 1], BakimKampanyaSayfasi.VarsayilanSezon());
        var kod = BakimKampanyaSayfasi.KampanyaKodu("kombi");
        var cihaz = o.Cihaz("21184400123");
        // The campaign send is recorded as a sent bakim_hatirlatma message tied to both the device
        // and the code.
        BakimKampanyaSayfasi.Gonderildi(o.App, cihaz, kod);
        var mesaj = o.App.Listele("mesaj_kaydi", new Kosul { ["cihaz_id"] = cihaz, ["kampanya_kodu"] = kod }).Single();
        Assert.Equal(("bakim_hatirlatma", "gonderildi"), (mesaj.Metin("sablon"), mesaj.Metin("durum")));
        // A second demo device is refused for the same campaign code.
        Assert.Throws<Hata>(() => BakimKampanyaSayfasi.Gonderildi(o.App, o.Cihaz("DD7788120"), kod));

        // The notice count is taken before the call to show that an unknown reply adds none and
        // leaves yanit at yok.
        var bildirim = o.App.Bildirimler.Count;
        BakimKampanyaSayfasi.Yanit(o.App, mesaj.Id, "bilinmeyen");
        Assert.Equal(("yok", bildirim), (o.App.Bul("mesaj_kaydi", mesaj.Id)!.Metin("yanit"), o.App.Bildirimler.Count));
        BakimKampanyaSayfasi.Yanit(o.App, mesaj.Id, "olumlu");
        Assert.Equal("olumlu", o.App.Bul("mesaj_kaydi", mesaj.Id)!.Metin("yanit"));

        // Booking creates a periodic-maintenance job from the campaign and marks the reply
        // randevu_istedi.
        var id = BakimKampanyaSayfasi.Randevu(o.App, cihaz, kod);
        var s = o.Servis(id);
        // 1200 + 20 % VAT, the same as its labour line.
        Assert.Equal(("periyodik_bakim", "bakim_kampanyasi", 1440m, 1440m), (s.Metin("servis_tipi"), s.Metin("kaynak"), s.Ondalik("tahmini_tutar"), s.Ondalik("genel_toplam")));
        Assert.Equal("randevu_istedi", o.App.Bul("mesaj_kaydi", mesaj.Id)!.Metin("yanit"));
    }

    [Fact]
    public void Planlama_sira_kaldir_randevu_kaydi_gunluk_liste()
    {
        using var o = new Ortam();
        var murat = o.Teknisyen("Murat Yılmaz");
        var bugun = Tr.Bugun();
        // Re-reads Murat's jobs for today in route order on every call.
        List<long> Sira() => o.App.Listele("servis_kaydi", new Kosul { ["teknisyen_id"] = murat, ["planlanan_tarih"] = bugun }, "rota_sira ASC").Select(s => s.Id).ToList();
        var ilk = Sira();
        // The direct DB write leaves a gap in the route numbers, so the test can show that moving
        // a job renumbers them.
        o.App.Db.Guncelle("servis_kaydi", new Kayit { ["rota_sira"] = 5 }, ilk[1]);
        // With true, ilk[1] moves ahead of ilk[0], and the slots come back as 1 and 2 without the
        // gap.
        PlanlamaSayfasi.Sira(o.App, murat, bugun, ilk[1], true);
        Assert.Equal(new[] { ilk[1], ilk[0] }, Sira());
        Assert.Equal(new[] { 1L, 2L }, o.App.Listele("servis_kaydi", new Kosul { ["teknisyen_id"] = murat, ["planlanan_tarih"] = bugun }, "rota_sira ASC").Select(s => s.Tam("rota_sira")));

        // The first call returns 1 and the repeat returns 0, so running it twice for the same day
        // repeats nothing.
        Assert.Equal(1, PlanlamaSayfasi.RandevuKaydet(o.App, murat, bugun));
        Assert.Equal(0, PlanlamaSayfasi.RandevuKaydet(o.App, murat, bugun));

        var planli = o.Id("SELECT `id` FROM `servis_kaydi` WHERE `teknisyen_id` = ? AND `durum` = 'planlandi'", murat);
        // Removing a planned job from the plan returns it to yeni with both technician and date
        // cleared.
        PlanlamaSayfasi.Kaldir(o.App, planli);
        Assert.Equal(("yeni", true, true), (o.Servis(planli).Metin("durum"), o.Servis(planli).Bos("teknisyen_id"), o.Servis(planli).Bos("planlanan_tarih")));
        // A job on site stays assigned.
        var yerinde = o.Id("SELECT `id` FROM `servis_kaydi` WHERE `teknisyen_id` = ? AND `durum` = 'yerinde'", murat);
        PlanlamaSayfasi.Kaldir(o.App, yerinde);
        // The job on site gets a warning notice instead of being unassigned.
        Assert.Equal(("uyari", murat), (o.App.Bildirimler[^1].Tur, o.Servis(yerinde).Tam("teknisyen_id")));
    }
}
