// The start: the loader's and the game's part, printing what the plugin made after each step.
using System;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnikittySnareFlea;
using UnityEngine;

// The loader adds the plugin to a GameObject, which runs Awake.
new GameObject("BepInEx_Manager").AddComponent<Plugin>();

// Builds a player whose head is 1.7 high at the given x; only the position is set, so the turn
// stays the default.
PlayerControllerB NewPlayer(float x)
{
    PlayerControllerB player = new GameObject().AddComponent<PlayerControllerB>();
    player.playerGlobalHead = new GameObject().transform;
    player.playerGlobalHead.position = new Vector3(x, 1.7f, 0f);
    return player;
}

PlayerControllerB local = NewPlayer(0f);
PlayerControllerB other = NewPlayer(5f);
// The player set here is the local one, so local (x 0) and other (x 5) can act as the two kinds of
// victim below.
GameNetworkManager.Instance = new GameObject().AddComponent<GameNetworkManager>();
GameNetworkManager.Instance.localPlayerController = local;

CentipedeAI flea = new GameObject("Snare flea").AddComponent<CentipedeAI>();
var container = new GameObject("Model container") { layer = 12 };
container.transform.SetParent(flea.transform, false);
SkinnedMeshRenderer original = container.AddComponent<SkinnedMeshRenderer>();
original.sharedMaterial = new Material(new Shader());
flea.modelContainer = container.transform;
flea.creatureSFX = flea.gameObject.AddComponent<AudioSource>();
// This is found on the first frame that has a MeshRenderer and kept after that; ??= checks only
// the reference, so a destroyed model stays held and Frame's == null check reports it.
MeshRenderer model = null;

void Frame(string step)
{
    // GUI.drawn is static and only grows, so clearing it keeps just this frame's draws.
    GUI.drawn.Clear();
    flea.gameObject.SendMessage("LateUpdate");
    // Set to Repaint because a Layout event draws nothing.
    Event.current.type = EventType.Repaint;
    flea.gameObject.SendMessage("OnGUI");
    model ??= container.transform.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault();
    string made = model == null ? "no Unikitty model" : $"{(model.GetComponent<MeshFilter>().sharedMesh == Plugin.Head ? "head" : "body")} mesh, "
        + $"shown {model.enabled}, roll {model.transform.eulerAngles.z}, layer {model.gameObject.layer}, material destroyed {model.sharedMaterial == null}";
    bool black = GUI.drawn.Any(drawn => drawn.image == Texture2D.blackTexture && drawn.position == new Rect(0f, 0f, Screen.width, Screen.height));
    Console.WriteLine($"{step}: {made}, original hidden {original.forceRenderingOff}, "
        + $"music {flea.GetComponentsInChildren<AudioSource>(true).Any(source => source.isPlaying)}, black screen {black}");
}

// The game's part: the flea's life, with its messages sent as the engine sends them.
flea.gameObject.SendMessage("Start");
Frame("Start");
flea.currentBehaviourStateIndex = 1;
// The field is private, so it is set through Harmony's Traverse.
Traverse.Create(flea).Field("clingingToCeiling").SetValue(true);
Frame("On the ceiling");
flea.currentBehaviourStateIndex = 2;
flea.fallFromCeiling();
Frame("Fall");
flea.clingingToPlayer = other;
Frame("Clinging to the other player");
flea.clingingToPlayer = local;
Frame("Clinging to the local player");
flea.StopClingingToPlayer();
Frame("Let go");
flea.KillEnemy();
Frame("Death");
// Destroy sends OnDisable and OnDestroy first; after that, SendMessage skips the flea's destroyed
// components.
UnityEngine.Object.Destroy(flea.gameObject);
Frame("Destroyed");
