using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LethalTV.Tests;

// The example run as a player would run it: its own game folder (and home), typed lines in, printed lines out.
internal sealed class Player : IDisposable
{
    public static readonly string Media = Path.Combine(AppContext.BaseDirectory, "media");
    public readonly string Dir = Directory.CreateTempSubdirectory("lethaltv").FullName;
    public string Videos => Path.Combine(Dir, "Videos", "LethalTV");
    public string Cfg => Path.Combine(Dir, "BepInEx", "config", "dalmelix.LethalTV.cfg");
    private readonly List<string> lines = new();
    private Process process;
    private int seen;

    // Copies test videos into the default video folder, and writes settings into the .cfg before the start.
    public Player(string[] videos = null, string cfg = null)
    {
        if (videos != null) Directory.CreateDirectory(Videos);
        foreach (string v in videos ?? Array.Empty<string>()) File.Copy(Path.Combine(Media, v), Path.Combine(Videos, v));
        if (cfg == null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(Cfg));
        File.WriteAllText(Cfg, cfg);
    }

    /// <summary>
    /// Binding port 0 lets the OS pick a free port, which is released at once, so another process
    /// could still take it before the example binds it.
    /// </summary>
    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public Player Start(string mode, int port)
    {
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir, RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), mode, "--port", port.ToString() }) info.ArgumentList.Add(a);
        // Each player gets its own home as well as its own game folder, so parallel players never
        // share settings or videos.
        info.Environment["HOME"] = Dir;
        process = Process.Start(info);
        process.OutputDataReceived += (_, e) =>
        {
            // A null line marks the end of the output stream.
            if (e.Data == null) return;
            // Wakes any WaitFor blocked on the list.
            lock (lines) { lines.Add(e.Data); Monitor.PulseAll(lines); }
        };
        process.BeginOutputReadLine();
        return this;
    }

    // Hosts, and waits for the playlist of this many videos, from before or after hosting started
    public Player Host(int videos, int port = 0)
    {
        Start("host", port == 0 ? FreePort() : port);
        // Either line will do, because the playlist may be reported before or after the hosting
        // line.
        WaitFor($"Hosting with {videos} custom video(s)", $"Playlist updated: {videos} video(s)");
        return this;
    }

    public void Send(string line) => process.StandardInput.WriteLine(line);

    // The first line after the last one waited for that holds one of the texts; fails with the whole output.
    public string WaitFor(params string[] texts) => WaitFor(20, texts);

    public string WaitFor(double seconds, params string[] texts)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        lock (lines)
        {
            while (true)
            {
                int i = lines.FindIndex(seen, l => texts.Any(l.Contains));
                // Moving past the match keeps the same line from answering a later wait.
                if (i >= 0) { seen = i + 1; return lines[i]; }
                if (DateTime.UtcNow > until) Assert.Fail($"No line with \"{texts[0]}\" in:\n{string.Join("\n", lines)}");
                // The 100ms timeout rechecks the deadline even when nothing is printed.
                Monitor.Wait(lines, 100);
            }
        }
    }

    // Whether a line holding the text comes within the time
    public bool Comes(string text, double seconds)
    {
        try { WaitFor(seconds, text); return true; }
        catch (Xunit.Sdk.FailException) { return false; }
    }

    // Waits only for what is printed from now on
    public void SkipOutput()
    {
        lock (lines) seen = lines.Count;
    }

    public string Output()
    {
        lock (lines) return string.Join("\n", lines);
    }

    public void Quit()
    {
        Send("quit");
        Assert.True(process.WaitForExit(20000), "the example didn't quit");
        // Waiting without a timeout also lets the redirected output finish arriving.
        process.WaitForExit();
    }

    public void Dispose()
    {
        if (process != null && !process.HasExited) process.Kill();
        // Files may still be held open briefly after a kill, so deletion is best effort.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }

    // The BGR colour at (x, y) of a snap, y from the top
    public static (int B, int G, int R) Pixel(string bmp, int x, int y)
    {
        byte[] d = File.ReadAllBytes(bmp);
        // BMP width is at byte 18 and height at byte 22, with pixel data from byte 54 at 4 bytes
        // per pixel.
        int w = BitConverter.ToInt32(d, 18), h = BitConverter.ToInt32(d, 22);
        // Rows are stored bottom-up, so with w=4, h=2, x=1, y=0 this gives 54 + (1*4+1)*4 = 74.
        int p = 54 + ((h - 1 - y) * w + x) * 4;
        return (d[p], d[p + 1], d[p + 2]);
    }

    // A recording's samples, and its rate
    public static (float[] Samples, int Rate) Wav(string path)
    {
        byte[] d = File.ReadAllBytes(path);
        // The samples are 32-bit floats after a 44-byte header, so 4044 bytes give 1000 samples.
        var s = new float[(d.Length - 44) / 4];
        Buffer.BlockCopy(d, 44, s, 0, s.Length * 4);
        return (s, BitConverter.ToInt32(d, 24));
    }
}
