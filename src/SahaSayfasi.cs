/*
 * Builds the technician's field screen and records each step of a service visit on "servis_kaydi"
 * rows. Ciz picks a technician, either the user's own card in the technician role or one chosen by
 * parameter, and loads that day's jobs, older open jobs and the vehicle depot stock. It renders
 * one card per job through IsKarti, whose buttons depend on the job status. Yola çıktım calls
 * YolaCik, Vardım calls Vardim, and the finish form from BitirFormu packs its values into
 * BitirGirdisi for Bitir. Every action goes through the Islem local function in Ciz, which reloads
 * the record, checks its technician, runs the action and refreshes the page with the same day and
 * technician.
 */
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace UstaRota;

/// <summary>
/// Saha ekranı — teknisyenin kullandığı sayfa. Teknisyen rolündeki kullanıcı kendi kartıyla
/// çalışır; diğer kullanıcılar teknisyeni ve günü seçer. O günkü işler, diğer açık işler,
/// araç stoğu ve üzerindeki nakit gösterilir.
///
///  - Her şey anında veritabanına yazılır.
///  - Biten iş fiş olarak basılabilir ya da bilgisi WhatsApp ile gönderilebilir.
///  - Bitirme formu tespit, kontrol listesi, ölçümler, parça ve ücret onayı ile birçok
///    istisnayı (parça beklemesi, atölye, onay beklemesi, reddedilen fiyat) kapsar.
/// </summary>
public static class SahaSayfasi
{
    /// <summary>
    /// Ids and dates put into page parameters are formatted with the invariant culture, so
    /// parameter values do not depend on the user's regional settings.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Moves the job to "yolda" with the current time as departure. It also prepares a
    /// "teknisyen_yolda" message with state "hazirlandi"; nothing is sent here, which is why the
    /// notification asks the user to send it by WhatsApp.
    /// </summary>
    public static void YolaCik(Uygulama app, long sid)
    {
        string simdi = Tr.Simdi();
        // The status write and the message preparation are grouped in one app.Db.Islem call.
        app.Db.Islem(() =>
        {
            app.Kaydet("servis_kaydi", new Kayit
            {
                ["durum"] = "yolda",
                ["yola_cikis"] = simdi,
            }, sid);
            // The record is read back after Kaydet so the message is built from the saved "yolda"
            // status and departure time, not from the values before the save.
            Ur.MesajYaz(app, "teknisyen_yolda", app.Bul("servis_kaydi", sid), "hazirlandi", null);
        });
        app.Bildir("basari", "Yola çıkış kaydedildi. Müşteriye \"teknisyen yolda\" mesajını WhatsApp ile gönderebilirsiniz.");
    }

    /// <summary>
    /// Moves the job to "yerinde" and stamps the arrival time.
    /// </summary>
    public static void Vardim(Uygulama app, Kayit s)
    {
        string simdi = Tr.Simdi();
        Kayit veri = new() { ["durum"] = "yerinde", ["varis"] = simdi };
        // If the departure step was skipped, departure is set to the arrival time, so a record
        // going straight from planned to on-site still has both times. For example, arriving at
        // 10:00 with no departure stores 10:00 for both.
        if (s.Bos("yola_cikis")) veri["yola_cikis"] = simdi;
        app.Kaydet("servis_kaydi", veri, s.Id);
        app.Bildir("basari", "Varış saati kaydedildi.");
    }

