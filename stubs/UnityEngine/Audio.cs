// Stand-in for Unity's audio, input, IMGUI and web request parts: a source's playhead runs with
// Time and each Play, Pause, Stop and seek is printed; clips are loaded with their real length.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public enum KeyCode { None, F4, F6, F7, F8, F9, F10, Minus, Equals }
    public enum AudioType { MPEG, OGGVORBIS, WAV }

    /// <summary>Answers the keys pressed this frame.</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        /// <summary>As in a game that has only the Input System active.</summary>
        public static bool LegacyDisabled;

        public static bool GetKeyDown(KeyCode key) => !LegacyDisabled ? Pressed.Contains(key)
            : throw new InvalidOperationException("You are trying to read Input using the UnityEngine.Input class, but you have switched active Input handling to Input System package in Player Settings.");
    }

    public sealed class AudioListener : Behaviour
    {
        public static bool pause;
    }

    public sealed class AudioClip : Object
    {
        private float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0 : samples / (float)frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };

        public bool SetData(float[] values, int offsetSamples)
        {
            data ??= new float[samples * channels];
            if (offsetSamples < 0 || offsetSamples * channels + values.Length > data.Length) return false;
            Array.Copy(values, 0, data, offsetSamples * channels, values.Length);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private AudioClip current;
        private float offset, started;
        private bool playing;
        public bool playOnAwake = true, loop;
        public float volume = 1;

        public AudioClip clip
        {
            get => current;
            set { current = value; playing = false; offset = 0; }
        }

        /// <summary>Runs with Time while playing and stops at the clip's end.</summary>
        public float time
        {
            // The playhead stops at the clip end even when loop is set, unlike Unity, which wraps
            // a looping source. AudioListener.pause isn't consulted either, though in Unity it
            // halts every source.
            get => Math.Min(Length, playing ? offset + Time.realtimeSinceStartup - started : offset);
            // Seeking prints a line here, which Unity doesn't; the playhead follows
            // Time.realtimeSinceStartup rather than real audio output.
            set { offset = value; started = Time.realtimeSinceStartup; Say("Seek"); }
        }

        private float Length => current == null ? 0 : current.length;
        public bool isPlaying => playing && time < Length;

        public void Play() { started = Time.realtimeSinceStartup; playing = current != null; Say("Play"); }
        // Pausing or stopping a source that is already still changes nothing and prints nothing.
        public void Pause() { if (playing) Say("Pause"); offset = time; playing = false; }
        public void Stop() { if (playing || offset != 0) Say("Stop"); offset = 0; playing = false; }

        private void Say(string what) => Console.WriteLine(FormattableString.Invariant(
            $"[audio] {what} {(current == null ? "(no clip)" : current.name)} at {time:0.00} s, volume {volume:0.00}"));
    }

    public sealed class GUIStyle
    {
        public bool wordWrap, richText;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { wordWrap = other.wordWrap; richText = other.richText; }
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    /// <summary>Records what a frame draws, so the host can print it.</summary>
    public static class GUI
    {
        public static readonly List<string> Drawn = new List<string>();
        public static GUISkin skin = new GUISkin();
        /// <summary>
        /// Only records the text and draws nothing, unlike Unity; position and style are ignored.
        /// </summary>
        public static void Box(Rect position, string text) => Drawn.Add(text);
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(text);
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>The Input System's keyboard, answering from the same pressed keys.</summary>
    public sealed class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl f4Key = new KeyControl(KeyCode.F4), f6Key = new KeyControl(KeyCode.F6),
            f7Key = new KeyControl(KeyCode.F7), f8Key = new KeyControl(KeyCode.F8), f9Key = new KeyControl(KeyCode.F9),
            f10Key = new KeyControl(KeyCode.F10), minusKey = new KeyControl(KeyCode.Minus), equalsKey = new KeyControl(KeyCode.Equals);
    }

    public sealed class KeyControl
    {
        private readonly KeyCode key;
        public KeyControl(KeyCode key) { this.key = key; }
        public bool wasPressedThisFrame => Input.Pressed.Contains(key);
    }
}

namespace UnityEngine.Networking
{
    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest { uri = uri, downloadHandler = new DownloadHandlerAudioClip { audioType = audioType } };
    }

    /// <summary>Reads the local file at once; the operation is then done.</summary>
    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        internal string uri;
        public int timeout;
        public DownloadHandlerAudioClip downloadHandler;
        public Result result { get; private set; }
        public string error { get; private set; }

        /// <summary>
        /// Reads the file synchronously and never downloads, while Unity sends the request in the
        /// background; timeout and streamAudio are ignored.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                string path = new Uri(uri).LocalPath;
                int frames, channels, rate;
                if (downloadHandler.audioType == AudioType.WAV) ReadWav(path, out frames, out channels, out rate);
                else if (downloadHandler.audioType == AudioType.OGGVORBIS)
                    using (var ogg = new NVorbis.VorbisReader(path))
                    {
                        frames = (int)ogg.TotalSamples; channels = ogg.Channels; rate = ogg.SampleRate;
                    }
                else throw new NotSupportedException("Streaming of " + downloadHandler.audioType + " is not supported on this platform");
                // The clip gets length and format but no samples, unlike the decoded audio Unity
                // would hold.
                downloadHandler.clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), frames, channels, rate, false);
                result = Result.Success;
            }
            catch (Exception ex)
            {
                result = ex is IOException ? Result.ConnectionError : Result.DataProcessingError;
                error = ex.Message;
            }
            return new UnityWebRequestAsyncOperation();
        }

        /// <summary>Frames, channels and rate from a RIFF WAVE header.</summary>
        private static void ReadWav(string path, out int frames, out int channels, out int rate)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                string Id() => Encoding.ASCII.GetString(reader.ReadBytes(4));
                if (Id() != "RIFF" || reader.ReadInt32() < 0 || Id() != "WAVE") throw new InvalidDataException("Not a WAV file");
                channels = rate = 0;
                int block = 0;
                while (true)
                {
                    string id = Id();
                    int size = reader.ReadInt32();
                    long next = reader.BaseStream.Position + size + (size & 1);
                    if (id == "fmt ")
                    {
                        reader.ReadInt16(); channels = reader.ReadInt16(); rate = reader.ReadInt32();
                        reader.ReadInt32(); block = reader.ReadInt16();
                    }
                    else if (id == "data")
                    {
                        if (block == 0) throw new InvalidDataException("WAV data before its format");
                        frames = size / block;
                        return;
                    }
                    reader.BaseStream.Position = next;
                }
            }
        }

        /// <summary>
        /// Both do nothing here; in Unity Abort cancels the request and Dispose frees it.
        /// </summary>
        public void Abort() { }
        public void Dispose() { }
    }

    public sealed class UnityWebRequestAsyncOperation
    {
        public bool isDone => true;
    }

    public sealed class DownloadHandlerAudioClip
    {
        internal AudioType audioType;
        internal AudioClip clip;
        public bool streamAudio;
        public static AudioClip GetContent(UnityWebRequest request) => request.downloadHandler.clip;
    }
}
