// Stand-in for the Unity engine (UnityEngine): audio clips, sources and the capture renderer, kept as plain state with no audio output.
using System;

namespace Unity.Collections
{
    public enum Allocator { Persistent = 4 }

    /// <summary>A managed array in place of native memory; copies share the same storage.</summary>
    public struct NativeArray<T> : IDisposable where T : struct
    {
        private T[] array;

        public NativeArray(int length, Allocator allocator) { array = new T[length]; }

        public bool IsCreated => array != null;
        public int Length => array.Length;

        public T this[int index]
        {
            get => array[index];
            set => array[index] = value;
        }

        public void Dispose() { array = null; }
    }
}

namespace UnityEngine
{
    using Unity.Collections;

    public sealed class AudioClip : Object
    {
        private float[] data;
        private int channels;

        private AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, data = new float[lengthSamples * channels], channels = channels };

        /// <summary>Copies the samples in from offsetSamples, as far as the clip reaches.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            Array.Copy(data, 0, this.data, start, Math.Min(data.Length, this.data.Length - start));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        /// <summary>There is no audio output, so nothing plays.</summary>
        public void Play() { }
    }

    public class AudioListener : Behaviour
    {
        static AudioListener()
        {
            Host.Resetting += () => volume = 1f;
        }

        public static float volume { get; set; } = 1f;
    }

    public enum AudioSpeakerMode { Mono = 1, Stereo = 2 }

    public static class AudioSettings
    {
        public static int outputSampleRate => 48000;
        public static AudioSpeakerMode speakerMode => AudioSpeakerMode.Stereo;
    }

    /// <summary>Captures the output mix one frame at a time; with no audio output the mix is silence.</summary>
    public static class AudioRenderer
    {
        private static bool started;

        static AudioRenderer()
        {
            Host.Resetting += () => started = false;
        }

        public static bool Start()
        {
            started = true;
            return true;
        }

        public static bool Stop()
        {
            started = false;
            return true;
        }

        /// <summary>Samples per channel in one frame while capturing: 1/captureFramerate s, or 1/60 s when that is not set.</summary>
        public static int GetSampleCountForCaptureFrame() => started ? AudioSettings.outputSampleRate / (Time.captureFramerate > 0 ? Time.captureFramerate : 60) : 0;

        public static bool Render(NativeArray<float> buffer)
        {
            for (int i = 0; i < buffer.Length; i++) buffer[i] = 0f;
            return true;
        }
    }
}
