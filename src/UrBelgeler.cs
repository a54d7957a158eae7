/*
 * Renders two printable documents for a service record: a full service receipt and a device intake
 * receipt. Both methods take a BelgeYazici, the service record and the application, and write
 * boxes, tables, notes and signatures onto it in a fixed order. They look up the customer, device
 * and brand records the same way. Text taken from records goes through K before it is placed in
 * the output.
 */
using CY.Belge;
using CY.Veri;

namespace UstaRota;

public static class UrBelgeler
{
    /// <summary>
    /// Swaps a null for an empty string before escaping, so a missing field prints as blank and
    /// never reaches BelgeBicim.Kacis as null.
    /// </summary>
    private static string K(string metin) => BelgeBicim.Kacis(metin ?? string.Empty);

    public static void ServisFisi(BelgeYazici b, Kayit s, Uygulama app)
    {
        var m = app.Bul("musteri", s.Tam("musteri_id"));
        var c = app.Bul("cihaz", s.Tam("cihaz_id"));
        // Brand and technician stay null when their id column is empty, and later lines read them
        // with null-conditional access.
        var marka = s.Bos("marka_id") ? null : app.Bul("marka", s.Tam("marka_id"));
        var teknisyen = s.Bos("teknisyen_id") ? null : app.Bul("teknisyen", s.Tam("teknisyen_id"));
        var kalemler = app.Kalemler("servis_kaydi", s.Id);
        // Only the "teslim_edildi" and "kapandi" states count as delivered. This flag controls
        // whether the delivery date is shown and whether the verification-code note is added.
        var teslimEdildi = s.Metin("durum") is "teslim_edildi" or "kapandi";
        // The warranty flag changes both the label and the source of the date row below, and the
        // parts-return sentence in the notes.
        var garantili = Ur.Garantili.Contains(s.Metin("garanti_kapsami"));
        b.Kutu($"Servis fişi {K(s.Metin("servis_no"))}", k =>
        {
            // For warranty jobs the date row shows the fault report date. Otherwise it shows the
            // device pickup date, or azami_baslangic when no pickup date is stored.
            k.TanimTablosu(
            [
                ("Servis tipi", K(app.Goster("servis_kaydi", "servis_tipi", s["servis_tipi"]))),
                ("Garanti kapsamı", K(app.Goster("servis_kaydi", "garanti_kapsami", s["garanti_kapsami"])) +
                    (s.Bos("uretici_cagri_no") ? string.Empty : $" · çağrı no {K(s.Metin("uretici_cagri_no"))}")),
                (garantili ? "Arıza bildirim tarihi" : "Cihazın teslim alındığı tarih",
                    Tr.TarihBicim(garantili ? s["ariza_bildirim_tarihi"] : (s.Bos("cihaz_teslim_alma_tarihi") ? s["azami_baslangic"] : s["cihaz_teslim_alma_tarihi"]))),
                ("Tüketiciye teslim tarihi", teslimEdildi ? Tr.TarihSaatBicim(s["teslim_tarihi"]) : "—"),
                ("Kayıt zamanı", Tr.TarihSaatBicim(s["kayit_tarihi"])),
                ("Azami tamir bitişi", Tr.TarihBicim(s["azami_bitis"])),
            ], 2);
        });
        // Extra days added to the warranty are mentioned under the warranty end date only when the
        // count is above zero.
        var uzama = s.Tam("garantiye_eklenen_gun");
        b.IkiSutun(
            sol: sol => sol.Kutu("Tüketici", k => k.TanimTablosu(
            [
                ("Ad soyad / ünvan", K(m?.Metin("ad_soyad"))),
                ("Telefon", Tr.TelefonBicim(m?.Metin("telefon"))),
                ("Adres", K(Ur.Adres(app, s))),
            ])),
            sag: sag => sag.Kutu("Cihaz", k => k.TanimTablosu(
            [
                ("Cinsi", Ur.Sec(Ur.CihazTurleri, s.Metin("cihaz_turu"))),
                ("Marka / model", K($"{marka?.Metin("ad")} {c?.Metin("model")}".Trim())),
                ("Seri no", K(c?.Metin("seri_no")) + (c == null || c.Bos("cihaz_no") ? string.Empty : $" · {K(c.Metin("cihaz_no"))}")),
                ("Garanti bitişi", (c != null && !c.Bos("garanti_bitis") ? Tr.TarihBicim(c["garanti_bitis"]) : "—") +
                    (uzama > 0 ? $" (tamirde geçen {uzama} gün eklendi)" : string.Empty)),
            ])));

        // An error code is appended to the customer's statement only when one is stored, and the
        // finding row appears only when it is filled.
        var ariza = new List<(string, string)> { ("Tüketici beyanı", K(s.Metin("ariza_tanimi")) + (s.Bos("hata_kodu") ? string.Empty : $" (hata kodu {K(s.Metin("hata_kodu"))})")) };
        if (!s.Bos("tespit")) ariza.Add(("Tespit", K(s.Metin("tespit"))));
        ariza.Add(("Yapılan işlem", K(s.Bos("yapilan_islem") ? "—" : s.Metin("yapilan_islem"))));
        b.Kutu("Arıza ve yapılan işlem", k => k.TanimTablosu(ariza));

        var olcum = new List<(string, string)>();
        // Each tuple gives a column, its label and its unit. A measurement becomes a row only when
        // its value is neither null nor empty.
        foreach (var (sutun, ad, br) in new[] { ("olcum_su_basinci", "Su basıncı", "bar"), ("olcum_baca_co", "Baca gazı CO", "ppm"),
            ("olcum_verim", "Yanma verimi", "%"), ("olcum_gaz_basinci", "Gaz basıncı", "bar"), ("olcum_akim", "Çekilen akım", "A"),
            ("olcum_ufleme", "Üfleme sıcaklığı", "°C") })
            if (!Cevir.NullVeyaBos(s[sutun])) olcum.Add((ad, $"{Tr.SayiKisa(s[sutun], 2)} {br}"));
        // The box is written only if at least one measurement or a checklist exists. The
        // next-maintenance row is added inside this block, so it does not appear when the box is
        // skipped.
        if (olcum.Count > 0 || !s.Bos("kontrol_listesi"))
        {
            if (!s.Bos("kontrol_listesi")) olcum.Add(("Kontrol edilenler", K(app.Goster("servis_kaydi", "kontrol_listesi", s["kontrol_listesi"]))));
            if (s.Metin("servis_tipi") == "periyodik_bakim" && c != null && !c.Bos("sonraki_bakim"))
                olcum.Add(("Sonraki bakım", Tr.TarihBicim(c["sonraki_bakim"])));
            b.Kutu("Ölçümler ve kontrol listesi", k => k.TanimTablosu(olcum));
        }

        // Every line item becomes seven cells. The discount cell stays empty unless the percentage
        // is above zero. The last cell shows ucretli_tutar plus kdv_tutari when garanti_kapsaminda
        // is empty (100 + 20 gives 120), and "Garanti" otherwise.
        var satirlar = kalemler.Select(k => (IReadOnlyList<string>)new[]
        {
            K(app.Goster("servis_kalem", "kalem_turu", k["kalem_turu"])), K(k.Metin("aciklama")), Tr.SayiKisa(k["miktar"], 2),
            Tr.ParaBicim(k["birim_fiyat"], "₺"), k.Ondalik("iskonto_yuzde") > 0 ? $"%{Tr.SayiKisa(k["iskonto_yuzde"], 4)}" : string.Empty,
            Tr.ParaBicim(k["tutar"], "₺"),
            k.Bos("garanti_kapsaminda") ? Tr.ParaBicim(k.Ondalik("ucretli_tutar") + k.Ondalik("kdv_tutari"), "₺") : "Garanti",
        }).ToList();
        // The placeholder keeps the seven-column shape by padding with six empty cells.
        if (satirlar.Count == 0) satirlar.Add(new[] { "Ücretlendirilen satır yok.", string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty });
        // Indexes 2–6 right-align every column from quantity to the customer amount.
        b.Tablo(["Tür", "Parça / hizmet", "Miktar", "Birim fiyat", "İsk.", "Tutar", "Müşteriye (KDV dahil)"], satirlar, sagaYasla: [2, 3, 4, 5, 6]);
        var toplamlar = new List<(string, string)>();
        // The covered-amount row appears only when the gross total exceeds the subtotal by more
        // than 0.009. For example, gross 1500 and subtotal 1200 give a row of 300, while a
        // fractional-kuruş gap gives no row.
        if (s.Ondalik("brut_toplam") > s.Ondalik("ara_toplam") + 0.009m) toplamlar.Add(("Garanti kapsamındaki tutar", Tr.ParaBicim(s.Ondalik("brut_toplam") - s.Ondalik("ara_toplam"), "₺")));
        toplamlar.Add(("Ara toplam", Tr.ParaBicim(s["ara_toplam"], "₺")));
        toplamlar.Add(("KDV", Tr.ParaBicim(s["kdv_toplam"], "₺")));
        toplamlar.Add(("Tahsil edilen", Tr.ParaBicim(s["tahsil_edilen"], "₺")));
        toplamlar.Add(("Kalan", Tr.ParaBicim(s["kalan_tutar"], "₺")));
        toplamlar.Add(("Genel toplam", Tr.ParaBicim(s["genel_toplam"], "₺")));
        b.Toplamlar(toplamlar);
        // The amount in words is printed only for a positive grand total.
        if (s.Ondalik("genel_toplam") > 0) b.Not($"Yalnız {Tr.Yaziyla(s.Ondalik("genel_toplam"))}.");

        var notlar = new List<string>();
        var yetki = Ur.YetkiIbaresi(marka);
        // The authorisation phrase is bolded and added only when it is non-empty.
        if (yetki.Length > 0) notlar.Add($"**{K(yetki)}**");
        // The labour warranty length comes from a sector setting, which defaults to 6 months.
        notlar.Add($"Yapılan işçilik {app.SektorAyarTam("iscilik_garanti_ay", 6)} ay süreyle servis garantisindedir. Değiştirilen parçalar " +
            (garantili ? "garanti kapsamında üreticiye iade edilir." : "talep edilirse tüketiciye teslim edilir."));
        if (teslimEdildi)
        {
            // When no company phone is set, the sentence asks the customer to call "servisimizi"
            // instead of a number.
            var tel = app.Ayar("firma_telefon");
            notlar.Add($"Fiş doğrulama kodu: **{Ur.DogrulamaKodu(app, s)}** — fişin servisimize ait olduğunu {(string.IsNullOrEmpty(tel) ? "servisimizi" : Tr.TelefonBicim(tel))} arayarak fiş no ve bu kodla doğrulayabilirsiniz.");
        }
        // The electronic-delivery note is written only for a delivery method other than paper. Its
        // ending depends on whether tuketici_onay is filled.
        if (!s.Bos("fis_gonderim") && s.Metin("fis_gonderim") != "kagit")
            notlar.Add($"Bu fiş tüketicinin talebiyle {K(app.Goster("servis_kaydi", "fis_gonderim", s["fis_gonderim"]))} yoluyla kalıcı veri saklayıcısıyla iletilmiştir" +
                (s.Bos("tuketici_onay") ? "." : "; tüketici alındığını onaylamıştır.") + " Tüketici isterse kâğıt nüsha verilir.");
        // All notes are joined with line breaks into one note block placed after the totals.
        b.Not(string.Join("\n", notlar));
        // Signature names come from the technician and customer records and may be null when those
        // records are absent.
        b.Imzalar(new Imza("Servis yetkilisi", teknisyen?.Metin("ad_soyad")), new Imza("Tüketici", m?.Metin("ad_soyad")));
    }

