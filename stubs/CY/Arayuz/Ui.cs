// Stand-in for the maker's CY platform (CY.Arayuz): written from what UstaRota's code calls.
// The building blocks pages use, as plain WPF controls, and the colour words they name.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>What a page function may return instead of a bare element: the content, a title and header buttons.</summary>
public sealed class SayfaIcerigi
{
    public SayfaIcerigi(UIElement icerik, string? baslik = null)
    {
        Icerik = icerik;
        Baslik = baslik;
    }

    public UIElement Icerik { get; }
    /// <summary>Replaces the page's label as the title when given.</summary>
    public string? Baslik { get; }
    /// <summary>Shown at the right of the page header.</summary>
    public List<UIElement> Aksiyonlar { get; } = [];
}

/// <summary>Colour words (mavi, yesil, kirmizi, sari, turuncu, gri, mor, pembe, turkuaz) and notice kinds as brushes.</summary>
internal static class Renkler
{
    static readonly Dictionary<string, (string On, string Arka)> Tablo = new(StringComparer.Ordinal)
    {
        ["mavi"] = ("#1d4ed8", "#dbeafe"), ["yesil"] = ("#15803d", "#dcfce7"), ["kirmizi"] = ("#b91c1c", "#fee2e2"),
        ["sari"] = ("#a16207", "#fef9c3"), ["turuncu"] = ("#c2410c", "#ffedd5"), ["gri"] = ("#4b5563", "#f3f4f6"),
        ["mor"] = ("#7e22ce", "#f3e8ff"), ["pembe"] = ("#be185d", "#fce7f3"), ["turkuaz"] = ("#0f766e", "#ccfbf1"),
    };

    public static readonly Brush Soluk = Firca("#6b7280");
    public static readonly Brush Cizgi = Firca("#e5e7eb");
    public static readonly Brush Zemin = Firca("#f9fafb");

    /// <summary>A notice kind (basari, bilgi, uyari, hata) or a colour word → colour word.</summary>
    public static string Kelime(string? tur) => tur switch
    {
        "basari" => "yesil",
        "bilgi" => "mavi",
        "uyari" => "turuncu",
        "hata" => "kirmizi",
        { } r when Tablo.ContainsKey(r) => r,
        _ => "gri",
    };

    public static Brush On(string? renk) => Firca(Tablo[Kelime(renk)].On);
    public static Brush Arka(string? renk) => Firca(Tablo[Kelime(renk)].Arka);

    public static Brush Firca(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    static readonly Dictionary<string, string> Simgeler = new(StringComparer.Ordinal)
    {
        ["yukari"] = "▲", ["asagi"] = "▼", ["kapat"] = "✕", ["whatsapp"] = "✆", ["telefon"] = "☎", ["onay"] = "✓",
        ["uyari"] = "⚠", ["saat"] = "⏱", ["takvim"] = "▦", ["ara"] = "⌕",
    };

    /// <summary>A simple glyph for an icon name (a dot for the rest).</summary>
    public static string Simge(string? ikon) => ikon != null && Simgeler.TryGetValue(ikon, out var s) ? s : "•";
}

internal static class Ui
{
    // ───────── text ─────────
    /// <summary>A line of text: muted, size, emphasised (semi-bold), wrapping.</summary>
    public static TextBlock Yazi(string metin, bool soluk = false, double boyut = 13, bool istek = false, bool sar = false) => new()
    {
        Text = metin,
        FontSize = boyut,
        FontWeight = istek ? FontWeights.SemiBold : FontWeights.Normal,
        Foreground = soluk ? Renkler.Soluk : Brushes.Black,
        TextWrapping = sar ? TextWrapping.Wrap : TextWrapping.NoWrap,
        VerticalAlignment = VerticalAlignment.Center,
    };

