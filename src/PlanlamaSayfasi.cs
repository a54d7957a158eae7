/*
 * Builds the daily planning page for one date. The date comes from the page's tarih parameter, or
 * today if that is missing or invalid. The page loads the active technicians, each technician's
 * non-cancelled jobs for that date, and the jobs whose status is "yeni". It renders summary stats,
 * an assignment table with a suggested technician per job, and one card per technician with the
 * job order, route links, a printable list and appointment-message logging. Every state-changing
 * button goes through the local Kaydet wrapper, which refreshes the page afterwards. The public
 * helpers reread the day through Gunluk, so cards, renumbering, messages and the PDF all see the
 * same order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace UstaRota;

/// <summary>Günlük planlama: atanmamış işler, öneri skoruyla teknisyen ataması, iş sırası (rota) ve teknisyen başına günlük liste/rota bağlantısı.
/// Rota optimizasyonu YAPILMAZ — sıra el ile ▲▼ ile belirlenir; tarih makinenin bugünüyle varsayılan gelir.</summary>
public static class PlanlamaSayfasi
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Maps each priority to a sort rank. At the point of use, a missing or unknown priority gets
    /// rank 3, so it sorts after "normal".
    /// </summary>
    private static readonly Dictionary<string, int> OncelikSira = new(StringComparer.Ordinal)
        { ["cok_acil"] = 0, ["acil"] = 1, ["normal"] = 2 };

    /// <summary>
    /// Ordering by rota_sira and then by id breaks ties between equal sort values. Sira,
    /// RandevuKaydet, GunlukListe and the cards all read the day through this one query.
    /// </summary>
    private static List<Kayit> Gunluk(Uygulama app, long tid, string tarih) => app.Listele("servis_kaydi",
        new Kosul { ["teknisyen_id"] = tid, ["planlanan_tarih"] = tarih, ["durum !="] = "iptal" },
        "rota_sira ASC, id ASC");

    public static object? Ciz(Uygulama app, SayfaBaglami b)
    {
        // Later lines parse this value with ParseExact and the yyyy-MM-dd format. They also
        // compare it ordinally with stored dates and pass it back as the tarih parameter.
        var tarih = Ur.TarihGecerli(Ur.Metin(b.Al("tarih")))
            ?? CY.Veri.Tr.Bugun();
        // Holds the id of the record to highlight, but only when the page was opened for a
        // servis_kaydi with a numeric id. Otherwise it is 0.
        var secili = Ur.Metin(b.Al("v")) == "servis_kaydi" && Cevir.SayisalMi(Ur.Metin(b.Al("id")))
            ? Cevir.Tam(Ur.Metin(b.Al("id"))) : 0L;
        var teknisyenler = app.Listele("teknisyen", new Kosul { ["aktif"] = 1 }, "ad_soyad ASC");
        var gunGirdi = Ui.Tarih(null, DateTime.ParseExact(tarih, "yyyy-MM-dd", Inv));
        gunGirdi.Width = 150;
        // Clearing every parameter before setting tarih drops any v/id selection when the day
        // changes.
        void Git(string t) { b.Parametreler.Clear(); b.Parametreler["tarih"] = t; b.Yenile(); }
        // The page refreshes whether or not Dene succeeds, so it shows the stored state after a
        // failed save too. Duyur is only called on success.
        void Kaydet(Action a) { if (KayitIslemleri.Dene(app, a)) KayitIslemleri.Duyur("servis_kaydi", 0); b.Yenile(); }

        var ust = new WrapPanel();
        var ustOgeler = new List<FrameworkElement> {
            Ui.Buton("‹ Önceki gün", "hayalet", null, () => Git(Ur.GunEkle(tarih, -1))),
            gunGirdi, Ui.Buton("Göster", "ikincil", "takvim", () => Git(gunGirdi.Deger?.ToString("yyyy-MM-dd", Inv) ?? tarih)),
            Ui.Buton("Bugün", "hayalet", null, () => Git(CY.Veri.Tr.Bugun())),
            Ui.Buton("Sonraki gün ›", "hayalet", null, () => Git(Ur.GunEkle(tarih, +1))),
            Ui.Yazi(CY.Veri.Tr.TarihUzun(tarih, true), false, 13, true, false) };
        // This badge is informational only. Assignment is still offered on a non-working day.
        if (!Ur.IsGunuMu(app, tarih)) ustOgeler.Add(Ui.Rozet("İş günü değil", "sari"));
        foreach (var o in ustOgeler)
        { o.Margin = new Thickness(0, 4, 10, 4); o.VerticalAlignment = VerticalAlignment.Center; ust.Children.Add(o); }

        var f = Ui.Dikey(16, Ui.Kart(ust));

        // ---- Atanmamış işler ----
        var atanmamis = app.Listele("servis_kaydi", new Kosul { ["durum"] = "yeni" }, "kayit_tarihi ASC", limit: 200)
            .OrderBy(s => s.Id == secili ? -1 : 0)
            .ThenBy(s => OncelikSira.TryGetValue(s.Metin("oncelik"), out var v) ? v : 3)
            .ThenBy(s => s.Metin("kayit_tarihi"), StringComparer.Ordinal).ToList();
        // The atanmamis list above holds at most the 200 oldest "yeni" records. It is reordered so
        // the selected record comes first, then by priority rank, then by kayit_tarihi. Each
        // technician's day is loaded once here and reused for the stats and the cards.
        var gunlukKayitlar = teknisyenler.ToDictionary(t => t.Id, t => Gunluk(app, t.Id, tarih));
        var planlanan = gunlukKayitlar.Values.Sum(l => l.Count);
        // Each technician counts for at least 1, even with a capacity of 0 or none. For example,
        // capacities 5, 0 and 3 give 9, and 6 planned jobs then show 66.67 %. With no technicians
        // the total is 0 and "—" is shown.
        var kapasite = teknisyenler.Sum(t => Math.Max(1L, t.Tam("gunluk_kapasite")));
        f.Children.Add(Ui.DengeliIzgara(new UIElement[] {
            Ui.Istatistik("Atanmamış iş", atanmamis.Count.ToString(Inv), "telefon", atanmamis.Count > 0 ? "kirmizi" : "gri",
                alt: atanmamis.Count(s => s.Metin("oncelik") is "acil" or "cok_acil") + " acil"),
            Ui.Istatistik("Planlanan iş", planlanan.ToString(Inv), "takvim", "mavi", CY.Veri.Tr.TarihBicim(tarih)),
            Ui.Istatistik("Kapasite doluluğu", kapasite > 0 ? CY.Veri.Tr.SayiKisa((decimal)planlanan / kapasite * 100m) + " %" : "—", "grafik", "mor",
                planlanan + " / " + kapasite + " iş"),
            Ui.Istatistik("Aktif teknisyen", teknisyenler.Count.ToString(Inv), "baret", "turkuaz")
        }, 4, 16, 220));

        // Only the first 40 jobs get rows, and AtamaOner is only called for those. The count stat
        // still uses the whole list.
        var gosterilen = atanmamis.Take(40).ToList();
        var satirlar = gosterilen.Select(s =>
        {
            // A technician is preselected only if the top suggestion scores above 0, and that
            // entry is starred. Otherwise nothing is preselected and the user must choose. Each
            // label shows the score and any notes.
            var oneri = Ur.AtamaOner(app, s, tarih);
            var tekSecim = Ui.Secim(null, oneri.Select((o, i) => new SecimOgesi(o.Teknisyen.Id.ToString(Inv),
                (i == 0 && o.Skor > 0 ? "★ " : "") + o.Teknisyen.Metin("ad_soyad") + " (" + o.Skor
                    + (o.Notlar.Count > 0 ? " · " + string.Join(", ", o.Notlar) : "") + ")")),
                oneri.Count > 0 && oneri[0].Skor > 0 ? oneri[0].Teknisyen.Id.ToString(Inv) : null, "Teknisyen");
            tekSecim.Width = 250;
            // The time-window picker starts at the job's current planlanan_aralik.
            var aralik = Ui.Secim(null, Ur.Aralik.Select(kv => new SecimOgesi(kv.Key, kv.Value)),
                s.MetinVeyaNull("planlanan_aralik"), "Saat");
            aralik.Width = 130;
            // Copies the id into a local so the button's closure keeps this row's job.
            var sid = s.Id;
            var ata = Ui.Buton("Ata", "ana", "onay", () =>
            {
                // A zero id means no usable technician was chosen, and the click does nothing.
                var tid = Cevir.Tam(tekSecim.SeciliDeger);
                if (tid == 0) return;
                Kaydet(() =>
                {
                    // The record is reloaded inside the save so that the preserved fields come
                    // from current data. A missing record throws Hata, which ends this save.
                    var rec = app.Bul("servis_kaydi", sid) ?? throw new Hata("Servis kaydı bulunamadı.");
                    // Suggestions are recomputed only to warn about the chosen technician's notes.
                    // The warnings do not stop the save.
                    foreach (var o in Ur.AtamaOner(app, rec, tarih))
                        if (o.Teknisyen.Id == tid && o.Notlar.Count > 0)
                            app.Bildir("uyari", o.Teknisyen.Metin("ad_soyad") + ": " + string.Join(", ", o.Notlar) + ".");
                    // Keeps the stored time window if none was picked. Places the job after the
                    // technician's existing jobs that day using SonrakiSira.
                    app.Kaydet("servis_kaydi", new Kayit
                    {
                        ["teknisyen_id"] = tid, ["planlanan_tarih"] = tarih,
                        ["planlanan_aralik"] = string.IsNullOrEmpty(aralik.SeciliDeger) ? rec["planlanan_aralik"] : aralik.SeciliDeger,
                        ["rota_sira"] = Ur.SonrakiSira(app, tid, tarih),
                    }, sid);
                    app.Bildir("basari", rec.Metin("servis_no") + " atandı.");
                });
            });
            // These six cells follow the six column headers given to Ui.Tablo below.
            return new object[]
            {
                Ui.IkiSatir(s.Metin("servis_no"), CY.Veri.Tr.TarihSaatBicim(s["kayit_tarihi"]), true),
                Ui.IkiSatir(app.GorunumAdi("musteri", s.Tam("musteri_id")), s.Metin("ilce"), false),
                Ui.IkiSatir(Ur.Sec(Ur.CihazTurleri, s.Metin("cihaz_turu")), CY.Veri.Tr.Kisalt(s.Metin("ariza_tanimi"), 50), false),
                Ui.Yatay(6, Ui.SecimRozeti(app, "servis_kaydi", "oncelik", s["oncelik"]),
                    s.Bos("geri_donus") ? null : Ui.Rozet("Geri dönüş", "kirmizi")),
                Ui.SecimRozeti(app, "servis_kaydi", "garanti_kapsami", s["garanti_kapsami"]),
                Ui.Yatay(6, tekSecim, aralik, ata)
            };
        }).ToList();
        // The row-click index refers to gosterilen, the 40-row list that built the rows, not to
        // atanmamis.
        f.Children.Add(Ui.Kart(Ui.Tablo(new[] {
            new TabloSutunu("Servis"), new TabloSutunu("Müşteri / ilçe", false, "1.4*", 130), new TabloSutunu("Cihaz / arıza", false, "1.6*", 150),
            new TabloSutunu("Öncelik"), new TabloSutunu("Garanti"), new TabloSutunu("Atama (öneri skoru)") },
            satirlar, null, i => Gezgin.Ac("servis_kaydi", gosterilen[i].Id), "Atanmamış iş yok.", true, null, true), "Atanmamış işler",
            Ui.Buton("Hızlı arıza kaydı", "hayalet", "ekle", () => Gezgin.Sayfa("hizli-kayit"))));

        // ---- Teknisyen kartları (iş sırası + günlük liste + rota) ----
        var kartlar = new List<UIElement>();
        // Builds one card per active technician, in the same name order as the list.
        foreach (var t in teknisyenler)
        {
            var tid = t.Id;
            var isler = gunlukKayitlar[tid];
            // Uses the same minimum of 1 as the total capacity above, so a missing capacity shows
            // as 1.
            var tekKapasite = Math.Max(1L, t.Tam("gunluk_kapasite"));
            var isSatirlari = new List<object[]>();
            var linkler = new List<string>();
            // Collects the addresses in rota_sira order so the route links visit the stops in the
            // displayed sequence.
            for (var i = 0; i < isler.Count; i++)
            {
                var srv = isler[i];
                var musteri = app.Bul("musteri", srv.Tam("musteri_id"));
                linkler.Add(Ur.Adres(app, srv));
                var sid = srv.Id;
                var wa = Ur.Wa(musteri?.MetinVeyaNull("telefon"), Ur.MesajMetni(app, "randevu", srv));
                var islemler = Ui.Yatay(4);
                // Moves the job by swapping it with its neighbour through Sira. Up is only offered
                // from the second row, and down is not offered on the last row.
                void Rota(bool yukari) { Kaydet(() => Sira(app, tid, tarih, sid, yukari)); }
                if (i > 0) islemler.Children.Add(Ui.SimgeButon("yukari", "Rotada yukarı al", () => Rota(true)));
                if (i < isler.Count - 1) islemler.Children.Add(Ui.SimgeButon("asagi", "Rotada aşağı al", () => Rota(false)));
                if (wa != null) islemler.Children.Add(Ui.SimgeButon("whatsapp", "Randevu mesajı (WhatsApp)",
                    () => Ileti.Baglanti(wa)));
                // Offers removal under the same status check that Kaldir applies before clearing
                // an assignment.
                if (srv.Metin("durum") is "yeni" or "planlandi")
                    islemler.Children.Add(Ui.SimgeButon("kapat", "Atamayı kaldır", () => Kaydet(() => Kaldir(app, sid))));
                isSatirlari.Add(new object[]
                {
                    Ui.Kalin((i + 1).ToString(Inv)),
                    Ur.Sec(Ur.Aralik, srv.Metin("planlanan_aralik"), "—"),
                    Ui.Dikey(2, Ui.Yatay(6, Ui.Kalin(srv.Metin("servis_no")), UrArayuz.DurumRozet(srv.Metin("durum"))),
                        Ui.Yazi(musteri?.Metin("ad_soyad") + " · " + srv.Metin("ilce"), false, 12.5, false, true),
                        Ui.Yazi(Ur.Sec(Ur.CihazTurleri, srv.Metin("cihaz_turu")) + " — " + CY.Veri.Tr.Kisalt(srv.Metin("ariza_tanimi"), 40), true, 11.5, false, true)),
                    islemler
                });
            }
            var iceri = Ui.Dikey(10,
                Ui.Tablo(new[] { new TabloSutunu("#"), new TabloSutunu("Saat"), new TabloSutunu("İş", false, "*", 160), new TabloSutunu("") },
                    isSatirlari, null, i => Gezgin.Ac("servis_kaydi", isler[i].Id), "Bu gün için iş yok.", true, null, false));
            // Route, list and message buttons appear only when the technician has jobs that day.
            if (isler.Count > 0)
            {
                var rota = new WrapPanel();
                // RotaLinkleri can return several links. The first is labelled "Rota", and later
                // ones are numbered, for example "Rota (2)".
                var rotaLinkleri = Ur.RotaLinkleri(linkler);
                for (var i = 0; i < rotaLinkleri.Count; i++)
                {
                    var link = rotaLinkleri[i];
                    rota.Children.Add(Ui.Buton("Rota" + (i > 0 ? " (" + (i + 1) + ")" : "") + " — Google Maps", "ikincil", "harita", () => Ileti.Baglanti(link)));
                }
                rota.Children.Add(Ui.Buton("Günlük liste", "hayalet", "yazdir", () => GunlukListe(app, t, tarih)));
                rota.Children.Add(Ui.Buton("Randevu mesajlarını kaydet", "hayalet", "onay", () => Kaydet(() => RandevuKaydet(app, tid, tarih)), "WhatsApp bağlantılarıyla gönderdiğiniz randevu bildirimlerini mesaj kaydına yazar"));
                foreach (var o in rota.Children) ((FrameworkElement)o).Margin = new Thickness(0, 0, 8, 6);
                iceri.Children.Add(rota);
            }
            // Colours the badge by load. With a capacity of 4, five jobs give red, four give
            // yellow and three give green.
            var kapasiteRengi = isler.Count > tekKapasite ? "kirmizi" : isler.Count == tekKapasite ? "sari" : "yesil";
            // The badge shows the technician's regions unless capacity is exceeded. The F-gas
            // check compares text ordinally, which matches date order only when fgaz_belge_bitis
            // is stored in the same yyyy-MM-dd form. A certificate ending on tarih itself still
            // counts as valid.
            kartlar.Add(Ui.Kart(iceri, t.Metin("ad_soyad") + " · " + isler.Count + " / " + tekKapasite,
                Ui.Yatay(6, Ui.Rozet(isler.Count > tekKapasite ? "Kapasite aşıldı" : CY.Veri.Tr.Kisalt(t.Metin("bolgeler"), 34), kapasiteRengi),
                    !t.Bos("fgaz_belge_bitis") && string.CompareOrdinal(t.Metin("fgaz_belge_bitis"), tarih) < 0 ? Ui.Rozet("F-gaz belgesi geçersiz", "kirmizi") : null)));
        }
        // Shows the cards two per row, or an empty-state card when there are no active
        // technicians.
        f.Children.Add(kartlar.Count > 0 ? Ui.Izgara(kartlar, 2, 16, 460)
            : Ui.Kart(Ui.Bos("Aktif teknisyen tanımlı değil.", "baret")));
        f.Children.Add(Ui.Ipucu("Rota bağlantısı, teknisyenin o günkü işlerinin adreslerini rota sırasıyla Google Maps çok duraklı yol tarifine aktarır (API anahtarı gerekmez; 10 duraktan fazlası ikinci bağlantıya bölünür). Rota optimizasyonu yapılmaz; sırayı ▲▼ ile belirleyin."));
        return new SayfaIcerigi(f) { Aksiyonlar = { Ui.Buton("Saha ekranı", "hayalet", "telefon", () => Gezgin.Sayfa("saha")) } };
    }

    /// <summary>Teknisyenin o günkü sırasında bir iş yukarı/aşağı.</summary>
    public static void Sira(Uygulama app, long tid, string tarih, long sid, bool yukari)
    {
        // Rereads the day in its current order and swaps the job with its neighbour. Then it
        // rewrites rota_sira as 1..n for every job in one transaction. For example, ids [7, 4, 9]
        // with 9 moved up become [7, 9, 4], stored as 1, 2, 3. If the job is not in the list or is
        // already at the edge, nothing is swapped, but the renumbering still runs.
        var ids = Gunluk(app, tid, tarih).Select(s => s.Id).ToList();
        var i = ids.IndexOf(sid);
        var j = i < 0 ? -1 : yukari ? i - 1 : i + 1;
        if (i >= 0 && j >= 0 && j < ids.Count) (ids[i], ids[j]) = (ids[j], ids[i]);
        app.Db.Islem(() => { for (var k = 0; k < ids.Count; k++) app.Db.Guncelle("servis_kaydi", new Kayit { ["rota_sira"] = k + 1 }, ids[k]); });
    }

    /// <summary>
    /// Clears the technician, date and rota_sira and sets the status back to "yeni", which returns
    /// the job to the unassigned table. A record that is missing, or past these statuses, only
    /// triggers the warning.
    /// </summary>
    public static void Kaldir(Uygulama app, long sid)
    {
        var rec = app.Bul("servis_kaydi", sid);
        if (rec != null && rec.Metin("durum") is "yeni" or "planlandi")
        {
            app.Kaydet("servis_kaydi", new Kayit { ["teknisyen_id"] = null, ["planlanan_tarih"] = null, ["rota_sira"] = null, ["durum"] = "yeni" }, sid);
            app.Bildir("bilgi", rec.Metin("servis_no") + " atanmamış işlere geri alındı.");
        }
        else app.Bildir("uyari", "Yalnız henüz yola çıkılmamış işlerin ataması kaldırılabilir.");
    }

    /// <summary>Planlanmış işlerin randevu bildirimlerini mesaj kaydına yazar (bugün aynı iş için yazılmışsa yenisini eklemez).</summary>
    public static int RandevuKaydet(Uygulama app, long tid, string tarih)
    {
        // Counts only newly written messages. It skips jobs that are not "planlandi" and jobs that
        // already match the randevu filter with the ":bugun" value. The count is reported after
        // the transaction, including when it is 0.
        var n = 0;
        app.Db.Islem(() =>
        {
            foreach (var srv in Gunluk(app, tid, tarih))
            {
                if (srv.Metin("durum") != "planlandi") continue;
                if (app.Say("mesaj_kaydi", new Kosul { ["servis_kaydi_id"] = srv.Id, ["sablon"] = "randevu", ["tarih >="] = ":bugun" }) > 0) continue;
                Ur.MesajYaz(app, "randevu", srv, "gonderildi");
                n++;
            }
        });
        app.Bildir("basari", n + " randevu bildirimi mesaj kayıtlarına yazıldı.");
        return n;
    }

    /// <summary>Teknisyenin günlük işlerini rota sırasıyla PDF belge olarak üretir (imza kutuları dahil).</summary>
    public static void GunlukListe(Uygulama app, Kayit tek, string tarih)
    {
        // Uses the same ordering as the technician's card, so the printed sequence matches the
        // route links.
        var isler = Gunluk(app, tek.Id, tarih);
        var b = BelgeServisi.Yazici(app, "Günlük iş ve rota listesi", tek.Metin("ad_soyad") + " · " + CY.Veri.Tr.TarihBicim(tarih), null,
            DateTime.ParseExact(tarih, "yyyy-MM-dd", Inv));
        b.Kutu("Teknisyen", k => k.TanimTablosu(new[]
        {
            ("Ad soyad", tek.Metin("ad_soyad")), ("Araç", tek.Metin("arac_plaka")),
            ("Gün", CY.Veri.Tr.TarihUzun(tarih, true)), ("İş sayısı", isler.Count.ToString(Inv))
        }));
        var satirlar = new List<IReadOnlyList<string>>();
        for (var i = 0; i < isler.Count; i++)
        {
            var srv = isler[i];
            var musteri = app.Bul("musteri", srv.Tam("musteri_id"));
            var cihaz = app.Bul("cihaz", srv.Tam("cihaz_id"));
            // Each row has eight cells, one per header. Data is escaped with BelgeBicim.Kacis,
            // while the added ** around servis_no and the line breaks are left as they are. The
            // last cell stays empty for handwritten notes.
            satirlar.Add(new[]
            {
                (i + 1).ToString(Inv), Ur.Sec(Ur.Aralik, srv.Metin("planlanan_aralik"), "—"),
                "**" + BelgeBicim.Kacis(srv.Metin("servis_no")) + "**\n" + BelgeBicim.Kacis(app.Goster("servis_kaydi", "garanti_kapsami", srv["garanti_kapsami"])),
                BelgeBicim.Kacis(musteri?.Metin("ad_soyad")) + "\n" + CY.Veri.Tr.TelefonBicim(musteri?.Metin("telefon")),
                BelgeBicim.Kacis(Ur.Adres(app, srv)),
                BelgeBicim.Kacis(Ur.CihazEtiket(app, cihaz)) + (cihaz != null && !cihaz.Bos("seri_no") ? "\nSN " + BelgeBicim.Kacis(cihaz.Metin("seri_no")) : ""),
                BelgeBicim.Kacis(CY.Veri.Tr.Kisalt(srv.Metin("ariza_tanimi"), 120)) + (srv.Bos("hata_kodu") ? "" : " (" + BelgeBicim.Kacis(srv.Metin("hata_kodu")) + ")"),
                ""
            });
        }
        // When there are no jobs, a single eight-cell placeholder row keeps the table shape
        // intact.
        if (satirlar.Count == 0) satirlar.Add(new[] { "", "", "Bu gün için planlanmış iş yok.", "", "", "", "", "" });
        // Gives one width per column, eight in all. The 30-unit row height leaves room for
        // handwriting in the last column.
        b.Tablo(new[] { "#", "Saat", "Servis", "Müşteri", "Adres", "Cihaz", "Arıza", "Not / imza" }, satirlar,
            genislik: new[] { 0.4f, 1.1f, 1.5f, 1.6f, 2.2f, 1.7f, 2.4f, 1.8f }, satirYuksekligi: 30);
        b.Imzalar("Teslim eden (operatör)", "Teknisyen");
        // Names the PDF from a slug of the technician's name plus the date.
        DisaAktar.Pdf(app, b, "gunluk-liste-" + CY.Veri.Tr.KisaAdYap(tek.Metin("ad_soyad"), "-") + "-" + tarih);
    }
}
