/*
 * Takes over the ship's TV from vanilla while TVSyncManager reports custom playback, and hands it
 * back when that stops. Each frame, Update applies the local volume and then decides whether this
 * client is watching. If it is, a TVPlayer is opened for the manager's current entry at the shared
 * clock, re-seeked whenever the manager's Seq changes, and given the screen texture to draw into.
 * The screen material is swapped to off while nothing is decoded. A video that reports an error is
 * marked failed and not reopened until the entry changes. Separately, the power switch's hover tip
 * gets a status line, refreshed at most four times a second.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.Video;

namespace LethalTV;

// Drives the screen of the ship's TV, showing the synced video. Each client decodes its own copy.
internal sealed class TVController : MonoBehaviour
{
    /// <summary>
    /// Set by Init and OnEnable, and cleared on disable only if it still points at this controller.
    /// </summary>
    public static TVController Current { get; private set; }
    /// <summary>
    /// Harmony field references into TVScript's private fields; writing through them changes
    /// vanilla's own state directly.
    /// </summary>
    private static readonly AccessTools.FieldRef<TVScript, bool> WasTvOnLastFrame = AccessTools.FieldRefAccess<TVScript, bool>("wasTvOnLastFrame");
    private static readonly AccessTools.FieldRef<TVScript, int> VanillaClip = AccessTools.FieldRefAccess<TVScript, int>("currentClip");

    public TVScript Script { get; private set; }
    /// <summary>
    /// Reports true when no player exists, so callers treat "nothing opened yet" as still loading.
    /// </summary>
    public bool Buffering => player == null || player.Buffering;
    /// <summary>
    /// Only true while the failed id matches the current entry, and a new entry clears failedId in
    /// CustomUpdate.
    /// </summary>
    public bool Failed => failedId != null && failedId == lastEntryId;

    private float baseVolume;
    private bool customMode;
    private bool screenOn;            // what's drawn, the screen turns off while loading so the old video doesn't show

    private TVPlayer player;
    private int playerSeq = -1;       // TVSyncManager.Seq at the last seek, to apply seeks only once
    private string failedId;
    private string lastEntryId;

    private RenderTexture screen;
    private RenderTexture ownScreen;
    private string screenProperty;
    private Texture originalScreenTexture;

    private InteractTrigger trigger;
    private string baseHoverTip;
    private float nextTipUpdate;

    /// <summary>
    /// Reuses an existing controller, so calling this again never stacks a second component on the
    /// same TV.
    /// </summary>
    public static void Attach(TVScript tv)
    {
        var c = tv.GetComponent<TVController>();
        if (c == null) c = tv.gameObject.AddComponent<TVController>();
        c.Init(tv);
    }

    private void Init(TVScript tv)
    {
        Current = this;
        // Runs once per component: baseVolume must be captured before Update starts scaling
        // tvSFX.volume, or a second capture would compound the scaling.
        if (Script != null) return;
        Script = tv;
        baseVolume = tv.tvSFX.volume;
        FindTrigger();
    }

    private void OnEnable()
    {
        // Before Init there is no TVScript, so an early enable must not claim Current.
        if (Script != null) Current = this;
    }

    private void OnDisable()
    {
        ClosePlayer();
        if (Current == this) Current = null;
    }

    private void OnDestroy()
    {
        ClosePlayer();
        ReleaseScreen();
    }

    private void Update()
    {
        if (Script == null) return;

        // The player's own volume and mute, applied every frame.
        var cfg = Plugin.Cfg;
        Script.tvSFX.volume = baseVolume * (cfg.Muted.Value ? 0f : cfg.Volume.Value);

        var mgr = TVSyncManager.Instance;
        // Exit runs once, on the first frame custom playback is no longer active, because
        // ExitCustomMode clears customMode.
        if (mgr != null && mgr.CustomActive)
        {
            CustomUpdate(mgr);
        }
        else if (customMode)
        {
            ExitCustomMode();
        }

        UpdateHoverTip(mgr);
    }

    private void CustomUpdate(TVSyncManager mgr)
    {
        if (!customMode) EnterCustomMode();

        var entry = mgr.CurrentEntry;
        // A changed entry clears the failure marker so the new video gets a try; a null entry is
        // tracked as a null id.
        if (entry?.Id != lastEntryId)
        {
            lastEntryId = entry?.Id;
            failedId = null;
        }

        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        // Playback needs the TV on, a valid unfailed entry and a local player outside the factory;
        // failing any of these closes the player, and a later reopen starts at the current clock.
        bool watching = Script.tvOn && entry != null && entry.Invalid == null && entry.Id != failedId &&
                        local != null && !local.isInsideFactory;

        mgr.Watching = watching;
        if (!watching)
        {
            ClosePlayer();
            SetScreen(false);
            return;
        }

        double clock = mgr.Elapsed;

        // A different video: close the old player and open the new one at the clock.
        if (player != null && player.Id != entry.Id) ClosePlayer();

        if (player == null)
        {
            // Too close to the end to be worth opening
            if (clock >= entry.Duration - 0.5) return;
            // If the source can't be opened yet, this returns and tries again next frame.
            if (!mgr.TryOpenSource(entry, clock, out var source, out bool owns, out var canRead)) return;
            player = new TVPlayer(entry.Id, source, owns, "video" + entry.Ext, clock, canRead, Script.tvSFX);
            // Recording Seq at open stops the next frame from seeking again to the position the
            // player just opened at.
            playerSeq = mgr.Seq;
        }
        else if (playerSeq != mgr.Seq)
        {
            playerSeq = mgr.Seq;
            player.Seek(clock);
        }

        player.Update(clock, screen);

        // The failure is logged once, because marking the id failed keeps the watching test false
        // until the entry changes.
        if (player.Error != null)
        {
            Plugin.Log.LogError($"TV couldn't play '{entry.Name}': {player.Error}");
            failedId = entry.Id;
            ClosePlayer();
            SetScreen(false);
            return;
        }

        // The screen stays off until the player has a decoded picture, so the previous video isn't
        // shown while loading.
        SetScreen(player.HasPicture);
    }


    private void ClosePlayer()
    {
        if (player == null) return;
        player.Dispose();
        player = null;
    }

    // Takes the TV over from vanilla and finds where the picture is drawn.
    private void EnterCustomMode()
    {
        customMode = true;

        // Stop whatever vanilla was playing.
        Script.tvSFX.Stop();
        Script.video.Stop();

        FindScreen();

        WasTvOnLastFrame(Script) = false;
        failedId = null;
        lastEntryId = null;

        // Forcing screenOn to true first makes SetScreen(false) actually swap the material, since
        // SetScreen returns early when the state is unchanged.
        screenOn = true;
        SetScreen(false);
    }

    private void ExitCustomMode()
    {
        customMode = false;

        ClosePlayer();
        ReleaseScreen();

        screenOn = true;
        SetScreen(false);

        // Lets vanilla treat the TV as just switched on again.
        WasTvOnLastFrame(Script) = false;

        // Resume vanilla's current clip
        int i = VanillaClip(Script);
        // Bounds check so a vanilla clip index outside the clip array doesn't throw.
        if (Script.tvOn && i >= 0 && i < Script.tvAudioClips.Length)
        {
            Script.tvSFX.clip = Script.tvAudioClips[i];
            Script.tvSFX.Play();
        }
    }

    // Uses the TV's own render texture, or else a new one set on the screen material.
    private void FindScreen()
    {
        var video = Script.video;
        // A borrowed texture leaves ownScreen null, so ReleaseScreen won't release or destroy
        // vanilla's texture.
        if (video.renderMode == VideoRenderMode.RenderTexture && video.targetTexture != null)
        {
            screen = video.targetTexture;
            Plugin.Log.LogInfo($"Drawing on the TV's render texture ({screen.width}x{screen.height})");
            return;
        }

        // A 1024x768 texture with no depth buffer, owned and destroyed by this controller.
        ownScreen = new RenderTexture(1024, 768, 0) { name = "LethalTV screen" };
        ownScreen.Create();
        screen = ownScreen;

        screenProperty = video.renderMode == VideoRenderMode.MaterialOverride && !string.IsNullOrEmpty(video.targetMaterialProperty)
            ? video.targetMaterialProperty
            : "_MainTex";
        var mat = Script.tvOnMaterial;
        // If the material lacks the property, the texture is still created but nothing shows it.
        if (mat != null && mat.HasProperty(screenProperty))
        {
            originalScreenTexture = mat.GetTexture(screenProperty);
            mat.SetTexture(screenProperty, ownScreen);
        }
        Plugin.Log.LogInfo($"TV video render mode is {video.renderMode}; drawing on '{screenProperty}' of the screen material");
    }

    private void ReleaseScreen()
    {
        if (ownScreen != null)
        {
            var mat = Script != null ? Script.tvOnMaterial : null;
            // The original texture is restored only if the material still holds ours, so a texture
            // set since then isn't overwritten.
            if (mat != null && screenProperty != null && mat.HasProperty(screenProperty) &&
                mat.GetTexture(screenProperty) == ownScreen)
            {
                mat.SetTexture(screenProperty, originalScreenTexture);
            }
            ownScreen.Release();
            Destroy(ownScreen);
            ownScreen = null;
        }
        screen = null;
    }

    // The screen is turned off while loading so the old video doesn't show as the new one loads.
    private void SetScreen(bool on)
    {
        if (screenOn == on) return;
        screenOn = on;

        // Unity returns a copy of the array, so it has to be assigned back; slot 1 is swapped, and
        // meshes with a single material are left alone.
        var mats = Script.tvMesh.sharedMaterials;
        if (mats.Length > 1)
        {
            mats[1] = on ? Script.tvOnMaterial : Script.tvOffMaterial;
            Script.tvMesh.sharedMaterials = mats;
        }
        if (Script.tvLight != null) Script.tvLight.enabled = on;
    }

    // Finds the TV's power switch trigger, whose hover tip shows the TV's status.
    private void FindTrigger()
    {
        var net = Script.GetComponentInParent<Unity.Netcode.NetworkObject>();
        // Searches from the network object or else the scene root, including inactive children.
        var root = net != null ? net.transform : Script.transform.root;
        foreach (var t in root.GetComponentsInChildren<InteractTrigger>(true))
        {
            for (int i = 0; i < t.onInteract.GetPersistentEventCount(); i++)
            {
                // The first trigger whose persistent onInteract targets this TVScript is taken as
                // the power switch.
                if (t.onInteract.GetPersistentTarget(i) == Script)
                {
                    trigger = t;
                    baseHoverTip = t.hoverTip;
                    return;
                }
            }
        }
    }

    private void UpdateHoverTip(TVSyncManager mgr)
    {
        // Unscaled time keeps the refresh running when the time scale changes.
        if (trigger == null || Time.unscaledTime < nextTipUpdate) return;
        nextTipUpdate = Time.unscaledTime + 0.25f;

        string extra = mgr != null ? mgr.TvStatusLine(out _) : null;
        // With no status line the original tip is kept; assigning only on change avoids rewriting
        // the tip every refresh.
        string tip = extra == null ? baseHoverTip : baseHoverTip + "\n" + extra;
        if (trigger.hoverTip != tip) trigger.hoverTip = tip;
    }
}