    /// <summary>
    /// İş bitirme: tespit/işlem, ölçümler, kullanılan parçalar (araç deposundan düşer),
    /// işçilik/yol, sonuca göre istisna dalları, tahsilat ve memnuniyet — hepsi tek işlemde.
    /// </summary>
    public static void Bitir(Uygulama app, Kayit s, long tid, long? aracDepo, BitirGirdisi g)
    {
        // The time is read once, so the finish time and any filled-in arrival or departure times
        // in this call are identical.
        long sid = s.Id;
        string simdi = Tr.Simdi();
        // The warranty flag is copied onto every new line built below, except the inspection-fee
        // line in the fiyat_reddi branch, which always gets 0.
        int garanti = s.Metin("garanti_kapsami") == "garanti_ici" ? 1 : 0;
        // The VAT rate falls back to 20 when the sector setting is missing. It applies to labour,
        // travel and inspection-fee lines; part lines use each part's own rate.
        decimal kdv = app.SektorAyarOndalik("kdv_orani", 20m);
        // Existing lines are loaded first and the new ones are appended, so the list given to
        // Kaydet holds both old and new lines. The fiyat_reddi branch is the one exception.
        List<Kayit> kalemler = app.Kalemler("servis_kaydi", sid);

        foreach (var (parcaId, miktar) in g.Parcalar)
        {
            // Rows with no part id or a non-positive quantity are skipped, along with ids that no
            // longer resolve to a part. The form always sends three rows, so unused rows end here.
            if (parcaId == 0 || miktar <= 0) continue;
            Kayit parca = app.Bul("parca", parcaId);
            if (parca is null) continue;
            kalemler.Add(new Kayit
            {
                ["kalem_turu"] = "parca",
                ["parca_id"] = parcaId,
                ["aciklama"] = parca["ad"],
                ["miktar"] = miktar,
                ["birim_fiyat"] = parca.Ondalik("satis_fiyati"),
                ["kdv_orani"] = parca.Ondalik("kdv_orani"),
                ["garanti_kapsaminda"] = garanti,
                ["depo_id"] = aracDepo,
            });
        }

        // Iscilik is nullable, and a null compares false, so a blank or zero labour field adds no
        // labour line. The same holds for Yol below.
        if (g.Iscilik > 0)
        {
            kalemler.Add(new Kayit
            {
                ["kalem_turu"] = "iscilik",
                ["aciklama"] = s.Metin("servis_tipi") == "periyodik_bakim" ? "Periyodik bakım işçiliği" : "İşçilik",
                ["miktar"] = 1,
                ["birim_fiyat"] = g.Iscilik,
                ["kdv_orani"] = kdv,
                ["garanti_kapsaminda"] = garanti,
            });
        }

        if (g.Yol > 0)
        {
            kalemler.Add(new Kayit
            {
                ["kalem_turu"] = "yol_ucreti",
                ["aciklama"] = "Yol / servis ücreti",
                ["miktar"] = 1,
                ["birim_fiyat"] = g.Yol,
                ["kdv_orani"] = kdv,
                ["garanti_kapsaminda"] = garanti,
            });
        }

        // A blank diagnosis keeps the stored one, while the work-done text always overwrites the
        // stored value, blank included.
        Kayit veri = new()
        {
            ["tespit"] = !string.IsNullOrWhiteSpace(g.Tespit) ? g.Tespit.Trim() : s["tespit"],
            ["yapilan_islem"] = (g.YapilanIslem ?? string.Empty).Trim(),
            ["bitis"] = simdi,
            ["varis"] = !s.Bos("varis") ? s["varis"] : simdi,
            ["yola_cikis"] = !s.Bos("yola_cikis") ? s["yola_cikis"] : !s.Bos("varis") ? s["varis"] : simdi,
            ["olcum_su_basinci"] = g.SuBasinci,
            ["olcum_baca_co"] = g.BacaCo,
            ["olcum_verim"] = g.Verim,
            ["olcum_gaz_basinci"] = g.GazBasinci,
            ["olcum_akim"] = g.Akim,
            ["olcum_ufleme"] = g.Ufleme,
            ["kontrol_listesi"] = g.Kontrol.Count > 0 ? string.Join(",", g.Kontrol) : null,
            ["memnuniyet_puani"] = g.Memnuniyet > 0 ? g.Memnuniyet : null,
        };
        // The form sends UcretOnay as true only for non-warranty jobs, so warranty jobs never get
        // approval from this flag.
        if (g.UcretOnay)
        {
            veri["ucret_onayi"] = "onaylandi";
            veri["onay_sekli"] = "imza";
        }

        switch (g.Sonuc)
        {
            case "parca_gerekli":
                veri["durum"] = "parca_bekliyor";
                // The job waits for parts. A blank work-done text becomes null rather than an
                // empty string.
                if (veri.Metin("yapilan_islem").Length == 0) veri["yapilan_islem"] = null;
                break;
            case "atolyeye_alindi":
                veri["durum"] = "atolyede";
                // The device is now at the workshop, and today is recorded as its pickup date.
                veri["servis_yeri"] = "atolye";
                veri["cihaz_teslim_alma_tarihi"] = Tr.Bugun();
                break;
            case "onay_alinamadi":
                veri["durum"] = "onay_bekliyor";
                // The entered estimate is used when given; otherwise the estimate already on the
                // record is kept.
                veri["tahmini_tutar"] = g.Tahmini.HasValue ? g.Tahmini.Value : s["tahmini_tutar"];
                break;
            case "fiyat_reddi":
                // The line list is replaced by a single inspection-fee line, 450 by default and
                // never under warranty. Parts, labour, travel and even earlier lines are not in
                // the list passed to Kaydet.
                kalemler = new List<Kayit>
                {
                    new Kayit
                    {
                        ["kalem_turu"] = "tespit_ucreti",
                        ["aciklama"] = "Arıza tespit / servis ücreti",
                        ["miktar"] = 1,
                        ["birim_fiyat"] = app.SektorAyarOndalik("tespit_ucreti", 450m),
                        ["kdv_orani"] = kdv,
                        ["garanti_kapsaminda"] = 0,
                    },
                };
                if (veri.Metin("yapilan_islem").Length == 0)
                    veri["yapilan_islem"] = "Arıza tespiti yapıldı; müşteri onarımı onaylamadı, yalnız tespit ücreti alındı.";
                // A refusal still closes the visit: the fee counts as approved and the job is
                // marked delivered.
                veri["ucret_onayi"] = "onaylandi";
                veri["onay_sekli"] = "imza";
                veri["durum"] = "teslim_edildi";
                break;
            default:
                // "cozuldu" and any unrecognised result end here. Workshop jobs become
                // "tamamlandi" because the device still has to be handed back, and field jobs
                // become "teslim_edildi" with the receipt channel set to WhatsApp.
                veri["durum"] = s.Metin("servis_yeri") == "atolye" ? "tamamlandi" : "teslim_edildi";
                if (veri.Metin("durum") == "teslim_edildi") veri["fis_gonderim"] = "whatsapp";
                break;
        }

        // The record with its lines, the optional payment and the completion message are all
        // written inside one app.Db.Islem call.
        app.Db.Islem(() =>
        {
            app.Kaydet("servis_kaydi", veri, sid, kalemler);
            // A blank or non-positive amount creates no payment row. A blank payment method
            // defaults to "nakit", and the collector is the technician shown on the page.
            if (g.Tahsilat > 0)
            {
                app.Kaydet("tahsilat", new Kayit
                {
                    ["servis_kaydi_id"] = sid,
                    ["tutar"] = g.Tahsilat,
                    ["odeme_sekli"] = string.IsNullOrEmpty(g.OdemeSekli) ? "nakit" : g.OdemeSekli,
                    ["tahsil_eden_id"] = tid,
                    ["aciklama"] = "Sahada tahsilat",
                }, null, null, KaydetSecenek.SessizSecenek);
            }
            // The status is read back after the writes. Only a delivered or closed job gets a
            // "tamamlandi" message, so the parts, workshop, approval and workshop-"tamamlandi"
            // outcomes produce none.
            Kayit guncel = app.Bul("servis_kaydi", sid);
            string durum = guncel.Metin("durum");
            if (durum == "teslim_edildi" || durum == "kapandi")
                Ur.MesajYaz(app, "tamamlandi", guncel, "hazirlandi", null);
        });

        // The notification shows the service number and the status label, with the raw status as a
        // fallback. The print or send hint is added only when the job was delivered.
        Kayit son = app.Bul("servis_kaydi", sid);
        app.Bildir("basari", son.Metin("servis_no") + ": " + Ur.Sec(Ur.ServisDurum, son.Metin("durum"), son.Metin("durum")) + ". "
            + (son.Metin("durum") == "teslim_edildi" ? "Servis fişini yazdırın ya da WhatsApp ile gönderin." : string.Empty));
    }

