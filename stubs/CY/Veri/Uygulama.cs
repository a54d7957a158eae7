// Stand-in for the maker's CY platform (CY.Veri): written from what UstaRota's code calls.
using System.Collections;
using System.IO;
using System.Globalization;
using System.Text.RegularExpressions;

namespace CY.Veri;

/// <summary>A list row: the record with its virtual fields, and its row colour.</summary>
public sealed record ListeSatiri(Kayit Kayit, string? Renk);

/// <summary>The signed-in user (table kullanici); nobody signed in counts as manager.</summary>
public sealed class Kimlik
{
    readonly Uygulama _app;
    internal Kimlik(Uygulama app) => _app = app;
    public Kayit? Kullanici { get; private set; }
    public long? KullaniciId => Kullanici?.Id;
    public string? Rol => Kullanici?.MetinVeyaNull("rol");
    public bool Yonetici => Rol == "yonetici";
    public bool RolIzinli(IEnumerable<string> roller) => Kullanici == null || Yonetici || roller.Contains(Rol);

    public bool GirisYap(string kullaniciAdi)
    {
        Kullanici = _app.Db.Satir("SELECT * FROM `kullanici` WHERE `kullanici_adi` = ? AND `aktif` = 1", kullaniciAdi.Trim());
        return Kullanici != null;
    }
}

