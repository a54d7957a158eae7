// Stand-in for the maker's CY platform (CY.Arayuz): written from what UstaRota's code calls.
// The start-up routine. It touches no WPF type itself: everything with a window lives in
// KabukBaslat (Kabuk.cs), whose methods are kept out of line, so `--test` runs on Linux.
using System.IO;
using CY.Veri;

namespace CY.Arayuz;

public static class Baslat
{
    /// <summary>Runs the sector with the command-line options; returns the process exit code.
    /// --test · --veri FILE · --demo · --kullanici AD · --ekran DIR; otherwise the main window.</summary>
    public static int Calistir(ArayuzSektoru sektor, string[] args)
    {
        var d = new Davranis();
        sektor.Davranislar(d);
        var sema = Sema.Yukle(sektor.GetType().Assembly);

        string? veri = null, kullanici = null, ekran = null;
        bool test = false, demo = false;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--test": test = true; break;
                case "--demo": demo = true; break;
                case "--veri" when i + 1 < args.Length: veri = args[++i]; break;
                case "--kullanici" when i + 1 < args.Length: kullanici = args[++i]; break;
                case "--ekran" when i + 1 < args.Length: ekran = args[++i]; break;
                default:
                    Console.Error.WriteLine("Bilinmeyen seçenek: " + args[i]);
                    Console.Error.WriteLine("Kullanım: [--veri DOSYA] [--demo] [--kullanici AD] [--ekran KLASÖR] | --test");
                    return 2;
            }
        }

        if (test) return OzTest.Calistir(d, sema, Console.Out);

        if (veri == null)
        {
            var klasor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), sektor.Marka.AsciiAd);
            Directory.CreateDirectory(klasor);
            veri = Path.Combine(klasor, sektor.Marka.AsciiAd.ToLowerInvariant() + ".db");
        }
        else if (Path.GetDirectoryName(Path.GetFullPath(veri)) is { } ust)
            Directory.CreateDirectory(ust);

        using var app = Uygulama.Ac(veri, d, sema);
        Gezgin.Uygulama = app;
        if (demo && app.Say("musteri", null) == 0) app.DemoYukle(sektor.DemoFirmaAdi);
        if (kullanici != null && !app.Kimlik.GirisYap(kullanici))
        {
            Console.Error.WriteLine("Kullanıcı bulunamadı ya da etkin değil: " + kullanici);
            return 2;
        }

        return ekran != null ? KabukBaslat.EkranlariKaydet(sektor, app, ekran) : KabukBaslat.Pencere(sektor, app);
    }
}
