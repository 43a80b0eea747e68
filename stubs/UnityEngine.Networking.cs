// Stand-in for the engine's web requests (UnityEngine.Networking): GetAudioClip reads a file:// URI
// and decodes it as Ogg Vorbis with NVorbis.
using System;
using NVorbis;

namespace UnityEngine.Networking;

public class UnityWebRequest : IDisposable
{
    private readonly string uri;
    internal AudioClip clip;

    internal UnityWebRequest(string uri) => this.uri = uri;

    public enum Result { InProgress, Success, DataProcessingError }

    public Result result { get; private set; }
    public string error { get; private set; }

    // Does the whole request at once, so there is nothing to wait for.
    public object SendWebRequest()
    {
        try
        {
            using var reader = new VorbisReader(new Uri(uri).LocalPath);
            var samples = new float[reader.TotalSamples * reader.Channels];
            reader.ReadSamples(samples, 0, samples.Length);
            clip = new AudioClip { samples = samples };
            result = Result.Success;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            result = Result.DataProcessingError;
        }
        return null;
    }

    public void Dispose() { }
}

public static class UnityWebRequestMultimedia
{
    public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new(uri);
}

public static class DownloadHandlerAudioClip
{
    public static AudioClip GetContent(UnityWebRequest request) => request.clip;
}
