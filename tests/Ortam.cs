/*
 * Builds a fresh, self-contained instance of the program for each test. The sector's registrations
 * and the embedded schema are loaded once per process and shared by every instance. Each instance
 * opens its own database in a unique temporary folder, can load the demo company, and removes the
 * folder when disposed. The helpers look up ids by natural key and build device and line records
 * for the tests.
 */
using CY.Veri;

namespace UstaRota.Tests;

/// <summary>The program's own wiring on a new temporary database: the sector's registrations
/// (UstaRotaSektoru.Davranislar), the embedded schema, the start-up hooks and the demo data.</summary>
public sealed class Ortam : IDisposable
{
    /// <summary>
    /// Built once by Kur and shared by every test, so no test may change it.
    /// </summary>
    public static readonly Davranis Davranis = Kur();
    public static readonly Sema Sema = Sema.Yukle(typeof(UstaRotaSektoru).Assembly);

    static Davranis Kur()
    {
        var d = new Davranis();
        new UstaRotaSektoru().Davranislar(d);
        return d;
    }

    /// <summary>
    /// A new GUID in "N" form per instance, so tests running in parallel never share a database
    /// file.
    /// </summary>
    readonly string _klasor = Path.Combine(Path.GetTempPath(), "ur-test-" + Guid.NewGuid().ToString("N"));
    public Uygulama App { get; }

    /// <summary>
    /// demo false gives an empty database that has only the schema and the start-up hooks.
    /// </summary>
    public Ortam(bool demo = true)
    {
        App = Uygulama.Ac(Path.Combine(_klasor, "ur.db"), Davranis, Sema);
        if (demo) App.DemoYukle("Uludağ Teknik Isı Klima Servis");
    }

    public void Dispose()
    {
        // The app is disposed first, and the recursive delete then removes the folder together
        // with the database inside it.
        App.Dispose();
        Directory.Delete(_klasor, true);
    }

    public long Id(string sql, params object?[] p) => App.Db.DegerTam(sql, p);
    /// <summary>
    /// The null-forgiving lookup lets a missing id surface as null in the test instead of failing
    /// here.
    /// </summary>
    public Kayit Servis(long id) => App.Bul("servis_kaydi", id)!;
    public long Teknisyen(string ad) => Id("SELECT `id` FROM `teknisyen` WHERE `ad_soyad` = ?", ad);
    public long Cihaz(string seri) => Id("SELECT `id` FROM `cihaz` WHERE `seri_no` = ?", seri);

    /// <summary>A new out-of-warranty kombi of an unauthorised brand for the first demo customer.</summary>
    public long YeniCihaz(string tur = "kombi", string? satinAlma = null, long? marka = null) => App.Kaydet("cihaz", new Kayit
    {
        ["musteri_id"] = Id("SELECT MIN(`id`) FROM `musteri`"), ["cihaz_turu"] = tur,
        ["marka_id"] = marka ?? Id("SELECT `id` FROM `marka` WHERE `ad` = 'Bosch'"),
        ["satin_alma_tarihi"] = satinAlma ?? Ur.GunEkle(Tr.Bugun(), -2000),
    }, null, null, KaydetSecenek.SessizSecenek);

    /// <summary>
    /// garanti is a 0/1 flag, and parca stays null for lines that are not parts.
    /// </summary>
    public static Kayit Satir(string tur, decimal miktar, decimal fiyat, long? parca = null, decimal iskonto = 0, int garanti = 0) => new()
    {
        ["kalem_turu"] = tur, ["aciklama"] = tur, ["miktar"] = miktar, ["birim_fiyat"] = fiyat, ["parca_id"] = parca,
        ["iskonto_yuzde"] = iskonto, ["garanti_kapsaminda"] = garanti,
    };
}