    /// <summary>
    /// Builds the whole page from the parameters "tek", "tarih", "acik" and, when opened on a
    /// service record, "v" and the record id.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        bool tekRol = Ur.TeknisyenRolu(app);
        Kayit tek;
        if (tekRol)
        {
            tek = Ur.BenimTeknisyenim(app);
        }
        else
        {
            // A non-numeric or missing "tek" parameter gives 0, which starts the fallbacks below.
            long tekId = Cevir.SayisalMi(Ur.Metin(b.Al("tek"))) ? Cevir.Tam(Ur.Metin(b.Al("tek"))) : 0;
            // When the page is opened from a service record, that record's technician is shown.
            if (tekId == 0 && Ur.Metin(b.Al("v", string.Empty)) == "servis_kaydi" && b.Id is long kayitId)
                tekId = app.Bul("servis_kaydi", kayitId)?.Tam("teknisyen_id") ?? 0;
            tek = tekId != 0 ? app.Bul("teknisyen", tekId) : null;
            // The last fallback is the first active technician by name. An unknown id also ends
            // here, because Bul returned null.
            tek ??= app.Listele("teknisyen", new Kosul { ["aktif"] = 1 }, "ad_soyad ASC", 1).FirstOrDefault();
        }

        // With no technician, only an explanatory card is returned. Technician-role users are told
        // to get their user linked to a card.
        if (tek is null)
        {
            return Ui.Kart(Ui.Bos(tekRol
                ? "Kullanıcınız bir teknisyen kartına bağlı değil. Yöneticiden Teknisyenler › \"Program kullanıcısı\" alanını doldurmasını isteyin."
                : "Aktif teknisyen tanımlı değil.", "baret"));
        }

        long tid = tek.Id;
        // An invalid or missing date falls back to today. The date picker below parses this string
        // with the exact format yyyy-MM-dd.
        string tarih = Ur.TarihGecerli(Ur.Metin(b.Al("tarih", string.Empty))) ?? Tr.Bugun();
        long? aracDepo = tek.Bos("depo_id") ? null : tek.Tam("depo_id");
        // Id of the job whose finish form starts open. Islem sets it after a failed action.
        long acikId = Cevir.SayisalMi(Ur.Metin(b.Al("acik"))) ? Cevir.Tam(Ur.Metin(b.Al("acik"))) : 0;

