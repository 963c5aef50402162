/*
 * Unit tests that check Mp4Index, StreamBuffer and TVPlayer directly, without starting the example
 * process. The index tests build from files in the test media folder and check per-second byte
 * ranges and which files are refused. The buffer tests write byte ranges, then check when a block
 * counts as whole, how a read blocks, times out or ends, and what Drop keeps. The sound test
 * drives a TVPlayer with a clock that jumps back, then measures the silence the speaker records.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace LethalTV.Tests;

// The rules under the jobs: the MP4 index that streaming follows, the client's buffer of blocks, and the
// player's sound kept in step with the clock.
public class RuleTests
{
    private static string Media(string name) => Path.Combine(Player.Media, name);

    [Fact]
    public void IndexGivesEachSecondItsFileRange()
    {
        var ix = Mp4Index.Build(Media("big.mp4"));
        Assert.InRange(ix.Duration, 7.9, 8.1);
        // One entry per started second plus one, so a duration of 7.95 gives ceil(7.95) + 1 = 9
        // entries.
        Assert.Equal((int)Math.Ceiling(ix.Duration) + 1, ix.Seconds);
        Assert.Equal(new FileInfo(Media("big.mp4")).Length, ix.FileSize);
        for (int s = 0; s < ix.Seconds; s++)
        {
            // Each second's start byte lies before its end, and end bytes never go down from one
            // second to the next.
            Assert.InRange(ix.StartAt[s], 0, ix.EndBy[s]);
            if (s > 0) Assert.True(ix.EndBy[s] >= ix.EndBy[s - 1]);
        }
        Assert.True(ix.EndBy[ix.Seconds - 1] <= ix.FileSize);

        // A keyframe each second: playing from second 5 needs second 4 on, not the start
        Assert.InRange(ix.Start(5.5), ix.EndBy[2], ix.EndBy[4]);
        // Times before zero clamp to second 0, and times past the duration clamp to the last end
        // byte.
        Assert.Equal(ix.StartAt[0], ix.Start(-3));
        Assert.Equal(ix.EndBy[ix.Seconds - 1], ix.End(100));
        // PlayableUntil counts the seconds whose bytes are all present: one byte short of EndBy[0]
        // gives 0, exactly EndBy[4] gives 5.
        Assert.Equal(0, ix.PlayableUntil(ix.EndBy[0] - 1));
        Assert.Equal(5, ix.PlayableUntil(ix.EndBy[4]));
        Assert.Equal(ix.Seconds, ix.PlayableUntil(ix.FileSize));
    }

    [Fact]
    public void IndexRefusesWhatCantBeStreamed()
    {
        Assert.Null(Mp4Index.Build(Media("frag.mp4")));
        Assert.Null(Mp4Index.Build(Media("notes.txt")));
        string cut = Path.GetTempFileName();
        // The first 10000 bytes of a valid file stand for a download cut short.
        File.WriteAllBytes(cut, File.ReadAllBytes(Media("a.mp4"))[..10000]);
        Assert.Null(Mp4Index.Build(cut));
        File.Delete(cut);
    }

    [Fact]
    public void BufferBlockIsWholeOnlyWithAllItsUnits()
    {
        var b = new StreamBuffer(40000); // blocks of 16384, 16384 and 7232
        var data = new byte[16384];
        // These three writes are refused: one starts off a boundary, one is a short piece, one
        // crosses into block 1. The 8192-byte write is accepted but leaves block 0 half filled.
        Assert.False(b.Write(100, data, 0, 1024));
        Assert.False(b.Write(0, data, 0, 1000));
        Assert.False(b.Write(16384 - 1024, data, 0, 2048));
        Assert.True(b.Write(0, data, 0, 8192));
        Assert.False(b.HasBlock(0));
        Assert.Equal(0, b.ContiguousEnd(0));
        Assert.True(b.Write(8192, data, 0, 8192));
        Assert.True(b.HasBlock(0));
        Assert.True(b.Write(32768, data, 0, 7232));
        // Block 2 is whole, but the run from offset 100 stops at 16384 because block 1 is missing.
        Assert.Equal(16384, b.ContiguousEnd(100));
        Assert.Equal(new[] { 1 }, b.Missing(0, 40000, 10));
        // Offsets 20000 to 20001 fall inside block 1, and a limit of 0 lists nothing.
        Assert.Equal(new[] { 1 }, b.Missing(20000, 20001, 10));
        Assert.Empty(b.Missing(0, 40000, 0));
    }

    [Fact]
    public void BufferReadWaitsForItsBlockAndGivesUp()
    {
        var b = new StreamBuffer(20000);
        IntPtr dest = Marshal.AllocHGlobal(100);
        try
        {
            // With nothing written, the read gives up after its 100ms timeout; a callback
            // returning true also ends it with -1.
            Assert.Equal(-1, b.Read(0, dest, 100, 100, null));
            Assert.Equal(-1, b.Read(0, dest, 100, 5000, () => true));
            var data = Enumerable.Range(0, 16384).Select(i => (byte)i).ToArray();
            // Block 1 keeps completing while the read waits 400ms for block 0; the slow read gives the time waited
            int slow = 0;
            b.SlowRead = (_, ms) => slow = ms;
            var watch = Stopwatch.StartNew();
            Task.Run(() =>
            {
                // 3616 is 20000 - 16384, the whole short last block, written again and again so
                // the buffer keeps changing while block 0 is still missing.
                while (watch.ElapsedMilliseconds < 400) { b.Write(16384, data, 0, 3616); Thread.Sleep(1); }
                b.Write(0, data, 0, 16384);
            });
            // The data holds byte i at index i, so reading from offset 10 puts 10 first, and
            // ReadAhead becomes 10 + 100 = 110.
            Assert.Equal(100, b.Read(10, dest, 100, 5000, null));
            Assert.InRange(slow, 380, (int)watch.ElapsedMilliseconds + 20); // Environment.TickCount moves in steps of a few ms
            Assert.Equal(10, Marshal.ReadByte(dest));
            Assert.Equal(110, b.ReadAhead);
            Assert.Equal(0, b.Read(20000, dest, 100, 100, null));
            b.Close();
            Assert.Equal(-1, b.Read(0, dest, 100, 5000, null));
        }
        finally { Marshal.FreeHGlobal(dest); }
    }

    [Fact]
    public void BufferDropsBlocksOutsideTheWindowButKeepsPinnedOnes()
    {
        var b = new StreamBuffer(5 * 16384);
        var data = new byte[16384];
        for (int i = 0; i < 5; i++) b.Write(i * 16384L, data, 0, 16384);
        // The window 16384 to 49152 covers blocks 1 and 2, and the pinned range 0 to 100 keeps
        // block 0.
        b.Drop(16384, 3 * 16384, new[] { new System.Collections.Generic.KeyValuePair<long, long>(0, 100) });
        Assert.Equal(new[] { true, true, true, false, false }, Enumerable.Range(0, 5).Select(b.HasBlock));
        Assert.Equal(3 * 16384, b.BytesHeld);
    }

    [Fact]
    public void SoundWaitsWhenTheClockStepsBack()
    {
        var speaker = new UnityEngine.GameObject("Speaker").AddComponent<UnityEngine.AudioSource>();
        var heard = new List<float>();
        speaker.Played += (data, channels, rate) => { lock (heard) heard.AddRange(data); };
        var watch = Stopwatch.StartNew();
        using (var player = new TVPlayer("a", new FileByteSource(Media("a.mp4")), true, "video.mp4", 0, _ => true, speaker))
        {
            while (watch.Elapsed.TotalSeconds < 2.4)
            {
                // The clock runs true up to 1.2s, then reads 0.6s behind, so the sound already
                // played is ahead of it.
                player.Update(watch.Elapsed.TotalSeconds - (watch.Elapsed.TotalSeconds > 1.2 ? 0.6 : 0), null);
                Thread.Sleep(10);
            }
        }

        // The tone, then silence until the clock is back where the sound was, then the tone again
        float[] s;
        // Leading zeros come before the tone starts and are not part of the gap.
        lock (heard) s = heard.SkipWhile(x => x == 0f).ToArray();
        int longest = 0, run = 0;
        // The last 2205 samples (0.05s at 44100) are left out, so only the gap caused by the clock
        // step counts toward the longest run of zeros.
        foreach (float x in s.TakeWhile((_, i) => i < s.Length - 2205))
            longest = Math.Max(longest, run = x == 0f ? run + 1 : 0);
        Assert.InRange(longest / 44100.0, 0.45, 0.75);
        Assert.True(s.Skip(s.Length - 2205).Any(x => x != 0f));
    }
}