    public static TextBlock Kalin(string metin) => new() { Text = metin, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>A main line with a muted second line (left out when empty).</summary>
    public static UIElement IkiSatir(string ust, string? alt, bool kalin = false)
    {
        var y = Dikey(1, new TextBlock { Text = ust, FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrEmpty(alt)) y.Children.Add(Yazi(alt, true, 11.5, false, true));
        return y;
    }

    /// <summary>Text from pieces: a string, or a (text, bold) pair.</summary>
    public static TextBlock ZenginYazi(params object?[] parcalar)
    {
        var t = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        foreach (var p in parcalar)
        {
            if (p is ValueTuple<string, bool> (var metin, var kalin))
                t.Inlines.Add(new Run(metin) { FontWeight = kalin ? FontWeights.Bold : FontWeights.Normal });
            else if (p != null)
                t.Inlines.Add(new Run(Cevir.Metin(p)));
        }
        return t;
    }

    public static UIElement Ipucu(string metin) => new TextBlock
    {
        Text = "ⓘ " + metin, Foreground = Renkler.Soluk, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 0, 2, 0),
    };

    public static TextBlock UstBaslik(string metin) => new()
    {
        Text = metin, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 0),
    };

    /// <summary>An empty-state line with a glyph.</summary>
    public static UIElement Bos(string metin, string? ikon = null) => new TextBlock
    {
        Text = Renkler.Simge(ikon) + "  " + metin, Foreground = Renkler.Soluk, TextWrapping = TextWrapping.Wrap,
        HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, Margin = new Thickness(12, 18, 12, 18),
    };

    /// <summary>A coloured notice box; <paramref name="tur"/> is basari, bilgi, uyari or hata.</summary>
    public static UIElement Uyari(string metin, string tur = "bilgi") => new Border
    {
        Background = Renkler.Arka(tur), BorderBrush = Renkler.On(tur), BorderThickness = new Thickness(4, 0, 0, 0),
        Padding = new Thickness(10, 8, 10, 8), CornerRadius = new CornerRadius(4),
        Child = new TextBlock { Text = metin, TextWrapping = TextWrapping.Wrap, Foreground = Renkler.On(tur) },
    };

    /// <summary>A small coloured label.</summary>
    public static Border Rozet(string metin, string renk = "gri", bool kucuk = false) => new Border
    {
        Background = Renkler.Arka(renk), CornerRadius = new CornerRadius(9),
        Padding = kucuk ? new Thickness(6, 0, 6, 1) : new Thickness(8, 1, 8, 2),
        HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = metin, Foreground = Renkler.On(renk), FontSize = kucuk ? 11 : 12, FontWeight = FontWeights.SemiBold },
    };

    /// <summary>A choice field's value as a label in the colour the schema gives the option.</summary>
    public static UIElement SecimRozeti(Uygulama app, string v, string alan, object? deger)
    {
        if (Cevir.NullVeyaBos(deger)) return Yazi("—", true);
        var renk = app.Varlik(v).Alan(alan)?.Renkler.GetValueOrDefault(Cevir.Metin(deger)) ?? "gri";
        return Rozet(app.Goster(v, alan, deger), renk);
    }

    // ───────── blocks ─────────
    /// <summary>A figure card: title, big value, optional note.</summary>
    public static UIElement Istatistik(string baslik, string deger, string? ikon = null, string renk = "mavi", string? alt = null)
    {
        var ust = Yatay(6, new TextBlock { Text = Renkler.Simge(ikon), Foreground = Renkler.On(renk) }, Yazi(baslik, true, 12));
        var y = Dikey(2, ust, new TextBlock { Text = deger, FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = Renkler.On(renk), TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrEmpty(alt)) y.Children.Add(Yazi(alt, true, 11.5, false, true));
        return new Border
        {
            Background = Brushes.White, BorderBrush = Renkler.Cizgi, BorderThickness = new Thickness(1, 1, 1, 1),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 10, 12, 10), Child = y,
        };
    }

