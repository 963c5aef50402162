using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace LethalTV.Tests;

// The jobs of one player hosting with the example.
public class HostTests
{
    /// <summary>
    /// The key help that closes each HUD message.
    /// </summary>
    private const string Keys = "\\ power   [ / ] video   - / = volume   ' mute";

    [Fact]
    public void PluginLoadsWithItsSettingsKeysAndPatches()
    {
        using var p = new Player();
        p.Start("host", Player.FreePort());
        p.WaitFor($"LethalTV 1.1.0 loaded. Host video folder: {p.Videos}");
        p.WaitFor("Hosting with 0 custom video(s).");
        string cfg = File.ReadAllText(p.Cfg);
        // On first load the config file is written with both sections, default values and range
        // notes.
        foreach (string s in new[] { "[Host]", "[Player]", "## Let other players change videos", "VideoFolder = \n", "Shuffle = false",
                     "# Default value: 20", "RemoteRange = 20", "# Acceptable value range: From 4 to 60", "BufferSeconds = 10" })
            Assert.Contains(s, cfg);

        // The manager runs, the TV got its controller from the patches, and the keys are bound
        p.Send("]");
        // With no custom videos, the video key only shows this notice, followed by the volume bar
        // and the keys.
        Assert.EndsWith("The host has no custom videos / VOLUME  [||||||||||]  100% / " + Keys, p.WaitFor("HUD: The host"));
        p.Quit();

        // The folder is read from the config file again on the next start.
        File.WriteAllText(p.Cfg, cfg.Replace("VideoFolder = \n", "VideoFolder = /srv/tv\n"));
        p.Start("host", Player.FreePort());
        p.WaitFor("LethalTV 1.1.0 loaded. Host video folder: /srv/tv");
        p.Quit();
    }

    [Fact]
    public void PlaylistHoldsTheVideosInFileNameOrder()
    {
        // Five files give three videos. notes.txt and frag.mp4 are left out and c.mov is kept. The
        // order is a, b, c by name, not the order given here.
        using var p = new Player(new[] { "c.mov", "notes.txt", "b.mp4", "frag.mp4", "a.mp4" });
        p.Host(3);
        p.Send("\\");
        p.WaitFor("Tip: Switch TV : [E] / Playing: a");
        p.Send("]");
        p.WaitFor("CH 2/3   b");
        p.Send("]");
        p.WaitFor("CH 3/3   c");
    }

    [Fact]
    public void TimelineGoesOnToTheNextVideoAndWraps()
    {
        using var p = new Player(new[] { "a.mp4", "b.mp4", "c.mov" });
        p.Host(3);
        p.Send("\\");
        // No key is sent after power, so the timeline moves on by itself and comes back to a after
        // c.
        foreach (string name in new[] { "a", "b", "c", "a" }) p.WaitFor(6, "Playing: " + name);
    }

    [Fact]
    public void RemoteChangesVideoVolumeAndPowerInRange()
    {
        using var p = new Player(new[] { "big.mp4", "c.mov" }, "[Player]\nVolume = 0.5\n");
        p.Host(2);
        p.Send("\\");
        p.WaitFor("HUD: TV on");
        p.Send("]");
        p.WaitFor("CH 2/2   c");
        p.Send("[");
        p.WaitFor("CH 1/2   big");
        // Each key moves the volume by a tenth, shown as ten cells: 0.5, then 0.6, 0.5 and 0.4.
        foreach (var (key, shown) in new[] { ("=", "[||||||....]  60%"), ("-", "[|||||.....]  50%"), ("-", "[||||......]  40%") })
        {
            p.Send(key);
            p.WaitFor("VOLUME  " + shown);
        }
        Assert.Contains("Volume = 0.4", File.ReadAllText(p.Cfg));
        p.Send("'");
        p.WaitFor("VOLUME  MUTED");
        Assert.Contains("Muted = true", File.ReadAllText(p.Cfg));

        // Out of the ship and too far from the TV, the keys do nothing
        p.Send("walk 30");
        p.Send("]");
        Assert.False(p.Comes("Playing: c", 1.5));
        p.Send("walk 10");
        p.Send("]");
        p.WaitFor("Playing: c");
        p.Send("\\");
        p.WaitFor("HUD: TV off");
    }

