// Stand-in for the maker's CY platform (CY.Arayuz): written from what UstaRota's code calls.
// The WPF shell: the main window, the record window, the first-run question and the --ekran renderer.
// Baslat reaches it only through KabukBaslat's out-of-line methods, so WPF loads only when a window is needed.
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>The WPF entry points of <see cref="Baslat"/> (their signatures name no WPF type).</summary>
internal static class KabukBaslat
{
    /// <summary>Runs the main window; asks the firm name first on a new database.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int Pencere(ArayuzSektoru sektor, Uygulama app)
    {
        var uyg = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        Kaynaklar(uyg);
        // A rule refusal is a Hata and is shown by KayitIslemleri.Dene; anything else that escapes a
        // click is shown as an error notice instead of closing the program.
        uyg.DispatcherUnhandledException += (_, e) =>
        {
            app.Bildir("hata", e.Exception.Message);
            e.Handled = true;
        };
        if (string.IsNullOrWhiteSpace(app.Ayar("firma_adi")))
        {
            if (FirmaAdiSor(sektor) is not { } ad) return 1;
            app.AyarYaz("firma_adi", ad);
        }
        var pencere = new AnaPencere(sektor, app);
        uyg.MainWindow = pencere;
        uyg.ShutdownMode = ShutdownMode.OnMainWindowClose;
        return uyg.Run(pencere);
    }

    /// <summary>Saves each screen scenario as a PNG, on an STA thread; returns how many failed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int EkranlariKaydet(ArayuzSektoru sektor, Uygulama app, string klasor)
    {
        int sonuc = 0;
        var is_ = new Thread(() => sonuc = EkranKaydi.Kaydet(sektor, app, klasor));
        is_.SetApartmentState(ApartmentState.STA);
        is_.Start();
        is_.Join();
        return sonuc;
    }

    /// <summary>Application resources the pages name by key.</summary>
    public static void Kaynaklar(Application uyg) => uyg.Resources["WarnBrush"] = Renkler.On("turuncu");

    static string? FirmaAdiSor(ArayuzSektoru sektor)
    {
        var pencere = new Window
        {
            Title = sektor.Marka.Ad, Width = 480, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };
        var alan = Ui.Metin(sektor.FirmaEtiketi, null, sektor.FirmaOrnegi, true);
        string? sonuc = null;
        var devam = Ui.Buton("Devam", "ana", null, () =>
        {
            if (alan.Deger.Trim().Length == 0) return;
            sonuc = alan.Deger.Trim();
            pencere.DialogResult = true;
        });
        devam.IsDefault = true;
        devam.HorizontalAlignment = HorizontalAlignment.Right;
        var govde = Ui.Dikey(14, Ui.Yazi(sektor.Marka.Ad + " ilk kez açılıyor. Ekranlarda ve belgelerde görünecek adı girin.", false, 13, false, true), alan, devam);
        govde.Margin = new Thickness(20);
        pencere.Content = govde;
        pencere.Loaded += (_, _) => alan.Kutu.Focus();
        return pencere.ShowDialog() == true ? sonuc : null;
    }
}

/// <summary>The main window: navigation at the left, the chosen view at the right, notices over it.</summary>
internal sealed class AnaPencere : Window, IKabuk
{
    readonly Uygulama app;
    readonly ContentControl icerik = new() { Focusable = false };
    readonly ListBox menu = new() { BorderThickness = new Thickness(0), Background = Brushes.White };
    readonly Dictionary<string, ListBoxItem> ogeler = new(StringComparer.Ordinal);
    bool menuSusturuldu;

