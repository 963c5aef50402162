namespace LethalTV;

// One video of the playlist: the host's own file, or what a client was told of it.
internal sealed class VideoEntry
{
    public string Id;
    public string Name;
    public string Ext;
    public long Size;
    public double Duration;

    // The host's only
    public string Path;
    public Mp4Index Index;

    // Set on a client for an entry it can't use: the text shown instead of the video.
    public string Invalid;
}
