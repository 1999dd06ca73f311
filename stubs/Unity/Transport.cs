// Stand-in for Unity's Netcode transports (NetworkTransport and the UTP package's UnityTransport): one TCP connection per client,
// each frame an int32 little-endian length and then a kind byte. Both deliveries go reliably. Reading runs on background threads
// and hands messages to NetworkManager through a queue; the two ends ping each other to measure the round trip.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Unity.Netcode
{
    public abstract partial class NetworkTransport : MonoBehaviour
    {
        public abstract ulong GetCurrentRtt(ulong clientId);

        /// <summary>Seconds on this machine's steady clock.</summary>
        internal static double Now => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

        internal abstract bool StartServer();
        internal abstract bool StartClient();
        internal abstract void Send(ulong clientId, byte[] message);

        /// <summary>The next message from a connection, and when it came: null once the connection is gone, empty when it is made.</summary>
        internal abstract bool Poll(out ulong clientId, out byte[] message, out double received);

        /// <summary>Round trip to the connection, in seconds.</summary>
        internal abstract double Rtt(ulong clientId);

        /// <summary>Ends the connection once what was sent has gone out.</summary>
        internal abstract void DisconnectRemoteClient(ulong clientId);
        internal abstract void Shutdown();
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public partial class UnityTransport : NetworkTransport
    {
        const byte Data = 0, Ping = 1, Pong = 2;
        const double PingInterval = 0.5;

        string address = "127.0.0.1";
        ushort port = 7777;
        string listenAddress;
        Session session;
        double nextPing;

        public int MaxPayloadSize { get; set; } = 6144;

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            address = ipv4Address;
            this.port = port;
            this.listenAddress = listenAddress;
        }

        public override ulong GetCurrentRtt(ulong clientId) => (ulong)Math.Round(Rtt(clientId) * 1000);

        internal override double Rtt(ulong clientId) => session != null && session.Links.TryGetValue(clientId, out var link) ? link.Rtt : 0;

        // The server's clients are numbered from 1, as they come.
        internal override bool StartServer()
        {
            var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                listener.Bind(new IPEndPoint(IPAddress.Parse(listenAddress ?? address), port));
                listener.Listen();
            }
            catch (SocketException)
            {
                listener.Close();
                return false;
            }
            var current = session = new Session { Socket = listener };
            Run(() =>
            {
                for (ulong next = 1; ; next++)
                {
                    var (id, socket) = (next, listener.Accept());
                    Run(() => current.Serve(id, socket));
                }
            });
            return true;
        }

        // To the client the server is connection 0.
        internal override bool StartClient()
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            var current = session = new Session { Socket = socket };
            Run(() =>
            {
                try
                {
                    socket.Connect(IPAddress.Parse(address), port);
                }
                catch (Exception)
                {
                    current.Events.Enqueue((0, null, Now));
                    return;
                }
                current.Serve(0, socket);
            });
            return true;
        }

        internal override void Send(ulong clientId, byte[] message)
        {
            if (message.Length > MaxPayloadSize)
            {
                Debug.LogError($"[transport] a message of {message.Length} bytes is over MaxPayloadSize ({MaxPayloadSize})");
            }
            else if (session != null && session.Links.TryGetValue(clientId, out var link))
            {
                link.Write(Data, message);
            }
        }

        internal override bool Poll(out ulong clientId, out byte[] message, out double received)
        {
            if (Now >= nextPing)
            {
                nextPing = Now + PingInterval;
                foreach (var link in session.Links.Values)
                {
                    link.Write(Ping, BitConverter.GetBytes(Now));
                }
            }
            var got = session.Events.TryDequeue(out var next);
            (clientId, message, received) = next;
            return got;
        }

        internal override void DisconnectRemoteClient(ulong clientId)
        {
            if (session.Links.TryGetValue(clientId, out var link))
            {
                try
                {
                    link.Socket.Shutdown(SocketShutdown.Send);
                }
                catch (Exception)
                {
                    // Gone already.
                }
            }
        }

        internal override void Shutdown()
        {
            session?.Stop();
            session = null;
        }

        static void Run(Action work)
        {
            new Thread(() =>
            {
                try
                {
                    work();
                }
                catch (Exception)
                {
                    // The socket was closed under it: the session is over.
                }
            }) { IsBackground = true }.Start();
        }

        // One start of the transport: what its threads hand over, and its connections. Threads of an earlier start keep to theirs.
        sealed class Session
        {
            public readonly ConcurrentQueue<(ulong, byte[], double)> Events = new ConcurrentQueue<(ulong, byte[], double)>();
            public readonly ConcurrentDictionary<ulong, Link> Links = new ConcurrentDictionary<ulong, Link>();
            public Socket Socket;
            volatile bool stopped;

            // A connection's own thread: it tells of the connection, pings at once, then reads until it is closed.
            public void Serve(ulong id, Socket socket)
            {
                var link = new Link { Id = id, Socket = socket };
                Links[id] = link;
                if (stopped)
                {
                    socket.Close();
                }
                Events.Enqueue((id, Array.Empty<byte>(), Now));
                try
                {
                    socket.NoDelay = true;
                    link.Stream = new NetworkStream(socket, true);
                    link.Write(Ping, BitConverter.GetBytes(Now));
                    var head = new byte[4];
                    while (true)
                    {
                        link.Stream.ReadExactly(head);
                        var frame = new byte[BinaryPrimitives.ReadInt32LittleEndian(head)];
                        link.Stream.ReadExactly(frame);
                        if (frame[0] == Ping)
                        {
                            link.Write(Pong, frame[1..]);
                        }
                        else if (frame[0] == Pong)
                        {
                            link.Rtt = Now - BitConverter.ToDouble(frame, 1);
                        }
                        else
                        {
                            Events.Enqueue((link.Id, frame[1..], Now));
                        }
                    }
                }
                catch (Exception)
                {
                    // Closed, by either end.
                }
                link.Socket.Close();
                Links.TryRemove(link.Id, out _);
                Events.Enqueue((link.Id, null, Now));
            }

            public void Stop()
            {
                stopped = true;
                Socket.Close();
                foreach (var link in Links.Values)
                {
                    link.Socket.Close();
                }
            }
        }

        sealed class Link
        {
            public ulong Id;
            public Socket Socket;
            public NetworkStream Stream;
            public double Rtt;

            public void Write(byte kind, byte[] body)
            {
                var frame = new byte[5 + body.Length];
                BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length + 1);
                frame[4] = kind;
                body.CopyTo(frame, 5);
                try
                {
                    lock (this)
                    {
                        Stream.Write(frame);
                    }
                }
                catch (Exception)
                {
                    // The connection is going; its reader reports it.
                }
            }
        }
    }
}
