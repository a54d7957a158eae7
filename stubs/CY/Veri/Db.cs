// Stand-in for the maker's CY platform (CY.Veri): written from what UstaRota's code calls.
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

/// <summary>SQL on the SQLite file: back-quoted names, values bound in order to the "?" placeholders.</summary>
public sealed class Db : IDisposable
{
    readonly SqliteConnection _baglanti;
    SqliteTransaction? _islem;

    public Db(string dosya)
    {
        _baglanti = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dosya, Pooling = false }.ToString());
        _baglanti.Open();
        _baglanti.CreateFunction("tr_kucuk", (string? s) => s == null ? null : Tr.TrKucuk(s));
        Sorgu("PRAGMA foreign_keys = OFF");
    }

    public void Dispose() { _islem?.Dispose(); _baglanti.Dispose(); }

    /// <summary>Runs <paramref name="a"/> in one transaction; inside another one it joins the outer transaction.</summary>
    public void Islem(Action a)
    {
        if (_islem != null) { a(); return; }
        _islem = _baglanti.BeginTransaction();
        try { a(); _islem.Commit(); }
        catch { _islem.Rollback(); throw; }
        finally { _islem.Dispose(); _islem = null; }
    }

    SqliteCommand Komut(string sql, object?[] p)
    {
        var k = _baglanti.CreateCommand();
        k.Transaction = _islem;
        var yeni = new StringBuilder();
        var n = 0;
        char? tirnak = null;
        foreach (var c in sql)
        {
            if (tirnak != null) { if (c == tirnak) tirnak = null; yeni.Append(c); continue; }
            if (c is '\'' or '"' or '`') tirnak = c;
            if (c == '?') { yeni.Append("@p").Append(n.ToString(CultureInfo.InvariantCulture)); n++; continue; }
            yeni.Append(c);
        }
        k.CommandText = yeni.ToString();
        for (var i = 0; i < p.Length; i++) k.Parameters.AddWithValue("@p" + i.ToString(CultureInfo.InvariantCulture), Deger(p[i]));
        return k;
    }

    /// <summary>The stored form of a value: money and quantities as numbers, bools as 0/1, dates as text.</summary>
    internal static object Deger(object? x) => x switch
    {
        null => DBNull.Value,
        bool b => b ? 1L : 0L,
        decimal d => (double)d,
        float f => (double)f,
        int i => (long)i,
        DateTime t => Cevir.Metin(t),
        Enum e => e.ToString(),
        _ => x,
    };

    static object? Oku(object? x) => x switch
    {
        DBNull or null => null,
        double d => (decimal)d,
        _ => x,
    };

    public int Sorgu(string sql, params object?[] p)
    {
        using var k = Komut(sql, p);
        return k.ExecuteNonQuery();
    }

    public object? Deger(string sql, params object?[] p)
    {
        using var k = Komut(sql, p);
        return Oku(k.ExecuteScalar());
    }

    public long DegerTam(string sql, params object?[] p) => Cevir.Tam(Deger(sql, p));
    public decimal DegerOndalik(string sql, params object?[] p) => Cevir.Ondalik(Deger(sql, p));
    public string? DegerMetin(string sql, params object?[] p) => Deger(sql, p) is { } d ? Cevir.Metin(d) : null;

    public List<Kayit> Satirlar(string sql, params object?[] p)
    {
        using var k = Komut(sql, p);
        using var r = k.ExecuteReader();
        var l = new List<Kayit>();
        while (r.Read())
        {
            var s = new Kayit();
            for (var i = 0; i < r.FieldCount; i++) s[r.GetName(i)] = Oku(r.GetValue(i));
            l.Add(s);
        }
        return l;
    }

    public Kayit? Satir(string sql, params object?[] p) => Satirlar(sql, p).FirstOrDefault();
    public List<long> KolonTam(string sql, params object?[] p) => Satirlar(sql, p).Select(s => Cevir.Tam(s.Values.FirstOrDefault())).ToList();

    /// <summary>A plain INSERT of the given fields (no hooks); returns the new id.</summary>
    internal long Ekle(string tablo, Kayit alanlar)
    {
        Sorgu(alanlar.Count == 0 ? $"INSERT INTO `{tablo}` DEFAULT VALUES"
            : $"INSERT INTO `{tablo}` ({string.Join(", ", alanlar.Keys.Select(a => $"`{a}`"))}) VALUES ({string.Join(", ", alanlar.Keys.Select(_ => "?"))})",
            [.. alanlar.Values]);
        return DegerTam("SELECT last_insert_rowid()");
    }

    /// <summary>A plain UPDATE of the given fields (no hooks).</summary>
    public void Guncelle(string tablo, Kayit alanlar, long id)
    {
        if (alanlar.Count == 0) return;
        Sorgu($"UPDATE `{tablo}` SET {string.Join(", ", alanlar.Keys.Select(a => $"`{a}` = ?"))} WHERE `id` = ?", [.. alanlar.Values, id]);
    }
}