    /// <summary>A white card with an optional title and an element at the title's right.</summary>
    public static Border Kart(UIElement icerik, string? baslik = null, UIElement? sag = null)
    {
        var govde = Dikey(10);
        if (baslik != null || sag != null)
        {
            var ust = new DockPanel { LastChildFill = true };
            if (sag != null)
            {
                DockPanel.SetDock(sag, Dock.Right);
                ust.Children.Add(sag);
            }
            ust.Children.Add(new TextBlock { Text = baslik ?? string.Empty, FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
            govde.Children.Add(ust);
        }
        govde.Children.Add(icerik);
        return new Border
        {
            Background = Brushes.White, BorderBrush = Renkler.Cizgi, BorderThickness = new Thickness(1, 1, 1, 1),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(14, 12, 14, 12), Child = govde,
        };
    }

    /// <summary>A titled section of a record form.</summary>
    public static UIElement Bolum(string baslik, UIElement icerik) => Kart(icerik, baslik);

    public static Yigin Dikey(double bosluk, params UIElement?[] ogeler) => Yigin(Orientation.Vertical, bosluk, ogeler);

    public static Yigin Yatay(double bosluk, params UIElement?[] ogeler) => Yigin(Orientation.Horizontal, bosluk, ogeler);

    static Yigin Yigin(Orientation yon, double bosluk, UIElement?[] ogeler)
    {
        var y = new Yigin(yon, bosluk);
        foreach (var o in ogeler)
        {
            if (o == null) continue;
            if (yon == Orientation.Horizontal && o is FrameworkElement f && f.VerticalAlignment == VerticalAlignment.Stretch)
                f.VerticalAlignment = VerticalAlignment.Center;
            y.Children.Add(o);
        }
        return y;
    }

    /// <summary>Elements in <paramref name="sutun"/> columns; a column is never narrower than <paramref name="enAz"/>.</summary>
    public static UIElement Izgara(IEnumerable<UIElement> ogeler, int sutun = 2, double bosluk = 10, double enAz = 0) =>
        Panel(new SatirPaneli { Birim = sutun, Bosluk = bosluk, EnAz = enAz }, ogeler);

    /// <summary>Like <see cref="Izgara"/>, with the elements spread evenly over the rows.</summary>
    public static UIElement DengeliIzgara(IEnumerable<UIElement> ogeler, int sutun = 4, double bosluk = 16, double enAz = 0) =>
        Panel(new SatirPaneli { Birim = sutun, Bosluk = bosluk, EnAz = enAz, Dengeli = true }, ogeler);

    static SatirPaneli Panel(SatirPaneli p, IEnumerable<UIElement> ogeler)
    {
        foreach (var o in ogeler) p.Children.Add(o);
        return p;
    }

    /// <summary>Fields in rows of three thirds.</summary>
    public static UIElement Form(params (UIElement Alan, AlanGenisligi Genislik)[] alanlar)
    {
        var p = new SatirPaneli { Birim = 3, Bosluk = 12, EnAz = 170 };
        foreach (var (alan, genislik) in alanlar)
        {
            p.Children.Add(alan);
            p.Genislikler[alan] = genislik switch { AlanGenisligi.Tam => 3, AlanGenisligi.UcteIki => 2, _ => 1 };
        }
        return p;
    }

    /// <summary>Label / value lines; a value is text or an element.</summary>
    public static UIElement TanimListesi(params (string Etiket, object? Deger)[] satirlar)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (int i = 0; i < satirlar.Length; i++)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var e = Yazi(satirlar[i].Etiket, true);
            e.Margin = new Thickness(0, 3, 16, 3);
            e.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetRow(e, i);
            g.Children.Add(e);
            var d = satirlar[i].Deger as UIElement ?? new TextBlock { Text = Cevir.Metin(satirlar[i].Deger), TextWrapping = TextWrapping.Wrap };
            if (d is FrameworkElement f) f.Margin = new Thickness(0, 3, 0, 3);
            Grid.SetRow(d, i);
            Grid.SetColumn(d, 1);
            g.Children.Add(d);
        }
        return g;
    }

