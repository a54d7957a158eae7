// Stand-in for the maker's CY platform (CY.Veri): written from what UstaRota's code calls.
using System.Diagnostics;
using System.IO;
using CY.Arayuz;
using CY.Belge;

namespace CY.Veri;

public delegate Kayit KaydetOnceIslemi(Kayit kayit, Kayit? eski, Uygulama app, List<Kayit>? kalemler);
public delegate void KaydetSonraIslemi(Kayit kayit, Kayit? eski, Uygulama app, List<Kayit>? kalemler);

/// <summary>What a sector registers; the platform calls it. Every UI registration takes an
/// object-returning delegate so this class, and everything that registers, loads without WPF.</summary>
public sealed class Davranis
{
    static List<T> Liste<T>(Dictionary<string, List<T>> s, string v) => s.TryGetValue(v, out var l) ? l : s[v] = [];

    internal readonly Dictionary<string, List<(string Alan, Func<Kayit, Uygulama, object?> Hesap)>> Sanallar = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, List<KaydetOnceIslemi>> KaydetOnceler = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, List<KaydetSonraIslemi>> KaydetSonralar = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, List<Action<Kayit, Uygulama>>> SilOnceler = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, List<Action<Kayit, Uygulama>>> SilSonralar = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, Func<Kayit, Uygulama, string?>> SatirRenkleri = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, List<Func<Uygulama, Kosul?>>> ListeKosullari = new(StringComparer.Ordinal);
    internal readonly Dictionary<(string, int), Func<Kayit, Uygulama, bool>> IslemKosullari = [];
    internal readonly Dictionary<string, List<(string Alan, Func<Uygulama, object?> Deger)>> Varsayilanlar = new(StringComparer.Ordinal);
    internal readonly List<Action<Uygulama>> Baslangiclar = [];
    internal readonly List<Action<Uygulama>> Demolar = [];

    public Dictionary<string, Func<Uygulama, SayfaBaglami, object?>> Sayfalar { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object?>> Raporlar { get; } = new(StringComparer.Ordinal);
    public List<(int Genislik, Func<Uygulama, object> Ciz)> Panolar { get; } = [];
    public Dictionary<string, List<Func<Kayit, Uygulama, object>>> DetayEkleri { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Func<Kayit, Uygulama, bool>> BelgeKosullari { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Action<BelgeYazici, Kayit, Uygulama>> BelgeYazicilari { get; } = new(StringComparer.Ordinal);
    public List<(string Ad, Action<Uygulama> Calis)> Testler { get; } = [];

    public void Sanal(string v, string alan, Func<Kayit, Uygulama, object?> hesap) => Liste(Sanallar, v).Add((alan, hesap));
    public void KaydetOnce(string v, KaydetOnceIslemi f) => Liste(KaydetOnceler, v).Add(f);
    public void KaydetSonra(string v, KaydetSonraIslemi f) => Liste(KaydetSonralar, v).Add(f);
    public void SilOnce(string v, Action<Kayit, Uygulama> f) => Liste(SilOnceler, v).Add(f);
    public void SilSonra(string v, Action<Kayit, Uygulama> f) => Liste(SilSonralar, v).Add(f);
    public void DetayEk(string v, Func<Kayit, Uygulama, object> f) => Liste(DetayEkleri, v).Add(f);
    public void SatirRengi(string v, Func<Kayit, Uygulama, string?> f) => SatirRenkleri[v] = f;
    public void ListeKosul(string v, Func<Uygulama, Kosul?> f) => Liste(ListeKosullari, v).Add(f);
    public void IslemKosulu(string v, int no, Func<Kayit, Uygulama, bool> f) => IslemKosullari[(v, no)] = f;
    public void Varsayilan(string v, string alan, Func<Uygulama, object?> f) => Liste(Varsayilanlar, v).Add((alan, f));
    /// <summary>The argument is a method group returning a WPF UIElement, whose delegate cannot be made
    /// without WPF; the call is compiled only where ARAYUZ is defined (the WPF program, not the tests).</summary>
    [Conditional("ARAYUZ")]
    public void PanoOzel(int genislik, Func<Uygulama, object> ciz) => Panolar.Add((genislik, ciz));
    public void Rapor(string anahtar, Func<Uygulama, SayfaBaglami, object?> f) => Raporlar[anahtar] = f;
    public void Sayfa(string anahtar, Func<Uygulama, SayfaBaglami, object?> f) => Sayfalar[anahtar] = f;
    public void BelgeKosulu(string anahtar, Func<Kayit, Uygulama, bool> f) => BelgeKosullari[anahtar] = f;
    public void BelgeYaz(string anahtar, Action<BelgeYazici, Kayit, Uygulama> f) => BelgeYazicilari[anahtar] = f;
    public void Baslangic(Action<Uygulama> f) => Baslangiclar.Add(f);
    public void Demo(Action<Uygulama> f) => Demolar.Add(f);
    public void Test(string ad, Action<Uygulama> f) => Testler.Add((ad, f));
}

/// <summary>Self-test runner: each registered test on a new temporary database with the schema,
/// the start-up hooks and the demo data.</summary>
public static class OzTest
{
    /// <summary>Runs one test; returns null when it passed, else the failure text.</summary>
    public static string? Dene(Davranis d, Sema sema, Action<Uygulama> test)
    {
        var dosya = Path.Combine(Path.GetTempPath(), "cy-oztest-" + Guid.NewGuid().ToString("N") + ".db");
        try
        {
            using var app = Uygulama.Ac(dosya, d, sema);
            app.DemoYukle("Test Servis");
            test(app);
            return null;
        }
        catch (Exception e) { return e.GetType().Name + ": " + e.Message; }
        finally { File.Delete(dosya); }
    }

    /// <summary>Runs every test, prints one line each and "N passed, M failed"; returns M.</summary>
    public static int Calistir(Davranis d, Sema sema, TextWriter cikti)
    {
        int gecen = 0, kalan = 0;
        foreach (var (ad, calis) in d.Testler)
        {
            var hata = Dene(d, sema, calis);
            if (hata == null) gecen++; else kalan++;
            cikti.WriteLine((hata == null ? "GEÇTİ  " : "KALDI  ") + ad + (hata == null ? string.Empty : " — " + hata));
        }
        cikti.WriteLine($"{gecen} passed, {kalan} failed");
        return kalan;
    }
}
