// Stand-in for the maker's CY platform (CY.Arayuz): written from what UstaRota's code calls.
// Layout panels and the labelled field controls that pages and the record form build with.
// The WPF-derived types (and Ui) are internal: the test runner loads every public type of the
// assembly, and WPF types cannot load on Linux.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>A StackPanel that leaves <see cref="Bosluk"/> between its visible children.</summary>
internal class Yigin : StackPanel
{
    public Yigin(Orientation yon, double bosluk)
    {
        Orientation = yon;
        Bosluk = bosluk;
    }

    public double Bosluk { get; set; }

    bool Yatay => Orientation == Orientation.Horizontal;

    protected override Size MeasureOverride(Size sinir)
    {
        var cocukSiniri = Yatay ? new Size(double.PositiveInfinity, sinir.Height) : new Size(sinir.Width, double.PositiveInfinity);
        double boy = 0, en = 0;
        int n = 0;
        foreach (UIElement c in InternalChildren)
        {
            c.Measure(cocukSiniri);
            if (c.Visibility == Visibility.Collapsed) continue;
            boy += Yatay ? c.DesiredSize.Width : c.DesiredSize.Height;
            en = Math.Max(en, Yatay ? c.DesiredSize.Height : c.DesiredSize.Width);
            n++;
        }
        boy += Bosluk * Math.Max(0, n - 1);
        return Yatay ? new Size(boy, en) : new Size(en, boy);
    }

    protected override Size ArrangeOverride(Size boyut)
    {
        double konum = 0;
        foreach (UIElement c in InternalChildren)
        {
            if (c.Visibility == Visibility.Collapsed) continue;
            var s = c.DesiredSize;
            if (Yatay) { c.Arrange(new Rect(konum, 0, s.Width, boyut.Height)); konum += s.Width + Bosluk; }
            else { c.Arrange(new Rect(0, konum, boyut.Width, s.Height)); konum += s.Height + Bosluk; }
        }
        return boyut;
    }
}

/// <summary>Lays children left to right in rows of <see cref="Birim"/> units; a child takes
/// <see cref="Genislikler"/>[child] units (1 when not given). With <see cref="EnAz"/> set, fewer units fit
/// a narrow row; <see cref="Dengeli"/> spreads children evenly over the rows.</summary>
internal sealed class SatirPaneli : Panel
{
    public int Birim { get; init; } = 1;
    public double Bosluk { get; init; }
    /// <summary>Least width of one unit (0 = no least).</summary>
    public double EnAz { get; init; }
    public bool Dengeli { get; init; }
    public Dictionary<UIElement, int> Genislikler { get; } = [];

    List<(UIElement Cocuk, int Sutun, int Satir, int Genislik)> Yerlesim(double genislik, out int birim)
    {
        var gorunen = InternalChildren.Cast<UIElement>().Where(c => c.Visibility != Visibility.Collapsed).ToList();
        birim = Math.Max(1, Birim);
        if (EnAz > 0 && !double.IsInfinity(genislik))
            birim = Math.Clamp((int)((genislik + Bosluk) / (EnAz + Bosluk)), 1, birim);
        if (Dengeli && gorunen.Count > 0)
        {
            int satirlar = (gorunen.Count + birim - 1) / birim;
            birim = (gorunen.Count + satirlar - 1) / satirlar;
        }
        var sonuc = new List<(UIElement, int, int, int)>();
        int sutun = 0, satir = 0;
        foreach (var c in gorunen)
        {
            int g = Math.Clamp(Genislikler.TryGetValue(c, out var x) ? x : 1, 1, birim);
            if (sutun + g > birim) { sutun = 0; satir++; }
            sonuc.Add((c, sutun, satir, g));
            sutun += g;
        }
        return sonuc;
    }

    double BirimGenisligi(double genislik, int birim) => Math.Max(0, (genislik - Bosluk * (birim - 1)) / birim);

