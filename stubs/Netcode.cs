// Stand-in for Unity Netcode for GameObjects and its UnityTransport, with only what LethalTV uses: host and
// clients are processes joined over TCP. Socket threads queue; NetworkManager.Update handles on the main thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Unity.Collections;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    /// <summary>
    /// Holds only a time in seconds, whereas Netcode's NetworkTime is built from a tick rate as
    /// well and also exposes ticks.
    /// </summary>
    public readonly struct NetworkTime { public NetworkTime(double time) => Time = time; public double Time { get; } }

    public class NetworkConfig { public NetworkTransport NetworkTransport; }
    public abstract class NetworkTransport : MonoBehaviour { }
    public class NetworkObject : MonoBehaviour { }

    // Writer and reader are structs over one of these, as in Netcode: copies share data and position.
    internal sealed class Buf
    {
        public byte[] Data;
        public int Pos, Max;

        // The next n bytes, growing Data up to Max. Disposed (Data null), it throws.
        public Span<byte> Take(long n)
        {
            if (n < 0 || Pos + n > Max) throw new OverflowException("Past the end of the buffer");
            if (Pos + n > Data.Length) Array.Resize(ref Data, (int)Math.Min(Max, Math.Max(Pos + n, Data.Length * 2L)));
            return Data.AsSpan((Pos += (int)n) - (int)n, (int)n);
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        private readonly Buf b;

        /// <summary>
        /// The allocator is ignored: the bytes live in a managed array that grows on demand up to
        /// maxSize, where Netcode takes native memory from the given allocator.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) => b = new Buf { Data = new byte[size], Max = Math.Max(size, maxSize) };
        public int Length => b?.Pos ?? 0;
        internal byte[] Raw => b.Data;

        public void WriteValueSafe<T>(in T value) where T : unmanaged => MemoryMarshal.Write(b.Take(Unsafe.SizeOf<T>()), in value);

        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            Span<byte> d = b.Take(4 + s.Length * (oneByteChars ? 1 : 2));
            MemoryMarshal.Write(d, s.Length);
            if (!oneByteChars) MemoryMarshal.AsBytes(s.AsSpan()).CopyTo(d[4..]);
            else for (int i = 0; i < s.Length; i++) d[4 + i] = (byte)s[i];
        }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            if (size < 0) size = value.Length - offset;
            value.AsSpan(offset, size).CopyTo(b.Take(size));
        }

        public byte[] ToArray() => b.Data.AsSpan(0, Length).ToArray();
        public void Dispose() { if (b != null) b.Data = null; }
    }

    /// <summary>
    /// Unlike Netcode's FastBufferReader, this one is not IDisposable and only wraps a managed
    /// array.
    /// </summary>
    public struct FastBufferReader
    {
        private readonly Buf b;

        internal FastBufferReader(byte[] data, int position) => b = new Buf { Data = data, Pos = position, Max = data.Length };
        public FastBufferReader(FastBufferWriter writer, Allocator allocator) : this(writer.ToArray(), 0) { }

        public void ReadValueSafe<T>(out T value) where T : unmanaged => value = MemoryMarshal.Read<T>(b.Take(Unsafe.SizeOf<T>()));

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out uint n);
            Span<byte> d = b.Take(n * (oneByteChars ? 1L : 2L));
            s = oneByteChars ? Encoding.Latin1.GetString(d) : new string(MemoryMarshal.Cast<byte, char>(d));
        }

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0) => b.Take(size).CopyTo(value.AsSpan(offset));
    }

    // One per session, with the session's sockets, clock and inbox.
    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        // Frame: int length, byte kind, then a name and payload, or a client id and a clock.
        private const byte Hello = 0, Welcome = 1, Ready = 2, Named = 3;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();
        private readonly ConcurrentDictionary<ulong, Conn> conns = new();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly NetworkManager nm;
        private TcpListener listener;
        private long lastId;
        private volatile bool closed;
        internal readonly ConcurrentQueue<Action> Inbox = new();
        internal double Offset;
        internal double Now => clock.Elapsed.TotalSeconds + Offset;

        internal CustomMessagingManager(NetworkManager owner) => nm = owner;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter message, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced) =>
            SendNamedMessage(name, new[] { clientId }, message, delivery);

        // All deliveries are reliable and ordered (TCP). Gone clients are skipped; as in Netcode, so is the host
        // itself, and a client may only send to the server.
        public void SendNamedMessage(string name, IReadOnlyList<ulong> clientIds, FastBufferWriter message, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            if (!nm.IsServer && (clientIds.Count != 1 || clientIds[0] != NetworkManager.ServerClientId))
                throw new ArgumentException("Clients may only send messages to ServerClientId");
            var f = Frame(Named, name.Length * 2 + message.Length);
            f.WriteValueSafe(name);
            f.WriteBytesSafe(message.Raw, message.Length);
            foreach (ulong id in clientIds)
                if ((!nm.IsServer || id != NetworkManager.ServerClientId) && conns.TryGetValue(id, out Conn c)) c.Send(f);
        }

        private static FastBufferWriter Frame(byte kind, int size = 16, ulong id = 0, double time = 0)
        {
            var f = new FastBufferWriter(size + 5, Allocator.Temp, int.MaxValue);
            f.WriteValueSafe(0); // the length, set by Conn.Send
            f.WriteValueSafe(kind);
            if (kind != Named) { f.WriteValueSafe(id); f.WriteValueSafe(time); }
            return f;
        }

        private void Post(Action a) { if (!closed) Inbox.Enqueue(a); }

        private void Receive(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out string name);
            Post(() => { if (handlers.TryGetValue(name, out var h)) h(sender, r); });
        }

        private void Track(ulong id, Conn c) { conns[id] = c; if (closed) c.Close(); } // in case Close() missed it

        private static void Run(Action a) => new Thread(() => { try { a(); } catch (Exception) { } }) { IsBackground = true }.Start();

        internal void Start(bool host, IPAddress address, int port)
        {
            if (!host) { Run(() => Connect(address, port)); return; }
            (listener = new TcpListener(address, port)).Start();
            Run(() => { while (true) { Socket s = listener.AcceptSocket(); Run(() => Serve(new Conn(s))); } });
        }

        private void Serve(Conn c)
        {
            ulong id = (ulong)Interlocked.Increment(ref lastId);
            bool joined = false;
            try
            {
                while (true)
                {
                    byte kind = c.Read(out var r);
                    if (kind == Named && joined) Receive(id, r);
                    else if (kind == Hello && !joined) c.Send(Frame(Welcome, 16, id, Now));
                    else if (kind == Ready && !joined) { joined = true; Track(id, c); Post(() => nm.Clients.Add(id)); }
                    else return;
                }
            }
            finally
            {
                c.Close(); // by the client, a failed send, Shutdown or garbage
                if (joined && conns.TryRemove(id, out _)) Post(() => nm.Lost(id));
            }
        }

        private void Connect(IPAddress address, int port)
        {
            var s = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            Conn c = null;
            try
            {
                s.Connect(address, port);
                c = new Conn(s);
                // A few time exchanges: the fastest round trip says most about the host's clock.
                double best = double.MaxValue, offset = 0;
                ulong id = 0;
                for (int i = 0; i < 5; i++)
                {
                    double t0 = Now; // Offset is still 0
                    c.Send(Frame(Hello, 16, 0, t0));
                    byte kind = c.Read(out var r);
                    double t1 = Now;
                    r.ReadValueSafe(out id);
                    r.ReadValueSafe(out double host);
                    if (kind != Welcome) return;
                    if (t1 - t0 < best) (best, offset) = (t1 - t0, host + (t1 - t0) / 2 - t1);
                }
                c.Send(Frame(Ready, 16, id));
                Track(NetworkManager.ServerClientId, c);
                Post(() => (Offset, nm.LocalClientId, nm.IsConnectedClient) = (offset, id, true));
                while (true)
                    if (c.Read(out var r) == Named) Receive(NetworkManager.ServerClientId, r);
            }
            finally
            {
                c?.Close();
                s.Dispose();
                Post(() => nm.Lost(nm.LocalClientId));
            }
        }

        internal void Close()
        {
            closed = true;
            listener?.Stop();
            foreach (Conn c in conns.Values) c.Close();
        }

        // A failed send closes it; its reader thread then reports that.
        private sealed class Conn
        {
            private readonly Socket s;
            private readonly NetworkStream st;
            private int shut;

            // A peer that stops reading is cut off rather than hanging the game.
            public Conn(Socket socket) { (s = socket).NoDelay = true; st = new NetworkStream(s) { WriteTimeout = 15000 }; }

            // Returns the frame's kind, and a reader for the rest.
            public byte Read(out FastBufferReader r)
            {
                var f = new byte[4];
                st.ReadExactly(f);
                int n = BitConverter.ToInt32(f);
                if (n < 1 || n > 1 << 28) throw new InvalidDataException("bad frame");
                st.ReadExactly(f = new byte[n]);
                r = new FastBufferReader(f, 1);
                return f[0];
            }

            public void Send(FastBufferWriter f)
            {
                BitConverter.TryWriteBytes(f.Raw, f.Length - 4);
                lock (this)
                    try { if (shut == 0) st.Write(f.Raw, 0, f.Length); }
                    catch (Exception) { Close(); }
            }

            public void Close()
            {
                if (Interlocked.Exchange(ref shut, 1) != 0) return;
                try { s.Shutdown(SocketShutdown.Both); } catch (Exception) { }
                s.Close();
            }
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        internal readonly List<ulong> Clients = new();

        public static NetworkManager Singleton { get; private set; }
        public NetworkConfig NetworkConfig = new();
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public bool IsListening => CustomMessagingManager != null;
        public bool IsServer { get; private set; }
        public bool IsHost => IsServer;
        public bool IsConnectedClient { get; internal set; }
        public bool ShutdownInProgress => false; // Shutdown() finishes at once here
        public ulong LocalClientId { get; internal set; }
        /// <summary>
        /// Only the disconnect event exists here; Netcode also raises OnClientConnectedCallback
        /// when a client joins, which has no counterpart in this stub.
        /// </summary>
        public event Action<ulong> OnClientDisconnectCallback;

        public IReadOnlyList<ulong> ConnectedClientsIds => IsServer ? Clients : throw new InvalidOperationException("Server only");

        // Host: seconds since StartHost. Client: its estimate of the host's, from the handshake.
        public NetworkTime ServerTime => new(CustomMessagingManager?.Now ?? 0d);

        private void Awake() => Singleton = this;
        private void OnDestroy() { Shutdown(); if (Singleton == this) Singleton = null; }

        /// <summary>
        /// Received messages, joins and losses run from this behaviour's Update, inside the frame's
        /// Update pass, whereas Netcode processes them in its own network update stage of the
        /// player loop.
        /// </summary>
        private void Update()
        {
            CustomMessagingManager s = CustomMessagingManager;
            while (s != null && s == CustomMessagingManager && s.Inbox.TryDequeue(out Action a))
                try { a(); }
                catch (Exception e) { Console.Error.WriteLine(e); } // as in Netcode, only logged
        }

        public bool StartHost() => Start(true);
        public bool StartClient() => Start(false);

        private bool Start(bool host)
        {
            if (IsListening) return false;
            // The transport on this object, which may have been added after this
            var t = (UnityTransport)(NetworkConfig.NetworkTransport ??= GetComponent<UnityTransport>() ?? gameObject.AddComponent<UnityTransport>());
            var s = new CustomMessagingManager(this);
            try { s.Start(host, IPAddress.Parse(t.ConnectionData.Address), t.ConnectionData.Port); }
            catch (Exception e) { Console.Error.WriteLine("Netcode couldn't start: " + e.Message); s.Close(); return false; }
            CustomMessagingManager = s;
            IsServer = IsConnectedClient = host;
            if (host) Clients.Add(ServerClientId);
            return true;
        }

        public void Shutdown()
        {
            CustomMessagingManager?.Close();
            (CustomMessagingManager, IsServer, IsConnectedClient, LocalClientId) = (null, false, false, 0);
            Clients.Clear();
        }

        // On the host, a client's connection ended; on a client, the host's did, and so the session.
        internal void Lost(ulong id)
        {
            if (IsServer && !Clients.Remove(id)) return;
            if (!IsServer) Shutdown();
            OnClientDisconnectCallback?.Invoke(id);
        }
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : NetworkTransport
    {
        public struct ConnectionAddressData { public string Address; public ushort Port; }

        public ConnectionAddressData ConnectionData = new() { Address = "127.0.0.1", Port = 7777 };
        public int MaxPayloadSize { get; set; } = 6144; // LethalTV sizes its chunks by it; not enforced here

        public void SetConnectionData(string ipv4Address, ushort port) => ConnectionData = new() { Address = ipv4Address, Port = port };
    }
}
