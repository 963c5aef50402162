/*
 * Decodes one media source on a background thread and passes decoded video frames and audio blocks
 * to callers through queues guarded by gate. The constructor starts the thread with the start time
 * posted as a seek. Run opens the reader, selects the first video and audio streams, reads their
 * formats and then runs Loop. Loop applies pending seeks, reads from whichever stream lags while
 * its queue has room and canRead allows, and hands samples to QueueFrame or QueueAudio. Callers
 * drain with TakeFrame and TakeAudio, return pixel arrays through Recycle for reuse, and Seek
 * clears both queues.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace LethalTV
{
    /// <summary>
    /// Reads one media source through Media Foundation's SourceReader. Demuxing, decoding and the conversion of
    /// video to RGB32 and audio to float samples all happen inside Media Foundation.
    /// A dedicated thread reads, queues decoded frames and small audio blocks for the main thread to present.
    /// Seeking repositions the reader rather than recreating it.
    /// </summary>
    internal sealed class MfDecoder : IDisposable
    {
        /// <summary>
        /// Loop stops reading video once this many frames wait unpresented, which bounds how many
        /// Width*Height*4 arrays the queue holds.
        /// </summary>
        const int MaxQueuedFrames = 6;
        /// <summary>
        /// Seconds of queued audio, as counted in queuedAudioSeconds, at or beyond which Loop stops
        /// reading audio.
        /// </summary>
        const double MaxQueuedAudio = 1.5;
        public int Width { get; private set; }
        public int Height { get; private set; }
        public int Channels { get; private set; }
        public int SampleRate { get; private set; }
        public bool HasVideo { get; private set; }
        public bool HasAudio { get; private set; }
        public bool Opened { get; private set; }
        public bool VideoEnded { get; private set; }
        public bool AudioEnded { get; private set; }
        public string Error { get; private set; }
        /// <summary>
        /// Width-to-height ratio of one pixel taken from the media type; stays 1 when the attribute
        /// is absent or its denominator is zero.
        /// </summary>
        public float PixelAspect { get; private set; } = 1f;
        /// <summary>
        /// Counts frames converted in QueueFrame, including ones dropped because a seek was
        /// pending; written only by the decoder thread, without the lock.
        /// </summary>
        public long FramesDecoded;
        /// <summary>
        /// Running sum of wall-clock time spent inside ReadSample calls.
        /// </summary>
        public double DecodeSeconds;

        /// <summary>
        /// Bottom-up rows of Width*Height*4 bytes with alpha forced to 255, plus the presentation
        /// time in seconds.
        /// </summary>
        public sealed class Frame
        {
            public double Time;
            public byte[] Pixels;
        }

        /// <summary>
        /// Samples for all channels together; Samples.Length / (Channels*SampleRate) is its
        /// duration, as QueueAudio and TakeAudio count it.
        /// </summary>
        public sealed class AudioChunk
        {
            public double Time;
            public float[] Samples;
        }

        readonly IByteSource byteSource;
        readonly bool closeSource;
        readonly string nameHint;
        /// <summary>
        /// Asked with a time in seconds before each read; false makes Loop sleep 10 ms and ask
        /// again.
        /// </summary>
        readonly Func<double, bool> canRead;
        readonly Thread thread;
        /// <summary>
        /// Set by Dispose and read without taking gate; volatile so the decoder thread sees the
        /// change.
        /// </summary>
        volatile bool stopping;

        /// <summary>
        /// Guards frames, pool, audio, queuedAudioSeconds, seekRequest and the Width/Height pair
        /// between the decoder thread and callers.
        /// </summary>
        readonly object gate = new();
        readonly Queue<Frame> frames = new();
        /// <summary>
        /// Pixel arrays handed back by Seek, TakeFrame and Recycle and reused by QueueFrame;
        /// cleared when the frame size changes.
        /// </summary>
        readonly Stack<byte[]> pool = new();
        readonly Queue<AudioChunk> audio = new();
        /// <summary>
        /// Raised in QueueAudio, lowered in TakeAudio and reset to 0 by Seek.
        /// </summary>
        double queuedAudioSeconds;
        /// <summary>
        /// Pending seek in seconds, or -1 when none; Loop swaps it back to -1 when applying it, and
        /// a non-negative value makes QueueFrame and QueueAudio drop what they just decoded.
        /// </summary>
        double seekRequest = -1;
        /// <summary>
        /// Row pitch in bytes from the video type; its sign tells QueueFrame which row order the
        /// buffer uses.
        /// </summary>
        int stride;

        public MfDecoder(IByteSource byteSource, bool closeSource, string nameHint, double startAt, Func<double, bool> canRead)
        {
            this.byteSource = byteSource;
            this.closeSource = closeSource;
            this.nameHint = nameHint;
            this.canRead = canRead;
            // The start position goes in as a seek so Loop positions the reader before its first
            // read; negative values become 0.
            seekRequest = Math.Max(0, startAt);
            thread = new Thread(Run) { IsBackground = true, Name = "LethalTV decoder" };
            thread.Start();
        }

        /// <summary>
        /// Callable from any thread: queued frames return their arrays to the pool and queued audio
        /// is dropped at once, while the reader itself moves only when Loop next takes seekRequest,
        /// so a second call before then replaces the first.
        /// </summary>
        public void Seek(double seconds)
        {
            lock (gate)
            {
                seekRequest = Math.Max(0, seconds);
                while (frames.Count > 0) pool.Push(frames.Dequeue().Pixels);
                audio.Clear();
                queuedAudioSeconds = 0;
            }
        }

        /// <summary>
        /// Returns the latest frame whose time is at or before clock, pooling the arrays of older
        /// due frames, or null when none is due. Example: queued 1.00, 1.04, 1.08 with clock 1.05
        /// returns the 1.04 frame, pools the 1.00 array and leaves 1.08 queued.
        /// </summary>
        public Frame TakeFrame(double clock)
        {
            lock (gate)
            {
                Frame due = null;
                while (frames.Count > 0 && frames.Peek().Time <= clock)
                {
                    if (due != null) pool.Push(due.Pixels);
                    due = frames.Dequeue();
                }
                return due;
            }
        }

        /// <summary>Timestamp of the next frame waiting to be presented, NaN if none is queued.</summary>
        public double NextFrameTime()
        {
            lock (gate) return frames.Count > 0 ? frames.Peek().Time : double.NaN;
        }

        /// <summary>
        /// Only arrays matching the current Width*Height*4 go back to the pool, so buffers from
        /// before a size change are left to the garbage collector.
        /// </summary>
        public void Recycle(Frame f)
        {
            if (f == null) return;
            lock (gate)
            {
                if (f.Pixels != null && f.Pixels.Length == Width * Height * 4)
                    pool.Push(f.Pixels);
            }
        }

        /// <summary>Timestamp of the oldest stored audio block, NaN if none is queued yet.</summary>
        public double NextAudioTime()
        {
            lock (gate) return audio.Count > 0 ? audio.Peek().Time : double.NaN;
        }

        public AudioChunk TakeAudio()
        {
            lock (gate)
            {
                if (audio.Count == 0) return null;
                var c = audio.Dequeue();
                // Same formula QueueAudio added with; Math.Max keeps a zero channel count or rate
                // from dividing by zero.
                queuedAudioSeconds -= (double)c.Samples.Length / Math.Max(1, Channels * SampleRate);
                return c;
            }
        }

        /// <summary>
        /// Only raises stopping; the decoder thread notices it between reads and then releases
        /// everything in Run's finally block.
        /// </summary>
        public void Dispose()
        {
            stopping = true;
        }

        // Media Foundation; mf.dll + mfplat.dll ship with Windows as inbox components.
        void Run()
        {
            // Handles start at zero so the finally block can release whatever was created before a
            // failure.
            IntPtr source = IntPtr.Zero, unkSource = IntPtr.Zero, reader = IntPtr.Zero;
            NativeStream stream = null;
            bool comStarted = false, mfStarted = false;
            try
            {
                // Only a non-negative result is paired with CoUninitialize in the finally block.
                comStarted = MF.CoInitializeEx(IntPtr.Zero, 0) >= 0;
                MF.Startup();
                mfStarted = true;

                // The lambda gives the stream a live view of stopping rather than a copied value.
                stream = new NativeStream(byteSource, 20000, () => stopping);
                source = MF.CreateMediaSource(stream.Pointer, nameHint, out unkSource);

                var attrs = MF.CreateAttributes();
                try
                {
                    MF.SetUInt32(attrs, MF.Reader_EnableVideoProcessing, 1);
                    reader = MF.CreateSourceReader(source, attrs);
                }
                finally { MF.Release(ref attrs); }

                // Deselects every stream first so only the first video and first audio streams are
                // read.
                MF.SetStreamSelection(reader, MF.AllStreams, false);
                // A stream counts as present only if both selection and setting its output type
                // succeed; an audio-only file leaves HasVideo false, so Loop never reads video.
                HasVideo = MF.SetStreamSelection(reader, MF.FirstVideoStream, true) >= 0
                           && SetOutput(reader, MF.FirstVideoStream, MF.MediaType_Video, MF.VideoFormat_RGB32);
                HasAudio = MF.SetStreamSelection(reader, MF.FirstAudioStream, true) >= 0
                           && SetOutput(reader, MF.FirstAudioStream, MF.MediaType_Audio, MF.AudioFormat_Float);
                if (!HasVideo && !HasAudio) throw new Exception("no playable video or audio track");

                if (HasVideo) ReadVideoFormat(reader);
                if (HasAudio) ReadAudioFormat(reader);
                // Set only after both formats are read, so Width, Height, Channels and SampleRate
                // are filled once Opened is true.
                Opened = true;

                Loop(reader);
            }
            catch (Exception e)
            {
                // A failure raised after Dispose is not reported through Error.
                if (!stopping) Error = e.Message;
            }
            finally
            {
                // Teardown runs reader, source shutdown and release, stream, byte source, then
                // platform and COM shutdown, each only for steps that got that far.
                MF.Release(ref reader);
                // Exceptions from source shutdown are swallowed so the remaining releases still
                // run.
                if (source != IntPtr.Zero) { try { MF.ShutdownSource(source); } catch (Exception) { } }
                MF.Release(ref source);
                MF.Release(ref unkSource);
                stream?.Dispose();
                // The byte source is closed here only when the constructor was told the decoder
                // owns it.
                if (closeSource) byteSource.Close();
                if (mfStarted) MF.MFShutdown();
                if (comStarted) MF.CoUninitialize();
            }
        }
 
        /// <summary>
        /// Builds a type with just major type and subtype and applies it to one stream; a negative
        /// result returns false instead of throwing, so a failing track is simply marked absent.
        /// </summary>
        static bool SetOutput(IntPtr reader, uint stream, Guid major, Guid subtype)
        {
            IntPtr type = MF.CreateMediaType(major, subtype);
            try { return MF.SetCurrentMediaType(reader, stream, type) >= 0; }
            finally { MF.Release(ref type); }
        }

        /// <summary>
        /// Called at open and whenever a read reports a type change. Frame size packs width in the
        /// high 32 bits and height in the low 32, so 0x0000078000000438 gives 1920x1080; sides over
        /// 8192 are refused.
        /// </summary>
        void ReadVideoFormat(IntPtr reader)
        {
            IntPtr type = MF.GetCurrentMediaType(reader, MF.FirstVideoStream);
            try
            {
                ulong frameSize;
                if (!MF.TryGetUInt64(type, MF.MT_FrameSize, out frameSize)) throw new Exception("video has no frame size");
                int w = (int)(frameSize >> 32), h = (int)(frameSize & 0xFFFFFFFF);
                if (w <= 0 || h <= 0 || w > 8192 || h > 8192) throw new Exception("bad frame size " + w + "x" + h);
                uint defaultStride;
                // Without a stride attribute rows are taken as tightly packed at w*4 bytes.
                stride = MF.TryGetUInt32(type, MF.MT_DefaultStride, out defaultStride) ? (int)defaultStride : w * 4;
                ulong par;
                // Numerator sits in the high 32 bits and denominator in the low 32; 4 over 3 gives
                // 1.333.
                PixelAspect = MF.TryGetUInt64(type, MF.MT_PixelAspectRatio, out par) && (par & 0xFFFFFFFF) != 0
                    ? (float)(par >> 32) / (par & 0xFFFFFFFF) : 1f;
                lock (gate)
                {
                    // A new size empties the pool since its arrays no longer fit; Width and Height
                    // change together under gate so Recycle never sees half an update.
                    if (w != Width || h != Height) pool.Clear();
                    Width = w;
                    Height = h;
                }
            }
            finally { MF.Release(ref type); }
        }

        /// <summary>
        /// Requires 32-bit samples to match the float output; attributes that are missing stay 0
        /// and fail the check.
        /// </summary>
        void ReadAudioFormat(IntPtr reader)
        {
            IntPtr type = MF.GetCurrentMediaType(reader, MF.FirstAudioStream);
            try
            {
                uint channels, rate, bits;
                MF.TryGetUInt32(type, MF.MT_AudioChannels, out channels);
                MF.TryGetUInt32(type, MF.MT_AudioSampleRate, out rate);
                MF.TryGetUInt32(type, MF.MT_AudioBitsPerSample, out bits);
                if (channels == 0 || rate == 0 || bits != 32) throw new Exception("unexpected audio format (" + channels + " ch, " + rate + " Hz, " + bits + " bit)");
                Channels = (int)channels;
                SampleRate = (int)rate;
            }
            finally { MF.Release(ref type); }
        }
 
        /// <summary>
        /// Each pass applies a pending seek, picks the stream that still needs data, waits for the
        /// source, reads one sample and queues it. Runs until stopping, or until an exception ends
        /// Run.
        /// </summary>
        void Loop(IntPtr reader)
        {
            // Latest timestamp reached per stream, used to keep the two streams' reads level.
            double decodedVideo = 0, decodedAudio = 0;
            while (!stopping)
            {
                double seek;
                bool wantVideo, wantAudio;
                lock (gate)
                {
                    seek = seekRequest;
                    seekRequest = -1;
                }
 
                if (seek >= 0)
                {
                    // Position in 100-nanosecond units; 12.5 s becomes 125000000.
                    MF.SetPosition(reader, (long)(seek * 1e7));
                    decodedVideo = decodedAudio = seek;
                    // Clearing the end flags lets playback resume after end of stream; a missing
                    // stream stays ended so it is never read.
                    VideoEnded = !HasVideo;
                    AudioEnded = !HasAudio;
                }
 
                lock (gate)
                {
                    wantVideo = HasVideo && !VideoEnded && frames.Count < MaxQueuedFrames;
                    wantAudio = HasAudio && !AudioEnded && queuedAudioSeconds < MaxQueuedAudio;
                }
                // Both queues full or both streams ended: poll again after 5 ms, which also keeps
                // a new seek from waiting long.
                if (!wantVideo && !wantAudio) { Thread.Sleep(5); continue; }
                // Reads the lagging wanted stream; video at 3.2 s and audio at 3.0 s reads audio
                // next, and ties go to video.
                bool video = wantVideo && (!wantAudio || decodedVideo <= decodedAudio);
 
                // Only read once the source holds data a second past the chosen stream's position.
                double horizon = (video ? decodedVideo : decodedAudio) + 1.0;
                // Video decoded to 10.4 s asks canRead(11.4) before reading.
                if (!canRead(horizon)) { Thread.Sleep(10); continue; }
 
                var readStarted = DateTime.UtcNow;
                int read = MF.ReadSample(reader, video ? MF.FirstVideoStream : MF.FirstAudioStream,
                    out _, out uint flags, out long atTicks, out IntPtr sample);
                DecodeSeconds += (DateTime.UtcNow - readStarted).TotalSeconds;
                // A Dispose during the read drops the sample and leaves the loop before the result
                // is checked.
                if (stopping) { MF.Release(ref sample); break; }
                MF.Check(read, "ReadSample");
                if ((flags & MF.StreamFlag_Error) != 0) throw new Exception("decoder reported an error");
                // The format is re-read before queuing so QueueFrame sizes its copy by the new
                // dimensions.
                if ((flags & MF.StreamFlag_CurrentTypeChanged) != 0)
                {
                    if (video) ReadVideoFormat(reader); else ReadAudioFormat(reader);
                }
 
                bool seekNow;
                // A seek posted during the read makes this sample stale, so it is released
                // unqueued and the next pass applies the seek.
                lock (gate) seekNow = seekRequest >= 0;
                try
                {
                    if (sample != IntPtr.Zero && !seekNow)
                    {
                        // Timestamps arrive in 100 ns ticks, converted here to seconds.
                        double t = atTicks / 1e7;
                        if (video)
                        {
                            decodedVideo = t;
                            QueueFrame(sample, t);
                        }
                        else
                        {
                            decodedAudio = t;
                            QueueAudio(sample, t);
                        }
                    }
                }
                finally { MF.Release(ref sample); }
                // End of stream is honoured even when the flag comes with a sample, which has
                // already been queued above.
                if ((flags & MF.StreamFlag_EndOfStream) != 0)
                {
                    if (video) VideoEnded = true; else AudioEnded = true;
                }
            }
        }

        /// <summary>
        /// Copies the locked buffer into a pooled or new array as bottom-up rows, then enqueues it
        /// unless a seek was posted meanwhile. Runs only on the decoder thread, which also writes
        /// Width, Height and stride, so they are read here without the lock.
        /// </summary>
        void QueueFrame(IntPtr sample, double time)
        {
            IntPtr buffer = MF.ContiguousBuffer(sample);
            try
            {
                IntPtr data = MF.Lock(buffer, out int length);
                try
                {
                    int w = Width, h = Height, rowBytes = w * 4;
                    if (length < rowBytes * h) return; // a partial sample would leave stale pixels behind
                    byte[] pixels;
                    lock (gate) pixels = pool.Count > 0 ? pool.Pop() : null;
                    // A pooled array of the wrong size is replaced with a fresh one.
                    if (pixels == null || pixels.Length != rowBytes * h) pixels = new byte[rowBytes * h];

                    if (stride < 0)
                    {
                        // Negative stride means the rows are already stored bottom-up.
                        Marshal.Copy(data, pixels, 0, rowBytes * h);
                    }
                    else
                    {
                        // Top-down rows are flipped, since Unity textures run bottom-up.
                        int pitch = Math.Max(rowBytes, stride);
                        // Source row h-1-row lands in destination row row; pitch is at least
                        // rowBytes so padding at the end of each source row is skipped. With
                        // h=1080, source row 1079 is copied first.
                        for (int row = 0; row < h; row++)
                            Marshal.Copy(data + (h - 1 - row) * pitch, pixels, row * rowBytes, rowBytes);
                    }
                    // Force opaque alpha
                    for (int i = 3; i < pixels.Length; i += 4) pixels[i] = 255;

                    lock (gate)
                    {
                        // A frame decoded while a seek is pending is not queued.
                        if (seekRequest < 0) frames.Enqueue(new Frame { Time = time, Pixels = pixels });
                    }
                    FramesDecoded++;
                }
                finally { MF.Unlock(buffer); }
            }
            finally { MF.Release(ref buffer); }
        }

        /// <summary>
        /// Copies the whole buffer as 4-byte floats; a trailing partial float is cut off by the
        /// integer division.
        /// </summary>
        void QueueAudio(IntPtr sample, double time)
        {
            IntPtr buffer = MF.ContiguousBuffer(sample);
            try
            {
                IntPtr data = MF.Lock(buffer, out int length);
                try
                {
                    var samples = new float[length / 4];
                    Marshal.Copy(data, samples, 0, samples.Length);
                    lock (gate)
                    {
                        if (seekRequest >= 0) return; // a seek came while this was decoded
                        audio.Enqueue(new AudioChunk { Time = time, Samples = samples });
                        // Two channels at 48000 Hz with 1920 floats add 0.02 s.
                        queuedAudioSeconds += (double)samples.Length / Math.Max(1, Channels * SampleRate);
                    }
                }
                finally { MF.Unlock(buffer); }
            }
            finally { MF.Release(ref buffer); }
        }
    }
}
