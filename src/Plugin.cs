/*
 * Loads the replacement assets at startup and patches CentipedeAI so each instance gets a Unikitty
 * component. Awake reads two meshes and a PNG texture from the plugin's own folder into static
 * properties. It applies Harmony patches only if all three loaded, then starts an optional
 * coroutine for the music. The FleaPatches postfixes attach the component after Start and forward
 * the private ceiling flag into a pose update after each LateUpdate. They begin the ambush after
 * fallFromCeiling unless the creature is dead, and end it after StopClingingToPlayer, KillEnemy
 * and OnDisable.
 */
using System;
using System.Collections;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace UnikittySnareFlea;

[BepInPlugin(GUID, NAME, VERSION)]
public sealed class Plugin : BaseUnityPlugin
{
    private const string GUID = "unikitty.snareflea";
    private const string NAME = "Unikitty Snare Flea";
    private const string VERSION = "1.0.0";

    internal static Mesh Model { get; private set; }
    internal static Mesh Head { get; private set; }
    internal static Texture2D Texture { get; private set; }
    internal static AudioClip Song { get; private set; }

    private void Awake()
    {
        string directory = Path.GetDirectoryName(Info.Location);
        try
        {
            Model = LoadMesh(Path.Combine(directory, "unikitty.mesh"));
            Head = LoadMesh(Path.Combine(directory, "unikitty-head.mesh"));
            // The 2x2 size is only a starting size: LoadImage resizes the texture to the PNG's
            // dimensions, and its final true argument makes the pixel data unreadable from script
            // after upload.
            Texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            if (!ImageConversion.LoadImage(Texture, File.ReadAllBytes(Path.Combine(directory, "unikitty-diffuse.png")), true))
            {
                throw new InvalidDataException("The Unikitty texture could not be decoded.");
            }
        }
        catch (Exception exception)
        {
            Logger.LogError(exception);
            // Returning here skips both patching and the music, so a missing or broken asset
            // leaves the game unchanged and no patch runs with a null mesh or texture.
            return;
        }

        new Harmony(Info.Metadata.GUID).PatchAll(typeof(Plugin).Assembly);
        string music = Path.Combine(directory, "ambush.ogg");
        if (File.Exists(music))
        {
            // UnityWebRequest takes a URI, so the local path becomes a file URI; loading finishes
            // after Awake has returned.
            StartCoroutine(LoadSong(new Uri(music).AbsoluteUri));
        }
    }

    private static Mesh LoadMesh(string path)
    {
        // Expects a little-endian layout: two Int32 counts, then eight floats per vertex
        // (position, normal, UV), then the Int32 indices. For 3 vertices and 3 indices that is 8 +
        // 3×32 + 3×4 = 116 bytes. A short file makes a read throw, which Awake catches.
        using var data = new BinaryReader(File.OpenRead(path));
        int vertexCount = data.ReadInt32();
        int indexCount = data.ReadInt32();
        var vertices = new Vector3[vertexCount];
        var normals = new Vector3[vertexCount];
        var coordinates = new Vector2[vertexCount];
        for (int i = 0; i < vertexCount; i++)
        {
            vertices[i] = new Vector3(data.ReadSingle(), data.ReadSingle(), data.ReadSingle());
            normals[i] = new Vector3(data.ReadSingle(), data.ReadSingle(), data.ReadSingle());
            coordinates[i] = new Vector2(data.ReadSingle(), data.ReadSingle());
        }
        var indices = new int[indexCount];
        for (int i = 0; i < indexCount; i++)
        {
            indices[i] = data.ReadInt32();
        }

        var mesh = new Mesh
        {
            name = "Unikitty",
            vertices = vertices,
            normals = normals,
            uv = coordinates,
            triangles = indices
        };
        mesh.RecalculateBounds();
        mesh.RecalculateTangents();
        return mesh;
    }

    private IEnumerator LoadSong(string uri)
    {
        using var request = UnityWebRequestMultimedia.GetAudioClip(uri, AudioType.OGGVORBIS);
        // Song stays null until this succeeds, and for good if it fails, so a StartAmbush before
        // then plays no music.
        yield return request.SendWebRequest();
        if (request.result == UnityWebRequest.Result.Success)
        {
            Song = DownloadHandlerAudioClip.GetContent(request);
        }
        else
        {
            Logger.LogError("Could not load Unikitty's ambush music: " + request.error);
        }
    }
}

[HarmonyPatch(typeof(CentipedeAI))]
internal static class FleaPatches
{
    [HarmonyPostfix]
    [HarmonyPatch("Start")]
    private static void Attach(CentipedeAI __instance)
    {
        // Instances without a modelContainer get no component, and every other patch then does
        // nothing for them because GetComponent returns null.
        if (__instance.modelContainer != null)
        {
            __instance.gameObject.AddComponent<Unikitty>().Initialize(__instance);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch("LateUpdate")]
    private static void UpdatePose(CentipedeAI __instance, bool ___clingingToCeiling)
    {
        Unikitty unikitty = __instance.GetComponent<Unikitty>();
        if (unikitty != null)
        {
            unikitty.UpdatePose(___clingingToCeiling);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch("fallFromCeiling")]
    private static void StartAmbush(CentipedeAI __instance)
    {
        Unikitty unikitty = __instance.GetComponent<Unikitty>();
        if (unikitty != null && !__instance.isEnemyDead)
        {
            unikitty.StartAmbush();
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch("StopClingingToPlayer")]
    private static void Detach(CentipedeAI __instance)
    {
        StopAmbush(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch("KillEnemy")]
    private static void Die(CentipedeAI __instance)
    {
        StopAmbush(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch("OnDisable")]
    private static void Disable(CentipedeAI __instance)
    {
        StopAmbush(__instance);
    }

    private static void StopAmbush(CentipedeAI instance)
    {
        Unikitty unikitty = instance.GetComponent<Unikitty>();
        if (unikitty != null)
        {
            unikitty.EndAmbush();
        }
    }
}
