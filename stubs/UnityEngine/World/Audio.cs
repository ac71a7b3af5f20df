// Stand-in for the Unity engine's audio (AudioClip, AudioSource, AudioListener, AudioSettings,
// Microphone, AudioMixer), written from this program's calls only. Clips hold real samples;
// each frame the engine loop mixes playing sources in blocks at the output rate and hands each
// block to the OnAudioFilterRead methods of the source's and the listener's objects, as the audio
// thread would. The microphone is a device stand-in: it records the WAV file named by the
// environment setting UNITY_MICROPHONE_WAV (looped), else silence.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
namespace UnityEngine
{
    public enum FFTWindow { Rectangular, Triangle, Hamming, Hanning, Blackman, BlackmanHarris }
    public sealed class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0 : (float)samples / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        // Offsets are in sample frames; reads and writes wrap around the clip's end.
        public bool GetData(float[] dest, int offsetSamples)
        {
            lock (data) { int n = data.Length; if (n == 0) return false; for (int i = 0, j = offsetSamples * channels % n; i < dest.Length; i++, j = j + 1 == n ? 0 : j + 1) dest[i] = data[j]; }
            return true;
        }
        public bool SetData(float[] src, int offsetSamples)
        {
            lock (data) { int n = data.Length; if (n == 0) return false; for (int i = 0, j = offsetSamples * channels % n; i < src.Length; i++, j = j + 1 == n ? 0 : j + 1) data[j] = src[i]; }
            return true;
        }
        internal float Sample(int frame, int channel) { lock (data) return data[frame * channels + Math.Min(channel, channels - 1)]; }
    }

    public sealed class AudioSource : Behaviour
    {
        double position; bool playing, paused;
        readonly List<(AudioClip clip, double pos, float volume)> oneShots = new List<(AudioClip, double, float)>();
        AudioClip clipValue;
        public AudioClip clip { get => clipValue; set { clipValue = value; position = 0; } }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isPlaying => playing && !paused;
        public float time { get => clip == null ? 0 : (float)(position / clip.frequency); set => position = clip == null ? 0 : value * clip.frequency; }
        public void Play() { if (clip == null) return; if (!paused) position = 0; playing = true; paused = false; }
        public void Pause() => paused = playing;
        public void Stop() { playing = paused = false; position = 0; }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale) { if (clip != null) oneShots.Add((clip, 0, volumeScale)); }

        // Spectrum of the clip's last samples up to the play position (channel 0), windowed;
        // magnitudes are scaled so a full-scale sine peaks near 0.5 in its bin.
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window)
        {
            // This stub takes a samples array of any length and runs a plain DFT over it, unlike
            // Unity, which requires a power of two from 64 to 8192.
            Array.Clear(samples, 0, samples.Length);
            if (clip == null || clip.samples == 0 || !isPlaying) return;
            int n = samples.Length * 2; var x = new double[n];
            for (int i = 0; i < n; i++)
            {
                int f = (int)position - n + i; f = ((f % clip.samples) + clip.samples) % clip.samples;
                double a = 2 * Math.PI * i / (n - 1);
                double w = window switch
                {
                    FFTWindow.Triangle => 1 - Math.Abs((i - (n - 1) / 2.0) / ((n - 1) / 2.0)),
                    FFTWindow.Hamming => 0.54 - 0.46 * Math.Cos(a),
                    FFTWindow.Hanning => 0.5 - 0.5 * Math.Cos(a),
                    FFTWindow.Blackman => 0.42 - 0.5 * Math.Cos(a) + 0.08 * Math.Cos(2 * a),
                    FFTWindow.BlackmanHarris => 0.35875 - 0.48829 * Math.Cos(a) + 0.14128 * Math.Cos(2 * a) - 0.01168 * Math.Cos(3 * a),
                    _ => 1.0
                };
                x[i] = clip.Sample(f, channel) * volume * w;
            }
            for (int k = 0; k < samples.Length; k++)
            {
                double re = 0, im = 0;
                for (int i = 0; i < n; i++) { double p = -2 * Math.PI * k * i / n; re += x[i] * Math.Cos(p); im += x[i] * Math.Sin(p); }
                samples[k] = (float)(Math.Sqrt(re * re + im * im) / n);
            }
        }

        // Fills one block (interleaved) from the clip and the one-shots; advances and stops at the end.
        internal void Render(float[] buf, int ch, int outRate)
        {
            if (isPlaying && clip != null)
            {
                double step = pitch * clip.frequency / outRate;
                for (int i = 0; i < buf.Length / ch && playing; i++)
                {
                    for (int c = 0; c < ch; c++) buf[i * ch + c] = clip.Sample((int)position, c);
                    position += step;
                    if (position >= clip.samples) { if (loop) position %= clip.samples; else Stop(); }
                }
            }
            for (int s = oneShots.Count - 1; s >= 0; s--)
            {
                // A one-shot here steps through its clip at the clip's own rate and ignores the
                // source's pitch, unlike Unity, where PlayOneShot follows the source's pitch.
                var (oc, pos, vs) = oneShots[s]; double step = (double)oc.frequency / outRate;
                for (int i = 0; i < buf.Length / ch && pos < oc.samples; i++, pos += step)
                    for (int c = 0; c < ch; c++) buf[i * ch + c] += oc.Sample((int)pos, c) * vs;
                if (pos >= oc.samples) oneShots.RemoveAt(s); else oneShots[s] = (oc, pos, vs);
            }
        }
        internal bool Audible => isPlaying || oneShots.Count > 0;
    }

    public sealed class AudioListener : Behaviour
    {
        const int Keep = 8192;
        static readonly float[][] history = { new float[Keep], new float[Keep] };
        static int head;
        public static float volume { get; set; } = 1f;
        // The last samples.Length samples of the mixed output of one channel.
        public static void GetOutputData(float[] samples, int channel)
        {
            var h = history[Math.Min(channel, 1)];
            lock (history) for (int i = 0; i < samples.Length; i++) samples[i] = h[((head - samples.Length + i) % Keep + Keep) % Keep];
        }
        internal static void Record(float[] mix, int ch)
        {
            lock (history) for (int i = 0; i < mix.Length / ch; i++) { for (int c = 0; c < 2; c++) history[c][head] = mix[i * ch + Math.Min(c, ch - 1)]; head = (head + 1) % Keep; }
        }
    }

    public struct AudioConfiguration
    {
        public int sampleRate, dspBufferSize, numRealVoices, numVirtualVoices;
    }
    public static class AudioSettings
    {
        /// <summary>
        /// The output rate and buffer size start at fixed values (48000 Hz, 1024 frames) in this
        /// stub, unlike Unity, which takes its defaults from the platform's output device.
        /// </summary>
        static AudioConfiguration config = new AudioConfiguration { sampleRate = 48000, dspBufferSize = 1024, numRealVoices = 32, numVirtualVoices = 512 };
        public delegate void AudioConfigurationChangeHandler(bool deviceWasChanged);
        public static event AudioConfigurationChangeHandler OnAudioConfigurationChanged;
        public static int outputSampleRate => config.sampleRate;
        public static AudioConfiguration GetConfiguration() => config;
        public static bool Reset(AudioConfiguration c)
        {
            if (c.sampleRate <= 0 || c.dspBufferSize <= 0) return false;
            config = c; OnAudioConfigurationChanged?.Invoke(false);
            return true;
        }
    }

    // The audio thread's part, run once per frame by the engine loop.
    internal static class AudioEngine
    {
        static double pending;
#pragma warning disable CA2255 // the engine assembly hooks its audio thread into the frame loop when it loads
        [ModuleInitializer] internal static void Attach() => EngineLoop.Systems += Tick;
#pragma warning restore CA2255
        static void Tick()
        {
            float dt = Time.unscaledDeltaTime;
            Microphone.Advance(dt);
            int rate = AudioSettings.outputSampleRate, block = AudioSettings.GetConfiguration().dspBufferSize;
            pending = Math.Min(pending + dt * rate, rate * 0.5);
            for (; pending >= block; pending -= block) RunBlock(block, rate);
        }
        static void RunBlock(int block, int rate)
        {
            const int ch = 2;
            var mix = new float[block * ch];
            foreach (var src in UnityEngine.Object.FindObjectsOfType<AudioSource>())
            {
                if (!src.isActiveAndEnabled || !src.Audible) continue;
                var buf = new float[block * ch];
                src.Render(buf, ch, rate);
                Filter(src.gameObject, buf, ch);
                float v = src.mute ? 0f : src.volume;
                for (int i = 0; i < buf.Length; i++) mix[i] += buf[i] * v;
            }
            var listener = UnityEngine.Object.FindObjectOfType<AudioListener>();
            if (listener != null && listener.isActiveAndEnabled) Filter(listener.gameObject, mix, ch);
            float lv = AudioListener.volume;
            for (int i = 0; i < mix.Length; i++) mix[i] *= lv;
            AudioListener.Record(mix, ch);
        }
        static void Filter(GameObject go, float[] buf, int ch)
        {
            foreach (var mb in go.GetComponents<MonoBehaviour>())
            {
                if (!mb.isActiveAndEnabled) continue;
                var m = EngineLoop.FindMethod(mb.GetType(), "OnAudioFilterRead", 2);
                if (m == null || m.GetParameters()[0].ParameterType != typeof(float[])) continue;
                try { m.Invoke(mb, new object[] { buf, ch }); }
                catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException, mb); }
            }
        }
    }

    public static class Microphone
    {
        const string Device = "Microphone (stand-in)";
        static AudioClip clip; static bool looping, recording; static double head; static float[] source; static int sourcePos;
        /// <summary>
        /// This stub always lists one fixed device name, unlike Unity, which lists the machine's
        /// recording devices.
        /// </summary>
        public static string[] devices => new[] { Device };
        static bool Known(string d) => string.IsNullOrEmpty(d) || d == Device;
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (!Known(deviceName) || lengthSec <= 0 || frequency <= 0) return null;
            clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            looping = loop; head = 0; sourcePos = 0; recording = true;
            source = ReadWav(Environment.GetEnvironmentVariable("UNITY_MICROPHONE_WAV"), frequency);
            return clip;
        }
        public static void End(string deviceName) { if (Known(deviceName)) recording = false; }
        public static int GetPosition(string deviceName) => Known(deviceName) && recording ? (int)head : 0;
        // 0 and 0: the device takes any rate.
        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq) { minFreq = 0; maxFreq = 0; }

        internal static void Advance(float dt)
        {
            if (!recording || clip == null) return;
            double next = head + dt * clip.frequency;
            int n = (int)next - (int)head;
            if (!looping && next >= clip.samples) { n = clip.samples - (int)head; recording = false; }
            var buf = new float[Math.Max(0, n)];
            if (source != null && source.Length > 0) for (int i = 0; i < buf.Length; i++) { buf[i] = source[sourcePos]; sourcePos = (sourcePos + 1) % source.Length; }
            clip.SetData(buf, (int)head);
            head = next % clip.samples;
        }
        // PCM 16-bit or float 32-bit WAV, mixed to mono and resampled linearly to the given rate.
        static float[] ReadWav(string path, int rate)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            try
            {
                var b = File.ReadAllBytes(path);
                int fmt = 0, chans = 1, srcRate = rate, bits = 16, p = 12;
                while (p + 8 <= b.Length)
                {
                    string id = System.Text.Encoding.ASCII.GetString(b, p, 4); int len = BitConverter.ToInt32(b, p + 4);
                    if (id == "fmt ") { fmt = BitConverter.ToInt16(b, p + 8); chans = BitConverter.ToInt16(b, p + 10); srcRate = BitConverter.ToInt32(b, p + 12); bits = BitConverter.ToInt16(b, p + 22); }
                    else if (id == "data")
                    {
                        len = Math.Min(len, b.Length - p - 8);
                        int bps = bits / 8, count = len / (bps * chans); var mono = new float[count];
                        for (int i = 0; i < count; i++)
                            for (int c = 0; c < chans; c++)
                            {
                                int o = p + 8 + (i * chans + c) * bps;
                                mono[i] += (fmt == 3 && bits == 32 ? BitConverter.ToSingle(b, o) : bits == 16 ? BitConverter.ToInt16(b, o) / 32768f : (b[o] - 128) / 128f) / chans;
                            }
                        var res = new float[(int)((long)count * rate / srcRate)];
                        for (int i = 0; i < res.Length; i++) { double s = (double)i * srcRate / rate; int k = (int)s; float f = (float)(s - k); res[i] = k + 1 < count ? mono[k] * (1 - f) + mono[k + 1] * f : mono[Math.Min(k, count - 1)]; }
                        return res;
                    }
                    p += 8 + len + (len & 1);
                }
            }
            catch (Exception e) { Debug.LogWarning($"Microphone: cannot read {path}: {e.Message}"); }
            return null;
        }
    }
}
namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> values = new Dictionary<string, float>();
        /// <summary>
        /// This stub accepts any name, stores the value and always returns true, but the value
        /// changes nothing in the mix; Unity returns false when no exposed parameter has that name.
        /// </summary>
        public bool SetFloat(string name, float value) { values[name] = value; return true; }
    }
    public class AudioMixerGroup : Object { }
    public class AudioMixerSnapshot : Object
    {
        /// <summary>
        /// This stub's body is empty, so no mixer values move, unlike Unity, which blends the mixer
        /// to the snapshot over timeToReach seconds.
        /// </summary>
        public void TransitionTo(float timeToReach) { }
    }
}
