// The start: does the loader's and the game's part on the stand-ins in stubs/, plays one snare
// flea's life and prints what the plugin made after each step.
using System;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnikittySnareFlea;
using UnityEngine;

// The loader adds the plugin to a GameObject, which runs Awake.
new GameObject("BepInEx_Manager").AddComponent<Plugin>();

PlayerControllerB NewPlayer(string name, Vector3 head)
{
    PlayerControllerB player = new GameObject(name).AddComponent<PlayerControllerB>();
    player.playerGlobalHead = new GameObject(name + " head").transform;
    player.playerGlobalHead.SetPositionAndRotation(head, Quaternion.Euler(0f, 90f, 0f));
    return player;
}

PlayerControllerB local = NewPlayer("Local player", new Vector3(0f, 1.7f, 0f));
PlayerControllerB other = NewPlayer("Other player", new Vector3(5f, 1.6f, 2f));
GameNetworkManager.Instance = new GameObject("Network manager").AddComponent<GameNetworkManager>();
GameNetworkManager.Instance.localPlayerController = local;

var fleaObject = new GameObject("Snare flea");
var container = new GameObject("Model container") { layer = 12 };
container.transform.SetParent(fleaObject.transform, false);
SkinnedMeshRenderer original = container.AddComponent<SkinnedMeshRenderer>();
original.sharedMaterial = new Material(new Shader());
CentipedeAI flea = fleaObject.AddComponent<CentipedeAI>();
flea.modelContainer = container.transform;
flea.creatureSFX = fleaObject.AddComponent<AudioSource>();
MeshRenderer model = null;

void Frame(string step, bool alive = true)
{
    GUI.drawn.Clear();
    if (alive)
    {
        fleaObject.SendMessage("LateUpdate");
        Event.current.type = EventType.Repaint;
        fleaObject.SendMessage("OnGUI");
    }
    model ??= container.transform.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault();
    bool music = flea.GetComponentsInChildren<AudioSource>(true).Any(source => source.isPlaying);
    bool black = GUI.drawn.Any(drawn => drawn.image == Texture2D.blackTexture && drawn.position == new Rect(0f, 0f, Screen.width, Screen.height));
    if (model == null)
    {
        Console.WriteLine($"{step}: no Unikitty model, original hidden {original.forceRenderingOff}, music {music}");
        return;
    }
    Mesh mesh = model.GetComponent<MeshFilter>().sharedMesh;
    Console.WriteLine($"{step}: {(mesh == Plugin.Head ? "head" : "body")} mesh, shown {model.enabled}, at {model.transform.position}, "
        + $"roll {model.transform.eulerAngles.z}, layer {model.gameObject.layer}, original hidden {original.forceRenderingOff}, "
        + $"music {music}, black screen {black}, material destroyed {model.sharedMaterial == null}");
}

// The game's part: the flea's life, with its messages sent as the engine sends them.
fleaObject.SendMessage("Start");
Frame("Start");
flea.currentBehaviourStateIndex = 1;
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
UnityEngine.Object.Destroy(fleaObject);
Frame("Destroyed", false);
