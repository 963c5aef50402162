using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace LethalTV.Tests;

// The jobs of a second player joining a host, both run with the example.
public class ClientTests
{
    /// <summary>
    /// Kept from the last Join so a test can bring another player to the same host. xUnit runs the
    /// tests of one class one at a time, so no two running tests share it.
    /// </summary>
    private static int port;

    /// <summary>
    /// Starts a host with these videos and a joining player. It returns once the client has the
    /// host's whole playlist, so each test begins after the manifest has arrived.
    /// </summary>
    private static (Player Host, Player Client) Join(string[] videos, string hostCfg = null)
    {
        port = Player.FreePort();
        var host = new Player(videos, hostCfg).Host(videos.Length, port);
        var client = new Player().Start("join", port);
        client.WaitFor($"Host playlist: {videos.Length} video(s).");
        return (host, client);
    }

    [Fact]
    public void ClientShowsTheHostsVideo()
    {
        var (host, client) = Join(new[] { "a.mp4", "b.mp4", "c.mov" });
        using (host)
        using (client)
        {
            client.WaitFor("Playing: a");
            host.Send("]");
            client.WaitFor("Tip: Switch TV : [E] / Playing: b");
            // The client's TV comes on at the channel the host moved to, 2 of 3.
            client.Send("\\");
            client.WaitFor("CH 2/3   b");
        }
    }

    [Fact]
    public void ClientPlaysFromTheStreamAndStopsInTheFactory()
    {
        // The cap stretches big.mp4's transfer over several seconds, so the host prints more than
        // one rate measure.
        var (host, client) = Join(new[] { "a.mp4", "big.mp4" }, "[Host]\nStreamUploadCapKBps = 100\n");
        using (host)
        using (client)
        {
            string snap = Path.Combine(client.Dir, "s.bmp"), wav = Path.Combine(client.Dir, "r.wav");
            client.Send("record " + wav);
            host.Send("]");
            host.WaitFor("Playing: big");
            client.Send("\\");
            host.WaitFor("Streaming 'big' to client 1");

            // Near the cap, measured by the host every two seconds. Switched to from its beginning, the client wants
            // the whole file (about 4.7 s at the cap); the second measure, the first over two whole seconds, falls within it.
            // The third is waited for too, so that the recording holds the tone before the factory.
            for (int i = 0; i < 3; i++)
            {
                var rate = Regex.Match(host.WaitFor("Streaming to client 1:"), @"(\d+) KB/s");
                // 60 to 130 KB/s brackets the cap of 100.
                if (i == 1) Assert.InRange(int.Parse(rate.Groups[1].Value), 60, 130);
            }
            Assert.True(HostTests.SnapUntil(client, snap, c => c.R + c.G + c.B > 100), "no picture from the stream");

            // The measure that holds the last blocks sent before the stop can still come up to two seconds later
            client.Send("factory");
            // 4.5 s outlasts that late measure, so it is printed and skipped before the check for
            // silence.
            Thread.Sleep(4500);
            host.SkipOutput();
            Assert.False(host.Comes("Streaming to client 1:", 5));
            client.Quit();
            var (samples, _) = Player.Wav(wav);
            // At the default full volume the tone peaks near 1/8, which is 0.125.
            Assert.InRange(samples.Max(Math.Abs), 0.1f, 0.15f);
        }
    }

    [Fact]
    public void ClientRemoteChangesVideoForBothButKeepsItsOwnVolume()
    {
        var (host, client) = Join(new[] { "a.mp4", "b.mp4" });
        using (host)
        using (client)
        {
            client.Send("]");
            host.WaitFor("Tip: Switch TV : [E] / Playing: b");
            client.WaitFor("Tip: Switch TV : [E] / Playing: b");
            client.Send("-");
            client.WaitFor("VOLUME  [|||||||||.]  90%");
            // Volume is personal: the client saves 0.9 and the host keeps 1.
            Assert.Contains("Volume = 0.9", File.ReadAllText(client.Cfg));
            Assert.Contains("Volume = 1", File.ReadAllText(host.Cfg));
        }
    }

    [Fact]
    public void HostCanDisallowClientControl()
    {
        var (host, client) = Join(new[] { "a.mp4", "b.mp4" }, "[Host]\nAllowClientControl = false\n");
        using (host)
        using (client)
        {
            client.Send("]");
            client.WaitFor("HUD: The host has disabled changing videos");
            Assert.False(host.Comes("Playing: b", 1.5));
        }
    }

    [Fact]
    public void LeavingEndsQuietlyOnBothSides()
    {
        var (host, client) = Join(new[] { "a.mp4" });
        using (host)
        using (client)
        {
            client.Send("\\");
            host.WaitFor("Streaming 'a' to client 1");
            client.Quit();
            host.Send("\\");
            host.WaitFor("HUD: TV on");
            // Leaving in the middle of a stream must log no error on the host.
            Assert.DoesNotContain("[Error", host.Output());

            // The same host takes a new client on the port saved by Join.
            var second = new Player().Start("join", port);
            using (second)
            {
                second.WaitFor("Playing: a");
                host.Quit();
                second.WaitFor("Tip: Switch TV : [E]");
            }
        }
    }
}
