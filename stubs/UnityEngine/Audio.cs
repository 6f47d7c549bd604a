// Stand-in for the Unity engine's audio and web requests (stubs/): clips hold samples, sources
// keep play state and time as frames pass (no sound is output), and file:// requests load WAV
// files. Written from what the TORMERO plugins call. Not Unity's code.
using System;
using System.IO;

namespace UnityEngine.Audio
{
    /// <summary>A mixer output group; the plugins import this namespace and route nothing through it.</summary>
    public sealed class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }
    public enum FFTWindow { Rectangular, Triangle, Hamming, Hanning, Blackman, BlackmanHarris }

    /// <summary>Audio samples (interleaved floats).</summary>
    public sealed class AudioClip : Object
    {
        internal float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0 : (float)samples / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] source, int offsetSamples) { Array.Copy(source, 0, data, offsetSamples * channels, Math.Min(source.Length, data.Length - offsetSamples * channels)); return true; }
        public bool GetData(float[] target, int offsetSamples) { Array.Copy(data, offsetSamples * channels, target, 0, Math.Min(target.Length, data.Length - offsetSamples * channels)); return true; }
    }

    /// <summary>Plays a clip: keeps the play state and position, advancing with each frame.</summary>
    public sealed class AudioSource : Behaviour
    {
        bool playing;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float time { get; set; }
        public bool isPlaying => playing;
        public void Play() { time = 0; playing = clip != null; }
        public void Stop() { playing = false; time = 0; }
        public void Pause() { playing = false; }
        public void UnPause() { playing = clip != null && time < clip.length; }
        /// <summary>Plays a clip over the current one; the stand-in keeps no separate voice for it.</summary>
        public void PlayOneShot(AudioClip oneShot, float volumeScale) { lastOneShot = oneShot; }
        internal AudioClip lastOneShot;
        internal override void Tick(float deltaTime)
        {
            if (!playing || clip == null) return;
            time += deltaTime;
            if (time < clip.length) return;
            if (loop && clip.length > 0) time %= clip.length; else { playing = false; time = 0; }
        }
        /// <summary>The current samples of one channel, times the volume.</summary>
        public void GetOutputData(float[] samples, int channel)
        {
            Array.Clear(samples);
            if (!playing || clip == null) return;
            int at = (int)(time * clip.frequency);
            for (int i = 0; i < samples.Length; i++)
            {
                int s = at - samples.Length + i;
                if (s >= 0 && s < clip.samples) samples[i] = clip.data[s * clip.channels + Math.Min(channel, clip.channels - 1)] * volume;
            }
        }
        /// <summary>Magnitudes of a discrete Fourier transform of the last 2×n samples (n bins).</summary>
        public void GetSpectrumData(float[] bins, int channel, FFTWindow window)
        {
            var samples = new float[bins.Length * 2];
            GetOutputData(samples, channel);
            int n = samples.Length;
            for (int k = 0; k < bins.Length; k++)
            {
                double re = 0, im = 0;
                for (int i = 0; i < n; i++) { double a = 2 * Math.PI * k * i / n; re += samples[i] * Math.Cos(a); im -= samples[i] * Math.Sin(a); }
                bins[k] = (float)(Math.Sqrt(re * re + im * im) / n);
            }
        }
    }
}

namespace UnityEngine.Networking
{
    /// <summary>The operation a coroutine yields while a request runs.</summary>
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    /// <summary>A request. The stand-in reads file:// URLs; it has no network, so any other URL
    /// ends in a connection error.</summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public string url { get; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; }
        internal UnityWebRequest(string url, DownloadHandler handler) { this.url = url; downloadHandler = handler; }
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                var uri = new Uri(url);
                if (!uri.IsFile) { result = Result.ConnectionError; error = "No network"; }
                else { downloadHandler.Receive(File.ReadAllBytes(uri.LocalPath)); result = Result.Success; }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or UriFormatException) { result = Result.ConnectionError; error = e.Message; }
            catch (Exception e) { result = Result.DataProcessingError; error = e.Message; }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }
        public void Dispose() { }
    }

    /// <summary>Receives a request's bytes.</summary>
    public abstract class DownloadHandler { internal abstract void Receive(byte[] bytes); }

    /// <summary>Decodes received audio into a clip. The stand-in decodes PCM and float WAV;
    /// Ogg Vorbis and MPEG fail as a data processing error.</summary>
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly AudioType type; AudioClip clip;
        internal DownloadHandlerAudioClip(AudioType type) { this.type = type; }
        public static AudioClip GetContent(UnityWebRequest request) => ((DownloadHandlerAudioClip)request.downloadHandler).clip;
        internal override void Receive(byte[] bytes)
        {
            if (type != AudioType.WAV) throw new NotSupportedException(type + " is not decoded by the stand-in");
            var r = new BinaryReader(new MemoryStream(bytes));
            if (new string(r.ReadChars(4)) != "RIFF") throw new InvalidDataException("Not a WAV file");
            r.ReadInt32(); r.ReadChars(4);
            int format = 0, channels = 0, rate = 0, bits = 0;
            while (r.BaseStream.Position + 8 <= bytes.Length)
            {
                string id = new string(r.ReadChars(4)); int size = r.ReadInt32(); long next = r.BaseStream.Position + size + (size & 1);
                if (id == "fmt ") { format = r.ReadInt16(); channels = r.ReadInt16(); rate = r.ReadInt32(); r.ReadInt32(); r.ReadInt16(); bits = r.ReadInt16(); }
                else if (id == "data")
                {
                    int count = size / (bits / 8);
                    var samples = new float[count];
                    for (int i = 0; i < count; i++)
                        samples[i] = format == 3 ? r.ReadSingle() : bits == 16 ? r.ReadInt16() / 32768f : bits == 8 ? (r.ReadByte() - 128) / 128f : r.ReadInt32() / 2147483648f;
                    clip = AudioClip.Create("", count / channels, channels, rate, false);
                    clip.SetData(samples, 0);
                    return;
                }
                r.BaseStream.Position = next;
            }
            throw new InvalidDataException("WAV file without data");
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, new DownloadHandlerAudioClip(audioType));
    }
}