    public static void TeslimAlma(BelgeYazici b, Kayit s, Uygulama app)
    {
        var m = app.Bul("musteri", s.Tam("musteri_id"));
        var c = app.Bul("cihaz", s.Tam("cihaz_id"));
        var marka = s.Bos("marka_id") ? null : app.Bul("marka", s.Tam("marka_id"));
        // The day count is the brand's azami_tamir_is_gunu only when it is above zero. A missing
        // brand, or a value of 0, falls back to the sector setting, which defaults to 20.
        var gun = marka?.Tam("azami_tamir_is_gunu") is > 0 and var gun0 ? gun0 : app.SektorAyarTam("azami_is_gunu", 20);
        // Unlike the service receipt, a missing pickup date here falls back to the record's
        // creation date.
        b.Kutu($"Cihaz teslim alma belgesi · {K(s.Metin("servis_no"))}", k =>
        {
            k.TanimTablosu(
            [
                ("Teslim alma tarihi", Tr.TarihBicim(s.Bos("cihaz_teslim_alma_tarihi") ? s["kayit_tarihi"] : s["cihaz_teslim_alma_tarihi"])),
                ("Azami tamir süresi bitişi", $"**{Tr.TarihBicim(s["azami_bitis"])}** ({gun} iş günü)"),
                ("Garanti kapsamı", K(app.Goster("servis_kaydi", "garanti_kapsami", s["garanti_kapsami"]))),
                ("Tahmini tutar", s.Bos("tahmini_tutar") ? "Tespit sonrası bildirilecek" : Tr.ParaBicim(s["tahmini_tutar"], "₺")),
            ], 2);
        });
        b.IkiSutun(
            sol: sol => sol.Kutu("Tüketici", k => k.TanimTablosu(
            [
                ("Ad soyad / ünvan", K(m?.Metin("ad_soyad"))), ("Telefon", Tr.TelefonBicim(m?.Metin("telefon"))), ("Adres", K(Ur.Adres(app, s))),
            ])),
            sag: sag => sag.Kutu("Cihaz", k => k.TanimTablosu(
            [
                ("Cinsi", Ur.Sec(Ur.CihazTurleri, s.Metin("cihaz_turu"))), ("Marka / model", K($"{marka?.Metin("ad")} {c?.Metin("model")}".Trim())),
                ("Seri no", K(c?.Metin("seri_no"))), ("Satın alma", c != null && !c.Bos("satin_alma_tarihi") ? Tr.TarihBicim(c["satin_alma_tarihi"]) : "—"),
            ])));
        // With no accessory or damage note stored, the box reads "Belirtilmedi." rather than
        // staying blank.
        b.Kutu("Teslim alınan aksesuar ve görünür hasar", K(s.Bos("aksesuar_hasar_notu") ? "Belirtilmedi." : s.Metin("aksesuar_hasar_notu")));
        b.Kutu("Tüketici beyanı (arıza)", K(s.Metin("ariza_tanimi")) + (s.Bos("hata_kodu") ? string.Empty : $" (hata kodu {K(s.Metin("hata_kodu"))})"));
        var yetki = Ur.YetkiIbaresi(marka);
        // The inspection fee in the text comes from a sector setting, which defaults to 450 when
        // unset.
        b.Not((yetki.Length > 0 ? $"**{K(yetki)}**\n" : string.Empty) +
            $"Cihaz yukarıdaki durumda teslim alınmıştır. Onarım ücreti garanti dışı işlerde tüketicinin onayı alınmadan uygulanmaz; " +
            $"tüketici onarımı onaylamazsa yalnız tespit ücreti ({Tr.ParaBicim(app.SektorAyar("tespit_ucreti", 450), "₺")} + KDV) alınır. " +
            $"Tamir tamamlandığında tüketici telefonla / WhatsApp ile bilgilendirilir; teslim için bu belgenin ibrazı istenir.");
        // The service-side signature carries no name, leaving it to be signed by hand.
        b.Imzalar(new Imza("Teslim alan (servis)"), new Imza("Teslim eden (tüketici)", m?.Metin("ad_soyad")));
    }

}
