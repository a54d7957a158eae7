/*
 * Builds the seasonal maintenance campaign page and the actions behind its buttons. Ciz reads the
 * season, date range, district and no-date filters from the page parameters. It lists active
 * devices whose next maintenance is due, keeps those in the chosen device group, and shows each
 * one's latest campaign message, the customer's reply and any recent periodic service. Gonderildi
 * logs a sent campaign message, Yanit stores the customer's reply on it, and Randevu opens a
 * service record and marks that message as converted. KampanyaKodu links all of these: messages
 * are written and looked up by the same season-and-year code, so each season's counts start from
 * zero.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace UstaRota;

/// <summary>
/// Bakım kampanyası: sezona göre periyodik bakım (kombi sonbaharı, klima ilkbaharı), hedef liste,
/// İYS onaylı WhatsApp gönderimi, mesaj yanıtları ve 60 gün izleyen randevuya dönüşüm.
/// </summary>
public static class BakimKampanyaSayfasi
{
    /// <summary>
    /// Numbers and dates are formatted and parsed with the invariant culture, so the yyyy-MM-dd
    /// strings do not depend on the machine's regional settings.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Each Kod is a season value the page accepts; any other value falls back to VarsayilanSezon,
    /// which lets the First lookup further down always find a match.
    /// </summary>
    static readonly (string Kod, string Ad)[] Sezonlar =
    {
        ("kombi", "Kombi sonbahar bakımı"),
        ("klima", "Klima ilkbahar bakımı"),
        ("tumu", "Bakımı gelen tüm cihazlar"),
    };

    // The kombi autumn season runs from August into January, so January keeps the previous year's code.
    public static string KampanyaKodu(string sezon) =>
        (sezon == "tumu" ? "BAKIM" : sezon.Replace("ı", "I").Replace("i", "I").ToUpperInvariant())
        + "-" + (Saat.Simdi.Year - (sezon == "kombi" && Saat.Simdi.Month == 1 ? 1 : 0)).ToString(Inv)
        + (sezon == "kombi" ? "-SONBAHAR" : sezon == "klima" ? "-ILKBAHAR" : string.Empty);

    public static string VarsayilanSezon()
    {
        int ay = Saat.Simdi.Month;
        // The `and` pattern binds tighter than `or`, so January and August–December give kombi,
        // March–June give klima, and February and July give tumu.
        return ay is 1 or >= 8 and <= 12 ? "kombi" : ay is >= 3 and <= 6 ? "klima" : "tumu";
    }

    // ---- gönderim / yanıt / randevu ----
    public static void Gonderildi(Uygulama app, long cihazId, string kod)
    {
        // The message record is filled from the device's customer, device and brand ids and tagged
        // with the campaign code, so Ciz's lookup by kampanya_kodu finds it.
        var cihaz = app.Bul("cihaz", cihazId) ?? throw new Hata("Cihaz bulunamadı.");
        Ur.MesajYaz(app, "bakim_hatirlatma", new Kayit { ["musteri_id"] = cihaz["musteri_id"], ["cihaz_id"] = cihaz.Id, ["marka_id"] = cihaz["marka_id"] }, "gonderildi",
            new Ur.MesajEk { KampanyaKodu = kod });
        app.Bildir("basari", "Kampanya mesajı mesaj kaydına yazıldı.");
    }

    public static void Yanit(Uygulama app, long mesajId, string? yanit)
    {
        // A zero id, a null reply or a value missing from the configured reply options makes this
        // return without saving or notifying.
        if (mesajId == 0 || yanit is null || !Ur.Secenekler(app, "mesaj_kaydi", "yanit").ContainsKey(yanit)) return;
        app.Kaydet("mesaj_kaydi", new Kayit { ["yanit"] = yanit }, mesajId, null, KaydetSecenek.SessizSecenek);
        app.Bildir("basari", "Müşteri yanıtı kaydedildi.");
    }

    // Servis kaydı ve iscilik satırı tek işlemde açılır.
    public static long Randevu(Uygulama app, long cihazId, string kod)
    {
        var cihaz = app.Bul("cihaz", cihazId) ?? throw new Hata("Cihaz bulunamadı.");
        // An unknown device type leaves grup null, so the klima fee setting is used.
        Ur.CihazGrup.TryGetValue(cihaz.Metin("cihaz_turu"), out var grup);
        // A device type missing from CihazGrup uses the klima fee. The fee defaults to 1200 and
        // VAT to 20, giving a gross estimate of 1200 × 1.20 = 1440.00.
        decimal ucret = app.SektorAyarOndalik(grup == "kombi" ? "bakim_ucreti_kombi" : "bakim_ucreti_klima", 1200m);
        decimal kdv = app.SektorAyarOndalik("kdv_orani", 20m);
        // The id is assigned inside the transaction callback and returned only after the callback
        // finishes.
        long id = 0;
        app.Db.Islem(() =>
        {
            id = app.Kaydet("servis_kaydi", new Kayit
            {
                ["cihaz_id"] = cihaz.Id, ["servis_tipi"] = "periyodik_bakim", ["kaynak"] = "bakim_kampanyasi",
                ["garanti_kapsami"] = "garanti_disi", ["ariza_tanimi"] = "Periyodik bakım (kampanya " + kod + ")",
                // Periyodik bakım garanti dışı ticari iş: KDV dahil tahmini tutar
                // alttaki iscilik satırıyla (birim_fiyat + kdv_orani) tutarlı.
                ["tahmini_tutar"] = Ur.Yuvarla(ucret * (1m + kdv / 100m), 2),
            }, null, new[]
            {
                new Kayit { ["kalem_turu"] = "iscilik", ["aciklama"] = "Periyodik bakım", ["miktar"] = 1,
                    ["birim_fiyat"] = ucret, ["kdv_orani"] = kdv, ["garanti_kapsaminda"] = 0 }
            });
            // Kampanya mesajı randevuya dönüştü.
            long mesajId = app.Db.DegerTam("SELECT `id` FROM `mesaj_kaydi` WHERE `cihaz_id` = ? AND `sablon` = 'bakim_hatirlatma' AND `kampanya_kodu` = ? ORDER BY `tarih` DESC LIMIT 1", cihaz.Id, kod);
            // With no campaign message under this code, only the service record is created.
            // Otherwise the newest message is set to randevu_istedi, which Ciz counts as a
            // positive reply.
            if (mesajId != 0) app.Db.Guncelle("mesaj_kaydi", new Kayit { ["yanit"] = "randevu_istedi" }, mesajId);
        });
        app.Bildir("basari", "Periyodik bakım kaydı açıldı; planlamadan teknisyen atayın.");
        return id;
    }

    // ---- yüzey ----
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        var sezon = Ur.Metin(b.Al("sezon"));
        // An unknown or missing season parameter is replaced by the default for the current month.
        if (!Sezonlar.Any(x => x.Kod == sezon)) sezon = VarsayilanSezon();
        // A missing or invalid start date defaults to 45 days ago and the end date to 60 days
        // ahead; ParseExact below expects both in yyyy-MM-dd form.
        string bas = Ur.TarihGecerli(Ur.Metin(b.Al("bas"))) ?? Ur.GunEkle(Tr.Bugun(), -45);
        string bit = Ur.TarihGecerli(Ur.Metin(b.Al("bit"))) ?? Ur.GunEkle(Tr.Bugun(), 60);
        bool bakimsiz = Ur.Metin(b.Al("bakimsiz")) == "1";
        string ilce = Ur.Metin(b.Al("ilce"));

        void MesajIslemi(Action islem)
        {
            // The mesaj_kaydi change is announced only when the action succeeds, but the page is
            // refreshed either way.
            if (KayitIslemleri.Dene(app, islem)) KayitIslemleri.Duyur("mesaj_kaydi", 0);
            b.Yenile();
        }

        // The code is computed once per render, and every message lookup and button on the page
        // uses this same value.
        string kod = KampanyaKodu(sezon);
        // Hedef listesi: seçilen aralıkta sonraki bakımı düşen aktif cihazlar + (isteğe bağlı) hiç bakım tarihi
        // olmayan, bakım periyodu tanımlı cihazlar.
        var hedefler = app.Listele("cihaz", new Kosul { ["durum"] = "aktif", ["sonraki_bakim >="] = bas, ["sonraki_bakim <="] = bit },
            "sonraki_bakim ASC", limit: 500).ToList();
        // Devices with no next maintenance date are added only on request, capped at 300 by id,
        // and only if their type has a maintenance period. The in-range list is capped at 500.
        if (bakimsiz)
        {
            hedefler.AddRange(app.Listele("cihaz", new Kosul { ["durum"] = "aktif", ["sonraki_bakim"] = null }, "id ASC", limit: 300)
                .Where(c => Ur.BakimPeriyot.ContainsKey(c.Metin("cihaz_turu"))));
        }
        hedefler = hedefler.Where(c =>
        {
            if (sezon == "tumu") return true;
            // A device type not found in CihazGrup maps to an empty group, so such devices are
            // dropped unless the season is tumu.
            return (Ur.CihazGrup.TryGetValue(c.Metin("cihaz_turu"), out var grup) ? grup : string.Empty) == sezon;
        }).ToList();

        var yanitSecenek = Ur.Secenekler(app, "mesaj_kaydi", "yanit")
            .Select(kv => new SecimOgesi(kv.Key, kv.Value)).ToList();

        // satir counts the rows shown, gonderilen the devices with a campaign message, olumlu
        // those replying olumlu or randevu_istedi, and donusen those converted within 60 days.
        int satir = 0, gonderilen = 0, olumlu = 0, donusen = 0;
        var satirVerisi = new List<object[]>();
        var satirCihaz = new List<long>();
        foreach (var c in hedefler)
        {
            var musteri = app.Bul("musteri", c.Tam("musteri_id"));
            // The device's own district is used if set, otherwise the customer's. Matching uses
            // Turkish lowercasing, so a filter of "İlçe" matches "ilçe".
            string ilceDeger = c.Bos("ilce") ? musteri?.Metin("ilce") ?? string.Empty : c.Metin("ilce");
            if (ilce.Length > 0 && Tr.TrKucuk(ilceDeger) != Tr.TrKucuk(ilce)) continue;
            if (musteri is null) continue; // gönderilebilir kimlik yoksa hedef listesine girmez
            satir++;
            var mesaj = app.Db.Satir("SELECT * FROM `mesaj_kaydi` WHERE `cihaz_id` = ? AND `sablon` = 'bakim_hatirlatma' AND `kampanya_kodu` = ? ORDER BY `tarih` DESC LIMIT 1", c.Id, kod);
            // This is the latest non-cancelled periodic maintenance opened in the last 60 days.
            // When it exists, the row shows its number and status in place of the contact buttons.
            var servis = app.Db.Satir("SELECT `id`, `servis_no`, `durum` FROM `servis_kaydi` WHERE `cihaz_id` = ? AND `servis_tipi` = 'periyodik_bakim' AND `durum` NOT IN ('iptal') AND `kayit_tarihi` >= ? ORDER BY `kayit_tarihi` DESC LIMIT 1", c.Id, Ur.GunEkle(Tr.Bugun(), -60) + " 00:00:00");
            if (mesaj is not null)
            {
                gonderilen++;
                string yanit = mesaj.Metin("yanit");
                if (yanit == "olumlu" || yanit == "randevu_istedi") olumlu++;
                // The window runs from the message timestamp to the end of the 60th day after it.
                // A message on day D counts service records up to D+60 at 23:59:59.
                if (app.Db.DegerTam("SELECT COUNT(*) FROM `servis_kaydi` WHERE `cihaz_id` = ? AND `servis_tipi` = 'periyodik_bakim' AND `durum` <> 'iptal' AND `kayit_tarihi` >= ? AND `kayit_tarihi` <= ?", c.Id, mesaj.Metin("tarih"), Ur.GunEkle(Ur.Gun(mesaj.Metin("tarih")), 60) + " 23:59:59") > 0) donusen++;
            }

            // Consent is taken as present whenever the iys_onay field is not empty.
            bool iysOnay = !musteri.Bos("iys_onay");
            long cid = c.Id;
            var eylem = Ui.Yatay(4);
            if (servis is not null)
            {
                long servisId = servis.Tam("id");
                eylem.Children.Add(Ui.Baglanti(servis.Metin("servis_no"), () => Gezgin.Ac("servis_kaydi", servisId)));
                eylem.Children.Add(UrArayuz.DurumRozet(servis.Metin("durum")));
            }
            else
            {
                string? wa = iysOnay ? Ur.Wa(musteri.MetinVeyaNull("telefon"), Ur.MesajMetni(app, "bakim_hatirlatma", new Kayit { ["musteri_id"] = musteri.Id, ["cihaz_id"] = c.Id, ["marka_id"] = c["marka_id"] })) : null;
                // With consent but no link from Ur.Wa, neither the WhatsApp nor the call button is
                // added, and only Randevu oluştur remains.
                if (iysOnay && wa is not null)
                {
                    eylem.Children.Add(Ui.Buton("WhatsApp", "ikincil", "whatsapp", () => CY.Arayuz.Ileti.Baglanti(wa)));
                    // Gönderildi appears only while no message exists under this code, so the same
                    // device cannot be logged twice from this page.
                    if (mesaj is null) eylem.Children.Add(Ui.Buton("Gönderildi", "hayalet", "onay", () => MesajIslemi(() => Gonderildi(app, cid, kod))));
                }
                else if (!iysOnay)
                {
                    // İYS kaydı yok: ticari itici mesaj GÖNDERİLMEZ — yalnız müşterinin aramasıyla randevu.
                    string tel = musteri.Metin("telefon");
                    eylem.Children.Add(Ui.Buton("Ara", "hayalet", "telefon", () => CY.Arayuz.Ileti.Baglanti("tel:" + tel), "İYS onayı yok: kampanya mesajı gönderilemez, müşteri ararsa randevu açın"));
                }
                // Announcing the new record and opening the planning page happen only if Randevu
                // succeeds.
                eylem.Children.Add(Ui.Buton("Randevu oluştur", "ana", "takvim", () => { long yeni = 0; if (KayitIslemleri.Dene(app, () => yeni = Randevu(app, cid, kod))) { KayitIslemleri.Duyur("servis_kaydi", yeni); Gezgin.Sayfa("planlama", new { v = "servis_kaydi", id = yeni }); } }));
            }
            // Mesaj yanıtı: mevcut mesaj kaydına yazılır (müşteri yanıtı)
            System.Windows.UIElement mesajYanit = Ui.Yazi("—", true, 13, false, true);
            if (mesaj is not null)
            {
                long mid = mesaj.Id;
                // The selector starts on the stored reply. A null SeciliDeger reaches Yanit, which
                // then does nothing.
                var yanitSecim = Ui.Secim(null, yanitSecenek, mesaj.MetinVeyaNull("yanit"), null, false, null, null);
                yanitSecim.Width = 150;
                mesajYanit = Ui.Dikey(4,
                    Ui.Yatay(6, Ui.Yazi(Tr.TarihBicim(mesaj["tarih"]), false, 13, false, false), Ui.SecimRozeti(app, "mesaj_kaydi", "yanit", mesaj["yanit"])),
                    Ui.Yatay(4, yanitSecim, Ui.Buton("Kaydet", "hayalet", "kaydet", () => MesajIslemi(() => Yanit(app, mid, yanitSecim.SeciliDeger)))));
            }

            // The dates are compared as ordinal strings, which gives date order for yyyy-MM-dd
            // values; an overdue date gets a red badge.
            bool periyodikGecikti = !c.Bos("sonraki_bakim") && string.CompareOrdinal(c.Metin("sonraki_bakim"), Tr.Bugun()) < 0;
            // satirCihaz runs parallel to satirVerisi, so the clicked row index i opens the
            // matching device.
            satirCihaz.Add(c.Id);
            satirVerisi.Add(new object[]
            {
                Ui.IkiSatir(musteri.Metin("ad_soyad"), Tr.TelefonBicim(musteri.Metin("telefon")) + " · " + ilceDeger),
                Ur.CihazEtiket(app, c),
                c.Bos("son_bakim") ? "Kayıt yok" : Tr.TarihBicim(c["son_bakim"]),
                c.Bos("sonraki_bakim") ? Ui.Rozet("Belirsiz", "sari", true) : Ui.Rozet(Tr.TarihBicim(c["sonraki_bakim"]), periyodikGecikti ? "kirmizi" : "mavi", true),
                iysOnay ? Ui.Rozet("İYS onaylı", "yesil", true) : Ui.Rozet("Onay yok", "gri", true),
                mesajYanit,
                eylem
            });
        }

        // With 3 converted out of 8 sent the rate is 37.5. When nothing was sent the rate is 0,
        // which avoids dividing by zero.
        decimal donusumOrani = gonderilen > 0 ? (decimal)donusen / gonderilen * 100m : 0m;
        var sezonSecim = Ui.Secim(null, Sezonlar.Select(x => new SecimOgesi(x.Kod, x.Ad)), sezon);
        sezonSecim.Width = 220;
        var basGirdi = Ui.Tarih(null, DateTime.ParseExact(bas, "yyyy-MM-dd", Inv));
        basGirdi.Width = 145;
        var bitGirdi = Ui.Tarih(null, DateTime.ParseExact(bit, "yyyy-MM-dd", Inv));
        bitGirdi.Width = 145;
        var ilceGirdi = Ui.Metin(null, ilce, "İlçe");
        ilceGirdi.Width = 140;
        var bakimsizKutu = Ui.OnayKutusu("Bakım kaydı olmayanlar", bakimsiz);
        var filtreDugme = Ui.Buton("Listele", "ikincil", "filtre", () =>
        {
            // All parameters are cleared first, so an unchecked box or an empty district simply
            // drops out of the rebuilt set.
            b.Parametreler.Clear();
            // Empty controls fall back to the values used for this render.
            b.Parametreler["sezon"] = sezonSecim.SeciliDeger ?? sezon;
            b.Parametreler["bas"] = basGirdi.Deger?.ToString("yyyy-MM-dd", Inv) ?? bas;
            b.Parametreler["bit"] = bitGirdi.Deger?.ToString("yyyy-MM-dd", Inv) ?? bit;
            if (bakimsizKutu.Deger) b.Parametreler["bakimsiz"] = "1";
            if (ilceGirdi.Deger.Trim().Length > 0) b.Parametreler["ilce"] = ilceGirdi.Deger.Trim();
            b.Yenile();
        });

        var filtreSatiri = new WrapPanel();
        // Every filter control gets the same spacing and vertical centring so the wrapped row
        // lines up.
        foreach (var alan in new FrameworkElement[] { sezonSecim, Ui.Yazi("Sonraki bakım", false, 13, true, false), basGirdi, bitGirdi, ilceGirdi, bakimsizKutu, filtreDugme })
        {
            alan.Margin = new System.Windows.Thickness(0, 4, 10, 4);
            alan.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            filtreSatiri.Children.Add(alan);
        }

        // sezon was already checked against Sezonlar, so First cannot throw here.
        string sezonAd = Sezonlar.First(x => x.Kod == sezon).Ad;
        var icerik = Ui.Dikey(16,
            Ui.Kart(filtreSatiri),
            Ui.DengeliIzgara(new[]
            {
                Ui.Istatistik("Hedef cihaz", satir.ToString(Inv), "kutu", "mavi", sezonAd),
                Ui.Istatistik("Mesaj gönderilen", gonderilen.ToString(Inv), "mesaj", "mor", "Kampanya " + kod),
                Ui.Istatistik("Olumlu yanıt", olumlu.ToString(Inv), "gulumse", "yesil"),
                Ui.Istatistik("Randevuya dönüşüm", Tr.SayiKisa(donusumOrani, 1) + " %", "artis", "turuncu", donusen.ToString() + " cihaz · 60 gün içinde bakım kaydı"),
            }, 4),
            Ui.Kart(Ui.Tablo(new[]
            {
                new TabloSutunu("Müşteri", genis: "1.4*", enAz: 150),
                new TabloSutunu("Cihaz", ikincil: true, enAz: 140, genis: "1.4*"),
                new TabloSutunu("Son bakım"),
                new TabloSutunu("Sonraki bakım"),
                new TabloSutunu("İYS"),
                new TabloSutunu("Kampanya mesajı / yanıt"),
                new TabloSutunu(string.Empty),
            }, satirVerisi, null, i => Gezgin.Ac("cihaz", satirCihaz[i]), "Seçilen aralıkta bakımı gelen cihaz yok.", true, null, true), "Bakımı gelen cihazlar"),
            Ui.Ipucu("Bakım kampanyası ticari iletidir: yalnız İYS onayı kayıtlı müşteriye WhatsApp şablonu sunulur; onayı olmayan müşteri için yalnız telefonla arama düğmesi çıkar ve sistem kampanya mesaj kaydını reddeder. Dönüşüm oranı = mesaj gönderildikten sonraki 60 gün içinde periyodik bakım kaydı açılan cihaz / mesaj gönderilen cihaz. Bakım tamamlanınca cihazın son ve sonraki bakım tarihleri kendiliğinden ilerler."));

        // The page content is returned with a single header action that opens the planning page.
        return new SayfaIcerigi(icerik)
        {
            Aksiyonlar = { Ui.Buton("Planlama", "hayalet", "takvim", () => Gezgin.Sayfa("planlama")) }
        };
    }
}