    protected override Size MeasureOverride(Size sinir)
    {
        var yer = Yerlesim(sinir.Width, out int birim);
        double u;
        if (double.IsInfinity(sinir.Width))
        {
            foreach (var (c, _, _, _) in yer) c.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            u = yer.Count == 0 ? 0 : yer.Max(y => (y.Cocuk.DesiredSize.Width - Bosluk * (y.Genislik - 1)) / y.Genislik);
            u = Math.Max(u, EnAz);
        }
        else u = BirimGenisligi(sinir.Width, birim);
        var boylar = new Dictionary<int, double>();
        foreach (var (c, _, satir, g) in yer)
        {
            c.Measure(new Size(u * g + Bosluk * (g - 1), double.PositiveInfinity));
            boylar[satir] = Math.Max(boylar.GetValueOrDefault(satir), c.DesiredSize.Height);
        }
        double en = double.IsInfinity(sinir.Width) ? u * birim + Bosluk * (birim - 1) : sinir.Width;
        return new Size(en, boylar.Values.Sum() + Bosluk * Math.Max(0, boylar.Count - 1));
    }

    protected override Size ArrangeOverride(Size boyut)
    {
        var yer = Yerlesim(boyut.Width, out int birim);
        double u = BirimGenisligi(boyut.Width, birim);
        var boylar = new Dictionary<int, double>();
        foreach (var (c, _, satir, _) in yer) boylar[satir] = Math.Max(boylar.GetValueOrDefault(satir), c.DesiredSize.Height);
        var ustler = new Dictionary<int, double>();
        double y = 0;
        foreach (var satir in boylar.Keys.Order()) { ustler[satir] = y; y += boylar[satir] + Bosluk; }
        foreach (var (c, sutun, satir, g) in yer)
            c.Arrange(new Rect(sutun * (u + Bosluk), ustler[satir], u * g + Bosluk * (g - 1), boylar[satir]));
        return boyut;
    }
}

/// <summary>Shared pieces of the field controls: the label and number text.</summary>
internal static class AlanYardim
{
    public static void Etiketle(Panel p, string? etiket, bool zorunlu)
    {
        if (string.IsNullOrEmpty(etiket)) return;
        var t = new TextBlock { Text = etiket + (zorunlu ? " *" : string.Empty), Foreground = Renkler.Soluk, FontSize = 12, Margin = new Thickness(0, 0, 0, 3), TextWrapping = TextWrapping.Wrap };
        p.Children.Add(t);
    }

    /// <summary>The hint text over an empty box.</summary>
    public static UIElement Ipuculu(TextBox kutu, string? ipucu)
    {
        if (string.IsNullOrEmpty(ipucu)) return kutu;
        var ip = new TextBlock
        {
            Text = ipucu, Foreground = Renkler.Soluk, IsHitTestVisible = false, Margin = new Thickness(6, 4, 6, 0),
            VerticalAlignment = kutu.AcceptsReturn ? VerticalAlignment.Top : VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        void Goster() => ip.Visibility = kutu.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        kutu.TextChanged += (_, _) => Goster();
        Goster();
        var g = new Grid();
        g.Children.Add(kutu);
        g.Children.Add(ip);
        return g;
    }

    public static TextBox Kutu(bool cokSatir) => new()
    {
        Padding = new Thickness(4, 3, 4, 3),
        MinHeight = cokSatir ? 70 : 0,
        AcceptsReturn = cokSatir,
        TextWrapping = cokSatir ? TextWrapping.Wrap : TextWrapping.NoWrap,
        VerticalScrollBarVisibility = cokSatir ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled,
    };

    /// <summary>A number as typed: with a comma it is read the Turkish way (1.200,5), else invariant (1200.5).</summary>
    public static decimal? Sayi(string? metin)
    {
        var m = (metin ?? string.Empty).Replace("₺", string.Empty).Trim();
        if (m.Length == 0) return null;
        var kultur = m.Contains(',') ? Bicim.Kultur : CultureInfo.InvariantCulture;
        return decimal.TryParse(m, NumberStyles.Number, kultur, out var d) ? d : null;
    }
}

/// <summary>A labelled text box (one or more lines).</summary>
internal sealed class MetinAlani : StackPanel
{
    public MetinAlani(string? etiket, string? deger, string? ipucu, bool zorunlu, bool cokSatir)
    {
        AlanYardim.Etiketle(this, etiket, zorunlu);
        Kutu = AlanYardim.Kutu(cokSatir);
        Kutu.Text = deger ?? string.Empty;
        Children.Add(AlanYardim.Ipuculu(Kutu, ipucu));
    }

    public TextBox Kutu { get; }

    /// <summary>The text (never null).</summary>
    public string Deger => Kutu.Text;
}

/// <summary>A labelled number box; <see cref="Deger"/> is null when empty, not a number or out of range.</summary>
internal class SayiAlani : StackPanel
{
    readonly decimal? enCok, enAz;