        // The day's jobs, excluding cancelled ones, are listed in route order, with id breaking
        // ties.
        List<Kayit> isler = app.Listele("servis_kaydi", new Kosul
        {
            ["teknisyen_id"] = tid,
            ["planlanan_tarih"] = tarih,
            ["durum !="] = "iptal",
        }, "rota_sira ASC, id ASC");
        // Unfinished or waiting jobs planned for other days are listed oldest first, capped at 20.
        List<Kayit> acikDiger = app.Listele("servis_kaydi", new Kosul
        {
            ["teknisyen_id"] = tid,
            ["durum"] = new[] { "parca_bekliyor", "atolyede", "onay_bekliyor", "tamamlandi", "yerinde", "yolda" },
            ["planlanan_tarih !="] = tarih,
        }, "kayit_tarihi ASC", 20);

        // With no vehicle depot the stock is empty, so every part picker shows "Araç deposunda
        // parça yok".
        Dictionary<long, decimal> stok = aracDepo.HasValue ? Ur.DepoStoklari(app, aracDepo.Value) : new Dictionary<long, decimal>();
        var parcaSecenek = new List<SecimOgesi>();
        foreach (var (parcaId, miktar) in stok)
        {
            // Only parts with positive stock that still exist become options. A label reads like
            // "name — araçta 2 adet · price".
            if (miktar <= 0) continue;
            Kayit parca = app.Bul("parca", parcaId);
            if (parca is null) continue;
            parcaSecenek.Add(new SecimOgesi(parcaId.ToString(Inv),
                parca.Metin("ad") + " — araçta " + Tr.SayiKisa(miktar, 2) + " " + parca.Metin("birim") + " · " + Tr.ParaBicim(parca["satis_fiyati"], "₺")));
        }

        // Navigation clears all parameters, which also drops "acik". "tek" is set only outside the
        // technician role, since that role always uses its own card.
        void Git(long tekId, string gunMetni)
        {
            b.Parametreler.Clear();
            b.Parametreler["tarih"] = gunMetni;
            if (!tekRol) b.Parametreler["tek"] = tekId.ToString(Inv);
            b.Yenile();
        }

        // Runs a card action against a freshly loaded record, not the one rendered on the card. A
        // missing record, an id of 0, or a record assigned to another technician throws Hata
        // inside KayitIslemleri.Dene.
        void Islem(long sid, Action<Kayit> eylem)
        {
            bool basarili = KayitIslemleri.Dene(app, () =>
            {
                Kayit kayit = sid != 0 ? app.Bul("servis_kaydi", sid) : null;
                if (kayit is null || kayit.Tam("teknisyen_id") != tid)
                    throw new Hata("Bu iş size atanmamış.");
                eylem(kayit);
            });
            KayitIslemleri.Duyur("servis_kaydi", sid);
            b.Parametreler.Remove("acik");
            // After a failure the same job's finish form is reopened on refresh. After success it
            // stays closed, unless the job is on-site.
            if (!basarili) b.Parametreler["acik"] = sid.ToString(Inv);
            // Day and technician are re-set because they are removed from nothing else here,
            // keeping the refresh on the same view.
            b.Parametreler["tarih"] = tarih;
            if (!tekRol) b.Parametreler["tek"] = tid.ToString(Inv);
            b.Yenile();
        }

        var ust = new WrapPanel();
        List<Kayit> aktifler = app.Listele("teknisyen", new Kosul { ["aktif"] = 1 }, "ad_soyad ASC");
        SecimAlani tekSecim = Ui.Secim(null, aktifler.Select(t => new SecimOgesi(t.Id.ToString(Inv), t.Metin("ad_soyad"))), tid.ToString(Inv));
        tekSecim.Width = 220;
        TarihAlani gun = Ui.Tarih(null, DateTime.ParseExact(tarih, "yyyy-MM-dd", Inv));
        gun.Width = 150;
        if (!tekRol) ust.Children.Add(tekSecim);
        ust.Children.Add(gun);
        ust.Children.Add(Ui.Buton("Göster", "ikincil", "takvim", () =>
        {
            // An empty selection gives 0, which keeps the current technician. An empty date keeps
            // the current date.
            long secilen = Cevir.Tam(tekSecim.SeciliDeger);
            Git(secilen != 0 ? secilen : tid, gun.Deger?.ToString("yyyy-MM-dd", Inv) ?? tarih);
        }));
        foreach (FrameworkElement eleman in ust.Children)
            eleman.Margin = new Thickness(0, 4, 10, 4);

        Yigin sayfa = Ui.Dikey(16, Ui.Kart(ust));

        // Delivered, closed and workshop-completed jobs all count as finished.
        int biten = isler.Count(s => s.Metin("durum") is "tamamlandi" or "teslim_edildi" or "kapandi");
        sayfa.Children.Add(Ui.Izgara(new UIElement[]
        {
            Ui.Istatistik("İşlerim", isler.Count + " iş", "takvim", "mavi", Tr.TarihBicim(tarih)),
            Ui.Istatistik("Biten", biten.ToString(Inv), "onay", "yesil"),
            Ui.Istatistik("Üzerimdeki nakit", Tr.ParaBicim(Ur.KasadakiNakit(app, tid), "₺"), "cuzdan", "turuncu", "Gün sonu kasaya teslim"),
        }, 3, 16, 200));

