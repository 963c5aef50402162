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

    public readonly struct NetworkTime { public NetworkTime(double time) => Time = time; public double Time { get; } }

    public class NetworkConfig { public NetworkTransport NetworkTransport; }
    public abstract class NetworkTransport : MonoBehaviour { }
    public class NetworkObject : MonoBehaviour { }

    // Both are structs over a shared buffer, as in Netcode: copies share data and position.
    internal sealed class Buf { public byte[] Data; public int Pos, Max; }

    public struct FastBufferWriter : IDisposable
    {
        private readonly Buf b;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) => b = new Buf { Data = new byte[size], Max = Math.Max(size, maxSize) };
        public int Length => b?.Pos ?? 0;
        internal byte[] Raw => b.Data;

        // May replace b.Data, so callers read it after. A disposed buffer fails here.
        private int Take(int n)
        {
            if (n < 0 || b.Pos + (long)n > b.Max) throw new OverflowException("Writing past the end of the buffer");
            if (b.Pos + n > b.Data.Length) Array.Resize(ref b.Data, (int)Math.Min(b.Max, Math.Max(b.Pos + n, b.Data.Length * 2L)));
            return (b.Pos += n) - n;
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            int at = Take(Unsafe.SizeOf<T>());
            MemoryMarshal.Write(b.Data.AsSpan(at), in value);
        }

        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            int at = Take(4 + s.Length * (oneByteChars ? 1 : 2)) + 4;
            MemoryMarshal.Write(b.Data.AsSpan(at - 4), s.Length);
            if (!oneByteChars) MemoryMarshal.AsBytes(s.AsSpan()).CopyTo(b.Data.AsSpan(at));
            else for (int i = 0; i < s.Length; i++) b.Data[at + i] = (byte)s[i];
        }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            int at = Take(size = size < 0 ? value.Length - offset : size);
            Buffer.BlockCopy(value, offset, b.Data, at, size);
        }

        public byte[] ToArray() => b.Data.AsSpan(0, Length).ToArray();
        public void Dispose() { if (b != null) b.Data = null; }
    }

    public struct FastBufferReader : IDisposable
    {
        private readonly Buf b;

        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
            : this(buffer.AsSpan(offset, length < 0 ? buffer.Length - offset : length).ToArray(), 0) { }
        internal FastBufferReader(byte[] data, int position) => b = new Buf { Data = data, Pos = position }; // no copy

        private int Take(long n)
        {
            if (n < 0 || b.Pos + n > b.Data.Length) throw new OverflowException("Reading past the end of the buffer");
            return (b.Pos += (int)n) - (int)n;
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged => value = MemoryMarshal.Read<T>(b.Data.AsSpan(Take(Unsafe.SizeOf<T>())));

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out uint n);
            long size = n * (oneByteChars ? 1L : 2L);
            var span = b.Data.AsSpan(Take(size), (int)size);
            s = oneByteChars ? Encoding.Latin1.GetString(span) : new string(MemoryMarshal.Cast<byte, char>(span));
        }

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0) => Buffer.BlockCopy(b.Data, Take(size), value, offset, size);
        public void Dispose() { if (b != null) b.Data = null; }
    }

    // One per session; it also holds the session's sockets, clock and inbox.
    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        // Frame: int length, byte kind, then Hello, Welcome, Ready: ulong client id, double clock; Named: string name, payload.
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

        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            SendNamedMessage(name, new[] { clientId }, messageStream, networkDelivery);

        // Every delivery is reliable and ordered: one TCP stream per client. Clients that have gone are skipped.
        public void SendNamedMessage(string name, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            // As in Netcode: a host skips itself, a client may only send to the server.
            if (!nm.IsServer && (clientIds.Count != 1 || clientIds[0] != NetworkManager.ServerClientId))
                throw new ArgumentException("Clients may only send messages to ServerClientId");
            var f = Frame(Named, name.Length * 2 + messageStream.Length);
            f.WriteValueSafe(name);
            f.WriteBytesSafe(messageStream.Raw, messageStream.Length);
            foreach (ulong id in clientIds)
                if ((!nm.IsServer || id != NetworkManager.ServerClientId) && conns.TryGetValue(id, out Conn c)) c.Send(f);
        }

        private static FastBufferWriter Frame(byte kind, int size)
        {
            var f = new FastBufferWriter(size + 5, Allocator.Temp, int.MaxValue);
            f.WriteValueSafe(0); // the length, set by Conn.Send
            f.WriteValueSafe(kind);
            return f;
        }

        private static FastBufferWriter Control(byte kind, ulong id, double time)
        {
            var f = Frame(kind, 16);
            f.WriteValueSafe(id);
            f.WriteValueSafe(time);
            return f;
        }

        private void Post(Action a) { if (!closed) Inbox.Enqueue(a); }

        private void Receive(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out string name);
            Post(() => { if (handlers.TryGetValue(name, out var h)) h(sender, r); });
        }

        // Close() may have run before it was in the table.
        private void Track(ulong id, Conn c) { if ((conns[id] = c) != null && closed) c.Close(); }

        private static void Run(Action a) => new Thread(() => { try { a(); } catch (Exception) { } }) { IsBackground = true, Name = "Netcode" }.Start();

        internal void Listen(IPAddress address, int port)
        {
            listener = new TcpListener(address, port);
            listener.Start();
            Run(() => { while (true) { Socket s = listener.AcceptSocket(); Run(() => Serve(new Conn(s))); } });
        }

        private void Serve(Conn c)
        {
            ulong id = 0;
            bool joined = false;
            try
            {
                while (true)
                {
                    byte kind = c.Read(out var r);
                    if (kind == Named && joined) Receive(id, r);
                    else if (kind == Hello && !joined) c.Send(Control(Welcome, id = id != 0 ? id : (ulong)Interlocked.Increment(ref lastId), Now));
                    else if (kind == Ready && id != 0 && !joined) { joined = true; Track(id, c); Post(() => nm.Clients.Add(id)); }
                    else return;
                }
            }
            finally
            {
                c.Close(); // ended by the client, a failed send, Shutdown or garbage
                if (joined && conns.TryRemove(id, out _)) Post(() => nm.Lost(id));
            }
        }

        internal void Connect(IPAddress address, int port) => Run(() =>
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
                    double t0 = clock.Elapsed.TotalSeconds;
                    c.Send(Control(Hello, 0, t0));
                    byte kind = c.Read(out var r);
                    double t1 = clock.Elapsed.TotalSeconds;
                    r.ReadValueSafe(out id);
                    r.ReadValueSafe(out double host);
                    if (kind != Welcome) return;
                    if (t1 - t0 < best) (best, offset) = (t1 - t0, host + (t1 - t0) / 2 - t1);
                }
                c.Send(Control(Ready, id, 0));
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
        });

        internal void Close()
        {
            closed = true;
            listener?.Stop();
            foreach (Conn c in conns.Values) c.Close();
        }

        // Frames are a 4-byte length and the rest. A failed send closes it; its reader thread then reports that.
        private sealed class Conn
        {
            private readonly Socket s;
            private readonly NetworkStream st;
            private int shut;

            // A peer that stops reading is cut off rather than hanging the game.
            public Conn(Socket socket) => st = new NetworkStream(s = socket) { WriteTimeout = 15000 };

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
                    try { if (Volatile.Read(ref shut) == 0) st.Write(f.Raw, 0, f.Length); }
                    catch (Exception) { Close(); }
            }

            public void Close()
            {
                if (Interlocked.Exchange(ref shut, 1) == 0) try { s.Shutdown(SocketShutdown.Both); s.Close(); } catch (Exception) { }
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
        public event Action<ulong> OnClientDisconnectCallback;

        public IReadOnlyList<ulong> ConnectedClientsIds => IsServer ? Clients : throw new InvalidOperationException("ConnectedClientsIds is only for the server");

        // Host: seconds since StartHost. Client: its estimate of the host's, from the handshake.
        public NetworkTime ServerTime => new(CustomMessagingManager?.Now ?? 0d);

        private void Awake() => Singleton = this;
        private void OnDestroy() { Shutdown(); if (Singleton == this) Singleton = null; }

        private void Update()
        {
            CustomMessagingManager s = CustomMessagingManager;
            while (s != null && s == CustomMessagingManager && s.Inbox.TryDequeue(out Action a))
                try { a(); }
                catch (Exception e) { Console.Error.WriteLine("[Netcode] " + e); } // as in Netcode, only logged
        }

        public bool StartHost() => Start(true);
        public bool StartClient() => Start(false);

        private bool Start(bool host)
        {
            if (IsListening) return false;
            // The transport is the one on this object, added if need be (it may be added after this).
            var t = (UnityTransport)(NetworkConfig.NetworkTransport ??= GetComponent<UnityTransport>() ?? gameObject.AddComponent<UnityTransport>());
            var s = new CustomMessagingManager(this);
            try
            {
                var address = IPAddress.Parse(t.ConnectionData.Address);
                if (host) s.Listen(address, t.ConnectionData.Port);
                else s.Connect(address, t.ConnectionData.Port);
            }
            catch (Exception e) { Console.Error.WriteLine("[Netcode] couldn't start: " + e.Message); s.Close(); return false; }
            CustomMessagingManager = s;
            IsServer = IsConnectedClient = host;
            LocalClientId = ServerClientId;
            if (host) Clients.Add(ServerClientId);
            return true;
        }

        public void Shutdown()
        {
            if (!IsListening) return;
            CustomMessagingManager.Close();
            CustomMessagingManager = null;
            IsServer = IsConnectedClient = false;
            LocalClientId = 0;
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