    [Fact]
    public void HudCanBeHidden()
    {
        using var p = new Player(new[] { "a.mp4" }, "[Player]\nShowHud = false\n");
        p.Host(1);
        p.Send("\\");
        p.WaitFor("Playing: a");
        // Only the HUD lines are hidden; "Playing" still comes.
        Assert.False(p.Comes("HUD: T", 1.5));
    }

    [Fact]
    public void PlaysPictureFittedAndSoundAtThePersonalVolume()
    {
        using var p = new Player(new[] { "a.mp4", "b.mp4" }, "[Player]\nVolume = 0.5\n");
        string snap = Path.Combine(p.Dir, "s.bmp"), wav = Path.Combine(p.Dir, "r.wav");
        p.Host(2);
        p.Send("record " + wav);
        p.Send("\\");
        p.WaitFor("Playing: a");

        // 4:3 in the 320x256 screen: 240 rows, bars of 8 above and below
        Assert.True(SnapUntil(p, snap, c => c.R > 200 && c.G < 60 && c.B < 60), "no red picture");
        // Row 3 lies in the top bar and row 12 inside the picture.
        Assert.Equal((0, 0, 0), Player.Pixel(snap, 160, 3));
        Assert.True(Player.Pixel(snap, 160, 12).R > 200);

        // The next video from its start: black while it loads, never the old picture
        p.Send("]");
        p.WaitFor("CH 2/2   b");
        p.Send("snap " + snap);
        p.WaitFor("Snapped");
        // Right after the switch the centre is not red, so a's last frame was not kept.
        Assert.True(Player.Pixel(snap, 160, 128).R < 60);
        Assert.True(SnapUntil(p, snap, c => c.B > 200 && c.R < 60), "no blue picture");
        // b is fitted with deeper bars: row 30 is still bar and row 45 is picture.
        Assert.Equal((0, 0, 0), Player.Pixel(snap, 160, 30));
        Assert.True(Player.Pixel(snap, 160, 45).B > 200);

        // Half a second of tone is recorded before muting, and 0.8 s of silence after it.
        Thread.Sleep(500);
        p.Send("'");
        p.WaitFor("VOLUME  MUTED");
        Thread.Sleep(800);
        p.Quit();

        // The tone at half volume (the videos' tones peak at 1/8), then silence
        var (samples, rate) = Player.Wav(wav);
        Assert.Equal(44100, rate);
        // Half of a 1/8 peak is 0.0625.
        Assert.InRange(samples.Max(Math.Abs), 0.05f, 0.075f);
        // The last quarter second, 11025 samples at 44100 Hz, must be exactly zero.
        Assert.True(samples.TakeLast(rate / 4).All(s => s == 0f));
    }

    [Fact]
    public void VideoThatCantBeDecodedIsSkippedInTime()
    {
        using var p = new Player(new[] { "broken.mp4", "c.mov" });
        p.Host(2);
        p.Send("\\");
        p.WaitFor("TV couldn't play 'broken'");
        p.WaitFor("Tip: Switch TV : [E] / This video can't be played");
        // broken's slot is left within 6 s for the next video.
        p.WaitFor(6, "Playing: c");
    }

    // Snaps the screen until its centre passes the check
    internal static bool SnapUntil(Player p, string snap, Func<(int B, int G, int R), bool> check)
    {
        // Up to 40 snaps 100 ms apart, a little over four seconds in all.
        for (int i = 0; i < 40; i++)
        {
            p.Send("snap " + snap);
            p.WaitFor("Snapped");
            // 160,128 is the centre of the 320x256 screen.
            if (check(Player.Pixel(snap, 160, 128))) return true;
            Thread.Sleep(100);
        }
        return false;
    }
}
