/*
 * Builds the quick-intake page. A search finds customers by phone, name or device fields, or a new
 * customer and device are added. A fault record is then opened for the chosen device, and a result
 * card suggests a technician to assign. Ciz reads the page parameters and chooses which cards to
 * draw. Every step forward goes through the local git function, which replaces all parameters and
 * redraws, so the only state kept between renders is b.Parametreler. Saves run inside
 * KayitIslemleri.Dene; on success the code calls Duyur, shows a Bildir message and moves on with
 * the new id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CY.Arayuz;
using CY.Veri;
using static CY.Arayuz.Ui;

namespace UstaRota
{
    /// <summary>Hızlı Kayıt — telefon, seri, servis etiketi, QR ya da ad ile aranır; bulunamazsa müşteri + cihaz tek akışta açılır; ardından arıza kaydı açılır ve atama önerilir.</summary>
    public static class HizliKayitSayfasi
    {
        /// <summary>
        /// Fixes the "yyyy-MM-dd" date strings and the score text so they do not depend on the
        /// user's culture settings.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Non-numeric or missing text gives 0, and 0 means "not set" in every parameter check in
        /// Ciz. This matches git, which never writes a 0 value.
        /// </summary>
        static long Sayi(string s) => Cevir.SayisalMi(Ur.Metin(s)) ? Cevir.Tam(Ur.Metin(s)) : 0;
        /// <summary>
        /// Turns each key/value pair into one selection option, keeping the source order.
        /// </summary>
        static IEnumerable<SecimOgesi> Ogeler(IEnumerable<KeyValuePair<string, string>> s) =>
            s.Select(kv => new SecimOgesi(kv.Key, kv.Value));

        public static object Ciz(Uygulama app, SayfaBaglami b)
        {
            // Parameters used by Ciz are q (search), cihaz or v+id (selected device), sonuc
            // (just-opened record) and yeni_cihaz (a customer id for adding a device).
            // DogrulamaKarti reads dno and dkod.
            var q = Ur.Metin(b.Al("q", string.Empty));
            var cihazId = Sayi(b.Al("cihaz", null));
            // The "id" parameter is used only when "cihaz" is absent and v is "cihaz", so an
            // explicit cihaz parameter takes precedence.
            if (cihazId == 0 && Ur.Metin(b.Al("v", string.Empty)) == "cihaz") cihazId = Sayi(b.Al("id", null));
            var sonuc = Sayi(b.Al("sonuc", null));
            var yeniCihaz = Sayi(b.Al("yeni_cihaz", null));
            var ustBar = Buton("Planlama", "hayalet", "takvim", () => Gezgin.Sayfa("planlama"));
            var sayfa = Dikey(16);

            // Arama çubuğu — her hâlükârda görünür.
            var arama = Metin(null, q, "Telefon, seri no, servis etiketi, cihaz no ya da ad");
            arama.Width = 420;
            // The query is trimmed. An empty query is dropped by git, which brings back the
            // recent-records view.
            var bul = Buton("Bul", "ana", "ara", () => git(new { q = arama.Deger.Trim() }));
            arama.Kutu.KeyDown += (s, e) =>
            {
                // Pressing Enter in the search box does the same as the Bul button.
                if (e.Key == Key.Enter) git(new { q = arama.Deger.Trim() });
            };
            sayfa.Children.Add(Kart(Yatay(10, arama, bul)));

            // Servis kaydı açıldıktan sonra özeti ve atama önerisi gösterilir.
            if (sonuc != 0 && app.Bul("servis_kaydi", sonuc) is Kayit sk)
                sayfa.Children.Add(SonucKarti(app, sk, q));

            // With a selected device the page shows only the search bar, an optional result card
            // and the device form. The early return skips the search results, the new-customer
            // card, the recent list and the verification card.
            if (cihazId != 0 && app.Bul("cihaz", cihazId) is Kayit cihaz)
            {
                CihazFormu(app, b, sayfa, cihaz, q, git);
                return new SayfaIcerigi(sayfa) { Aksiyonlar = { ustBar } };
            }

            // Arama: telefon (son 10 hane), ad, seri no, QR etiket ve cihaz no ile; en çok 10 müşteri kartı.
            var bulunan = new List<Kayit>(); var bulunanIdler = new HashSet<long>();
            // All search steps run only for a non-empty query. Customers are collected in order:
            // phone matches, then name matches, then owners of matching devices.
            if (q.Length > 0)
            {
                // Keeps only the digits. Example: "+90 532 123 45 67" becomes "905321234567" (12
                // digits), then its last 10 digits "5321234567", so a country prefix does not
                // block a match.
                var n = Regex.Replace(q, @"\D+", string.Empty);
                if (n.Length >= 10) n = n.Substring(n.Length - 10);
                // Phone fields are searched only when the query holds at least 4 digits. A purely
                // alphabetic or very short numeric query never searches telefon or telefon2.
                if (n.Length >= 4)
                    foreach (var alan in new[] { "telefon", "telefon2" })
                        foreach (var m in app.Listele("musteri", new Kosul { [alan + " ara"] = n }, order: "ad_soyad ASC", limit: 20)) ekle(m);
                // The name search uses the full, untrimmed-of-symbols query, not the digit string.
                foreach (var m in app.Listele("musteri", new Kosul { ["ad_soyad ara"] = q }, order: "ad_soyad ASC", limit: 20)) ekle(m);
                // MusteriKarti checks each device id against this set to bold the devices that
                // matched the query.
                var eslesenCihazlar = new HashSet<long>();
                // Each device matching by serial, QR label or device number is marked for
                // highlighting, whether or not its owner was already found.
                foreach (var alan in new[] { "seri_no", "qr_etiket_no", "cihaz_no" })
                    foreach (var c in app.Listele("cihaz", new Kosul { [alan + " ara"] = q }, order: "id DESC", limit: 20))
                    {
                        eslesenCihazlar.Add(c.Id);
                        // Checking bulunanIdler first avoids loading a customer who is already in
                        // the list; ekle would drop the duplicate anyway.
                        if (!bulunanIdler.Contains(c.Tam("musteri_id")) && app.Bul("musteri", c.Tam("musteri_id")) is Kayit cMu) ekle(cMu);
                    }
                // Up to 20 rows per query across six queries can be collected, but at most the
                // first 10 customers get a card.
                foreach (var m in bulunan.Take(10))
                    sayfa.Children.Add(MusteriKarti(app, m, q, eslesenCihazlar, git));
                // Shown only when none of the six queries matched anything.
                if (bulunan.Count == 0)
                    sayfa.Children.Add(Kart(Bos("\"" + q + "\" ile eşleşen müşteri ya da cihaz bulunamadı. Aşağıdan yeni müşteri ve cihaz ekleyin.", "ara")));
            }

            // Bulunamadıysa ya da arama yoksa: yeni müşteri + cihaz ekleme akışı.
            var yeni = yeniCihaz != 0 ? app.Bul("musteri", yeniCihaz) : null;
            // The yeni_cihaz parameter holds a customer id. Since && binds tighter than ||, the
            // form starts open when a customer was given, or when a non-empty search found
            // nothing. An empty query with no customer leaves it collapsed.
            sayfa.Children.Add(YeniMusteriKarti(app, yeni, q, yeni != null || q.Length > 0 && bulunan.Count == 0, git));

            // Arama yoksa: son açılan kayıtlar.
            if (q.Length == 0 && sonuc == 0)
            {
                // Shown only on the bare page, with no query and no result card: the 8 most
                // recently created records.
                var son = app.Listele("servis_kaydi", new Kosul(), order: "kayit_tarihi DESC", limit: 8);
                var sonHucre = son.Select(s => new object[]
                {
                    Kalin(s.Metin("servis_no")), Tr.TarihSaatBicim(s["kayit_tarihi"]),
                    app.GorunumAdi("musteri", s.Tam("musteri_id")),
                    Ur.Sec(Ur.CihazTurleri, s.Metin("cihaz_turu"), string.Empty),
                    SecimRozeti(app, "servis_kaydi", "oncelik", s["oncelik"]), UrArayuz.DurumRozet(s.Metin("durum"))
                }).ToList();
                // Row index i points back into son, because the cells were built from son in the
                // same order.
                sayfa.Children.Add(Kart(Tablo(new TabloSutunu[]
                {
                    new TabloSutunu("Servis"), new TabloSutunu("Kayıt"), "Müşteri", "Cihaz",
                    new TabloSutunu("Öncelik"), new TabloSutunu("Durum")
                }, sonHucre, null, i => Gezgin.Ac("servis_kaydi", son[i].Id), "Henüz servis kaydı yok."), "Son açılan kayıtlar"));
            }

            // Doğrulama: müşteri "bu fiş sizden miydi" diye sorunca.
            sayfa.Children.Add(DogrulamaKarti(app, b));

            return new SayfaIcerigi(sayfa) { Aksiyonlar = { ustBar } };

            // Clears every parameter before copying in the new ones. Any value not passed, such as
            // dno/dkod or the search text, is dropped. Example: git(new { cihaz = 5, q = "" })
            // leaves only cihaz=5.
            void git(object p)
            {
                b.Parametreler.Clear();
                var sozluk = Gezgin.MetinSozlugu(p);
                if (sozluk != null)
                    foreach (var (ad, deger) in sozluk)
                        if (!string.IsNullOrEmpty(deger) && deger != "0") b.Parametreler[ad] = deger;
                b.Yenile();
            }

            void ekle(Kayit m)
            {
                // HashSet.Add returns false for an id already seen, so each customer is listed
                // once, at its first-found position.
                if (bulunanIdler.Add(m.Id)) bulunan.Add(m);
            }
        }

        /// <summary>Yeni açılan kaydın özeti, "kaydınız alındı" mesajı ve atama önerisi.</summary>
        static UIElement SonucKarti(Uygulama app, Kayit s, string q)
        {
            var mu = app.Bul("musteri", s.Tam("musteri_id"));
            // Prefers the text of the newest logged "kayit_alindi" message for this record. Only
            // when none exists is a fresh text built from the template.
            var mesaj = app.Db.DegerMetin("SELECT `mesaj_metni` FROM `mesaj_kaydi` WHERE `servis_kaydi_id` = ? AND `sablon` = 'kayit_alindi' ORDER BY `id` DESC LIMIT 1", s.Id);
            // When Ur.Wa gives null, no WhatsApp button is added further down.
            var wa = Ur.Wa(mu?.MetinVeyaNull("telefon"), mesaj ?? Ur.MesajMetni(app, "kayit_alindi", s));
            // Suggests today only if it is before 15:00 and today is a business day; otherwise the
            // next business day after today. Example: any time on a non-business day, or 16:00 on
            // a business day, both give Ur.IsGunuEkle(today, 1).
            var tarihOneri = Saat.Simdi.Hour < 15 && Ur.IsGunuMu(app, Tr.Bugun()) ? Tr.Bugun() : Ur.IsGunuEkle(app, Tr.Bugun(), 1);
            // Only the first three suggestions returned by Ur.AtamaOner are shown, in its order.
            var oneriler = Ur.AtamaOner(app, s, tarihOneri).Take(3).ToList();
            var oneriHucre = oneriler.Select(o =>
            {
                var t = o.Teknisyen;
                // Each suggestion row gets its own date picker seeded from tarihOneri. ParseExact
                // requires that string to be exactly in "yyyy-MM-dd" form.
                var tarih = Ui.Tarih(default, DateTime.ParseExact(tarihOneri, "yyyy-MM-dd", Inv));
                tarih.Width = 140;
                // The slot picker starts at the record's current planned slot, if it has one.
                var aralik = Ui.Secim(default, Ogeler(Ur.Aralik), s.MetinVeyaNull("planlanan_aralik"), "Saat");
                aralik.Width = 130;
                // A suggestion with an Engel still gets a working button; only its style changes
                // from primary to secondary.
                var atamaBtn = Buton("Ata", o.Engel == null ? "ana" : "ikincil", "onay", () =>
                {
                    // If the operator cleared the date picker, today is used.
                    var gun = tarih.Deger?.ToString("yyyy-MM-dd", Inv) ?? Tr.Bugun();
                    // Updates the existing record (id s.Id). It sets technician, date, slot, and
                    // rota_sira as the next sequence number for that technician on that day. Only
                    // a successful save leads to the announcement and the jump to the planning
                    // page for that date.
                    if (KayitIslemleri.Dene(app, () => app.Kaydet("servis_kaydi", new Kayit { ["teknisyen_id"] = t.Id, ["planlanan_tarih"] = gun, ["planlanan_aralik"] = aralik.SeciliDeger, ["rota_sira"] = Ur.SonrakiSira(app, t.Id, gun) }, s.Id)))
                    {
                        KayitIslemleri.Duyur("servis_kaydi", s.Id);
                        app.Bildir("basari", "İş " + app.GorunumAdi("teknisyen", t.Id) + " adlı teknisyene " + Tr.TarihBicim(gun) + " için atandı.");
                        Gezgin.Sayfa("planlama", new { tarih = gun });
                    }
                });
                // The badge colour comes from the score: 70 and up is green, 40–69 yellow, below
                // 40 gray. For example, 55 gives "sari". Load is shown as "Yuk / Kapasite", and an
                // empty notes list shows "uygun".
                return new object[] { t.Metin("ad_soyad"), Ui.Rozet(o.Skor.ToString(Inv), o.Skor >= 70 ? "yesil" : o.Skor >= 40 ? "sari" : "gri"), o.Yuk + " / " + o.Kapasite, o.Notlar.Count > 0 ? string.Join(", ", o.Notlar) : "uygun", Yatay(6, tarih, aralik, atamaBtn) };
            }).ToList();

            var k = Dikey(12,
                TanimListesi(
                    ("Servis no", Ui.Baglanti(s.Metin("servis_no"), () => Gezgin.Ac("servis_kaydi", s.Id))),
                    ("Müşteri", mu?.Metin("ad_soyad") + " · " + Tr.TelefonBicim(mu?.Metin("telefon"))),
                    ("Garanti kapsamı", Ui.SecimRozeti(app, "servis_kaydi", "garanti_kapsami", s["garanti_kapsami"])),
                    ("Azami tamir bitişi", Tr.TarihBicim(s["azami_bitis"]) + " (" + app.SektorAyarTam("azami_is_gunu", 20) + " iş günü kuralı)")));
            if (wa != null)
            {
                var mesajBtn = Buton("\"Kaydınız alındı\" mesajını WhatsApp ile gönder", "basari", "whatsapp", () => Ileti.Baglanti(wa));
                mesajBtn.HorizontalAlignment = HorizontalAlignment.Left;
                k.Children.Add(mesajBtn);
            }
            k.Children.Add(Ui.UstBaslik("Atama önerisi"));
            k.Children.Add(Ui.Tablo(new TabloSutunu[]
            {
                "Teknisyen", new TabloSutunu("Skor"), new TabloSutunu("Yük"), "Not", new TabloSutunu(string.Empty),
            }, oneriHucre, null, null, "Aktif teknisyen yok."));
            k.Children.Add(Ui.Ipucu("Skor: uzmanlık 40 + bölge 30 + o günkü boş kapasite 20 + cihaza son bakan 10. Gazlı klima montajı / gaz dolumunda F-gaz belgesi, kombi ilk çalıştırmada doğalgaz sertifikası geçersiz olan teknisyenin skoru 0'dır."));
            return Kart(k, "Kayıt açıldı");
        }

        /// <summary>Seçili cihazın özeti, uyarıları ve son servisleri; altında arıza kaydı formu.</summary>
        static void CihazFormu(Uygulama app, SayfaBaglami b, Yigin govde, Kayit c, string q, Action<object> git)
        {
            var cihazId = c.Id;
            var mu = app.Bul("musteri", c.Tam("musteri_id"));
            var marka = c.Bos("marka_id") ? null : app.Bul("marka", c.Tam("marka_id"));
            // The warranty suggestion drives the rest of the form. Mesaj and Renk form the first
            // warning, Kapsam is the default coverage, and Yonlendirme adds the consent checkbox
            // and sets the flag that is saved.
            var oneri = Ur.GarantiOner(app, c, marka, null);

            var cihazBilgisi = Dikey(10);
            // Captured for the link lambda; 0 when the device has no customer record.
            var mid = mu?.Id ?? 0;
            cihazBilgisi.Children.Add(TanimListesi(
                ("Müşteri", Yatay(6, Ui.Baglanti(mu?.Metin("ad_soyad") ?? string.Empty, () => Gezgin.Ac("musteri", mid)), Ui.Yazi("· " + Tr.TelefonBicim(mu?.Metin("telefon")), false, 13, false, false))),
                ("Adres", Ur.Adres(app, new Kayit { ["cihaz_id"] = cihazId, ["musteri_id"] = c["musteri_id"] })),
                ("Cihaz", Yatay(6, Ui.Baglanti(c.Metin("cihaz_no") + " · " + Ur.CihazEtiket(app, c), () => Gezgin.Ac("cihaz", cihazId)), Ui.Yazi(!c.Bos("seri_no") ? "· SN " + c.Metin("seri_no") : string.Empty, false, 13, false, false))),
                ("Garanti", Yatay(6, Ui.SecimRozeti(app, "cihaz", "garanti_durumu", Ur.GarantiDurumu(c)),
                    Ui.Yazi(!c.Bos("garanti_bitis") ? "bitiş " + Tr.TarihBicim(c["garanti_bitis"]) : string.Empty, false, 13, false, false)))));
            // The warranty message is added on every render, even when there are no other
            // warnings.
            cihazBilgisi.Children.Add(Ui.Uyari(oneri.Mesaj, oneri.Renk));
            if (mu != null && !mu.Bos("kara_liste")) cihazBilgisi.Children.Add(Ui.Uyari("Müşteri kara listede. Kayıt açmadan önce yöneticiye danışın.", "hata"));

            // Aynı cihazda açık iş varsa mükerrer kayıt uyarısı.
            var acikServis = app.Listele("servis_kaydi", new Kosul { ["cihaz_id"] = cihazId, ["durum"] = Ur.Acik }, order: "kayit_tarihi DESC", limit: 5);
            // Lists up to five open records (status in Ur.Acik), newest first, with their status
            // labels.
            if (acikServis.Count > 0)
                cihazBilgisi.Children.Add(Ui.Uyari("Bu cihazda açık iş var: " + string.Join(", ", acikServis.Select(s => s.Metin("servis_no") + " (" + Ur.Sec(Ur.ServisDurum, s.Metin("durum"), s.Metin("durum")) + ")")) + ". Mükerrer kayıt açmayın; gerekiyorsa mevcut kaydı güncelleyin.", "uyari"));

            // Geri dönüş: yeni kayıt önceki işe bağlanır.
            if (Ur.GeriDonusBul(app, cihazId, Tr.Bugun(), 0) is Kayit onceki)
                cihazBilgisi.Children.Add(Ui.Uyari("Geri dönüş: bu cihaza " + Tr.TarihBicim(onceki["teslim_tarihi"]) + " tarihinde " + onceki.Metin("servis_no") + " ile servis verildi. Yeni kayıt önceki işe bağlanacak." + (Ur.IscilikGarantisinde(app, onceki, Tr.Bugun()) ? " İşçilik garantisi içinde: işçilik ücretsiz önerilir." : string.Empty), "uyari"));

            // Değişim/iade riski — garanti içindeki cihazda arıza sayısı eşiğe yaklaştıysa uyarı.
            long degEsik = app.SektorAyarTam("degisim_esigi", 4);
            // The fault count is compared with the degisim_esigi setting (default 4).
            long arizaSay = Ur.ArizaSayisi(app, cihazId);
            // Warns once the count is within one of the threshold, and only for a device under
            // official warranty. With the default 4, the warning starts at 3 faults. A threshold
            // of 0 or less turns it off.
            if (Ur.ResmiGarantide(c, null) && degEsik > 0 && arizaSay >= degEsik - 1)
                cihazBilgisi.Children.Add(Ui.Uyari("Garanti içindeki bu cihazda son 12 ayda " + arizaSay + " arıza kaydı var; yeni arızayla değişim / iade hakkı doğabilir.", "hata"));

            // The last three records of this device. The note column prefers the work done and
            // falls back to the fault description, cut to 70 characters.
            var son = app.Listele("servis_kaydi", new Kosul { ["cihaz_id"] = cihazId }, order: "kayit_tarihi DESC", limit: 3);
            if (son.Count > 0)
            {
                cihazBilgisi.Children.Add(Ui.UstBaslik("Son servisler"));
                var sonHucre = son.Select(s => new object[] { Kalin(s.Metin("servis_no")), Tr.TarihBicim(s["kayit_tarihi"]), app.Goster("servis_kaydi", "servis_tipi", s["servis_tipi"]), UrArayuz.DurumRozet(s.Metin("durum")), Tr.Kisalt(!s.Bos("yapilan_islem") ? s.Metin("yapilan_islem") : s.Metin("ariza_tanimi"), 70) }).ToList();
                cihazBilgisi.Children.Add(Ui.Tablo(new TabloSutunu[]
                {
                    new TabloSutunu("Servis"), new TabloSutunu("Tarih"), new TabloSutunu("Tip"), new TabloSutunu("Durum"), "Not"
                }, sonHucre, null, i => Gezgin.Ac("servis_kaydi", son[i].Id), "Kayıt bulunamadı."));
            }

            // "Başka cihaz" returns to the search that led here, or, when there was none, searches
            // the customer's phone.
            var baskaTel = q.Length > 0 ? q : mu?.Metin("telefon") ?? string.Empty;
            govde.Children.Add(Kart(cihazBilgisi, "Seçili cihaz",
                Buton("Başka cihaz", "hayalet", "geri", () => git(new { q = baskaTel }))));

            // Servis tipi, Öncelik and Servis yeri start at fixed defaults. Garanti kapsamı starts
            // at the suggested coverage, and Arıza and saat start empty.
            var servisTipi = Ui.Secim("Servis tipi", Ogeler(Ur.Secenekler(app, "servis_kaydi", "servis_tipi")), "ariza");
            var arizaKodu = Ui.Secim("Arıza", Ogeler(Ur.Ariza), null, "Seçiniz…");
            var hataKodu = Ui.Metin("Cihaz hata kodu", null, "ör. F28, E10");
            var oncelik = Ui.Secim("Öncelik", Ogeler(Ur.Secenekler(app, "servis_kaydi", "oncelik")), "normal");
            var kapsam = Ui.Secim("Garanti kapsamı", Ogeler(Ur.Secenekler(app, "servis_kaydi", "garanti_kapsami")), oneri.Kapsam);
            var kaynak = Ui.Secim("Çağrı kaynağı", Ogeler(Ur.Secenekler(app, "servis_kaydi", "kaynak")), "telefon");
            var aralik = Ui.Secim("Tercih edilen saat", Ogeler(Ur.Aralik), null, "Fark etmez");
            var yer = Ui.Secim("Servis yeri", Ogeler(Ur.Secenekler(app, "servis_kaydi", "servis_yeri")), "yerinde");
            var cagriNo = Ui.Metin("Üretici çağrı no (garanti içi)");
            var tanim = Ui.UzunMetin("Müşteri beyanı / arıza tanımı", null, null, true);
            var onay = Ui.OnayKutusu("Müşteriye ücretsiz onarım için yetkili servise başvurabileceği bildirildi; ücretli onarımı kabul etti");
            var alanlar = new List<(UIElement, AlanGenisligi)>
            {
                (servisTipi, AlanGenisligi.Ucte), (arizaKodu, AlanGenisligi.Ucte), (hataKodu, AlanGenisligi.Ucte),
                (oncelik, AlanGenisligi.Ucte), (kapsam, AlanGenisligi.Ucte), (kaynak, AlanGenisligi.Ucte), (aralik, AlanGenisligi.Ucte),
                (yer, AlanGenisligi.Ucte), (cagriNo, AlanGenisligi.Ucte),
                (tanim, AlanGenisligi.Tam)
            };
            // The consent checkbox is shown only when the warranty suggestion asks for a redirect
            // notice.
            if (oneri.Yonlendirme) alanlar.Add((onay, AlanGenisligi.Tam));
            var kaydet = Buton("Arıza kaydını aç", "ana", "kaydet", () =>
            {
                var v = new Kayit { ["cihaz_id"] = cihazId };
                // Empty single-choice fields fall back to the same defaults the pickers start
                // with. Optional fields (ariza_kodu, garanti_kapsami, planlanan_aralik) are stored
                // as null when left empty.
                v["servis_tipi"] = servisTipi.SeciliDeger is { Length: > 0 } st ? st : "ariza";
                v["ariza_kodu"] = string.IsNullOrEmpty(arizaKodu.SeciliDeger) ? null : arizaKodu.SeciliDeger;
                v["hata_kodu"] = hataKodu.Deger.Trim();
                v["ariza_tanimi"] = tanim.Deger.Trim();
                v["oncelik"] = oncelik.SeciliDeger is { Length: > 0 } op ? op : "normal";
                v["kaynak"] = kaynak.SeciliDeger is { Length: > 0 } k ? k : "telefon";
                v["garanti_kapsami"] = string.IsNullOrEmpty(kapsam.SeciliDeger) ? null : kapsam.SeciliDeger;
                // Stored as 1 only when the redirect applies and the box is ticked. A ticked box
                // that is not shown cannot count.
                v["yonlendirme_bilgisi"] = oneri.Yonlendirme && onay.Deger ? 1 : 0;
                v["uretici_cagri_no"] = cagriNo.Deger.Trim();
                v["planlanan_aralik"] = string.IsNullOrEmpty(aralik.SeciliDeger) ? null : aralik.SeciliDeger;
                v["servis_yeri"] = yer.SeciliDeger is { Length: > 0 } y ? y : "yerinde";
                var gazKokusu = v.Metin("ariza_kodu") == "gaz_kokusu";
                // The gas-smell fault overrides whatever priority the operator picked.
                if (gazKokusu) v["oncelik"] = "cok_acil";

                long id = 0;
                // The record and its "kayit_alindi" message are written inside one app.Db.Islem
                // call. The message needs the new id, so it must come after Kaydet. On failure
                // Dene returns false and the form stays as filled in.
                if (!KayitIslemleri.Dene(app, () => app.Db.Islem(() =>
                {
                    id = app.Kaydet("servis_kaydi", v);
                    Ur.MesajYaz(app, "kayit_alindi", app.Bul("servis_kaydi", id), "hazirlandi", null);
                })))
                    return;
                // Reloaded so that fields set during the save but not present in v, such as
                // servis_no and geri_donus, can be read.
                var s = app.Bul("servis_kaydi", id);
                KayitIslemleri.Duyur("servis_kaydi", id);
                app.Bildir("basari", s.Metin("servis_no") + " numaralı servis kaydı açıldı. Müşteriye \"kaydınız alındı\" mesajını gönderip teknisyen atayın.");
                if (gazKokusu)
                    app.Bildir("uyari", "Gaz kokusu bildirimi: müşteriye gaz vanasını kapatmasını, elektrik düğmelerine dokunmadan ortamı havalandırmasını ve 187 Doğalgaz Acil hattını aramasını söyleyin.");
                if (!s.Bos("geri_donus"))
                    app.Bildir("uyari", "Bu kayıt aynı cihazdaki önceki işe \"geri dönüş\" olarak bağlandı.");
                // Only sonuc is passed, so the device form closes. The next render shows the
                // result card with the assignment suggestions, the closed new-customer card and
                // the verification card.
                git(new { sonuc = id });
            });
            kaydet.HorizontalAlignment = HorizontalAlignment.Left;
            govde.Children.Add(Kart(Dikey(12,
                Form(alanlar.ToArray()),
                Ui.Uyari("\"Gaz kokusu var\" seçilirse kayıt çok acil açılır; müşteriyi önce 187 Doğalgaz Acil hattına yönlendirin.", "bilgi"),
                kaydet), "Arıza bilgileri"));
        }

        /// <summary>Eşleşen müşteri kartı — cihazları, son servisleri ve açık iş sayısıyla.</summary>
        static UIElement MusteriKarti(Uygulama app, Kayit mu, string q, HashSet<long> isaretli, Action<object> git)
        {
            // All devices of the customer, oldest id first.
            var cihazlar = app.Listele("cihaz", new Kosul { ["musteri_id"] = mu.Id }, order: "id ASC");
            var cihazSatirlari = cihazlar.Select(c =>
            {
                // Two extra queries run per device: the newest record, and a count of open
                // records.
                var son = app.Db.Satir("SELECT `servis_no`, `kayit_tarihi`, `durum` FROM `servis_kaydi` WHERE `cihaz_id` = ? ORDER BY `kayit_tarihi` DESC LIMIT 1", c.Id);
                var acikSayi = app.Say("servis_kaydi", new Kosul { ["cihaz_id"] = c.Id, ["durum"] = Ur.Acik });
                // Copied for the button lambda so each row opens its own device.
                var cid = c.Id;
                return new object[]
                {
                    isaretli.Contains(c.Id) ? Kalin(c.Metin("cihaz_no")) : Ui.Yazi(c.Metin("cihaz_no"), false),
                    IkiSatir(Ur.CihazEtiket(app, c), !c.Bos("seri_no") ? "SN " + c.Metin("seri_no") : null),
                    Ui.SecimRozeti(app, "cihaz", "garanti_durumu", Ur.GarantiDurumu(c)),
                    son == null ? Ui.Yazi("—", true, 13, false, true) :
                        Yatay(6, Ui.Yazi(Tr.TarihBicim(son["kayit_tarihi"]), false, 13, false, false), UrArayuz.DurumRozet(son.Metin("durum"))),
                    acikSayi > 0 ? Ui.Rozet(acikSayi + " açık iş", "turuncu") : null,
                    Buton("Arıza kaydı aç", "ana", "ekle", () => git(new { cihaz = cid, q }))
                };
            }).ToList();

            var baslik = mu.Metin("ad_soyad") + " · " + Tr.TelefonBicim(mu.Metin("telefon")) + (!mu.Bos("ilce") ? " · " + mu.Metin("ilce") : string.Empty);
            // The balance warning shows only above 0.009, so sub-kuruş remainders are ignored
            // while 0.01 and above are shown.
            var bakiye = Ur.MusteriBakiye(app, mu.Id);
            var mid = mu.Id;
            var sagUst = Ui.Yatay(6,
                Buton("Kart", "hayalet", "kullanici", () => Gezgin.Ac("musteri", mid)),
                Buton("Yeni cihaz", "hayalet", "ekle", () => git(new { q, yeni_cihaz = mid })));
            var icerik = Dikey(10);
            if (bakiye > 0.009m) icerik.Children.Add(Ui.Uyari("Açık bakiye: " + Tr.ParaBicim(bakiye, "₺"), "uyari"));
            if (!mu.Bos("kara_liste")) icerik.Children.Add(Ui.Uyari("Kara listede.", "hata"));
            // Row index r points into cihazlar, in the same order as cihazSatirlari.
            icerik.Children.Add(Ui.Tablo(new[]
            {
                new TabloSutunu("Cihaz"), new TabloSutunu("Tür / marka / model", false, "2*"), new TabloSutunu("Garanti"),
                new TabloSutunu("Son servis", false, "1.5*"), new TabloSutunu(string.Empty), new TabloSutunu(string.Empty),
            }, cihazSatirlari, null, r => Gezgin.Ac("cihaz", cihazlar[r].Id), "Kayıtlı cihaz yok; \"Yeni cihaz\" ile ekleyin."));
            return Kart(icerik, baslik, sagUst);
        }

        /// <summary>Yeni müşteri + cihaz ya da mevcut müşteriye yeni cihaz ekleme formu; açık ya da kapalı başlar, düğmeyle açılıp gizlenir.</summary>
        static UIElement YeniMusteriKarti(Uygulama app, Kayit mevcut, string q, bool acik, Action<object> git)
        {
            // The query prefills the phone field only if it has 7 or more characters, all digits,
            // spaces, +, ( ) or -. Example: "0532 123 45 67" is used, "Ahmet" gives an empty
            // field.
            var tel = Regex.IsMatch(q, @"^[\d\s\+\(\)\-]{7,}$") ? q : string.Empty;
            // Brand options use the id as value and mark authorised-service brands with
            // "(yetkili)".
            var markalar = app.Listele("marka", new Kosul(), order: "ad ASC").Select(mk => new SecimOgesi(mk.Id.ToString(Inv), mk.Metin("ad") + (mk.Metin("yetki_durumu") == "yetkili_servis" ? " (yetkili)" : string.Empty)));
            var tur = Ui.Secim("Müşteri türü", Ogeler(Ur.Secenekler(app, "musteri", "tur")), "bireysel");
            var ad = Ui.Metin("Ad soyad / ünvan", null, null, true);
            var telF = Ui.Metin("Telefon", tel, null, true);
            var ilce = Ui.Metin("İlçe");
            var mahalle = Ui.Metin("Mahalle");
            var adres = Ui.Metin("Açık adres");
            var kvkk = Ui.OnayKutusu("KVKK aydınlatma metni okundu");
            var iys = Ui.OnayKutusu("Bakım kampanyası gibi ticari iletilere onay verdi (İYS)");
            var cihazTuru = Ui.Secim("Cihaz türü", Ogeler(Ur.CihazTurleri), "kombi");
            var marka = Ui.Secim("Marka", markalar, null, "Seçiniz…", true);
            var model = Ui.Metin("Model");
            var seri = Ui.Metin("Seri no");
            var satin = Ui.Tarih("Satın alma tarihi (garanti için)");
            var yer = Ui.Metin("Bulunduğu yer");
            var form = new List<(UIElement, AlanGenisligi)>();
            // Customer fields appear only when adding a whole new customer; for an existing one
            // only the device fields are shown.
            if (mevcut == null)
                form.AddRange(new (UIElement, AlanGenisligi)[] { (tur, AlanGenisligi.Ucte), (ad, AlanGenisligi.Ucte), (telF, AlanGenisligi.Ucte), (ilce, AlanGenisligi.Ucte), (mahalle, AlanGenisligi.Ucte), (adres, AlanGenisligi.Ucte), (kvkk, AlanGenisligi.Tam), (iys, AlanGenisligi.Tam) });
            form.AddRange(new (UIElement, AlanGenisligi)[] { (cihazTuru, AlanGenisligi.Ucte), (marka, AlanGenisligi.Ucte), (model, AlanGenisligi.Ucte), (seri, AlanGenisligi.Ucte), (satin, AlanGenisligi.Ucte), (yer, AlanGenisligi.Ucte) });
            var kaydet = Buton(mevcut != null ? "Cihazı ekle ve devam et" : "Müşteri ve cihazı kaydet", "ana", "kaydet", () =>
            {
                long cid = 0;
                // The customer (when needed) and the device are saved inside one app.Db.Islem
                // call. The device is linked to either the existing customer's id or the id just
                // created.
                if (!KayitIslemleri.Dene(app, () => app.Db.Islem(() =>
                {
                    var mid = mevcut?.Id ?? 0;
                    if (mid == 0)
                        mid = app.Kaydet("musteri", new Kayit
                        {
                            ["tur"] = tur.SeciliDeger is { Length: > 0 } mt ? mt : "bireysel",
                            ["ad_soyad"] = ad.Deger.Trim(), ["telefon"] = telF.Deger.Trim(),
                            ["ilce"] = ilce.Deger.Trim(), ["mahalle"] = mahalle.Deger.Trim(), ["adres"] = adres.Deger.Trim(),
                            ["kaynak"] = "telefon", ["kvkk_onay"] = kvkk.Deger ? 1 : 0, ["iys_onay"] = iys.Deger ? 1 : 0,
                        });
                    // A marka value that converts to 0 means no brand and is stored as null. A
                    // purchase date left empty is also stored as null.
                    var mk = CY.Veri.Cevir.Tam(marka.SeciliDeger);
                    cid = app.Kaydet("cihaz", new Kayit
                    {
                        ["musteri_id"] = mid, ["cihaz_turu"] = cihazTuru.SeciliDeger, ["marka_id"] = mk != 0 ? mk : null,
                        ["model"] = model.Deger.Trim(), ["seri_no"] = seri.Deger.Trim(), ["satin_alma_tarihi"] = satin.Deger?.ToString("yyyy-MM-dd", Inv),
                        ["bulundugu_yer"] = yer.Deger.Trim(),
                    });
                })))
                    return;
                KayitIslemleri.Duyur("cihaz", cid);
                app.Bildir("basari", "Cihaz kaydedildi. Şimdi arıza bilgilerini girin.");
                // Only cihaz is passed, so the search query is dropped and the page opens the
                // fault form for the new device.
                git(new { cihaz = cid });
            });
            kaydet.HorizontalAlignment = HorizontalAlignment.Left;
            var icerik = Dikey(12);
            if (mevcut != null) icerik.Children.Add(Ui.Uyari("Cihaz eklenecek müşteri: " + mevcut.Metin("ad_soyad"), "bilgi"));
            icerik.Children.Add(Ui.Form(form.ToArray()));
            icerik.Children.Add(kaydet);
            // The open/closed state is not kept in the parameters. Every redraw resets it to acik,
            // whatever the toggle did.
            icerik.Visibility = acik ? Visibility.Visible : Visibility.Collapsed;
            var ustAc = Ui.Buton("Formu aç / gizle", "hayalet", "asagi", () =>
            {
                icerik.Visibility = icerik.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            });
            return Kart(icerik, mevcut != null ? "Yeni cihaz" : "Yeni müşteri ve cihaz", ustAc);
        }

        /// <summary>Servis fişi doğrulama — fiş no ve doğrulama kodu ile teslim edilmiş işin fişi kontrol edilir.</summary>
        static UIElement DogrulamaKarti(Uygulama app, SayfaBaglami b)
        {
            // Both values come from the parameters, so after a redraw the boxes keep what was
            // typed and the result shows under them.
            var dno = Ur.Metin(b.Al("dno", string.Empty));
            var dkod = Ur.Metin(b.Al("dkod", string.Empty));
            var no = Metin(null, dno, "Fiş no (SF-2026-00012)");
            no.Width = 220;
            var kod = Metin(null, dkod, "Doğrulama kodu");
            kod.Width = 180;
            kod.Kutu.KeyDown += (s, e) =>
            {
                // Pressing Enter in the code box runs the same check as the button.
                if (e.Key == Key.Enter) dogrula();
            };
            var k = Dikey(10, Yatay(10, no, kod, Buton("Doğrula", "ikincil", "kalkan", dogrula)));
            // A check runs only when at least one of the two values is non-empty. A null from
            // Ur.FisDogrula shows the failure warning.
            if (dno.Length > 0 || dkod.Length > 0)
            {
                var f = Ur.FisDogrula(app, dno, dkod);
                if (f != null)
                {
                    var mu = app.Bul("musteri", f.Tam("musteri_id"));
                    // The customer's name is passed through Ur.Maskele before display, and the
                    // work text is cut to 160 characters.
                    k.Children.Add(Ui.Uyari("Fiş geçerli: " + f.Metin("servis_no") + " · " + Tr.TarihBicim(f["teslim_tarihi"]) + " · " + Ur.Sec(Ur.CihazTurleri, f.Metin("cihaz_turu"), string.Empty) + " " + (!f.Bos("marka_id") ? app.GorunumAdi("marka", f.Tam("marka_id")) : string.Empty) + " · " + Tr.ParaBicim(f["genel_toplam"], "₺") + " · Müşteri: " + Ur.Maskele(mu?.Metin("ad_soyad") ?? string.Empty) + "\n" + Tr.Kisalt(f.Metin("yapilan_islem"), 160), "basari"));
                }
                else
                    k.Children.Add(Ui.Uyari("Doğrulanamadı: fiş numarası ya da kod hatalı, iş teslim edilmemiş ya da fiş tutarı sonradan değiştirilmiş olabilir.", "hata"));
            }
            k.Children.Add(Ui.Ipucu("Servis fişindeki doğrulama kodu fiş no, teslim tarihi ve tutardan firmaya özel gizli anahtarla üretilir; müşteri \"bu fiş gerçekten sizin mi\" diye sorduğunda buradan kontrol edin."));
            return Kart(k, "Servis fişi doğrulama");

            // Unlike git, this does not clear the parameters. It writes dno and dkod on top of
            // them, so the current search or device view survives the check. Any later git call
            // drops both values.
            void dogrula()
            {
                b.Parametreler["dno"] = no.Deger.Trim();
                b.Parametreler["dkod"] = kod.Deger.Trim();
                b.Yenile();
            }
        }
    }
}
