/*
 * Static helpers and save hooks for a field-service workflow covering devices, service jobs,
 * technicians, spare parts, payments, refrigerant records and customer messages. Dates are handled
 * as ISO "yyyy-MM-dd" text and compared ordinally. Working-day arithmetic skips Sundays,
 * optionally Saturdays, and holidays parsed from a sector setting, and the parsed holiday sets are
 * cached per setting text. Each *Once hook takes the incoming record and its previous version
 * (null on create), normalizes or fills fields, and throws Hata to reject the save; each *Sonra
 * hook runs with the stored Id and writes the consequences into related tables. Part stock is
 * never stored directly: balances are always summed from stok_hareket rows, and ParcaStokYenile
 * copies the total into parca.toplam_stok.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using CY.Veri;

namespace UstaRota;

/// <summary>
/// Usta Rota çekirdeği: durum/sabit kataloğu, iş günü (resmî tatil) hesabı, yetki durumu,
/// garanti önerisi, fiş doğrulama kodu, teknisyen atama önerisi, rota ve mesaj yardımcıları,
/// depo-bazlı parça stoğu, hakediş, kayıt öncesi/sonrası denetimler.
/// </summary>
public static class Ur
{
    /// <summary>
    /// Invariant culture keeps date parsing and decimal formatting independent of the server
    /// locale; the receipt code body relies on "0.00" producing a dot separator, so a locale comma
    /// would change every code.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    // ───────── Durum ve tür kataloğu ─────────
    public static readonly string[] Kapali = ["teslim_edildi", "kapandi", "iptal"];
    /// <summary>
    /// Status lists are tested with Contains; "tamamlandi" sits in both this list and Bitmis
    /// because a completed job still counts as open until it is delivered.
    /// </summary>
    public static readonly string[] Acik = ["yeni", "planlandi", "yolda", "yerinde", "onay_bekliyor", "parca_bekliyor", "atolyede", "tamamlandi"];
    /// <summary>
    /// ServisOnce requires "yapilan_islem" and, for paid jobs, an approved fee before a record may
    /// enter any of these statuses, and stamps tamamlanma_tarihi on entry.
    /// </summary>
    public static readonly string[] Bitmis = ["tamamlandi", "teslim_edildi", "kapandi"];
    /// <summary>
    /// In ServisOnce a coverage in this list starts the maximum repair window at the fault report
    /// date instead of the intake or arrival date.
    /// </summary>
    public static readonly string[] Garantili = ["garanti_ici", "uzatilmis_garanti"];
    /// <summary>
    /// These three values also appear as literal IN lists in the SQL of AcikSiparis and
    /// SiparisSonra, so the array and those queries must be changed together or open-order checks
    /// will disagree.
    /// </summary>
    public static readonly string[] SiparisAcik = ["talep", "siparis_verildi", "yolda"];

    /// <summary>Soğutucu gaz GWP değerleri (CO₂e ton = kg × GWP / 1000).</summary>
    public static readonly Dictionary<string, int> Gwp = new(StringComparer.Ordinal)
    {
        ["R32"] = 675, ["R410A"] = 2088, ["R134a"] = 1430, ["R407C"] = 1774, ["R290"] = 3, ["R600a"] = 3,
    };

    /// <summary>
    /// Display labels for device type codes; CihazEtiket falls back to "Cihaz" through Sec when the
    /// stored code has no entry.
    /// </summary>
    public static readonly Dictionary<string, string> CihazTurleri = new(StringComparer.Ordinal)
    {
        ["kombi"] = "Kombi", ["klima_split"] = "Split klima", ["klima_salon"] = "Salon tipi klima", ["klima_vrf"] = "Kaset / VRF klima",
        ["isi_pompasi"] = "Isı pompası", ["sofben"] = "Şofben / termosifon", ["buzdolabi"] = "Buzdolabı",
        ["camasir"] = "Çamaşır makinesi", ["kurutma"] = "Kurutma makinesi", ["bulasik"] = "Bulaşık makinesi",
        ["firin"] = "Fırın / ankastre", ["diger"] = "Diğer",
    };

    /// <summary>Cihaz türünün uzmanlık grubu (kombi | klima | beyaz_esya) — usta eşleştirmede kullanılır.</summary>
    public static readonly Dictionary<string, string> CihazGrup = new(StringComparer.Ordinal)
    {
        ["kombi"] = "kombi", ["sofben"] = "kombi", ["klima_split"] = "klima", ["klima_salon"] = "klima", ["klima_vrf"] = "klima",
        ["isi_pompasi"] = "klima", ["buzdolabi"] = "beyaz_esya", ["camasir"] = "beyaz_esya", ["kurutma"] = "beyaz_esya",
        ["bulasik"] = "beyaz_esya", ["firin"] = "beyaz_esya",
    };

    /// <summary>
    /// Labels for the three group keys used as values in CihazGrup; a type with no group, such as
    /// "diger", makes AtamaOner skip specialty scoring entirely.
    /// </summary>
    public static readonly Dictionary<string, string> Uzmanlik = new(StringComparer.Ordinal)
    {
        ["kombi"] = "Kombi / şofben", ["klima"] = "Klima / ısı pompası", ["beyaz_esya"] = "Beyaz eşya",
    };

    /// <summary>Cihaz türüne göre bakım periyodu (ay).</summary>
    public static readonly Dictionary<string, int> BakimPeriyot = new(StringComparer.Ordinal)
    {
        ["kombi"] = 12, ["klima_split"] = 12, ["klima_salon"] = 12, ["klima_vrf"] = 6, ["isi_pompasi"] = 12, ["sofben"] = 24,
    };

    /// <summary>Çağrı şablonundaki arıza seçenekleri (kod → etiket).</summary>
    public static readonly Dictionary<string, string> Ariza = new(StringComparer.Ordinal)
    {
        ["calismiyor"] = "Hiç çalışmıyor", ["hata_kodu"] = "Hata kodu veriyor", ["sicak_su_yok"] = "Sıcak su gelmiyor",
        ["isitmiyor"] = "Petekler ısınmıyor", ["basinc"] = "Su basıncı düşüyor", ["gaz_kokusu"] = "Gaz kokusu var",
        ["sogutmuyor"] = "Soğutmuyor / ısıtmıyor", ["su_akitiyor"] = "Su akıtıyor", ["ses"] = "Ses / titreşim yapıyor",
        ["koku"] = "Kötü koku yapıyor", ["elektrik"] = "Sigorta attırıyor / elektrik", ["kapak_kilit"] = "Kapak / kilit arızası",
        ["su_almiyor"] = "Su almıyor / boşaltmıyor", ["diger"] = "Diğer",
    };

    /// <summary>
    /// Maps planlanan_aralik codes to visit windows; the "randevu" message uses "gün içinde" when
    /// the code is missing or unknown.
    /// </summary>
    public static readonly Dictionary<string, string> Aralik = new(StringComparer.Ordinal)
    {
        ["09-12"] = "09:00–12:00", ["12-15"] = "12:00–15:00", ["15-18"] = "15:00–18:00", ["18-21"] = "18:00–21:00",
    };

    /// <summary>
    /// Labels cover every status in Kapali and Acik, so a status added to either list also needs a
    /// label here and a colour in ServisDurumRenk.
    /// </summary>
    public static readonly Dictionary<string, string> ServisDurum = new(StringComparer.Ordinal)
    {
        ["yeni"] = "Yeni çağrı", ["planlandi"] = "Planlandı", ["yolda"] = "Teknisyen yolda", ["yerinde"] = "Yerinde",
        ["onay_bekliyor"] = "Ücret onayı bekliyor", ["parca_bekliyor"] = "Parça bekliyor", ["atolyede"] = "Atölyede",
        ["tamamlandi"] = "Tamamlandı (teslim bekliyor)", ["teslim_edildi"] = "Teslim edildi", ["kapandi"] = "Kapandı", ["iptal"] = "İptal",
    };
    /// <summary>
    /// Colour key per status, parallel to ServisDurum.
    /// </summary>
    public static readonly Dictionary<string, string> ServisDurumRenk = new(StringComparer.Ordinal)
    {
        ["yeni"] = "mavi", ["planlandi"] = "turkuaz", ["yolda"] = "mor", ["yerinde"] = "mor", ["onay_bekliyor"] = "sari",
        ["parca_bekliyor"] = "turuncu", ["atolyede"] = "pembe", ["tamamlandi"] = "sari", ["teslim_edildi"] = "yesil", ["kapandi"] = "gri", ["iptal"] = "gri",
    };

    /// <summary>
    /// Template keys offered to users; MesajMetni has a switch arm for each key except "serbest",
    /// which reaches the default arm and returns the caller's free text.
    /// </summary>
    public static readonly Dictionary<string, string> MesajSablon = new(StringComparer.Ordinal)
    {
        ["kayit_alindi"] = "Kayıt alındı", ["randevu"] = "Randevu bildirimi", ["teknisyen_yolda"] = "Teknisyen yolda",
        ["ucret_onayi"] = "Ücret onayı", ["parca_bekliyor"] = "Parça bekliyor", ["parca_geldi"] = "Parça geldi",
        ["tamamlandi"] = "İş tamamlandı / servis fişi", ["bakim_hatirlatma"] = "Bakım hatırlatma (kampanya)",
        ["odeme_hatirlatma"] = "Ödeme hatırlatma", ["serbest"] = "Serbest metin",
    };

    // ───────── Ayarlar ─────────
    /// <summary>Sözlükten anahtarın değerini okur; anahtar yoksa yedeği döner.</summary>
    public static string Sec(Dictionary<string, string> s, string? anahtar, string yedek = "") =>
        anahtar != null && s.TryGetValue(anahtar, out var deger) ? deger : yedek;
    /// <summary>
    /// Rounds half away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35; decimal.Round
    /// with its default mode would give 2.34 for the first.
    /// </summary>
    public static decimal Yuvarla(decimal x, int basamak) => decimal.Round(x, basamak, MidpointRounding.AwayFromZero);
    /// <summary>Değeri kırpılmış metne çevirir (null → boş).</summary>
    public static string Metin(object? x) => x != null ? Cevir.Metin(x).Trim() : string.Empty;
    /// <summary>Oturum açılmamışsa ya da kullanıcı yöneticiyse yetkilidir.</summary>
    public static bool Yetkili(Uygulama app) => app.Kimlik.Kullanici == null || app.Kimlik.Yonetici;

    // ───────── Tarih yardımcıları (ISO "yyyy-MM-dd" metin sıralı kıyaslanır) ─────────
    /// <summary>Bileşik (gün+saat) tarih metnini yalnız gün parçasına indirir.</summary>
    public static string Gun(object? s) => Cevir.Metin(s!)[..Math.Min(10, Cevir.Metin(s!).Length)];
    /// <summary>
    /// Requires exactly four, two and two digits, so a single-digit month or day fails before the
    /// calendar check is reached.
    /// </summary>
    static readonly Regex TarihDeseni = new(@"^\d{4}-\d{2}-\d{2}$", RegexOptions.Compiled);
    /// <summary>
    /// Returns the normalized day text or null; callers use the null result as the invalid-date
    /// signal.
    /// </summary>
    public static string? TarihGecerli(string? t)
    {
        // A null input becomes empty text, which fails the pattern and yields null instead of
        // throwing.
        var x = (t ?? string.Empty).Trim();
        // Cutting to ten characters lets a stored "yyyy-MM-dd HH:mm:ss" value validate by its day
        // part alone.
        if (x.Length > 10) x = x[..10];
        // The regex checks the shape and TryParseExact rejects impossible days such as month 13 or
        // day 30 of February.
        return TarihDeseni.IsMatch(x) && DateTime.TryParseExact(x, "yyyy-MM-dd", Inv, System.Globalization.DateTimeStyles.None, out _) ? x : null;
    }

    /// <summary>
    /// ParseExact throws on malformed text, so GunEkle, GunFarki and IsGunuMu throw rather than
    /// return a value when given a bad date.
    /// </summary>
    static DateTime TarihNesnesi(string t) => DateTime.ParseExact(Gun(t), "yyyy-MM-dd", Inv);
    /// <summary>
    /// Formats back to the same ISO shape, which keeps ordinal string comparison consistent with
    /// calendar order.
    /// </summary>
    static string TarihMetni(DateTime t) => t.ToString("yyyy-MM-dd", Inv);
    /// <summary>Ay ekleyerek tarih (ör. garanti bitişi = alış + X ay). Ay sonu taşması kırpılır (31 Ocak + 1 ay → 28/29 Şubat).</summary>
    public static string? AyEkle(string? t, int ay)
    {
        // Invalid or empty input yields null; CihazOnce and IscilikGarantisinde supply their own
        // fallback for that case.
        if (string.IsNullOrEmpty(t) || Ur.TarihGecerli(t) == null) return null;
        // Slicing is guaranteed to be in range here because TarihGecerli already matched ten
        // characters at the start.
        var p = t[..10].Split('-');
        int yil = int.Parse(p[0], Inv), ayNo = int.Parse(p[1], Inv), gun = int.Parse(p[2], Inv);
        // Converts the date to a zero-based month count and adds the offset; for month 11 plus 3
        // the count is yil*12+13, which the next line turns into month 2 of the following year.
        int toplam = yil * 12 + (ayNo - 1) + ay;
        // Negative offsets work the same way as long as the total stays non-negative.
        yil = toplam / 12; ayNo = toplam % 12 + 1;
        // The day is clamped to the target month's length, so day 31 moved into a 30-day month
        // becomes day 30.
        int enGun = DateTime.DaysInMonth(yil, ayNo);
        return string.Format(Inv, "{0:0000}-{1:00}-{2:00}", yil, ayNo, Math.Min(gun, enGun));
    }
    /// <summary>
    /// Adds calendar days; negative values move backward, as GeriDonusBul uses to open its window.
    /// </summary>
    public static string GunEkle(string t, int gun) => TarihMetni(TarihNesnesi(t).AddDays(gun));
    /// <summary>
    /// Computes b minus a in whole days; both sides parse at midnight, so TotalDays is already
    /// integral and the rounding only converts the type.
    /// </summary>
    public static int GunFarki(string a, string b) => (int)Math.Round((TarihNesnesi(b) - TarihNesnesi(a)).TotalDays, MidpointRounding.AwayFromZero);

    /// <summary>Çoklu seçim değerini (dizi ya da "a,b,c") temizlenmiş listeye çevirir.</summary>
    public static List<string> Coklu(object? deger)
    {
        // A string sequence keeps its non-empty items as they are, without trimming; a plain
        // string is never treated as a sequence even though it enumerates characters.
        if (deger is IEnumerable<string> l && deger is not string) return l.Where(x => x.Length > 0).ToList();
        // Any other value is turned into text and split on commas with trimming, so " a, ,b" gives
        // ["a", "b"].
        return Cevir.Metin(deger!).Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
    }

    /// <summary>Varlık alanının seçeneklerini döner (alan yoksa boş).</summary>
    public static OrderedDictionary<string, string> Secenekler(Uygulama app, string v, string alan) =>
        app.Varlik(v).Alan(alan)?.Secenekler ?? [];

    // ───────── Rota ─────────
    public static long SonrakiSira(Uygulama app, long teknisyenId, string tarih) =>
        1L + app.Db.DegerTam("SELECT COALESCE(MAX(`rota_sira`),0) FROM `servis_kaydi` WHERE `teknisyen_id` = ? AND `planlanan_tarih` = ?", teknisyenId, tarih);

    /// <summary>KVKK: müşteri adı herkese açık yüzeylerde ilk iki harfiyle — tam ad yalnız oturumda.</summary>
    public static string Maskele(string ad) => string.Join(" ", Regex.Split(ad.Trim(), @"\s+").Where(p => p.Length > 0)
        .Select(p => Tr.AltMetin(p, 0, 2) + new string('*', Math.Max(1, Math.Min(3, Tr.KarakterSayisi(p) - 2)))));

    /// <summary>
    /// Validation errors with entries are joined into one space-separated line; any other exception
    /// returns only its message.
    /// </summary>
    public static string HataMetni(Exception e) => e is DogrulamaHatasi d && d.Hatalar.Count > 0 ? string.Join(" ", d.Hatalar.Values) : e.Message;

    // ───────── Resmî tatil (sektör ayarındaki tarih listesi) ─────────
    static readonly ConcurrentDictionary<string, HashSet<string>> TatilOnbellek = new(StringComparer.Ordinal);
    /// <summary>
    /// Two alternatives: groups 1–3 match year-month-day and groups 4–6 match day.month.year, so
    /// either notation can be used in the setting text.
    /// </summary>
    static readonly Regex TatilDeseni = new(@"(\d{4})-(\d{2})-(\d{2})|(\d{2})\.(\d{2})\.(\d{4})", RegexOptions.Compiled);
    /// <summary>
    /// The cache key is the raw setting text, so editing the setting produces a new entry on the
    /// next call without explicit invalidation; earlier entries stay in the dictionary.
    /// </summary>
    public static HashSet<string> Tatiller(Uygulama app)
    {
        // Reads the holiday list each call; only the parsing is cached.
        var h = app.SektorAyarMetin("resmi_tatiller", string.Empty);
        // GetOrAdd may run the factory more than once under concurrent first calls, but only one
        // resulting set is kept for the key.
        return TatilOnbellek.GetOrAdd(h, h =>
        {
            HashSet<string> kume = new(StringComparer.Ordinal);
            // The dotted form is reordered as groups 6, 5, 4 so both notations produce the same
            // ISO key that IsGunuMu looks up; month and day ranges are not validated here.
            foreach (Match m in TatilDeseni.Matches(h))
                kume.Add(m.Groups[1].Success && m.Groups[1].Value != string.Empty
                    ? $"{m.Groups[1].Value}-{m.Groups[2].Value}-{m.Groups[3].Value}"
                    : $"{m.Groups[6].Value}-{m.Groups[5].Value}-{m.Groups[4].Value}");
            // An empty setting gives an empty set, so only weekends are skipped.
            return kume;
        });
    }

    /// <summary>Tarihin iş günü olup olmadığı (pazar, ayara göre cumartesi ve resmî tatiller hariç).</summary>
    public static bool IsGunuMu(Uygulama app, string t)
    {
        // Cutting to the day part lets full timestamps be passed, and matches the key format of
        // the holiday set.
        t = Gun(t);
        var g = TarihNesnesi(t).DayOfWeek;
        // Sunday is always a non-working day; Saturday is one unless the sector setting marks it
        // as working.
        if (g == System.DayOfWeek.Sunday || (g == System.DayOfWeek.Saturday && !app.SektorAyarBool("cumartesi_is_gunu", false))) return false;
        // Holidays are checked last, so a holiday on a weekend changes nothing.
        return !Tatiller(app).Contains(t);
    }
    /// <summary>N iş günü sonrasını verir (tatil/hafta sonu atlanır); sonsuz döngüye karşı 2000 gün koruma.</summary>
    public static string IsGunuEkle(Uygulama app, string t, int n)
    {
        // Counting starts from the day after t, so t itself is never counted; n of zero or less
        // returns t unchanged.
        t = Gun(t);
        int say = 0, koruma = 0;
        // With Saturday off, Friday plus 1 lands on Monday when Monday is not a holiday; the
        // 2000-step guard returns wherever it stopped if the calendar has too few working days.
        while (say < n && koruma++ < 2000) { t = GunEkle(t, 1); if (IsGunuMu(app, t)) say++; }
        return t;
    }
    /// <summary>İki tarih arasındaki işaretli iş günü farkı.</summary>
    public static int IsGunuFarki(Uygulama app, string a, string b)
    {
        // Both sides are cut to the day part so timestamps and plain dates compare alike.
        a = Gun(a); b = Gun(b);
        // Equal dates or text shorter than a full date return 0 instead of failing in GunEkle.
        if (a == b || a.Length < 10 || b.Length < 10) return 0;
        int isaret = 1;
        // When b is earlier the two are swapped and the result negated, so the loop always walks
        // forward.
        if (string.CompareOrdinal(b, a) < 0) { (a, b) = (b, a); isaret = -1; }
        int fark = 0, koruma = 0;
        // Ordinal comparison of ISO day strings follows calendar order; the 5000-step guard caps
        // very long spans.
        while (string.CompareOrdinal(a, b) < 0 && koruma++ < 5000)
        {
            a = GunEkle(a, 1);
            // Counts working days in the range after a up to and including b; with Saturday off,
            // Friday to Monday counts 1.
            if (IsGunuMu(app, a)) fark++;
        }
        return fark * isaret;
    }
    /// <summary>Açık işin azami bitişine kalan iş günü (kapalı ya da bitişsiz işte null).</summary>
    public static int? KalanIsGunu(Uygulama app, Kayit s) =>
        Kapali.Contains(s.Metin("durum")) || s.Bos("azami_bitis") ? null : IsGunuFarki(app, Tr.Bugun(), s.Metin("azami_bitis"));
    /// <summary>
    /// Zero and negative remaining days are red, 1 to 5 yellow, more than 5 green, and no deadline
    /// grey.
    /// </summary>
    public static string KalanRenk(int? kalan) => kalan switch
    {
        null => "gri",
        <= 0 => "kirmizi",
        <= 5 => "sari",
        _ => "yesil",
    };
    /// <summary>
    /// A negative value is shown as its magnitude with an "exceeded" text, so -3 reads "3 iş günü
    /// aşıldı".
    /// </summary>
    public static string KalanMetni(int? kalan) => kalan switch
    {
        null => "—",
        < 0 => Math.Abs(kalan.Value) + " iş günü aşıldı",
        0 => "Bugün doluyor",
        _ => kalan + " iş günü",
    };

    // ───────── Yetki durumu ve garanti ─────────
    public static bool YetkiliMarka(Kayit marka, string? tarih = null)
    {
        // A null brand or any authorization status other than "yetkili_servis" is unauthorized.
        if (marka == null || marka.Metin("yetki_durumu") != "yetkili_servis") return false;
        // Without an explicit date the check uses today, so saved records can change result as
        // time passes.
        var g = Gun(string.IsNullOrEmpty(tarih) ? Tr.Bugun() : tarih);
        // An empty end date means no expiry, and an end date equal to the checked day still counts
        // as valid because the comparison is inclusive.
        return marka.Bos("yetki_bitis") || string.CompareOrdinal(Gun(marka.Metin("yetki_bitis")), g) >= 0;
    }
    public static string YetkiIbaresi(Kayit marka)
    {
        // Returns empty text for a null brand, which MesajMetni treats as "no line to append".
        if (marka == null) return string.Empty;
        // The authorized wording includes the certificate number only when it is filled in;
        // authorization is judged as of today.
        if (YetkiliMarka(marka)) return marka.Metin("ad") + " yetkili servisidir" + (!marka.Bos("yetki_belge_no") ? $" (yetki belge no: {marka.Metin("yetki_belge_no")})" : string.Empty) + ". Yetki bilgisini servis.gov.tr (SERBİS) üzerinden doğrulayabilirsiniz.";
        return "Bu servis " + marka.Metin("ad") + " markasının yetkili servisi değildir.";
    }
    /// <summary>Cihazın garanti bitişi verilen günden önce değilse resmî garantidedir (aynı gün dâhil).</summary>
    public static bool ResmiGarantide(Kayit cihaz, string? tarih = null)
    {
        // garanti_bitis already includes the extension days that CihazOnce adds, so repair time
        // credited by ServisSonra extends this check too.
        var g = Gun(string.IsNullOrEmpty(tarih) ? Tr.Bugun() : tarih);
        // A null device or empty warranty end is never in warranty; the end date itself counts as
        // inside.
        return cihaz != null && !cihaz.Bos("garanti_bitis") && string.CompareOrdinal(Gun(cihaz.Metin("garanti_bitis")), g) >= 0;
    }
    public static string GarantiDurumu(Kayit cihaz)
    {
        // Unlike ResmiGarantide, a null device gives an explicit "bilinmiyor" status.
        if (cihaz == null) return "bilinmiyor";
        if (ResmiGarantide(cihaz)) return "garanti_ici";
        // Extended warranty is consulted only after the official one has lapsed, and uses today's
        // date.
        if (!cihaz.Bos("uzatilmis_garanti_bitis") && string.CompareOrdinal(Gun(cihaz.Metin("uzatilmis_garanti_bitis")), Tr.Bugun()) >= 0) return "uzatilmis";
        // With no official end date the status stays "bilinmiyor" even if an extended warranty
        // date exists but has expired.
        return cihaz.Bos("garanti_bitis") ? "bilinmiyor" : "garanti_disi";
    }

    /// <summary>Garanti kapsamı önerisi. Dönüş: (kapsam, yönlendirme, uyarı-rengi, kullanıcı metni).</summary>
    public sealed record GarantiOnerisi(string Kapsam, bool Yonlendirme, string Renk, string Mesaj);
    /// <summary>
    /// Produces one of three outcomes, checked in order: official warranty, extended warranty, or
    /// paid; ServisOnce uses only Kapsam, the rest is for display.
    /// </summary>
    public static GarantiOnerisi GarantiOner(Uygulama app, Kayit cihaz, Kayit marka, string? tarih = null)
    {
        // Normalizing once keeps every comparison on the same reference day; ServisOnce passes the
        // registration day so the suggestion reflects when the job was opened.
        var g = Gun(string.IsNullOrEmpty(tarih) ? Tr.Bugun() : tarih);
        // The fallback label keeps the message readable when the brand is missing.
        var mAd = marka?.MetinVeyaNull("ad") ?? "Marka";
        // ResmiGarantide handles a null device by returning false, so the null-forgiving operator
        // here does not lead to a dereference.
        if (ResmiGarantide(cihaz!, g))
        {
            var bitis = Tr.TarihBicim(cihaz!["garanti_bitis"]);
            // An authorized brand gives free in-warranty repair; otherwise coverage becomes paid
            // with Yonlendirme set, matching the yonlendirme_bilgisi requirement that ServisOnce
            // enforces on new fault jobs.
            return YetkiliMarka(marka!, g)
                ? new("garanti_ici", false, "basari", $"Cihaz garanti içinde (bitiş {bitis}) ve {mAd} yetkili servisisiniz: garanti içi ücretsiz onarım önerilir. Üretici çağrı numarasını girmeyi unutmayın.")
                : new("garanti_disi", true, "uyari", $"Cihaz garanti içinde (bitiş {bitis}) ama {mAd} markasının yetkili servisi değilsiniz. Müşteriye ücretsiz onarım için yetkili servise başvurabileceğini söyleyin; yine de ücretli onarım isterse \"yetkili servis bilgisi verildi\" kutusunu işaretleyin.");
        }
        // Extended warranty is checked against the same reference day g rather than today, unlike
        // GarantiDurumu.
        if (cihaz != null && !cihaz.Bos("uzatilmis_garanti_bitis") && string.CompareOrdinal(Gun(cihaz.Metin("uzatilmis_garanti_bitis")), g) >= 0)
            return new("uzatilmis_garanti", false, "bilgi", "Cihazın uzatılmış garantisi var (bitiş " + Tr.TarihBicim(cihaz["uzatilmis_garanti_bitis"]) + ").");
        // The fallback distinguishes an expired warranty from a missing purchase date; both return
        // paid coverage.
        return new("garanti_disi", false, "bilgi", cihaz != null && !cihaz.Bos("garanti_bitis") ? "Garanti süresi " + Tr.TarihBicim(cihaz["garanti_bitis"]) + " tarihinde dolmuş: ücretli onarım, ücret onayı alınmalı." : "Cihazın satın alma tarihi girilmemiş; garanti belgesini isteyin. Şimdilik garanti dışı açılır.");
    }

    // ───────── Fiş doğrulama kodu ─────────
    public static string GizliAnahtar(Uygulama app)
    {
        // The key is created on first use from 16 random bytes as 32 lowercase hex characters and
        // stored in the settings.
        var k = app.Ayar("ur_dogrulama_anahtari") ?? string.Empty;
        // Every issued code depends on this stored value, so changing or clearing the setting
        // makes all earlier receipt codes fail verification.
        if (k.Length == 0) { k = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(); app.AyarYaz("ur_dogrulama_anahtari", k); }
        return k;
    }
    public static string DogrulamaKodu(Uygulama app, Kayit s)
    {
        // The signed body is servis_no, the delivery day and the total rounded to two places,
        // joined with "|"; changing any of these after delivery changes the code.
        var govde = s.Metin("servis_no") + "|" + Gun(s.Metin("teslim_tarihi")) + "|" + Yuvarla(s.Ondalik("genel_toplam"), 2).ToString("0.00", Inv);
        // The hex key text itself is the HMAC key, not its decoded bytes; only the first 10 hex
        // digits, 40 bits, are kept and uppercased.
        var kod = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(GizliAnahtar(app)), Encoding.UTF8.GetBytes(govde))).Substring(0, 10).ToUpperInvariant();
        // Split into two groups of five, as in "ABCDE-12345"; FisDogrula strips the hyphen again
        // before comparing.
        return kod[..5] + "-" + kod[5..];
    }
    /// <summary>Servis no ve fişteki doğrulama kodu ile teslim edilmiş/kapanmış kaydı doğrular; geçersizse null.</summary>
    public static Kayit FisDogrula(Uygulama app, string no, string kod)
    {
        // The service number is uppercased before the lookup, so it must be stored uppercase to be
        // found.
        no = no.Trim().ToUpperInvariant();
        // Removing everything but letters and digits lets users type the code with spaces, hyphens
        // or lowercase.
        kod = Regex.Replace(kod, @"[^A-Za-z0-9]", string.Empty).ToUpperInvariant();
        // Any failed check returns null, so callers must test the result before use.
        if (no.Length == 0 || kod.Length == 0) return null!;
        var id = app.Db.DegerTam("SELECT `id` FROM `servis_kaydi` WHERE `servis_no` = ?", no);
        var s = id == 0 ? null : app.Bul("servis_kaydi", id);
        // Only delivered or closed jobs verify, because only those have the delivery day that the
        // code signs.
        if (s == null || !(s.Metin("durum") == "teslim_edildi" || s.Metin("durum") == "kapandi")) return null!;
        // FixedTimeEquals takes the same time for equal-length inputs whatever their content and
        // returns false when lengths differ.
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(DogrulamaKodu(app, s).Replace("-", string.Empty)), Encoding.ASCII.GetBytes(kod)) ? s : null!;
    }

    // ───────── Teknisyen paneli yardımcıları ─────────
    /// <summary>Giriş yapan kullanıcı teknisyen rolünde mi? (Yöneticide teknisyen-özel filtre uygulanmaz.)</summary>
    public static bool TeknisyenRolu(Uygulama app) => !app.Kimlik.Yonetici && app.Kimlik.Rol == "teknisyen";
    /// <summary>Giriş yapan teknisyenin yerel teknisyen kaydı.</summary>
    public static Kayit? BenimTeknisyenim(Uygulama app)
    {
        // A missing or zero user id means no technician record can be linked.
        var k = app.Kimlik.KullaniciId ?? 0;
        if (k == 0) return null;
        // If several technician rows point to the same user, the lowest id wins.
        var id = app.Db.DegerTam("SELECT `id` FROM `teknisyen` WHERE `kullanici_id` = ? ORDER BY `id` LIMIT 1", k);
        return id == 0 ? null : app.Bul("teknisyen", id);
    }
    /// <summary>Teknisyen rolü için o teknisyene ait kayıtları süzen filtre (yönetici için boş döner).</summary>
    public static Kosul? TeknisyenKosul(Uygulama app, string alan)
    {
        // Non-technician roles, including admins with a technician role, get no filter.
        if (!TeknisyenRolu(app)) return null;
        var t = BenimTeknisyenim(app);
        // A technician user with no linked record filters on the value 0 instead of dropping the
        // filter, so they do not receive an unfiltered view.
        return new Kosul { [alan] = t?.Id ?? 0L };
    }

    /// <summary>Teknisyenin üzerindeki elden (nakit) tahsilat bakiyesi — "Kasayı kapat" akışı bunu işaretler.</summary>
    public static decimal KasadakiNakit(Uygulama app, long teknisyenId) =>
        app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` WHERE `tahsil_eden_id` = ? AND `odeme_sekli` = 'nakit' AND `kasa_durumu` = 'teknisyende'", teknisyenId);

    // ───────── Teknisyen atama önerisi ─────────
    /// <summary>
    /// Teknisyen atama skoru — nedenleri her zaman gösterilir (metin).
    /// </summary>
    /// <param name="Skor">Atama skoru — uzmanlık, bölge, kapasite ve cihaz geçmişine göre hesaplanır.</param>
    /// <param name="Yuk">Teknisyenin o tarihteki mevcut iş yükü (planlanan iş sayısı).</param>
    /// <param name="Kapasite">Teknisyenin günlük kapasitesi (gün içinde en fazla kaç iş alabilir).</param>
    /// <param name="Notlar">Öneriyle ilgili açıklayıcı notlar.</param>
    /// <param name="Engel">Teknisyenin belgesi işe yetmiyorsa nedeni — yoksa null.</param>
    public sealed record AtamaOnerisi(Kayit Teknisyen, int Skor, long Yuk, long Kapasite, List<string> Notlar, string? Engel);
    /// <summary>
    /// Scores each active technician out of 100: specialty 40, region 30, free capacity up to 20,
    /// last technician on this device 10; a certificate block zeroes the score but keeps the entry
    /// and its reasons.
    /// </summary>
    public static List<AtamaOnerisi> AtamaOner(Uygulama app, Kayit s, string? tarih = null)
    {
        // The date comes from the argument, then the planned date, then today, and is cut to the
        // day part for the load query.
        var t = !string.IsNullOrEmpty(tarih) ? tarih : s.Metin("planlanan_tarih");
        t = Gun(string.IsNullOrEmpty(t) ? Tr.Bugun() : t);
        // An unknown device type leaves grup null, which skips specialty points and the "uzmanlık
        // dışı" note.
        CihazGrup.TryGetValue(s.Metin("cihaz_turu"), out var grup);
        // The district is passed through the same Tr.TrKucuk and trimming as each technician's
        // regions so the Contains test compares like with like.
        var bolge = Tr.TrKucuk(s.Metin("ilce").Trim());
        // Finds the most recent other job on this device that had a technician; without a device
        // the value is 0.
        var cihazTeknisyen = !s.Bos("cihaz_id") ? app.Db.DegerTam("SELECT `teknisyen_id` FROM `servis_kaydi` WHERE `cihaz_id` = ? AND `teknisyen_id` IS NOT NULL AND `id` <> ? ORDER BY `kayit_tarihi` DESC LIMIT 1", s.Tam("cihaz_id"), s.Id) : 0L;

        var liste = new List<AtamaOnerisi>();
        foreach (var teknisyen in app.Listele("teknisyen", new() { ["aktif"] = 1 }, "ad_soyad ASC"))
        {
            var puan = 0;
            List<string> nedenler = [];
            // Specialty is a multi-select value, read through Coklu so both list and comma-text
            // storage work.
            if (grup != null && Coklu(teknisyen["uzmanlik"]).Contains(grup)) puan += 40;
            else if (grup != null) nedenler.Add("uzmanlık dışı");
            // Regions are comma-separated text; an empty job district earns no points and adds no
            // note.
            var bolgeler = teknisyen.Metin("bolgeler").Split(',').Select(b => Tr.TrKucuk(b.Trim())).ToList();
            if (bolge.Length > 0 && bolgeler.Contains(bolge)) puan += 30;
            else if (bolge.Length > 0) nedenler.Add("bölge dışı");
            // Counts the technician's non-cancelled jobs on that day, excluding this job so
            // re-scoring an already planned job does not count itself.
            var yuk = app.Db.DegerTam("SELECT COUNT(*) FROM `servis_kaydi` WHERE `teknisyen_id` = ? AND `planlanan_tarih` = ? AND `durum` <> 'iptal' AND `id` <> ?", teknisyen.Id, t, s.Id);
            // A capacity of 0 falls back to 6, and the lower bound of 1 prevents division by zero.
            var kapasite = Math.Max(1L, teknisyen.Tam("gunluk_kapasite") != 0 ? teknisyen.Tam("gunluk_kapasite") : 6L);
            // With capacity 6 and load 3 the term is 20 × 0.5 = 10; at or above capacity Math.Max
            // keeps it at 0 rather than negative.
            puan += (int)Math.Round(20d * Math.Max(0, 1 - yuk / (double)kapasite), MidpointRounding.AwayFromZero);
            if (yuk >= kapasite) nedenler.Add("kapasite dolu");
            if (cihazTeknisyen == teknisyen.Id) { puan += 10; nedenler.Add("cihaza son bakan"); }
            var belgeEngeli = BelgeEngeli(teknisyen, s, t);
            // A blocked technician stays in the list with score 0 and the block reason, so the UI
            // can explain why.
            if (belgeEngeli != null) { puan = 0; nedenler.Add(belgeEngeli); }
            liste.Add(new(teknisyen, puan, yuk, kapasite, nedenler, belgeEngeli));
        }
        // OrderByDescending is stable, so equal scores keep the name order from the listing query.
        return liste.OrderByDescending(x => x.Skor).ToList();
    }
    /// <summary>Teknisyenin o iş için yasal belgesi geçerli mi (klima gaz / kombi doğalgaz)?</summary>
    public static string? BelgeEngeli(Kayit t, Kayit s, string tarih)
    {
        // Only two rules exist; any other combination of group and service type returns null.
        CihazGrup.TryGetValue(s.Metin("cihaz_turu"), out var grup);
        var tip = s.Metin("servis_tipi");
        // Refrigerant work on climate devices (filling, mounting, dismounting) requires an F-gas
        // certificate valid on the job date, end day included.
        if (grup == "klima" && (tip == "gaz_dolumu" || tip == "montaj" || tip == "demontaj") &&
            (t.Bos("fgaz_belge_bitis") || string.CompareOrdinal(Gun(t.Metin("fgaz_belge_bitis")), tarih) < 0)) return "F-gaz belgesi geçersiz";
        // First start-up of a boiler-group device requires a natural gas certificate valid on the
        // job date.
        if (grup == "kombi" && tip == "ilk_calistirma" &&
            (t.Bos("dogalgaz_sertifika_bitis") || string.CompareOrdinal(Gun(t.Metin("dogalgaz_sertifika_bitis")), tarih) < 0)) return "doğalgaz sertifikası geçersiz";
        return null;
    }

    /// <summary>Müşteriye gösterilen cihaz etiketi.</summary>
    public static string CihazEtiket(Uygulama app, Kayit c)
    {
        // A null device yields the generic label, which lets MesajMetni pass a missing device.
        if (c == null) return "Cihaz";
        // Brand name is looked up only when set; otherwise it contributes empty text.
        var marka = !c.Bos("marka_id") ? app.GorunumAdi("marka", c.Tam("marka_id")) : string.Empty;
        return (Sec(CihazTurleri, c.Metin("cihaz_turu"), "Cihaz") + " " + marka + " " + c.Metin("model")).Trim();
    }
    // ───────── Adres / harita bağlantıları ─────────
    /// <summary>Haritada açılacak adres: cihaz adresi öncelikli; boşsa müşteri adresi + mahalle + ilçe + il.</summary>
    public static string Adres(Uygulama app, Kayit s)
    {
        // The device and customer are loaded independently so either can be missing.
        var cihaz = !s.Bos("cihaz_id") ? app.Bul("cihaz", s.Tam("cihaz_id")) : null;
        var musteri = !s.Bos("musteri_id") ? app.Bul("musteri", s.Tam("musteri_id")) : null;
        // A device address takes priority and is combined with the device district and the
        // customer's province.
        if (cihaz != null && cihaz.Metin("adres").Trim().Length > 0)
            return (cihaz.Metin("adres") + " " + cihaz.Metin("ilce") + " " + musteri?.Metin("il")).Trim();
        // Without a device address or a customer there is no address to return.
        if (musteri == null) return string.Empty;
        // Empty parts are dropped before joining so missing fields leave no extra spaces.
        return string.Join(" ", new[] { musteri.Metin("adres"), musteri.Metin("mahalle"), musteri.Metin("ilce"), musteri.Metin("il") }
            .Where(x => x.Trim().Length > 0)).Trim();
    }
    /// <summary>Adresi Google Haritalarda açan bağlantı.</summary>
    public static string HaritaLink(string adres) => "https://www.google.com/maps/search/?api=1&query=" + Uri.EscapeDataString(adres);
    /// <summary>Adresleri 10'arlı (Google Maps sınırı) yol tarifleri; her parça ayrı sekmede açılır.</summary>
    public static List<string> RotaLinkleri(IEnumerable<string> adresler)
    {
        // Blank addresses are dropped before chunking so they do not take slots.
        var l = adresler.Where(a => a.Trim().Length > 0).ToList();
        var r = new List<string>();
        // Chunks of ten: 23 addresses give three links of 10, 10 and 3 stops, and no link joins
        // the end of one chunk to the start of the next.
        for (var i = 0; i < l.Count; i += 10)
            r.Add("https://www.google.com/maps/dir/" + string.Join("/", l.Skip(i).Take(10).Select(Uri.EscapeDataString)));
        return r;
    }
    /// <summary>wa.me bağlantısı (telefon yoksa boş).</summary>
    public static string Wa(string tel, string metin) => tel is { Length: > 0 } ? "https://wa.me/" + Tr.TelefonUluslararasi(tel) + "?text=" + Uri.EscapeDataString(metin) : null!;
    /// <summary>Servis kaydındaki açık parça siparişi (son olan).</summary>
    public static Kayit AcikSiparis(Uygulama app, long servisId)
    {
        // The newest open order by id wins when several exist.
        var id = app.Db.DegerTam("SELECT `id` FROM `parca_siparis` WHERE `servis_kaydi_id` = ? AND `durum` IN ('talep','siparis_verildi','yolda') ORDER BY `id` DESC LIMIT 1", servisId);
        // Returns null when nothing is open; ServisSonra uses that to decide whether to create an
        // order.
        return id != 0 ? app.Bul("parca_siparis", id) : null!;
    }

    // ───────── Mesaj şablonları (WhatsApp — otomatik gönderim yok, metin hazırlanır) ─────────
    public static string MesajMetni(Uygulama app, string sablon, Kayit s, string? serbestMetin = null)
    {
        // Missing firm name falls back to a generic phrase; a missing phone leaves the footer as
        // the name only.
        var firma = app.Ayar("firma_adi", string.Empty); var firmaAd = !string.IsNullOrEmpty(firma) ? firma : "Servisimiz"; var firmaTel = app.Ayar("firma_telefon", string.Empty) ?? string.Empty;
        var musteri = !s.Bos("musteri_id") ? app.Bul("musteri", s.Tam("musteri_id")) : null;
        var cihaz = !s.Bos("cihaz_id") ? app.Bul("cihaz", s.Tam("cihaz_id")) : null;
        // The brand comes from the service record, else from the device, and is used only for the
        // authorization line.
        var marka = !Cevir.Bos(s["marka_id"] ?? cihaz?["marka_id"]) ? app.Bul("marka", Cevir.Tam(s["marka_id"] ?? cihaz?["marka_id"])) : null;
        // A blank customer name is replaced by a generic greeting.
        var ad = musteri?.Metin("ad_soyad").Trim(); var kim = ad != null && ad.Length > 0 ? ad : "Değerli müşterimiz";
        // CihazEtiket accepts a null device and returns "Cihaz".
        var etiket = CihazEtiket(app, cihaz!); var no = s.Metin("servis_no");
        // Unknown template keys, including "serbest", fall to the default arm and return the
        // caller's free text or empty text.
        string govde = sablon switch
        {
            "kayit_alindi" => $"Sayın {kim}, {etiket} için arıza kaydınız {no} numarasıyla alınmıştır. Randevu için en kısa sürede sizi arayacağız.",
            "randevu" => $"Sayın {kim}, {no} numaralı servis kaydınız için teknisyenimiz {Tr.TarihBicim(s["planlanan_tarih"] ?? Tr.Bugun())} günü {Sec(Aralik, s.Metin("planlanan_aralik"), "gün içinde")} saatleri arasında adresinizde olacaktır.",
            "teknisyen_yolda" => $"Sayın {kim}, teknisyenimiz {(!s.Bos("teknisyen_id") ? app.GorunumAdi("teknisyen", s.Tam("teknisyen_id")) : "teknisyenimiz")} {no} numaralı kaydınız için yola çıktı.",
            "ucret_onayi" => $"Sayın {kim}, {etiket} için tespit edilen arızanın tahmini onarım bedeli {Tr.ParaBicim(s["tahmini_tutar"] ?? s["genel_toplam"] ?? 0, "₺")} (KDV dahil). Onaylıyorsanız lütfen bu mesajı \"ONAY\" yazarak yanıtlayın.",
            "parca_bekliyor" => $"Sayın {kim}, {no} numaralı kaydınızdaki {etiket} için gerekli parça sipariş edilmiştir. Tahmini geliş: {(s.Id != 0 && AcikSiparis(app, s.Id) is { } p && !p.Bos("beklenen_tarih") ? Tr.TarihBicim(p["beklenen_tarih"]) : "en kısa sürede")}. Parça gelince randevu için sizi arayacağız.",
            "parca_geldi" => $"Sayın {kim}, {no} numaralı kaydınız için beklenen parça gelmiştir. Montaj randevusu için sizi arayacağız.",
            // The code hashes the delivery day, so it is given only once the job is delivered.
            "tamamlandi" => $"Sayın {kim}, {no} numaralı servis işleminiz tamamlanmıştır. Tutar: {Tr.ParaBicim(s["genel_toplam"] ?? 0, "₺")}.{(s.Bos("teslim_tarihi") ? string.Empty : $" Fiş doğrulama kodu: {DogrulamaKodu(app, s)}.")}",
            "bakim_hatirlatma" => $"Sayın {kim}, {etiket} cihazınızın periyodik bakım zamanı {(cihaz != null && !cihaz.Bos("sonraki_bakim") ? Tr.TarihBicim(cihaz["sonraki_bakim"]) : "geldi")}. Sezon öncesi bakım randevusu için bu mesajı yanıtlayabilirsiniz. Ticari ileti almak istemiyorsanız RET yazın.",
            "odeme_hatirlatma" => $"Sayın {kim}, {no} numaralı servis kaydınızdan {Tr.ParaBicim(s["kalan_tutar"] ?? 0, "₺")} tutarında ödeme beklenmektedir.",
            _ => serbestMetin ?? string.Empty,
        };
        // A null brand gives empty text here, so no authorization line is appended.
        var yetkiIbaresi = YetkiIbaresi(marka!);
        // The message is body, optional authorization line, then the firm name with its formatted
        // phone when one is set.
        return govde + (yetkiIbaresi.Length > 0 ? "\n" + yetkiIbaresi : string.Empty) + "\n" + firmaAd + (telBosDegil(firmaTel) ? " · " + Tr.TelefonBicim(firmaTel) : string.Empty);
        static bool telBosDegil(string? t) => t is { Length: > 0 };
    }

    /// <summary>
    /// Optional overrides for MesajYaz; MetinTam replaces the generated text entirely, while Metin
    /// only feeds the free-text arm of MesajMetni.
    /// </summary>
    public sealed class MesajEk
    {
        public string? Tarih { get; init; }
        public string? Kanal { get; init; }
        public string? Metin { get; init; }
        public string? MetinTam { get; init; }
        public string? KampanyaKodu { get; init; }
        public string? Yanit { get; init; }
    }
    /// <summary>Gönderilecek (hazırlanmış) mesaj kaydı oluşturur — otomatik gönderim yok.</summary>
    public static long MesajYaz(Uygulama app, string sablon, Kayit s, string durum = "hazirlandi", MesajEk? ek = null)
    {
        // A missing options object behaves like one with every field unset.
        ek ??= new MesajEk();
        // Channel defaults to "whatsapp", date to now, reply to "yok"; a record without an Id
        // stores a null service link.
        return app.Kaydet("mesaj_kaydi", new Kayit
        {
            ["tarih"] = ek.Tarih ?? Tr.Simdi(), ["musteri_id"] = s["musteri_id"], ["servis_kaydi_id"] = s.Id != 0 ? s.Id : null!,
            ["cihaz_id"] = s["cihaz_id"], ["kanal"] = ek.Kanal ?? "whatsapp", ["sablon"] = sablon,
            ["mesaj_metni"] = ek.MetinTam ?? MesajMetni(app, sablon, s, ek.Metin), ["durum"] = durum, ["kampanya_kodu"] = ek.KampanyaKodu, ["yanit"] = ek.Yanit ?? "yok",
        }, null, null, KaydetSecenek.SessizSecenek);
    }

    // ───────── Depo-bazlı parça stoğu ─────────
    /// <summary>Merkez depo kaydı ([tur]=merkez olan ilk depo) — teknisyen deposu tanımsız olduğunda yedek.</summary>
    public static long? MerkezDepo(Uygulama app)
    {
        // Active central depots sort first, then the lowest id; with none the result is null and
        // callers skip stock movements.
        var id = app.Db.DegerTam("SELECT `id` FROM `depo` WHERE `tur` = 'merkez' ORDER BY `aktif` DESC, `id` ASC LIMIT 1");
        return id != 0 ? id : null;
    }
    /// <summary>Tek bir deponun (giriş − çıkış) bakiyesi; eksi stok uyarısı bu sayıya bakar.</summary>
    public static decimal DepoStok(Uygulama app, long parcaId, long depoId) =>
        Ur.Yuvarla(app.Db.DegerOndalik("SELECT COALESCE(SUM(CASE WHEN `hedef_depo_id` = ? THEN `miktar` ELSE 0 END),0) - COALESCE(SUM(CASE WHEN `kaynak_depo_id` = ? THEN `miktar` ELSE 0 END),0) FROM `stok_hareket` WHERE `parca_id` = ?", depoId, depoId, parcaId), 3);
    /// <summary>Bir deponun sıfır olmayan parça bakiyeleri (±0,0001 toleranslı).</summary>
    public static Dictionary<long, decimal> DepoStoklari(Uygulama app, long depoId)
    {
        // Only movements touching this depot are summed, grouped per part.
        Dictionary<long, decimal> liste = [];
        foreach (var r in app.Db.Satirlar("SELECT `parca_id`, COALESCE(SUM(CASE WHEN `hedef_depo_id` = ? THEN `miktar` ELSE 0 END),0) - COALESCE(SUM(CASE WHEN `kaynak_depo_id` = ? THEN `miktar` ELSE 0 END),0) AS `bakiye` FROM `stok_hareket` WHERE `hedef_depo_id` = ? OR `kaynak_depo_id` = ? GROUP BY `parca_id`", depoId, depoId, depoId, depoId))
        {
            var b = Yuvarla(r.Ondalik("bakiye"), 3);
            // Near-zero balances within 0.0001 are left out, so parts whose movements cancel do
            // not appear.
            if (Math.Abs(b) > 0.0001m) liste[r.Tam("parca_id")] = b;
        }
        return liste;
    }

    /// <summary>
    /// Parçanın toplam_stok alanı tüm depolardaki GİRİŞ − ÇIKIŞ toplamıdır (depo aktarımları bu
    /// sayıya etki etmez).
    /// </summary>
    public static void ParcaStokYenile(Uygulama app, long parcaId)
    {
        // A zero part id is ignored instead of writing a total for a missing part.
        if (parcaId == 0) return;
        // Transfers have both a source and a target, so they add and subtract the same quantity:
        // 10 in to A, 4 moved A→B, 3 used from B gives 10 + 4 − (4 + 3) = 7.
        var stok = app.Db.DegerOndalik("SELECT COALESCE(SUM(CASE WHEN `hedef_depo_id` IS NOT NULL THEN `miktar` ELSE 0 END),0) - COALESCE(SUM(CASE WHEN `kaynak_depo_id` IS NOT NULL THEN `miktar` ELSE 0 END),0) FROM `stok_hareket` WHERE `parca_id` = ?", parcaId);
        // Rounded to three places, matching the precision of other stock figures here.
        app.Db.Guncelle("parca", new Kayit { ["toplam_stok"] = Yuvarla(stok, 3) }, parcaId);
    }

    /// <summary>Çıkış/transfer hareketi bakiyeyi eksiye düşürüyorsa işlemi engeller (eksi stok izni kapalı depolarda).</summary>
    public static void StokDenetle(Uygulama app, long parcaId, long? depoId)
    {
        // A missing depot or part skips the check.
        if (depoId is null or 0 || parcaId == 0) return;
        var depo = app.Bul("depo", depoId.Value);
        // A filled eksi_stok_izni allows a negative balance, and a missing depot record also skips
        // the check.
        if (depo == null || !depo.Bos("eksi_stok_izni")) return; // izin işaretliyse eksi stok serbest
        // Called after the movement is stored, so the balance already includes it.
        var bakiye = DepoStok(app, parcaId, depoId.Value);
        // The tolerance ignores rounding residue; the message names depot and part and shows the
        // resulting balance.
        if (bakiye < -0.0001m) throw new Hata($"\"{depo.Metin("ad")}\" deposunda yeterli \"{(app.Bul("parca", parcaId)?.MetinVeyaNull("ad") ?? "#" + parcaId)}\" yok: işlem sonrası bakiye {Tr.SayiKisa(bakiye, 2)} olur. Önce stok girişi ya da araç yükleme transferi yapın.");
    }

    // ───────── Stok girişi (parça hareketi) ─────────
    /// <summary>Hareket türüne göre doğru deponun seçili olduğunu denetler, giriş maliyetini parçanın alış fiyatından tamamlar.</summary>
    public static Kayit StokOnce(Kayit h, Kayit? eski, Uygulama app)
    {
        // Movement types decide which depot side applies; any unlisted type is left as given apart
        // from the cost and date defaults.
        var tur = h.Metin("hareket_turu");
        // Incoming types clear the source side so ParcaStokYenile and DepoStok count them only as
        // additions.
        if (tur is "alis_girisi" or "servis_iade" or "sayim_fazla")
        { h["kaynak_depo_id"] = null!; if (h.Bos("hedef_depo_id")) throw new Hata("Giriş hareketinde giriş yapılan depoyu seçin."); }
        else if (tur is "servis_kullanim" or "fire" or "sayim_eksik" or "ureticiye_iade")
        { h["hedef_depo_id"] = null!; if (h.Bos("kaynak_depo_id")) throw new Hata("Çıkış hareketinde stoğun düşeceği depoyu seçin."); }
        else if (tur == "transfer")
        {
            // A transfer needs both sides and they must differ; with the same depot it would
            // cancel out and record nothing.
            if (h.Bos("kaynak_depo_id") || h.Bos("hedef_depo_id")) throw new Hata("Transferde çıkış ve giriş deposunu seçin (ör. Merkez depo → teknisyen aracı).");
            if (h.Tam("kaynak_depo_id") == h.Tam("hedef_depo_id")) throw new Hata("Transferde çıkış ve giriş deposu aynı olamaz.");
        }
        // An empty unit cost is filled from the part's purchase price, or 0 when the part is
        // missing.
        if (Cevir.NullVeyaBos(h["birim_maliyet"]) && !h.Bos("parca_id")) h["birim_maliyet"] = app.Bul("parca", h.Tam("parca_id"))?.Ondalik("alis_fiyati") ?? 0m;
        // The current time is filled only on create, so editing never moves an existing movement's
        // date.
        if (eski == null && h.Bos("tarih")) h["tarih"] = Tr.Simdi();
        return h;
    }
    public static void StokSonra(Kayit h, Kayit? eski, Uygulama app)
    {
        // Checks run after the save, so the balances already reflect the new version.
        var p = h.Tam("parca_id");
        // The source depot of the new version loses stock, so its balance is checked.
        StokDenetle(app, p, h.Bos("kaynak_depo_id") ? null : h.Tam("kaynak_depo_id"));
        // If the old version added stock to a depot, editing may have removed that addition, so
        // the old target is checked as well.
        if (eski != null && !eski.Bos("hedef_depo_id")) StokDenetle(app, eski.Tam("parca_id"), eski.Tam("hedef_depo_id"));
        // Both the new and old parts are refreshed when the part itself was changed, so neither
        // total goes stale.
        ParcaStokYenile(app, p); if (eski != null && eski.Tam("parca_id") != p) ParcaStokYenile(app, eski.Tam("parca_id"));
        // Sayım hareketi ilgili deponun son sayım tarihini günceller
        var tur = h.Metin("hareket_turu");
        if (tur is "sayim_fazla" or "sayim_eksik")
        {
            // A count movement has only one side filled, so the counted depot is whichever side is
            // set.
            var sayilan = !h.Bos("hedef_depo_id") ? h.Tam("hedef_depo_id") : h.Tam("kaynak_depo_id");
            if (sayilan != 0) app.Db.Guncelle("depo", new Kayit { ["son_sayim_tarihi"] = Gun(h.Metin("tarih")) }, sayilan);
        }
    }
    /// <summary>Servis kaynaklı kullanım hareketi elle silinemez (servis kaydından yönetilir).</summary>
    public static void StokSilOnce(Kayit h, Uygulama app)
    {
        // Usage movements created from a service job are rewritten by ServisStokEsitle, so they
        // cannot be deleted here by hand.
        if (h.Metin("hareket_turu") == "servis_kullanim" && !h.Bos("servis_kaydi_id")) throw new Hata("Servis kaydından gelen kullanım hareketi silinemez; servis kaydındaki parça satırını değiştirin.");
        if (!h.Bos("hedef_depo_id"))
        {
            var depo = app.Bul("depo", h.Tam("hedef_depo_id"));
            // The current balance minus this movement's quantity predicts the balance after
            // deletion: balance 2 with a movement that brought in 5 gives −3, which blocks the
            // delete.
            if (depo != null && depo.Bos("eksi_stok_izni") && DepoStok(app, h.Tam("parca_id"), h.Tam("hedef_depo_id")) - h.Ondalik("miktar") < -0.0001m) throw new Hata($"Bu hareket silinirse \"{depo.Metin("ad")}\" deposunun bakiyesi eksiye düşer; önce ilgili çıkışları düzeltin.");
        }
    }
    /// <summary>Son 90 günün kullanımına + tedarik süresine göre sipariş önerisi (tüm depoların toplamı).</summary>
    public static decimal SiparisOnerisi(Uygulama app, Kayit p)
    {
        // Only service usage in the last 90 days counts; transfers and other exits are ignored.
        var tuketim = app.Db.DegerOndalik("SELECT COALESCE(SUM(`miktar`),0) FROM `stok_hareket` WHERE `parca_id` = ? AND `hareket_turu` = 'servis_kullanim' AND `tarih` >= ?", p.Id, Tr.TarihEkle(Tr.Bugun(), -90, "day"));
        // A zero lead time falls back to 5 days.
        var tedarik = p.Tam("ortalama_tedarik_gun") != 0 ? p.Tam("ortalama_tedarik_gun") : 5L;
        var ihtiyac = tuketim / 90m * (tedarik + 15) ; // 90 gün tüketim × (tedarik + 15 gün tampon) / 90
        // Needs 45 used with 5 days lead: 45/90 × 20 = 10; a minimum stock of 12 raises it to 12;
        // with 4 in stock the suggestion is 8, and it is never negative.
        return Math.Max(0, Math.Ceiling(Math.Max(ihtiyac, p.Ondalik("min_stok")) - p.Ondalik("toplam_stok")));
    }

    // ───────── Tahsilat ─────────
    public static decimal TahsilToplam(Uygulama app, long servisId) => Yuvarla(app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` WHERE `servis_kaydi_id` = ?", servisId), 2);
    /// <summary>Tahsilat toplamı + kalan aynalanır; liste sütunları bu sayılara dayanır.</summary>
    public static void TahsilYenile(Uygulama app, long? servisId)
    {
        // A missing or zero id, or a missing record, leaves nothing to update.
        if (servisId is null or 0) return;
        var s = app.Bul("servis_kaydi", servisId.Value);
        if (s == null) return;
        var tahsil = TahsilToplam(app, servisId.Value);
        // Both figures are written straight to the table so list columns can show them without
        // summing payments.
        app.Db.Guncelle("servis_kaydi", new Kayit { ["tahsil_edilen"] = tahsil, ["kalan_tutar"] = Yuvarla(s.Ondalik("genel_toplam") - tahsil, 2) }, servisId.Value);
    }

    // ───────── Hakediş (garanti içi iş) ─────────
    /// <summary>Hakediş = işçilik birimi + (yol ücreti satırı varsa bir kez) yol birimi + garanti kapsamındaki parça satırlarının tutarı.</summary>
    public static decimal Hakedis(Kayit? marka, IEnumerable<Kayit> kalemler)
    {
        // Without a brand no rate is known, so the amount is 0.
        if (marka == null) return 0m;
        // The labour unit is always included once per job, whatever the lines are.
        var toplam = marka.Ondalik("hakedis_iscilik_birim");
        var yolVar = false;
        foreach (var k in kalemler)
        {
            // Any number of travel lines adds the travel unit only once.
            if (k.Metin("kalem_turu") == "yol_ucreti") yolVar = true;
            // Only part lines with garanti_kapsaminda filled count; labour lines add nothing
            // beyond the unit.
            if (k.Metin("kalem_turu") == "parca" && !k.Bos("garanti_kapsaminda")) toplam += k.Ondalik("tutar");
        }
        // Labour 400, travel 150, and warranty parts 250 + 100 give 900.
        if (yolVar) toplam += marka.Ondalik("hakedis_yol_birim");
        return Yuvarla(toplam, 2);
    }
    /// <summary>Aynı cihazın son teslimi geri-dönüş penceresi içindeyse onu döner.</summary>
    public static Kayit? GeriDonusBul(Uygulama app, long cihazId, string tarih, long haric = 0L)
    {
        // The window length defaults to 30 days.
        var gun = (int)app.SektorAyarTam("geri_donus_gun", 30);
        // The window starts that many calendar days before the given date.
        var baslangic = GunEkle(tarih, -gun);
        // delivery timestamps are compared as text, so the bounds add start-of-day and end-of-day
        // times; haric excludes the job being checked, and the newest delivery wins.
        var id = app.Db.DegerTam("SELECT `id` FROM `servis_kaydi` WHERE `cihaz_id` = ? AND `durum` IN ('teslim_edildi','kapandi') AND `teslim_tarihi` >= ? AND `teslim_tarihi` <= ? AND `id` <> ? ORDER BY `teslim_tarihi` DESC LIMIT 1", cihazId, baslangic + " 00:00:00", Gun(tarih) + " 23:59:59", haric);
        return id != 0 ? app.Bul("servis_kaydi", id) : null!;
    }
    /// <summary>İlgili işin teslimi üzerinden işçilik garantisi süresi (ay) henüz dolmadıysa true.</summary>
    public static bool IscilikGarantisinde(Uygulama app, Kayit? ilgili, string tarih)
    {
        // Without a related job or its delivery date there is no labour warranty.
        if (ilgili == null || ilgili.Bos("teslim_tarihi")) return false;
        // The delivery day plus the setting's months, default 6, must not be before the given day;
        // an invalid delivery date gives empty text, which compares lower and returns false.
        return string.CompareOrdinal(AyEkle(Gun(ilgili.Metin("teslim_tarihi")), (int)app.SektorAyarTam("iscilik_garanti_ay", 6)) ?? string.Empty, Gun(tarih)) >= 0;
    }
    /// <summary>Cihazın son bir yıldaki arıza / geri dönüş kaydı sayısı (iptaller hariç).</summary>
    public static long ArizaSayisi(Uygulama app, long cihazId) =>
        app.Db.DegerTam("SELECT COUNT(*) FROM `servis_kaydi` WHERE `cihaz_id` = ? AND `servis_tipi` IN ('ariza','geri_donus') AND `durum` <> 'iptal' AND `kayit_tarihi` >= ?", cihazId, Tr.TarihEkle(Tr.Bugun(), -1, "year"));

    // ───────── Servis kaydı ─────────
    public static Kayit ServisOnce(Kayit k, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        // Device values overwrite customer, brand and type so the job cannot disagree with its
        // device.
        var cihaz = !k.Bos("cihaz_id") ? app.Bul("cihaz", k.Tam("cihaz_id")) : null;
        if (cihaz != null) { k["musteri_id"] = cihaz["musteri_id"]; k["marka_id"] = cihaz["marka_id"]; k["cihaz_turu"] = cihaz["cihaz_turu"]; }
        var musteri = !k.Bos("musteri_id") ? app.Bul("musteri", k.Tam("musteri_id")) : null;
        var cihazIlce = cihaz?.Metin("ilce");
        // The device district wins, else the customer district; an empty result is stored as null.
        var ilce = (!string.IsNullOrEmpty(cihazIlce) ? cihazIlce : musteri?.Metin("ilce") ?? string.Empty).Trim();
        k["ilce"] = ilce.Length > 0 ? ilce : null!;
        var marka = !k.Bos("marka_id") ? app.Bul("marka", k.Tam("marka_id")) : null;
        var simdi = Tr.Simdi();
        // The registration time is set once, and its day part is the reference day for warranty
        // and authorization checks below.
        if (k.Bos("kayit_tarihi")) k["kayit_tarihi"] = simdi;
        var kayitGunu = Gun(k.Metin("kayit_tarihi"));
        // A missing fault report date defaults to the registration day and later anchors the
        // repair window.
        if (k.Bos("ariza_bildirim_tarihi")) k["ariza_bildirim_tarihi"] = kayitGunu;
        var durumMetni = Metin(k["durum"]);
        // Empty status becomes "yeni".
        var durum = durumMetni.Length > 0 ? durumMetni : "yeni";
        k["durum"] = durum;
        // Only an empty coverage is filled from the suggestion, so a user's choice is kept.
        if (k.Bos("garanti_kapsami")) k["garanti_kapsami"] = GarantiOner(app, cihaz!, marka!, kayitGunu).Kapsam;
        var kapsam = k.Metin("garanti_kapsami");
        var yetkili = YetkiliMarka(marka!, kayitGunu);
        // Blocks only when coverage is newly set to in-warranty, on create or change, so existing
        // jobs whose brand authorization later lapsed can still be saved.
        if (kapsam == "garanti_ici" && !yetkili && (eski == null || eski.Metin("garanti_kapsami") != "garanti_ici"))
            throw new Hata((marka?.MetinVeyaNull("ad") ?? "Bu marka") + " için yetkili servis değilsiniz (ya da yetki süreniz dolmuş); garanti içi iş açılamaz. Müşteriyi yetkili servise yönlendirin ya da kapsamı \"Garanti dışı\" seçin.");
        var tip = k.MetinVeyaNull("servis_tipi") ?? "ariza";
        // On new fault or return jobs, an in-warranty device from an unauthorized brand requires
        // yonlendirme_bilgisi to show the customer was told about the authorized service.
        if (eski == null && (tip is "ariza" or "geri_donus") && ResmiGarantide(cihaz!, kayitGunu) && !yetkili && k.Bos("yonlendirme_bilgisi"))
            throw new Hata("Cihaz garanti süresi içinde ve " + (marka?.MetinVeyaNull("ad") ?? "bu marka") + " markasının yetkili servisi değilsiniz. Müşteriye ücretsiz onarım için yetkili servise başvurabileceğini bildirip \"Yetkili servis bilgisi verildi\" kutusunu işaretleyin.");
        // In-warranty jobs start with their brand claim pending unless a state is already set.
        if (kapsam == "garanti_ici" && k.Bos("hakedis_durum")) k["hakedis_durum"] = "bekliyor";
        if (eski == null)
        {
            // A new record starts with no payments, no warranty credit and no return link,
            // whatever the input carried.
            k["tahsil_edilen"] = 0m; k["garantiye_eklenen_gun"] = null!; k["geri_donus"] = 0; k["ilgili_servis_id"] = null!;
            if (cihaz != null)
            {
                // A delivery of the same device inside the return window marks this job as a
                // return and links to it.
                var ilgili = GeriDonusBul(app, cihaz.Id, kayitGunu);
                if (ilgili != null) { k["geri_donus"] = 1; k["ilgili_servis_id"] = ilgili.Id; }
            }
        }
        else k["tahsil_edilen"] = TahsilToplam(app, eski.Id);
        // Lines come from the input when provided, otherwise from the stored lines of the existing
        // record, or none for a new one.
        var satirlar = kalemler ?? (eski != null ? app.Kalemler("servis_kaydi", eski.Id) : new List<Kayit>());
        if (kalemler != null && TeknisyenRolu(app))
        {
            // A technician with no record, or no limit set, gets a maximum of 0, so any discount
            // is rejected.
            var azamiIskonto = BenimTeknisyenim(app)?.Ondalik("max_iskonto_yuzde") ?? 0m;
            // Each line is checked against the limit with a 0.001 tolerance, and the error names
            // the 1-based line number.
            for (var i = 0; i < kalemler.Count; i++)
                if (kalemler[i].Ondalik("iskonto_yuzde") > azamiIskonto + 0.001m)
                    throw new Hata((i + 1) + ". satırdaki iskonto (%" + Tr.SayiKisa(kalemler[i]["iskonto_yuzde"], 4) + ") size tanımlı en yüksek iskontoyu (%" + Tr.SayiKisa(azamiIskonto, 4) + ") aşıyor; yönetici onayı gerekir.");
        }
        // Any total above one kuruş on an in-warranty job is rejected, with 0.009 absorbing
        // rounding.
        if (kapsam == "garanti_ici" && k.Ondalik("genel_toplam") > 0.009m)
            throw new Hata("Garanti içi işte müşteriye ücret yansıtılamaz: ücretli satırları \"Garanti\" olarak işaretleyin ya da tespit kullanıcı hatasıysa kapsamı \"Kullanıcı hatası (garanti dışı)\" seçin.");
        // Only in-warranty jobs carry a brand claim; other coverages store null.
        k["hakedis_tutari"] = kapsam == "garanti_ici" ? Hakedis(marka, satirlar) : null!;
        // The larger of the final and estimated totals decides whether approval applies.
        var tutar = Math.Max(k.Ondalik("genel_toplam"), k.Ondalik("tahmini_tutar"));
        // With a threshold of 500 and a total of 600 under paid coverage the job is paid; warranty
        // and maintenance contract jobs never are.
        var ucretli = !(kapsam is "garanti_ici" or "bakim_sozlesmesi") && tutar > app.SektorAyarOndalik("onay_esigi", 0m);
        var onay = k.Metin("ucret_onayi");
        // Only the default states are switched, so an explicit "onaylandi" or "reddedildi"
        // survives a change in the total.
        if (!ucretli && onay is "" or "bekliyor") k["ucret_onayi"] = "gerekmiyor";
        else if (ucretli && onay is "" or "gerekmiyor") k["ucret_onayi"] = "bekliyor";
        // When lines are submitted, a paid job cannot contain non-warranty part lines before
        // approval is recorded.
        if (kalemler != null && ucretli && k.Metin("ucret_onayi") != "onaylandi" && kalemler.Any(x => x.Metin("kalem_turu") == "parca" && x.Bos("garanti_kapsaminda")))
            throw new Hata("Müşterinin ücret onayı alınmadan garanti dışı parça satırı eklenemez; önce onayı kaydedin (\"Ücret onayı: Onaylandı\").");
        // Approval method and time are stamped once, at the moment approval first appears.
        if (k.Metin("ucret_onayi") == "onaylandi" && eski?.Metin("ucret_onayi") != "onaylandi")
        {
            if (k.Bos("onay_sekli")) k["onay_sekli"] = "imza";
            if (k.Bos("onay_zamani")) k["onay_zamani"] = simdi;
        }
        // Assigning both technician and date to a new job advances it to planned automatically.
        if (durum == "yeni" && !k.Bos("teknisyen_id") && !k.Bos("planlanan_tarih")) k["durum"] = durum = "planlandi";
        if (durum == "iptal" && k.Bos("iptal_nedeni")) throw new Hata("İptal için iptal nedenini seçin.");
        // Workshop status forces the place to workshop and records intake today if no intake date
        // exists.
        if (durum == "atolyede")
        {
            k["servis_yeri"] = "atolye";
            if (k.Bos("cihaz_teslim_alma_tarihi")) k["cihaz_teslim_alma_tarihi"] = Tr.Bugun();
        }
        if (Bitmis.Contains(durum))
        {
            // Finished states need a description of the work done because the receipt prints it.
            if (k.Metin("yapilan_islem").Trim().Length == 0) throw new Hata("İşi tamamlamak için \"Yapılan işlem\" alanını doldurun (servis fişine yazılır).");
            // Paid work cannot reach a finished state without approval.
            if (ucretli && k.Metin("ucret_onayi") != "onaylandi") throw new Hata("Garanti dışı ücretli işte müşterinin ücret onayı alınmadan iş tamamlanamaz (\"Ücret onayı: Onaylandı\" seçin).");
            if (k.Bos("tamamlanma_tarihi")) k["tamamlanma_tarihi"] = simdi;
        }
        // Delivered and closed states stamp the delivery time once; the receipt code signs this
        // day.
        if ((durum is "teslim_edildi" or "kapandi") && k.Bos("teslim_tarihi")) k["teslim_tarihi"] = simdi;
        if (durum == "kapandi")
        {
            // Closing requires the remaining balance to be paid within one kuruş.
            var kalan = Yuvarla(k.Ondalik("genel_toplam") - k.Ondalik("tahsil_edilen"), 2);
            if (kalan > 0.009m) throw new Hata("Kalan tutar (" + Tr.ParaBicim(kalan, "₺") + ") tahsil edilmeden iş kapatılamaz.");
            // Paid jobs also need an invoice number before closing.
            if (ucretli && k.Metin("fatura_no").Trim().Length == 0) throw new Hata("Ücretli işi kapatmak için e-Arşiv / fatura numarasını girin.");
        }
        // Warranty jobs count from the fault report; others from workshop intake, else arrival
        // day, else the fault report.
        var baslangic = Garantili.Contains(kapsam) ? k.Metin("ariza_bildirim_tarihi")
            : !k.Bos("cihaz_teslim_alma_tarihi") ? k.Metin("cihaz_teslim_alma_tarihi")
            : !k.Bos("varis") ? Gun(k.Metin("varis")) : k.Metin("ariza_bildirim_tarihi");
        k["azami_baslangic"] = Gun(baslangic);
        var markaGun = marka?.Tam("azami_tamir_is_gunu") ?? 0;
        // A positive brand value overrides the sector default of 20 working days.
        var azamiGun = markaGun > 0 ? (int)markaGun : (int)app.SektorAyarTam("azami_is_gunu", 20);
        // With Saturday off and no holidays, a Monday start plus 20 working days ends on the
        // Monday four weeks later.
        k["azami_bitis"] = IsGunuEkle(app, Gun(baslangic), azamiGun);
        return k;
    }
    public static void ServisSonra(Kayit s, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        var id = s.Id;
        // Stock usage is synced first, on every save, including the cancellation case that removes
        // all usage.
        ServisStokEsitle(app, s, kalemler);
        var durum = s.Metin("durum");
        var eskiDurum = eski?.MetinVeyaNull("durum");
        var teslim = durum is "teslim_edildi" or "kapandi";
        // Garanti içi onarımda geçen süre cihazın garantisine eklenir
        if (s.Metin("garanti_kapsami") == "garanti_ici" && teslim && s["garantiye_eklenen_gun"] == null && !s.Bos("cihaz_id") && !s.Bos("teslim_tarihi"))
        {
            var baslangic = !s.Bos("ariza_bildirim_tarihi") ? s.Metin("ariza_bildirim_tarihi") : s.Metin("azami_baslangic");
            // A fault reported on day 1 and delivered on day 11 adds 10 days; a negative span is
            // treated as 0.
            var gun = Math.Max(0, GunFarki(baslangic, s.Metin("teslim_tarihi")));
            var cihaz = app.Bul("cihaz", s.Tam("cihaz_id"));
            // CihazOnce adds garanti_uzama_gun when it recomputes garanti_bitis, so the credit
            // moves the warranty end.
            if (cihaz != null && gun > 0)
                app.Kaydet("cihaz", new Kayit { ["garanti_uzama_gun"] = cihaz.Tam("garanti_uzama_gun") + gun }, cihaz.Id, null, new KaydetSecenek { Sessiz = true, Denetim = false });
            // Written even when zero, so the block does not run again on later saves.
            app.Db.Guncelle("servis_kaydi", new Kayit { ["garantiye_eklenen_gun"] = gun }, id);
        }
        // Maintenance is recorded only on the transition into delivered or closed.
        if (s.Metin("servis_tipi") == "periyodik_bakim" && teslim && eskiDurum is not ("teslim_edildi" or "kapandi") && !s.Bos("cihaz_id"))
        {
            var bakimGunu = Gun(!s.Bos("tamamlanma_tarihi") ? s.Metin("tamamlanma_tarihi") : s.Metin("teslim_tarihi"));
            var cihaz = app.Bul("cihaz", s.Tam("cihaz_id"));
            // The device's last maintenance only moves forward; an older date never replaces a
            // newer one.
            if (cihaz != null && (cihaz.Bos("son_bakim") || string.CompareOrdinal(cihaz.Metin("son_bakim"), bakimGunu) < 0))
                app.Kaydet("cihaz", new Kayit { ["son_bakim"] = bakimGunu }, cihaz.Id, null, new KaydetSecenek { Sessiz = true, Denetim = false });
        }
        // Runs on entering the parts-waiting state, not on every save while in it.
        if (durum == "parca_bekliyor" && eskiDurum != "parca_bekliyor")
        {
            // A new order is created only when no open order exists, with the finding as
            // description cut to 200 characters and an expected date 5 working days ahead.
            if (AcikSiparis(app, id) == null)
            {
                var aciklama = (!s.Bos("tespit") ? s.Metin("tespit") : "Arızalı parça").Trim();
                app.Kaydet("parca_siparis", new Kayit
                {
                    ["servis_kaydi_id"] = id, ["parca_aciklama"] = Tr.AltMetin(aciklama, 0, 200), ["miktar"] = 1,
                    ["siparis_tarihi"] = Tr.Bugun(), ["beklenen_tarih"] = IsGunuEkle(app, Tr.Bugun(), 5), ["durum"] = "talep",
                }, null, null, KaydetSecenek.SessizSecenek);
            }
            // A customer message is prepared on every entry into this state, even when an order
            // already existed.
            MesajYaz(app, "parca_bekliyor", s);
        }
    }
    /// <summary>Servis kaydının parça satırlarını depo bazında stok kullanım hareketleriyle eşitler (iptalde hepsi geri alınır).</summary>
    public static void ServisStokEsitle(Uygulama app, Kayit s, List<Kayit>? kalemler = null)
    {
        // Lines can be passed in before they are stored; otherwise the stored lines are read.
        var servisId = s.Id;
        var satirlar = kalemler ?? app.Kalemler("servis_kaydi", servisId);
        // Target quantities are keyed by part and depot; a cancelled job leaves this empty, which
        // deletes all its usage below.
        Dictionary<(long Parca, long Depo), decimal> hedef = [];
        if (s.Metin("durum") != "iptal")
        {
            long? varsayilanDepo = null;
            var depoBulundu = false;
            foreach (var k in satirlar)
            {
                // Non-part lines, lines without a part, and non-positive quantities create no
                // movement.
                if (k.Metin("kalem_turu") != "parca" || k.Bos("parca_id") || k.Ondalik("miktar") <= 0m) continue;
                long? depo;
                if (!k.Bos("depo_id")) depo = k.Tam("depo_id");
                else
                {
                    // The default depot is resolved at most once per call, only when a line lacks
                    // its own depot.
                    if (!depoBulundu) { varsayilanDepo = ServisDepo(app, s); depoBulundu = true; }
                    depo = varsayilanDepo;
                }
                // A line with no resolvable depot is skipped and creates no movement.
                if (depo is null or 0) continue;
                var anahtar = (k.Tam("parca_id"), depo.Value);
                // Duplicate part and depot pairs are summed, so two lines of 1 and 2 become one
                // movement of 3.
                hedef[anahtar] = Yuvarla((hedef.TryGetValue(anahtar, out var onceki) ? onceki : 0m) + k.Ondalik("miktar"), 3);
            }
        }
        Dictionary<(long Parca, long Depo), decimal> mevcut = [];
        List<long> parcalar = [];
        // Existing usage is grouped the same way for comparison.
        foreach (var r in app.Db.Satirlar("SELECT `parca_id`, `kaynak_depo_id`, SUM(`miktar`) AS `m` FROM `stok_hareket` WHERE `servis_kaydi_id` = ? AND `hareket_turu` = 'servis_kullanim' GROUP BY `parca_id`, `kaynak_depo_id`", servisId))
        {
            mevcut[(r.Tam("parca_id"), r.Tam("kaynak_depo_id"))] = Yuvarla(r.Ondalik("m"), 3);
            if (!parcalar.Contains(r.Tam("parca_id"))) parcalar.Add(r.Tam("parca_id"));
        }
        // Equal counts plus every target found at the same quantity means the two sets match, so
        // nothing is rewritten.
        if (mevcut.Count == hedef.Count && hedef.All(kv => mevcut.TryGetValue(kv.Key, out var mevcutMiktar) && Math.Abs(mevcutMiktar - kv.Value) <= 0.0001m)) return;
        // Otherwise all usage movements of this job are deleted and rebuilt from the targets.
        app.Db.Sorgu("DELETE FROM `stok_hareket` WHERE `servis_kaydi_id` = ? AND `hareket_turu` = 'servis_kullanim'", servisId);
        // Movements are dated at completion, else arrival, else now.
        var tarih = !s.Bos("tamamlanma_tarihi") ? s.Metin("tamamlanma_tarihi") : !s.Bos("varis") ? s.Metin("varis") : Tr.Simdi();
        foreach (var ((parca, depo), miktar) in hedef)
        {
            app.Kaydet("stok_hareket", new Kayit
            {
                ["tarih"] = tarih, ["hareket_turu"] = "servis_kullanim", ["parca_id"] = parca, ["kaynak_depo_id"] = depo,
                ["miktar"] = miktar, ["servis_kaydi_id"] = servisId, ["belge_no"] = s.MetinVeyaNull("servis_no"), ["aciklama"] = "Servis kullanımı",
            }, null, null, new KaydetSecenek { Sessiz = true, Denetim = false });
            // Parts from both old and new movements are collected so every affected total is
            // refreshed.
            if (!parcalar.Contains(parca)) parcalar.Add(parca);
        }
        foreach (var p in parcalar) ParcaStokYenile(app, p);
    }
    /// <summary>Parçanın düşeceği depo: yerinde işte teknisyenin deposu, yoksa merkez depo.</summary>
    public static long? ServisDepo(Uygulama app, Kayit s)
    {
        // A technician's depot applies only to jobs not done in the workshop; a missing place
        // counts as on-site.
        if (!s.Bos("teknisyen_id") && (s.MetinVeyaNull("servis_yeri") ?? "yerinde") != "atolye")
        {
            var teknisyen = app.Bul("teknisyen", s.Tam("teknisyen_id"));
            if (teknisyen != null && !teknisyen.Bos("depo_id")) return teknisyen.Tam("depo_id");
        }
        // Otherwise, or when the technician has no depot, the central depot is used, which may be
        // null.
        return MerkezDepo(app);
    }
    public static void ServisSilOnce(Kayit s, Uygulama app)
    {
        var id = s.Id;
        // Jobs with payments cannot be deleted and must be cancelled instead.
        if (app.Say("tahsilat", new Kosul { ["servis_kaydi_id"] = id }) > 0) throw new Hata("Tahsilatı olan servis kaydı silinemez; durumunu \"İptal\" yapın.");
        // Affected parts are collected before the delete so their totals can be refreshed
        // afterwards.
        var parcalar = app.Db.KolonTam("SELECT DISTINCT `parca_id` FROM `stok_hareket` WHERE `servis_kaydi_id` = ? AND `hareket_turu` = 'servis_kullanim'", id);
        app.Db.Sorgu("DELETE FROM `stok_hareket` WHERE `servis_kaydi_id` = ? AND `hareket_turu` = 'servis_kullanim'", id);
        // Only prepared messages are removed; messages in any other state keep their link.
        app.Db.Sorgu("DELETE FROM `mesaj_kaydi` WHERE `servis_kaydi_id` = ? AND `durum` = 'hazirlandi'", id);
        foreach (var p in parcalar) ParcaStokYenile(app, p);
    }

    public static Kayit CihazOnce(Kayit c, Kayit? eski, Uygulama app)
    {
        var marka = !c.Bos("marka_id") ? app.Bul("marka", c.Tam("marka_id")) : null;
        // An empty warranty length takes the brand's positive default, else 24 months.
        if (Cevir.NullVeyaBos(c["garanti_suresi_ay"])) c["garanti_suresi_ay"] = marka?.Tam("varsayilan_garanti_ay") is > 0 ? marka.Tam("varsayilan_garanti_ay") : 24L;
        var uzama = (int)c.Tam("garanti_uzama_gun");
        // The extension is normalized to an integer, which turns empty into 0.
        c["garanti_uzama_gun"] = uzama;
        // Purchase day plus the warranty months plus extension days: a purchase on month 03 day 15
        // with 24 months and 10 days ends two years later on month 03 day 25.
        c["garanti_bitis"] = !c.Bos("satin_alma_tarihi") ? GunEkle(AyEkle(c.Metin("satin_alma_tarihi"), (int)c.Tam("garanti_suresi_ay")) ?? Gun(c.Metin("satin_alma_tarihi")), uzama) : null!;
        // The maintenance period defaults from the device type and stays null for types without
        // one.
        if (Cevir.NullVeyaBos(c["bakim_periyot_ay"])) c["bakim_periyot_ay"] = BakimPeriyot.TryGetValue(c.Metin("cihaz_turu"), out var p) ? p : null!;
        var bakimBaz = !c.Bos("son_bakim") ? c.Metin("son_bakim") : !c.Bos("montaj_tarihi") ? c.Metin("montaj_tarihi") : null;
        // The next maintenance counts from the last maintenance, else from installation, and stays
        // null without either or without a period.
        c["sonraki_bakim"] = bakimBaz != null && !c.Bos("bakim_periyot_ay") ? AyEkle(bakimBaz, (int)c.Tam("bakim_periyot_ay")) : null!;
        var gwp = Gwp.TryGetValue(c.Metin("gaz_tipi"), out var g) ? g : 0;
        // 2.5 kg of R410A gives 2.5 × 2088 / 1000 = 5.22 tonnes CO₂e; an unknown gas or empty
        // charge leaves it null.
        c["gaz_co2e_ton"] = gwp != 0 && !c.Bos("gaz_sarj_kg") ? Yuvarla(c.Ondalik("gaz_sarj_kg") * gwp / 1000m, 3) : null!;
        if (c.Bos("durum")) c["durum"] = "aktif";
        return c;
    }
    /// <summary>F-gaz kaçak kontrol periyodu (ay): ≥500 tCO₂e 3 ayda, ≥50 6 ayda, ≥5 12 ayda bir; altında yok.</summary>
    public static int? SizintiPeriyot(decimal co2e) => co2e >= 500 ? 3 : co2e >= 50 ? 6 : co2e >= 5 ? 12 : null;

    public static Kayit SiparisOnce(Kayit p, Kayit? eski, Uygulama app)
    {
        // The order date defaults to today and anchors the expected date below.
        if (p.Bos("siparis_tarihi")) p["siparis_tarihi"] = Tr.Bugun();
        var parca = !p.Bos("parca_id") ? app.Bul("parca", p.Tam("parca_id")) : null;
        // Expected arrival is the part's positive lead time in working days, else 5.
        if (p.Bos("beklenen_tarih")) p["beklenen_tarih"] = Ur.IsGunuEkle(app, p.Metin("siparis_tarihi"), (int)(parca?.Tam("ortalama_tedarik_gun") is > 0 ? parca!.Tam("ortalama_tedarik_gun") : 5));
        // An empty description is filled from the part name.
        if (p.Metin("parca_aciklama").Trim().Length == 0 && parca != null) p["parca_aciklama"] = parca["ad"];
        // The arrival date is stamped once when the order is marked arrived or fitted.
        if (p.Metin("durum") is "geldi" or "takildi" && p.Bos("gelis_tarihi")) p["gelis_tarihi"] = Tr.Bugun();
        // Arrived orders without a target depot go to the central depot; when none exists the
        // target stays empty and SiparisSonra creates no movement.
        if (p.Metin("durum") == "geldi" && p.Bos("hedef_depo_id")) p["hedef_depo_id"] = MerkezDepo(app); // depo yoksa teslim depoya dokunmaz
        return p;
    }
    public static void SiparisSonra(Kayit p, Kayit? eski, Uygulama app)
    {
        // Both "geldi" and "takildi" count as arrived.
        var geldi = p.Metin("durum") is "geldi" or "takildi";
        var oncekiGeldi = eski != null && eski.Metin("durum") is "geldi" or "takildi";
        // Work runs only on the transition into an arrived state, not on later edits.
        if (!geldi || oncekiGeldi) return;
        // Parça depoya girer (birim maliyet = maliyet / miktar; maliyet boşsa alış fiyatı) ve giriş hareketiyle eşlenir
        if (!p.Bos("parca_id") && p.Bos("giris_hareket_id") && !p.Bos("hedef_depo_id"))
        {
            var parca = app.Bul("parca", p.Tam("parca_id"));
            // A missing quantity counts as 1, which also keeps the cost division below from
            // dividing by zero.
            var miktar = p.Bos("miktar") ? 1m : p.Ondalik("miktar");
            // The unit cost is the order cost divided by quantity, so 300 for 4 gives 75, else the
            // part's purchase price.
            var hId = app.Kaydet("stok_hareket", new Kayit
            {
                ["tarih"] = Gun(!p.Bos("gelis_tarihi") ? p.Metin("gelis_tarihi") : Tr.Bugun()) + " " + Saat.Simdi.ToString("HH:mm:ss", Inv), ["hareket_turu"] = "alis_girisi",
                ["parca_id"] = p.Tam("parca_id"), ["hedef_depo_id"] = p.Tam("hedef_depo_id"), ["miktar"] = miktar,
                ["birim_maliyet"] = p.Ondalik("maliyet") > 0 ? Yuvarla(p.Ondalik("maliyet") / miktar, 2) : parca?.Ondalik("alis_fiyati") ?? 0m,
                ["belge_no"] = p["siparis_no"], ["aciklama"] = "Parça siparişi geldi",
            }, null, null, KaydetSecenek.SessizSecenek);
            // Linking the movement to the order makes giris_hareket_id non-empty, which stops a
            // second entry for the same order.
            app.Db.Guncelle("parca_siparis", new Kayit { ["giris_hareket_id"] = hId }, p.Id);
        }
        // Servis kaydındaki son açık sipariş teslim alındıysa iş yeniden planlamaya döner + müşteriye "parça geldi" metni hazır
        if (!p.Bos("servis_kaydi_id"))
        {
            var s = app.Bul("servis_kaydi", p.Tam("servis_kaydi_id"));
            // Other open orders of the same job are counted, excluding this one.
            var acik = app.Db.DegerTam("SELECT COUNT(*) FROM `parca_siparis` WHERE `servis_kaydi_id` = ? AND `id` <> ? AND `durum` IN ('talep','siparis_verildi','yolda')", p.Tam("servis_kaydi_id"), p.Id);
            // Only the last outstanding order returns the job to "yeni", clearing its date and
            // route slot for replanning.
            if (s != null && s.Metin("durum") == "parca_bekliyor" && acik == 0)
            {
                app.Kaydet("servis_kaydi", new Kayit { ["durum"] = "yeni", ["planlanan_tarih"] = null!, ["rota_sira"] = null! }, s.Id, null, KaydetSecenek.SessizSecenek);
                // The message is built from the reloaded record so it reflects the reset.
                MesajYaz(app, "parca_geldi", app.Bul("servis_kaydi", s.Id) ?? s);
            }
        }
    }
    // ───────── İzlem (takip) ─────────
    /// <summary>Açık siparişte son bilgilendirmeden (yoksa sipariş tarihinden) bu yana ayardaki iş günü geçtiyse true.</summary>
    public static bool BilgiGecikti(Uygulama app, Kayit p)
    {
        // Only open orders can be overdue for an update.
        if (!SiparisAcik.Contains(p.Metin("durum"))) return false;
        var saklanmisTarih = !p.Bos("son_bilgilendirme") ? p.Metin("son_bilgilendirme") : p.MetinVeyaNull("siparis_tarihi");
        // Working days since the last update, or since the order date, are compared to the
        // setting, default 5; equal counts as overdue.
        return !string.IsNullOrEmpty(saklanmisTarih) && IsGunuFarki(app, saklanmisTarih, Tr.Bugun()) >= app.SektorAyarTam("bilgilendirme_is_gunu", 5);
    }

    // ───────── Kayıt öncesi/sonrası denetimler ─────────
    public static Kayit TahsilatOnce(Kayit t, Kayit? eski, Uygulama app)
    {
        // A payment linked to a job takes the job's customer.
        var s = !t.Bos("servis_kaydi_id") ? app.Bul("servis_kaydi", t.Tam("servis_kaydi_id")) : null;
        if (s != null)
        {
            t["musteri_id"] = s["musteri_id"];
            // Other payments exclude this payment's previous amount when editing within the same
            // job, so it is not counted twice.
            var diger = TahsilToplam(app, s.Id) - (eski != null && eski.Tam("servis_kaydi_id") == s.Id ? eski.Ondalik("tutar") : 0m);
            var izin = Yuvarla(s.Ondalik("genel_toplam") - diger, 2);
            // Total 1000 with 600 already paid, 200 of it this payment's old value, leaves diger
            // 400 and allows up to 600.
            if (t.Ondalik("tutar") > izin + 0.009m) throw new Hata("Tahsilat, servis kaydının kalan tutarını (" + Tr.ParaBicim(Math.Max(0m, izin), "₺") + ") aşamaz.");
        }
        // Technicians are recorded as the collector and cannot mark their own cash as handed to
        // the till.
        if (TeknisyenRolu(app)) { var b = BenimTeknisyenim(app); if (b != null) t["tahsil_eden_id"] = b.Id; if (t.Metin("kasa_durumu") == "kasaya_teslim" && eski?.MetinVeyaNull("kasa_durumu") != "kasaya_teslim" && t.Metin("odeme_sekli") == "nakit") throw new Hata("Nakit kasa teslimini muhasebe onaylar."); }
        var odeme = !string.IsNullOrEmpty(t.Metin("odeme_sekli")) ? t.Metin("odeme_sekli") : "nakit";
        t["odeme_sekli"] = odeme;
        // An empty cash state defaults to "with technician" for cash with a collector, "in till"
        // for cash without one, and "in bank" otherwise.
        if (t.Bos("kasa_durumu")) t["kasa_durumu"] = odeme == "nakit" ? (!t.Bos("tahsil_eden_id") ? "teknisyende" : "kasaya_teslim") : "bankada";
        // Non-cash payments can never stay with a technician.
        if (odeme != "nakit" && t.Metin("kasa_durumu") == "teknisyende") t["kasa_durumu"] = "bankada";
        // Cash without a collector cannot be held by a technician and moves to the till.
        if (t.Metin("kasa_durumu") == "teknisyende" && t.Bos("tahsil_eden_id")) t["kasa_durumu"] = "kasaya_teslim";
        if (t.Metin("kasa_durumu") == "kasaya_teslim" && odeme == "nakit" && !t.Bos("tahsil_eden_id"))
        {
            // The handover time and receiver are stamped only when the state first becomes "in
            // till".
            if (eski?.MetinVeyaNull("kasa_durumu") != "kasaya_teslim")
            {
                if (t.Bos("teslim_tarihi")) t["teslim_tarihi"] = Tr.Simdi();
                if (t.Bos("teslim_alan")) t["teslim_alan"] = app.Kimlik.KullaniciId;
            }
        }
        return t;
    }
    public static void TahsilatSonra(Kayit t, Kayit? eski, Uygulama app)
    {
        // The new job's paid and remaining figures are refreshed.
        TahsilYenile(app, t.Bos("servis_kaydi_id") ? null : t.Tam("servis_kaydi_id"));
        // When the payment moved to another job, the previous job is refreshed too.
        if (eski != null && eski.Tam("servis_kaydi_id") != t.Tam("servis_kaydi_id")) TahsilYenile(app, eski.Bos("servis_kaydi_id") ? null : eski.Tam("servis_kaydi_id"));
    }

    // ───────── Gaz (F-gaz) kaydı ─────────
    public static Kayit GazOnce(Kayit g, Kayit? eski, Uygulama app)
    {
        var s = !g.Bos("servis_kaydi_id") ? app.Bul("servis_kaydi", g.Tam("servis_kaydi_id")) : null;
        if (s != null)
        {
            // Device and technician are copied from the job only when not set on the record.
            if (g.Bos("cihaz_id")) g["cihaz_id"] = s["cihaz_id"];
            if (g.Bos("teknisyen_id")) g["teknisyen_id"] = s["teknisyen_id"];
        }
        var cihaz = !g.Bos("cihaz_id") ? app.Bul("cihaz", g.Tam("cihaz_id")) : null;
        // The device's gas type is copied only if it is a known refrigerant.
        if (g.Bos("gaz_tipi") && cihaz != null && Gwp.ContainsKey(cihaz.Metin("gaz_tipi"))) g["gaz_tipi"] = cihaz["gaz_tipi"];
        var tarih = Gun(!g.Bos("tarih") ? g.Metin("tarih") : Tr.Bugun());
        var teknisyen = !g.Bos("teknisyen_id") ? app.Bul("teknisyen", g.Tam("teknisyen_id")) : null;
        if (teknisyen == null) throw new Hata("Gaz işlemini yapan teknisyeni seçin (F-gaz belgesi denetlenir).");
        // The technician needs an F-gas certificate valid on the operation day; a missing or
        // expired one blocks the save with a message naming which.
        if (teknisyen.Bos("fgaz_belge_bitis") || string.CompareOrdinal(Gun(teknisyen.Metin("fgaz_belge_bitis")), tarih) < 0) throw new Hata(teknisyen.Metin("ad_soyad") + " adlı teknisyenin F-gaz (florlu sera gazı) belgesi " + (teknisyen.Bos("fgaz_belge_bitis") ? "tanımlı değil" : "işlem tarihinde (" + Tr.TarihBicim(tarih) + ") geçerli değil, bitiş: " + Tr.TarihBicim(teknisyen["fgaz_belge_bitis"])) + "; gaz işlemi kaydedilemez.");
        g["teknisyen_belge_no"] = teknisyen["fgaz_belge_no"];
        // An unknown gas type stores 0 as its factor.
        g["gwp"] = Gwp.TryGetValue(g.Metin("gaz_tipi"), out var gw) ? gw : 0;
        // 1.5 kg at 675 gives 1.013 tonnes after rounding; a factor of 0 gives 0.
        g["co2e_ton"] = Yuvarla(g.Ondalik("miktar_kg") * (int)g["gwp"] / 1000m, 3);
        return g;
    }
    /// <summary>Sızıntı kontrolü periyodu cihaz kartına işlenir.</summary>
    public static void GazSonra(Kayit g, Kayit? eski, Uygulama app)
    {
        // Only leak-check records update the device.
        if (g.Metin("islem") != "sizinti_kontrolu" || g.Bos("cihaz_id")) return;
        var c = app.Bul("cihaz", g.Tam("cihaz_id"));
        // The period comes from the device's stored charge, not from this record's amount; below 5
        // tonnes there is none and nothing is written.
        var p = c != null ? SizintiPeriyot(c.Ondalik("gaz_co2e_ton")) : null;
        // The next check is the operation day plus 3, 6 or 12 months.
        if (p.HasValue) app.Db.Guncelle("cihaz", new Kayit { ["sonraki_sizinti_kontrol"] = Ur.AyEkle(Gun(g.Metin("tarih")), p.Value) }, c!.Id);
    }

    // ───────── Mesaj kaydı ─────────
    public static Kayit MesajOnce(Kayit m, Kayit? eski, Uygulama app)
    {
        // A job link sets the customer from the job and fills the device if missing.
        if (!m.Bos("servis_kaydi_id")) { var s = app.Bul("servis_kaydi", m.Tam("servis_kaydi_id")); if (s != null) { m["musteri_id"] = s["musteri_id"]; if (m.Bos("cihaz_id")) m["cihaz_id"] = s["cihaz_id"]; } }
        else if (!m.Bos("cihaz_id") && m.Bos("musteri_id")) { var c = app.Bul("cihaz", m.Tam("cihaz_id")); m["musteri_id"] = c?["musteri_id"]; }
        // The consent check applies when a record first becomes a maintenance reminder, not on
        // later edits of one.
        if (m.Metin("sablon") == "bakim_hatirlatma" && !(eski != null && eski.Metin("sablon") == "bakim_hatirlatma"))
        {
            var mus = !m.Bos("musteri_id") ? app.Bul("musteri", m.Tam("musteri_id")) : null;
            // A missing customer or empty iys_onay blocks the commercial reminder.
            if (mus == null || mus.Bos("iys_onay")) throw new Hata("Bakım kampanyası ticari iletidir: İYS onayı olmayan müşteriye gönderilemez. Müşteri kartında İYS onayını kaydedin ya da bilgilendirme şablonu kullanın.");
        }
        return m;
    }
    // ───────── Müşteri bakiyesi ─────────
    /// <summary>Müşterinin bakiyesi: iptal dışı servis kayıtlarının toplamı − tahsilatlar.</summary>
    public static decimal MusteriBakiye(Uygulama app, long musteriId)
    {
        // Cancelled jobs are excluded from charges.
        var servisToplami = app.Db.DegerOndalik("SELECT COALESCE(SUM(`genel_toplam`),0) FROM `servis_kaydi` WHERE `musteri_id` = ? AND `durum` <> 'iptal'", musteriId);
        // All payments of the customer count, including any not linked to a job.
        var tahsil = app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` WHERE `musteri_id` = ?", musteriId);
        return Yuvarla(servisToplami - tahsil, 2);
    }
}
