using System;
using System.Collections;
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
    private static readonly string Dir = Load();

    private static string Load()
    {
        string dir = Directory.CreateTempSubdirectory("lethaltv").FullName;
        Environment.SetEnvironmentVariable("HOME", dir);
        Directory.SetCurrentDirectory(dir);
        Game.Load();
        return dir;
    }

    private static string Folder(params string[] videos)
    {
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
        return done();
    }

    private static void Run(IEnumerator routine)
    {
        while (routine.MoveNext()) Thread.Sleep(5);
    }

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
        Assert.True(FramesUntil(() => Game.Tv.tvSFX.clip?.name == "LethalTV"));
        Assert.False(Game.Tv.video.isPlaying);

        Game.Net.Shutdown();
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
        Assert.Equal(new[] { "a", "b", "C" }, VideoLibrary.Ready.Select(e => e.Name));
        string[] ids = VideoLibrary.Ready.Select(e => e.Id).ToArray();
        Assert.All(ids, id => Assert.True(VideoLibrary.IsValidId(id)));
        Assert.Equal(3, ids.Distinct().Count());

        Run(VideoLibrary.Scan());
        Assert.Equal(ids, VideoLibrary.Ready.Select(e => e.Id));
        File.SetLastWriteTimeUtc(Path.Combine(dir, "b.mp4"), DateTime.UtcNow.AddDays(-1));
        Run(VideoLibrary.Scan());
        string[] now = VideoLibrary.Ready.Select(e => e.Id).ToArray();
        Assert.Equal(new[] { true, false, true }, ids.Zip(now, (a, b) => a == b));

        foreach (string bad in new[] { null, "", "0123456789ABCDEF", "0123456789abcde", "../../etc/passwd" })
            Assert.False(VideoLibrary.IsValidId(bad));
    }

    [Fact]
    public void ClientMarksManifestEntriesItCantUse()
    {
        var mgr = TVSyncManager.Instance;
        Assert.False(mgr.InSession);
        typeof(TVSyncManager).GetField("isServer", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(mgr, false);
        void Manifest(int count, params (string Id, string Ext, long Size, double Duration)[] entries)
        {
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
        Assert.Equal(new[] { null, "Invalid video", "Invalid video", "Invalid video", "Invalid video", "Invalid video" }, mgr.Playlist.Select(e => e.Invalid));

        // A bad count, or a list cut short, leaves the playlist as it was
        Manifest(-1);
        Manifest(2, (id, ".mp4", 10, 1));
        Assert.Equal(6, mgr.Playlist.Count);
    }
}
