// Stand-in for the BepInEx plug-in loader's API: a plugin's metadata, its Info, and a Logger that
// writes to the console.
using System;
using System.Reflection;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version) => (this.GUID, this.Name, this.Version) = (GUID, Name, Version);

    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
}

public sealed class PluginInfo
{
    public string Location { get; internal set; }
    public BepInPlugin Metadata { get; internal set; }
}

public sealed class ManualLogSource
{
    private readonly string source;

    internal ManualLogSource(string source) => this.source = source;

    /// <summary>
    /// This writes straight to the console, while the real BepInEx log source hands messages to its
    /// registered listeners.
    /// </summary>
    public void LogError(object data) => Console.WriteLine($"[Error  :{source}] {data}");
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
        Info = new PluginInfo { Location = GetType().Assembly.Location, Metadata = metadata };
        Logger = new ManualLogSource(metadata.Name);
    }

    public PluginInfo Info { get; }
    protected ManualLogSource Logger { get; }
}
