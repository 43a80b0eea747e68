// Stand-in for the engine's audio mixer group (UnityEngine.Audio), which the plugin only copies.
namespace UnityEngine.Audio;

public class AudioMixerGroup : Object { }