    // ───────── buttons and links ─────────
    /// <summary>A button; <paramref name="stil"/> is ana, ikincil, hayalet or basari.</summary>
    public static Button Buton(string metin, string stil, string? ikon, Action tik, string? ipucu = null)
    {
        var b = new Button { Content = metin, Padding = new Thickness(12, 5, 12, 5), Cursor = Cursors.Hand, ToolTip = ipucu };
        switch (stil)
        {
            case "ana": b.Background = Renkler.On("mavi"); b.Foreground = Brushes.White; b.BorderBrush = Renkler.On("mavi"); break;
            case "basari": b.Background = Renkler.On("yesil"); b.Foreground = Brushes.White; b.BorderBrush = Renkler.On("yesil"); break;
            case "hayalet": b.Background = Brushes.Transparent; b.Foreground = Renkler.On("mavi"); b.BorderBrush = Brushes.Transparent; break;
            default: b.Background = Brushes.White; b.Foreground = Brushes.Black; b.BorderBrush = Renkler.Cizgi; break;
        }
        b.Click += (_, _) => tik();
        return b;
    }

    /// <summary>A small glyph button with a tooltip.</summary>
    public static Button SimgeButon(string ikon, string ipucu, Action tik)
    {
        var b = new Button { Content = Renkler.Simge(ikon), ToolTip = ipucu, MinWidth = 28, Padding = new Thickness(6, 2, 6, 2), Background = Brushes.White, BorderBrush = Renkler.Cizgi, Cursor = Cursors.Hand };
        b.Click += (_, _) => tik();
        return b;
    }

    /// <summary>Text that acts when clicked.</summary>
    public static UIElement Baglanti(string metin, Action tik)
    {
        var h = new Hyperlink(new Run(metin));
        h.Click += (_, _) => tik();
        return new TextBlock(h) { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
    }

    /// <summary>A row of toggle-like buttons; the chosen one is filled.</summary>
    public static Yigin Segment(IEnumerable<(string Baslik, bool Secili, Action Tik)> ogeler) =>
        Yatay(4, ogeler.Select(o => (UIElement?)Buton(o.Baslik, o.Secili ? "ana" : "ikincil", null, o.Tik)).ToArray());

    // ───────── fields ─────────
    public static MetinAlani Metin(string? etiket = null, string? deger = null, string? ipucu = null, bool zorunlu = false) =>
        new(etiket, deger, ipucu, zorunlu, false);

    public static MetinAlani UzunMetin(string? etiket = null, string? deger = null, string? ipucu = null, bool zorunlu = false) =>
        new(etiket, deger, ipucu, zorunlu, true);

    /// <summary>A number box rounding to <paramref name="basamak"/> decimals; out of [enAz, enCok] reads as null.</summary>
    public static SayiAlani Sayi(string? etiket, decimal? deger = null, int basamak = 0, string? ipucu = null, bool zorunlu = false,
        string? birim = null, decimal? enCok = null, decimal? enAz = null) =>
        new(etiket, deger, basamak, ipucu, zorunlu, birim, enCok, enAz);

    public static ParaAlani Para(string? etiket, decimal? deger = null) => new(etiket, deger);

    /// <summary>A drop-down; <paramref name="bosMetin"/> adds an empty first line with that text.</summary>
    public static SecimAlani Secim(string? etiket, IEnumerable<SecimOgesi> ogeler, string? secili = null, string? bosMetin = null,
        bool zorunlu = false, Action<string?>? degisti = null, string? ipucu = null) =>
        new(etiket, ogeler, secili, bosMetin, zorunlu, degisti, ipucu);

    public static TarihAlani Tarih(string? etiket = null, DateTime? deger = null) => new(etiket, deger);

    public static OnayAlani OnayKutusu(string etiket, bool deger = false) => new(etiket, deger);

    // ───────── table ─────────
    /// <summary>A table of text or element cells with an optional totals row; a click on a row calls
    /// <paramref name="tikAc"/> with its index. <paramref name="bos"/> replaces an empty table;
    /// <paramref name="kenarlik"/> draws a frame, <paramref name="azamiYukseklik"/> scrolls past that height,
    /// <paramref name="sarma"/> wraps long cell text.</summary>
    public static FrameworkElement Tablo(IEnumerable<TabloSutunu> sutunlar, IEnumerable<object?[]> satirlar, object?[]? toplam = null,
        Action<int>? tikAc = null, string? bos = null, bool kenarlik = true, double? azamiYukseklik = null, bool sarma = false)
    {
        var s = sutunlar.ToList();
        var r = satirlar.ToList();
        if (r.Count == 0 && bos != null) return (FrameworkElement)Bos(bos);

        var g = new Grid { Background = Brushes.White };
        foreach (var c in s)
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = Uzunluk(c.Genis), MinWidth = c.EnAz });

