/*
 * Registers the service sector's behaviour with the host framework and lists the screens it offers
 * for capture. Davranislar attaches hooks keyed by table name: computed fields, before and after
 * save hooks, delete hooks, list filters, action conditions and row colours. It also attaches
 * reports, documents, pages, a startup step, demo loading and tests. Most hooks only forward to
 * the helper classes Ur, UrArayuz, UrRaporlar and UrBelgeler. EkranSenaryolari queries the current
 * data for representative records and yields a screen scenario only when a matching record exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace UstaRota;

/// <summary>Klima, kombi ve beyaz eşya teknik servisi sektörü: kayıt davranışları, raporlar, belgeler,
/// sayfalar, demo verisi ve ekran senaryoları.</summary>
public sealed class UstaRotaSektoru : ArayuzSektoru
{
    /// <summary>
    /// Brand metadata for the sector. Each GirisMaddeleri entry is one string with a key before the
    /// "|" and display text after it.
    /// </summary>
    public override Marka Marka { get; } = new()
    {
        Ad = "UstaRota", AsciiAd = "UstaRota", UrunKodu = "UR",
        Sektor = "Klima, Kombi ve Beyaz Eşya Teknik Servisi",
        Slogan = "Arıza kaydından imzalı servis fişine, iş günüyle sayan azami tamir süresi",
        Renk = "#c2410c", Ikon = "alet", Surum = "1.0.0",
        GirisMaddeleri = new[]
        {
            "telefon|Telefon, seri no ya da QR etiketle hızlı arıza kaydı ve garanti önerisi",
            "harita|Teknisyen atama önerisi, günlük rota ve Google Maps bağlantısı",
            "saat|İş günü ve resmi tatil sayan azami tamir süresi sayacı",
            "belge|Doğrulama kodlu servis fişi, araç stoğundan parça düşümü",
            "zil|Bakım kampanyası (İYS), garanti hakedişi ve F-gaz kayıt defteri",
        },
    };
    /// <inheritdoc />
    public override string GirisBasligi => "Arıza kaydından imzalı servis fişine, iş günüyle sayan azami tamir süresi.";
    /// <inheritdoc />
    public override string FirmaEtiketi => "Servis";
    /// <inheritdoc />
    public override string FirmaOrnegi => "Örn. Uludağ Teknik Isı Klima Servis";
    /// <inheritdoc />
    public override string DemoFirmaAdi => "Uludağ Teknik Isı Klima Servis";

    /// <summary>
    /// Hooks are registered against table names, so a misspelled table or field name here simply
    /// never matches. The lambdas receive the record, the previous record, the application and line
    /// items, in varying subsets.
    /// </summary>
    public override void Davranislar(Davranis d)
    {
        // ========================================================== cari
        d.Sanal("musteri", "bakiye", (k, app) => Ur.MusteriBakiye(app, k.Id));
        d.KaydetOnce("musteri", (m, eski, _, _) =>
        {
            // Stamps the consent date only when consent is set and no date exists yet, so later
            // saves keep the first consent date.
            if (!m.Bos("iys_onay") && m.Bos("iys_onay_tarihi")) m["iys_onay_tarihi"] = Tr.Bugun();
            return m;
        });
        d.DetayEk("musteri", (k, app) => UrArayuz.MusteriOzeti(k, app));
        // A blacklisted customer is red regardless of balance. Otherwise the 0.009 threshold
        // treats sub-cent balances as settled: 0.005 gives no colour, while 0.01 gives yellow.
        d.SatirRengi("musteri", (k, _) => k.Bos("kara_liste") ? (k.Ondalik("bakiye") > 0.009m ? "sari" : null) : "kirmizi");
        // ========================================================== ürün / cihaz
        d.Sanal("cihaz", "garanti_durumu", (k, _) => Ur.GarantiDurumu(k));
        d.KaydetOnce("cihaz", (c, eski, app, _) => Ur.CihazOnce(c, eski, app));
        d.DetayEk("cihaz", (k, app) => UrArayuz.CihazOzeti(k, app));
        // Inactive devices are grey. Active ones turn yellow once the next maintenance date is
        // before today. The comparison is ordinal on text, so it follows date order only when both
        // values share the same year-first fixed-width form.
        d.SatirRengi("cihaz", (k, _) => k.Metin("durum") != "aktif" ? "gri"
            : k.Bos("sonraki_bakim") || string.CompareOrdinal(k.Metin("sonraki_bakim"), Tr.Bugun()) >= 0 ? null : "sari");
        // ========================================================== servis kaydı
        d.Sanal("servis_kaydi", "kalan_is_gunu", (k, app) => Ur.KalanIsGunu(app, k));
        // The save pipeline runs ServisOnce before writing and ServisSonra after, both with the
        // line items. ServisSilOnce runs before deletion.
        d.KaydetOnce("servis_kaydi", (k, eski, app, kalemler) => Ur.ServisOnce(k, eski, app, kalemler));
        d.KaydetSonra("servis_kaydi", (k, eski, app, kalemler) => Ur.ServisSonra(k, eski, app, kalemler));
        d.SilOnce("servis_kaydi", (k, app) => Ur.ServisSilOnce(k, app));
        d.DetayEk("servis_kaydi", (k, app) => UrArayuz.ServisOzeti(k, app));
        // Restricts listed service records through the technician column, using the filter built
        // by Ur.TeknisyenKosul.
        d.ListeKosul("servis_kaydi", app => Ur.TeknisyenKosul(app, "teknisyen_id"));
        // Action 0 needs an open status from Ur.Acik and an assigned technician. Action 1 is
        // allowed only while the record is new or planned.
        d.IslemKosulu("servis_kaydi", 0, (k, _) => Ur.Acik.Contains(k.Metin("durum")) && !k.Bos("teknisyen_id"));
        d.IslemKosulu("servis_kaydi", 1, (k, _) => k.Metin("durum") is "yeni" or "planlandi");
        d.SatirRengi("servis_kaydi", (k, _) =>
        {
            var d = k.Metin("durum");
            if (d is "iptal" or "kapandi") return "gri";
            // For an active record, a null remaining count matches neither pattern, so only
            // "cok_acil" priority can colour it. Examples: 0 or -2 gives red, 3 gives yellow, and
            // 8 with normal priority gives no colour.
            var kalan = k.TamVeyaNull("kalan_is_gunu");
            if (kalan is <= 0) return "kirmizi";
            return kalan is <= 5 || k.Metin("oncelik") == "cok_acil" ? "sari" : null;
        });
        // New service lines take their VAT rate from the sector setting, falling back to 20 when
        // it is unset.
        d.Varsayilan("servis_kalem", "kdv_orani", app => app.SektorAyar("kdv_orani", 20));
        // ========================================================== yetki / teknisyen
        d.DetayEk("marka", (k, app) => UrArayuz.MarkaYetkisi(k, app));
        // Flags brands recorded as authorised service that Ur.YetkiliMarka does not confirm.
        d.SatirRengi("marka", (k, _) => k.Metin("yetki_durumu") == "yetkili_servis" && !Ur.YetkiliMarka(k) ? "kirmizi" : null);
        d.Sanal("teknisyen", "kasadaki_nakit", (k, app) => Ur.KasadakiNakit(app, k.Id));
        d.DetayEk("teknisyen", (k, app) => UrArayuz.TeknisyenOzeti(k, app));
        d.SatirRengi("teknisyen", (k, _) => k.Bos("aktif") ? "gri"
            : k.Bos("fgaz_belge_bitis") || string.CompareOrdinal(k.Metin("fgaz_belge_bitis"), Tr.Bugun()) >= 0 ? null : "kirmizi");
        // ========================================================== stok / depo
        d.DetayEk("parca", (k, app) => UrArayuz.ParcaOzeti(k, app));
        // A zero min_stok disables the low-stock check. The low-stock test runs first, so an
        // inactive part at or below minimum still shows red, not grey.
        d.SatirRengi("parca", (k, _) => k.Ondalik("min_stok") > 0 && k.Ondalik("toplam_stok") <= k.Ondalik("min_stok") ? "kirmizi" : k.Bos("aktif") ? "gri" : null);
        d.DetayEk("depo", (k, app) => UrArayuz.DepoOzeti(k, app));
        d.KaydetOnce("stok_hareket", (h, eski, app, _) => Ur.StokOnce(h, eski, app));
        d.KaydetSonra("stok_hareket", (h, eski, app, _) => Ur.StokSonra(h, eski, app));
        d.SilOnce("stok_hareket", (h, app) => Ur.StokSilOnce(h, app));
        // After a movement is deleted, the part's stock total is recomputed from the remaining
        // movements via Ur.ParcaStokYenile.
        d.SilSonra("stok_hareket", (h, app) => Ur.ParcaStokYenile(app, h.Tam("parca_id")));
        d.SatirRengi("stok_hareket", (k, _) => k.Metin("hareket_turu") is "fire" or "sayim_eksik" ? "kirmizi" : null);
        // ========================================================== tedarik / tahsilat / gaz
        d.Sanal("parca_siparis", "bekleme_is_gunu", (k, app) => Ur.IsGunuFarki(app, k.Metin("siparis_tarihi"), k.Bos("gelis_tarihi") ? Tr.Bugun() : k.Metin("gelis_tarihi")));
        d.Sanal("parca_siparis", "bilgi_gecikti", (k, app) => Ur.BilgiGecikti(app, k) ? 1 : 0);
        d.KaydetOnce("parca_siparis", (p, eski, app, _) => Ur.SiparisOnce(p, eski, app));
        d.KaydetSonra("parca_siparis", (p, eski, app, _) => Ur.SiparisSonra(p, eski, app));
        // Order decides the colour: late information wins (red), then an open order past its
        // expected date (yellow), then stuck or cancelled orders (grey).
        d.SatirRengi("parca_siparis", (k, _) => !k.Bos("bilgi_gecikti") ? "kirmizi"
            : Ur.SiparisAcik.Contains(k.Metin("durum")) && !k.Bos("beklenen_tarih") && string.CompareOrdinal(k.Metin("beklenen_tarih"), Tr.Bugun()) < 0 ? "sari"
            : k.Metin("durum") is "takildi" or "iptal" ? "gri" : null);
        d.KaydetOnce("tahsilat", (t, eski, app, _) => Ur.TahsilatOnce(t, eski, app));
        d.KaydetSonra("tahsilat", (t, eski, app, _) => Ur.TahsilatSonra(t, eski, app));
        // Recomputes collection for the linked service record, passing null when the payment has
        // no service link.
        d.SilSonra("tahsilat", (t, app) => Ur.TahsilYenile(app, t.Bos("servis_kaydi_id") ? null : t.Tam("servis_kaydi_id")));
        d.ListeKosul("tahsilat", app => Ur.TeknisyenKosul(app, "tahsil_eden_id"));
        d.SatirRengi("tahsilat", (k, _) => k.Metin("kasa_durumu") == "teknisyende" ? "sari" : null);
        d.KaydetOnce("gaz_kaydi", (g, eski, app, _) => Ur.GazOnce(g, eski, app));
        d.KaydetSonra("gaz_kaydi", (g, eski, app, _) => Ur.GazSonra(g, eski, app));
        d.SatirRengi("gaz_kaydi", (k, _) => k.Bos("sizinti_var") ? null : "sari");
        // ========================================================== mesaj + pano + raporlar
        d.Sanal("mesaj_kaydi", "wa_link", (k, app) =>
            k.Metin("kanal") != "whatsapp" || k.Bos("musteri_id") ? null : Ur.Wa(app.Bul("musteri", k.Tam("musteri_id"))?.MetinVeyaNull("telefon"), k.Metin("mesaj_metni")));
        d.KaydetOnce("mesaj_kaydi", (m, eski, app, _) => Ur.MesajOnce(m, eski, app));
        d.SatirRengi("mesaj_kaydi", (k, _) => k.Metin("durum") == "hazirlandi" ? "sari" : null);
        d.PanoOzel(6, UrArayuz.PanoAzami);
        d.Rapor("teknisyen-performans", UrRaporlar.Teknisyen);
        d.Rapor("azami-sure", UrRaporlar.Azami);
        d.Rapor("garanti-hakedis", UrRaporlar.Hakedis);
        d.Rapor("kasa-alacak", UrRaporlar.Kasa);
        // ========================================================== belgeler
        d.BelgeKosulu("servis-fisi", (k, _) => k.Metin("durum") != "iptal");
        d.BelgeKosulu("teslim-alma", (k, _) => k.Metin("servis_yeri") == "atolye" && k.Metin("durum") != "iptal");
        d.BelgeYaz("servis-fisi", UrBelgeler.ServisFisi);
        d.BelgeYaz("teslim-alma", UrBelgeler.TeslimAlma);
        // ========================================================== sayfalar
        d.Sayfa("hizli-kayit", HizliKayitSayfasi.Ciz);
        d.Sayfa("planlama", PlanlamaSayfasi.Ciz);
        d.Sayfa("saha", SahaSayfasi.Ciz);
        d.Sayfa("tamir-takip", TamirTakipSayfasi.Ciz);
        d.Sayfa("bakim-kampanya", BakimKampanyaSayfasi.Ciz);
        // Startup hook that runs Ur.GizliAnahtar against the application.
        d.Baslangic(app => Ur.GizliAnahtar(app));
        d.Demo(UrDemo.Yukle);
        UrTestler.Kaydet(d);
    }
    /// <inheritdoc />
    public override IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app)
    {
        var murat = app.Db.DegerTam("SELECT `id` FROM `teknisyen` WHERE `kullanici_id` IS NOT NULL ORDER BY `id` LIMIT 1");
        if (murat != 0)
            yield return new EkranSenaryosu("sayfa-saha-teknisyen", "s:saha", new { tek = murat });
        var yolda = app.Db.DegerTam(
            "SELECT `teknisyen_id` FROM `servis_kaydi` WHERE `planlanan_tarih` = ? AND `durum` = 'yolda' AND `teknisyen_id` IS NOT NULL ORDER BY `rota_sira` LIMIT 1", Tr.Bugun());
        // Skipped when this technician is the one already shown above, so the same technician's
        // field page is not captured twice.
        if (yolda != 0 && yolda != murat)
            yield return new EkranSenaryosu("sayfa-saha-yolda", "s:saha", new { tek = yolda });
        var bitmis = app.Db.DegerTam(
            "SELECT `teknisyen_id` FROM `servis_kaydi` WHERE `planlanan_tarih` = ? AND `durum` = 'teslim_edildi' AND `teknisyen_id` IS NOT NULL ORDER BY `rota_sira` LIMIT 1", Tr.Bugun());
        if (bitmis != 0 && bitmis != murat)
            yield return new EkranSenaryosu("sayfa-saha-tamamlanan", "s:saha", new { tek = bitmis });
        // Requires both a technician and a planned date, because the scenario passes both along
        // with the record id.
        var atolyeIsi = app.Listele("servis_kaydi", new Kosul { ["durum"] = "atolyede", ["teknisyen_id !="] = null, ["planlanan_tarih !="] = null }, "id ASC", 1).FirstOrDefault();
        if (atolyeIsi != null)
            yield return new EkranSenaryosu("sayfa-saha-is-bitir", "s:saha", new { tek = atolyeIsi.Tam("teknisyen_id"), tarih = atolyeIsi.Metin("planlanan_tarih"), acik = atolyeIsi.Id });
        // Takes the device from the most recently delivered or closed service.
        var cihaz = app.Db.DegerTam("SELECT `cihaz_id` FROM `servis_kaydi` WHERE `durum` IN ('teslim_edildi','kapandi') ORDER BY `teslim_tarihi` DESC LIMIT 1");
        if (cihaz != 0)
            yield return new EkranSenaryosu("sayfa-hizli-kayit-cihaz", "s:hizli-kayit", new { cihaz });
        var yeni = app.Db.DegerTam("SELECT `id` FROM `servis_kaydi` WHERE `durum` = 'yeni' ORDER BY `kayit_tarihi` DESC LIMIT 1");
        if (yeni != 0)
            yield return new EkranSenaryosu("sayfa-hizli-kayit-sonuc", "s:hizli-kayit", new { sonuc = yeni });
        // These scenarios use fixed parameters and are always yielded, even with no data.
        yield return new EkranSenaryosu("sayfa-hizli-kayit-arama", "s:hizli-kayit", new { q = "Vaillant" });
        // Uses the same delivered-or-closed selection as above and passes its service number with
        // the code from Ur.DogrulamaKodu, so the verification screen shows a code that matches.
        var fis = app.Listele("servis_kaydi", new Kosul { ["durum"] = new[] { "teslim_edildi", "kapandi" } }, "teslim_tarihi DESC", 1).FirstOrDefault();
        if (fis != null)
            yield return new EkranSenaryosu("sayfa-hizli-kayit-dogrula", "s:hizli-kayit", new { dno = fis.Metin("servis_no"), dkod = Ur.DogrulamaKodu(app, fis) });
        yield return new EkranSenaryosu("sayfa-tamir-takip-parca", "s:tamir-takip", new { f = "parca" });
        yield return new EkranSenaryosu("sayfa-bakim-kampanya-kombi", "s:bakim-kampanya", new { sezon = "kombi", bakimsiz = "1" });
        // Same query as the "yeni" lookup above, so the planning scenario opens the same newest
        // record.
        var takvimKaydi = app.Db.DegerTam("SELECT `id` FROM `servis_kaydi` WHERE `durum` = 'yeni' ORDER BY `kayit_tarihi` DESC LIMIT 1");
        if (takvimKaydi != 0)
            yield return new EkranSenaryosu("sayfa-planlama-secili", "s:planlama", new { v = "servis_kaydi", id = takvimKaydi });
        var bekleyen = app.Db.DegerTam("SELECT `id` FROM `servis_kaydi` WHERE `durum` = 'parca_bekliyor' ORDER BY `id` LIMIT 1");
        // Unlike the others, this scenario passes the bare record id instead of a parameter
        // object.
        if (bekleyen != 0)
            yield return new EkranSenaryosu("liste-servis-parca-bekleyen", "v:servis_kaydi", bekleyen);
    }
}
