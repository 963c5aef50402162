/*
 * Reads ten settings from a BepInEx ConfigFile into readonly entries, split into a "Host" section
 * and a "Player" section. Each Bind call either loads the stored value for its key or writes the
 * given default. The constructor must run with the plugin's ConfigFile before any reader uses
 * Plugin.Cfg, because every field is assigned only there. Volume, VolumeStep and BufferSeconds
 * carry an AcceptableValueRange that bounds what the entry accepts.
 */
using BepInEx.Configuration;

namespace LethalTV;

/// <summary>
/// Holds the entries as readonly fields, so the same ConfigEntry objects are used for the whole
/// session and their Value is read live.
/// </summary>
internal sealed class PluginConfig
{
    public readonly ConfigEntry<string> VideoFolder;
    public readonly ConfigEntry<bool> Shuffle;
    public readonly ConfigEntry<bool> AllowClientControl;
    public readonly ConfigEntry<int> StreamUploadCapKBps;
    public readonly ConfigEntry<float> Volume;
    public readonly ConfigEntry<bool> Muted;
    public readonly ConfigEntry<float> VolumeStep;
    public readonly ConfigEntry<float> RemoteRange;
    public readonly ConfigEntry<bool> ShowHud;
    public readonly ConfigEntry<int> BufferSeconds;

    public PluginConfig(ConfigFile cfg)
    {
        VideoFolder = cfg.Bind("Host", "VideoFolder", "",
            "Folder the host's videos are loaded from. Leave empty to use <your Videos folder>\\LethalTV. " +
            "Videos must be .mp4, .m4v or .mov; H.264 video + AAC audio works best.");
        Shuffle = cfg.Bind("Host", "Shuffle", false,
            "Shuffle the playlist order each time you host. Otherwise videos play in file name order.");
        AllowClientControl = cfg.Bind("Host", "AllowClientControl", true,
            "Let other players change videos with the TV remote. Anyone can still turn the TV on/off, like vanilla.");
        StreamUploadCapKBps = cfg.Bind("Host", "StreamUploadCapKBps", 0,
            "Most upload bandwidth (KB/s, shared by everyone) used to stream the TV to other players. " +
            "Each player only receives the video they're watching, at about its bitrate, and streams slow down by themselves if they start adding lag. " +
            "0 = no cap.");

        // TVController multiplies this by the TV's own starting volume every frame, so 0.5 with a
        // base of 0.8 plays at 0.4.
        Volume = cfg.Bind("Player", "Volume", 1f, new ConfigDescription("Your personal TV volume (only affects what you hear).",
            new AcceptableValueRange<float>(0f, 1f)));
        // Mute forces the applied volume to zero without changing the stored Volume, so unmuting
        // restores the old level.
        Muted = cfg.Bind("Player", "Muted", false, "Your personal TV mute.");
        // Bounded to 0.01–0.5, so a press can never be zero or a jump past the whole 0–1 volume
        // range.
        VolumeStep = cfg.Bind("Player", "VolumeStep", 0.1f, new ConfigDescription("How much one volume button press changes the volume.",
            new AcceptableValueRange<float>(0.01f, 0.5f)));
        RemoteRange = cfg.Bind("Player", "RemoteRange", 20f,
            "How close to the TV (in meters) you need to be to use the remote when you're not inside the ship.");
        ShowHud = cfg.Bind("Player", "ShowHud", true, "Show the on-screen TV banner when you use the remote or the video changes.");
        // Bounded to 4–60 seconds.
        BufferSeconds = cfg.Bind("Player", "BufferSeconds", 10,
            new ConfigDescription("How many seconds of video to load ahead while watching. " +
                                  "Kept in memory only, never saved to disk. Raise it if the TV stutters on a bad connection.",
                new AcceptableValueRange<int>(4, 60)));
    }
}
