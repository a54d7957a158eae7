/*
 * Builds the repair-tracking page for open service records, showing the remaining legal repair
 * time, any open parts order and the last customer notification for each record, and records
 * notifications or part arrivals from its buttons. Ciz reads the segment, technician and brand
 * filters from the page context, fetches open records ordered by deadline with a cap of 500, and
 * tallies the stat tiles before the segment filter is applied. It then builds the table rows, the
 * filter controls and a hint. Row buttons go through Calistir, which runs Bildirildi or
 * ParcaGeldi, announces the change and refreshes the page. Filter changes go through Git, which
 * rewrites the parameters and refreshes. DurumMetni writes the free-text status message used both
 * in the WhatsApp link and in the message log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace UstaRota;

/// <summary>Tamir takip: açık işler, son bilgilendirme, azami süre, parça siparişi; WhatsApp ile tek tek bilgilendirme.</summary>
public static class TamirTakipSayfasi
{
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // An empty "f" parameter becomes "tumu", and the next line also turns any unrecognised
        // segment key into "tumu".
        string filtre = Ur.Metin(b.Al("f", string.Empty)) is { Length: > 0 } v ? v : "tumu";
        if (filtre is not ("tumu" or "parca" or "riskli" or "asan")) filtre = "tumu";
        // A missing or non-numeric "tek" gives 0, which means no technician filter; "marka" on the
        // next line works the same way.
        long tekF = Cevir.SayisalMi(Ur.Metin(b.Al("tek"))) ? Cevir.Tam(Ur.Metin(b.Al("tek"))) : 0L;
        long markaF = Cevir.SayisalMi(Ur.Metin(b.Al("marka"))) ? Cevir.Tam(Ur.Metin(b.Al("marka"))) : 0L;

        var kos = new Kosul { ["durum"] = Ur.Acik };
        if (tekF != 0) kos["teknisyen_id"] = tekF;
        if (markaF != 0) kos["marka_id"] = markaF;
        // These counters grow for every fetched record before the segment filter's continue
        // statements, so the tiles reflect only the technician and brand filters, not the chosen
        // segment.
        int toplam = 0, riskli = 0, asan = 0, gecikmis = 0, parcaBekliyor = 0;
        var liste = new List<(Kayit S, int? Kalan, Kayit? Sip, bool Gecik)>();
        foreach (var s in app.Listele("servis_kaydi", kos, "azami_bitis ASC", 500))
        {
            int? kalan = Ur.KalanIsGunu(app, s);
            // Only records in parca_bekliyor state look up an open order, and the
            // notification-delay flag can only be true when such an order exists.
            var sip = s.Metin("durum") == "parca_bekliyor" ? Ur.AcikSiparis(app, s.Id) : null;
            bool gecik = sip != null && Ur.BilgiGecikti(app, sip);
            toplam++;
            // A null kalan counts as neither risky nor overdue. For example, 3 counts as risky,
            // while 0 or -2 counts as overdue.
            if (kalan is > 0 and <= 5) riskli++;
            if (kalan is <= 0) asan++;
            if (gecik) gecikmis++;
            if (s.Metin("durum") == "parca_bekliyor") parcaBekliyor++;
            if (filtre == "parca" && s.Metin("durum") != "parca_bekliyor") continue;
            // The "riskli" segment keeps every kalan up to 5, including zero and negative values,
            // so it also lists overdue jobs, while the riskli counter counts only values from 1 to
            // 5.
            if (filtre == "riskli" && !(kalan is <= 5)) continue;
            if (filtre == "asan" && !(kalan is <= 0)) continue;
            liste.Add((s, kalan, sip, gecik));
        }
        // A null kalan sorts as 9999, after every real value. Ties are broken by kayit_tarihi
        // using ordinal string comparison.
        liste = liste.OrderBy(x => x.Kalan ?? 9999).ThenBy(x => x.S.Metin("kayit_tarihi"), StringComparer.Ordinal).ToList();
        var satirlar = liste.Select(x =>
        {
            var (s, kalan, sip, gecik) = x;
            var mus = app.Bul("musteri", s.Tam("musteri_id"));
            // Takes the latest sent message date for this record. A null result is shown as "Hiç"
            // in the last-notification column.
            var sonBilgi = app.Db.DegerMetin("SELECT MAX(`tarih`) FROM `mesaj_kaydi` WHERE `servis_kaydi_id` = ? AND `durum` = 'gonderildi'", s.Id);
            string mesaj = s.Metin("durum") == "parca_bekliyor" ? Ur.MesajMetni(app, "parca_bekliyor", s) : Ur.MesajMetni(app, "serbest", s, DurumMetni(app, s));
            // When Ur.Wa returns null, the row gets no WhatsApp button, but "Bildirildi" is still
            // offered.
            string? wa = Ur.Wa(mus?.MetinVeyaNull("telefon"), mesaj);
            var islem = Ui.Dikey(4);
            if (wa != null) islem.Children.Add(Ui.Buton("Bilgilendir", "ikincil", "whatsapp", () => Ileti.Baglanti(wa)));
            islem.Children.Add(Ui.Buton("Bildirildi", "hayalet", "onay", () => Calistir(() => Bildirildi(app, s.Id), "mesaj_kaydi"), "Gönderdiğiniz bilgilendirmeyi mesaj kaydına yazar"));
            // parça sütunu
            UIElement parcaSut = Ui.Yazi("—", true, 13);
            if (sip != null)
            {
                // The id is copied into a local so the button lambda does not hold the whole order
                // record.
                long sipId = sip.Id;
                islem.Children.Add(Ui.Buton("Parça geldi", "basari", "kutu", () => Calistir(() => ParcaGeldi(app, sipId), "parca_siparis")));
                var alt = Ui.Yazi("Beklenen: " + Tr.TarihBicim(sip["beklenen_tarih"]) + (sip.Bos("tedarikci") ? "" : " · " + sip.Metin("tedarikci")), true, 11.5);
                // The expected date is compared as an ordinal string against Tr.Bugun(), which
                // assumes both use the same sortable text format; a past date is painted with
                // WarnBrush.
                if (!sip.Bos("beklenen_tarih") && string.CompareOrdinal(sip.Metin("beklenen_tarih"), Tr.Bugun()) < 0) alt.SetResourceReference(TextBlock.ForegroundProperty, "WarnBrush");
                var rozet = Ui.SecimRozeti(app, "parca_siparis", "durum", sip["durum"]);
                if (rozet is FrameworkElement rz) rz.HorizontalAlignment = HorizontalAlignment.Left;
                parcaSut = Ui.Dikey(2, Ui.Baglanti(sip.Metin("siparis_no"), () => Gezgin.Ac("parca_siparis", sipId)),
                    rozet, Ui.Yazi(Tr.Kisalt(sip.Metin("parca_aciklama"), 50), false, 11.5), alt);
            }
            var durumSut = Ui.Dikey(2, UrArayuz.DurumRozet(s.Metin("durum")), s.Bos("teknisyen_id") ? null : Ui.Yazi(app.GorunumAdi("teknisyen", s.Tam("teknisyen_id")), true, 11.5));
            var sonSut = Ui.Dikey(2, sonBilgi != null ? Ui.Yazi(Tr.TarihSaatBicim(sonBilgi), false, 13, false, false) : Ui.Yazi("Hiç", true, 13), gecik ? Ui.Rozet("Bilgilendirme gecikti", "kirmizi", true) : null);
            // The eight cells must stay in the same order as the eight TabloSutunu definitions
            // passed to Ui.Tablo below.
            return new object?[] { Ui.IkiSatir(s.Metin("servis_no"), app.Goster("servis_kaydi", "garanti_kapsami", s["garanti_kapsami"]), true),
                Ui.IkiSatir(mus?.Metin("ad_soyad") ?? string.Empty,
                    Ur.Sec(Ur.CihazTurleri, s.Metin("cihaz_turu"), string.Empty) + " " + (s.Bos("marka_id") ? "" : app.GorunumAdi("marka", s.Tam("marka_id")))),
                durumSut, Ui.ZenginYazi(Tr.TarihBicim(s["azami_baslangic"]) + " → ", (Tr.TarihBicim(s["azami_bitis"]), true)), UrArayuz.KalanRozet(kalan), parcaSut, sonSut, islem };
        }).ToList();

        var panel = Ui.Dikey(16);
        panel.Children.Add(Ui.DengeliIzgara(new[] {
            Ui.Istatistik("Açık iş", toplam.ToString(Inv), "alet"),
            Ui.Istatistik("≤ 5 iş günü kalan", riskli.ToString(Inv), "saat", "sari"),
            Ui.Istatistik("Süresi aşılan", asan.ToString(Inv), "uyari", "kirmizi"),
            Ui.Istatistik("Bilgilendirmesi geciken", gecikmis.ToString(Inv), "mesaj", "turuncu", parcaBekliyor + " parça bekleyen iş")}, 4, 16, 220));
        // Each segment button calls Git with its own key while keeping the current technician and
        // brand filters.
        var segment = Ui.Segment(new (string Anahtar, string Baslik)[] { ("tumu", "Tüm açık işler"), ("riskli", "≤ 5 iş günü"), ("asan", "Süresi aşılan"), ("parca", "Parça bekleyen") }
            .Select(x => (x.Baslik, x.Anahtar == filtre, (Action)(() => Git(x.Anahtar, tekF, markaF)))));
        segment.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(segment);
        // teknisyen ve marka süzgeçleri
        var tekSecim = Ui.Secim(null, app.Listele("teknisyen", new Kosul(), "ad_soyad ASC").Select(t => new SecimOgesi(t.Id.ToString(Inv), t.Metin("ad_soyad"))),
            tekF != 0 ? tekF.ToString(Inv) : null, "Tüm teknisyenler");
        tekSecim.Width = 220;
        var markaSecim = Ui.Secim(null, app.Listele("marka", new Kosul(), "ad ASC").Select(mk => new SecimOgesi(mk.Id.ToString(Inv), mk.Metin("ad"))),
            markaF != 0 ? markaF.ToString(Inv) : null, "Tüm markalar");
        markaSecim.Width = 200;
        // "Süz" keeps the current segment and applies the technician and brand chosen in the two
        // selectors.
        panel.Children.Add(Ui.Kart(Ui.Yatay(10, tekSecim, markaSecim, Ui.Buton("Süz", "ikincil", "filtre", () => Git(filtre, Cevir.Tam(tekSecim.SeciliDeger), Cevir.Tam(markaSecim.SeciliDeger))))));

        var tablo = Ui.Tablo(new[] { new TabloSutunu("Servis", false, "Auto"), new TabloSutunu("Müşteri / cihaz", false, "1.4*", 150), new TabloSutunu("Durum", false, "Auto"),
            new TabloSutunu("Azami süre", false, "Auto"), new TabloSutunu("Kalan", false, "Auto"), new TabloSutunu("Parça siparişi", false, "1.4*", 170), new TabloSutunu("Son bilgilendirme", false, "Auto"), new TabloSutunu(string.Empty, false, "Auto") },
            satirlar, tikAc: i => Gezgin.Ac("servis_kaydi", liste[i].S.Id), bos: "Bu süzgeçte açık iş yok.");
        panel.Children.Add(Ui.Kart(tablo));
        // The hint reads the live sector settings; bilgilendirme_is_gunu falls back to 5 when
        // unset.
        panel.Children.Add(Ui.Ipucu("Azami tamir süresi garanti içinde arıza bildiriminden, garanti dışında cihazın servise teslim alınmasından (yerinde serviste ilk ziyaretten) başlar; hafta sonu"
            + (app.SektorAyarBool("cumartesi_is_gunu") ? " (Pazar)" : "") + " ve ayarlardaki resmi tatiller sayılmaz. Parça bekleyen işte "
            + app.SektorAyarTam("bilgilendirme_is_gunu", 5) + " iş günü içinde yeni bilgi verilmezse \"bilgilendirme gecikti\" işareti çıkar. WhatsApp mesajları wa.me bağlantısıyla tek tek gönderilir; \"Bildirildi\" ile mesaj kaydına delil olarak yazılır."));
        return new SayfaIcerigi(panel) { Aksiyonlar = { Ui.Buton("Parça siparişleri", "hayalet", "sepet", () => Gezgin.Liste("parca_siparis")) } };

        void Git(string f, long tek, long marka)
        {
            // Clearing first means that a zero technician or brand is simply not written, which
            // removes that filter.
            b.Parametreler.Clear();
            b.Parametreler["f"] = f;
            if (tek != 0) b.Parametreler["tek"] = tek.ToString(Inv);
            if (marka != 0) b.Parametreler["marka"] = marka.ToString(Inv);
            b.Yenile();
        }

        void Calistir(Action islem, string varlik)
        {
            // The change is announced only when KayitIslemleri.Dene reports success, but the page
            // refreshes either way.
            if (KayitIslemleri.Dene(app, islem))
            {
                // Both the affected entity and servis_kaydi are announced with id 0, apparently as
                // a broad change signal rather than one for a specific record.
                KayitIslemleri.Duyur(varlik, 0L);
                KayitIslemleri.Duyur("servis_kaydi", 0L);
            }
            b.Yenile();
        }
    }

    /// <summary>Bilgilendirmeyi gönderilmiş olarak mesaj kaydına yazar; açık parça siparişinin son bilgilendirme zamanını günceller.</summary>
    public static void Bildirildi(Uygulama app, long servisId)
    {
        // A missing record throws Hata before the transaction starts, so nothing is written.
        var s = app.Bul("servis_kaydi", servisId) ?? throw new Hata("Servis kaydı bulunamadı.");
        // The log entry, the order timestamp and the status update share one transaction, so they
        // are committed together.
        app.Db.Islem(() =>
        {
            // A parts-waiting record logs the parca_bekliyor template; any other state logs the
            // free-text status produced by DurumMetni.
            if (s.Metin("durum") == "parca_bekliyor") Ur.MesajYaz(app, "parca_bekliyor", s, "gonderildi");
            else { string metin = Ur.MesajMetni(app, "serbest", s, DurumMetni(app, s)); Ur.MesajYaz(app, "serbest", s, "gonderildi", new Ur.MesajEk { MetinTam = metin }); }
            var sip = Ur.AcikSiparis(app, s.Id);
            // Stamping son_bilgilendirme on the open order restarts the delay that Ur.BilgiGecikti
            // checks for the "Bilgilendirme gecikti" badge.
            if (sip != null) app.Kaydet("parca_siparis", new Kayit { ["son_bilgilendirme"] = Tr.Simdi() }, sip.Id, null, KaydetSecenek.SessizSecenek);
            // Any parca_bekliyor messages still in hazirlandi state for this record are also
            // marked as sent.
            app.Db.Sorgu("UPDATE `mesaj_kaydi` SET `durum` = 'gonderildi' WHERE `servis_kaydi_id` = ? AND `durum` = 'hazirlandi' AND `sablon` = 'parca_bekliyor'", s.Id);
        });
        app.Bildir("basari", s.Metin("servis_no") + " için müşteri bilgilendirmesi kaydedildi.");
    }

    /// <summary>Parça geldi: sipariş durumu "geldi" olarak, geliş tarihi bugün olarak kaydedilir.</summary>
    public static void ParcaGeldi(Uygulama app, long siparisId)
    {
        var sip = app.Bul("parca_siparis", siparisId) ?? throw new Hata("Sipariş bulunamadı.");
        // Saves with the default options, unlike the silent save in Bildirildi. The confirmation
        // message that follows adds the depot wording only when the order has a parca_id.
        app.Kaydet("parca_siparis", new Kayit { ["durum"] = "geldi", ["gelis_tarihi"] = Tr.Bugun() }, sip.Id);
        app.Bildir("basari", "Parça geldi olarak işaretlendi" + (sip.Bos("parca_id") ? "" : ", depoya girişi yapıldı") +
            ". İş planlama kuyruğuna döndü; müşteriye \"parçanız geldi\" mesajı hazırlandı.");
    }

    /// <summary>Müşteriye verilecek durum bilgisi: servis durumu, açık parça siparişinin beklenen tarihi ve yasal azami tamir süresi.</summary>
    public static string DurumMetni(Uygulama app, Kayit s)
    {
        // Falls back to the raw status code when it has no entry in Ur.ServisDurum.
        string durum = Ur.Sec(Ur.ServisDurum, s.Metin("durum"), s.Metin("durum"));
        var sip = Ur.AcikSiparis(app, s.Id);
        // The parts sentence is added only when an open order exists and has an expected date.
        string parcaNot = sip != null && !sip.Bos("beklenen_tarih") ? " Parçanın tahmini geliş tarihi: " + Tr.TarihBicim(sip["beklenen_tarih"]) + "." : string.Empty;
        var mus = app.Bul("musteri", s.Tam("musteri_id"));
        // Uses "müşterimiz" as the salutation when no customer record or name is found.
        return "Sayın " + (mus?.MetinVeyaNull("ad_soyad") ?? "müşterimiz") + ", " + s.Metin("servis_no") + " numaralı servis kaydınızın güncel durumu: " + durum + "." + parcaNot +
            " Yasal azami tamir süresi " + Tr.TarihBicim(s["azami_bitis"]) + " tarihinde dolmaktadır; bu tarihten önce bilgilendirmeye devam edeceğiz.";
    }

    /// <summary>
    /// Used for the stat counts and ids so that numbers written to filter parameters and selector
    /// values parse back the same way.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