    public AnaPencere(ArayuzSektoru sektor, Uygulama app)
    {
        this.app = app;
        var firma = app.Ayar("firma_adi") ?? string.Empty;
        Title = sektor.Marka.Ad + (firma.Length > 0 ? " — " + firma : string.Empty);
        Width = 1360;
        Height = 860;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Renkler.Zemin;

        var d = app.Davranis;
        var sema = app.Sema;
        Oge("giris", "Giriş", () => Goster(Gorunumler.Giris(sektor, app, true)));
        if (d.Sayfalar.Count > 0) Baslik("Sayfalar");
        foreach (var k in d.Sayfalar.Keys) Oge("s:" + k, sema.Sayfalar.GetValueOrDefault(k) ?? k, () => SayfaAc(k, []));
        if (d.Raporlar.Count > 0) Baslik("Raporlar");
        foreach (var k in d.Raporlar.Keys) Oge("s:" + k, sema.Raporlar.GetValueOrDefault(k) ?? k, () => SayfaAc(k, []));
        Baslik("Kayıtlar");
        foreach (var t in sema.Varliklar) Oge("v:" + t.Ad, t.Etiket, () => ListeAc(t.Ad, null));
        menu.SelectionChanged += (_, _) =>
        {
            if (!menuSusturuldu && menu.SelectedItem is ListBoxItem { Tag: Action ac }) ac();
        };

        var marka = new Border
        {
            Background = Renkler.Firca(sektor.Marka.Renk), Padding = new Thickness(16, 14, 16, 14),
            Child = Ui.Dikey(2,
                new TextBlock { Text = sektor.Marka.Ad, Foreground = Brushes.White, FontSize = 20, FontWeight = FontWeights.Bold },
                new TextBlock { Text = firma, Foreground = Brushes.White, FontSize = 12, TextWrapping = TextWrapping.Wrap }),
        };
        var sol = new DockPanel { Background = Brushes.White };
        DockPanel.SetDock(marka, Dock.Top);
        sol.Children.Add(marka);
        sol.Children.Add(new ScrollViewer { Content = menu, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        var sag = new Grid();
        sag.Children.Add(icerik);
        sag.Children.Add(new BildirimAlani(app, true));
        var kok = new Grid();
        kok.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
        kok.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        kok.Children.Add(sol);
        Grid.SetColumn(sag, 1);
        kok.Children.Add(sag);
        Content = kok;

        Gezgin.Kabuk = this;
        Closed += (_, _) => Gezgin.Kabuk = null;
        menu.SelectedItem = ogeler["giris"];
    }

    void Oge(string anahtar, string etiket, Action ac)
    {
        var o = new ListBoxItem { Content = etiket, Tag = ac, Padding = new Thickness(16, 6, 12, 6), Cursor = Cursors.Hand };
        ogeler[anahtar] = o;
        menu.Items.Add(o);
    }

    void Baslik(string metin) => menu.Items.Add(new ListBoxItem
    {
        Content = metin.ToUpper(Bicim.Kultur), IsEnabled = false, FontSize = 11, FontWeight = FontWeights.SemiBold,
        Padding = new Thickness(12, 12, 12, 2),
    });

    /// <summary>Marks the menu line of what is shown, without running it again.</summary>
    void Isaretle(string anahtar)
    {
        menuSusturuldu = true;
        menu.SelectedItem = ogeler.GetValueOrDefault(anahtar);
        menuSusturuldu = false;
    }

    void Goster(FrameworkElement e) => icerik.Content = e;

    public void SayfaAc(string anahtar, Dictionary<string, string> parametreler)
    {
        Goster(Gorunumler.Sayfa(app, anahtar, parametreler, true));
        Isaretle("s:" + anahtar);
        Activate();
    }

    public void KayitAc(string v, long? id) => new KayitPenceresi(app, v, id) { Owner = this }.Show();

    public void ListeAc(string v, Kosul? filtre)
    {
        Goster(Gorunumler.Liste(app, v, filtre, true));
        Isaretle("v:" + v);
        Activate();
    }
}

/// <summary>Notices of the application, shown for a few seconds at the bottom right (a click dismisses one):
/// in a record window while it is the active one, else in the main window.</summary>
internal sealed class BildirimAlani : StackPanel
{
    readonly bool ana;

    public BildirimAlani(Uygulama app, bool ana)
    {
        this.ana = ana;
        VerticalAlignment = VerticalAlignment.Bottom;
        HorizontalAlignment = HorizontalAlignment.Right;
        Margin = new Thickness(16);
        MaxWidth = 460;
        Loaded += (_, _) => app.Bildirimde += Bildirim;
        Unloaded += (_, _) => app.Bildirimde -= Bildirim;
    }

    void Bildirim(string tur, string metin)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => Bildirim(tur, metin));
            return;
        }
        bool goster = ana
            ? !Application.Current.Windows.OfType<KayitPenceresi>().Any(w => w.IsActive)
            : Window.GetWindow(this) is { IsActive: true };
        if (!goster) return;
        var kutu = (FrameworkElement)Ui.Uyari(metin, tur);
        kutu.Margin = new Thickness(0, 6, 0, 0);
        kutu.Cursor = Cursors.Hand;
        Children.Add(kutu);
        while (Children.Count > 4) Children.RemoveAt(0);
        var sure = new DispatcherTimer { Interval = TimeSpan.FromSeconds(tur == "hata" ? 12 : 6) };
        void Kaldir()
        {
            sure.Stop();
            Children.Remove(kutu);
        }
        sure.Tick += (_, _) => Kaldir();
        kutu.MouseLeftButtonUp += (_, _) => Kaldir();
        sure.Start();
    }
}

