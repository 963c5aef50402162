using HarmonyLib;

namespace LethalTV;

// The game's TV is what shows the video. These only take it over while the sync manager has a video
// to show; otherwise everything is vanilla.
[HarmonyPatch(typeof(TVScript))]
internal static class TVScriptPatches
{
    private static bool CustomActive => TVSyncManager.Instance != null && TVSyncManager.Instance.CustomActive;

    /// <summary>
    /// Runs for every TV, whether or not a video is being shown.
    /// </summary>
    [HarmonyPatch("OnEnable")]
    [HarmonyPostfix]
    private static void OnEnablePostfix(TVScript __instance) => TVController.Attach(__instance);

    /// <summary>
    /// Returning false skips the game's Update while a video is showing.
    /// </summary>
    [HarmonyPatch("Update")]
    [HarmonyPrefix]
    private static bool UpdatePrefix() => !CustomActive;

    /// <summary>
    /// Keeps the game's own end-of-clip handling away from the video.
    /// </summary>
    [HarmonyPatch("TVFinishedClip")]
    [HarmonyPrefix]
    private static bool TVFinishedClipPrefix() => !CustomActive;

    // The TV's own switch: only the on/off state and the switch sound
    [HarmonyPatch("TurnTVOnOff")]
    [HarmonyPrefix]
    private static bool TurnTVOnOffPrefix(TVScript __instance, bool on)
    {
        if (!CustomActive) return true;

        // Only the switch state and sound are kept. The sound is also passed to
        // WalkieTalkie.TransmitOneShotAudio, and the game's method is skipped.
        __instance.tvOn = on;
        var clip = on ? __instance.switchTVOn : __instance.switchTVOff;
        __instance.tvSFX.PlayOneShot(clip);
        WalkieTalkie.TransmitOneShotAudio(__instance.tvSFX, clip, 1f);
        return false;
    }
}
