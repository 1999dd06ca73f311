using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

/// <summary>
/// Сетевые настройки сборки: сервер или клиент, порт, адреса из командной строки и окружения.
/// A flag on the command line (-name value) wins over its environment variable; an empty one counts as not set.
/// </summary>
public static class NetConfig
{
    const ushort DefaultPort = 7777;

    static readonly string[] args = Environment.GetCommandLineArgs();

    /// <summary>
    /// The world server is the same build started with -server.
    /// </summary>
    public static bool IsServer => args.Contains("-server");

    /// <summary>
    /// The port the world server listens on, and a client's when its address names none: -port or GLADE_PORT, else 7777.
    /// </summary>
    public static ushort ServerPort => ushort.TryParse(Setting("-port", "GLADE_PORT"), out var port) ? port : DefaultPort;

    /// <summary>
    /// Where the world server stands, told to the players who join: -region or GLADE_REGION; null unless set.
    /// </summary>
    public static string Region => Setting("-region", "GLADE_REGION");

    /// <summary>
    /// Lets two clients share one machine, each with its own account file: -profile or GLADE_PROFILE; null unless set.
    /// </summary>
    public static string AccountProfile => Setting("-profile", "GLADE_PROFILE");

    public static string ServerAddress(string fallback) => Setting("-connect", "GLADE_SERVER") ?? fallback;

    public static string ApiAddress(string fallback) => Setting("-api", "GLADE_API") ?? fallback;

    /// <summary>
    /// host[:port] to an IPv4 address and a port (ServerPort when none is given). It looks the name up, so it runs off the main
    /// thread, and so it calls no engine API.
    /// </summary>
    public static bool Resolve(string address, out string ip, out ushort port)
    {
        ip = null;
        port = ServerPort;
        var colon = address.LastIndexOf(':');
        var host = colon < 0 ? address : address.Substring(0, colon);
        if (colon >= 0 && !ushort.TryParse(address.Substring(colon + 1), out port))
        {
            return false;
        }
        try
        {
            ip = Dns.GetHostAddresses(host).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString();
        }
        catch (Exception)
        {
            // A name that cannot be looked up.
        }
        return ip != null;
    }

    /// <summary>
    /// A setting: the value after its flag on the command line, else its environment variable; null when neither is set.
    /// </summary>
    public static string Setting(string flag, string variable)
    {
        var at = Array.IndexOf(args, flag);
        var value = at >= 0 && at + 1 < args.Length ? args[at + 1] : Environment.GetEnvironmentVariable(variable);
        return string.IsNullOrEmpty(value) ? null : value;
    }
}
