/*
 * BepInEx entry point: Awake stores the logger, routes NativeStream warnings to it, loads
 * configuration and input bindings, applies the Harmony patches in TVScriptPatches, and creates a
 * hidden host object for TVSyncManager.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace LethalTV
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.rune580.LethalCompanyInputUtils", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "dalmelix.LethalTV";
        public const string Name = "LethalTV";
        public const string Version = "1.1.0";

        internal static BepInEx.Logging.ManualLogSource Log;
        internal static PluginConfig Cfg;
        internal static TVRemoteInputs Inputs;

        void Awake()
        {
            Log = Logger;
            NativeStream.Log = s => Log.LogWarning(s);
            Cfg = new PluginConfig(Config);
            Inputs = new TVRemoteInputs();

            new Harmony(Guid).PatchAll(typeof(TVScriptPatches));

            // HideAndDontSave plus DontDestroyOnLoad keep the host object out of the scene
            // hierarchy and alive across scene loads.
            var go = new GameObject(Name) { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            go.AddComponent<TVSyncManager>();

            Log.LogInfo($"LethalTV {Version} loaded. Host video folder: {VideoLibrary.Folder}");
        }
    }
}
