/*
 * Serves a host's video file to the decoder: each Read locks the stream, seeks, reads into a
 * reusable managed chunk and copies it to native memory. Close takes the same lock, so a read
 * never runs on a disposed stream, and every read after Close returns -1.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace LethalTV;

// A host's video file. Every byte is already there, so reads never wait; one lock keeps seek and read together.
internal sealed class FileByteSource : IByteSource
{
    private readonly FileStream file;
    private byte[] chunk = new byte[65536];
    private bool closed;

    public long Length { get; }

    public FileByteSource(string path)
    {
        // A buffer size of 1 turns off FileStream's own buffering, since reads jump around and go
        // through chunk.
        file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.RandomAccess);
        Length = file.Length;
    }

    public int Read(long position, IntPtr dest, int count, int timeoutMs, Func<bool> abort)
    {
        if (position < 0 || count < 0) return -1;
        if (position >= Length || count == 0) return 0;
        lock (file)
        {
            if (closed || (abort != null && abort())) return -1;
            // chunk grows to fit the request, capped at 16 MiB (1 << 24), so a 20 MiB request
            // returns at most 16,777,216 bytes; timeoutMs goes unused because the bytes are local.
            if (chunk.Length < count) chunk = new byte[Math.Min(count, 1 << 24)];
            file.Position = position;
            int n = file.Read(chunk, 0, Math.Min(count, chunk.Length));
            Marshal.Copy(chunk, 0, dest, n);
            return n;
        }
    }

    public void Close()
    {
        lock (file)
        {
            closed = true;
            file.Dispose();
        }
    }
}
