// Stand-in for Lethal Company's own classes that LethalTV uses: the ship's TV (TVScript) with a small vanilla
// behaviour, the local player, the network manager's player lookup, interact triggers, the quick menu and
// walkie-talkies. Methods that Harmony patches are not inlined.
using System.Collections;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Video;

public class TVScript : MonoBehaviour
{
    public bool tvOn;
    public AudioSource tvSFX;
    public VideoPlayer video;
    public AudioClip[] tvAudioClips;
    public AudioClip switchTVOn;
    public AudioClip switchTVOff;
    public Material tvOnMaterial;
    public Material tvOffMaterial;
    public MeshRenderer tvMesh;
    public Light tvLight;

    private bool wasTvOnLastFrame;
    private int currentClip;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable()
    {
    }

    // Starts the vanilla clip when the TV has just been turned on, and stops it when turned off.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (tvOn == wasTvOnLastFrame) return;
        wasTvOnLastFrame = tvOn;
        if (tvOn) PlayClip();
        else
        {
            video.Stop();
            tvSFX.Stop();
        }
    }

    private void PlayClip()
    {
        video.Play();
        tvSFX.clip = tvAudioClips[currentClip];
        tvSFX.Play();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TVFinishedClip()
    {
        if (!tvOn) return;
        currentClip = (currentClip + 1) % tvAudioClips.Length;
        PlayClip();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TurnTVOnOff(bool on)
    {
        tvOn = on;
        tvSFX.PlayOneShot(on ? switchTVOn : switchTVOff);
        WalkieTalkie.TransmitOneShotAudio(tvSFX, on ? switchTVOn : switchTVOff, 1f);
        var mats = tvMesh.sharedMaterials;
        mats[1] = on ? tvOnMaterial : tvOffMaterial;
        tvMesh.sharedMaterials = mats;
        tvLight.enabled = on;
    }

    // Asks the server, whose answer switches the TV on a later frame, as the game's RPC does.
    public void SwitchTVLocalClient() => StartCoroutine(SwitchLater());

    private IEnumerator SwitchLater()
    {
        yield return null;
        TurnTVOnOff(!tvOn);
    }
}

public class WalkieTalkie : MonoBehaviour
{
    public static void TransmitOneShotAudio(AudioSource source, AudioClip clip, float volume) { }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;
}

public class InteractEvent : UnityEvent<PlayerControllerB>
{
}

public class InteractTrigger : MonoBehaviour
{
    public string hoverTip;
    public InteractEvent onInteract = new();
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public bool isPlayerDead;
        public bool isInHangarShipRoom;
        public bool isInsideFactory;
        public bool isTypingChat;
        public bool inTerminalMenu;
        public QuickMenuManager quickMenuManager;
    }
}
