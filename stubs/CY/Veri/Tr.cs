// Stand-in for the maker's CY platform (CY.Veri): written from what UstaRota's code calls.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace CY.Veri;

public static class Saat
{
    public static DateTime Simdi => DateTime.Now;
}

public static class Bicim
{
    public static readonly CultureInfo Kultur = CultureInfo.GetCultureInfo("tr-TR");
}

public static class Demo
{
    public static long MtRand(long min, long max) => Random.Shared.NextInt64(min, max + 1);
}

/// <summary>Turkish text, date, money and phone formatting.</summary>
public static class Tr
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly string[] Aylar = ["Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık"];
    static readonly string[] Gunler = ["Pazar", "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi"];

    public static string Bugun() => Saat.Simdi.ToString("yyyy-MM-dd", Inv);
    public static string Simdi() => Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", Inv);

    static DateTime? Tarih(object? t)
    {
        if (t is DateTime d) return d;
        var s = Cevir.Metin(t).Trim();
        foreach (var f in new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd" })
            if (DateTime.TryParseExact(s, f, Inv, DateTimeStyles.None, out var r)) return r;
        return null;
    }

    public static string TarihBicim(object? t) => Tarih(t)?.ToString("dd.MM.yyyy", Inv) ?? Cevir.Metin(t);
    public static string TarihSaatBicim(object? t) => Tarih(t)?.ToString("dd.MM.yyyy HH:mm", Inv) ?? Cevir.Metin(t);
    public static string TarihUzun(object? t, bool gunAdi = false) =>
        Tarih(t) is { } d ? $"{d.Day} {AyAdi(d.Month)} {d.Year}" + (gunAdi ? " " + Gunler[(int)d.DayOfWeek] : string.Empty) : Cevir.Metin(t);
    public static string AyAdi(int ay) => ay is >= 1 and <= 12 ? Aylar[ay - 1] : string.Empty;

    /// <summary>Adds n days, months or years ("day", "month", "year") to a date; returns yyyy-MM-dd.</summary>
    public static string TarihEkle(object? t, int n, string birim = "day")
    {
        var d = Tarih(t) ?? Saat.Simdi.Date;
        d = birim switch { "year" => d.AddYears(n), "month" => d.AddMonths(n), _ => d.AddDays(n) };
        return d.ToString("yyyy-MM-dd", Inv);
    }

    public static string ParaBicim(object? x, string simge = "₺") => Cevir.Ondalik(x).ToString("#,##0.00", Bicim.Kultur) + (simge.Length > 0 ? " " + simge : string.Empty);

    /// <summary>Number with up to <paramref name="basamak"/> decimals, trailing zeros dropped.</summary>
    public static string SayiKisa(object? x, int basamak = 2) =>
        Math.Round(Cevir.Ondalik(x), basamak, MidpointRounding.AwayFromZero).ToString("#,##0." + new string('#', Math.Max(0, basamak)), Bicim.Kultur);

    static string Rakamlar(string? tel) => Regex.Replace(tel ?? string.Empty, @"\D", string.Empty);

    /// <summary>0532 111 22 33 for a Turkish number; anything else as given.</summary>
    public static string TelefonBicim(string? tel)
    {
        var r = Rakamlar(tel);
        if (r.StartsWith("90", StringComparison.Ordinal) && r.Length == 12) r = r[2..];
        if (r.Length == 11 && r[0] == '0') r = r[1..];
        return r.Length == 10 ? $"0{r[..3]} {r[3..6]} {r[6..8]} {r[8..]}" : tel ?? string.Empty;
    }

    /// <summary>International digits for wa.me: 90 + the ten-digit national number.</summary>
    public static string TelefonUluslararasi(string? tel)
    {
        var r = Rakamlar(tel);
        return r.Length >= 10 ? "90" + r[^10..] : r;
    }

    public static int KarakterSayisi(string? s) => new StringInfo(s ?? string.Empty).LengthInTextElements;
    public static string AltMetin(string? s, int bas, int uzunluk)
    {
        var si = new StringInfo(s ?? string.Empty);
        if (bas >= si.LengthInTextElements) return string.Empty;
        return si.SubstringByTextElements(bas, Math.Min(uzunluk, si.LengthInTextElements - bas));
    }
    public static string Kisalt(string? s, int uzunluk) => KarakterSayisi(s) <= uzunluk ? s ?? string.Empty : AltMetin(s, 0, Math.Max(0, uzunluk - 1)).TrimEnd() + "…";
    public static string TrKucuk(string? s) => (s ?? string.Empty).ToLower(Bicim.Kultur);

    /// <summary>A file- and link-safe short name: "Murat Yılmaz" → "murat-yilmaz".</summary>
    public static string KisaAdYap(string? s, string ayrac = "-")
    {
        var t = TrKucuk(s).Replace('ı', 'i').Replace('ğ', 'g').Replace('ü', 'u').Replace('ş', 's').Replace('ö', 'o').Replace('ç', 'c');
        t = new string(t.Normalize(NormalizationForm.FormD).Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray());
        return string.Join(ayrac, Regex.Split(t, "[^a-z0-9]+").Where(p => p.Length > 0));
    }

    static readonly string[] Birler = ["", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz"];
    static readonly string[] Onlar = ["", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan"];
    static readonly string[] Buyukler = ["", "bin", "milyon", "milyar", "trilyon"];

    /// <summary>An amount in Turkish words: 1200,50 → "binikiyüz Türk lirası elli kuruş".</summary>
    public static string Yaziyla(decimal tutar)
    {
        tutar = Math.Round(Math.Abs(tutar), 2, MidpointRounding.AwayFromZero);
        var lira = (long)decimal.Truncate(tutar);
        var kurus = (int)((tutar - lira) * 100);
        var metin = (lira == 0 ? "sıfır" : Sayi(lira)) + " Türk lirası";
        return kurus > 0 ? metin + " " + Sayi(kurus) + " kuruş" : metin;
    }

    static string Sayi(long n)
    {
        var parcalar = new List<string>();
        for (var i = 0; n > 0; i++, n /= 1000)
        {
            var uc = (int)(n % 1000);
            if (uc == 0) continue;
            var y = (uc / 100 > 1 ? Birler[uc / 100] : string.Empty) + (uc >= 100 ? "yüz" : string.Empty) + Onlar[uc / 10 % 10] + Birler[uc % 10];
            // "bin", not "birbin".
            if (i == 1 && uc == 1) y = string.Empty;
            parcalar.Insert(0, y + Buyukler[i]);
        }
        return string.Concat(parcalar);
    }
}
