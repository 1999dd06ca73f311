using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using Xunit;

public class NetworkTests
{
    [Fact]
    public void WireRoundTripKeepsCyrillicNamesAndOptionalVectors()
    {
        using var writer = Wire.Begin(Wire.Msg.HeroIs, 4); // grows past its first guess
        Wire.Write(writer, "Ёжик в тумане");
        Wire.WriteOptional(writer, new Vector3(1f, -2f, 3.5f));
        Wire.WriteOptional(writer, null);
        var bytes = writer.ToArray();
        var reader = new FastBufferReader(bytes, Allocator.Temp);
        Assert.Equal(Wire.Msg.HeroIs, (Wire.Msg)Wire.ReadByte(reader));
        Assert.Equal("Ёжик в тумане", Wire.ReadString(reader));
        Assert.Equal(new Vector3(1f, -2f, 3.5f), Wire.ReadOptionalVector3(reader));
        Assert.Null(Wire.ReadOptionalVector3(reader));

        var cut = new FastBufferReader(bytes, Allocator.Temp, 10);
        Wire.ReadByte(cut);
        Assert.Throws<OverflowException>(() => Wire.ReadString(cut));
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

    // A server on a free loopback port, and clients it lets in.
    static (NetworkManager server, NetworkManager[] clients) Connect(int count)
    {
        Host.Reset();
        var port = FreePort();
        var server = Manager(port);
        server.ConnectionApprovalCallback = (request, response) => response.Approved = true;
        Assert.True(server.StartServer());
        var clients = Enumerable.Range(0, count).Select(_ => Manager(port)).ToArray();
        Assert.All(clients, client => Assert.True(client.StartClient()));
        Assert.True(Host.RunUntil(() => clients.All(client => client.IsConnectedClient), 5f));
        return (server, clients);
    }

    [Fact]
    public void RefusedApprovalReachesTheClientAsDisconnectReasonOnceNoLongerPending()
    {
        Host.Reset();
        var port = FreePort();
        var server = Manager(port);
        NetworkManager.ConnectionApprovalResponse held = null;
        var protocol = 0;
        server.ConnectionApprovalCallback = (request, response) =>
        {
            protocol = Wire.ReadInt(new FastBufferReader(request.Payload, Allocator.Temp));
            response.Pending = true;
            held = response;
        };
        server.StartServer();
        var client = Manager(port, WorldServer.WritePayload(2, "токен", "устройство"));
        var gone = false;
        client.OnClientDisconnectCallback += _ => gone = true;
        client.StartClient();
        Assert.True(Host.RunUntil(() => held != null, 5f));
        Assert.False(Host.RunUntil(() => gone || client.IsConnectedClient, 0.3f));

        held.Reason = WorldServer.FullReason;
        held.Pending = false;
        Assert.True(Host.RunUntil(() => gone, 5f));
        Assert.Equal(2, protocol);
        Assert.Equal(WorldServer.FullReason, client.DisconnectReason);
        Assert.Empty(server.ConnectedClientsIds);
    }

    [Fact]
    public void NamedMessageReachesTheServersHandlerWithTheSendersId()
    {
        var (server, clients) = Connect(2);
        var heard = new Dictionary<ulong, string>();
        server.CustomMessagingManager.RegisterNamedMessageHandler("g", (sender, reader) =>
        {
            Wire.ReadByte(reader);
            heard[sender] = Wire.ReadString(reader);
        });
        foreach (var client in clients)
        {
            using var writer = Wire.Begin(Wire.Msg.Hero, 8);
            Wire.Write(writer, "игрок " + client.LocalClientId);
            client.CustomMessagingManager.SendNamedMessage("g", HubNetwork.ServerId, writer);
        }
        Assert.True(Host.RunUntil(() => heard.Count == 2, 5f));
        Assert.All(clients, client => Assert.Equal("игрок " + client.LocalClientId, heard[client.LocalClientId]));
    }

    [Fact]
    public void MessageToAListReachesEachClientInIt()
    {
        var (server, clients) = Connect(3);
        var got = new double[3];
        for (var i = 0; i < 3; i++)
        {
            var n = i;
            clients[i].CustomMessagingManager.RegisterNamedMessageHandler("f", (sender, reader)
                => got[n] = sender == HubNetwork.ServerId && (Wire.Msg)Wire.ReadByte(reader) == Wire.Msg.Clock ? Wire.ReadDouble(reader) : -1);
        }
        using (var writer = Wire.Begin(Wire.Msg.Clock, 16))
        {
            writer.WriteValueSafe(1.5);
            server.CustomMessagingManager.SendNamedMessage("f", new[] { clients[0].LocalClientId, clients[2].LocalClientId }, writer);
        }
        Assert.True(Host.RunUntil(() => got[0] != 0 && got[2] != 0, 5f));
        Assert.False(Host.RunUntil(() => got[1] != 0, 0.3f));
        Assert.Equal(new[] { 1.5, 0, 1.5 }, got);
    }

    [Fact]
    public void ClientsKeepTheServersClock()
    {
        var (server, clients) = Connect(1);
        Assert.InRange(server.ServerTime.Time, 0, 5);
        Assert.InRange(clients[0].ServerTime.Time - server.ServerTime.Time, -0.05, 0.05);
    }
}
