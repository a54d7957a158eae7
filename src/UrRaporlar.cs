/*
 * Builds report pages from database rows, each returned as a vertical stack of cards and tables.
 * Teknisyen, Azami and Hakedis read a date range through Donem and show DonemFormu on top.
 * Submitting the form writes the chosen dates into the page parameters and calls Yenile, so the
 * page is rebuilt and Donem reads the new values. Kasa takes no period and always works up to
 * today. Tables whose rows open a record keep a separate list built in row order, because the
 * click handler receives only the row index.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace UstaRota;

/// <summary>
/// Raporlar (çekirdeğin yerleşik SatisRaporu'nun altında):
/// teknisyen performansı ve prim hesabı; geri dönüş oranı teknisyen ve marka bazında;
/// azami tamir süresi uyumu; marka hakediş; kasa ve teknisyende nakit; ödenmeyen ve gecikmiş iş.
/// Tarih filtreleri dönem seçiciyle girilir, seçim sayfa parametrelerine yazılıp sayfa yenilenir.
/// </summary>
public static class UrRaporlar
{
    /// <summary>
    /// The invariant culture keeps the yyyy-MM-dd parsing and formatting, and the count text,
    /// independent of the user's regional settings.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Dönem çifti parametre sözlüğünden okunur; ters sırada girilirse düzeltilir.</summary>
    public static (string bas, string bit) Donem(SayfaBaglami b, int varsayilanGun = 90)
    {
        // When TarihGecerli yields null for a missing or invalid start, the range starts
        // varsayilanGun days before today: 90 by default, 180 for Hakedis.
        string bas = Ur.TarihGecerli(Ur.Metin(b.Al("bas", ""))) ?? Tr.TarihEkle(Tr.Bugun(), -varsayilanGun);
        string bit = Ur.TarihGecerli(Ur.Metin(b.Al("bit", ""))) ?? Tr.Bugun();
        // Both values are yyyy-MM-dd strings, so ordinal comparison matches calendar order. A
        // reversed pair is swapped rather than rejected.
        return string.CompareOrdinal(bit, bas) < 0 ? (bit, bas) : (bas, bit);
    }

    /// <summary>Dönem seçici kart başlığında kalır.</summary>
    public static UIElement DonemFormu(SayfaBaglami b, string bas, string bit)
    {
        // ParseExact throws unless the string is yyyy-MM-dd. Callers pass the pair returned by
        // Donem, which meets that format.
        var basGirdi = Ui.Tarih(null, DateTime.ParseExact(bas, "yyyy-MM-dd", Inv));
        basGirdi.Width = 150;
        var bitGirdi = Ui.Tarih(null, DateTime.ParseExact(bit, "yyyy-MM-dd", Inv));
        bitGirdi.Width = 150;
        var gonder = Ui.Buton("Göster", "ikincil", "filtre", () =>
        {
            // If a picker is cleared and Deger is null, the previously shown date is kept instead
            // of dropping the filter.
            b.Parametreler["bas"] = basGirdi.Deger?.ToString("yyyy-MM-dd", Inv) ?? bas;
            b.Parametreler["bit"] = bitGirdi.Deger?.ToString("yyyy-MM-dd", Inv) ?? bit;
            b.Yenile();
        });
        var satir = new WrapPanel();
        var donemYazi = Ui.Yazi("Dönem", false, 13, istek: true);
        donemYazi.VerticalAlignment = VerticalAlignment.Center;
        var tireYazi = Ui.Yazi("–", true);
        tireYazi.VerticalAlignment = VerticalAlignment.Center;
        // The array order sets the left-to-right order inside the wrapping row, and every element
        // gets the same spacing.
        foreach (var e in new FrameworkElement[] { donemYazi,
            basGirdi, tireYazi, bitGirdi, gonder })
        {
            e.Margin = new Thickness(0, 4, 10, 4);
            satir.Children.Add(e);
        }
        return Ui.Kart(satir);
    }

    // ------------------------------------------------------------------
    // Teknisyen performansı
    // ------------------------------------------------------------------

    /// <summary>Teslim edilen işlerden: parça/işçilik toplamı ve prim hesabı; geri dönüş teknisyen bazında.
    /// Prim = işçilik×oran + iş sayısı×iş başı − geri dönüş kesintisi (garantide işçilik liste fiyatından).</summary>
    public static object Teknisyen(Uygulama app, SayfaBaglami b)
    {
        (string bas, string bit) = Donem(b);
        // The setting is a percentage with a default of 50, so it is turned into a fraction here:
        // 50 becomes 0.5.
        decimal kesintiOrani = app.SektorAyarOndalik("geri_donus_kesinti", 50m) / 100;
        // idler grows in step with satirlar so the row-click handler can turn a row index into a
        // technician id.
        var satirlar = new List<object?[]>(); var idler = new List<long>();
        long tumIs = 0; decimal tumIscilik = 0, tumParca = 0, tumTahsil = 0, tumPrim = 0;

        foreach (var tek in app.Listele("teknisyen", new Kosul(), "ad_soyad ASC"))
        {
            // Only delivered or closed records count. The bounds widen the day strings to full
            // timestamps, so both end days are included.
            var servisler = app.Db.Satirlar(
                "SELECT * FROM `servis_kaydi` WHERE `teknisyen_id` = ? AND `durum` IN ('teslim_edildi','kapandi') AND `teslim_tarihi` >= ? AND `teslim_tarihi` <= ?",
                tek.Id, bas + " 00:00:00", bit + " 23:59:59");
            // iscilikler remembers each record's labour total so the return deduction below can
            // reuse it without another query.
            decimal iscilik = 0, parca = 0; var puanlar = new List<long>(); var iscilikler = new Dictionary<long, decimal>();
            foreach (var s in servisler)
            {
                decimal hesapIscilik = 0;
                foreach (var k in app.Kalemler("servis_kaydi", s.Id))
                {
                    string tur = k.Metin("kalem_turu");
                    // Labour uses the list amount (tutar) of labour and installation lines, while
                    // parts use the charged amount (ucretli_tutar). Any other line type is
                    // ignored.
                    if (tur is "iscilik" or "montaj") hesapIscilik += k.Ondalik("tutar");
                    else if (tur == "parca") parca += k.Ondalik("ucretli_tutar");
                }
                iscilik += hesapIscilik; iscilikler[s.Id] = hesapIscilik;
                // A rating of zero or less is treated as no rating and is left out of the average.
                if (s.Tam("memnuniyet_puani") > 0) puanlar.Add(s.Tam("memnuniyet_puani"));
            }
            // Geri dönüş teknisyen bazında (geri dönen işin işçilik primi orijinal teknisyene kesinti).
            var geriDonen = app.Db.Satirlar(
                @"SELECT o.`id`, o.`teknisyen_id` FROM `servis_kaydi` g JOIN `servis_kaydi` o ON o.`id` = g.`ilgili_servis_id`
                  WHERE g.`geri_donus` = 1 AND g.`durum` <> 'iptal' AND o.`teknisyen_id` = ? AND g.`kayit_tarihi` >= ? AND g.`kayit_tarihi` <= ?",
                tek.Id, bas + " 00:00:00", bit + " 23:59:59");
            decimal kesinti = 0;
            // If the original job is among this period's deliveries, its cached labour is used;
            // otherwise its labour lines are summed from the database. Example: labour 1000,
            // prim_orani 10 and kesintiOrani 0.5 give a deduction of 1000×10/100×0.5 = 50.
            foreach (var g in geriDonen) kesinti += (iscilikler.TryGetValue(g.Id, out var kayitliIscilik) ? kayitliIscilik : app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `servis_kalem` WHERE `servis_kaydi_id` = ? AND `kalem_turu` IN ('iscilik','montaj')", g.Id))
                * tek.Ondalik("prim_orani") / 100 * kesintiOrani;
            // Collections are credited to the technician who collected them, whatever the payment
            // type, within the same day bounds.
            decimal tahsilTutar = app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` WHERE `tahsil_eden_id` = ? AND `tarih` >= ? AND `tarih` <= ?", tek.Id, bas + " 00:00:00", bit + " 23:59:59");
            // Example: labour 2000 at a rate of 10 gives 200, plus 5 jobs × 20 per job gives 100,
            // minus a deduction of 50, for a bonus of 250. The result is rounded to 2 places by
            // Ur.Yuvarla and is never negative.
            decimal prim = Math.Max(0, Ur.Yuvarla(iscilik * tek.Ondalik("prim_orani") / 100 + servisler.Count * tek.Ondalik("is_basi_prim") - kesinti, 2));

            // Example: 2 returns against 8 completed jobs show 25.0 %. Returns and completions are
            // filtered on different dates, so the rate can exceed 100. The dash avoids division by
            // zero.
            satirlar.Add(new object?[]
            {
                tek.Metin("ad_soyad"), servisler.Count.ToString(Inv), geriDonen.Count.ToString(Inv),
                servisler.Count > 0 ? Tr.SayiKisa(geriDonen.Count * 100m / servisler.Count, 1) + " %" : "—",
                Tr.ParaBicim(iscilik, "₺"), Tr.ParaBicim(parca, "₺"), Tr.ParaBicim(tahsilTutar, "₺"),
                puanlar.Count > 0 ? Tr.SayiKisa((decimal)puanlar.Sum() / puanlar.Count, 1) + " / 5" : "—",
                kesinti > 0 ? Ui.IkiSatir(Tr.ParaBicim(prim, "₺"), "geri dönüş kesintisi " + Tr.ParaBicim(kesinti, "₺")) : Ui.Kalin(Tr.ParaBicim(prim, "₺")),
            });
            // These totals feed the footer row. Return counts, rates and ratings are not summed,
            // so those footer cells stay null.
            idler.Add(tek.Id); tumIs += servisler.Count; tumIscilik += iscilik; tumParca += parca; tumTahsil += tahsilTutar; tumPrim += prim;
        }

        // The footer array lines up with the nine columns. Clicking a row opens the technician at
        // the same index in idler.
        var tablo = Ui.Tablo(new[] { new TabloSutunu("Teknisyen", false, "1.3*", 120), new TabloSutunu("Tamamlanan iş", true, "*", 112), new TabloSutunu("Geri dönüş", true, "*", 90),
            new TabloSutunu("Geri dönüş oranı", true, "*", 130), new TabloSutunu("İşçilik (liste)", true, "*", 112), new TabloSutunu("Parça (ücretli)", true, "*", 118), new TabloSutunu("Tahsilat", true, "*", 100),
            new TabloSutunu("Memnuniyet", true, "*", 100), new TabloSutunu("Prim", true, "1.3*", 150) },
            satirlar, new object?[] { "Toplam", tumIs.ToString(Inv), null, null, Tr.ParaBicim(tumIscilik, "₺"), Tr.ParaBicim(tumParca, "₺"), Tr.ParaBicim(tumTahsil, "₺"), null, Tr.ParaBicim(tumPrim, "₺") },
            i => { Gezgin.Ac("teknisyen", idler[i]); }, "Teknisyen yok.");
        return Ui.Dikey(16, DonemFormu(b, bas, bit), Ui.Kart(tablo, Tr.TarihBicim(bas) + " – " + Tr.TarihBicim(bit)),
            Ui.Ipucu("Prim = işçilik ve montaj satırlarının liste tutarı × prim oranı + tamamlanan iş × iş başı prim − geri dönüş kesintisi (geri dönen işin işçilik primi × ayardaki kesinti oranı). Garanti işlerinde işçilik liste fiyatından sayılır."));
    }

    // ------------------------------------------------------------------
    // Azami süre uyumu
    // ------------------------------------------------------------------

    /// <summary>Marka kuralındaki iş-günü azami süreyle dönemdeki teslimler ve halen açık olup süresi aşmış işler.</summary>
    public static object Azami(Uygulama app, SayfaBaglami b)
    {
        (string bas, string bit) = Donem(b);
        // Marka başına uyum: teslim edilenler + açık olup bugüne kadar süresi aşanlar.
        var uyum = new SortedDictionary<string, MarkaOzet>(StringComparer.Ordinal);
        // asanlar collects both late deliveries from the loop and jobs that are still open and
        // overdue. The click handler indexes into it, so rows must keep this order.
        var asanlar = new List<Kayit>();
        foreach (var s in app.Db.Satirlar(
            "SELECT * FROM `servis_kaydi` WHERE `durum` IN ('teslim_edildi','kapandi') AND `teslim_tarihi` >= ? AND `teslim_tarihi` <= ? ORDER BY `teslim_tarihi` ASC",
            bas + " 00:00:00", bit + " 23:59:59"))
        {
            // Repair time is counted in working days from azami_baslangic to delivery, through
            // Ur.IsGunuFarki. A negative value is counted as 0 when added below.
            int sure = Ur.IsGunuFarki(app, s.Metin("azami_baslangic"), s.Metin("teslim_tarihi"));
            // The delivery day string is compared with azami_bitis, so delivery on the deadline
            // day itself still counts as compliant.
            bool asan = string.CompareOrdinal(Ur.Gun(s.Metin("teslim_tarihi")), s.Metin("azami_bitis")) > 0;
            // Grouping uses the brand's display name. Records without a brand are grouped as
            // Markasız, and the ordinal SortedDictionary lists groups by name.
            string marka = s.Bos("marka_id") ? "Markasız" : app.GorunumAdi("marka", s.Tam("marka_id"));
            if (!uyum.TryGetValue(marka, out var m)) uyum[marka] = m = new MarkaOzet();
            m.Is++; m.Sure += Math.Max(0, sure); if (asan) { m.Asan++; asanlar.Add(s); }
        }

        // Şu an açık olup süresi aşmış işler.
        asanlar.AddRange(app.Listele("servis_kaydi", new Kosul { ["durum"] = Ur.Acik, ["azami_bitis <"] = ":bugun" }, "azami_bitis ASC"));

        // Average time is Sure/Is, and compliance is (Is−Asan)/Is×100. Example: 10 delivered with
        // 2 late gives 80.0 %. Math.Max(1, …) guards against division by zero.
        var ozetSatir = uyum.Select(kv => new object?[]
        {
            kv.Key, kv.Value.Is.ToString(Inv), Tr.SayiKisa((decimal)kv.Value.Sure / Math.Max(1, kv.Value.Is), 1),
            kv.Value.Asan.ToString(Inv), Tr.SayiKisa((kv.Value.Is - kv.Value.Asan) * 100m / Math.Max(1, kv.Value.Is), 1) + " %"
        }).ToList();
        var ozetTablo = Ui.Tablo(new TabloSutunu[] { "Marka", new TabloSutunu("Teslim edilen iş"), new TabloSutunu("Ort. tamir süresi (iş günü)"), new TabloSutunu("Süresi aşan"), new TabloSutunu("Uyum") }, ozetSatir, bos: "Dönemde teslim edilen iş yok.");
        var asanSatir = asanlar.Select(s =>
        {
            string durum = s.Metin("durum");
            // The reason is derived from the current status. Parts-waiting and approval-waiting
            // are named explicitly, closed statuses count as late delivery, and anything else is
            // an open job.
            string neden = durum == "parca_bekliyor" ? "Parça bekleniyor" : durum == "onay_bekliyor" ? "Müşteri onayı bekleniyor" : Ur.Kapali.Contains(durum) ? "Geç teslim" : "Açık iş";
            return new object?[] { Ui.Kalin(s.Metin("servis_no")), app.GorunumAdi("musteri", s.Tam("musteri_id")), Ur.Sec(Ur.ServisDurum, durum, durum),
                Tr.TarihBicim(s["azami_baslangic"]), Tr.TarihBicim(s["azami_bitis"]), neden };
        }).ToList();
        // Clicking a row opens the record at the same index in asanlar.
        var asanTablo = Ui.Tablo(new TabloSutunu[] { new TabloSutunu("Servis", false, "Auto"), "Müşteri", "Durum", new TabloSutunu("Başlangıç", false, "Auto"), new TabloSutunu("Azami bitiş", false, "Auto"), "Neden" },
            asanSatir, bos: "Süresi aşan iş yok.", tikAc: i => { Gezgin.Ac("servis_kaydi", asanlar[i].Id); });
        return Ui.Dikey(16, DonemFormu(b, bas, bit), Ui.Kart(ozetTablo, "Marka bazında azami süre uyumu"), Ui.Kart(asanTablo, "Süresi aşan işler (dönemde teslim edilen + şu an açık olan)"));
    }
    /// <summary>
    /// A class rather than a tuple, so the object returned by TryGetValue is updated in place
    /// without writing it back.
    /// </summary>
    private sealed class MarkaOzet { public int Is, Sure, Asan; }

    // ------------------------------------------------------------------
    // Marka hakediş — üretici kredi raporu
    // ------------------------------------------------------------------

    /// <summary>Garanti kapsamındaki işlerden marka ve ay bazında hakediş; portala girilmeyen işler ayrı liste.</summary>
    public static object Hakedis(Uygulama app, SayfaBaglami b)
    {
        (string bas, string bit) = Donem(b, 180);
        // (marka · ay) toplamları ve portala girilmemiş işler — kullanıcıya marka adıyla gösterilir.
        var gruplar = new List<(string etiket, Dictionary<string, decimal> toplam, int adet)>();
        // grupDizin maps a group label to its position in gruplar. Groups therefore appear in
        // order of first occurrence, which follows ascending delivery date.
        var grupDizin = new Dictionary<string, int>(StringComparer.Ordinal);
        var bekleyen = new List<Kayit>();
        foreach (var s in app.Db.Satirlar(
            "SELECT * FROM `servis_kaydi` WHERE `garanti_kapsami` = 'garanti_ici' AND `durum` IN ('teslim_edildi','kapandi') AND `teslim_tarihi` >= ? AND `teslim_tarihi` <= ? ORDER BY `teslim_tarihi` ASC",
            bas + " 00:00:00", bit + " 23:59:59"))
        {
            string gun = s.Metin("teslim_tarihi");
            // The key combines brand name (or "—") with a month and year taken from the yyyy-MM-dd
            // prefix of teslim_tarihi. A value without that prefix makes int.Parse or Substring
            // throw.
            string anahtar = (s.Bos("marka_id") ? "—" : app.GorunumAdi("marka", s.Tam("marka_id"))) + " · " + Tr.AyAdi(int.Parse(gun.Substring(5, 2), Inv)) + " " + gun[..4];
            // Each new group starts with all six status buckets set to 0, so the summary can read
            // every column key without a lookup failure.
            if (!grupDizin.TryGetValue(anahtar, out int idx)) { grupDizin[anahtar] = idx = gruplar.Count; gruplar.Add((anahtar, new Dictionary<string, decimal>(StringComparer.Ordinal) { ["toplam"] = 0, ["bekliyor"] = 0, ["portala_girildi"] = 0, ["onaylandi"] = 0, ["odendi"] = 0, ["itiraz"] = 0 }, 0)); }
            // g is a copy of the tuple. The dictionary inside it is shared, so bucket updates
            // stick, but the count must be written back below.
            var g = gruplar[idx];
            decimal tutar = s.Ondalik("hakedis_tutari");
            g.toplam["toplam"] += tutar;
            // An empty payout status is treated as not yet entered into the portal.
            string durum = !string.IsNullOrEmpty(s.Metin("hakedis_durum")) ? s.Metin("hakedis_durum") : "bekliyor";
            // An unexpected status gets its own bucket. It still adds to the total but has no
            // column in the summary.
            g.toplam[durum] = (g.toplam.TryGetValue(durum, out var eski) ? eski : 0) + tutar;
            gruplar[idx] = (g.etiket, g.toplam, g.adet + 1);
            // Only records still waiting to be entered into the portal go to the second table, in
            // delivery order, and clicks index into this list.
            if (durum == "bekliyor") bekleyen.Add(s);
        }
        var ozet = gruplar.Select(g => new object?[]
        {
            g.etiket, g.adet.ToString(Inv), Ui.Kalin(Tr.ParaBicim(g.toplam["toplam"], "₺")), Tr.ParaBicim(g.toplam["bekliyor"], "₺"), Tr.ParaBicim(g.toplam["portala_girildi"], "₺"), Tr.ParaBicim(g.toplam["onaylandi"], "₺"), Tr.ParaBicim(g.toplam["odendi"], "₺"), Tr.ParaBicim(g.toplam["itiraz"], "₺")
        }).ToList();
        var ozetTablo = Ui.Tablo(new TabloSutunu[] { new TabloSutunu("Marka · dönem", false, "2*", 190, true), new TabloSutunu("İş", true, "Auto"), new TabloSutunu("Hakediş", true, "*", 100), new TabloSutunu("Portala girilmedi", true, "*", 135), new TabloSutunu("Portala girildi", true, "*", 120), new TabloSutunu("Onaylandı"), new TabloSutunu("Ödendi"), new TabloSutunu("İtiraz") },
            ozet, bos: "Dönemde garanti içi iş yok.");
        var bekleyenSatir = bekleyen.Select(s => new object?[] { Ui.Kalin(s.Metin("servis_no")), app.GorunumAdi("marka", s.Tam("marka_id")), s.Metin("uretici_cagri_no"), Tr.TarihBicim(s["teslim_tarihi"]), Tr.ParaBicim(s["hakedis_tutari"], "₺") }).ToList();
        var bekleyenTablo = Ui.Tablo(new TabloSutunu[] { new TabloSutunu("Servis", false, "Auto"), "Marka", "Üretici çağrı no", new TabloSutunu("Teslim", false, "Auto"), new TabloSutunu("Hakediş", true, "Auto") }, bekleyenSatir,
            null, i => { Gezgin.Ac("servis_kaydi", bekleyen[i].Id); }, "Portala girilmeyi bekleyen iş yok.", true, null, false);
        return Ui.Dikey(16, DonemFormu(b, bas, bit), Ui.Kart(ozetTablo, "Marka × dönem garanti hakedişi"), Ui.Kart(bekleyenTablo, "Üretici portalına girilmemiş işler"),
            Ui.Ipucu("Hakediş = markanın iş başı işçilik birimi + yol satırı varsa yol birimi + garanti kapsamındaki parçaların liste bedeli. Üretici portallarına otomatik aktarım yoktur; bu liste portala giriş ve tahsil takibi içindir."));
    }

    // ------------------------------------------------------------------
    // Kasa ve teknisyende nakit
    // ------------------------------------------------------------------

    /// <summary>Teknisyende bekleyen nakit (geç teslim işaretiyle) ve açık alacak 0–30/31–60/60+ gün yaşlandırması.</summary>
    public static object Kasa(Uygulama app, SayfaBaglami b)
    {
        var teknisyende = new List<object?[]>(); var tekIdler = new List<long>(); decimal tekToplam = 0;
        // Open cash still held by a technician is grouped per collector, with a count, a sum and
        // the oldest collection date.
        foreach (var g in app.Db.Satirlar("SELECT `tahsil_eden_id`, COUNT(*) AS `adet`, SUM(`tutar`) AS `tutar`, MIN(`tarih`) AS `en_eski` FROM `tahsilat` WHERE `odeme_sekli` = 'nakit' AND `kasa_durumu` = 'teknisyende' GROUP BY `tahsil_eden_id`"))
        {
            // The badge appears once the oldest cash is at least one day old.
            int gece = Ur.GunFarki(g.Metin("en_eski"), Tr.Bugun());
            UIElement? enEski = gece >= 1 ? Ui.Yatay(8, Ui.Yazi(Tr.TarihBicim(g["en_eski"])), Ui.Rozet(gece + " gündür teslim edilmedi", "kirmizi")) : Ui.Yazi(Tr.TarihBicim(g["en_eski"]));
            // tekIdler stays parallel to the rows. An empty collector shows as "—", and the click
            // handler below skips id 0.
            tekIdler.Add(g.Tam("tahsil_eden_id")); teknisyende.Add(new object?[] { g.Bos("tahsil_eden_id") ? "—" : app.GorunumAdi("teknisyen", g.Tam("tahsil_eden_id")), g.Tam("adet").ToString(Inv), Ui.Kalin(Tr.ParaBicim(g["tutar"], "₺")), enEski });
            tekToplam += g.Ondalik("tutar");
        }
        var tekTablo = Ui.Tablo(new TabloSutunu[] { "Teknisyen", new TabloSutunu("Tahsilat", true, "Auto"), new TabloSutunu("Bekleyen nakit", true, "Auto"), new TabloSutunu("En eski", false, "1.3*") },
            teknisyende, new object?[] { "Toplam", null, Tr.ParaBicim(tekToplam, "₺"), null },
            i => { if (tekIdler[i] != 0) Gezgin.Liste("tahsilat", new { tahsil_eden_id = tekIdler[i], kasa_durumu = "teknisyende" }); },
            "Teknisyende bekleyen nakit yok.", true, null, false);

        var yas = new List<(long musteri, decimal g0, decimal g31, decimal g61, int adet)>();
        var musteriDizin = new Dictionary<long, int>();
        // The 0.009 threshold ignores leftover fractions below one kuruş. Only completed,
        // delivered or closed jobs count as receivables.
        foreach (var s in app.Db.Satirlar("SELECT * FROM `servis_kaydi` WHERE `kalan_tutar` > 0.009 AND `durum` IN ('tamamlandi','teslim_edildi','kapandi') ORDER BY `teslim_tarihi` ASC"))
        {
            // Age is measured from delivery, or from completion when delivery is empty, or from
            // registration when both are empty.
            int gun = Ur.GunFarki(!s.Bos("teslim_tarihi") ? s.Metin("teslim_tarihi") : !s.Bos("tamamlanma_tarihi") ? s.Metin("tamamlanma_tarihi") : s.Metin("kayit_tarihi"), Tr.Bugun());
            long m = s.Tam("musteri_id");
            // Jobs are merged per customer. musteriDizin keeps each customer's first-seen position
            // in yas.
            if (!musteriDizin.TryGetValue(m, out int i)) { musteriDizin[m] = i = yas.Count; yas.Add((m, 0, 0, 0, 0)); }
            var v = yas[i]; decimal k = s.Ondalik("kalan_tutar");
            // Buckets are 0–30 days, 31–60 days and over 60 days, so 45 days adds to g31. Tuples
            // are values, so the updated tuple is stored back at index i.
            yas[i] = gun <= 30 ? (v.musteri, v.g0 + k, v.g31, v.g61, v.adet + 1) : gun <= 60 ? (v.musteri, v.g0, v.g31 + k, v.g61, v.adet + 1) : (v.musteri, v.g0, v.g31, v.g61 + k, v.adet + 1);
        }
        var yasSatir = yas.Select(v => new object?[] { app.GorunumAdi("musteri", v.musteri), v.adet.ToString(Inv), Tr.ParaBicim(v.g0, "₺"), Tr.ParaBicim(v.g31, "₺"), Tr.ParaBicim(v.g61, "₺"), Ui.Kalin(Tr.ParaBicim(v.g0 + v.g31 + v.g61, "₺")) }).ToList();
        // Footer totals are summed per bucket across all customers, and their sum gives the grand
        // total.
        decimal t0 = yas.Sum(v => v.g0), t31 = yas.Sum(v => v.g31), t61 = yas.Sum(v => v.g61);
        var yasTablo = Ui.Tablo(new TabloSutunu[] { new TabloSutunu("Müşteri", false, "1.6*"), new TabloSutunu("İş", true, "Auto"), new TabloSutunu("0–30 gün"), new TabloSutunu("31–60 gün"), new TabloSutunu("60+ gün"), new TabloSutunu("Toplam") },
            yasSatir, new object?[] { "Toplam", null, Tr.ParaBicim(t0, "₺"), Tr.ParaBicim(t31, "₺"), Tr.ParaBicim(t61, "₺"), Tr.ParaBicim(t0 + t31 + t61, "₺") },
            i => { Gezgin.Ac("musteri", yas[i].musteri); }, "Açık alacak yok.");
        // Kasa shows no period form, because both tables reflect the current state up to today.
        return Ui.Dikey(16, Ui.Kart(tekTablo, "Teknisyende bekleyen nakit"), Ui.Ipucu("Gün sonu kasa teslimi: Tahsilatlar listesinde \"Kasa durumu: Teknisyende\" filtresiyle kayıtları açıp \"Kasaya teslim\" seçin; teslim zamanı ve teslim alan kullanıcı otomatik yazılır."),
            Ui.Kart(yasTablo, "Açık alacak yaşlandırma (teslimden bu yana)"));
    }
}