        void Satir(int no, object?[] hucreler, bool baslik, bool toplamSatiri)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var zemin = new Border
            {
                Background = baslik ? Renkler.Zemin : Brushes.White, BorderBrush = Renkler.Cizgi,
                BorderThickness = toplamSatiri ? new Thickness(0, 2, 0, 0) : new Thickness(0, 0, 0, 1),
            };
            Grid.SetRow(zemin, no);
            Grid.SetColumnSpan(zemin, Math.Max(1, s.Count));
            g.Children.Add(zemin);
            for (int i = 0; i < s.Count && i < hucreler.Length; i++)
            {
                if (Hucre(hucreler[i], s[i], baslik || toplamSatiri, sarma) is not { } h) continue;
                Grid.SetRow(h, no);
                Grid.SetColumn(h, i);
                g.Children.Add(h);
            }
        }

        Satir(0, s.Select(c => (object?)c.Baslik).ToArray(), true, false);
        for (int i = 0; i < r.Count; i++) Satir(i + 1, r[i], false, false);
        if (toplam != null) Satir(r.Count + 1, toplam, false, true);

        if (tikAc != null)
        {
            g.Cursor = Cursors.Hand;
            g.MouseLeftButtonUp += (_, e) =>
            {
                if (e.Handled || SatirNo(g, e.OriginalSource as DependencyObject) is not { } no || no < 1 || no > r.Count) return;
                e.Handled = true;
                tikAc(no - 1);
            };
        }

        FrameworkElement sonuc = g;
        if (azamiYukseklik is { } azami)
            sonuc = new ScrollViewer { Content = sonuc, MaxHeight = azami, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        if (kenarlik)
            sonuc = new Border { Child = sonuc, BorderBrush = Renkler.Cizgi, BorderThickness = new Thickness(1, 1, 1, 1), CornerRadius = new CornerRadius(4), ClipToBounds = true };
        return sonuc;
    }

    static GridLength Uzunluk(string genis)
    {
        if (string.Equals(genis, "Auto", StringComparison.OrdinalIgnoreCase)) return GridLength.Auto;
        if (genis.EndsWith('*'))
            return new GridLength(genis.Length == 1 ? 1 : double.Parse(genis[..^1], System.Globalization.CultureInfo.InvariantCulture), GridUnitType.Star);
        return new GridLength(double.Parse(genis, System.Globalization.CultureInfo.InvariantCulture));
    }

    static FrameworkElement? Hucre(object? deger, TabloSutunu sutun, bool kalin, bool sarma)
    {
        FrameworkElement? h = deger switch
        {
            null => null,
            FrameworkElement f => f,
            UIElement u => new ContentControl { Content = u },
            _ => new TextBlock
            {
                Text = Cevir.Metin(deger), TextWrapping = sarma ? TextWrapping.Wrap : TextWrapping.NoWrap,
                TextTrimming = sarma ? TextTrimming.None : TextTrimming.CharacterEllipsis,
                Foreground = sutun.Ikincil && !kalin ? Renkler.Soluk : Brushes.Black,
                FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal,
                TextAlignment = sutun.Saga ? TextAlignment.Right : TextAlignment.Left,
            },
        };
        if (h == null) return null;
        h.Margin = new Thickness(8, 6, 8, 6);
        h.VerticalAlignment = VerticalAlignment.Center;
        if (sutun.Saga) h.HorizontalAlignment = HorizontalAlignment.Right;
        return h;
    }

    /// <summary>The grid row of a clicked element; null when the click went to a control inside the row.</summary>
    static int? SatirNo(Grid g, DependencyObject? d)
    {
        while (d != null)
        {
            if (d is Control || d is Hyperlink) return null;
            var ust = d is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            if (ust == g) return Grid.GetRow((UIElement)d);
            d = ust;
        }
        return null;
    }
}
