/*
 * Runs xUnit tests that set up a snare flea the way the example does: a model container on layer
 * 12 with a skinned renderer, a sound source, and two players, one of them local. Each test adds
 * the plugin as the loader would, drives the flea by setting its fields and sending engine
 * messages, then checks the model, the music, the GUI draws and the captured console log. The
 * constructor clears shared static state, the song and the draw list. Dispose removes the Harmony
 * patches and writes back any art file a test replaced, so no test leaks into the next.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;

namespace UnikittySnareFlea.Tests;

// Each test adds the plugin as the loader does and sends a snare flea the engine's messages.
public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// The art files are read from the folder that holds the plugin's assembly.
    /// </summary>
    private static readonly string Folder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
    private readonly StringWriter log = new();
    private readonly GameObject container = new() { layer = 12 };
    private readonly SkinnedMeshRenderer original;
    private readonly CentipedeAI flea = new GameObject().AddComponent<CentipedeAI>();
    private readonly PlayerControllerB local = Player(1f);
    private readonly PlayerControllerB other = Player(2f);
    /// <summary>
    /// Holds a replaced file's path and original bytes for Dispose; a null path means nothing was
    /// replaced.
    /// </summary>
    private (string path, byte[] data) replaced;

    public PluginTests()
    {
        Console.SetOut(log);
        // Song is a static non-public property, so it is cleared here; otherwise a song loaded by
        // an earlier test would carry over.
        typeof(Plugin).GetProperty("Song", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        GUI.drawn.Clear();
        container.transform.SetParent(flea.transform, false);
        original = container.AddComponent<SkinnedMeshRenderer>();
        original.sharedMaterial = new Material(new Shader());
        flea.modelContainer = container.transform;
        flea.creatureSFX = flea.gameObject.AddComponent<AudioSource>();
        GameNetworkManager.Instance = new GameObject().AddComponent<GameNetworkManager>();
        GameNetworkManager.Instance.localPlayerController = local;
    }

    public void Dispose()
    {
        // Removes every patch made under this id, so the next test's plugin patches the flea from
        // scratch.
        new Harmony("unikitty.snareflea").UnpatchAll("unikitty.snareflea");
        if (replaced.path != null)
        {
            File.WriteAllBytes(replaced.path, replaced.data);
        }
    }

    /// <summary>
    /// SingleOrDefault throws if the container holds more than one MeshRenderer, so each use also
    /// checks that only one model was made.
    /// </summary>
    private MeshRenderer Model => container.transform.GetComponentsInChildren<MeshRenderer>(true).SingleOrDefault();
    private Mesh Shown => Model.GetComponent<MeshFilter>().sharedMesh;
    private bool MusicPlays => flea.GetComponentsInChildren<AudioSource>(true).Any(source => source.isPlaying);

    private static PlayerControllerB Player(float place)
    {
        PlayerControllerB player = new GameObject().AddComponent<PlayerControllerB>();
        player.playerGlobalHead = new GameObject().transform;
        // The turn is 90 times the place (local 90, other 180), so the head check can tell which
        // victim was copied.
        player.playerGlobalHead.SetPositionAndRotation(new Vector3(place, 1.7f, 0f), Quaternion.Euler(0f, 90f * place, 0f));
        return player;
    }

    private static byte[] Art(string name) => File.ReadAllBytes(Path.Combine(Folder, name));

    /// <summary>
    /// Must run before Start so that the plugin reads the new file; null data leaves the file
    /// missing.
    /// </summary>
    private void Replace(string name, byte[] data)
    {
        replaced = (Path.Combine(Folder, name), Art(name));
        File.Delete(replaced.path);
        if (data != null)
        {
            File.WriteAllBytes(replaced.path, data);
        }
    }

    private void Send(string message) => flea.gameObject.SendMessage(message);

    /// <summary>
    /// The stub's AddComponent calls Awake, so the plugin loads before the flea gets Start.
    /// </summary>
    private void Start()
    {
        new GameObject().AddComponent<Plugin>();
        Send("Start");
    }

    private void Fall()
    {
        // The state is set before the fall, in the same order as in the example.
        flea.currentBehaviourStateIndex = 2;
        flea.fallFromCeiling();
    }

    private void Repaint()
    {
        GUI.drawn.Clear();
        Event.current.type = EventType.Repaint;
        Send("OnGUI");
    }

    [Fact]
    public void LoadReadsTheArtPatchesTheFleaAndLoadsTheSong()
    {
        Start();
        byte[] head = Art("unikitty-head.mesh");
        // The test expects the body file to start with its vertex count and the head file to end
        // with its last triangle index, both as 32-bit ints.
        Assert.Equal(BitConverter.ToInt32(Art("unikitty.mesh")), Plugin.Model.vertices.Length);
        Assert.Equal(BitConverter.ToInt32(head, head.Length - 4), Plugin.Head.triangles[^1]);
        Assert.Equal(8, Plugin.Texture.width);
        Assert.NotNull(Plugin.Song);
        Assert.NotNull(flea.GetComponent<Unikitty>());
        Assert.Empty(log.ToString());
    }

    [Theory]
    [InlineData("unikitty.mesh")]
    [InlineData("unikitty-diffuse.png")]
    public void ArtThatCannotBeReadIsLoggedAndNothingIsPatched(string name)
    {
        // Keeping only the first 12 bytes cuts the file short; an error must be logged and no
        // Unikitty added.
        Replace(name, Art(name)[..12]);
        Start();
        Assert.Contains("[Error", log.ToString());
        Assert.Null(flea.GetComponent<Unikitty>());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void WithoutReadableMusicTheAmbushIsSilent(bool present)
    {
        // Three stray bytes must give a logged message and a missing file none, but the ambush
        // stays silent in both cases.
        Replace("ambush.ogg", present ? new byte[] { 1, 2, 3 } : null);
        Start();
        Fall();
        Assert.Equal(present, log.ToString().Contains("Could not load Unikitty's ambush music: "));
        Assert.False(MusicPlays);
    }

    [Fact]
    public void UnikittyTakesTheFleasPlace()
    {
        // This plain Renderer must stay shown: only the skinned original is hidden.
        Renderer particles = container.AddComponent<Renderer>();
        Start();
        Material material = Model.sharedMaterial;
        Assert.Equal((true, false, true), (original.forceRenderingOff, particles.forceRenderingOff, flea.creatureSFX.mute));
        Assert.Equal(("Unikitty model", Plugin.Model), (Model.gameObject.name, Shown));
        Assert.NotSame(original.sharedMaterial, material);
        Assert.Equal((original.sharedMaterial.shader, Plugin.Texture), (material.shader, material.mainTexture));

        // A flea turned 30 degrees on the ceiling must give the model a roll of 180 and the
        // container's layer 12.
        flea.transform.rotation = Quaternion.Euler(0f, 30f, 0f);
        Traverse.Create(flea).Field("clingingToCeiling").SetValue(true);
        Send("LateUpdate");
        Assert.Equal((new Vector3(0f, 30f, 180f), 12), (Model.transform.eulerAngles, Model.gameObject.layer));
        // Once the flea is dead and the original is disabled, the roll must return to 0 and the
        // model must hide.
        flea.isEnemyDead = true;
        original.enabled = false;
        Send("LateUpdate");
        Assert.Equal((0f, false), (Model.transform.eulerAngles.z, Model.enabled));
        // The stub's == makes a destroyed material equal to null.
        UnityEngine.Object.Destroy(flea.gameObject);
        Assert.True(material == null);
    }

    [Fact]
    public void UnikittysHeadSitsOnTheVictimAndTheLocalVictimSeesBlackWhileTheAmbushLasts()
    {
        Start();
        Fall();
        // For the other player, the head must take that player's head position and turn, on layer
        // 19, and stay shown.
        flea.clingingToPlayer = other;
        Send("LateUpdate");
        Assert.Equal((Plugin.Head, other.playerGlobalHead.position, other.playerGlobalHead.rotation, 19, true),
            (Shown, Model.transform.position, Model.transform.rotation, Model.gameObject.layer, Model.enabled));

        flea.clingingToPlayer = local;
        Send("LateUpdate");
        // For the local victim the model hides, a Layout event draws nothing, and Repaint draws
        // one black full-screen texture at depth -1000, with GUI.depth put back to 5.
        Assert.False(Model.enabled);
        GUI.depth = 5;
        Event.current.type = EventType.Layout;
        Send("OnGUI");
        Assert.Empty(GUI.drawn);
        Repaint();
        Assert.Equal((new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.blackTexture, -1000), Assert.Single(GUI.drawn));
        Assert.Equal(5, GUI.depth);

        // An ambush that ends during the cling keeps the head and blackout off until the flea lets go.
        flea.currentBehaviourStateIndex = 1;
        // Going back to state 2 must not bring the head or blackout back; only letting go and
        // clinging again does.
        Send("LateUpdate");
        flea.currentBehaviourStateIndex = 2;
        Send("LateUpdate");
        Repaint();
        Assert.Equal((Plugin.Model, 0), (Shown, GUI.drawn.Count));
        flea.StopClingingToPlayer();
        flea.clingingToPlayer = local;
        Send("LateUpdate");
        Repaint();
        Assert.Equal((Plugin.Head, 1), (Shown, GUI.drawn.Count));
    }

    [Theory]
    [InlineData("StopClingingToPlayer")]
    [InlineData("KillEnemy")]
    [InlineData("OnDisable")]
    [InlineData("LateUpdate")]
    public void AFallingFleaPlaysTheSongUntilItStopsAndADeadOneFallsSilently(string stop)
    {
        // Set before Start so the music source must copy this volume and mixer group.
        flea.creatureSFX.volume = 0.4f;
        flea.creatureSFX.outputAudioMixerGroup = new AudioMixerGroup();
        Start();
        Fall();
        AudioSource music = flea.GetComponentsInChildren<AudioSource>(true).Single(source => source.isPlaying);
        Assert.Equal((Plugin.Song, true, 1f, 2f, 30f, AudioRolloffMode.Linear, 0.4f, flea.creatureSFX.outputAudioMixerGroup),
            (music.clip, music.loop, music.spatialBlend, music.minDistance, music.maxDistance, music.rolloffMode, music.volume, music.outputAudioMixerGroup));
        // Each way of stopping is sent twice, after the ambush state ends; a new fall must restart
        // the music unless the flea was killed.
        flea.currentBehaviourStateIndex = 1;
        Send(stop);
        Assert.False(MusicPlays);
        Send(stop);
        Fall();
        Assert.Equal(stop != "KillEnemy", MusicPlays);
    }

    [Fact]
    public void AFleaWithoutAModelGetsNoneButItsMusicStillStops()
    {
        // A null container must get no Unikitty; an empty one gets no model, yet its music still
        // plays and stops on death.
        flea.modelContainer = null;
        Start();
        Assert.Null(flea.GetComponent<Unikitty>());
        flea.modelContainer = new GameObject().transform;
        Send("Start");
        Assert.Empty(flea.GetComponentsInChildren<MeshRenderer>(true));
        Fall();
        Assert.True(MusicPlays);
        flea.isEnemyDead = true;
        Send("LateUpdate");
        Assert.False(MusicPlays);
    }
}
