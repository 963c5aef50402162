using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace LethalTV;

// One streamed video, stored in 16KB blocks kept in the game's memory and never on disk. Blocks outside
// the range being watched can be dropped, so memory use follows what's being watched right now.
internal sealed class StreamBuffer : IByteSource
{
    /// <summary>
    /// Blocks hold 16 units of 1KB, so a block's written units fit in the bits of one int.
    /// </summary>
    public const int BlockSize = 16384;
    public const int UnitSize = 1024;    // the smallest piece a block is written in

    public long Length { get; }
    public int BlockCount => blocks.Length;
    public long BytesHeld
    {
        get { lock (gate) return held; }
    }

    private readonly object gate = new();
    private readonly byte[][] blocks;
    private readonly int[] units;
    private bool closed;
    private long held;

    // Called with the read position and the milliseconds waited when a read had to wait 200ms or more.
    public Action<long, int> SlowRead;

    public StreamBuffer(long length)
    {
        Length = length;
        // Rounded up: a 40000-byte video gets 3 blocks, the last one 7232 bytes.
        int b = (int)((length + BlockSize - 1) / BlockSize);
        blocks = new byte[b][];
        units = new int[b];
    }

    private int BlockLength(int b) => (int)Math.Min(BlockSize, Length - (long)b * BlockSize);
    /// <summary>
    /// One bit per unit. Only the last block can be shorter: 2500 bytes is 3 units, so the mask is
    /// 0b111.
    /// </summary>
    private int FullMask(int b) => (int)((1L << ((BlockLength(b) + UnitSize - 1) / UnitSize)) - 1);
    private bool Complete(int b) => blocks[b] != null && units[b] == FullMask(b);

    public bool HasBlock(int b)
    {
        lock (gate) return b >= 0 && b < blocks.Length && Complete(b);
    }

    public bool Write(long offset, byte[] data, int start, int count)
    {
        // A write starts on a unit boundary and stays inside one block. Only the write that ends
        // the video may be a part unit.
        if (offset < 0 || count <= 0 || offset % UnitSize != 0 || offset + count > Length) return false;
        int b = (int)(offset / BlockSize);
        int d = (int)(offset % BlockSize);
        if (d + count > BlockLength(b) || (count % UnitSize != 0 && offset + count != Length)) return false;
        lock (gate)
        {
            // After Close nothing is stored again, so a late download can't bring memory back.
            if (closed) return false;
            if (blocks[b] == null)
            {
                blocks[b] = new byte[BlockLength(b)];
                units[b] = 0;
                held += blocks[b].Length;
            }
            Buffer.BlockCopy(data, start, blocks[b], d, count);
            // Readers only use complete blocks, so a unit is marked once all its bytes have been
            // copied in.
            for (int p = d / UnitSize; p < (d + count + UnitSize - 1) / UnitSize; p++) units[b] |= 1 << p;
            // Waiting reads are only woken when a whole block is done, since they can't use part
            // of one.
            if (Complete(b)) Monitor.PulseAll(gate);
        }
        return true;
    }

    public long ContiguousEnd(long from)
    {
        if (from >= Length) return Length;
        lock (gate)
        {
            int b = (int)(Math.Max(0, from) / BlockSize);
            while (b < blocks.Length && Complete(b)) b++;
            // The result is never before `from`, even when the block holding `from` is missing.
            return Math.Max(from, Math.Min(Length, (long)b * BlockSize));
        }
    }

    // Which blocks of the range are still to get, most urgent first (`from` is the player's position).
    public List<int> Missing(long from, long to, int max)
    {
        var l = new List<int>();
        if (to <= from) return l;
        lock (gate)
        {
            int b = (int)(Math.Max(0, from) / BlockSize);
            // `to` is exclusive, so the last block is the one holding byte to - 1.
            int e = (int)Math.Min(blocks.Length - 1, (Math.Min(to, Length) - 1) / BlockSize);
            for (int i = b; i <= e && l.Count < max; i++) if (!Complete(i)) l.Add(i);
        }
        return l;
    }

    // Frees the blocks outside the range being watched, except ones a read is waiting on (`pinned`).
    public void Drop(long keepFrom, long keepTo, IList<KeyValuePair<long, long>> pinned)
    {
        lock (gate)
        {
            for (int b = 0; b < blocks.Length; b++)
            {
                if (blocks[b] == null) continue;
                long p = (long)b * BlockSize;
                long e = p + BlockLength(b);
                if (e <= keepFrom || p >= keepTo)
                {
                    bool pin = false;
                    // Pinned ranges run from Key up to but not including Value.
                    if (pinned != null) foreach (var r in pinned) if (e > r.Key && p < r.Value) { pin = true; break; }
                    if (!pin) { held -= blocks[b].Length; blocks[b] = null; units[b] = 0; }
                }
            }
        }
    }

    // The furthest point reads have asked for since the last reset.
    public long ReadAhead { get; private set; }

    public void ResetReadAhead(long position)
    {
        lock (gate) ReadAhead = position;
    }

    // Fills `dest`, waiting for the blocks being played; returns -1 if the video is gone, the read was aborted or waiting timed out.
    public int Read(long position, IntPtr dest, int count, int timeoutMs, Func<bool> abort)
    {
        if (position >= Length || count <= 0) return 0;
        count = (int)Math.Min(count, Length - position);
        int done = 0;
        int waited = 0;
        int start = Environment.TickCount;
        lock (gate)
        {
            while (done < count)
            {
                if (closed || (abort != null && abort())) return -1;
                long p = position + done;
                int b = (int)(p / BlockSize);
                if (!Complete(b))
                {
                    // Bytes are already copied, so a short read is returned instead of waiting for
                    // the next block.
                    if (done > 0) break;
                    if (waited >= timeoutMs) return -1;
                    // The 50ms limit means abort and the timeout are checked even when no write
                    // arrives.
                    Monitor.Wait(gate, 50);
                    waited = Environment.TickCount - start;
                    continue;
                }
                int o = (int)(p % BlockSize);
                int t = Math.Min(count - done, blocks[b].Length - o);
                Marshal.Copy(blocks[b], o, dest + done, t);
                done += t;
            }
        }
        // Called outside the lock, so writers and other reads aren't held up by the callback.
        if (waited >= 200) SlowRead?.Invoke(position, waited);
        // Records the end that was asked for, even when the read came back short.
        lock (gate) if (position + count > ReadAhead) ReadAhead = position + count;
        return done;
    }

    public void Close()
    {
        lock (gate)
        {
            closed = true;
            for (int b = 0; b < blocks.Length; b++) blocks[b] = null;
            held = 0;
            // Wakes any read that is waiting, so it sees `closed` and returns -1.
            Monitor.PulseAll(gate);
        }
    }
}