/// <summary>A window holding one record's form.</summary>
internal sealed class KayitPenceresi : Window
{
    public KayitPenceresi(Uygulama app, string v, long? id)
    {
        Title = app.Varlik(v).Etiket;
        Width = 1120;
        Height = 820;
        Background = Renkler.Zemin;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var kok = new Grid();
        kok.Children.Add(Gorunumler.KayitFormu(app, v, id, Close, true));
        kok.Children.Add(new BildirimAlani(app, false));
        Content = kok;
    }
}

/// <summary>--ekran: each scenario drawn off-screen and saved as a PNG.</summary>
internal static class EkranKaydi
{
    const int En = 1280;

    public static int Kaydet(ArayuzSektoru sektor, Uygulama app, string klasor)
    {
        if (Application.Current == null) KabukBaslat.Kaynaklar(new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown });
        Directory.CreateDirectory(klasor);
        int hatali = 0;
        foreach (var s in sektor.EkranSenaryolari(app).ToList())
        {
            var yol = Path.Combine(klasor, s.Ad + ".png");
            try
            {
                Png(Eleman(app, s), yol);
                Console.WriteLine(yol);
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                Console.Error.WriteLine(s.Ad + ": " + e);
                hatali++;
            }
        }
        return hatali;
    }

    /// <summary>"s:page" → the page with the scenario's parameters; "v:entity" → the record form for a number, else the list.</summary>
    static FrameworkElement Eleman(Uygulama app, EkranSenaryosu s)
    {
        int i = s.Hedef.IndexOf(':');
        var (tur, hedef) = i > 0 ? (s.Hedef[..i], s.Hedef[(i + 1)..]) : ("s", s.Hedef);
        if (tur == "v")
        {
            if (s.Parametre is sbyte or byte or short or ushort or int or uint or long)
                return Gorunumler.KayitFormu(app, hedef, Convert.ToInt64(s.Parametre, System.Globalization.CultureInfo.InvariantCulture), null, false);
            var filtre = Gezgin.MetinSozlugu(s.Parametre) is { } p ? Gorunumler.KosulYap(app.Varlik(hedef), p) : null;
            return Gorunumler.Liste(app, hedef, filtre, false);
        }
        return Gorunumler.Sayfa(app, hedef, Gezgin.MetinSozlugu(s.Parametre) ?? [], false);
    }

    static void Png(FrameworkElement e, string yol)
    {
        var kok = new Border { Background = Renkler.Zemin, Width = En, Child = e };
        void Yerlestir()
        {
            kok.Measure(new Size(En, double.PositiveInfinity));
            kok.Arrange(new Rect(0, 0, En, kok.DesiredSize.Height));
            kok.UpdateLayout();
        }
        Yerlestir();
        // Let queued work (bindings, generated rows) run, then lay out again at the final height.
        var cerceve = new DispatcherFrame();
        Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() => cerceve.Continue = false));
        Dispatcher.PushFrame(cerceve);
        Yerlestir();
        var boy = (int)Math.Clamp(Math.Ceiling(kok.ActualHeight), 1, 8000);
        var resim = new RenderTargetBitmap(En, boy, 96, 96, PixelFormats.Pbgra32);
        resim.Render(kok);
        var kodlayici = new PngBitmapEncoder();
        kodlayici.Frames.Add(BitmapFrame.Create(resim));
        using var dosya = File.Create(yol);
        kodlayici.Save(dosya);
    }
}