/// <summary>The open database with the sector's schema and behaviour.</summary>
public sealed class Uygulama : IDisposable
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public string Dosya { get; }
    public Davranis Davranis { get; }
    public Sema Sema { get; }
    public Db Db { get; }
    public Kimlik Kimlik { get; }
    public List<(string Tur, string Metin)> Bildirimler { get; } = [];
    /// <summary>Raised for every notice; the shell shows it.</summary>
    public event Action<string, string>? Bildirimde;

    Uygulama(string dosya, Davranis d, Sema sema)
    {
        Dosya = Path.GetFullPath(dosya);
        Davranis = d; Sema = sema;
        Directory.CreateDirectory(Path.GetDirectoryName(Dosya)!);
        Db = new Db(Dosya);
        Kimlik = new Kimlik(this);
    }

    public void Dispose() => Db.Dispose();

    /// <summary>Opens (or creates) the database file, creates the schema's tables and runs the start-up hooks.</summary>
    public static Uygulama Ac(string dosya, Davranis d, Sema sema)
    {
        var app = new Uygulama(dosya, d, sema);
        app.Db.Sorgu("CREATE TABLE IF NOT EXISTS `ayar` (`anahtar` TEXT PRIMARY KEY, `deger` TEXT)");
        foreach (var v in sema.Varliklar)
            app.Db.Sorgu($"CREATE TABLE IF NOT EXISTS `{v.Ad}` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, "
                + string.Join(", ", v.Kolonlar.Select(a => $"`{a.Ad}` " + (a.Tur switch { "tam" or "onay" or "iliski" => "INTEGER", "ondalik" or "para" => "REAL", _ => "TEXT" }))) + ")");
        foreach (var b in d.Baslangiclar) b(app);
        return app;
    }

    /// <summary>Loads the sector's demo data into this database.</summary>
    public void DemoYukle(string firmaAdi)
    {
        AyarYaz("firma_adi", firmaAdi);
        Db.Islem(() => { foreach (var f in Davranis.Demolar) f(this); });
    }

    public VarlikTanimi Varlik(string ad) => Sema.Varlik(ad) ?? throw new Hata("Bilinmeyen varlık: " + ad);

    // ───────── Settings ─────────
    public string? Ayar(string k, string? yedek = null) => Db.DegerMetin("SELECT `deger` FROM `ayar` WHERE `anahtar` = ?", k) ?? yedek;
    public void AyarYaz(string k, string? v) => Db.Sorgu("INSERT OR REPLACE INTO `ayar` (`anahtar`, `deger`) VALUES (?, ?)", k, v);

    /// <summary>The stored value, else the schema default, else <paramref name="yedek"/>.</summary>
    public object? SektorAyar(string k, object? yedek)
    {
        if (Ayar(k) is { } s && s.Trim().Length > 0) return s;
        return Sema.Ayarlar.TryGetValue(k, out var d) && d != null ? d : yedek;
    }
    public string SektorAyarMetin(string k, string yedek) => Cevir.Metin(SektorAyar(k, yedek));
    public long SektorAyarTam(string k, long yedek) => Cevir.Tam(SektorAyar(k, yedek));
    public decimal SektorAyarOndalik(string k, decimal yedek) => Cevir.Ondalik(SektorAyar(k, yedek));
    public bool SektorAyarBool(string k, bool yedek = false) => SektorAyar(k, yedek) switch
    {
        bool b => b,
        var x => Cevir.Metin(x).Trim().ToLowerInvariant() is "1" or "true" or "evet",
    };

    // ───────── Reading ─────────
    public Kayit? Bul(string v, long id) => Db.Satir($"SELECT * FROM `{Varlik(v).Ad}` WHERE `id` = ?", id);

    static readonly Regex GunDeseni = new(@"^:([+-]\d+)gun$", RegexOptions.Compiled);
    static object? Ozel(object? x) => x switch
    {
        ":bugun" => Tr.Bugun(),
        string s when GunDeseni.Match(s) is { Success: true } m => Tr.TarihEkle(Tr.Bugun(), int.Parse(m.Groups[1].Value, Inv)),
        _ => x,
    };

    /// <summary>Kosul → WHERE: equals, "!=", "&gt;=", "&lt;=", "&lt;", "&gt;", "ara" (contains); null → IS (NOT) NULL; a sequence → (NOT) IN.</summary>
    static string Where(Kosul? kosul, List<object?> p)
    {
        var parcalar = new List<string>();
        foreach (var (anahtar, ham) in kosul ?? [])
        {
            var k = anahtar.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var alan = $"`{k[0]}`";
            var op = k.Length > 1 ? k[1].Trim() : "=";
            var deger = Ozel(ham);
            // Both sides in Turkish lower case (tr_kucuk, see Db): SQLite's LIKE folds ASCII letters only.
            if (op == "ara") { parcalar.Add($"tr_kucuk({alan}) LIKE ?"); p.Add("%" + Tr.TrKucuk(Cevir.Metin(deger)) + "%"); }
            else if (deger == null) parcalar.Add(alan + (op == "!=" ? " IS NOT NULL" : " IS NULL"));
            else if (deger is IEnumerable liste and not string)
            {
                var ogeler = liste.Cast<object?>().Select(Ozel).ToList();
                if (ogeler.Count == 0) { parcalar.Add(op == "!=" ? "1" : "0"); continue; }
                parcalar.Add(alan + (op == "!=" ? " NOT IN (" : " IN (") + string.Join(", ", ogeler.Select(_ => "?")) + ")");
                p.AddRange(ogeler);
            }
            else
            {
                if (op is not ("=" or "!=" or ">=" or "<=" or "<" or ">")) throw new Hata("Bilinmeyen koşul: " + anahtar);
                parcalar.Add($"{alan} {(op == "!=" ? "<>" : op)} ?");
                p.Add(deger);
            }
        }
        return parcalar.Count > 0 ? " WHERE " + string.Join(" AND ", parcalar) : string.Empty;
    }

    public List<Kayit> Listele(string v, Kosul? kosul, string? order = null, int limit = 0)
    {
        var p = new List<object?>();
        var sql = $"SELECT * FROM `{Varlik(v).Ad}`" + Where(kosul, p) + (string.IsNullOrWhiteSpace(order) ? " ORDER BY `id`" : " ORDER BY " + order)
            + (limit > 0 ? " LIMIT " + limit.ToString(Inv) : string.Empty);
        return Db.Satirlar(sql, [.. p]);
    }

    public int Say(string v, Kosul? kosul)
    {
        var p = new List<object?>();
        return (int)Db.DegerTam($"SELECT COUNT(*) FROM `{Varlik(v).Ad}`" + Where(kosul, p), [.. p]);
    }

    public List<Kayit> Kalemler(string v, long id) => Varlik(v).Kalemler is { } k
        ? Db.Satirlar($"SELECT * FROM `{k.Varlik}` WHERE `{k.Baglanti}` = ? ORDER BY `id`", id)
        : [];

    /// <summary>The option label; a comma list gives its labels joined by ", "; an unknown value is shown as it is.</summary>
    public string Goster(string v, string alan, object? deger)
    {
        var metin = Cevir.Metin(deger);
        var s = Varlik(v).Alan(alan)?.Secenekler;
        if (s == null || s.Count == 0) return metin;
        return string.Join(", ", metin.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).Select(x => s.TryGetValue(x, out var e) ? e : x));
    }

    public string GorunumAdi(string v, long id) => Bul(v, id)?.Metin(Varlik(v).GorunumAdi) ?? string.Empty;

    // ───────── Notices and self-test assertions ─────────
    public void Bildir(string tur, string metin)
    {
        Bildirimler.Add((tur, metin));
        Bildirimde?.Invoke(tur, metin);
    }

    /// <summary>Self-test assertion: a failed check is not a rule rejection, so it is not a Hata.</summary>
    public void Dogrula(bool kosul, string mesaj)
    {
        if (!kosul) throw new InvalidOperationException(mesaj);
    }

    // ───────── Saving ─────────
    public long Kaydet(string v, Kayit kayit, long? id = null, IEnumerable<Kayit>? kalemler = null, KaydetSecenek? secenek = null)
    {
        secenek ??= new KaydetSecenek();
        var t = Varlik(v);
        long sonuc = 0;
        Db.Islem(() =>
        {
            // 1. an update merges the given fields into the stored record
            Kayit? eski = null;
            Kayit k;
            if (id is > 0)
            {
                eski = Bul(v, id.Value) ?? throw new Hata(t.Etiket + ": kayıt bulunamadı (#" + id.Value.ToString(Inv) + ").");
                k = eski.Kopya();
                foreach (var (a, d) in kayit) k[a] = d;
                k.Id = id.Value;
            }
            else
            {
                k = Varsayilanlar(v, new Kayit(kayit) { Id = 0 });
            }
            // 2. required fields and phone digits
            foreach (var a in t.Kolonlar.Where(a => a.Tur == "telefon" && k[a.Ad] is string))
                k[a.Ad] = Regex.Replace((string)k[a.Ad]!, @"\D", string.Empty);
            if (secenek.Denetim)
            {
                var hatalar = t.Kolonlar.Where(a => a.Zorunlu && Cevir.NullVeyaBos(k[a.Ad]))
                    .ToDictionary(a => a.Ad, a => $"\"{a.Etiket}\" alanı zorunludur.");
                if (hatalar.Count > 0) throw new DogrulamaHatasi(hatalar);
            }
            // 3. line items and totals
            var satirlar = kalemler?.Select(x => new Kayit(x)).ToList();
            if (satirlar != null) Toplamlar(t, k, satirlar);
            // 4. before-save hooks
            foreach (var f in Davranis.KaydetOnceler.GetValueOrDefault(v) ?? []) k = f(k, eski, this, satirlar);
            // 5. balance
            if (t.Alan("kalan_tutar") != null && t.Alan("genel_toplam") != null && t.Alan("tahsil_edilen") != null)
                k["kalan_tutar"] = Yuvarla(k.Ondalik("genel_toplam") - k.Ondalik("tahsil_edilen"));
            // 6. the row, its number and its lines
            if (eski == null && t.NumaraAlani != null && Cevir.NullVeyaBos(k[t.NumaraAlani])) k[t.NumaraAlani] = Numara(t);
            var alanlar = Kolonlari(t, k);
            if (eski == null) k.Id = Db.Ekle(t.Ad, alanlar);
            else Db.Guncelle(t.Ad, alanlar, k.Id);
            if (satirlar != null && t.Kalemler is { } kt)
            {
                var kv = Varlik(kt.Varlik);
                Db.Sorgu($"DELETE FROM `{kv.Ad}` WHERE `{kt.Baglanti}` = ?", k.Id);
                foreach (var s in satirlar)
                {
                    s[kt.Baglanti] = k.Id;
                    s.Id = Db.Ekle(kv.Ad, Kolonlari(kv, s));
                }
            }
            // 7. after-save hooks
            foreach (var f in Davranis.KaydetSonralar.GetValueOrDefault(v) ?? []) f(k, eski, this, satirlar);
            sonuc = k.Id;
        });
        // 8. notice
        if (!secenek.Sessiz) Bildir("basari", Varlik(v).Etiket + " kaydedildi.");
        return sonuc;
    }

    /// <summary>The record's values of the entity's stored fields.</summary>
    static Kayit Kolonlari(VarlikTanimi t, Kayit k) => new(t.Kolonlar.Where(a => k.ContainsKey(a.Ad)).ToDictionary(a => a.Ad, a => k[a.Ad]));

    /// <summary>2 decimals, half away from zero (as the sector rounds).</summary>
    static decimal Yuvarla(decimal x) => decimal.Round(x, 2, MidpointRounding.AwayFromZero);

    /// <summary>Line amounts and the header totals (2 decimals).</summary>
    void Toplamlar(VarlikTanimi t, Kayit k, List<Kayit> satirlar)
    {
        foreach (var s in satirlar) Varsayilanlar(t.Kalemler!.Varlik, s);
        decimal brut = 0, ara = 0, kdv = 0;
        foreach (var s in satirlar)
        {
            var tutar = Yuvarla(s.Ondalik("miktar") * s.Ondalik("birim_fiyat") * (1 - s.Ondalik("iskonto_yuzde") / 100m));
            var ucretli = s.Bos("garanti_kapsaminda") ? tutar : 0m;
            var vergi = Yuvarla(ucretli * s.Ondalik("kdv_orani") / 100m);
            s["tutar"] = tutar; s["ucretli_tutar"] = ucretli; s["kdv_tutari"] = vergi;
            brut += tutar; ara += ucretli; kdv += vergi;
        }
        k["brut_toplam"] = brut; k["ara_toplam"] = ara; k["kdv_toplam"] = kdv; k["genel_toplam"] = Yuvarla(ara + kdv);
    }

    /// <summary>The next number of the year: ONEK-yyyy-00001.</summary>
    string Numara(VarlikTanimi t)
    {
        var onek = $"{t.NumaraOnek}-{Saat.Simdi.Year.ToString(Inv)}-";
        var son = Db.DegerTam($"SELECT COALESCE(MAX(CAST(substr(`{t.NumaraAlani}`, ?) AS INTEGER)), 0) FROM `{t.Ad}` WHERE `{t.NumaraAlani}` LIKE ?", onek.Length + 1, onek + "%");
        return onek + (son + 1).ToString("00000", Inv);
    }

    public void Sil(string v, long id)
    {
        var t = Varlik(v);
        Db.Islem(() =>
        {
            var k = Bul(v, id) ?? throw new Hata(t.Etiket + ": kayıt bulunamadı.");
            foreach (var f in Davranis.SilOnceler.GetValueOrDefault(v) ?? []) f(k, this);
            if (t.Kalemler is { } kt) Db.Sorgu($"DELETE FROM `{kt.Varlik}` WHERE `{kt.Baglanti}` = ?", id);
            Db.Sorgu($"DELETE FROM `{t.Ad}` WHERE `id` = ?", id);
            foreach (var f in Davranis.SilSonralar.GetValueOrDefault(v) ?? []) f(k, this);
        });
        Bildir("basari", t.Etiket + ": kayıt silindi.");
    }

    // ───────── What the list and form screens show (WPF-free) ─────────
    /// <summary>Virtual fields computed onto the record.</summary>
    public Kayit Sanallar(string v, Kayit k)
    {
        foreach (var (a, f) in Davranis.Sanallar.GetValueOrDefault(v) ?? []) k[a] = f(k, this);
        return k;
    }

    /// <summary>A list's rows: the list filter added, virtual fields computed, the row colour.</summary>
    public List<ListeSatiri> ListeSatirlari(string v, Kosul? kosul = null, string? order = null, int limit = 0)
    {
        var k = new Kosul();
        foreach (var (a, d) in kosul ?? []) k[a] = d;
        foreach (var f in Davranis.ListeKosullari.GetValueOrDefault(v) ?? [])
            if (f(this) is { } ek) foreach (var (a, d) in ek) k[a] = d;
        var renk = Davranis.SatirRenkleri.GetValueOrDefault(v);
        return Listele(v, k, order, limit).Select(s => Sanallar(v, s)).Select(s => new ListeSatiri(s, renk?.Invoke(s, this))).ToList();
    }

    public Kayit? Detay(string v, long id) => Bul(v, id) is { } k ? Sanallar(v, k) : null;

    /// <summary>Whether record action <paramref name="no"/> is enabled (no condition → enabled).</summary>
    public bool IslemIzinli(string v, int no, Kayit k) => !Davranis.IslemKosullari.TryGetValue((v, no), out var f) || f(k, this);

    /// <summary>A new record or line item with its defaults filled.</summary>
    public Kayit YeniKayit(string v) => Varsayilanlar(v, new Kayit());

    /// <summary>Fills the empty fields that the schema (":simdi" / ":bugun" resolved), then the sector, give a default.</summary>
    Kayit Varsayilanlar(string v, Kayit k)
    {
        foreach (var a in Varlik(v).Kolonlar.Where(a => a.Varsayilan != null && Cevir.NullVeyaBos(k[a.Ad])))
            k[a.Ad] = a.Varsayilan switch { ":simdi" => Tr.Simdi(), ":bugun" => Tr.Bugun(), var d => d };
        foreach (var (a, f) in Davranis.Varsayilanlar.GetValueOrDefault(v) ?? [])
            if (Cevir.NullVeyaBos(k[a])) k[a] = f(this);
        return k;
    }
}
