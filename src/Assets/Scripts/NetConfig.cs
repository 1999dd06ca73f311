/// <summary>
/// Сетевые настройки сборки: сервер или клиент, порт, адреса из командной строки и окружения.
/// </summary>
public static class NetConfig
{
    public static bool IsServer => throw new System.NotImplementedException();
    public static ushort ServerPort => throw new System.NotImplementedException();
    public static string Region => throw new System.NotImplementedException();
    public static string AccountProfile => throw new System.NotImplementedException();
    public static string ServerAddress(string fallback) => throw new System.NotImplementedException();
    public static string ApiAddress(string fallback) => throw new System.NotImplementedException();
    public static bool Resolve(string address, out string ip, out ushort port) => throw new System.NotImplementedException();
}
