using System.Globalization;
using System.Linq;
using UnityEngine;

/// <summary>
/// Счёт игрока: выстрелы, попадания, убийства и смерти. Хранится в PlayerPrefs для каждого
/// профиля, как арсенал: по каждому оружию «выстрелы,попадания,в голову,убийства,дальнее попадание»,
/// и отдельно смерти.
/// </summary>
public static class Tally
{
    public static void Shot(Gun.Kind kind) => Count(kind.ToString(), 1, 0, 0, 0, 0);

    public static void Struck(Gun.Kind kind, bool headshot, bool kill, float distance)
        => Count(kind.ToString(), 0, 1, headshot ? 1 : 0, kill ? 1 : 0, distance);

    public static void Died() => Count("deaths", 1);

    // Счёт складывается, а пятое — дальнее попадание — только растёт.
    static void Count(string what, params float[] add)
    {
        string key = "tally." + what + (NetConfig.AccountProfile is { Length: > 0 } profile ? "." + profile : "");
        string[] had = PlayerPrefs.GetString(key, "").Split(',');
        for (int i = 0; i < add.Length; i++)
        {
            float.TryParse(i < had.Length ? had[i] : "", NumberStyles.Float, CultureInfo.InvariantCulture, out float old);
            add[i] = i == 4 ? Mathf.Max(old, add[i]) : old + add[i];
        }
        PlayerPrefs.SetString(key, string.Join(",", add.Select(v => v.ToString(CultureInfo.InvariantCulture))));
    }
}
