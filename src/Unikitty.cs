/*
 * Replaces one CentipedeAI's visuals with the Unikitty model and updates it each frame. Initialize
 * hides the original renderers, mutes the creature's audio sources and adds a child mesh with its
 * own material. UpdatePose then shows either the body mesh aligned to the creature or the head
 * mesh on the victim's head; the local victim gets a black screen from OnGUI instead. StartAmbush
 * and EndAmbush share the ambushing flag and the looping music, and hideLatch lets EndAmbush
 * suppress the head view until the creature lets go.
 */
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace UnikittySnareFlea;

public sealed class Unikitty : MonoBehaviour
{
    private CentipedeAI flea;
    private Renderer[] originalRenderers;
    private MeshFilter modelFilter;
    private MeshRenderer replacement;
    private Material material;
    private AudioSource music;
    private bool ambushing;
    private bool hideLatch;

    internal void Initialize(CentipedeAI instance)
    {
        flea = instance;
        originalRenderers = flea.modelContainer.GetComponentsInChildren<Renderer>(true).Where(renderer => renderer is SkinnedMeshRenderer or MeshRenderer).ToArray();
        // Both early returns leave replacement null, so UpdatePose only runs its ambush check and
        // the original visuals stay visible.
        if (originalRenderers.Length == 0)
        {
            return;
        }

        Material source = originalRenderers[0].sharedMaterial;
        if (source == null)
        {
            return;
        }

        // Falls back to the original material's shader; the texture and smoothness are set only on
        // properties that shader has.
        Shader shader = Shader.Find("HDRP/Lit");
        if (shader == null)
        {
            shader = source.shader;
        }
        material = new Material(shader)
        {
            mainTexture = Plugin.Texture,
            color = Color.white
        };
        if (material.HasProperty("_BaseColorMap"))
        {
            material.SetTexture("_BaseColorMap", Plugin.Texture);
        }
        if (material.HasProperty("_Smoothness"))
        {
            material.SetFloat("_Smoothness", 0.3f);
        }

        var model = new GameObject("Unikitty model");
        model.transform.SetParent(flea.modelContainer, false);
        modelFilter = model.AddComponent<MeshFilter>();
        modelFilter.sharedMesh = Plugin.Model;
        replacement = model.AddComponent<MeshRenderer>();
        replacement.sharedMaterial = material;
        foreach (Renderer renderer in originalRenderers)
        {
            renderer.forceRenderingOff = true;
        }
        // The music source added later in StartAmbush is not in this set, so it stays audible.
        foreach (AudioSource audioSource in flea.GetComponentsInChildren<AudioSource>(true))
        {
            audioSource.mute = true;
        }
        UpdatePose(false);
    }

    internal void UpdatePose(bool onCeiling)
    {
        // Runs every frame, so a dead creature or a state index below 2 stops the music and
        // refreshes hideLatch even when nothing else changes.
        if (flea.isEnemyDead || flea.currentBehaviourStateIndex < 2)
        {
            EndAmbush();
        }
        if (replacement == null)
        {
            return;
        }
        PlayerControllerB victim = ActiveVictim();
        if (victim != null && victim.playerGlobalHead != null)
        {
            Transform head = victim.playerGlobalHead;
            modelFilter.sharedMesh = Plugin.Head;
            replacement.transform.SetPositionAndRotation(head.position, head.rotation);
            replacement.gameObject.layer = 19;
            // The mesh is hidden for the local victim, who gets OnGUI's black screen instead;
            // other players see it on the victim's head.
            replacement.enabled = !IsLocal(victim);
            return;
        }

        modelFilter.sharedMesh = Plugin.Model;
        replacement.transform.localPosition = Vector3.zero;
        // Example: clinging to the ceiling and not ambushing gives roll 180, turning the body
        // over; once the ambush starts the roll returns to 0.
        bool upsideDown = onCeiling && !ambushing && !flea.isEnemyDead;
        float yaw = flea.transform.eulerAngles.y;
        replacement.transform.rotation = Quaternion.Euler(0f, yaw, upsideDown ? 180f : 0f);
        replacement.gameObject.layer = originalRenderers[0].gameObject.layer;
        // forceRenderingOff leaves the originals' enabled flags alone, so the replacement copies
        // their visibility.
        replacement.enabled = originalRenderers.Any(renderer => renderer.enabled && renderer.gameObject.activeInHierarchy);
    }

    private PlayerControllerB ActiveVictim()
    {
        PlayerControllerB victim = flea.clingingToPlayer;
        if (victim == null)
        {
            hideLatch = false;
            return null;
        }
        // Once EndAmbush sets hideLatch during a cling, this returns null until clingingToPlayer
        // becomes null, which clears the latch for the next grab.
        return !hideLatch && !flea.isEnemyDead && !victim.isPlayerDead ? victim : null;
    }

    private static bool IsLocal(PlayerControllerB victim)
    {
        return GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == victim;
    }

    private void OnGUI()
    {
        if (Event.current.type != EventType.Repaint || flea == null)
        {
            return;
        }
        PlayerControllerB victim = ActiveVictim();
        if (victim == null || !IsLocal(victim))
        {
            return;
        }
        int depth = GUI.depth;
        GUI.depth = -1000;
        GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.blackTexture);
        GUI.depth = depth;
    }

    internal void StartAmbush()
    {
        if (ambushing)
        {
            return;
        }
        ambushing = true;
        hideLatch = false;
        if (Plugin.Song == null)
        {
            return;
        }
        if (music == null)
        {
            AudioSource source = flea.creatureSFX;
            music = gameObject.AddComponent<AudioSource>();
            music.playOnAwake = false;
            music.loop = true;
            music.spatialBlend = 1f;
            music.minDistance = 2f;
            music.maxDistance = 30f;
            music.rolloffMode = AudioRolloffMode.Linear;
            if (source != null)
            {
                music.outputAudioMixerGroup = source.outputAudioMixerGroup;
                music.volume = source.volume;
            }
        }
        music.clip = Plugin.Song;
        music.Play();
    }

    internal void EndAmbush()
    {
        // Set before the ambushing check so every call refreshes the latch, even a repeated or
        // non-ambush one.
        hideLatch = flea != null && flea.clingingToPlayer != null;
        if (!ambushing)
        {
            return;
        }
        ambushing = false;
        if (music != null)
        {
            music.Stop();
        }
    }

    private void OnDisable()
    {
        EndAmbush();
    }

    private void OnDestroy()
    {
        // Only the material is owned here; the meshes and texture are shared statics.
        if (material != null)
        {
            Destroy(material);
        }
    }
}
