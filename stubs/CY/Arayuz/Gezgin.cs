// Stand-in for the maker's CY platform (CY.Arayuz): written from what UstaRota's code calls.
// Navigation, save helpers and links. No WPF type here: the main window plugs itself in through
// IKabuk, and headless runs (tests, --ekran) work without it.
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>What the main window offers to navigation (set by the window, null when headless).</summary>
public interface IKabuk
{
    void SayfaAc(string anahtar, Dictionary<string, string> parametreler);
    void KayitAc(string v, long? id);
    void ListeAc(string v, Kosul? filtre);
}

public static class Gezgin
{
    /// <summary>The open application (set at start-up).</summary>
    public static Uygulama? Uygulama { get; set; }
    /// <summary>The shell, when a window is open.</summary>
    public static IKabuk? Kabuk { get; set; }

    /// <summary>Opens a page or report; <paramref name="parametre"/> as in <see cref="MetinSozlugu"/>.</summary>
    public static void Sayfa(string anahtar, object? parametre = null) =>
        Kabuk?.SayfaAc(anahtar, MetinSozlugu(parametre) ?? new Dictionary<string, string>(StringComparer.Ordinal));

    /// <summary>Opens the record form.</summary>
    public static void Ac(string v, long id) => Kabuk?.KayitAc(v, id);

    /// <summary>Opens the generic list, filtered by equality on the given fields.</summary>
    public static void Liste(string v, object? filtre = null)
    {
        Kosul? kosul = null;
        if (Ozellikler(filtre) is { } ozellikler)
        {
            kosul = new Kosul();
            foreach (var (ad, deger) in ozellikler) kosul[ad] = deger;
        }
        Kabuk?.ListeAc(v, kosul);
    }

    /// <summary>Makes the document registered under <paramref name="anahtar"/> for the record and opens it (DisaAktar.Pdf);
    /// returns the PDF path, or null when the document's condition refused (an error notice is shown).</summary>
    public static string? Yazdir(string v, long id, string anahtar)
    {
        var app = Uygulama ?? throw new InvalidOperationException("Gezgin.Uygulama is not set.");
        try
        {
            return CY.Belge.BelgeServisi.Uret(app, v, id, anahtar);
        }
        catch (Hata h)
        {
            app.Bildir("hata", h.Message);
            return null;
        }
    }

    /// <summary>Page parameters as text: the public properties of an object (an anonymous one usually) or the
    /// entries of a dictionary, formatted invariant; a plain number means <c>id</c>. Null for null.</summary>
    public static Dictionary<string, string>? MetinSozlugu(object? p)
    {
        if (Ozellikler(p) is not { } ozellikler) return null;
        var sonuc = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (ad, deger) in ozellikler) sonuc[ad] = Cevir.Metin(deger);
        return sonuc;
    }

    /// <summary>Name → value pairs of a parameter object (values kept as they are).</summary>
    static List<(string Ad, object? Deger)>? Ozellikler(object? p)
    {
        switch (p)
        {
            case null:
                return null;
            case sbyte or byte or short or ushort or int or uint or long or ulong:
                return [("id", p)];
            case string s:
                return [("id", s)];
            case IDictionary sozluk:
                return sozluk.Cast<DictionaryEntry>().Select(e => (Convert.ToString(e.Key, CultureInfo.InvariantCulture) ?? string.Empty, e.Value)).ToList();
            default:
                return p.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(o => o.GetIndexParameters().Length == 0)
                    .Select(o => (o.Name, o.GetValue(p))).ToList();
        }
    }
}

/// <summary>Save helpers used by pages and forms.</summary>
public static class KayitIslemleri
{
    /// <summary>Raised by <see cref="Duyur"/>: entity and record id (0 = several). Open lists refresh on it.</summary>
    public static event Action<string, long>? Degisti;

    /// <summary>Runs <paramref name="a"/>; a <see cref="Hata"/> (a validation error too) becomes an error notice and false.</summary>
    public static bool Dene(Uygulama app, Action a)
    {
        try
        {
            a();
            return true;
        }
        catch (Hata h)
        {
            // A DogrulamaHatasi's message is already its field messages joined.
            app.Bildir("hata", h.Message);
            return false;
        }
    }

    /// <summary>Tells open lists that records of <paramref name="v"/> changed.</summary>
    public static void Duyur(string v, long id) => Degisti?.Invoke(v, id);
}

/// <summary>Links handed to the operating system (wa.me, tel:, maps).</summary>
public static class Ileti
{
    public static void Baglanti(string adres)
    {
        if (!Ac(adres)) Gezgin.Uygulama?.Bildir("hata", "Bağlantı açılamadı: " + adres);
    }

    /// <summary>Hands a link or file to the program the system has for it; false when none opens it.</summary>
    internal static bool Ac(string adres)
    {
        try
        {
            Process.Start(new ProcessStartInfo(adres) { UseShellExecute = true });
            return true;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            return false;
        }
    }
}