        // The checklist options are loaded once and shared by every job card.
        OrderedDictionary<string, string> kontrol = Ur.Secenekler(app, "servis_kaydi", "kontrol_listesi");
        for (int n = 0; n < isler.Count; n++)
            sayfa.Children.Add(IsKarti(app, isler[n], n, tid, aracDepo, kontrol, parcaSecenek, acikId, Islem));

        if (isler.Count == 0)
            sayfa.Children.Add(Ui.Kart(Ui.Bos("Bu gün için size planlanmış iş yok.", "takvim")));

        if (acikDiger.Count > 0)
        {
            List<object[]> satirlar = acikDiger.Select(s => new object[]
            {
                Ui.Kalin(s.Metin("servis_no")),
                app.GorunumAdi("musteri", s.Tam("musteri_id")),
                UrArayuz.DurumRozet(s.Metin("durum")),
                UrArayuz.KalanRozet(Ur.KalanIsGunu(app, s)),
            }).ToList();
            // Clicking a row opens the record at that index of acikDiger.
            sayfa.Children.Add(Ui.Kart(Ui.Tablo(new TabloSutunu[]
            {
                new TabloSutunu("Servis", false, "Auto", 0, false),
                "Müşteri",
                new TabloSutunu("Durum", false, "Auto", 0, false),
                new TabloSutunu("Azami süre", false, "Auto", 0, false),
            }, satirlar, null, i => Gezgin.Ac("servis_kaydi", acikDiger[i].Id), "Kayıt bulunamadı."), "Diğer açık işlerim"));
        }

        // The card title adds the vehicle plate when the technician card has one.
        sayfa.Children.Add(Ui.Kart(
            aracDepo.HasValue ? UrArayuz.DepoStokTablosu(app, stok) : Ui.Bos("Teknisyen kartında araç deposu seçilmemiş.", "depo"),
            "Araç stoğum" + (!tek.Bos("arac_plaka") ? " · " + tek.Metin("arac_plaka") : string.Empty)));
        sayfa.Children.Add(Ui.Ipucu("Kayıtlar anında programın veritabanına yazılır; parça satırları araç deposundan düşer, tahsilat teknisyen kasasına işlenir."));

