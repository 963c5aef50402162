using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Unity.Collections;
using Unity.Netcode;
using Xunit;

namespace LethalTV.Tests;

// The example's game loaded into the test process, once, in a game folder of its own.
public class InProcessTests
{
    /// <summary>
    /// Initialised once, before the first use of Dir, so the game loads only once for all tests of
    /// the class.
    /// </summary>
    private static readonly string Dir = Load();

    private static string Load()
    {
        string dir = Directory.CreateTempSubdirectory("lethaltv").FullName;
        // HOME and the working folder point into the temporary folder before the game loads, so
        // whatever it writes under them lands there.
        Environment.SetEnvironmentVariable("HOME", dir);
        Directory.SetCurrentDirectory(dir);
        Game.Load();
        return dir;
    }

    private static string Folder(params string[] videos)
    {
        // A fresh GUID-named folder per call, so one test's videos never show up in another test's
        // scan.
        string dir = Directory.CreateDirectory(Path.Combine(Dir, Guid.NewGuid().ToString("N"))).FullName;
        foreach (string v in videos) File.Copy(Path.Combine(Player.Media, v), Path.Combine(dir, v));
        return dir;
    }

    private static bool FramesUntil(Func<bool> done, double seconds = 10)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < until)
        {
            Game.Frame();
            Thread.Sleep(16);
        }
        // Checked once more, so a condition met right at the deadline still counts.
        return done();
    }

    /// <summary>
    /// Steps a coroutine by hand, without frames; whatever it yields is ignored.
    /// </summary>
    private static void Run(IEnumerator routine)
    {
        while (routine.MoveNext()) Thread.Sleep(5);
    }

    /// <summary>
    /// The game's own first clip and video playing, as without the plugin.
    /// </summary>
    private static bool Vanilla => Game.Tv.tvSFX.isPlaying && Game.Tv.tvSFX.clip == Game.Tv.tvAudioClips[0] && Game.Tv.video.isPlaying;

    [Fact]
    public void TvPlaysVanillaWithoutCustomVideosAndAfterTheSession()
    {
        Plugin.Cfg.VideoFolder.Value = Folder();
        Assert.True(Game.Start("host", (ushort)Player.FreePort()));
        Assert.True(FramesUntil(() => TVSyncManager.Instance.IsHost));
        Game.Tv.SwitchTVLocalClient();
        Assert.True(FramesUntil(() => Vanilla));

        Game.Net.Shutdown();
        Plugin.Cfg.VideoFolder.Value = Folder("a.mp4");
        Assert.True(Game.Start("host", (ushort)Player.FreePort()));
        // With one custom video the TV sound takes the plugin's clip and the vanilla video stays
        // stopped.
        Assert.True(FramesUntil(() => Game.Tv.tvSFX.clip?.name == "LethalTV"));
        Assert.False(Game.Tv.video.isPlaying);

        Game.Net.Shutdown();
        // After the session ends, the TV is still on and returns to the vanilla picture and sound.
        Assert.True(FramesUntil(() => Vanilla));
        Game.Tv.SwitchTVLocalClient();
        Assert.True(FramesUntil(() => !Game.Tv.tvOn));
    }

    [Fact]
    public void LibraryKeepsTheMp4sThatIndexAndIdsFollowTheFile()
    {
        string dir = Folder("b.mp4", "notes.txt", "frag.mp4", "a.mp4");
        File.Copy(Path.Combine(Player.Media, "c.mov"), Path.Combine(dir, "C.MOV"));
        Plugin.Cfg.VideoFolder.Value = dir;
        Run(VideoLibrary.Scan());
        // Only a, b and C remain. C sorts after b, so the order ignores case; in ordinal order "C"
        // would come before "a".
        Assert.Equal(new[] { "a", "b", "C" }, VideoLibrary.Ready.Select(e => e.Name));
        string[] ids = VideoLibrary.Ready.Select(e => e.Id).ToArray();
        Assert.All(ids, id => Assert.True(VideoLibrary.IsValidId(id)));
        Assert.Equal(3, ids.Distinct().Count());

        Run(VideoLibrary.Scan());
        // Rescanning unchanged files keeps every id, while a new write time on b changes only b's
        // id.
        Assert.Equal(ids, VideoLibrary.Ready.Select(e => e.Id));
        File.SetLastWriteTimeUtc(Path.Combine(dir, "b.mp4"), DateTime.UtcNow.AddDays(-1));
        Run(VideoLibrary.Scan());
        string[] now = VideoLibrary.Ready.Select(e => e.Id).ToArray();
        Assert.Equal(new[] { true, false, true }, ids.Zip(now, (a, b) => a == b));

        // "0123456789abcdef" serves as a valid id below. The upper-case, 15-character and path
        // forms are not valid.
        foreach (string bad in new[] { null, "", "0123456789ABCDEF", "0123456789abcde", "../../etc/passwd" })
            Assert.False(VideoLibrary.IsValidId(bad));
    }

    [Fact]
    public void ClientMarksManifestEntriesItCantUse()
    {
        var mgr = TVSyncManager.Instance;
        Assert.False(mgr.InSession);
        // Cleared so OnManifest treats this instance as a client outside any session.
        typeof(TVSyncManager).GetField("isServer", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(mgr, false);
        void Manifest(int count, params (string Id, string Ext, long Size, double Duration)[] entries)
        {
            // The fields follow the order OnManifest reads them: a flag, the count, then id, name,
            // extension, size and duration. The true passed with id and extension writes them as
            // one-byte characters.
            var w = new FastBufferWriter(256, Allocator.Temp, 4096);
            w.WriteValueSafe(true);
            w.WriteValueSafe(count);
            foreach (var e in entries)
            {
                w.WriteValueSafe(e.Id, true);
                w.WriteValueSafe("name", false);
                w.WriteValueSafe(e.Ext, true);
                w.WriteValueSafe(e.Size);
                w.WriteValueSafe(e.Duration);
            }
            typeof(TVSyncManager).GetMethod("OnManifest", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(mgr, new object[] { 0UL, new FastBufferReader(w, Allocator.Temp) });
        }

        const string id = "0123456789abcdef";
        Manifest(6, (id, ".MP4", 10, 1), ("ABC", ".mp4", 10, 1), (id, ".exe", 10, 1), (id, ".mov", 0, 1), (id, ".m4v", 10, double.NaN), (id, ".m4v", 10, 0));
        // Only the first entry is usable, and ".MP4" passes in upper case. A bad id, .exe, a size
        // of 0, or a NaN or zero duration each mark their entry.
        Assert.Equal(new[] { null, "Invalid video", "Invalid video", "Invalid video", "Invalid video", "Invalid video" }, mgr.Playlist.Select(e => e.Invalid));

        // A bad count, or a list cut short, leaves the playlist as it was
        Manifest(-1);
        Manifest(2, (id, ".mp4", 10, 1));
        Assert.Equal(6, mgr.Playlist.Count);
    }

    private static readonly BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    private static object Get(object o, string name) => o.GetType().GetField(name, Private).GetValue(o);

    [Fact]
    public void HostQueuesTheWantedRunsOnce()
    {
        Plugin.Cfg.VideoFolder.Value = Folder("big.mp4"); // 29 blocks
        Assert.True(Game.Start("host", (ushort)Player.FreePort()));
        var mgr = TVSyncManager.Instance;
        Assert.True(FramesUntil(() => mgr.Playlist.Count == 1));
        void Want(bool reset, params int[] runs)
        {
            var w = new FastBufferWriter(256, Allocator.Temp, 4096);
            w.WriteValueSafe(mgr.Playlist[0].Id, true);
            w.WriteValueSafe(reset);
            // Runs are start and length pairs. In the list above, 3 for 2 is already queued, 27
            // for 10 stops at the last block 28, 40 lies past the end, -1 is dropped, and a length
            // of 0 adds nothing.
            w.WriteValueSafe(runs.Length / 2);
            foreach (int x in runs) w.WriteValueSafe(x);
            typeof(TVSyncManager).GetMethod("OnWant", Private).Invoke(mgr, new object[] { 7UL, new FastBufferReader(w, Allocator.Temp) });
        }
        LinkedList<int> Queue() => (LinkedList<int>)Get(((IDictionary)Get(mgr, "viewers"))[7UL], "Queue");

        Want(false, 2, 3, 0, 1, 3, 2, 27, 10, 40, 1, -1, 2, 5, 0);
        Assert.Equal(new[] { 2, 3, 4, 0, 27, 28 }, Queue());
        // A reset replaces the queue rather than adding to it.
        Want(true, 6, 2);
        Assert.Equal(new[] { 6, 7 }, Queue());
        Game.Net.Shutdown();
        // Ends the session, so later tests find none.
        Assert.True(FramesUntil(() => !mgr.InSession));
    }

    [Fact]
    public void StreamWindowGrowsWhileTheRoundTripHoldsAndIsCutWhenItGrows()
    {
        var mgr = TVSyncManager.Instance;
        var type = typeof(TVSyncManager).GetNestedType("Viewer", BindingFlags.NonPublic);
        object v = Activator.CreateInstance(type);
        int chunk = (int)Get(mgr, "chunkSize"), max = (int)Get(mgr, "maxWindow");
        type.GetField("Window").SetValue(v, chunk * 2);
        type.GetField("MinuteStarted").SetValue(v, UnityEngine.Time.realtimeSinceStartup);
        type.GetField("LastCut").SetValue(v, -1f);
        int Adjust(float rtt)
        {
            typeof(TVSyncManager).GetMethod("AdjustWindow", Private).Invoke(mgr, new object[] { v, rtt, (long)chunk });
            return (int)type.GetField("Window").GetValue(v);
        }

        // A first short round trip grows the window from two chunks. A thousand more steady ones
        // reach the maximum, and it stays there.
        Assert.True(Adjust(0.01f) > chunk * 2);
        for (int i = 0; i < 1000; i++) Adjust(0.02f);
        Assert.Equal(max, Adjust(0.02f));
        // A round trip ten times the steady one cuts the window to 60% of the maximum, for example
        // 60 for a maximum of 100.
        Assert.Equal((int)(max * 0.6f), Adjust(0.2f));
        Assert.Equal((int)(max * 0.6f), Adjust(0.2f)); // once a round trip
    }
}
