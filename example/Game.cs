// The game's and BepInEx's part, to try LethalTV here: loads the plug-in as BepInEx does, builds the ship's TV
// and the local player, hosts or joins a session, and runs frames, taking typed lines: a remote key's
// character, walk M, ship, factory, snap FILE, record FILE, quit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Video;

/// <summary>
/// Game.Load must run before Start; after that, Do and Frame work on the TV, trigger, player and
/// network manager it stores in these fields.
/// </summary>
public static class Game
{
    public static TVScript Tv;
    public static RenderTexture Screen;
    public static InteractTrigger Trigger;
    public static PlayerControllerB Player;
    public static NetworkManager Net;

    /// <summary>
    /// Samples from the TV's audio source, appended by the Played handler that record adds and
    /// written out at quit; both sides lock the list.
    /// </summary>
    private static readonly List<float> recorded = new();
    /// <summary>
    /// Used for the WAV header. Each Played call overwrites them, so the file takes the last
    /// block's format; 2 channels at 44100 Hz remain only if nothing played.
    /// </summary>
    private static int recordChannels = 2, recordRate = 44100;
    /// <summary>
    /// banner and tip hold what was last printed, so Frame prints only changes.
    /// </summary>
    private static string recordPath, banner, tip;

    // The plug-in first, then the ship's TV, set up before it is enabled as the game's scene is, and the player.
    public static void Load()
    {
        // Loaded before anything else exists, so the plug-in's Awake runs before the TV is built
        // and enabled.
        Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "LethalTV.dll"));

        var ship = new GameObject("HangarShip");
        var tvObject = new GameObject("Television");
        // The TV stays inactive until the end of setup, so its components start with every field
        // below already assigned.
        tvObject.SetActive(false);
        tvObject.transform.parent = ship.transform;
        // 320 by 256 at 4 bytes a pixel, so snap writes 327,680 bytes of pixels.
        Screen = new RenderTexture(320, 256, 0);
        Tv = tvObject.AddComponent<TVScript>();
        Tv.tvSFX = tvObject.AddComponent<AudioSource>();
        Tv.video = tvObject.AddComponent<VideoPlayer>();
        Tv.video.renderMode = VideoRenderMode.RenderTexture;
        Tv.video.targetTexture = Screen;
        Tv.tvOnMaterial = new Material("TVOn");
        Tv.tvOnMaterial.SetTexture("_MainTex", Screen);
        Tv.tvOffMaterial = new Material("TVOff");
        Tv.tvMesh = tvObject.AddComponent<MeshRenderer>();
        // Slot 1 is the screen; snap compares it with tvOnMaterial to decide whether the screen is
        // on.
        Tv.tvMesh.sharedMaterials = new[] { new Material("TVBody"), Tv.tvOffMaterial };
        Tv.tvLight = tvObject.AddComponent<Light>();
        Tv.tvLight.enabled = false;
        // Each TV clip is one second at 44100 Hz mono; each switch sound is 4410 samples, a tenth
        // of a second.
        Tv.tvAudioClips = new[] { AudioClip.Create("TVClip1", 44100, 1, 44100, false), AudioClip.Create("TVClip2", 44100, 1, 44100, false) };
        Tv.switchTVOn = AudioClip.Create("SwitchTVOn", 4410, 1, 44100, false);
        Tv.switchTVOff = AudioClip.Create("SwitchTVOff", 4410, 1, 44100, false);
        var switchObject = new GameObject("TVPowerSwitch");
        switchObject.transform.parent = ship.transform;
        Trigger = switchObject.AddComponent<InteractTrigger>();
        Trigger.hoverTip = "Switch TV : [E]";
        // Registers Tv as the switch's interact target, so interacting with the trigger reaches
        // the TV.
        Trigger.onInteract.AddPersistentListener(Tv);
        tvObject.SetActive(true);

        Player = new GameObject("Player").AddComponent<PlayerControllerB>();
        // Places the player in the ship, 3 units from the TV, before GameNetworkManager takes it
        // as the local player.
        Do("ship");
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = Player;

        var netObject = new GameObject("NetworkManager");
        netObject.AddComponent<UnityTransport>();
        // The transport is added first, so Start can fetch it from the same object.
        Net = netObject.AddComponent<NetworkManager>();
    }

    public static bool Start(string mode, ushort port)
    {
        // Loopback only: the host listens on this port, and a client connects to it on the same
        // machine.
        Net.GetComponent<UnityTransport>().SetConnectionData("127.0.0.1", port);
        // Any mode but "host" starts a client.
        return mode == "host" ? Net.StartHost() : Net.StartClient();
    }

    // One frame, printing each change of the HUD banner and of the TV's hover tip.
    public static void Frame()
    {
        Engine.Frame();
        // Distinct drops texts drawn more than once in a frame, and newlines become " / ", so the
        // HUD prints on one line.
        string drawn = string.Join(" | ", GUI.Drawn.Distinct()).Replace("\n", " / ");
        if (drawn != banner) Console.WriteLine("HUD: " + (banner = drawn));
        if (Trigger.hoverTip != tip) Console.WriteLine("Tip: " + (tip = Trigger.hoverTip).Replace("\n", " / "));
    }

    // One typed line; false for quit.
    public static bool Do(string line)
    {
        // Splitting in two keeps spaces in the argument, so "snap my shot.bmp" gives arg "my
        // shot.bmp"; a bare word gives a null arg.
        string[] words = line.Trim().Split(' ', 2);
        string arg = words.Length > 1 ? words[1].Trim() : null;
        switch (words[0])
        {
            case "quit":
                Net.Shutdown();
                // The WAV is written only if record was used, after the network shuts down; the
                // lock waits out a Played handler that is still appending.
                if (recordPath != null) lock (recorded) WriteWav(recordPath, recorded, recordChannels, recordRate);
                return false;
            case "walk":
                // walk clears both flags, then stands the player M units along x from the TV, so
                // "walk 10" puts them 10 units away; float.Parse throws if M is missing or not a
                // number.
                Player.isInHangarShipRoom = Player.isInsideFactory = false;
                Player.transform.position = Tv.transform.position + new Vector3(float.Parse(arg), 0f, 0f);
                break;
            case "ship":
                Player.isInsideFactory = false;
                Player.isInHangarShipRoom = true;
                Player.transform.position = Tv.transform.position + new Vector3(3f, 0f, 0f);
                break;
            case "factory":
                Player.isInHangarShipRoom = false;
                Player.isInsideFactory = true;
                // Far below and away from the ship.
                Player.transform.position = new Vector3(500f, -100f, 0f);
                break;
            case "snap":
                // What the screen shows: the on material's picture, or black when the screen is off
                bool on = Tv.tvMesh.sharedMaterials[1] == Tv.tvOnMaterial;
                // When the screen is off, an all-zero buffer of the same size is written, which
                // shows as black.
                WriteBmp(arg, Screen.width, Screen.height, on ? Screen.GetPixelData() : new byte[Screen.width * Screen.height * 4]);
                Console.WriteLine($"Snapped {arg}");
                break;
            case "record":
                recordPath = arg;
                // Each block the TV's audio plays is appended, together with its channel count and
                // rate.
                Tv.tvSFX.Played += (data, channels, rate) =>
                {
                    lock (recorded)
                    {
                        recordChannels = channels;
                        recordRate = rate;
                        recorded.AddRange(data);
                    }
                };
                Console.WriteLine($"Recording to {arg}");
                break;
            default:
                // A one-character word is pressed as a remote key; an unknown word, an empty line
                // or a key that Keyboard.Press rejects is reported.
                if (words[0].Length != 1 || !Keyboard.Press(words[0][0])) Console.WriteLine($"Unknown command '{line}'");
                break;
        }
        return true;
    }

    // 32-bit BMP, bottom row first, as the texture keeps it
    private static void WriteBmp(string path, int width, int height, byte[] pixels)
    {
        // A 14-byte file header and a 40-byte info header put the pixels at offset 54; for the 320
        // by 256 screen the file is 54 + 327,680 = 327,734 bytes.
        using var w = new BinaryWriter(File.Create(path));
        w.Write((ushort)0x4D42);
        w.Write(54 + pixels.Length);
        // Two reserved 16-bit fields, written as one zero int.
        w.Write(0);
        w.Write(54);
        w.Write(40);
        w.Write(width);
        // A positive height marks the rows as bottom-up.
        w.Write(height);
        w.Write((ushort)1);
        w.Write((ushort)32);
        // Compression 0, image size, both resolutions, colours used and colours important: six
        // zero ints.
        w.Write(new byte[24]);
        w.Write(pixels);
    }

    // 32-bit float WAV
    private static void WriteWav(string path, List<float> samples, int channels, int rate)
    {
        // The data size is 4 bytes a sample, and the RIFF size adds the 36 header bytes that
        // follow it.
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8);
        w.Write(36 + samples.Count * 4);
        w.Write("WAVEfmt "u8);
        w.Write(16);
        // Format 3 is IEEE float.
        w.Write((ushort)3);
        w.Write((ushort)channels);
        w.Write(rate);
        // Byte rate and block align: stereo at 44100 Hz gives 352,800 bytes a second and 8-byte
        // frames.
        w.Write(rate * channels * 4);
        w.Write((ushort)(channels * 4));
        w.Write((ushort)32);
        w.Write("data"u8);
        w.Write(samples.Count * 4);
        foreach (float s in samples) w.Write(s);
    }
}
