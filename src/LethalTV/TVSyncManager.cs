/*
 * Keeps one video channel in step across a Netcode session and streams the video bytes from the
 * host to clients that ask for them. The host owns the playlist, the current index and the clip
 * start time, and sends them to clients, which copy them and play the same clip at the same
 * offset. Each frame, Update first follows the game's network session. The host then advances the
 * timeline and sends queued blocks to each viewer inside a per-client window, while a client works
 * out the byte range around its play position and requests the blocks it lacks. Named messages
 * carry all traffic: Hello, Manifest and State set up the channel; IndexRequest and Index fetch a
 * video's byte layout; Want, Data and Ack drive the transfer. Remote-key input and the on-screen
 * HUD sit on top of the shared state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LethalTV
{

    /// <summary>
    /// Awake stores the single instance in Instance. That one object acts as host or client
    /// depending on the session it finds, so most methods return early when called on the wrong
    /// side.
    /// </summary>
    internal sealed class TVSyncManager : MonoBehaviour
    {
        // ---- Messages ----------------------------------------------------

        private const string MsgHello = "LethalTV2.Hello";                // client -> host: I'm here
        private const string MsgManifest = "LethalTV2.Manifest";          // host -> client: the playlist
        private const string MsgState = "LethalTV2.State";                // host -> client: which video is on and where it is
        private const string MsgCommand = "LethalTV2.Command";            // client -> host: remote buttons
        /// <summary>
        /// Carries a video id. The host answers with MsgIndex only when it has a layout for that
        /// id, so the client repeats the request on its own timer.
        /// </summary>
        private const string MsgIndexRequest = "LethalTV2.IndexRequest";  // client -> host
        private const string MsgIndex = "LethalTV2.Index";                // host -> client: video layout
        private const string MsgWant = "LethalTV2.Want";                  // client -> host: blocks I need
        private const string MsgData = "LethalTV2.Data";                  // host -> client: one block
        private const string MsgAck = "LethalTV2.Ack";                    // client -> host: I have this much
        /// <summary>
        /// Every message uses this one reliable, sequenced channel. A Manifest sent before a State
        /// to the same client therefore arrives first.
        /// </summary>
        private const NetworkDelivery Delivery = NetworkDelivery.ReliableFragmentedSequenced;
        /// <summary>
        /// Each FastBufferWriter may grow up to this size, and OnData rejects any chunk length
        /// above it.
        /// </summary>
        private const int MaxMessageSize = 1024 * 1024;
        /// <summary>
        /// A manifest that claims more entries than this is rejected whole, before anything is read
        /// into the playlist.
        /// </summary>
        private const int MaxPlaylist = 2000;           // far more than any real folder
        /// <summary>
        /// Caps both the run count in one Want message and the number of blocks one viewer can have
        /// queued.
        /// </summary>
        private const int MaxQueuedBlocks = 4096;

        /// <summary>
        /// PumpStream forgets a requested block after this many seconds so it can be asked for
        /// again. If no data has arrived for this long, it forgets every request at once.
        /// </summary>
        private const float AskTimeout = 8f;            // a request older than this is repeated

        /// <summary>
        /// EndSession unregisters exactly these names, so this list has to match the handlers
        /// registered in BeginSession.
        /// </summary>
        private static readonly string[] AllMessages =
        {
            MsgHello, MsgManifest, MsgState, MsgCommand, MsgIndexRequest, MsgIndex, MsgWant, MsgData, MsgAck
        };

        /// <summary>
        /// The send helpers create and dispose the writer themselves; the lambda given here only
        /// fills in the payload.
        /// </summary>
        private delegate void Writer(ref FastBufferWriter w);

        // ---- Session and playlist ----------------------------------------

        private NetworkManager net;
        /// <summary>
        /// Being non-null is what InSession means. TrackSession compares it with the game's current
        /// manager to spot a new session.
        /// </summary>
        private CustomMessagingManager messaging;
        private bool isServer;
        /// <summary>
        /// On the host this comes from config at session start. On a client it is copied from each
        /// manifest, and it only gates Next and Previous.
        /// </summary>
        private bool clientControlAllowed = true;
        /// <summary>
        /// Clients replace this list whole from the manifest and keep invalid entries. Positions
        /// must therefore line up with the host's list, because State carries only an index.
        /// </summary>
        public readonly List<VideoEntry> Playlist = new List<VideoEntry>();
        /// <summary>
        /// A client counts as active only after a manifest arrives, so an empty or stale list is
        /// never played before that.
        /// </summary>
        private bool manifestReceived;

        public static TVSyncManager Instance { get; private set; }
        /// <summary>
        /// Index into Playlist. It is checked against the count wherever it is read, because the
        /// list can be replaced under it.
        /// </summary>
        public int CurrentIndex { get; private set; }
        /// <summary>
        /// Measured on the shared server clock (Now), so host and clients work out the same play
        /// offset from it.
        /// </summary>
        public double ClipStart { get; private set; }
        /// <summary>
        /// The host increases this on every timeline change. Clients compare it so that restarting
        /// the same index still counts as a change.
        /// </summary>
        public int Seq { get; private set; }
        public bool InSession => messaging != null;
        public bool IsHost => InSession && isServer;
        /// <summary>
        /// The host needs only a non-empty playlist. A client also needs the manifest to have
        /// arrived.
        /// </summary>
        public bool CustomActive => InSession && Playlist.Count > 0 && (isServer || manifestReceived);

        public VideoEntry CurrentEntry
        {
            get
            {
                // Returns null for an index outside the list, for example when a new, shorter
                // manifest arrives before the State that goes with it.
                if (!CustomActive || CurrentIndex < 0 || CurrentIndex >= Playlist.Count) return null;
                return Playlist[CurrentIndex];
            }
        }

        /// <summary>
        /// Netcode's server time, so every peer measures clip offsets on one clock. It is 0 outside
        /// a session.
        /// </summary>
        public double Now => net != null ? net.ServerTime.Time : 0d;
        /// <summary>
        /// Clamped so that a ClipStart slightly ahead of this peer's server-time estimate reads as
        /// 0 rather than a negative offset.
        /// </summary>
        public double Elapsed => Math.Max(0d, Now - ClipStart);
        /// <summary>
        /// Set from outside. When false, PumpStream tells the host to drop this client's queue but
        /// keeps the buffered data.
        /// </summary>
        public bool Watching { get; set; }

        // ---- Host side: who we're streaming to ----------------------------

        private sealed class Viewer
        {
            /// <summary>
            /// The video this client asked for. A Want for a different id replaces the whole
            /// Viewer.
            /// </summary>
            public VideoEntry Entry;
            /// <summary>
            /// Opened in OnWant and disposed by CloseViewer or EndSession.
            /// </summary>
            public FileStream File;

            /// <summary>
            /// Queue keeps the send order and Queued holds the same block numbers for fast
            /// duplicate checks. The two are always changed together.
            /// </summary>
            public readonly LinkedList<int> Queue = new LinkedList<int>();
            public readonly HashSet<int> Queued = new HashSet<int>();

            /// <summary>Block currently being sent, or -1 for none.</summary>
            public int Block = -1;
            /// <summary>
            /// Bytes of Block already sent. A block goes out in chunk-sized pieces until this
            /// reaches the block's length.
            /// </summary>
            public int BlockSent;
            /// <summary>
            /// Chunks sent but not yet acknowledged, oldest first. Because sequence numbers only
            /// increase, OnAck can pop from the front.
            /// </summary>
            public readonly Queue<Sent> InFlight = new Queue<Sent>();
            /// <summary>
            /// Sum of the Bytes of the chunks in InFlight. PumpViewers stops sending to this viewer
            /// once it reaches Window.
            /// </summary>
            public long InFlightBytes;
            /// <summary>
            /// Wraps around as a uint. OnAck compares sequence numbers through a signed difference,
            /// so the wrap does no harm.
            /// </summary>
            public uint NextSeq;

            // The window and these timestamps are about how fast the pipe to THIS client is, so
            // they have to be per client: with one shared value, whichever of two clients last
            // reported would overwrite the other's window and the first one would stall.
            public int Window;
            /// <summary>
            /// Time of the last ack that moved data out of InFlight. After 5 s without one,
            /// PumpViewers resets the window.
            /// </summary>
            public float LastAck;
            /// <summary>
            /// Start of the current 60-second bucket of round-trip samples.
            /// </summary>
            public float MinuteStarted;
            /// <summary>
            /// Smallest round trip in the current bucket. It starts at MaxValue so the first sample
            /// sets it.
            /// </summary>
            public float MinRttThisMinute = float.MaxValue;
            public float MinRttLastMinute = float.MaxValue;
            /// <summary>
            /// When the window was last cut, so it is cut at most once per round trip.
            /// </summary>
            public float LastCut;
            public float LastRtt;
            /// <summary>
            /// The smallest round trip over the last one to two minutes. A round trip above this
            /// counts as data queuing on the path.
            /// </summary>
            public float BaseRtt => Math.Min(MinRttThisMinute, MinRttLastMinute);

            /// <summary>
            /// BytesSent, ReportedBytes and LastReport only feed the debug rate log every 2 s.
            /// </summary>
            public long BytesSent;
            public long ReportedBytes;
            public float LastReport;
        }

        /// <summary>
        /// One chunk in flight: its sequence number, its size for the byte count, and its send time
        /// for the round trip.
        /// </summary>
        private struct Sent
        {
            public uint Seq;
            public int Bytes;
            public float Time;
        }

        /// <summary>
        /// Keyed by Netcode client id. At most one open file per client.
        /// </summary>
        private readonly Dictionary<ulong, Viewer> viewers = new Dictionary<ulong, Viewer>();
        /// <summary>
        /// Time of each client's last accepted command. Commands closer together than 0.2 s are
        /// dropped.
        /// </summary>
        private readonly Dictionary<ulong, float> lastCommandTime = new Dictionary<ulong, float>();

        /// <summary>
        /// Extra round-trip time, in seconds, allowed above the base before the window shrinks: 50
        /// ms.
        /// </summary>
        private const float TargetQueueDelay = 0.05f;
        /// <summary>
        /// Byte budget shared by all viewers that refills with frame time. It can go below zero
        /// after a large chunk, and then sending waits for it to refill.
        /// </summary>
        private float uploadAllowance;

        /// <summary>
        /// These defaults apply only until ConfigureTransfer sets values for the active transport.
        /// </summary>
        private int chunkSize = 16384;
        private int maxWindow = 262144;
        private int maxOutstandingBlocks = 32;
        /// <summary>
        /// Holds one chunk read from disk. It is reused for every send, which works because Send
        /// writes it out before the next read.
        /// </summary>
        private byte[] sendBuffer = new byte[16384];

        // ---- Client side --------------------------------------------------

        private ClientStream stream;
        /// <summary>
        /// Client-side state for the single video currently being fetched. It is replaced whenever
        /// the channel changes.
        /// </summary>
        private sealed class ClientStream
        {
            public VideoEntry Entry;
            public StreamBuffer Buffer;
            public Mp4Index Index;

            /// <summary>
            /// True while the host holds a queue for this client. When false, the next Want must
            /// carry reset.
            /// </summary>
            public bool HostQueueActive;
            public float LastData;
            /// <summary>
            /// LastDrop limits buffer trimming to once a second.
            /// </summary>
            public float LastDrop;
            public long BytesReceived;
            public long ReportedBytes;
            public float LastReport;
            /// <summary>
            /// Starts far in the past so the first index request goes out at once.
            /// </summary>
            public float IndexAsked = -999f;
            /// <summary>
            /// Block number mapped to the time it was requested. It limits outstanding requests and
            /// lets old ones time out.
            /// </summary>
            public readonly Dictionary<int, float> Asked = new Dictionary<int, float>();
            /// <summary>
            /// The byte window of the last request. A new window that lies wholly outside it means
            /// a jump, so the host queue is reset.
            /// </summary>
            public long WindowFrom = -1L;
            public long WindowTo = -1L;
        }

        /// <summary>
        /// Layouts by video id, so coming back to a video skips the index request. It is cleared
        /// whole once it holds 16.
        /// </summary>
        private readonly Dictionary<string, Mp4Index> indexCache = new Dictionary<string, Mp4Index>();
        /// <summary>
        /// Grows to the largest chunk received and is reused after that.
        /// </summary>
        private byte[] recvBuffer = new byte[65536];
        /// <summary>
        /// Client-wide time of the last Want. Non-reset requests go out at most every 0.1 s.
        /// </summary>
        private float lastWant;

        // ---- HUD ------------------------------------------------------------

        private float hudUntil;
        /// <summary>
        /// Optional first HUD line, such as "TV on", shown with the status lines.
        /// </summary>
        private string hudNote;
        /// <summary>
        /// Created lazily in OnGUI, because GUI.skin can only be read during OnGUI.
        /// </summary>
        private GUIStyle hudStyle;
        private GUIStyle hudShadowStyle;

        /// <summary>
        /// Instance is set before the library scan starts, so anything woken by the scan already
        /// finds this object.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            VideoLibrary.DeleteOldDownloads();
            // The host rebuilds and rebroadcasts its playlist through this event; OnLibraryChanged
            // does nothing outside hosting.
            VideoLibrary.Changed += OnLibraryChanged;
            StartCoroutine(VideoLibrary.Scan());
        }

        /// <summary>
        /// Removes the library handler and closes any open files and message handlers.
        /// </summary>
        private void OnDestroy()
        {
            VideoLibrary.Changed -= OnLibraryChanged;
            EndSession();
        }

        // ---- Session lifetime ---------------------------------------

        private void Update()
        {
            // Runs first so that a session that just started or ended is reflected before any
            // sending this frame.
            TrackSession();
            if (InSession)
            {
                // A failure in one frame's transfer work is logged and does not stop the remote
                // handling below; the next frame tries again.
                try
                {
                    if (isServer)
                    {
                        AdvanceTimeline();
                        PumpViewers();
                    }
                    else
                    {
                        PumpStream();
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError(e);
                }
            }
            // Runs even outside a session, so volume, mute and power keep working when there is no
            // stream.
            HandleRemote();
        }

        /// <summary>
        /// Starts and ends the session along with the game's own network session. One object serves
        /// both host and client: it sends its messages inside the session and goes quiet outside it.
        /// </summary>
        private void TrackSession()
        {
            NetworkManager nm = NetworkManager.Singleton;
            // Counts as connected only while listening, not shutting down, and either hosting or
            // fully connected as a client.
            bool connected = nm != null && nm.IsListening && !nm.ShutdownInProgress
                && (nm.IsServer || nm.IsConnectedClient) && nm.CustomMessagingManager != null;
            if (!connected)
            {
                if (InSession) EndSession();
                return;
            }

            // A different CustomMessagingManager means a new game session, so the old handlers are
            // dropped and the new manager gets its own.
            if (messaging != nm.CustomMessagingManager)
            {
                if (InSession) EndSession();
                BeginSession(nm);
            }
        }

        /// <summary>
        /// Registers all handlers, sizes transfers, resets the timeline, then either builds the
        /// host playlist or sends Hello as a client.
        /// </summary>
        private void BeginSession(NetworkManager session)
        {
            net = session;
            isServer = session.IsServer;
            messaging = session.CustomMessagingManager;
            messaging.RegisterNamedMessageHandler(MsgHello, OnHello);
            messaging.RegisterNamedMessageHandler(MsgManifest, OnManifest);
            messaging.RegisterNamedMessageHandler(MsgState, OnState);
            messaging.RegisterNamedMessageHandler(MsgCommand, OnCommand);
            messaging.RegisterNamedMessageHandler(MsgIndexRequest, OnIndexRequest);
            messaging.RegisterNamedMessageHandler(MsgIndex, OnIndex);
            messaging.RegisterNamedMessageHandler(MsgWant, OnWant);
            messaging.RegisterNamedMessageHandler(MsgData, OnData);
            messaging.RegisterNamedMessageHandler(MsgAck, OnAck);

            // Must run before anything is sent, because chunk size and window limits come from the
            // transport.
            ConfigureTransfer(session);

            Playlist.Clear();
            manifestReceived = false;
            CurrentIndex = 0;
            // Start the timeline from this moment. On a client these values are placeholders until
            // the host's State arrives.
            ClipStart = Now;
            Seq = 0;

            if (isServer)
            {
                // Only the host tracks viewers, so only it needs to close them when a client
                // leaves.
                session.OnClientDisconnectCallback += OnClientDisconnected;
                clientControlAllowed = Plugin.Cfg.AllowClientControl.Value;
                // No clients are connected yet, so there is nothing to broadcast.
                RebuildPlaylist(broadcast: false);
                // A fresh scan. Playlist changes that come from it arrive through
                // OnLibraryChanged.
                StartCoroutine(VideoLibrary.Scan());
                Plugin.Log.LogInfo($"Hosting with {Playlist.Count} custom video(s).");
                return;
            }

            // asks the host to send us the playlist and the state
            SendToServer(MsgHello, 8, (ref FastBufferWriter w) => { });
        }

        /// <summary>
        /// Tears down everything BeginSession set up. It is safe to call again, because each part
        /// checks or clears its own state.
        /// </summary>
        private void EndSession()
        {
            if (messaging != null)
            {
                // Errors while unregistering are ignored so that the rest of the cleanup still
                // runs.
                try
                {
                    foreach (string name in AllMessages)
                        messaging.UnregisterNamedMessageHandler(name);
                }
                catch (Exception) { }
            }
            if (net != null && isServer)
            {
                try { net.OnClientDisconnectCallback -= OnClientDisconnected; }
                catch (Exception) { }
            }
            // Closes every viewer's file before forgetting the viewers.
            foreach (Viewer viewer in viewers.Values)
                viewer.File?.Dispose();
            viewers.Clear();
            lastCommandTime.Clear();
            stream = null;
            Watching = false;
            Playlist.Clear();
            manifestReceived = false;
            messaging = null;
            net = null;
        }

        /// <summary>
        /// Frees the file and the command throttle entry of a client that left.
        /// </summary>
        private void OnClientDisconnected(ulong clientId)
        {
            CloseViewer(clientId);
            lastCommandTime.Remove(clientId);
        }

        // UnityTransport's payload is 6 KB by default, and anything larger is dropped with an exception
        // rather than split. Both ends have to agree on the chunk size, so rather than hard-coding a
        // value that could be wrong after a config change, this asks the transport for its own limit
        // and leaves headroom for the message header and the few scalar fields.
        private void ConfigureTransfer(NetworkManager session)
        {
            // Only UnityTransport is detected, by type name. Any other transport gets the larger
            // fixed sizes below.
            NetworkTransport transport = session.NetworkConfig?.NetworkTransport;
            if (transport != null && transport.GetType().Name == "UnityTransport")
            {
                int payload = 6 * 1024; // 6 KB pieces is the UnityTransport default
                try
                {
                    // Read through reflection, so a transport without this property keeps the 6 KB
                    // default.
                    PropertyInfo p = transport.GetType().GetProperty("MaxPayloadSize");
                    if (p != null && p.GetValue(transport) is int v) payload = v;
                }
                catch (Exception) { }

                // Rounds down to whole KB after leaving 512 bytes of headroom, clamped to 1–16 KB.
                // For example, 6144 gives (6144 - 512) / 1024 = 5, so the chunk is 5120 bytes.
                chunkSize = Mathf.Clamp((payload - 512) / 1024 * 1024, 1024, 16384);
                // At least four chunks and never under 48 KB. With 5120-byte chunks that is
                // max(20480, 49152) = 49152.
                maxWindow = Math.Max(chunkSize * 4, 49152);
            }
            else
            {
                chunkSize = 16384;
                maxWindow = 262144;
            }

            // Must match chunkSize, since PumpViewers reads up to one chunk into it.
            sendBuffer = new byte[chunkSize];
            // Lets a client have about two full windows of blocks requested, with a floor of 16.
            maxOutstandingBlocks = Math.Max(16, 2 * maxWindow / StreamBuffer.BlockSize);
        }

        /// <summary>
        /// The writer uses a temporary allocation. The finally block disposes it even when the
        /// write callback throws.
        /// </summary>
        private void Send(string name, ulong clientId, int initialSize, Writer write)
        {
            var writer = new FastBufferWriter(initialSize, Allocator.Temp, MaxMessageSize);
            try
            {
                write(ref writer);
                messaging.SendNamedMessage(name, clientId, writer, Delivery);
            }
            finally
            {
                writer.Dispose();
            }
        }

        /// <summary>
        /// Client to host: the server id is the fixed ServerClientId.
        /// </summary>
        private void SendToServer(string name, int initialSize, Writer write) => Send(name, NetworkManager.ServerClientId, initialSize, write);

        // One write, fanned to everyone: writing it per client would do the same work over and over.
        private void Broadcast(string name, int initialSize, Writer write)
        {
            // Every connected client except the host itself. The host applies its own state
            // directly.
            List<ulong> targets = net.ConnectedClientsIds.Where(id => id != net.LocalClientId).ToList();
            // With no clients, nothing is written at all.
            if (targets.Count == 0) return;
            var writer = new FastBufferWriter(initialSize, Allocator.Temp, MaxMessageSize);
            try
            {
                write(ref writer);
                messaging.SendNamedMessage(name, targets, writer, Delivery);
            }
            finally
            {
                writer.Dispose();
            }
        }

        // ---- Playlist -----------------------------------------------------

        private void OnLibraryChanged()
        {
            if (InSession && isServer) RebuildPlaylist(broadcast: true);
        }

        /// <summary>Rebuilds the playlist from the library, staying on the current video if it's still there.</summary>
        private void RebuildPlaylist(bool broadcast)
        {
            // Remembered by id, because shuffling or new files can move the video to a different
            // index.
            string currentId = CurrentIndex >= 0 && CurrentIndex < Playlist.Count ? Playlist[CurrentIndex].Id : null;

            List<VideoEntry> shuffled = VideoLibrary.Ready.ToList();
            if (Plugin.Cfg.Shuffle.Value)
            {
                var rng = new System.Random();
                // Fisher–Yates shuffle: each position swaps with a random position at or before
                // it.
                for (int i = shuffled.Count - 1; i > 0; i--)
                {
                    int j = rng.Next(i + 1);
                    (shuffled[i], shuffled[j]) = (shuffled[j], shuffled[i]);
                }
            }

            Playlist.Clear();
            Playlist.AddRange(shuffled);

            // If the old video is found, only the index moves and ClipStart stays. Otherwise the
            // channel restarts at the first entry from now.
            int kept = currentId != null ? Playlist.FindIndex(e => e.Id == currentId) : -1;
            if (kept >= 0)
            {
                CurrentIndex = kept;
            }
            else
            {
                CurrentIndex = 0;
                ClipStart = Now;
            }
            // Increased even when the video stays, so clients re-check their state against the
            // rebuilt list.
            Seq++;
            if (!broadcast) return;
            // The manifest goes out before the state, so clients have the new list before reading
            // an index into it.
            Broadcast(MsgManifest, 1024, WriteManifest);
            Broadcast(MsgState, 64, WriteState);
            Plugin.Log.LogInfo($"Playlist updated: {Playlist.Count} video(s).");
        }

        /// <summary>
        /// Walks the timeline forward through any clips that have fully elapsed.
        /// </summary>
        private void AdvanceTimeline()
        {
            // Nothing to advance in an empty playlist. This also keeps the modulo below away from
            // zero.
            if (Playlist.Count == 0) return;
            // Pulls a stale index back into range after the list has shrunk.
            if (CurrentIndex >= Playlist.Count) CurrentIndex = 0;

            bool changed = false;
            // Moves ClipStart forward by each finished clip's length. With durations 10 and 20,
            // ClipStart 0 and Now 35, it goes to index 1 at 10, then index 0 at 30, and stops
            // because 5 < 10. The guard caps this at Count + 1 steps, which also stops zero-length
            // clips from looping forever.
            for (int guard = 0; guard <= Playlist.Count && Now - ClipStart >= Playlist[CurrentIndex].Duration; guard++)
            {
                ClipStart += Playlist[CurrentIndex].Duration;
                CurrentIndex = (CurrentIndex + 1) % Playlist.Count;
                changed = true;
            }

            // If the guard ran out and the clip is still over (after a long gap, or when clips
            // have no length), the current clip restarts now instead of jumping ahead.
            if (Now - ClipStart >= Playlist[CurrentIndex].Duration)
            {
                ClipStart = Now;
            }
            // Only real moves are sent out, so normal frames produce no traffic.
            if (changed)
            {
                Seq++;
                Broadcast(MsgState, 64, WriteState);
                NotifyChannelChanged();
            }
        }

        /// <summary>
        /// Runs on the host only, called by SendCommand for the host's own presses and by OnCommand
        /// for clients.
        /// </summary>
        private void ApplyCommand(RemoteCommand cmd)
        {
            if (Playlist.Count == 0) return;
            int count = Playlist.Count;
            switch (cmd)
            {
                case RemoteCommand.Next: CurrentIndex = (CurrentIndex + 1) % count; break;
                // Adding count keeps the modulo from going negative: index 0 of 5 goes to 4.
                case RemoteCommand.Previous: CurrentIndex = (CurrentIndex - 1 + count) % count; break;
                // Unknown commands change nothing and send nothing.
                default: return;
            }
            // A skipped-to video always starts from its beginning.
            ClipStart = Now;
            Seq++;
            Broadcast(MsgState, 64, WriteState);
            NotifyChannelChanged();
        }

        /// <summary>
        /// The field order must match OnManifest exactly: the control flag, the count, then id,
        /// name, ext, size and duration for each entry.
        /// </summary>
        private void WriteManifest(ref FastBufferWriter w)
        {
            w.WriteValueSafe(clientControlAllowed);
            w.WriteValueSafe(Playlist.Count);
            foreach (VideoEntry entry in Playlist)
            {
                // Id and extension are sent one byte per character; the name keeps full characters
                // so non-ASCII titles survive.
                w.WriteValueSafe(entry.Id, true);
                w.WriteValueSafe(entry.Name, false);
                w.WriteValueSafe(entry.Ext, true);
                w.WriteValueSafe(entry.Size);
                w.WriteValueSafe(entry.Duration);
            }
        }

        /// <summary>
        /// Read back in the same order by OnState.
        /// </summary>
        private void WriteState(ref FastBufferWriter w)
        {
            w.WriteValueSafe(CurrentIndex);
            w.WriteValueSafe(ClipStart);
            w.WriteValueSafe(Seq);
        }

        // ---- Host message handlers ----------------------------------------

        private void OnHello(ulong sender, FastBufferReader reader)
        {
            if (!isServer) return;
            Send(MsgManifest, sender, 1024, WriteManifest);
            Send(MsgState, sender, 64, WriteState);
        }

        /// <summary>
        /// A client's Next or Previous, honoured only when client control is allowed and the sender
        /// is not over the rate limit.
        /// </summary>
        private void OnCommand(ulong sender, FastBufferReader reader)
        {
            if (!isServer) return;
            // The byte is read before the permission check, so a refused command still leaves the
            // reader consumed.
            reader.ReadValueSafe(out byte cmd);
            if (!clientControlAllowed) return;
            // Presses closer than 0.2 s from one client are dropped, and they do not restart that
            // client's timer.
            if (lastCommandTime.TryGetValue(sender, out float last) && Time.unscaledTime - last < 0.2f) return;
            lastCommandTime[sender] = Time.unscaledTime;
            ApplyCommand((RemoteCommand)cmd);
        }

        /// <summary>
        /// Ignores unknown ids and entries without a layout. The client asks again every 5 s until
        /// it gets one.
        /// </summary>
        private void OnIndexRequest(ulong sender, FastBufferReader reader)
        {
            if (!isServer) return;
            reader.ReadValueSafe(out string id, true);
            VideoEntry entry = Playlist.Find(e => e.Id == id);
            Mp4Index index = entry != null ? entry.Index : null;
            if (index == null) return;
            // The payload is the id, the header range count and pairs, the second count, then
            // every StartAt followed by every EndBy. OnIndex reads it in this order.
            Send(MsgIndex, sender, 256 + 16 * (index.Header.Count + index.Seconds), (ref FastBufferWriter w) =>
            {
                w.WriteValueSafe(id, true);
                w.WriteValueSafe(index.Header.Count);
                foreach (KeyValuePair<long, long> range in index.Header)
                {
                    w.WriteValueSafe(range.Key);
                    w.WriteValueSafe(range.Value);
                }
                w.WriteValueSafe(index.Seconds);
                for (int i = 0; i < index.Seconds; i++)
                    w.WriteValueSafe(index.StartAt[i]);
                for (int i = 0; i < index.Seconds; i++)
                    w.WriteValueSafe(index.EndBy[i]);
            });
        }

        /// <summary>
        /// Payload: id, reset flag, run count, then (start, length) runs of block numbers, as built
        /// by SendWant.
        /// </summary>
        private void OnWant(ulong sender, FastBufferReader reader)
        {
            if (!isServer) return;
            reader.ReadValueSafe(out string id, true);
            reader.ReadValueSafe(out bool reset);
            reader.ReadValueSafe(out int runCount);
            // Drops the message before any lookup when the run count is negative or above the cap.
            if (runCount < 0 || runCount > MaxQueuedBlocks) return;

            VideoEntry entry = Playlist.Find(e => e.Id == id);
            // A client asking for a video that is not in the playlist, or has no file on disk,
            // loses any stream it had.
            if (entry == null || entry.Path == null)
            {
                CloseViewer(sender);
                return;
            }

            // A new client, or a client that switched videos, gets a fresh Viewer. The old one's
            // file is closed first.
            if (!viewers.TryGetValue(sender, out Viewer viewer) || viewer.Entry.Id != id)
            {
                CloseViewer(sender);
                try
                {
                    // The file is opened read-only with sharing that lets other handles read,
                    // write or delete it. The window starts at two chunks.
                    viewer = new Viewer
                    {
                        Entry = entry,
                        File = new FileStream(entry.Path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 65536),
                        Window = chunkSize * 2,
                        LastAck = Time.unscaledTime,
                        MinuteStarted = Time.realtimeSinceStartup
                    };
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"Couldn't open '{entry.Path}' to stream: {e.Message}");
                    return;
                }
                viewers[sender] = viewer;
                Plugin.Log.LogInfo($"Streaming '{entry.Name}' to client {sender}");
            }

            // Reset throws away the pending queue. The block that is partly sent and the chunks in
            // flight are left as they are.
            if (reset)
            {
                viewer.Queue.Clear();
                viewer.Queued.Clear();
            }

            // Number of blocks, rounded up so a short last block still counts.
            int blockCount = (int)((entry.Size + StreamBuffer.BlockSize - 1) / StreamBuffer.BlockSize);
            for (int r = 0; r < runCount; r++)
            {
                reader.ReadValueSafe(out int start);
                reader.ReadValueSafe(out int length);
                // Runs that are malformed or start past the end are skipped; the other runs in the
                // message are still read.
                if (start < 0 || length <= 0 || start >= blockCount) continue;
                // Clamps the run to the file's last block, working in long so start + length
                // cannot overflow.
                int end = (int)Math.Min(blockCount, (long)start + length);
                for (int block = start; block < end && viewer.Queued.Count < MaxQueuedBlocks; block++)
                {
                    // Blocks already queued are not added twice, and the order of the first
                    // request is kept.
                    if (viewer.Queued.Add(block)) viewer.Queue.AddLast(block);
                }
            }
        }

        /// <summary>
        /// The client acks each chunk's sequence number. Everything up to and including it leaves
        /// InFlight.
        /// </summary>
        private void OnAck(ulong sender, FastBufferReader reader)
        {
            if (!isServer) return;
            reader.ReadValueSafe(out uint ackSeq);
            if (!viewers.TryGetValue(sender, out Viewer viewer)) return;

            float sentAt = -1f;
            long acked = 0L;
            // The signed difference handles wraparound. An ack of 1 against a front sequence of
            // 4294967295 gives (int)2 ≥ 0, so that chunk is popped.
            while (viewer.InFlight.Count > 0 && (int)(ackSeq - viewer.InFlight.Peek().Seq) >= 0)
            {
                Sent sent = viewer.InFlight.Dequeue();
                viewer.InFlightBytes -= sent.Bytes;
                acked += sent.Bytes;
                // Keeps the send time of the newest chunk covered, so the round trip is measured
                // on the acked chunk.
                sentAt = sent.Time;
            }
            // Acks that pop nothing, such as repeats or acks for a viewer that was reset, leave
            // the window and the timers alone.
            if (sentAt >= 0f)
            {
                AdjustWindow(viewer, Time.realtimeSinceStartup - sentAt, acked);
                viewer.LastAck = Time.unscaledTime;
            }
        }

        /// <summary>
        /// Grows the window while the round trip stays close to the smallest one seen recently, and
        /// cuts it back once data starts queuing up on the way to the client.
        /// </summary>
        private void AdjustWindow(Viewer v, float rtt, long ackedBytes)
        {
            // Rolls the minimum into the last-minute bucket every 60 s, so the base follows route
            // changes without forgetting the recent best at once.
            float now = Time.realtimeSinceStartup;
            if (now - v.MinuteStarted > 60f)
            {
                v.MinRttLastMinute = v.MinRttThisMinute;
                v.MinRttThisMinute = float.MaxValue;
                v.MinuteStarted = now;
            }
            v.MinRttThisMinute = Math.Min(v.MinRttThisMinute, rtt);
            v.LastRtt = rtt;

            // Round trip above the recent minimum, taken as time the data spent queued.
            float queueDelay = rtt - v.BaseRtt;
            if (queueDelay > TargetQueueDelay)
            {
                // At most one cut per round trip, and at least 0.1 s apart, so a burst of late
                // acks does not cut the window several times.
                if (now - v.LastCut > Math.Max(rtt, 0.1f))
                {
                    // Cuts to 60% with a floor of one chunk. For example, 100000 becomes 60000.
                    v.Window = Math.Max(chunkSize, (int)(v.Window * 0.6f));
                    v.LastCut = now;
                }
            }
            else
            {
                // Headroom is 1 when the round trip equals the base and 0 at the target delay.
                // Growth slows as queuing builds.
                float headroom = (TargetQueueDelay - queueDelay) / TargetQueueDelay;
                // Grows by about one chunk per window's worth of bytes acked. With a 5120-byte
                // chunk, 5120 bytes acked, a 10240 window and headroom 1, that is 2560.
                long grow = (long)((double)chunkSize * ackedBytes / v.Window * headroom);
                // Grows by at least one byte and never past maxWindow.
                v.Window = (int)Math.Min(maxWindow, v.Window + Math.Max(1L, grow));
            }
        }

        /// <summary>
        /// Closing an unknown client does nothing.
        /// </summary>
        private void CloseViewer(ulong clientId)
        {
            if (viewers.TryGetValue(clientId, out Viewer viewer))
            {
                viewer.File?.Dispose();
                viewers.Remove(clientId);
            }
        }

        /// <summary>
        /// Sends the next chunks to each viewer while its window and the shared upload budget
        /// allow.
        /// </summary>
        private void PumpViewers()
        {
            // With no viewers the budget is zeroed, so an idle stretch cannot build up a burst.
            if (viewers.Count == 0)
            {
                uploadAllowance = 0f;
                return;
            }

            int capKBps = Plugin.Cfg.StreamUploadCapKBps.Value;
            if (capKBps > 0)
            {
                float cap = capKBps * 1024f;
                // Refills at the cap in bytes per second and holds at most a tenth of a second
                // plus one chunk. At 100 KB/s that is 10240 + chunk bytes.
                uploadAllowance = Mathf.Min(uploadAllowance + cap * Time.unscaledDeltaTime, cap * 0.1f + chunkSize);
            }
            else
            {
                // A cap of 0 or less means no limit.
                uploadAllowance = float.MaxValue;
            }

            // Iterates over a copy, because a failed read calls CloseViewer, which removes entries
            // from the dictionary.
            foreach (KeyValuePair<ulong, Viewer> pair in viewers.ToList())
            {
                Viewer viewer = pair.Value;
                if (Time.unscaledTime - viewer.LastReport >= 2f)
                {
                    if (viewer.BytesSent != viewer.ReportedBytes)
                    {
                        Plugin.Log.LogDebug($"Streaming to client {pair.Key}: {(viewer.BytesSent - viewer.ReportedBytes) / 1024f / (Time.unscaledTime - viewer.LastReport):0} KB/s, "
                            + $"window {viewer.Window / 1024} KB, round trip {viewer.LastRtt * 1000f:0} ms (base {viewer.BaseRtt * 1000f:0} ms), {viewer.Queue.Count} blocks queued");
                    }
                    viewer.LastReport = Time.unscaledTime;
                    viewer.ReportedBytes = viewer.BytesSent;
                }

                // After 5 s with bytes outstanding and no ack, the in-flight record is dropped and
                // the window goes back to one chunk so sending can start again.
                if (viewer.InFlightBytes > 0L && Time.unscaledTime - viewer.LastAck > 5f)
                {
                    viewer.InFlight.Clear();
                    viewer.InFlightBytes = 0L;
                    viewer.Window = chunkSize;
                    viewer.LastAck = Time.unscaledTime;
                }

                // Keeps going while this viewer's window has room and the shared budget is
                // positive. One viewer can use up the budget before the next one gets a turn.
                while (viewer.InFlightBytes < viewer.Window && uploadAllowance > 0f)
                {
                    // Takes the next queued block and removes it from the duplicate set, so the
                    // client can ask for it again later.
                    if (viewer.Block < 0)
                    {
                        if (viewer.Queue.Count == 0) break;
                        viewer.Block = viewer.Queue.First.Value;
                        viewer.Queue.RemoveFirst();
                        viewer.Queued.Remove(viewer.Block);
                        viewer.BlockSent = 0;
                    }

                    long blockStart = (long)viewer.Block * StreamBuffer.BlockSize;
                    // The last block may be shorter than BlockSize.
                    int blockLength = (int)Math.Min(StreamBuffer.BlockSize, viewer.Entry.Size - blockStart);
                    // At most one chunk, taken from what is left of the current block.
                    int length = Math.Min(chunkSize, blockLength - viewer.BlockSent);
                    long offset = blockStart + viewer.BlockSent;

                    int read;
                    try
                    {
                        // Seeks every time, because blocks come in request order and not file
                        // order.
                        viewer.File.Position = offset;
                        read = ReadFully(viewer.File, sendBuffer, length);
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogError($"Error reading '{viewer.Entry.Path}': {e.Message}");
                        read = 0;
                    }
                    // A short read or a read error closes the viewer. The client's timed-out
                    // requests start a new one later.
                    if (read != length)
                    {
                        CloseViewer(pair.Key);
                        break;
                    }

                    // Copied into locals so the lambda writes this chunk's values.
                    string id = viewer.Entry.Id;
                    uint seq = viewer.NextSeq++;
                    Send(MsgData, pair.Key, length + 256, (ref FastBufferWriter w) =>
                    {
                        w.WriteValueSafe(id, true);
                        w.WriteValueSafe(offset);
                        w.WriteValueSafe(seq);
                        w.WriteValueSafe(length);
                        // sendBuffer is written into the message before Send returns, so the next
                        // read can reuse it.
                        w.WriteBytesSafe(sendBuffer, length, 0);
                    });
                    // Timed with realtimeSinceStartup, the same clock AdjustWindow uses to measure
                    // the round trip.
                    viewer.InFlight.Enqueue(new Sent { Seq = seq, Bytes = length, Time = Time.realtimeSinceStartup });
                    viewer.InFlightBytes += length;
                    viewer.BytesSent += length;
                    uploadAllowance -= length;
                    viewer.BlockSent += length;
                    // A finished block clears Block so the next pass takes the next queued one.
                    if (viewer.BlockSent >= blockLength) viewer.Block = -1;
                }
            }
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked. It returns less than count
        /// only when the stream ends.
        /// </summary>
        private static int ReadFully(Stream s, byte[] buffer, int count)
        {
            int total = 0;
            while (total < count)
            {
                int n = s.Read(buffer, total, count - total);
                if (n <= 0) break;
                total += n;
            }
            return total;
        }

        // ---- Client message handlers --------------------------------------

        private void OnManifest(ulong sender, FastBufferReader reader)
        {
            // Only clients take a manifest. The host builds its own.
            if (isServer) return;
            try
            {
                reader.ReadValueSafe(out bool allowed);
                reader.ReadValueSafe(out int count);
                if (count < 0 || count > MaxPlaylist)
                    throw new InvalidDataException($"bad playlist size {count}");

                // Entries are built into a separate list, so a manifest that fails halfway leaves
                // the current playlist as it was.
                var entries = new List<VideoEntry>(count);
                for (int i = 0; i < count; i++)
                {
                    reader.ReadValueSafe(out string id, true);
                    reader.ReadValueSafe(out string name, false);
                    reader.ReadValueSafe(out string ext, true);
                    reader.ReadValueSafe(out long size);
                    reader.ReadValueSafe(out double duration);
                    // A missing name falls back to "video", so later string work such as Shorten
                    // never sees null.
                    var entry = new VideoEntry { Id = id, Name = name ?? "video", Ext = ext, Size = size, Duration = duration };
                    // Bad entries are kept but flagged rather than dropped, so list positions
                    // still match the host's indices.
                    if (!VideoLibrary.IsValidId(id) || !VideoLibrary.IsSupportedExtension(ext) || size <= 0L || !(duration > 0d))
                        entry.Invalid = "Invalid video";
                    entries.Add(entry);
                }

                clientControlAllowed = allowed;
                Playlist.Clear();
                Playlist.AddRange(entries);
                manifestReceived = true;
                Plugin.Log.LogInfo($"Host playlist: {Playlist.Count} video(s).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Bad playlist from host: {e.Message}");
            }
        }

        /// <summary>
        /// Always takes the host's values. The HUD is only poked when the index or sequence moved
        /// and the playlist is usable.
        /// </summary>
        private void OnState(ulong sender, FastBufferReader reader)
        {
            if (isServer) return;
            reader.ReadValueSafe(out int index);
            reader.ReadValueSafe(out double clipStart);
            reader.ReadValueSafe(out int seq);
            // Compares before overwriting. The same index with a new Seq still counts, for example
            // when one video is restarted.
            bool changed = index != CurrentIndex || seq != Seq;
            CurrentIndex = index;
            ClipStart = clipStart;
            Seq = seq;
            if (changed && CustomActive) NotifyChannelChanged();
        }

        /// <summary>
        /// Checks a layout from the host before caching it, so a bad one is logged and never used.
        /// </summary>
        private void OnIndex(ulong sender, FastBufferReader reader)
        {
            if (isServer) return;
            try
            {
                reader.ReadValueSafe(out string id, true);
                // Only valid playlist entries can take a layout. A layout for any other id is
                // ignored.
                VideoEntry entry = Playlist.Find(p => p.Id == id && p.Invalid == null);
                if (entry == null) return;

                var index = new Mp4Index { FileSize = entry.Size, Duration = entry.Duration };
                reader.ReadValueSafe(out int headerCount);
                // A layout must have 1 to 64 header ranges, each non-empty and inside the file.
                if (headerCount <= 0 || headerCount > 64)
                    throw new InvalidDataException("bad header list");
                for (int i = 0; i < headerCount; i++)
                {
                    reader.ReadValueSafe(out long from);
                    reader.ReadValueSafe(out long to);
                    if (from < 0L || to <= from || to > entry.Size)
                        throw new InvalidDataException("bad header range");
                    index.Header.Add(new KeyValuePair<long, long>(from, to));
                }

                reader.ReadValueSafe(out int seconds);
                // The count of one-second entries must be positive and at most 21602.
                if (seconds <= 0 || seconds > 21602)
                    throw new InvalidDataException("bad length");
                index.StartAt = new long[seconds];
                index.EndBy = new long[seconds];
                for (int i = 0; i < seconds; i++)
                    reader.ReadValueSafe(out index.StartAt[i]);
                for (int i = 0; i < seconds; i++)
                    reader.ReadValueSafe(out index.EndBy[i]);
                // Each second's byte range must lie inside the file with start ≤ end, and EndBy
                // must never decrease, because lookups by time depend on that.
                for (int i = 0; i < seconds; i++)
                {
                    if (index.StartAt[i] < 0L || index.EndBy[i] > entry.Size || index.StartAt[i] > index.EndBy[i]
                        || i > 0 && index.EndBy[i] < index.EndBy[i - 1])
                        throw new InvalidDataException("bad layout");
                }

                // The whole cache is cleared rather than trimmed once it holds 16 layouts.
                if (indexCache.Count >= 16) indexCache.Clear();
                indexCache[id] = index;
                // If this is the video being streamed, it can start requesting data at once.
                if (stream != null && stream.Entry.Id == id) stream.Index = index;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Bad video layout from host: {e.Message}");
            }
        }

        /// <summary>
        /// Stores one chunk and acknowledges it. Chunks for another video, or ones the buffer
        /// refuses, are acked but not stored.
        /// </summary>
        private void OnData(ulong sender, FastBufferReader reader)
        {
            if (isServer) return;
            reader.ReadValueSafe(out string id, true);
            reader.ReadValueSafe(out long offset);
            reader.ReadValueSafe(out uint seq);
            reader.ReadValueSafe(out int length);
            // Non-positive or oversized lengths are dropped before the buffer grows, and no ack is
            // sent.
            if (length <= 0 || length > MaxMessageSize) return;
            if (recvBuffer.Length < length) recvBuffer = new byte[length];
            reader.ReadBytesSafe(ref recvBuffer, length, 0);
            // Acked before the relevance checks, so the host's in-flight bytes drain even for
            // stale chunks and its window keeps moving.
            SendToServer(MsgAck, 16, (ref FastBufferWriter w) => w.WriteValueSafe(seq));

            ClientStream s = stream;
            if (s == null || s.Entry.Id != id || !s.Buffer.Write(offset, recvBuffer, 0, length)) return;
            s.LastData = Time.unscaledTime;
            s.BytesReceived += length;
            // Once the whole block this chunk belongs to is held, its request is cleared so the
            // slot is free for another block.
            int block = (int)(offset / StreamBuffer.BlockSize);
            if (s.Buffer.HasBlock(block)) s.Asked.Remove(block);
        }

        /// <summary>
        /// Runs on a client each frame. It picks the byte window around the play position, tops up
        /// requests, trims the buffer and logs progress.
        /// </summary>
        private void PumpStream()
        {
            VideoEntry entry = CurrentEntry;
            // Nothing playable: the host is told to clear its queue and the stream is dropped.
            if (entry == null || entry.Invalid != null)
            {
                StopStream();
                stream = null;
                return;
            }
            // A new channel gets an empty buffer. A layout cached from an earlier visit is reused.
            if (stream == null || stream.Entry.Id != entry.Id)
            {
                StopStream();
                stream = new ClientStream { Entry = entry, Buffer = new StreamBuffer(entry.Size), LastData = Time.unscaledTime };
                stream.Buffer.SlowRead = (offset, ms) => Plugin.Log.LogDebug($"Decoder waited {ms} ms for data at {offset / 1024L} KB");
                indexCache.TryGetValue(entry.Id, out stream.Index);
            }

            ClientStream s = stream;
            float now = Time.unscaledTime;
            // Not watching: the host's queue is released, but the buffer stays for when watching
            // resumes.
            if (!Watching)
            {
                StopStream();
                return;
            }

            // Without the layout there are no byte ranges to ask for, so the client only repeats
            // the index request every 5 s.
            if (s.Index == null)
            {
                if (now - s.IndexAsked > 5f)
                {
                    s.IndexAsked = now;
                    string id = entry.Id;
                    SendToServer(MsgIndexRequest, 96, (ref FastBufferWriter w) => w.WriteValueSafe(id, true));
                }
                return;
            }

            Mp4Index index = s.Index;
            double elapsed = Elapsed;
            int bufferSeconds = Plugin.Cfg.BufferSeconds.Value;
            // from is the byte where the current second starts. keepFrom reaches back 3 s so a
            // small rewind is still in memory.
            long from = index.Start(elapsed);
            long keepFrom = index.Start(Math.Max(0d, elapsed - 3d));
            // Ahead by at least BufferSeconds, and up to 20 s further to cover the decoder's
            // read-ahead plus 512 KB. With End(e+b) = 4 MB, ReadAhead = 5 MB and End(e+b+20) = 8
            // MB, the result is 5.5 MB.
            long to = Math.Max(index.End(elapsed + bufferSeconds), Math.Min(s.Buffer.ReadAhead + 524288L, index.End(elapsed + bufferSeconds + 20d)));
            to = Math.Min(to, entry.Size);

            if (s.Asked.Count > 0)
            {
                bool stalled = now - s.LastData > AskTimeout;
                // Forgets requests older than the timeout, or all of them if data has stopped, so
                // those blocks can be asked for again.
                foreach (int block in s.Asked.Where(kv => stalled || now - kv.Value > AskTimeout).Select(kv => kv.Key).ToList())
                    s.Asked.Remove(block);
            }

            // Resets when the host holds no queue, or when the window jumped wholly past the last
            // one, as after a channel change or a big time jump. Old requests are dropped with the
            // host's queue.
            bool reset = !s.HostQueueActive || from > s.WindowTo || to < s.WindowFrom;
            if (reset) s.Asked.Clear();
            s.WindowFrom = from;
            s.WindowTo = to;

            // New blocks allowed so that requests stay within maxOutstandingBlocks.
            int room = maxOutstandingBlocks - s.Asked.Count;
            var wanted = new List<int>();
            if (room > 0)
            {
                var seen = new HashSet<int>();
                // Header ranges come first, since TryOpenSource will not open until they are all
                // buffered.
                foreach (KeyValuePair<long, long> range in index.Header)
                {
                    foreach (int block in s.Buffer.Missing(range.Key, range.Value, room + s.Asked.Count))
                    {
                        if (wanted.Count < room && !s.Asked.ContainsKey(block) && seen.Add(block))
                            wanted.Add(block);
                    }
                }
                // Then blocks from the play window, skipping any already requested or already
                // picked.
                if (wanted.Count < room)
                {
                    foreach (int block in s.Buffer.Missing(from, to, room + s.Asked.Count))
                    {
                        if (wanted.Count < room && !s.Asked.ContainsKey(block) && seen.Add(block))
                            wanted.Add(block);
                    }
                }
            }

            // A reset is always sent, even with no blocks, so the host's old queue is cleared.
            // Plain top-ups wait at least 0.1 s.
            if ((wanted.Count > 0 && now - lastWant > 0.1f) || reset)
            {
                lastWant = now;
                SendWant(entry.Id, reset, wanted);
                foreach (int block in wanted)
                    s.Asked[block] = now;
                s.HostQueueActive = true;
            }

            // Once a second, frees data behind keepFrom and more than 2 MB past the window,
            // keeping the header ranges.
            if (now - s.LastDrop > 1f)
            {
                s.LastDrop = now;
                s.Buffer.Drop(keepFrom, to + 2097152L, index.Header);
            }

            if (now - s.LastReport >= 2f)
            {
                // Seconds playable from the current position through the unbroken data after it,
                // used only for the debug log.
                double buffered = index.PlayableUntil(s.Buffer.ContiguousEnd(from)) - elapsed;
                Plugin.Log.LogDebug($"Stream '{entry.Name}': {(s.BytesReceived - s.ReportedBytes) / 1024f / (now - s.LastReport):0} KB/s, "
                    + $"{buffered:0.0}s buffered, {s.Asked.Count} blocks requested, {s.Buffer.BytesHeld / 1024L} KB in memory");
                s.LastReport = now;
                s.ReportedBytes = s.BytesReceived;
            }
        }

        /// <summary>
        /// Merges neighbouring block numbers into (start, length) runs, following list order. For
        /// example, 4, 5, 6, 9 becomes (4, 3) and (9, 1).
        /// </summary>
        private void SendWant(string id, bool reset, List<int> blocks)
        {
            var runs = new List<KeyValuePair<int, int>>();
            foreach (int block in blocks)
            {
                if (runs.Count > 0)
                {
                    KeyValuePair<int, int> last = runs[runs.Count - 1];
                    if (last.Key + last.Value == block)
                    {
                        runs[runs.Count - 1] = new KeyValuePair<int, int>(last.Key, last.Value + 1);
                        continue;
                    }
                }
                runs.Add(new KeyValuePair<int, int>(block, 1));
            }
            // Written in the order OnWant reads it.
            SendToServer(MsgWant, 128 + runs.Count * 8, (ref FastBufferWriter w) =>
            {
                w.WriteValueSafe(id, true);
                w.WriteValueSafe(reset);
                w.WriteValueSafe(runs.Count);
                foreach (KeyValuePair<int, int> run in runs)
                {
                    w.WriteValueSafe(run.Key);
                    w.WriteValueSafe(run.Value);
                }
            });
        }

        /// <summary>
        /// An empty want with reset clears the host's queue. It is sent only while a queue is
        /// active and the session is live.
        /// </summary>
        private void StopStream()
        {
            if (stream == null || !stream.HostQueueActive) return;
            stream.HostQueueActive = false;
            stream.Asked.Clear();
            if (InSession) SendWant(stream.Entry.Id, true, new List<int>());
        }

        /// <summary>
        /// On the host, the source is a new file reader that the caller owns and can always read.
        /// On a client, it is the shared stream buffer, handed out only once the header and the
        /// next second of video are there.
        /// </summary>
        public bool TryOpenSource(VideoEntry e, double clock, out IByteSource source, out bool owns, out Func<double, bool> canRead)
        {
            source = null;
            owns = false;
            canRead = null;
            if (e == null) return false;

            if (isServer)
            {
                try
                {
                    source = new FileByteSource(e.Path);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"Couldn't open '{e.Path}': {ex.Message}");
                    return false;
                }
                owns = true;
                // The whole file is on disk, so every time is readable.
                canRead = _ => true;
                return true;
            }

            ClientStream s = stream;
            // Fails until this video's stream exists and its layout has arrived. The caller can
            // try again later.
            if (s == null || s.Entry.Id != e.Id || s.Index == null) return false;
            Mp4Index idx = s.Index;
            StreamBuffer buf = s.Buffer;
            // Every header range must be fully held.
            foreach (KeyValuePair<long, long> range in idx.Header)
            {
                if (buf.ContiguousEnd(range.Key) < range.Value) return false;
            }
            // Needs unbroken data from the clock's second through the end of the following second.
            if (buf.ContiguousEnd(idx.Start(clock)) < idx.End(clock + 1d)) return false;

            // Moves the buffer's read-ahead mark to the starting position before handing the
            // buffer out.
            buf.ResetReadAhead(idx.Start(clock));
            source = buf;
            // A time t is readable when data runs unbroken from 1.5 s before t through the end of
            // second t.
            canRead = t => buf.ContiguousEnd(idx.Start(Math.Max(0d, t - 1.5))) >= idx.End(t);
            return true;
        }

        // ---- Remote ---------------------------------------------------------

        private static PlayerControllerB LocalPlayer =>
            GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

        /// <summary>
        /// Dead players and players inside the ship are always in range. Others must be within the
        /// configured distance of the TV.
        /// </summary>
        private static bool InRemoteRange(PlayerControllerB player, TVController tv)
        {
            if (player == null || tv == null || !tv.isActiveAndEnabled) return false;
            return player.isPlayerDead || player.isInHangarShipRoom
                || Vector3.Distance(player.transform.position, tv.transform.position) <= Plugin.Cfg.RemoteRange.Value;
        }

        private void HandleRemote()
        {
            TVRemoteInputs inputs = Plugin.Inputs;
            PlayerControllerB player = LocalPlayer;
            if (inputs == null || player == null) return;
            // Keys are ignored while typing chat, in the terminal or with the quick menu open.
            if (player.isTypingChat || player.inTerminalMenu || player.quickMenuManager != null && player.quickMenuManager.isMenuOpen) return;

            // Read every frame, even with nothing pressed, so a tap between two frames is still counted.
            bool power = inputs.Power.WasPressedThisFrame();
            // Each action is polled every frame, before any early return that depends on the TV.
            bool next = inputs.Next.WasPressedThisFrame();
            bool previous = inputs.Previous.WasPressedThisFrame();
            bool volumeUp = inputs.VolumeUp.WasPressedThisFrame();
            bool volumeDown = inputs.VolumeDown.WasPressedThisFrame();
            bool mute = inputs.Mute.WasPressedThisFrame();
            // Nothing was pressed, so the TV lookup and range check are skipped.
            if (!(power || next || previous || volumeUp || volumeDown || mute)) return;

            TVController tv = TVController.Current;
            if (!InRemoteRange(player, tv)) return;

            PluginConfig cfg = Plugin.Cfg;
            if (volumeUp || volumeDown)
            {
                // Rounded to hundredths so that repeated steps do not drift: 0.7 + 0.1 = 0.7999…
                // is stored as 0.8.
                float raw = cfg.Volume.Value + (volumeUp ? cfg.VolumeStep.Value : -cfg.VolumeStep.Value);
                cfg.Volume.Value = Mathf.Clamp01(Mathf.Round(raw * 100) / 100);
                cfg.Muted.Value = false; // turning it up out of mute is what anyone expects
                ShowHud();
            }
            if (mute)
            {
                cfg.Muted.Value = !cfg.Muted.Value;
                ShowHud();
            }
            // Power and channel changes are refused while dead. Volume and mute still work.
            if (power && !player.isPlayerDead)
            {
                tv.Script.SwitchTVLocalClient();
                ShowHud(tv.Script.tvOn ? "TV off" : "TV on");
            }
            if ((next || previous) && !player.isPlayerDead)
            {
                // The host or the client may not have a usable playlist yet.
                if (!CustomActive)
                {
                    ShowHud("The host has no custom videos");
                    return;
                }
                // The host is never blocked by this setting; only clients are.
                if (!isServer && !clientControlAllowed)
                {
                    ShowHud("The host has disabled changing videos");
                    return;
                }
                SendCommand(next ? RemoteCommand.Next : RemoteCommand.Previous);
            }
        }

        /// <summary>
        /// The host applies its own presses directly; a client sends one byte to the host.
        /// </summary>
        private void SendCommand(RemoteCommand cmd)
        {
            if (isServer) { ApplyCommand(cmd); return; }
            SendToServer(MsgCommand, 8, (ref FastBufferWriter w) => w.WriteValueSafe((byte)cmd));
        }

        /// <summary>
        /// Shows the HUD after a channel change only when this player can see the TV: it is on and
        /// in remote range.
        /// </summary>
        private void NotifyChannelChanged()
        {
            TVController tv = TVController.Current;
            if (tv != null && tv.Script.tvOn && InRemoteRange(LocalPlayer, tv)) ShowHud();
        }

        /// <summary>
        /// Keeps the HUD up for 3 s. A call without a note clears any earlier note.
        /// </summary>
        private void ShowHud(string note = null)
        {
            hudUntil = Time.unscaledTime + 3f;
            hudNote = note;
        }

        /// <summary>
        /// A status line for the HUD, or null to show nothing.
        /// </summary>
        public string TvStatusLine(out bool playing)
        {
            // Reports playing only when no problem line applies.
            playing = false;
            VideoEntry entry = CurrentEntry;
            if (entry == null) return null;
            if (entry.Invalid != null) return entry.Invalid;

            TVController tv = TVController.Current;
            // Checked in order: an invalid entry, a failed TV, then loading while the TV is on.
            if (tv != null && tv.Failed) return "This video can't be played";
            if (tv != null && tv.Script != null && tv.Script.tvOn && tv.Buffering) return "Loading...";

            playing = true;
            return $"Playing: {Shorten(entry.Name)}";
        }

        /// <summary>
        /// Keeps the total at max characters, ellipsis included: a 40-character name becomes 29
        /// characters plus "...".
        /// </summary>
        private static string Shorten(string s, int max = 32)
        {
            return s.Length > max ? s.Substring(0, max - 3) + "..." : s;
        }

        /// <summary>Current binding's display name, ie. "F7" or "Numpad5" — never hard-coded, since keyboard layouts differ.</summary>
        private static string Bind(InputAction action)
        {
            // Binding lookups that fail or return nothing show "?" so the HUD still draws.
            try
            {
                string s = action.GetBindingDisplayString();
                return string.IsNullOrEmpty(s) ? "?" : s;
            }
            catch (Exception)
            {
                return "?";
            }
        }

        private void OnGUI()
        {
            // Draws nothing while the HUD is turned off, its 3 s have run out, or there is no
            // local player.
            if (!Plugin.Cfg.ShowHud.Value || Time.unscaledTime > hudUntil || LocalPlayer == null) return;

            if (hudStyle == null)
            {
                hudStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, fontStyle = FontStyle.Bold, wordWrap = false };
                hudStyle.normal.textColor = new Color(1f, 0.55f, 0.15f);
                hudShadowStyle = new GUIStyle(hudStyle);
                hudShadowStyle.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
            }
            // Scales the font with screen height from 22 px at 1080: 720 px gives 15, with a floor
            // of 12.
            int fontSize = Mathf.Max(12, Mathf.RoundToInt(Screen.height / 1080f * 22f));
            hudStyle.fontSize = fontSize;
            hudShadowStyle.fontSize = fontSize;

            PluginConfig cfg = Plugin.Cfg;
            var lines = new List<string>();
            if (hudNote != null) lines.Add(hudNote);

            VideoEntry entry = CurrentEntry;
            if (entry != null)
                lines.Add($"CH {CurrentIndex + 1}/{Playlist.Count}   {Shorten(entry.Name, 40)}");

            string status = TvStatusLine(out bool playing);
            // The "Playing" line is left out, since the channel line above already names the
            // video.
            if (status != null && !playing) lines.Add(status);

            int percent = Mathf.RoundToInt(cfg.Volume.Value * 100f);
            // Ten-step bar: a volume of 0.73 gives 7 bars, 3 dots and 73%.
            int bars = Mathf.RoundToInt(cfg.Volume.Value * 10f);
            lines.Add(cfg.Muted.Value ? "VOLUME  MUTED" : $"VOLUME  [{new string('|', bars)}{new string('.', 10 - bars)}]  {percent}%");

            TVRemoteInputs inputs = Plugin.Inputs;
            lines.Add(Bind(inputs.Power) + " power   " + Bind(inputs.Previous) + " / " + Bind(inputs.Next) + " video   "
                + Bind(inputs.VolumeDown) + " / " + Bind(inputs.VolumeUp) + " volume   " + Bind(inputs.Mute) + " mute");

            string text = string.Join("\n", lines);
            // About 1.6 font heights per line, placed at 70% of the screen height.
            var rect = new Rect(0f, Screen.height * 0.7f, Screen.width, fontSize * 1.6f * lines.Count);
            // The shadow is drawn 2 px down and right first, so the coloured text sits on top of
            // it.
            GUI.Label(new Rect(rect.x + 2f, rect.y + 2f, rect.width, rect.height), text, hudShadowStyle);
            GUI.Label(rect, text, hudStyle);
        }
    }
}
