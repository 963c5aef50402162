using System;
using System.Diagnostics;
using UnityEngine;

namespace LethalTV;

// Plays one video on the TV: draws the decoded frames to the screen and feeds the sound to the TV's
// speaker through a streamed AudioClip.
internal sealed class TVPlayer : IDisposable
{
    // Sound is taken this many seconds ahead of the clock so it is heard on time.
    private const double AudioLatency = 0.12;
    // Closer than this counts as in step, further off and the samples are dropped or inserted as silence
    private const double AudioSlack = 0.08;
    // A video this far off the clock is sought again
    private const double ResyncAfter = 2.5;

    public readonly string Id;
    private readonly MfDecoder decoder;
    private readonly AudioSource speaker;
    private Texture2D frame;
    private AudioClip clip;

    private readonly object audioLock = new();
    private readonly Stopwatch watch = Stopwatch.StartNew();
    /// <summary>
    /// NaN until the first Update, and ReadSound plays silence until then.
    /// </summary>
    private double clockAt = double.NaN;    // last sync-clock value read on the main thread, and when
    private double clockStamp;

    private double shownTime;
    private double lastSeek;
    private MfDecoder.AudioChunk chunk;     // the one being read from, position within it
    private int chunkPos;

    private int channels;
    private int rate;

    public bool HasPicture { get; private set; }
    public string Error => decoder.Error;
    public bool Buffering { get; private set; } = true;

    public TVPlayer(string id, IByteSource source, bool ownsSource, string nameHint, double startAt, Func<double, bool> canRead, AudioSource speaker)
    {
        Id = id;
        this.speaker = speaker;
        shownTime = startAt;
        // Counts as a seek, so the resync in Update can't fire in the first four seconds.
        lastSeek = watch.Elapsed.TotalSeconds;
        decoder = new MfDecoder(source, ownsSource, nameHint, startAt, canRead);
    }

    public void Seek(double clock)
    {
        decoder.Seek(clock);
        // Drops the half-read chunk so sound from before the seek isn't played. It is locked
        // because ReadSound uses it on the audio thread.
        lock (audioLock) chunk = null;
        shownTime = clock;
        lastSeek = watch.Elapsed.TotalSeconds;
        Buffering = true;
    }

    public void Update(double clock, RenderTexture screen)
    {
        if (decoder.Error != null) return;

        lock (audioLock)
        {
            // Stored before the Opened check, so the audio thread has a clock as soon as the sound
            // starts.
            clockAt = clock;
            clockStamp = watch.Elapsed.TotalSeconds;
        }

        if (!decoder.Opened) return;

        if (decoder.HasAudio && clip == null && speaker != null) StartSound();

        var f = decoder.TakeFrame(clock);
        if (f != null)
        {
            Show(f, screen);
            shownTime = f.Time;
            HasPicture = true;
            // Handed back only after its pixels have been uploaded to the texture.
            decoder.Recycle(f);
        }

        // Buffering when the next frame isn't ready and the picture has fallen behind the clock
        double nextFrame = decoder.NextFrameTime();
        bool late = decoder.HasVideo && !decoder.VideoEnded && (double.IsNaN(nextFrame) || nextFrame > clock + 0.25);
        // The picture must also be more than half a second behind the clock before this counts as
        // buffering.
        Buffering = late && clock - shownTime > 0.5;

        // At least four seconds between seeks, so a decoder that is slow to catch up isn't sought
        // again and again.
        if (clock - shownTime > ResyncAfter && (double.IsNaN(nextFrame) || nextFrame < clock - ResyncAfter) && !decoder.VideoEnded &&
            watch.Elapsed.TotalSeconds - lastSeek > 4) Seek(clock);
    }


