/*
 * Builds the WPF summary panels shown beside records, one per record type: service record, device,
 * customer, brand authorisation, depot, part and technician, plus a dashboard list of service
 * records nearing their maximum repair deadline. Each panel reads fields from the passed Kayit and
 * from Uygulama lookups and counts, then stacks stat tiles, conditional warning notices and action
 * buttons into a vertical container wrapped in a titled section. DepoStokTablosu is shared by the
 * depot and technician panels, and the two badge helpers are reused by the dashboard table rows.
 * Buttons capture values at build time and navigate or open links only when clicked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CY.Arayuz;
using CY.Veri;

namespace UstaRota;

/// <summary>Kayıt özetleri ve paylaşılan kartlar.</summary>
public static class UrArayuz
{
    /// <summary>Azami tamir bitişine kalan iş günü rozeti.</summary>
    public static UIElement KalanRozet(int? kalan) =>
        Ui.Rozet(Ur.KalanMetni(kalan), Ur.KalanRenk(kalan));

    /// <summary>
    /// Passes the status through the label and colour maps with the raw status text and "gri" as
    /// the third arguments.
    /// </summary>
    public static UIElement DurumRozet(string? durum) =>
        Ui.Rozet(Ur.Sec(Ur.ServisDurum, durum, durum!), Ur.Sec(Ur.ServisDurumRenk, durum, "gri"));

    /// <summary>Servis kaydı özeti — başlık bilgileri + geri dönüş / parça bekleyen / marka ibareleri + fiş eylemleri.</summary>
    public static UIElement ServisOzeti(Kayit s, Uygulama app)
    {
        // A null result renders as "Sayaç durdu"; a negative one is shown as an overrun, e.g. -3
        // gives "3 iş günü aşıldı", and 4 gives "4 iş günü kaldı".
        int? kalan = Ur.KalanIsGunu(app, s);
        // The remaining-amount tile treats anything up to 0.009 as settled, so 0.005 is green
        // while 0.01 turns orange.
        var istat = new List<UIElement>
        {
            Ui.Istatistik("Azami tamir bitişi",
                s.Bos("azami_bitis") ? "—" : Tr.TarihBicim(s["azami_bitis"]), "saat",
                Ur.KalanRenk(kalan),
                kalan is null ? "Sayaç durdu" : kalan < 0 ? $"{Math.Abs(kalan.Value)} iş günü aşıldı" : $"{kalan} iş günü kaldı"),
            Ui.Istatistik("Genel toplam", Tr.ParaBicim(s["genel_toplam"]), "para", "mavi", $"Tahsil: {Tr.ParaBicim(s["tahsil_edilen"])}"),
            Ui.Istatistik("Kalan", Tr.ParaBicim(s["kalan_tutar"]), "cuzdan",
                s.Ondalik("kalan_tutar") > 0.009m ? "turuncu" : "yesil"),
        };
        // The warranty entitlement tile appears only for records whose coverage is "garanti_ici".
        if (s.Metin("garanti_kapsami") == "garanti_ici")
            istat.Add(Ui.Istatistik("Garanti hakedişi", Tr.ParaBicim(s["hakedis_tutari"]), "sertifika", "mor",
                app.Goster("servis_kaydi", "hakedis_durum", s["hakedis_durum"])));
        var govde = Ui.Dikey(10, Ui.Izgara(istat, sutun: 2, bosluk: 10));

        // The return-visit notice needs both the return flag and the linked earlier record id; the
        // earlier record's date and number are read with null-conditional access, so a failed
        // lookup leaves those parts of the text empty.
        if (!s.Bos("geri_donus") && !s.Bos("ilgili_servis_id"))
        {
            var onceki = app.Bul("servis_kaydi", s.Tam("ilgili_servis_id"));
            govde.Children.Add(Ui.Uyari(
                $"Geri dönüş: aynı cihaza {Tr.TarihBicim(onceki?["teslim_tarihi"])} tarihinde teslim edilen {onceki?.Metin("servis_no")} numaralı işten sonra yeniden çağrı açıldı."
                + (Ur.IscilikGarantisinde(app, onceki!, s.Metin("kayit_tarihi"))
                    ? " İşçilik garantisi içinde: işçilik ücretsiz önerilir." : ""), "uyari"));
        }

        // The no-contact warning applies only while the job waits for parts, and only when an open
        // order exists and Ur.BilgiGecikti reports it as overdue; the day count in the message
        // comes from the sector setting, defaulting to 5.
        if (s.Metin("durum") == "parca_bekliyor")
        {
            var acik = Ur.AcikSiparis(app, s.Id);
            if (acik is not null && Ur.BilgiGecikti(app, acik))
                govde.Children.Add(Ui.Uyari(
                    $"Parça bekleyen işte müşteriye {app.SektorAyarTam("bilgilendirme_is_gunu", 5L)} iş günüdür bilgi verilmedi. Azami süre ve parça bekleyenler ekranından bilgilendirin.", "hata"));
        }

        // No brand notice is shown when the record has no brand id or the brand lookup returns
        // null.
        var marka = s.Bos("marka_id") ? null : app.Bul("marka", s.Tam("marka_id"));
        if (marka is not null)
            govde.Children.Add(Ui.Uyari(Ur.YetkiIbaresi(marka),
                Ur.YetkiliMarka(marka) ? "basari" : "bilgi"));

        if (s.Metin("durum") is "teslim_edildi" or "kapandi")
            govde.Children.Add(Ui.Uyari(
                $"Servis fişi doğrulama kodu: {Ur.DogrulamaKodu(app, s)} — fiş no, teslim tarihi ve tutardan üretilir; tutar değişirse kod da değişir.", "bilgi"));

        // Belge / iletişim eylemleri
        var telefon = app.Bul("musteri", s.Tam("musteri_id"))?.MetinVeyaNull("telefon");
        var eylemler = Ui.Yatay(8);
        // The completion message is offered only for delivered or closed jobs, and the
        // fee-approval request only while approval is "bekliyor"; both can appear together.
        if (s.Metin("durum") is "teslim_edildi" or "kapandi")
        {
            var wa = Ur.Wa(telefon, Ur.MesajMetni(app, "tamamlandi", s));
            if (wa is not null)
                eylemler.Children.Add(Ui.Buton("Fiş bilgisini WhatsApp ile gönder", "ikincil", "whatsapp",
                    () => Ileti.Baglanti(wa)));
        }
        if (s.Metin("ucret_onayi") == "bekliyor")
        {
            var wa = Ur.Wa(telefon, Ur.MesajMetni(app, "ucret_onayi", s));
            if (wa is not null)
                eylemler.Children.Add(Ui.Buton("Ücret onayı iste (WhatsApp)", "ikincil", "whatsapp",
                    () => Ileti.Baglanti(wa)));
        }
        // The action row is attached only when at least one button was added, so no empty row is
        // left in the layout.
        if (eylemler.Children.Count > 0) govde.Children.Add(eylemler);

        return Ui.Bolum("Servis özeti", govde);
    }

    /// <summary>Cihaz kartı özeti — garanti bitişi + sonraki bakım + son 12 ay arıza + F-gaz toplamı +
    /// arıza kaydı al + garanti içi cihaz üzerine değişim/iade hakkı uyarısı.</summary>
    public static UIElement CihazOzeti(Kayit c, Uygulama app)
    {
        // The fault count is computed once and used both for the tile and for the
        // replacement/refund threshold check below.
        long arizaSayisi = Ur.ArizaSayisi(app, c.Id);
        // The next-maintenance tile turns red by ordinal string comparison with today, which is
        // correct only if both dates use a text form whose order matches date order; an empty date
        // stays blue.
        var istat = new List<UIElement>
        {
            Ui.Istatistik("Garanti bitişi",
                c.Bos("garanti_bitis") ? "—" : Tr.TarihBicim(c["garanti_bitis"]), "kalkan",
                Ur.ResmiGarantide(c) ? "yesil" : "gri",
                c.Tam("garanti_uzama_gun") > 0 ? $"+{c.Tam("garanti_uzama_gun")} gün tamir süresi eklendi" : null),
            Ui.Istatistik("Sonraki bakım", c.Bos("sonraki_bakim") ? "—" : Tr.TarihBicim(c["sonraki_bakim"]), "takvim",
                !c.Bos("sonraki_bakim") && string.CompareOrdinal(c.Metin("sonraki_bakim"), Tr.Bugun()) < 0 ? "kirmizi" : "mavi"),
            Ui.Istatistik("Son 12 ay arıza", arizaSayisi.ToString(Bicim.Kultur), "alet", "turuncu"),
        };
        // The gas tile is added only when a CO2e value exists; the charge and gas type are then
        // shown even if those fields are empty.
        if (!c.Bos("gaz_co2e_ton"))
            istat.Add(Ui.Istatistik("Gaz şarjı", $"{Tr.SayiKisa(c["gaz_sarj_kg"])} kg {c.Metin("gaz_tipi")}", "kar",
                "turkuaz", $"{Tr.SayiKisa(c["gaz_co2e_ton"], 3)} ton CO2e"));
        var govde = Ui.Dikey(10, Ui.Izgara(istat, sutun: 2, bosluk: 10));

        long esik = app.SektorAyarTam("degisim_esigi", 4L);
        // A threshold of zero turns the replacement/refund warning off. Otherwise the warning
        // fires when the 12-month fault count reaches the threshold, default 4, while the device
        // is under official warranty.
        if (Ur.ResmiGarantide(c) && esik > 0 && arizaSayisi >= esik)
            govde.Children.Add(Ui.Uyari(
                $"Garanti içindeki cihazda son 12 ayda {arizaSayisi} arıza kaydı var: tüketicinin değişim / iade hakkı doğabilir (Garanti Belgesi Yönetmeliği koşullarını kontrol edin).", "hata"));

        // Only users passing the "operator" role check get the button; it opens the quick-entry
        // page with this device's id.
        if (app.Kimlik.RolIzinli(new[] { "operator" }))
        {
            govde.Children.Add(Ui.Buton("Arıza kaydı aç", "ana", "ekle",
                () => Gezgin.Sayfa("hizli-kayit", new { cihaz = c.Id })));
        }
        return Ui.Bolum("Cihaz özeti", govde);
    }

    /// <summary>Müşteri özeti — cihaz/açık iş/bakiye + hızlı arıza kaydı + kara liste uyarısı.</summary>
    public static UIElement MusteriOzeti(Kayit m, Uygulama app)
    {
        // Open jobs are counted with Ur.Acik as the status condition, and the count above zero
        // colours the tile orange.
        int acik = app.Say("servis_kaydi", new Kosul { ["musteri_id"] = m.Id, ["durum"] = Ur.Acik });
        // A balance above 0.009 shows red, so sub-cent remainders count as paid.
        decimal bakiye = Ur.MusteriBakiye(app, m.Id);
        var istat = new List<UIElement>
        {
            Ui.Istatistik("Cihaz", app.Say("cihaz", new Kosul { ["musteri_id"] = m.Id }).ToString(Bicim.Kultur), "kutu", "mavi"),
            Ui.Istatistik("Açık iş", acik.ToString(Bicim.Kultur), "alet", acik > 0 ? "turuncu" : "gri"),
            Ui.Istatistik("Bakiye", Tr.ParaBicim(bakiye), "cuzdan", bakiye > 0.009m ? "kirmizi" : "yesil"),
        };
        var govde = Ui.Dikey(10, Ui.Izgara(istat, sutun: 2, bosluk: 10));

        // Any non-empty blacklist value triggers the warning.
        if (!m.Bos("kara_liste"))
            govde.Children.Add(Ui.Uyari("Bu müşteri kara listede (ödeme / davranış sorunu). Kayıt açmadan önce yöneticiye danışın.", "hata"));

        if (app.Kimlik.RolIzinli(new[] { "operator" }))
        {
            // The phone is read when the panel is built and passed as the search term to the
            // quick-entry page.
            string tel = m.Metin("telefon");
            govde.Children.Add(Ui.Buton("Arıza kaydı aç", "ana", "ekle",
                () => Gezgin.Sayfa("hizli-kayit", new { q = tel })));
        }
        return Ui.Bolum("Müşteri özeti", govde);
    }

    /// <summary>Marka yetki/SERBİS özeti — süresi dolmuş sözleşmede garanti içi iş açılamaz ibaresi; 90 gün
    /// kontrol edilmemiş SERBİS kaydı uyarısı.</summary>
    public static UIElement MarkaYetkisi(Kayit m, Uygulama app)
    {
        // The authorisation notice always comes first; it is green when Ur.YetkiliMarka accepts
        // the brand.
        var govde = Ui.Dikey(10, Ui.Uyari(Ur.YetkiIbaresi(m), Ur.YetkiliMarka(m) ? "basari" : "bilgi"));
        // An expired contract is detected as status "yetkili_servis" while Ur.YetkiliMarka rejects
        // the brand.
        if (m.Metin("yetki_durumu") == "yetkili_servis" && !Ur.YetkiliMarka(m))
            govde.Children.Add(Ui.Uyari("Yetki sözleşmesinin süresi dolmuş: bu markada yeni garanti içi iş açılamaz ve fişlere \"yetkili servisi değildir\" ibaresi basılır.", "hata"));
        // For authorised brands the SERBİS reminder fires when the check date is empty or
        // Ur.GunFarki gives more than 90, so 91 triggers it and 90 does not.
        if (m.Metin("yetki_durumu") == "yetkili_servis"
            && (m.Bos("serbis_kontrol_tarihi") || Ur.GunFarki(m.Metin("serbis_kontrol_tarihi"), Tr.Bugun()) > 90))
            govde.Children.Add(Ui.Uyari("SERBİS kaydınızı 90 günden uzun süredir kontrol etmediniz. servis.gov.tr üzerinden yetkili servis listesinde göründüğünüzü doğrulayıp tarihi güncelleyin.", "uyari"));
        return Ui.Bolum("Yetki ve SERBİS", govde);
    }

    /// <summary>Depo stok tablosu — parça kaydı bulunamayan satırlar #id ile gösterilir.</summary>
    public static UIElement DepoStokTablosu(Uygulama app, Dictionary<long, decimal> stoklar)
    {
        // An empty dictionary short-circuits to the empty-state placeholder instead of an empty
        // table.
        if (stoklar.Count == 0) return Ui.Bos("Bu depoda stok yok.", "depo");
        // Keys and the foreach below walk the same unchanged dictionary in the same order, so row
        // index i maps to idler[i] for the click handler.
        var idler = stoklar.Keys.ToList();
        var satirlar = new List<object[]>();
        foreach (var (pid, mik) in stoklar)
        {
            var p = app.Bul("parca", pid);
            // A missing part record leaves the stock code and unit blank and shows "#id" as the
            // name.
            satirlar.Add([p?.Metin("stok_kodu"), p?.MetinVeyaNull("ad") ?? $"#{pid}", Ui.ZenginYazi((Tr.SayiKisa(mik), true), $" {p?.Metin("birim")}")]);
        }
        return Ui.Tablo(new TabloSutunu[] { new TabloSutunu("Stok kodu"), "Parça", new TabloSutunu("Miktar", saga: true) },
            satirlar, tikAc: i => Gezgin.Ac("parca", idler[i]));
    }

    public static UIElement DepoOzeti(Kayit d, Uygulama app) =>
        Ui.Bolum("Depodaki parçalar", DepoStokTablosu(app, Ur.DepoStoklari(app, d.Id)));

    /// <summary>Parça özeti — depolara göre stok + kritik sipariş önerisi.</summary>
    public static UIElement ParcaOzeti(Kayit p, Uygulama app)
    {
        var satirlar = new List<object[]>();
        // Depots are listed by type then name, and every depot is checked for this part
        // individually.
        foreach (var d in app.Listele("depo", new Kosul(), "tur ASC, ad ASC"))
        {
            decimal mik = Ur.DepoStok(app, p.Id, d.Id);
            // Quantities within 0.0001 of zero are hidden; because of Math.Abs, negative balances
            // are still listed.
            if (Math.Abs(mik) > 0.0001m)
                satirlar.Add([d.Metin("ad"), app.Goster("depo", "tur", d["tur"]), Ui.Kalin(Tr.SayiKisa(mik))]);
        }
        decimal oneri = Ur.SiparisOnerisi(app, p);

        var govde = Ui.Dikey(10,
            satirlar.Count > 0
                ? Ui.Tablo(new TabloSutunu[] { "Depo", new TabloSutunu("Tür"), new TabloSutunu("Miktar", saga: true) }, satirlar)
                : Ui.Bos("Hiçbir depoda stok yok.", "depo"));
        // A minimum of zero disables the warning; it compares the stored total stock field, not
        // the sum of the rows above, e.g. total 3 and minimum 5 triggers it.
        if (p.Ondalik("min_stok") > 0m && p.Ondalik("toplam_stok") <= p.Ondalik("min_stok"))
            govde.Children.Add(Ui.Uyari(
                $"Kritik stok: toplam {Tr.SayiKisa(p["toplam_stok"])} ≤ asgari {Tr.SayiKisa(p["min_stok"])}. Önerilen sipariş: {Tr.SayiKisa(oneri, 4)} {p.Metin("birim")} (son 90 gün tüketimi ve tedarik süresine göre).", "uyari"));
        return Ui.Bolum("Depolara göre stok", govde);
    }

    public static UIElement TeknisyenOzeti(Kayit t, Uygulama app)
    {
        // Today's date is read once so the job count and the certificate check use the same day.
        string bugun = Tr.Bugun();
        var istat = new List<UIElement>
        {
            Ui.Istatistik("Bugünkü iş", app.Say("servis_kaydi", new Kosul { ["teknisyen_id"] = t.Id, ["planlanan_tarih"] = bugun, ["durum !="] = "iptal" }).ToString(Bicim.Kultur), "takvim", "mavi", $"Kapasite: {t.Tam("gunluk_kapasite")}"),
            Ui.Istatistik("Üzerindeki nakit", Tr.ParaBicim(Ur.KasadakiNakit(app, t.Id)), "cuzdan", "turuncu", "Kasaya teslim edilmemiş"),
            Ui.Istatistik("F-gaz belgesi", t.Bos("fgaz_belge_bitis") ? "Yok" : Tr.TarihBicim(t["fgaz_belge_bitis"]), "kar",
                !t.Bos("fgaz_belge_bitis") && string.CompareOrdinal(t.Metin("fgaz_belge_bitis"), bugun) >= 0 ? "yesil" : "kirmizi"),
        };
        var govde = Ui.Dikey(10, Ui.Izgara(istat, sutun: 2, bosluk: 10));

        // The vehicle stock table is added only when the technician has a depot id.
        if (!t.Bos("depo_id"))
        {
            govde.Children.Add(Ui.UstBaslik("Araç stoğu"));
            govde.Children.Add(DepoStokTablosu(app, Ur.DepoStoklari(app, t.Tam("depo_id"))));
        }
        return Ui.Bolum("Teknisyen özeti", govde);
    }

    /// <summary>Azami tamir süresi takip paneli özeti — kalan süresi 5 iş günü veya altındaki açık işlerden
    /// en fazla 8 tanesi gösterilir; satır seçilince kayda gidilir.</summary>
    public static UIElement PanoAzami(Uygulama app)
    {
        var liste = new List<Kayit>();
        var kalanlar = new List<int>();
        // The query fetches at most 60 open records due within the ":+14gun" window, earliest
        // deadline first, and the loop narrows them further.
        foreach (var s in app.Listele("servis_kaydi",
            new Kosul { ["durum"] = Ur.Acik, ["azami_bitis <="] = ":+14gun" }, "azami_bitis ASC", limit: 60))
        {
            int? k = Ur.KalanIsGunu(app, s);
            // A null remaining count does not match the pattern and is skipped; overdue (negative)
            // values are kept.
            if (k is <= 5) { liste.Add(s); kalanlar.Add(k.Value); }
            // Collection stops at 8 matches; kalanlar is kept parallel to liste so row i gets its
            // own badge.
            if (liste.Count >= 8) break;
        }
        if (liste.Count == 0) return Ui.Bos("Azami tamir süresi riskli açık iş yok.", "onay");
        var satirlar = liste.Select((s, i) => new object[]
        {
            Ui.Kalin(s.Metin("servis_no")), app.GorunumAdi("musteri", s.Tam("musteri_id")), DurumRozet(s.Metin("durum")),
            Tr.TarihBicim(s["azami_bitis"]), KalanRozet(kalanlar[i]),
        }).ToList();
        var tablo = Ui.Tablo(new TabloSutunu[] { new TabloSutunu("Servis"), "Müşteri", new TabloSutunu("Durum"), new TabloSutunu("Azami bitiş"), new TabloSutunu("Kalan") },
            satirlar, tikAc: i => Gezgin.Ac("servis_kaydi", liste[i].Id));
        var hepsi = Ui.Buton("Tüm takip listesi", "hayalet", "ileri", () => Gezgin.Sayfa("tamir-takip"));
        // Left alignment and the margin keep the link button from stretching across the vertical
        // container.
        hepsi.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        hepsi.Margin = new System.Windows.Thickness(12, 0, 0, 10);
        return Ui.Dikey(8, tablo, hepsi);
    }
}