        return new SayfaIcerigi(sayfa, "Saha ekranı — " + tek.Metin("ad_soyad"));
    }

    /// <summary>
    /// Builds one job card. n is the zero-based position, shown as n + 1 in the title, and islem is
    /// Ciz's Islem, used for every state change.
    /// </summary>
    private static UIElement IsKarti(Uygulama app, Kayit s, int n, long tid, long? aracDepo, OrderedDictionary<string, string> kontrol,
        List<SecimOgesi> parcaSecenek, long acikId, Action<long, Action<Kayit>> islem)
    {
        long sid = s.Id;
        Kayit musteri = app.Bul("musteri", s.Tam("musteri_id"));
        Kayit cihaz = app.Bul("cihaz", s.Tam("cihaz_id"));
        string adres = Ur.Adres(app, s);
        // The group is null for device types missing from CihazGrup. BitirFormu then shows no
        // measurement fields.
        string grup = Ur.CihazGrup.TryGetValue(s.Metin("cihaz_turu"), out string g) ? g : null;
        string tel = musteri?.Metin("telefon") ?? string.Empty;
        string durum = s.Metin("durum");

        Yigin dugmeler = Ui.Yatay(8);
        if (tel.Length > 0)
            dugmeler.Children.Add(Ui.Buton("Ara", "ikincil", "telefon", () => Ileti.Baglanti("tel:" + tel)));
        // The WhatsApp text is the on-the-way template while travelling and the appointment
        // template otherwise. The button appears only when Ur.Wa returns a link.
        string wa = Ur.Wa(tel, Ur.MesajMetni(app, durum == "yolda" ? "teknisyen_yolda" : "randevu", s, null));
        if (wa != null)
            dugmeler.Children.Add(Ui.Buton("WhatsApp", "ikincil", "whatsapp", () => Ileti.Baglanti(wa)));
        if (adres.Length > 0)
            dugmeler.Children.Add(Ui.Buton("Harita", "ikincil", "harita", () => Ileti.Baglanti(Ur.HaritaLink(adres))));

        Yigin govde = Ui.Dikey(10,
            Ui.ZenginYazi((musteri?.Metin("ad_soyad") ?? string.Empty, true), " · " + Tr.TelefonBicim(tel) + "\n" + adres),
            Ui.ZenginYazi(
                Ur.CihazEtiket(app, cihaz)
                    + (cihaz is not null && !cihaz.Bos("seri_no") ? " · SN " + cihaz.Metin("seri_no") : string.Empty)
                    + (cihaz is not null && !cihaz.Bos("bulundugu_yer") ? " · " + cihaz.Metin("bulundugu_yer") : string.Empty) + "\n",
                ("Arıza: ", true),
                s.Metin("ariza_tanimi"),
                (!s.Bos("hata_kodu") ? " (" + s.Metin("hata_kodu") + ")" : string.Empty, true)),
            Ui.Yatay(6,
                Ui.SecimRozeti(app, "servis_kaydi", "garanti_kapsami", s["garanti_kapsami"]),
                Ui.SecimRozeti(app, "servis_kaydi", "oncelik", s["oncelik"]),
                s.Bos("geri_donus") ? null : Ui.Rozet("Geri dönüş", "kirmizi", true)),
            dugmeler);

        // Status picks the main action: planned jobs get departure, travelling jobs get arrival,
        // and delivered or closed jobs get a summary with receipt actions.
        if (durum == "yeni" || durum == "planlandi")
        {
            govde.Children.Add(BuyukDugme(Ui.Buton("Yola çıktım", "ana", "kamyon", () => islem(sid, k => YolaCik(app, k.Id)))));
        }
        else if (durum == "yolda")
        {
            govde.Children.Add(BuyukDugme(Ui.Buton("Vardım", "ana", "konum", () => islem(sid, k => Vardim(app, k)))));
        }
        else if (durum == "teslim_edildi" || durum == "kapandi")
        {
            govde.Children.Add(Ui.Uyari("İş tamamlandı · " + Tr.ParaBicim(s["genel_toplam"], "₺") + " · tahsil " + Tr.ParaBicim(s["tahsil_edilen"], "₺"), "basari"));
            Yigin fisSatiri = Ui.Yatay(8, Ui.Buton("Servis fişi", "ikincil", "yazdir", () => Gezgin.Yazdir("servis_kaydi", sid, "servis-fisi")));
            string waFis = Ur.Wa(tel, Ur.MesajMetni(app, "tamamlandi", s, null));
            if (waFis != null)
                fisSatiri.Children.Add(Ui.Buton("Fiş bilgisini gönder", "basari", "whatsapp", () => Ileti.Baglanti(waFis)));
            govde.Children.Add(fisSatiri);
        }

        // On-site and waiting states all get the finish form, so a job paused for parts, approval
        // or the workshop can be finished again later.
        if (durum is "yerinde" or "onay_bekliyor" or "atolyede" or "tamamlandi" or "parca_bekliyor")
        {
            List<Kayit> mevcut = app.Kalemler("servis_kaydi", sid);
            if (mevcut.Count > 0)
            {
                govde.Children.Add(Ui.UstBaslik("Mevcut satırlar"));
                govde.Children.Add(Ui.Tablo(new TabloSutunu[]
                {
                    "Satır",
                    new TabloSutunu("Miktar", true, "Auto", 0, false),
                    new TabloSutunu("Tutar", true, "Auto", 0, false),
                }, mevcut.Select(k => new object[]
                {
                    !k.Bos("aciklama") ? k.Metin("aciklama") : app.Goster("servis_kalem", "kalem_turu", k["kalem_turu"]),
                    Tr.SayiKisa(k["miktar"], 2),
                    !k.Bos("garanti_kapsaminda")
                        ? Ui.Yatay(6, Ui.Yazi(Tr.ParaBicim(k["tutar"], "₺"), false, 13, false, false), Ui.Rozet("Garanti", "yesil", true))
                        : Ui.Yazi(Tr.ParaBicim(k["tutar"], "₺"), false, 13, false, false),
                }), null, null, "Kayıt bulunamadı."));
            }
            // The form starts open for the job reopened after a failure or for any on-site job.
            // Existing lines suppress the default labour fee in the form.
            govde.Children.Add(BitirFormu(app, s, tid, aracDepo, grup, kontrol, parcaSecenek, mevcut.Count > 0, acikId == sid || durum == "yerinde", islem));
        }

        string baslik = (n + 1) + ". " + s.Metin("servis_no") + " · " + Ur.Sec(Ur.Aralik, s.Metin("planlanan_aralik"), "saat belirtilmedi");
        return Ui.Kart(govde, baslik, UrArayuz.DurumRozet(durum));
    }

    /// <summary>
    /// Enlarges a main action button to at least 44 by 220 and left-aligns it. It returns the same
    /// button.
    /// </summary>
    private static UIElement BuyukDugme(Button d)
    {
        d.MinHeight = 44;
        d.MinWidth = 220;
        d.HorizontalAlignment = HorizontalAlignment.Left;
        return d;
    }

    private static UIElement BitirFormu(Uygulama app, Kayit s, long tid, long? aracDepo, string grup, OrderedDictionary<string, string> kontrol,
        List<SecimOgesi> parcaSecenek, bool mevcutVar, bool acik, Action<long, Action<Kayit>> islem)
    {
        long sid = s.Id;
        // Anything other than "garanti_ici" is treated as chargeable. This changes the labour
        // label and shows the approval checkbox.
        bool ucretli = s.Metin("garanti_kapsami") != "garanti_ici";
        MetinAlani tespit = Ui.UzunMetin("Tespit", s.Metin("tespit"));
        MetinAlani yapilan = Ui.UzunMetin("Yapılan işlem (servis fişine yazılır)", s.Metin("yapilan_islem"));
        var alanlar = new List<(UIElement, AlanGenisligi)>
        {
            (tespit, AlanGenisligi.Tam),
            (yapilan, AlanGenisligi.Tam),
        };

        // Only kombi and klima get measurement fields. The rest stay null, so their values are
        // read with ?. and reach Bitir as null.
        SayiAlani suBasinci = null, bacaCo = null, verim = null, gazBasinci = null, akim = null, ufleme = null;
        if (grup == "kombi")
        {
            suBasinci = Ui.Sayi("Su basıncı (bar)", s.OndalikVeyaNull("olcum_su_basinci"), 1);
            bacaCo = Ui.Sayi("Baca gazı CO (ppm)", s.OndalikVeyaNull("olcum_baca_co"), 0);
            verim = Ui.Sayi("Yanma verimi (%)", s.OndalikVeyaNull("olcum_verim"), 1);
            alanlar.AddRange(new (UIElement, AlanGenisligi)[]
            {
                (suBasinci, AlanGenisligi.UcteBir),
                (bacaCo, AlanGenisligi.UcteBir),
                (verim, AlanGenisligi.UcteBir),
            });
        }
        else if (grup == "klima")
        {
            gazBasinci = Ui.Sayi("Gaz basıncı (bar)", s.OndalikVeyaNull("olcum_gaz_basinci"), 1);
            akim = Ui.Sayi("Çekilen akım (A)", s.OndalikVeyaNull("olcum_akim"), 1);
            ufleme = Ui.Sayi("Üfleme sıcaklığı (°C)", s.OndalikVeyaNull("olcum_ufleme"), 1);
            alanlar.AddRange(new (UIElement, AlanGenisligi)[]
            {
                (gazBasinci, AlanGenisligi.UcteBir),
                (akim, AlanGenisligi.UcteBir),
                (ufleme, AlanGenisligi.UcteBir),
            });
        }

        List<string> secili = Ur.Coklu(s["kontrol_listesi"]);
        var kontrolKutulari = new List<(string Anahtar, OnayAlani Kutu)>();
        var kutular = new WrapPanel();
        foreach (var (anahtar, etiket) in kontrol)
        {
            // Boxes start checked for the keys already stored on the record.
            OnayAlani kutu = Ui.OnayKutusu(etiket, secili.Contains(anahtar));
            kutu.Margin = new Thickness(0, 0, 14, 4);
            kontrolKutulari.Add((anahtar, kutu));
            kutular.Children.Add(kutu);
        }
        alanlar.Add((Ui.Dikey(6, Ui.UstBaslik("Kontrol listesi"), kutular), AlanGenisligi.Tam));

        var parcaSecimleri = new List<(SecimAlani Parca, SayiAlani Miktar)>();
        // There are always three part rows. Unused rows are sent anyway and filtered out in Bitir.
        for (int p = 0; p < 3; p++)
        {
            SecimAlani parca = Ui.Secim("Araç deposundan parça " + (p + 1), parcaSecenek, null,
                parcaSecenek.Count > 0 ? "Parça seçin" : "Araç deposunda parça yok");
            SayiAlani miktar = Ui.Sayi("Miktar", null, 2, null, false, null, null, 0m);
            miktar.SabitBasamak = false;
            parcaSecimleri.Add((parca, miktar));
            alanlar.Add((parca, AlanGenisligi.UcteIki));
            alanlar.Add((miktar, AlanGenisligi.UcteBir));
        }

        // For periodic maintenance the fee setting is the kombi one for kombi and the klima one
        // for any other group, null included. Other service types use the general labour setting,
        // with 750 as the default.
        string ucretAyari = s.Metin("servis_tipi") == "periyodik_bakim"
            ? (grup == "kombi" ? "bakim_ucreti_kombi" : "bakim_ucreti_klima")
            : "iscilik_ucreti";
        ParaAlani iscilik = Ui.Para("İşçilik (KDV hariç)" + (ucretli ? string.Empty : " — garanti: müşteriye yansımaz"),
            mevcutVar ? null : app.SektorAyarOndalik(ucretAyari, 750m));
        ParaAlani yol = Ui.Para("Yol / servis ücreti", null);
        SecimAlani sonuc = Ui.Secim("Sonuç", new[]
        {
            new SecimOgesi("cozuldu", "Çözüldü — iş bitti"),
            new SecimOgesi("parca_gerekli", "Parça gerekli (sipariş açılır)"),
            new SecimOgesi("atolyeye_alindi", "Cihaz atölyeye alındı"),
            new SecimOgesi("onay_alinamadi", "Müşteri ücret onayı bekleniyor"),
            new SecimOgesi("fiyat_reddi", "Müşteri onarımı reddetti (tespit ücreti)"),
        }, "cozuldu");
        alanlar.AddRange(new (UIElement, AlanGenisligi)[]
        {
            (iscilik, AlanGenisligi.UcteBir),
            (yol, AlanGenisligi.UcteBir),
            (sonuc, AlanGenisligi.UcteBir),
        });

        OnayAlani ucretOnay = Ui.OnayKutusu("Müşteri ücreti onayladı (ekranda / fişte imza)", s.Metin("ucret_onayi") == "onaylandi");
        // The approval box is added only for chargeable jobs, and the value read later is ANDed
        // with ucretli as well.
        if (ucretli) alanlar.Add((ucretOnay, AlanGenisligi.Tam));

        ParaAlani tahmini = Ui.Para("Tahmini tutar (onay bekleniyorsa)", null);
        ParaAlani tahsilat = Ui.Para("Tahsil edilen tutar", null);
        SecimAlani odeme = Ui.Secim("Ödeme şekli", Ur.Secenekler(app, "tahsilat", "odeme_sekli").Select(kv => new SecimOgesi(kv.Key, kv.Value)), "nakit");
        // There is no default rating; leaving "Sorulmadı" gives a non-numeric value, which becomes
        // null.
        SecimAlani memnuniyet = Ui.Secim("Müşteri memnuniyeti", new[]
        {
            new SecimOgesi("5", "5 — Çok memnun"),
            new SecimOgesi("4", "4"),
            new SecimOgesi("3", "3"),
            new SecimOgesi("2", "2"),
            new SecimOgesi("1", "1 — Memnun değil"),
        }, null, "Sorulmadı");
        alanlar.AddRange(new (UIElement, AlanGenisligi)[]
        {
            (tahmini, AlanGenisligi.UcteBir),
            (tahsilat, AlanGenisligi.UcteBir),
            (odeme, AlanGenisligi.UcteBir),
            (memnuniyet, AlanGenisligi.UcteBir),
        });

        // Field values are read when the button is clicked, not when the form is built.
        UIElement kaydet = BuyukDugme(Ui.Buton("İşi kaydet / bitir", "basari", "onay", () =>
        {
            string secilenSonuc = sonuc.SeciliDeger;
            var girdi = new BitirGirdisi
            {
                Sonuc = !string.IsNullOrEmpty(secilenSonuc) ? secilenSonuc : "cozuldu",
                Tespit = tespit.Deger,
                YapilanIslem = yapilan.Deger,
                SuBasinci = suBasinci?.Deger,
                BacaCo = bacaCo?.Deger,
                Verim = verim?.Deger,
                GazBasinci = gazBasinci?.Deger,
                Akim = akim?.Deger,
                Ufleme = ufleme?.Deger,
                Kontrol = kontrolKutulari.Where(x => x.Kutu.Deger).Select(x => x.Anahtar).ToList(),
                Parcalar = parcaSecimleri.Select(x => (Cevir.Tam(x.Parca.SeciliDeger), x.Miktar.Deger ?? 0m)).ToList(),
                Iscilik = iscilik.Deger,
                Yol = yol.Deger,
                UcretOnay = ucretli && ucretOnay.Deger,
                Tahmini = tahmini.Deger,
                Tahsilat = tahsilat.Deger,
                OdemeSekli = odeme.SeciliDeger,
                Memnuniyet = Cevir.SayisalMi(memnuniyet.SeciliDeger) ? (int)Cevir.Tam(memnuniyet.SeciliDeger) : null,
            };
            // Finishing goes through islem, so the ownership check runs and Bitir receives the
            // freshly loaded record.
            islem(sid, k => Bitir(app, k, tid, aracDepo, girdi));
        }));

        Yigin form = Ui.Dikey(12, Ui.Form(alanlar.ToArray()), kaydet);
        form.Visibility = acik ? Visibility.Visible : Visibility.Collapsed;
        // The button only toggles the form's visibility; the form is already built either way.
        Button ac = Ui.Buton("İşi bitir", acik ? "hayalet" : "ikincil", "onay",
            () => form.Visibility = form.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible);
        ac.HorizontalAlignment = HorizontalAlignment.Left;
        return Ui.Dikey(10, ac, form);
    }

    /// <summary>
    /// Snapshot of the finish form passed to Bitir, where null means not entered. Sonuc, Kontrol
    /// and Parcalar have defaults, so Bitir can switch on the result and iterate the lists without
    /// null checks.
    /// </summary>
    public sealed class BitirGirdisi
    {
        public string Tespit { get; init; }
        public string YapilanIslem { get; init; }
        public decimal? SuBasinci { get; init; }
        public decimal? BacaCo { get; init; }
        public decimal? Verim { get; init; }
        public decimal? GazBasinci { get; init; }
        public decimal? Akim { get; init; }
        public decimal? Ufleme { get; init; }
        public decimal? Iscilik { get; init; }
        public decimal? Yol { get; init; }
        public bool UcretOnay { get; init; }
        public decimal? Tahmini { get; init; }
        public decimal? Tahsilat { get; init; }
        public string OdemeSekli { get; init; }
        public int? Memnuniyet { get; init; }
        public string Sonuc { get; init; } = "cozuldu";
        public List<string> Kontrol { get; init; } = new List<string>();
        public List<(long, decimal)> Parcalar { get; init; } = new List<(long, decimal)>();
    }
}
