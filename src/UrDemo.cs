/*
 * Fills an application with a connected set of sample records dated relative to today. Yukle saves
 * the records in dependency order (users, depots and parts, stock movements, brands, technicians,
 * customers, devices, service jobs, payments, a message), because each Kaydet call returns the new
 * record's id and later records store those ids as references. Dates come from Gun and Zaman, so
 * the same jobs land on today, yesterday or weeks back whenever it runs. Service and payment
 * records go through the local helpers Servis and Tahsil, which share the app and the save option.
 */
using CY.Veri;

namespace UstaRota;

/// <summary>
/// Demo verisi: merkez ve araç depoları, parçalar, yetkili / yetkisiz markalar, teknisyenler (biri
/// teknisyen rolündeki kullanıcıya bağlı), İYS onaylı ve onaysız müşteriler, her gruptan cihaz;
/// bugünün planlı / yolda / teslim edilmiş işleri, yeni, atölyede ve parça bekleyen işler, tahsilatlı
/// teslimler. Her kayıt sektörün kurallarından geçerek (Kaydet) yazılır.
/// </summary>
public static class UrDemo
{
    /// <summary>
    /// The same option value is passed to every Kaydet call in this class; the closing Ur.MesajYaz
    /// call does not take it.
    /// </summary>
    static readonly KaydetSecenek Sessiz = KaydetSecenek.SessizSecenek;

    /// <summary>
    /// Shifts today's date by fark days through Ur.GunEkle: negative is past, positive is future,
    /// so Gun(-40) is forty days ago and Gun(300) is three hundred days ahead.
    /// </summary>
    static string Gun(int fark) => Ur.GunEkle(Tr.Bugun(), fark);
    /// <summary>
    /// Joins the shifted date and a clock time with one space, e.g. Zaman(-60, "10:00:00") is the
    /// date sixty days ago followed by " 10:00:00".
    /// </summary>
    static string Zaman(int fark, string saat) => Gun(fark) + " " + saat;

    /// <summary>
    /// Builds one line item for a service record. The VAT rate is fixed at 20 for every line. parca
    /// is left null for labour and travel lines. garanti is set to 1 only on the two lines of the
    /// past warranty repair.
    /// </summary>
    static Kayit Satir(string tur, string aciklama, decimal miktar, decimal fiyat, long? parca = null, int garanti = 0) => new()
    {
        ["kalem_turu"] = tur, ["aciklama"] = aciklama, ["miktar"] = miktar, ["birim_fiyat"] = fiyat, ["kdv_orani"] = 20,
        ["parca_id"] = parca, ["garanti_kapsaminda"] = garanti,
    };

