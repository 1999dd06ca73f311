using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using Xunit;

public class PlayTests
{
    // The world server is play/ started as a build with -batchmode -server (the flag is read from the process's command line);
    // the client is play/'s scene in this process, with no account service, so it is let in by its device.
    // It keeps a new world unless given one, and opens the operator's port if given one.
    internal static Process Server(int port, int world = 0, int admin = 0)
    {
        var start = new ProcessStartInfo("dotnet", $"Glade.dll -batchmode -server -port {port}" + (admin > 0 ? $" -admin-port {admin}" : ""))
            { WorkingDirectory = AppContext.BaseDirectory };
        start.Environment.Remove("JWT_SECRET");
        start.Environment["WORLD_ID"] = (world > 0 ? world : System.Random.Shared.Next(1000, int.MaxValue)).ToString();
        return Process.Start(start);
    }

    internal static ushort FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = (ushort)((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    internal static NetworkManager Manager(ushort port, byte[] payload = null)
    {
        var go = new GameObject("NetworkManager");
        var transport = go.AddComponent<UnityTransport>();
        transport.SetConnectionData("127.0.0.1", port);
        var manager = go.AddComponent<NetworkManager>();
        manager.NetworkConfig = new NetworkConfig { NetworkTransport = transport, ConnectionApproval = true, ConnectionData = payload };
        return manager;
    }

    [Fact]
    public void ClientSceneIsLetIntoTheServerScenesWorld()
    {
        var port = FreePort();
        using var server = Server(port);
        Environment.SetEnvironmentVariable("GLADE_SERVER", "127.0.0.1:" + port);
        Environment.SetEnvironmentVariable("GLADE_API", "http://127.0.0.1:9");
        try
        {
            Host.Reset();
            Host.Start();
            Scene.Load(server: false);
            var network = UnityEngine.Object.FindAnyObjectByType<HubNetwork>();
            Assert.True(Host.RunUntil(() => network.Online, 60));
            Assert.True(UnityEngine.Object.FindAnyObjectByType<HeroSelect>().enabled);
        }
        finally
        {
            server.Kill();
            Environment.SetEnvironmentVariable("GLADE_SERVER", null);
            Environment.SetEnvironmentVariable("GLADE_API", null);
            Host.Reset();
        }
    }
}