    public SayiAlani(string? etiket, decimal? deger, int basamak, string? ipucu, bool zorunlu, string? birim, decimal? enCok, decimal? enAz)
    {
        this.enCok = enCok;
        this.enAz = enAz;
        Basamak = Math.Max(0, basamak);
        AlanYardim.Etiketle(this, etiket, zorunlu);
        Kutu = AlanYardim.Kutu(false);
        Kutu.HorizontalContentAlignment = HorizontalAlignment.Right;
        var satir = new DockPanel();
        if (!string.IsNullOrEmpty(birim))
        {
            var b = new TextBlock { Text = birim, Foreground = Renkler.Soluk, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(b, Dock.Right);
            satir.Children.Add(b);
        }
        satir.Children.Add(AlanYardim.Ipuculu(Kutu, ipucu));
        Children.Add(satir);
        Deger = deger;
    }

    public TextBox Kutu { get; }
    public int Basamak { get; }
    /// <summary>True: always show <see cref="Basamak"/> decimals; false: drop trailing zeros.</summary>
    public bool SabitBasamak { get; set; } = true;

    public decimal? Deger
    {
        get
        {
            if (AlanYardim.Sayi(Kutu.Text) is not { } d) return null;
            d = decimal.Round(d, Basamak, MidpointRounding.AwayFromZero);
            return d < enAz || d > enCok ? null : d;
        }
        set => Kutu.Text = value is { } d ? Metin(d) : string.Empty;
    }

    string Metin(decimal d) => SabitBasamak
        ? d.ToString("F" + Basamak.ToString(CultureInfo.InvariantCulture), Bicim.Kultur)
        : decimal.Round(d, Basamak, MidpointRounding.AwayFromZero).ToString("0." + new string('#', Basamak), Bicim.Kultur);
}

/// <summary>A money box: two decimals, shown with ₺.</summary>
internal sealed class ParaAlani : SayiAlani
{
    public ParaAlani(string? etiket, decimal? deger) : base(etiket, deger, 2, null, false, "₺", null, null) { }
}

/// <summary>A labelled drop-down of <see cref="SecimOgesi"/>; <see cref="SeciliDeger"/> is null when nothing (or the empty line) is chosen.</summary>
internal sealed class SecimAlani : StackPanel
{
    public SecimAlani(string? etiket, IEnumerable<SecimOgesi> ogeler, string? secili, string? bosMetin, bool zorunlu, Action<string?>? degisti, string? ipucu)
    {
        AlanYardim.Etiketle(this, etiket, zorunlu);
        Kutu = new ComboBox { Padding = new Thickness(4, 3, 4, 3) };
        if (bosMetin != null) Kutu.Items.Add(new SecimOgesi(string.Empty, bosMetin));
        foreach (var o in ogeler) Kutu.Items.Add(o);
        Kutu.SelectedItem = Kutu.Items.Cast<SecimOgesi>().FirstOrDefault(o => o.Deger == (secili ?? string.Empty) && (secili != null || bosMetin != null));
        if (!string.IsNullOrEmpty(ipucu)) Kutu.ToolTip = ipucu;
        if (degisti != null) Kutu.SelectionChanged += (_, _) => degisti(SeciliDeger);
        Children.Add(Kutu);
    }

    public ComboBox Kutu { get; }

    public string? SeciliDeger => Kutu.SelectedItem is SecimOgesi { Deger.Length: > 0 } o ? o.Deger : null;
}

/// <summary>A check box; <see cref="Deger"/> is whether it is ticked.</summary>
internal sealed class OnayAlani : CheckBox
{
    public OnayAlani(string etiket, bool deger)
    {
        Content = new TextBlock { Text = etiket, TextWrapping = TextWrapping.Wrap };
        IsChecked = deger;
        VerticalAlignment = VerticalAlignment.Center;
    }

    public bool Deger => IsChecked == true;
}

/// <summary>A labelled date picker (Turkish date format).</summary>
internal sealed class TarihAlani : StackPanel
{
    public TarihAlani(string? etiket, DateTime? deger)
    {
        AlanYardim.Etiketle(this, etiket, false);
        Kutu = new DatePicker { SelectedDate = deger, Language = XmlLanguage.GetLanguage("tr-TR") };
        Children.Add(Kutu);
    }

    public DatePicker Kutu { get; }

    public DateTime? Deger => Kutu.SelectedDate;
}
