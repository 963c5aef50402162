using System;

namespace LethalTV;

// What the decoder reads a video from: a host's file, or a client's StreamBuffer.
internal interface IByteSource
{
    long Length { get; }

    // Copies up to `count` bytes at `position` into `dest`, waiting up to `timeoutMs` for them; the number of
    // bytes copied, 0 at the end, or -1 if the source is gone, `abort` said stop, or the wait timed out.
    int Read(long position, IntPtr dest, int count, int timeoutMs, Func<bool> abort);

    void Close();
}