    /// <summary>
    /// The order matters because later records take ids from earlier ones. A technician needs a
    /// user id and a van depot id, a device needs a customer and a brand, a service needs a device
    /// and a technician, and a payment needs a service id.
    /// </summary>
    public static void Yukle(Uygulama app)
    {
        // Stored through AyarYaz as a setting rather than as a record.
        app.AyarYaz("firma_telefon", "02242110000");
        // ───── kullanıcılar, depolar, parçalar
        app.Kaydet("kullanici", new Kayit { ["kullanici_adi"] = "yonetici", ["ad_soyad"] = "Selin Aksoy", ["rol"] = "yonetici" }, null, null, Sessiz);
        app.Kaydet("kullanici", new Kayit { ["kullanici_adi"] = "operator", ["ad_soyad"] = "Ayşe Korkmaz", ["rol"] = "operator" }, null, null, Sessiz);
        // Murat's user id is kept so his technician record can point to it through kullanici_id.
        // No other technician gets a user.
        long muratKullanici = app.Kaydet("kullanici", new Kayit { ["kullanici_adi"] = "murat", ["ad_soyad"] = "Murat Yılmaz", ["rol"] = "teknisyen" }, null, null, Sessiz);

        // Only the central depot has a last stock-count date.
        long merkez = app.Kaydet("depo", new Kayit { ["ad"] = "Merkez depo", ["tur"] = "merkez", ["son_sayim_tarihi"] = Gun(-40) }, null, null, Sessiz);
        // One van depot per technician; each id becomes that technician's depo_id below.
        long aracMurat = app.Kaydet("depo", new Kayit { ["ad"] = "Araç 16 ABC 123 (Murat)", ["tur"] = "arac" }, null, null, Sessiz);
        long aracEmre = app.Kaydet("depo", new Kayit { ["ad"] = "Araç 16 DEF 456 (Emre)", ["tur"] = "arac" }, null, null, Sessiz);
        long aracHakan = app.Kaydet("depo", new Kayit { ["ad"] = "Araç 16 GHJ 789 (Hakan)", ["tur"] = "arac" }, null, null, Sessiz);

        // Columns: stock code, name, purchase price, sale price, minimum stock, average supply
        // days, and the quantity first received into the central depot.
        var parcalar = new (string Kod, string Ad, decimal Alis, decimal Satis, decimal Min, int Tedarik, decimal Merkez)[]
        {
            ("KMB-GT8", "Kombi genleşme tankı 8 lt", 850, 1450, 3, 3, 8),
            ("KMB-PMP", "Kombi sirkülasyon pompası", 2100, 3400, 2, 5, 4),
            ("KMB-ELK", "Kombi ateşleme elektrodu", 180, 420, 5, 2, 12),
            ("KLM-KAP", "Klima kapasitörü 35 µF", 160, 380, 4, 2, 10),
            ("GAZ-R32", "R32 soğutucu gaz (kg)", 420, 900, 5, 4, 15),
            ("BYZ-KLT", "Çamaşır makinesi kapak kilidi", 260, 650, 2, 7, 1),
            ("BYZ-TRM", "Buzdolabı termostatı", 310, 720, 2, 7, 3),
        };
        // Collects part ids in the same order as parcalar. The van loading and the part line below
        // pick parts by position, so parca[0] is the KMB-GT8 expansion tank.
        var parca = new List<long>();
        foreach (var p in parcalar)
        {
            // The supplier is chosen by the ordinal "BYZ" prefix: the two white-goods parts get
            // the first supplier, the other five the second.
            var id = app.Kaydet("parca", new Kayit
            {
                ["stok_kodu"] = p.Kod, ["ad"] = p.Ad, ["alis_fiyati"] = p.Alis, ["satis_fiyati"] = p.Satis, ["min_stok"] = p.Min,
                ["ortalama_tedarik_gun"] = p.Tedarik, ["tedarikci"] = p.Kod.StartsWith("BYZ", StringComparison.Ordinal) ? "Beyaz Eşya Yedek Parça A.Ş." : "Isı Teknik Yedek Parça",
            }, null, null, Sessiz);
            parca.Add(id);
            // Each part is received into the central depot sixty days ago. The van transfers that
            // follow are dated fifty days ago and move part of that stock. For KMB-GT8, 8 are
            // received and 2 go to Murat's van and 2 to Hakan's. BYZ-KLT is loaded onto no van.
            app.Kaydet("stok_hareket", new Kayit { ["tarih"] = Zaman(-60, "10:00:00"), ["hareket_turu"] = "alis_girisi", ["parca_id"] = id, ["hedef_depo_id"] = merkez, ["miktar"] = p.Merkez, ["belge_no"] = "FT-2026-" + p.Kod }, null, null, Sessiz);
        }
        // Van loading: part → (van, quantity)
        foreach (var (p, depo, miktar) in new[] { (0, aracMurat, 2m), (2, aracMurat, 4m), (3, aracMurat, 3m), (4, aracMurat, 3m), (0, aracHakan, 2m), (1, aracHakan, 1m), (2, aracHakan, 3m), (3, aracEmre, 4m), (4, aracEmre, 4m), (6, aracEmre, 1m) })
            app.Kaydet("stok_hareket", new Kayit { ["tarih"] = Zaman(-50, "08:30:00"), ["hareket_turu"] = "transfer", ["parca_id"] = parca[p], ["kaynak_depo_id"] = merkez, ["hedef_depo_id"] = depo, ["miktar"] = miktar, ["aciklama"] = "Araç yükleme" }, null, null, Sessiz);

        // ───── markalar
        long vaillant = app.Kaydet("marka", new Kayit
        {
            ["ad"] = "Vaillant", ["yetki_durumu"] = "yetkili_servis", ["yetki_belge_no"] = "YS-16-004211", ["yetki_bitis"] = Gun(300), ["serbis_kontrol_tarihi"] = Gun(-20),
            ["varsayilan_garanti_ay"] = 24, ["azami_tamir_is_gunu"] = 20, ["hakedis_iscilik_birim"] = 650, ["hakedis_yol_birim"] = 150,
        }, null, null, Sessiz);
        // Unlike Vaillant, Daikin gets no yetki_bitis, and its serbis_kontrol_tarihi is 120 days
        // back.
        long daikin = app.Kaydet("marka", new Kayit
        {
            ["ad"] = "Daikin", ["yetki_durumu"] = "yetkili_servis", ["yetki_belge_no"] = "YS-16-007730", ["serbis_kontrol_tarihi"] = Gun(-120),
            ["varsayilan_garanti_ay"] = 36, ["hakedis_iscilik_birim"] = 700, ["hakedis_yol_birim"] = 175,
        }, null, null, Sessiz);
        // Demirdöküm is authorized, but its yetki_bitis lies fifteen days in the past. Arçelik and
        // Bosch are saved as unauthorized, with no payout rates.
        long demirdokum = app.Kaydet("marka", new Kayit { ["ad"] = "Demirdöküm", ["yetki_durumu"] = "yetkili_servis", ["yetki_bitis"] = Gun(-15), ["hakedis_iscilik_birim"] = 600 }, null, null, Sessiz);
        long arcelik = app.Kaydet("marka", new Kayit { ["ad"] = "Arçelik", ["yetki_durumu"] = "yetkisiz" }, null, null, Sessiz);
        long bosch = app.Kaydet("marka", new Kayit { ["ad"] = "Bosch", ["yetki_durumu"] = "yetkisiz" }, null, null, Sessiz);

        // ───── teknisyenler
        long murat = app.Kaydet("teknisyen", new Kayit
        {
            ["ad_soyad"] = "Murat Yılmaz", ["telefon"] = "05321112233", ["kullanici_id"] = muratKullanici, ["uzmanlik"] = "kombi,klima", ["bolgeler"] = "Nilüfer, Osmangazi",
            ["gunluk_kapasite"] = 6, ["depo_id"] = aracMurat, ["arac_plaka"] = "16 ABC 123", ["fgaz_belge_no"] = "FG-16-2231", ["fgaz_belge_bitis"] = Gun(400),
            ["dogalgaz_sertifika_bitis"] = Gun(200), ["max_iskonto_yuzde"] = 10, ["prim_orani"] = 10, ["is_basi_prim"] = 25,
        }, null, null, Sessiz);
        // Emre has no dogalgaz_sertifika_bitis, only an F-gas certificate.
        long emre = app.Kaydet("teknisyen", new Kayit
        {
            ["ad_soyad"] = "Emre Kaya", ["telefon"] = "05334445566", ["uzmanlik"] = "klima,beyaz_esya", ["bolgeler"] = "Yıldırım, Osmangazi",
            ["gunluk_kapasite"] = 5, ["depo_id"] = aracEmre, ["arac_plaka"] = "16 DEF 456", ["fgaz_belge_no"] = "FG-16-3310", ["fgaz_belge_bitis"] = Gun(150),
            ["max_iskonto_yuzde"] = 5, ["prim_orani"] = 8, ["is_basi_prim"] = 20,
        }, null, null, Sessiz);
        // Hakan's F-gas certificate end date is thirty days in the past, while his gas certificate
        // runs ninety more days.
        long hakan = app.Kaydet("teknisyen", new Kayit
        {
            ["ad_soyad"] = "Hakan Demir", ["telefon"] = "05357778899", ["uzmanlik"] = "kombi,beyaz_esya", ["bolgeler"] = "Nilüfer, Mudanya",
            ["gunluk_kapasite"] = 6, ["depo_id"] = aracHakan, ["arac_plaka"] = "16 GHJ 789", ["fgaz_belge_no"] = "FG-15-0912", ["fgaz_belge_bitis"] = Gun(-30),
            ["dogalgaz_sertifika_bitis"] = Gun(90), ["max_iskonto_yuzde"] = 5, ["prim_orani"] = 8, ["is_basi_prim"] = 20,
        }, null, null, Sessiz);

        // ───── müşteriler ve cihazlar
        long Musteri(string ad, string tel, string ilce, string mahalle, string adres, bool iys, string tur = "bireysel") => app.Kaydet("musteri", new Kayit
        {
            ["tur"] = tur, ["ad_soyad"] = ad, ["telefon"] = tel, ["il"] = "Bursa", ["ilce"] = ilce, ["mahalle"] = mahalle, ["adres"] = adres,
            ["kaynak"] = "telefon", ["kvkk_onay"] = 1, ["iys_onay"] = iys ? 1 : 0,
        }, null, null, Sessiz);
        // satinGun is a day offset, and installation is dated three days after purchase. For
        // example, -365 gives purchase 365 days ago and installation 362 days ago. Devices without
        // gas default to "yok" with a null charge.
        long Cihaz(long musteri, string tur, long marka, string model, string seri, int satinGun, string? sonBakim = null, string gaz = "yok", decimal? sarj = null) => app.Kaydet("cihaz", new Kayit
        {
            ["musteri_id"] = musteri, ["cihaz_turu"] = tur, ["marka_id"] = marka, ["model"] = model, ["seri_no"] = seri,
            ["satin_alma_tarihi"] = Gun(satinGun), ["montaj_tarihi"] = Gun(satinGun + 3), ["son_bakim"] = sonBakim, ["gaz_tipi"] = gaz, ["gaz_sarj_kg"] = sarj,
        }, null, null, Sessiz);

        // Ayşe, Zeynep, the hotel and Fatma are saved with İYS consent; Mehmet and Ali without.
        // Every customer gets KVKK consent 1.
        long ayse = Musteri("Ayşe Çelik", "05321234567", "Nilüfer", "Görükle", "Atatürk Cad. No:12 D:4", true);
        long mehmet = Musteri("Mehmet Öztürk", "05359876543", "Osmangazi", "Çekirge", "Çekirge Cad. No:45", false);
        long zeynep = Musteri("Zeynep Arslan", "05442223344", "Yıldırım", "Setbaşı", "Kurtuluş Sk. No:7", true);
        long otel = Musteri("Uludağ Termal Otel", "02242334455", "Osmangazi", "Çekirge", "Kükürtlü Cad. No:2", true, "kurumsal");
        long ali = Musteri("Ali Şahin", "05066667788", "Nilüfer", "Fethiye", "Fethiye Mah. 214. Sk. No:3", false);
        long fatma = Musteri("Fatma Yıldız", "05051239876", "Mudanya", "Güzelyalı", "Sahil Yolu No:88", true);
        // A second save passes Ali's id as the third argument with only the blacklist flag and a
        // note. The note matches his fridge job further down, which gets no payment.
        app.Kaydet("musteri", new Kayit { ["kara_liste"] = 1, ["notlar"] = "İki teslimde ödeme alınamadı." }, ali, null, Sessiz);

        // Ayşe's boiler is used twice: for the past warranty repair and for today's F28 call.
        long kombiAyse = Cihaz(ayse, "kombi", vaillant, "ecoTEC pro 24", "21184400123", -365, Gun(-330));
        long klimaZeynep = Cihaz(zeynep, "klima_split", daikin, "Sensira 12000", "E20931177", -200, null, "R32", 1.1m);
        long klimaOtel = Cihaz(otel, "klima_salon", daikin, "FVA100A", "J71002233", -1300, Gun(-200), "R410A", 3.5m);
        long kombiMehmet = Cihaz(mehmet, "kombi", demirdokum, "Nitromix 24", "DD7788120", -1500, Gun(-350));
        long camasirMehmet = Cihaz(mehmet, "camasir", bosch, "Serie 6 WAT28", "FD9805011", -800);
        long buzdolabiAli = Cihaz(ali, "buzdolabi", arcelik, "No-Frost 570", "AR5566001", -1100);
        long kombiFatma = Cihaz(fatma, "kombi", vaillant, "ecoTEC plus 28", "21184409876", -1200, Gun(-340));
        long sofbenFatma = Cihaz(fatma, "sofben", vaillant, "atmoMAG 11", "21107700055", -1000);

        // ───── servis kayıtları
        long Servis(Kayit k, IEnumerable<Kayit>? satirlar = null) => app.Kaydet("servis_kaydi", k, null, satirlar, Sessiz);
        void Tahsil(long servis, decimal tutar, long teknisyen, string sekil, string tarih, string? kasa = null) =>
            app.Kaydet("tahsilat", new Kayit { ["servis_kaydi_id"] = servis, ["tutar"] = tutar, ["odeme_sekli"] = sekil, ["tahsil_eden_id"] = teknisyen, ["tarih"] = tarih, ["kasa_durumu"] = kasa }, null, null, Sessiz);

        // Delivered in the past: warranty repair (brand payout), paid repair with a payment, an unpaid balance.
        Servis(new Kayit
        {
            ["cihaz_id"] = kombiAyse, ["ariza_tanimi"] = "Sıcak su gelmiyor", ["ariza_kodu"] = "sicak_su_yok", ["kayit_tarihi"] = Zaman(-40, "09:10:00"),
            ["teknisyen_id"] = murat, ["planlanan_tarih"] = Gun(-39), ["durum"] = "teslim_edildi", ["tespit"] = "Üç yollu vana motoru arızalı",
            ["yapilan_islem"] = "Üç yollu vana motoru değiştirildi, sistem test edildi.", ["uretici_cagri_no"] = "VC-2026-118822",
            ["tamamlanma_tarihi"] = Zaman(-36, "15:20:00"), ["teslim_tarihi"] = Zaman(-36, "15:30:00"), ["memnuniyet_puani"] = 5, ["fis_gonderim"] = "whatsapp",
        }, [Satir("iscilik", "Garanti işçiliği", 1, 900, null, 1), Satir("yol_ucreti", "Yol", 1, 200, null, 1)]);
        // The lines come to 1450 + 750 = 2200 before the 20 percent VAT. The 1500 card payment
        // taken five minutes before delivery covers less than that, leaving a balance.
        long kombiDegisim = Servis(new Kayit
        {
            ["cihaz_id"] = kombiMehmet, ["ariza_tanimi"] = "Kombi basınç düşürüyor", ["ariza_kodu"] = "basinc", ["kayit_tarihi"] = Zaman(-20, "10:00:00"),
            ["garanti_kapsami"] = "garanti_disi", ["teknisyen_id"] = hakan, ["planlanan_tarih"] = Gun(-19), ["ucret_onayi"] = "onaylandi", ["durum"] = "teslim_edildi",
            ["tespit"] = "Genleşme tankı membranı delik", ["yapilan_islem"] = "Genleşme tankı değiştirildi, basınç 1,5 bar'a ayarlandı.",
            ["tamamlanma_tarihi"] = Zaman(-19, "14:00:00"), ["teslim_tarihi"] = Zaman(-19, "14:10:00"), ["memnuniyet_puani"] = 4, ["olcum_su_basinci"] = 1.5m,
        }, [Satir("parca", "Kombi genleşme tankı 8 lt", 1, 1450, parca[0]), Satir("iscilik", "İşçilik", 1, 750)]);
        Tahsil(kombiDegisim, 1500, hakan, "kredi_karti", Zaman(-19, "14:05:00"));
        // This delivered job, 600 labour plus 150 travel, gets no Tahsil call.
        Servis(new Kayit
        {
            ["cihaz_id"] = buzdolabiAli, ["ariza_tanimi"] = "Soğutmuyor", ["ariza_kodu"] = "sogutmuyor", ["kayit_tarihi"] = Zaman(-70, "11:00:00"),
            ["garanti_kapsami"] = "garanti_disi", ["teknisyen_id"] = emre, ["planlanan_tarih"] = Gun(-69), ["ucret_onayi"] = "onaylandi", ["durum"] = "teslim_edildi",
            ["yapilan_islem"] = "Termostat değiştirildi.", ["tamamlanma_tarihi"] = Zaman(-68, "16:00:00"), ["teslim_tarihi"] = Zaman(-68, "16:10:00"),
        }, [Satir("iscilik", "Termostat değişimi işçiliği", 1, 600), Satir("yol_ucreti", "Yol", 1, 150)]);

        // Today: delivered (paid in cash, still with the technician), planned, en route, on site.
        var bugun = Tr.Bugun();
        // One labour line of 500 at 20 percent VAT gives 500 × 1.20 = 600, the cash amount
        // collected next.
        long teslimBugun = Servis(new Kayit
        {
            ["cihaz_id"] = camasirMehmet, ["ariza_tanimi"] = "Kapak açılmıyor", ["ariza_kodu"] = "kapak_kilit", ["kayit_tarihi"] = Zaman(-2, "09:30:00"),
            ["garanti_kapsami"] = "garanti_disi", ["teknisyen_id"] = hakan, ["planlanan_tarih"] = bugun, ["rota_sira"] = 1, ["planlanan_aralik"] = "09-12",
            ["ucret_onayi"] = "onaylandi", ["durum"] = "teslim_edildi", ["yapilan_islem"] = "Kapak kilidi değiştirildi.", ["fis_gonderim"] = "whatsapp",
        }, [Satir("iscilik", "İşçilik", 1, 500)]);
        // No kasa argument is passed, so kasa_durumu is stored as null.
        Tahsil(teslimBugun, 600, hakan, "nakit", Tr.Simdi());
        // No durum is given, so the status is whatever Kaydet assigns by default. Murat's route
        // has this job first and the water heater job second.
        Servis(new Kayit
        {
            ["cihaz_id"] = kombiFatma, ["ariza_tanimi"] = "Petekler ısınmıyor", ["ariza_kodu"] = "isitmiyor", ["garanti_kapsami"] = "garanti_disi",
            ["teknisyen_id"] = murat, ["planlanan_tarih"] = bugun, ["rota_sira"] = 1, ["planlanan_aralik"] = "09-12", ["oncelik"] = "acil",
        });
        // Departure is stamped with the current time through Tr.Simdi.
        Servis(new Kayit
        {
            ["cihaz_id"] = klimaOtel, ["ariza_tanimi"] = "Salon kliması su akıtıyor", ["ariza_kodu"] = "su_akitiyor", ["garanti_kapsami"] = "garanti_disi",
            ["teknisyen_id"] = emre, ["planlanan_tarih"] = bugun, ["rota_sira"] = 1, ["planlanan_aralik"] = "12-15", ["durum"] = "yolda", ["yola_cikis"] = Tr.Simdi(),
        });
        // Departed at 11:40 and arrived at 12:05 today, matching the "yerinde" status.
        Servis(new Kayit
        {
            ["cihaz_id"] = sofbenFatma, ["ariza_tanimi"] = "Şofben yanıp sönüyor", ["ariza_kodu"] = "calismiyor", ["garanti_kapsami"] = "garanti_disi",
            ["teknisyen_id"] = murat, ["planlanan_tarih"] = bugun, ["rota_sira"] = 2, ["planlanan_aralik"] = "12-15", ["durum"] = "yerinde",
            ["yola_cikis"] = Zaman(0, "11:40:00"), ["varis"] = Zaman(0, "12:05:00"),
        });

        // Open work: unassigned new calls, a device in the workshop, a job waiting for a part.
        Servis(new Kayit
        {
            ["cihaz_id"] = kombiAyse, ["ariza_tanimi"] = "Kombi F28 hatası veriyor", ["ariza_kodu"] = "hata_kodu", ["hata_kodu"] = "F28",
            ["kayit_tarihi"] = Zaman(-1, "17:45:00"), ["kaynak"] = "whatsapp",
        });
        // No technician, planned date or kayit_tarihi; only the "cok_acil" priority and source are
        // set.
        Servis(new Kayit
        {
            ["cihaz_id"] = kombiMehmet, ["ariza_tanimi"] = "Kombi dolabında gaz kokusu", ["ariza_kodu"] = "gaz_kokusu", ["oncelik"] = "cok_acil",
            ["garanti_kapsami"] = "garanti_disi", ["kaynak"] = "telefon",
        });
        // A workshop job: the device was collected eight days ago with a condition note. It
        // carries an estimated amount of 1800 and no line items.
        Servis(new Kayit
        {
            ["cihaz_id"] = camasirMehmet, ["ariza_tanimi"] = "Su almıyor", ["ariza_kodu"] = "su_almiyor", ["garanti_kapsami"] = "garanti_disi",
            ["kayit_tarihi"] = Zaman(-9, "10:20:00"), ["teknisyen_id"] = emre, ["planlanan_tarih"] = Gun(-8), ["servis_yeri"] = "atolye", ["durum"] = "atolyede",
            ["cihaz_teslim_alma_tarihi"] = Gun(-8), ["aksesuar_hasar_notu"] = "Hortumlar ve kapak contası ile teslim alındı; ön panelde çizik.", ["tahmini_tutar"] = 1800,
        });
        // First saved as an ordinary assigned job with an arrival time; its id is kept for the
        // status change that follows.
        long bekleyen = Servis(new Kayit
        {
            ["cihaz_id"] = klimaZeynep, ["ariza_tanimi"] = "Klima soğutmuyor, dış ünite çalışmıyor", ["ariza_kodu"] = "sogutmuyor",
            ["kayit_tarihi"] = Zaman(-12, "13:00:00"), ["teknisyen_id"] = emre, ["planlanan_tarih"] = Gun(-11), ["varis"] = Zaman(-11, "10:00:00"),
        });
        // Updates the job saved just above by id, changing its status to "parca_bekliyor" and
        // adding the finding. It is done as a separate save rather than set in the first record.
        app.Kaydet("servis_kaydi", new Kayit { ["durum"] = "parca_bekliyor", ["tespit"] = "Dış ünite fan motoru yanık (Daikin orijinal parça)" }, bekleyen, null, Sessiz);

        // A maintenance campaign message already sent to a consenting customer.
        Ur.MesajYaz(app, "bakim_hatirlatma", new Kayit { ["musteri_id"] = fatma, ["cihaz_id"] = kombiFatma, ["marka_id"] = vaillant }, "gonderildi",
            new Ur.MesajEk { Tarih = Zaman(-3, "10:00:00"), KampanyaKodu = BakimKampanyaSayfasi.KampanyaKodu("kombi"), Yanit = "olumlu" });
    }
}
