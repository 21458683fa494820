using UnityEngine;

namespace Aldemex
{
    /// <summary>
    /// The music: three tracks synthesised once at Init, each on its own looping source. Play
    /// names the wanted track and its volume; Tick eases that track towards it and the others out.
    /// </summary>
    public static class Music
    {
        const float Tau = Mathf.PI * 2f;

        /// <summary> Indexed by Track. </summary>
        static AudioSource[] sources;
        static Track want;
        static float wantVol;

        public static void Init(GameObject go)
        {
            sources = new AudioSource[4];
            float[] menu = { 220f, 261.63f, 329.63f, 261.63f, 220f, 261.63f, 392f, 329.63f,
                349.23f, 293.66f, 261.63f, 246.94f, 220f, 0f, 329.63f, 0f };
            // A soft A minor drone under a slow arpeggio, two notes a second.
            sources[(int)Track.Menu] = Sfx.Loop(go, Sfx.MakeLoop("music_menu", 8f, t =>
                (Mathf.Sin(Tau * 110f * t) * 0.12f + Mathf.Sin(Tau * 164.81f * t) * 0.06f) * (0.8f + 0.2f * Mathf.Sin(Tau * 0.25f * t))
                + Notes(t, 0.5f, menu, 0.35f) * 0.2f));
            float[] bells = { 293.66f, 0f, 349.23f, 0f, 440f, 0f, 277.18f, 0f };
            // A low D drone that breathes, and a far bell every 3 s.
            sources[(int)Track.Crypt] = Sfx.Loop(go, Sfx.MakeLoop("music_crypt", 12f, t =>
                (Mathf.Sin(Tau * 73.42f * t) * 0.2f + Mathf.Sin(Tau * 110f * t) * 0.08f) * (0.7f + 0.3f * Mathf.Sin(Tau * t / 6f))
                + Notes(t, 1.5f, bells, 0.8f) * 0.15f));
            float[] riff = { 82.41f, 82.41f, 164.81f, 82.41f, 87.31f, 82.41f, 164.81f, 98f };
            // An overdriven E ostinato on eighths over a thump on every beat.
            sources[(int)Track.Boss] = Sfx.Loop(go, Sfx.MakeLoop("music_boss", 8f, t => {
                float u = t % 0.5f;
                float thump = Mathf.Sin(Tau * (45f + 40f * Mathf.Exp(-u / 0.02f)) * u) * Mathf.Exp(-u / 0.08f);
                return Mathf.Clamp(Notes(t, 0.25f, riff, 0.12f) * 4f, -1f, 1f) * 0.15f + thump * 0.35f
                    + Mathf.Sin(Tau * 164.81f * t) * Mathf.Sin(Tau * 174.61f * t) * 0.05f; }));
        }

        public static void Play(Track track, float volume)
        {
            want = track;
            wantVol = volume;
        }

        public static void Tick(float unscaledDt)
        {
            if (sources == null) return;
            // A time constant of half a second, twice the ambient loops', so tracks cross slowly.
            float k = Mathf.Clamp01(unscaledDt * 2f);
            // None is 0, the one track without a source.
            for (int i = 1; i < sources.Length; i++)
                sources[i].volume = Mathf.Lerp(sources[i].volume, i == (int)want ? wantVol * Sfx.MusicVol : 0f, k);
        }

        /// <summary>
        /// One note per step of the given length, plucked at its start and decaying; 0 is a rest.
        /// The sequence repeats.
        /// </summary>
        static float Notes(float t, float step, float[] freqs, float decay)
        {
            int i = (int)(t / step);
            float u = t - i * step, f = freqs[i % freqs.Length];
            return f > 0f ? Mathf.Sin(Tau * f * u) * Mathf.Min(u / 0.01f, 1f) * Mathf.Exp(-u / decay) : 0f;
        }
    }
}