    // Uploads the frame and draws it onto the screen, fitted inside it.
    private void Show(MfDecoder.Frame f, RenderTexture screen)
    {
        int w = decoder.Width, h = decoder.Height;
        if (frame == null || frame.width != w || frame.height != h)
        {
            if (frame != null) UnityEngine.Object.Destroy(frame);
            frame = new Texture2D(w, h, TextureFormat.BGRA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
        }
        frame.LoadRawTextureData(f.Pixels);
        frame.Apply(false);

        if (screen == null) return;

        // Keep the video's aspect ratio, with black bars around it
        float screenWidth = screen.width, screenHeight = screen.height;
        // PixelAspect covers non-square pixels. 1920x1080 on an 800x600 screen gives 1.78 > 1.33,
        // so the picture is 800x450 at y = 75.
        float aspect = w * decoder.PixelAspect / h;
        var dest = aspect > screenWidth / screenHeight
            ? new Rect(0, (screenHeight - screenWidth / aspect) / 2, screenWidth, screenWidth / aspect)
            : new Rect((screenWidth - screenHeight * aspect) / 2, 0, screenHeight * aspect, screenHeight);

        var prev = RenderTexture.active;
        RenderTexture.active = screen;
        GL.Clear(true, true, Color.black);
        GL.PushMatrix();
        // The top is 0, so `dest` is measured from the top-left corner.
        GL.LoadPixelMatrix(0, screenWidth, screenHeight, 0);
        Graphics.DrawTexture(dest, frame);
        GL.PopMatrix();
        // The previous target is put back so other rendering this frame isn't drawn onto the TV.
        RenderTexture.active = prev;
    }

    private void StartSound()
    {
        // A looping ten-second streamed clip, filled by ReadSound.
        channels = decoder.Channels;
        rate = decoder.SampleRate;
        // rate * 10 is samples per channel. With stream set, Unity asks ReadSound for the data.
        clip = AudioClip.Create("LethalTV", rate * 10, channels, rate, true, ReadSound);
        speaker.clip = clip;
        speaker.loop = true;
        speaker.Play();
    }

    // Runs on the audio thread. If the clock hasn't been read yet, or there is nothing queued, this plays
    // silence. Samples far off the clock are dropped or silence is inserted until they're in step.
    private void ReadSound(float[] data)
    {
        // At least 1, so a clip made before the channel count is known doesn't divide by zero.
        int ch = Math.Max(1, channels);
        int need = data.Length / ch;
        int done = 0;
        lock (audioLock)
        {
            if (double.IsNaN(clockAt) || rate <= 0)
            {
                Array.Clear(data, 0, data.Length);
                return;
            }
            // The last clock value moved on by the time since it was read, plus the latency. For
            // example, 10.00 read 0.03s ago is heard as 10.15.
            double heard = clockAt + (watch.Elapsed.TotalSeconds - clockStamp) + AudioLatency;

            while (done < need)
            {
                if (chunk == null || chunkPos >= chunk.Samples.Length)
                {
                    chunk = decoder.TakeAudio();
                    chunkPos = 0;
                    if (chunk == null) break;
                }
                // chunkPos counts interleaved floats, so dividing by the channel count gives the
                // sample frame.
                double at = chunk.Time + (double)(chunkPos / ch) / rate;
                // Positive when the chunk is ahead of where this buffer's output will be heard.
                double behind = at - (heard + (double)done / rate);
                if (behind < -AudioSlack)
                {
                    // Whole samples only, dropping a fraction leaves the length off a multiple of the channel count
                    chunkPos = Math.Min(chunk.Samples.Length, chunkPos + (int)Math.Ceiling(-behind * rate) * ch);
                    continue;
                }
                if (behind > AudioSlack)
                {
                    int gap = Math.Min(need - done, (int)Math.Ceiling(behind * rate));
                    Array.Clear(data, done * ch, gap * ch);
                    done += gap;
                    continue;
                }
                int left = Math.Min(need - done, (chunk.Samples.Length - chunkPos) / ch);
                // Less than one full frame is left, so the rest of the chunk is skipped.
                if (left <= 0) { chunkPos = chunk.Samples.Length; continue; }
                Array.Copy(chunk.Samples, chunkPos, data, done * ch, left * ch);
                done += left;
                chunkPos += left * ch;
            }
        }
        // The queue ran dry, so the rest of the buffer is silence rather than old data.
        if (done < need) Array.Clear(data, done * ch, (need - done) * ch);
    }

    public void Dispose()
    {
        // The speaker is stopped and cleared before the decoder is disposed.
        if (speaker != null && clip != null)
        {
            speaker.Stop();
            if (speaker.clip == clip) speaker.clip = null;
        }
        decoder.Dispose();
        if (clip != null) UnityEngine.Object.Destroy(clip);
        if (frame != null) UnityEngine.Object.Destroy(frame);
    }
}
