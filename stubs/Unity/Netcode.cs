// Stand-in for Unity: netcode part of the engine surface the game calls (UnityEngine and its packages can't be had here).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp=2,
    }
}

namespace Unity.Netcode
{
    public partial class CustomMessagingManager
    {
        public void RegisterNamedMessageHandler(string name, CustomMessagingManager.HandleNamedMessageDelegate callback) => throw new NotImplementedException();
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) => throw new NotImplementedException();
        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) => throw new NotImplementedException();
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
    }
    public partial struct FastBufferReader : IDisposable
    {
        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0) { }
        public void Dispose() => throw new NotImplementedException();
        public int Position => throw new NotImplementedException();
        public int Length => throw new NotImplementedException();
        public void ReadValueSafe<T>(out T value, FastBufferWriter.ForPrimitives unused = default(FastBufferWriter.ForPrimitives)) where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T> => throw new NotImplementedException();
        public void ReadValueSafe(out Vector3 value) => throw new NotImplementedException();
        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0) => throw new NotImplementedException();
    }
    public partial struct FastBufferWriter : IDisposable
    {
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) { }
        public void Dispose() => throw new NotImplementedException();
        public byte[] ToArray() => throw new NotImplementedException();
        public void WriteValueSafe<T>(in T value, FastBufferWriter.ForPrimitives unused = default(FastBufferWriter.ForPrimitives)) where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T> => throw new NotImplementedException();
        public void WriteValueSafe(in Vector3 value) => throw new NotImplementedException();
        public void WriteValueSafe(in Quaternion value) => throw new NotImplementedException();
        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0) => throw new NotImplementedException();
        public partial struct ForPrimitives
        {
        }
    }
    public enum LogLevel
    {
        Normal=1,
    }
    public partial class NetworkClient
    {
    }
    public partial class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public bool ConnectionApproval;
        public bool EnableSceneManagement;
        public uint TickRate;
        public byte[] ConnectionData;
    }
    public enum NetworkDelivery
    {
        UnreliableSequenced=1,
        ReliableSequenced=3,
        ReliableFragmentedSequenced=4,
    }
    public partial class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton => throw new NotImplementedException();
        public NetworkConfig NetworkConfig;
        public LogLevel LogLevel;
        public Action<NetworkManager.ConnectionApprovalRequest, NetworkManager.ConnectionApprovalResponse> ConnectionApprovalCallback { get; set; }
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public CustomMessagingManager CustomMessagingManager => throw new NotImplementedException();
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => throw new NotImplementedException();
        public IReadOnlyList<ulong> ConnectedClientsIds => throw new NotImplementedException();
        public NetworkTime ServerTime => throw new NotImplementedException();
        public ulong LocalClientId => throw new NotImplementedException();
        public bool IsServer => throw new NotImplementedException();
        public bool IsConnectedClient => throw new NotImplementedException();
        public bool ShutdownInProgress => throw new NotImplementedException();
        public string DisconnectReason => throw new NotImplementedException();
        public bool StartServer() => throw new NotImplementedException();
        public bool StartClient() => throw new NotImplementedException();
        public void Shutdown(bool discardMessageQueue = false) => throw new NotImplementedException();
        public void DisconnectClient(ulong clientId, string reason) => throw new NotImplementedException();
        public partial struct ConnectionApprovalRequest
        {
            public byte[] Payload;
            public ulong ClientNetworkId;
        }
        public partial class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            public bool Pending;
            public string Reason;
        }
    }
    public partial struct NetworkTime
    {
        public double Time => throw new NotImplementedException();
    }
    public abstract partial class NetworkTransport : MonoBehaviour
    {
        public abstract ulong GetCurrentRtt(ulong clientId);
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public partial class UnityTransport : NetworkTransport
    {
        public int MaxPayloadSize { get; set; }
        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null) => throw new NotImplementedException();
        public override ulong GetCurrentRtt(ulong clientId) => throw new NotImplementedException();
    }
}
