// Stand-in for the Unity engine (UnityEngine): a plain model of the members the plugin calls, which
// keeps their state where the example and tests can read it. Nothing is rendered or heard.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StbImageSharp;
using UnityEngine.Audio;

namespace UnityEngine;

public class Object
{
    public string name;
    private bool destroyed;

    // As in the engine, a destroyed object compares equal to null.
    public static bool operator ==(Object a, Object b) => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => other is Object value && this == value;
    public override int GetHashCode() => base.GetHashCode();

    public static void Destroy(Object target)
    {
        if (target is GameObject gameObject)
        {
            gameObject.SendMessage("OnDisable");
            gameObject.SendMessage("OnDestroy");
            gameObject.components.ForEach(component => component.destroyed = true);
        }
        target.destroyed = true;
    }
}

public class GameObject : Object
{
    internal readonly List<Component> components = new();
    public int layer;
    public bool activeInHierarchy = true;

    public GameObject(string name = null)
    {
        this.name = name;
        transform = AddComponent<Transform>();
    }

    public Transform transform { get; }

    public T AddComponent<T>() where T : Component, new()
    {
        var component = new T { gameObject = this };
        components.Add(component);
        Call(component, "Awake");
        return component;
    }

    public void SendMessage(string methodName)
    {
        // As in the engine, a destroyed component gets no more messages.
        foreach (Component component in components.Where(component => component != null).ToArray())
        {
            Call(component, methodName);
        }
    }

    private static void Call(Component component, string methodName)
    {
        component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;

    public T GetComponent<T>() => gameObject.components.OfType<T>().FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.Hierarchy().SelectMany(node => node.gameObject.components.OfType<T>()).ToArray();
}

public class Transform : Component
{
    private readonly List<Transform> children = new();
    // Each is kept as it was set; no parent's place or turn is added in.
    public Vector3 position, localPosition;
    public Quaternion rotation;

    public Vector3 eulerAngles => rotation.eulerAngles;

    public void SetParent(Transform parent, bool worldPositionStays) => parent.children.Add(this);

    public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
    {
        position = newPosition;
        rotation = newRotation;
    }

    internal IEnumerable<Transform> Hierarchy() => new[] { this }.Concat(children.SelectMany(child => child.Hierarchy()));
}

public class MonoBehaviour : Component
{
    // Runs the coroutine to its end at once.
    public void StartCoroutine(IEnumerator routine)
    {
        while (routine.MoveNext()) { }
    }
}

public record struct Vector2(float x, float y);

public record struct Vector3(float x, float y, float z)
{
    public static Vector3 zero => default;
}

// Keeps the Euler angles it was made from; the plugin only builds and copies rotations.
public record struct Quaternion(Vector3 eulerAngles)
{
    public static Quaternion Euler(float x, float y, float z) => new(new Vector3(x, y, z));
}

public record struct Color(float r, float g, float b, float a)
{
    public static Color white => new(1f, 1f, 1f, 1f);
}

public record struct Rect(float x, float y, float width, float height);

public class Mesh : Object
{
    public Vector3[] vertices, normals;
    public Vector2[] uv;
    public int[] triangles;

    // Nothing is drawn, so no bounds or tangents are kept.
    public void RecalculateBounds() { }

    public void RecalculateTangents() { }
}

public enum TextureFormat { RGBA32 }

public class Texture : Object
{
    public int width, height;
}

public class Texture2D : Texture
{
    public Texture2D(int width, int height, TextureFormat format, bool mipChain)
    {
        this.width = width;
        this.height = height;
    }

    public static Texture2D blackTexture { get; } = new(4, 4, TextureFormat.RGBA32, false);
}

public static class ImageConversion
{
    // Decodes with StbImageSharp; the texture takes the image's size.
    public static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable)
    {
        try
        {
            ImageResult image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            texture.width = image.Width;
            texture.height = image.Height;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}

public class Shader : Object
{
    // No render pipeline is loaded, so no shader is found by name.
    public static Shader Find(string name) => null;
}

public class Material : Object
{
    public Shader shader;
    public Texture mainTexture;
    public Color color;

    public Material(Shader shader) => this.shader = shader;

    // The stand-in's shaders have no named properties.
    public bool HasProperty(string name) => false;

    public void SetTexture(string name, Texture value) { }

    public void SetFloat(string name, float value) { }
}

public class Renderer : Component
{
    public bool enabled = true;
    public bool forceRenderingOff;
    public Material sharedMaterial;
}

public class MeshRenderer : Renderer { }

public class SkinnedMeshRenderer : Renderer { }

public class MeshFilter : Component
{
    public Mesh sharedMesh;
}

public enum AudioType { OGGVORBIS }

public enum AudioRolloffMode { Logarithmic, Linear }

public class AudioClip : Object
{
    public float[] samples;
}

public class AudioSource : Component
{
    public AudioClip clip;
    public bool mute, loop, playOnAwake = true;
    public float volume = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f;
    public AudioRolloffMode rolloffMode;
    public AudioMixerGroup outputAudioMixerGroup;

    public bool isPlaying { get; private set; }

    public void Play() => isPlaying = clip != null;

    public void Stop() => isPlaying = false;
}

public enum EventType { Repaint, Layout }

public class Event
{
    public EventType type;

    public static Event current { get; } = new();
}

public static class Screen
{
    public static int width = 1920, height = 1080;
}

public static class GUI
{
    public static int depth;
    // What was drawn, with the depth it was drawn at.
    public static readonly List<(Rect position, Texture image, int depth)> drawn = new();

    public static void DrawTexture(Rect position, Texture image) => drawn.Add((position, image, depth));
}
