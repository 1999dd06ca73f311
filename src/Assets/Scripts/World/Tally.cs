/// <summary>
/// Счёт игрока: выстрелы, попадания, убийства и смерти.
/// </summary>
public static class Tally
{
    public static void Shot(Gun.Kind kind) => throw new System.NotImplementedException();
    public static void Struck(Gun.Kind kind, bool headshot, bool kill, float distance) => throw new System.NotImplementedException();
    public static void Died() => throw new System.NotImplementedException();
}
