// Stand-in for Unity's Netcode for GameObjects package (Unity.Netcode): the members the game calls, carrying real messages between
// processes through the transport in Transport.cs. Every callback runs on the main thread, from NetworkManager's Update.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using Unity.Collections;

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
        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

        public void RegisterNamedMessageHandler(string name, CustomMessagingManager.HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => SendNamedMessage(messageName, new[] { clientId }, messageStream, networkDelivery);

        /// <summary>Both deliveries go reliably and in order; a client sends only to the server, as id 0.</summary>
        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            var message = NetworkManager.Message(NetworkManager.Kind.Named, writer =>
            {
                NetworkManager.Write(writer, messageName);
                writer.WriteBytesSafe(messageStream.ToArray());
            });
            foreach (var id in clientIds)
            {
                manager.Send(id, message);
            }
        }

        internal void Receive(ulong sender, byte[] message, FastBufferReader reader)
        {
            if (handlers.TryGetValue(NetworkManager.ReadString(reader), out var handler))
            {
                using var payload = new FastBufferReader(message, Allocator.Temp, message.Length - reader.Position, reader.Position);
                handler(sender, payload);
            }
        }

        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
    }

    // What a writer's or a reader's copies share: the bytes, how many are written (the length) and where reading is.
    sealed class FastBuffer
    {
        public byte[] Data;
        public int Length;
        public int Position;
        public int Max;
    }

    /// <summary>Reads in the writer's layout: raw little-endian values, as on this machine and every Unity platform.</summary>
    public partial struct FastBufferReader : IDisposable
    {
        readonly FastBuffer buffer;

        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            length = length < 0 ? buffer.Length - offset : length;
            this.buffer = new FastBuffer { Data = buffer.AsSpan(offset, length).ToArray(), Length = length };
        }

        public void Dispose() => buffer.Data = null;
        public int Position => buffer.Position;
        public int Length => buffer.Length;

        public void ReadValueSafe<T>(out T value, FastBufferWriter.ForPrimitives unused = default(FastBufferWriter.ForPrimitives)) where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T>
            => value = MemoryMarshal.Read<T>(Take(Unsafe.SizeOf<T>()));

        public void ReadValueSafe(out Vector3 value) => value = MemoryMarshal.Read<Vector3>(Take(Unsafe.SizeOf<Vector3>()));

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0) => Take(size).CopyTo(value.AsSpan(offset));

        Span<byte> Take(int size)
        {
            if (size > buffer.Length - buffer.Position)
            {
                throw new OverflowException("Reading past the end of the buffer");
            }
            buffer.Position += size;
            return buffer.Data.AsSpan(buffer.Position - size, size);
        }
    }

    /// <summary>Writes raw little-endian values; grows up to maxSize (its size when none is given).</summary>
    public partial struct FastBufferWriter : IDisposable
    {
        readonly FastBuffer buffer;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
            => buffer = new FastBuffer { Data = new byte[size], Max = Math.Max(size, maxSize) };

        public void Dispose() => buffer.Data = null;
        public byte[] ToArray() => buffer.Data[..buffer.Length];

        public void WriteValueSafe<T>(in T value, FastBufferWriter.ForPrimitives unused = default(FastBufferWriter.ForPrimitives)) where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T>
            => Put(value);

        public void WriteValueSafe(in Vector3 value) => Put(value);
        public void WriteValueSafe(in Quaternion value) => Put(value);
        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0) => value.AsSpan(offset, size < 0 ? value.Length - offset : size).CopyTo(Grow(size < 0 ? value.Length - offset : size));

        void Put<T>(in T value) where T : struct => MemoryMarshal.Write(Grow(Unsafe.SizeOf<T>()), in value);

        Span<byte> Grow(int size)
        {
            var end = buffer.Length + size;
            if (end > buffer.Data.Length)
            {
                if (end > buffer.Max)
                {
                    throw new OverflowException("Writing past the end of the buffer");
                }
                Array.Resize(ref buffer.Data, Math.Min(buffer.Max, Math.Max(end, buffer.Data.Length * 2)));
            }
            buffer.Length = end;
            return buffer.Data.AsSpan(end - size, size);
        }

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
        /// <summary>
        /// EnableSceneManagement and TickRate are never read in this stub. In Netcode they decide
        /// whether a scene manager is used and how often the network ticks.
        /// </summary>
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

    /// <summary>
    /// A server, or a client of one. The server is client 0 and numbers its clients from 1. A client asks in with
    /// NetworkConfig.ConnectionData, and the server's approval lets it in or turns it away with a reason; it then keeps the
    /// client's estimate of its clock, sent every second, with half the round trip added.
    /// </summary>
    public partial class NetworkManager : MonoBehaviour
    {
        internal enum Kind : byte { Request, Approved, Reason, Time, Named }

        const double SyncInterval = 1d;

        public static NetworkManager Singleton { get; private set; }
        public NetworkConfig NetworkConfig;
        public LogLevel LogLevel;
        public Action<NetworkManager.ConnectionApprovalRequest, NetworkManager.ConnectionApprovalResponse> ConnectionApprovalCallback { get; set; }
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        /// <summary>
        /// In this stub a client reads both of these as empty. Netcode instead throws a
        /// NotServerException when ConnectedClients or ConnectedClientsIds is read anywhere but on
        /// the server.
        /// </summary>
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => clients;
        public IReadOnlyList<ulong> ConnectedClientsIds => clientIds;
        public NetworkTime ServerTime => new NetworkTime(NetworkTransport.Now - origin);
        public ulong LocalClientId { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public bool ShutdownInProgress { get; private set; }
        public string DisconnectReason { get; private set; }

        readonly Dictionary<ulong, NetworkClient> clients = new Dictionary<ulong, NetworkClient>();
        readonly List<ulong> clientIds = new List<ulong>();
        readonly List<(ulong id, ConnectionApprovalResponse response)> pending = new List<(ulong, ConnectionApprovalResponse)>();
        NetworkTransport transport;
        bool running;
        bool synced;
        double origin;
        double nextSync;

        public bool StartServer()
        {
            if (running || !Begin().StartServer())
            {
                return false;
            }
            IsServer = running = true;
            origin = NetworkTransport.Now;
            return true;
        }

        public bool StartClient()
        {
            if (running || !Begin().StartClient())
            {
                return false;
            }
            DisconnectReason = null;
            running = true;
            return true;
        }

        NetworkTransport Begin()
        {
            CustomMessagingManager = new CustomMessagingManager(this);
            LocalClientId = 0;
            synced = false;
            return transport = NetworkConfig.NetworkTransport;
        }

        /// <summary>Done in the next Update: until then ShutdownInProgress holds.</summary>
        public void Shutdown(bool discardMessageQueue = false) => ShutdownInProgress = running;

        /// <summary>
        /// On a client this stub does nothing, whereas Netcode throws a NotServerException. Only
        /// ids held in clients are removed, so the server's own id 0 is ignored here as well.
        /// </summary>
        public void DisconnectClient(ulong clientId, string reason)
        {
            if (IsServer && clients.Remove(clientId))
            {
                clientIds.Remove(clientId);
                TurnAway(clientId, reason);
                OnClientDisconnectCallback?.Invoke(clientId);
            }
        }

        void TurnAway(ulong id, string reason)
        {
            Send(id, Message(Kind.Reason, writer => Write(writer, reason)));
            transport.DisconnectRemoteClient(id);
        }

        internal void Send(ulong id, byte[] message) => transport?.Send(id, message);

        void Awake() => Singleton = this;

        void OnDestroy()
        {
            Stop();
            if (Singleton == this)
            {
                Singleton = null;
            }
        }

        void Update()
        {
            if (ShutdownInProgress)
            {
                Stop();
            }
            if (!running)
            {
                return;
            }
            while (!ShutdownInProgress && transport.Poll(out var id, out var message, out var received))
            {
                Receive(id, message, received);
            }
            foreach (var (id, response) in pending.ToArray())
            {
                if (!response.Pending)
                {
                    pending.Remove((id, response));
                    Decide(id, response);
                }
            }
            if (IsServer && NetworkTransport.Now >= nextSync)
            {
                nextSync = NetworkTransport.Now + SyncInterval;
                var clock = Message(Kind.Time, writer => writer.WriteValueSafe(ServerTime.Time));
                foreach (var id in clientIds)
                {
                    Send(id, clock);
                }
            }
        }

        void Stop()
        {
            transport?.Shutdown();
            running = IsServer = IsConnectedClient = ShutdownInProgress = false;
            clients.Clear();
            clientIds.Clear();
            pending.Clear();
        }

        // A message is null when the connection is gone, empty when it is made.
        void Receive(ulong id, byte[] message, double received)
        {
            if (message == null)
            {
                Lost(id);
                return;
            }
            if (message.Length == 0)
            {
                if (!IsServer)
                {
                    Send(0, Message(Kind.Request, writer => writer.WriteBytesSafe(NetworkConfig.ConnectionData ?? Array.Empty<byte>())));
                }
                return;
            }
            using var reader = new FastBufferReader(message, Allocator.Temp);
            reader.ReadValueSafe(out byte kind);
            switch ((Kind)kind)
            {
                case Kind.Request when IsServer && !clients.ContainsKey(id) && !pending.Exists(p => p.id == id):
                    var request = new ConnectionApprovalRequest { Payload = message[1..], ClientNetworkId = id };
                    var response = new ConnectionApprovalResponse { Approved = !NetworkConfig.ConnectionApproval };
                    if (NetworkConfig.ConnectionApproval)
                    {
                        ConnectionApprovalCallback?.Invoke(request, response);
                    }
                    pending.Add((id, response));
                    break;

                case Kind.Approved when !IsServer:
                    reader.ReadValueSafe(out ulong you);
                    LocalClientId = you;
                    Sync(reader, received);
                    IsConnectedClient = true;
                    OnClientConnectedCallback?.Invoke(you);
                    break;

                case Kind.Reason when !IsServer:
                    DisconnectReason = ReadString(reader);
                    break;

                case Kind.Time when IsConnectedClient:
                    Sync(reader, received);
                    break;

                case Kind.Named when IsServer ? clients.ContainsKey(id) : IsConnectedClient:
                    CustomMessagingManager.Receive(id, message, reader);
                    break;
            }
        }

        void Decide(ulong id, ConnectionApprovalResponse response)
        {
            if (!response.Approved)
            {
                TurnAway(id, response.Reason);
                return;
            }
            clients[id] = new NetworkClient();
            clientIds.Add(id);
            Send(id, Message(Kind.Approved, writer =>
            {
                writer.WriteValueSafe(id);
                writer.WriteValueSafe(ServerTime.Time);
            }));
            OnClientConnectedCallback?.Invoke(id);
        }

        // The server's clock as sent, plus half the round trip, when it came: taken at once the first time, then eased towards.
        void Sync(FastBufferReader reader, double received)
        {
            reader.ReadValueSafe(out double time);
            var estimate = received - time - transport.Rtt(0) / 2;
            origin = synced ? origin + (estimate - origin) * 0.1 : estimate;
            synced = true;
        }

        void Lost(ulong id)
        {
            if (!IsServer)
            {
                IsConnectedClient = false;
                OnClientDisconnectCallback?.Invoke(LocalClientId);
                Shutdown();
            }
            else if (clients.Remove(id) | pending.RemoveAll(p => p.id == id) > 0)
            {
                clientIds.Remove(id);
                OnClientDisconnectCallback?.Invoke(id);
            }
        }

        internal static byte[] Message(Kind kind, Action<FastBufferWriter> fields)
        {
            using var writer = new FastBufferWriter(64, Allocator.Temp, int.MaxValue);
            writer.WriteValueSafe((byte)kind);
            fields(writer);
            return writer.ToArray();
        }

        internal static void Write(FastBufferWriter writer, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text ?? "");
            writer.WriteValueSafe(bytes.Length);
            writer.WriteBytesSafe(bytes);
        }

        internal static string ReadString(FastBufferReader reader)
        {
            reader.ReadValueSafe(out int length);
            var bytes = new byte[length];
            reader.ReadBytesSafe(ref bytes, length);
            return Encoding.UTF8.GetString(bytes);
        }

        public partial struct ConnectionApprovalRequest
        {
            public byte[] Payload;
            public ulong ClientNetworkId;
        }
        public partial class ConnectionApprovalResponse
        {
            public bool Approved;
            /// <summary>
            /// This stub never reads CreatePlayerObject, so approval spawns nothing. Netcode spawns
            /// the configured player prefab for the client when it is true.
            /// </summary>
            public bool CreatePlayerObject;
            public bool Pending;
            public string Reason;
        }
    }
    public partial struct NetworkTime
    {
        internal NetworkTime(double time) => Time = time;
        public double Time { get; }
    }
}
