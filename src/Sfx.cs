/*
 * Synthesises every sound effect and three ambient loops into in-memory mono clips, then plays
 * them through a fixed set of AudioSources. Init runs once: it loads four volume levels from
 * PlayerPrefs, calls Build to render each clip sample by sample from a closure via Make or
 * MakeLoop, and attaches sixteen one-shot sources plus three looping sources to a new child
 * object. Play hands clips to the one-shot sources in turn, and SetLoops, called each frame, eases
 * the three loops toward target levels. All noise comes from one generator with a fixed seed, so
 * the rendered clips are the same on every run as long as Build keeps its order.
 */
using System;
using UnityEngine;

namespace Aldemex
{
    // All audio in the game is synthesised here at startup.
    public static class Sfx
    {
        const int Rate = 44100;
        const float Tau = Mathf.PI * 2f;

        /// <summary>
        /// Fixed seed 7 plus the fixed call order in Build makes every noise-based clip come out
        /// the same on each run; the generator is also read directly by the Gurgle, BruteDie and
        /// crackle closures.
        /// </summary>
        static readonly System.Random rng = new System.Random(7);
        /// <summary>
        /// Uniform white noise in [-1, 1): NextDouble's [0, 1) is doubled and shifted down by one.
        /// </summary>
        static float N() { return (float)(rng.NextDouble() * 2 - 1); }

        /// <summary>
        /// These stay null until Init has run Build; Play ignores a null clip, so calling it early
        /// is silently a no-op.
        /// </summary>
        public static AudioClip Swing, Hit, Kill, Dash, Wisp, Hurt, Door, Boon,
            Shrine, Death, Roar, Rumble, Chime, Blip, Drip, Sling, Bong, ChestOpen,
            Click, Buy, Whip, ShadeWail, ShadeHit, ShadeDie, Gurgle, Spit, SpitHit,
            SpitDie, BruteStep, BruteGrunt, BruteDie, KingHit, KingSummon;

        // Mixing channels (0..1 each), persisted separately.
        public static float MusicVol = 0.7f;
        public static float SfxVol = 0.8f;
        public static float FireVol = 0.3f;
        public static float AmbienceVol = 0.8f;

        public static void LoadSettings()
        {
            // Each channel falls back to its built-in default when no value has been stored yet.
            MusicVol = PlayerPrefs.GetFloat("lb.music", 0.7f);
            SfxVol = PlayerPrefs.GetFloat("lb.sfx", 0.8f);
            FireVol = PlayerPrefs.GetFloat("lb.fire", 0.3f);
            // Unless the flag key exists, the stored fire level is overwritten with 0.3 once and
            // the flag is written, so every later load keeps whatever value the player saves.
            if (!PlayerPrefs.HasKey("lb.fireDefault30"))
            {
                FireVol = 0.3f;
                PlayerPrefs.SetFloat("lb.fire", FireVol);
                PlayerPrefs.SetInt("lb.fireDefault30", 1);
                PlayerPrefs.Save();
            }
            AmbienceVol = PlayerPrefs.GetFloat("lb.ambience", 0.8f);
        }

        public static void SaveSettings()
        {
            // Keys match LoadSettings, so a value saved here comes back on the next load.
            PlayerPrefs.SetFloat("lb.music", MusicVol);
            PlayerPrefs.SetFloat("lb.sfx", SfxVol);
            PlayerPrefs.SetFloat("lb.fire", FireVol);
            PlayerPrefs.SetFloat("lb.ambience", AmbienceVol);
            PlayerPrefs.Save();
        }

        public static bool Fullscreen = false;
        static AudioClip ambience, crackle, heartbeat;
        static AudioSource[] pool;
        static AudioSource ambSrc, crackleSrc, heartSrc;
        /// <summary>
        /// Rotating index into pool; Play increments it, so the source used wraps round every 16
        /// calls.
        /// </summary>
        static int next;

        public static bool Muted
        {
            // Anything below 0.01 counts as muted, and unmuting always restores the listener
            // volume to exactly 1, not to any earlier level.
            get => AudioListener.volume < 0.01f;
            set => AudioListener.volume = value ? 0f : 1f;
        }

        public static void Init(Transform parent)
        {
            // A non-null pool marks that Init has already run, so repeat calls do nothing and no
            // second set of sources or clips is created.
            if (pool != null) return;
            LoadSettings();
            // Build must finish before the Loop calls below, since they read the ambience, crackle
            // and heartbeat clips it produces.
            Build();
            var go = new GameObject("Audio");
            go.transform.SetParent(parent, false);
            // Sixteen sources cap the number of overlapping one-shots; a seventeenth Play reuses
            // the source that started sixteen calls earlier and cuts off its sound.
            pool = new AudioSource[16];
            for (int i = 0; i < pool.Length; i++)
            {
                pool[i] = go.AddComponent<AudioSource>();
                pool[i].playOnAwake = false;
            }
            // The loops start playing at volume 0 and are only made audible by SetLoops.
            ambSrc = Loop(go, ambience);
            crackleSrc = Loop(go, crackle);
            heartSrc = Loop(go, heartbeat);
            // Music.Init receives the same Audio object, so its sources sit alongside the effect
            // sources.
            Music.Init(go);
            Debug.Log("[LB] Audio ready: 33 one-shots, 3 loops, 3 music tracks (placeholder synth)");
        }

        internal static AudioSource Loop(GameObject go, AudioClip clip)
        {
            var s = go.AddComponent<AudioSource>();
            // Playback starts at once but silently, so later volume changes fade in a loop that is
            // already running rather than restarting it.
            s.clip = clip; s.loop = true; s.volume = 0f; s.playOnAwake = false; s.Play();
            return s;
        }

        public static void Play(AudioClip clip, float volume = 1f, float pitch = 1f)
        {
            if (pool == null || clip == null || SfxVol <= 0.001f) return;
            // Round-robin choice: with next at 20, the source at 20 % 16 = 4 is reused.
            var s = pool[next++ % pool.Length];
            // The caller's volume is scaled by the effects channel, so Play(clip, 0.5f) at SfxVol
            // 0.8 plays at 0.4.
            s.clip = clip; s.volume = volume * SfxVol; s.pitch = pitch; s.Play();
        }

        /// <summary>
        /// Returns a random pitch multiplier in [1 - amount, 1 + amount], e.g. 0.9 to 1.1 by
        /// default; it draws from UnityEngine.Random, leaving the seeded generator untouched.
        /// </summary>
        public static float Vary(float amount = 0.1f) => 1f + UnityEngine.Random.Range(-amount, amount);

        // Encounter-state mix of the three ambient loops. Called each frame
        // with 0..1 targets; everything eases so nothing pops.
        public static void SetLoops(float ambienceVol, float crackleVol, float heartVol)
        {
            if (pool == null) return;
            // Easing factor per frame from unscaled time, so loops keep fading while the game is
            // paused; at 60 fps k is about 0.067, covering roughly two thirds of the gap in a
            // quarter second, and a long frame clamps to 1 and jumps straight to the target.
            float k = Mathf.Clamp01(Time.unscaledDeltaTime * 4f);
            ambSrc.volume = Mathf.Lerp(ambSrc.volume, ambienceVol * AmbienceVol, k);
            crackleSrc.volume = Mathf.Lerp(crackleSrc.volume, crackleVol * FireVol, k);
            // The heartbeat loop is scaled by the effects channel, not by a channel of its own.
            heartSrc.volume = Mathf.Lerp(heartSrc.volume, heartVol * SfxVol, k);
        }

        // ---- generation -----------------------------------------------------

        static float Env(float t, float attack, float decay)
        {
            // Linear ramp from 0 to 1 over attack, then exponential decay with time constant
            // decay: Env(0.07, 0.02, 0.05) gives e^-1, about 0.37.
            if (t < attack) return t / attack;
            return Mathf.Exp(-(t - attack) / decay);
        }

        static AudioClip Make(string name, float seconds, Func<float, float> f)
        {
            // Sample count is truncated: 0.15 s gives 6615 samples at 44100 Hz.
            int n = (int)(seconds * Rate);
            var d = new float[n];
            // The generator is called with strictly increasing times, one per sample, which the
            // stateful closures in Build rely on for their running filters and phases.
            for (int i = 0; i < n; i++) d[i] = Mathf.Clamp(f(i / (float)Rate), -1f, 1f);
            // Anti-click tail: tiny linear fade so no clip ends mid-cycle.
            int tail = Mathf.Min(n, 220);
            // The last sample is multiplied by 0 and the one 219 before the end by 219/220; a clip
            // shorter than 220 samples fades over its whole length.
            for (int i = 0; i < tail; i++) d[n - 1 - i] *= i / (float)tail;
            var clip = AudioClip.Create(name, n, 1, Rate, false);
            clip.SetData(d, 0);
            return clip;
        }

        // Seamless loop: the last `xfade` samples are blended into
        // the head so the wrap point has no discontinuity.
        internal static AudioClip MakeLoop(string name, float seconds, Func<float, float> f)
        {
            int n = (int)(seconds * Rate);
            // Crossfade length is 8820 samples, a fifth of a second.
            int xfade = Rate / 5;
            var raw = new float[n + xfade];
            for (int i = 0; i < raw.Length; i++) raw[i] = f(i / (float)Rate);
            var d = new float[n];
            // The first xfade samples blend from raw[n + i], the signal just past the end, into
            // raw[i]; at i = 0 the output equals raw[n], which follows raw[n - 1] directly, so the
            // wrap is continuous.
            for (int i = 0; i < n; i++)
                d[i] = Mathf.Clamp(i < xfade ? Mathf.Lerp(raw[n + i], raw[i], i / (float)xfade) : raw[i], -1f, 1f);
            var clip = AudioClip.Create(name, n, 1, Rate, false);
            clip.SetData(d, 0);
            return clip;
        }

        /// <summary>
        /// Each closure keeps running state in captured locals such as lp and ph, so those are
        /// reset before each Make that uses them; otherwise a clip would start from the previous
        /// clip's final filter or phase value.
        /// </summary>
        static void Build()
        {
            // Swish: low-pass noise sweep.
            float lp = 0;
            Swing = Make("swing", 0.15f, t => {
                // One-pole low-pass of noise whose coefficient rises from 0.06 at the ends to 0.51
                // at the midpoint, so the swish is brightest at 0.075 s.
                lp += (N() - lp) * (0.06f + 0.45f * Mathf.Sin(Mathf.PI * t / 0.15f));
                return lp * Env(t, 0.02f, 0.05f) * 0.9f; });

            // Hit: thump + noise crack.
            float ph = 0;
            Hit = Make("hit", 0.14f, t => {
                // Frequency is accumulated into phase per sample, sweeping from 150 Hz at the
                // start toward 60 Hz; summing avoids the jumps that recomputing sin of frequency
                // times t would give.
                ph += Tau * (60f + 90f * Mathf.Exp(-t / 0.03f)) / Rate;
                return Mathf.Sin(ph) * Mathf.Exp(-t / 0.05f) * 0.8f + N() * Mathf.Exp(-t / 0.008f) * 0.35f; });

            // Kill: rising plink + shimmer.
            ph = 0;
            Kill = Make("kill", 0.35f, t => {
                // Linear sweep from 300 Hz to 1200 Hz over the clip's 0.35 s.
                ph += Tau * (300f + 900f * t / 0.35f) / Rate;
                return Mathf.Sin(ph) * Mathf.Exp(-t / 0.07f) * 0.45f
                     + Mathf.Sin(Tau * 1760f * t) * Mathf.Exp(-t / 0.12f) * 0.14f; });

            // Dash: airy whoosh.
            lp = 0;
            Dash = Make("dash", 0.2f, t => {
                // Subtracting the smoothed noise from fresh noise leaves only the higher band,
                // which gives the airy character.
                lp += (N() - lp) * 0.2f;
                return (N() - lp) * Mathf.Sin(Mathf.PI * t / 0.2f) * 0.4f; });

            // Wisp: hollow sine warble.
            Wisp = Make("wisp", 0.45f, t => {
                // Partials at the fundamental, 1.5 times and twice it, weighted 1, 0.5 and 0.2.
                float w = Mathf.Sin(Tau * 1046.5f * t) + 0.5f * Mathf.Sin(Tau * 1568f * t) + 0.2f * Mathf.Sin(Tau * 2093f * t);
                return w * Env(t, 0.005f, 0.13f) * 0.3f; });

            // Hurt: low buzzy thud.
            ph = 0;
            Hurt = Make("hurt", 0.25f, t => {
                ph += Tau * (170f - 90f * t / 0.25f) / Rate;
                // Taking only the sign of the sine makes a square wave, the buzzy part, over a 55
                // Hz thud.
                return (Mathf.Sin(ph) > 0 ? 0.3f : -0.3f) * Mathf.Exp(-t / 0.08f)
                     + N() * Mathf.Exp(-t / 0.03f) * 0.3f
                     + Mathf.Sin(Tau * 55f * t) * Mathf.Exp(-t / 0.1f) * 0.4f; });

            // Door: slow stone grind with low resonance.
            lp = 0;
            Door = Make("door", 1.0f, t => {
                // A very small coefficient keeps only low rumble; the 9 Hz sine below makes the
                // grind pulse.
                lp += (N() - lp) * 0.035f;
                return (lp * 2.2f * (0.6f + 0.4f * Mathf.Sin(Tau * 9f * t)) + Mathf.Sin(Tau * 52f * t) * 0.3f)
                    * Env(t, 0.06f, 0.45f); });

            // Boon: three-note ascending arpeggio (C, E, G).
            Boon = Make("boon", 0.9f, t => {
                float v = 0;
                float[] notes = { 523.25f, 659.25f, 783.99f };
                for (int k = 0; k < 3; k++)
                {
                    // Notes start 0.09 s apart; a note contributes nothing until its own local
                    // time u is positive.
                    float u = t - k * 0.09f;
                    if (u > 0) v += (Mathf.Sin(Tau * notes[k] * u) + 0.35f * Mathf.Sin(Tau * notes[k] * 2 * u)) * Env(u, 0.005f, 0.3f);
                }
                return v * 0.22f; });

            // Shrine: soft multi-partial shimmer.
            Shrine = Make("shrine", 1.6f, t => {
                // A 5 Hz vibrato of plus or minus 0.4 percent applied to the three lower partials;
                // the 440 Hz partial stays steady.
                float vib = 1f + 0.004f * Mathf.Sin(Tau * 5f * t);
                float v = Mathf.Sin(Tau * 220f * vib * t) + Mathf.Sin(Tau * 277.2f * vib * t) + Mathf.Sin(Tau * 329.6f * vib * t) + 0.5f * Mathf.Sin(Tau * 440f * t);
                return v * Env(t, 0.3f, 0.5f) * 0.13f; });

            // Player death: descending tone.
            ph = 0;
            Death = Make("death", 1.5f, t => {
                // Pitch glides from 440 Hz to 110 Hz over 1.2 s, then holds at 110 Hz for the last
                // 0.3 s.
                ph += Tau * Mathf.Lerp(440f, 110f, Mathf.Clamp01(t / 1.2f)) / Rate;
                return Mathf.Sin(ph) * (0.7f + 0.3f * Mathf.Sin(Tau * 7f * t)) * Env(t, 0.02f, 0.5f) * 0.35f; });

            // Giant roar: sub swell of noise + falling growl.
            ph = 0; lp = 0;
            Roar = Make("roar", 1.5f, t => {
                lp += (N() - lp) * 0.06f;
                ph += Tau * Mathf.Lerp(75f, 48f, t / 1.5f) / Rate;
                // Phase divided by Tau, taken mod 1, is a 0 to 1 ramp; mapped to -1..1 it forms a
                // sawtooth.
                float saw = (ph / Tau % 1f) * 2f - 1f;
                return (lp * 2.4f * (0.5f + 0.5f * Mathf.Sin(Tau * 28f * t)) + saw * 0.35f) * Env(t, 0.15f, 0.6f) * 0.8f; });

            // Spikes grind (boss 1).
            lp = 0;
            Rumble = Make("rumble", 3.2f, t => {
                lp += (N() - lp) * 0.012f;
                // Fades in over the first 0.5 s and out over the last 1.2 s; at t = 2.6 the
                // fade-out factor is 0.5.
                return (lp * 4f + Mathf.Sin(Tau * 38f * t) * 0.3f) * Mathf.Min(t / 0.5f, 1f) * Mathf.Clamp01((3.2f - t) / 1.2f); });

            // Pillar telegraph chime (fundamental + two bell partials).
            Chime = Make("chime", 1.6f, t => {
                float v = Mathf.Sin(Tau * 880f * t) * Mathf.Exp(-t / 0.6f)
                        + 0.5f * Mathf.Sin(Tau * 2428.8f * t) * Mathf.Exp(-t / 0.25f)
                        + 0.25f * Mathf.Sin(Tau * 4752f * t) * Mathf.Exp(-t / 0.1f);
                // A 4 ms onset ramp keeps the strike from starting with a step.
                return v * Mathf.Min(t / 0.004f, 1f) * 0.25f; });

            // Menu select blip.
            Blip = Make("blip", 0.035f, t => Mathf.Sin(Tau * 1150f * t) * Mathf.Exp(-t / 0.01f) * 0.12f);

            // Water pickup: two falling drops.
            Drip = Make("drip", 0.4f, t => {
                float v = 0;
                for (int k = 0; k < 2; k++)
                {
                    float u = t - k * 0.14f;
                    if (u < 0) continue;
                    // Each drop's frequency term rises from 1300 to 2200 over its first 30 ms; the
                    // second drop at 0.14 s is a third as loud.
                    v += Mathf.Sin(Tau * (1300f + 900f * Mathf.Min(u / 0.03f, 1f)) * u) * Mathf.Exp(-u / 0.045f) * (k == 0 ? 0.3f : 0.09f);
                }
                return v; });

            // Slingshot/arrow loose: noise tear with low swoosh.
            ph = 0; lp = 0;
            Sling = Make("sling", 0.20f, t => {
                ph += Tau * (400f + 1400f * t / 0.2f) / Rate;
                lp += (N() - lp) * 0.5f;
                return (Mathf.Sin(ph) * 0.2f + (N() - lp) * 0.3f) * Env(t, 0.01f, 0.05f); });

            // Deep bell strike.
            Bong = Make("bong", 1.3f, t => {
                return (Mathf.Sin(Tau * 140f * t) * Mathf.Exp(-t / 0.5f)
                      + 0.6f * Mathf.Sin(Tau * 386f * t) * Mathf.Exp(-t / 0.3f)
                      + 0.3f * Mathf.Sin(Tau * 756f * t) * Mathf.Exp(-t / 0.15f)) * 0.4f
                      + Mathf.Sin(Tau * 50f * t) * Mathf.Exp(-t / 0.08f) * 0.6f; });

            // Chest open: wood creak (pitch sweeps up) + thunk.
            ph = 0;
            ChestOpen = Make("chest", 0.7f, t => {
                if (t < 0.35f)
                {
                    // The creak uses phase accumulation with a slow rise plus a fast wobble,
                    // shaped into a sawtooth and arched by a half sine over 0.35 s.
                    ph += Tau * (190f + 60f * t / 0.35f + 25f * Mathf.Sin(t * 180f)) / Rate;
                    return ((ph / Tau % 1f) * 2f - 1f) * 0.12f * Mathf.Sin(Mathf.PI * t / 0.35f);
                }
                // After 0.35 s the creak stops and a decaying 70 Hz thunk with noise begins from
                // local time zero.
                float u = t - 0.35f;
                return (Mathf.Sin(Tau * 70f * u) * 0.6f + N() * 0.3f) * Mathf.Exp(-u / 0.05f); });

            // Menu click: tight high tick.
            Click = Make("click", 0.03f, t => Mathf.Sin(Tau * 1800f * t) * Mathf.Exp(-t / 0.006f) * 0.2f);

            // Buy: four-note register rise.
            Buy = Make("buy", 0.6f, t => {
                float v = 0;
                float[] notes = { 1046.5f, 1318.5f, 1568f, 2093f };
                for (int k = 0; k < 4; k++)
                {
                    float u = t - k * 0.05f;
                    if (u > 0) v += Mathf.Sin(Tau * notes[k] * u) * Env(u, 0.003f, 0.12f);
                }
                return v * 0.18f; });

            // Slinger bolt: whip crack + the bolt's hum.
            lp = 0;
            Whip = Make("whip", 0.22f, t => {
                lp += (N() - lp) * 0.35f;
                float crack = (N() - lp) * Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / 0.12f)) * 0.25f;
                // Nothing until 0.11 s, then a sharp noise burst and a 2400 Hz ring, both timed
                // from 0.11 s.
                float hit = t <= 0.11f ? 0 : N() * Mathf.Exp(-(t - 0.11f) / 0.006f) * 0.9f
                    + Mathf.Sin(Tau * 2400f * (t - 0.11f)) * Mathf.Exp(-(t - 0.11f) / 0.02f) * 0.2f;
                return crack + hit; });

            // Shade: eerie falling wail with a tremolo.
            ph = 0; lp = 0;
            ShadeWail = Make("shade_wail", 1.0f, t => {
                ph += Tau * (720f - 300f * t + 14f * Mathf.Sin(Tau * 6f * t)) / Rate;
                lp += (N() - lp) * 0.08f;
                return (Mathf.Sin(ph) * 0.18f + lp * 0.5f) * Env(t, 0.18f, 0.35f); });

            // Shade hit: airy tear.
            lp = 0;
            ShadeHit = Make("shade_hit", 0.16f, t => {
                lp += (N() - lp) * 0.3f;
                return (lp * 0.9f + Mathf.Sin(Tau * 520f * t) * 0.12f) * Env(t, 0.005f, 0.04f); });

            // Shade banish: dissolve - falling pitch + shimmer tail.
            ph = 0; lp = 0;
            ShadeDie = Make("shade_die", 0.8f, t => {
                lp += (N() - lp) * Mathf.Lerp(0.25f, 0.03f, t / 0.8f);
                ph += Tau * Mathf.Lerp(640f, 180f, t / 0.8f) / Rate;
                return (lp * 0.9f + Mathf.Sin(ph) * 0.14f) * Env(t, 0.03f, 0.3f); });

            // Spitter: soggy gurgle.
            ph = 0; float basePitch = 180f;
            Gurgle = Make("spit_gurgle", 0.45f, t => {
                // About 0.002 chance per sample, roughly 88 jumps per second or about 40 in this
                // clip, each moving the base pitch to a random value in 140..300 Hz.
                if (rng.NextDouble() < 0.002) basePitch = 140f + (float)rng.NextDouble() * 160f;
                ph += Tau * (basePitch + 60f * t) / Rate;
                return Mathf.Sin(ph) * (0.5f + 0.5f * Mathf.Sin(Tau * 23f * t)) * Mathf.Min(t / 0.1f, 1f) * 0.28f; });

            // Gob: a wet sputter that tears.
            ph = 0; lp = 0;
            Spit = Make("spit", 0.16f, t => {
                ph += Tau * (650f - 450f * t / 0.16f) / Rate;
                lp += (N() - lp) * 0.3f;
                return (Mathf.Sin(ph) * 0.35f + lp * 0.25f) * Mathf.Exp(-t / 0.05f); });

            // Gob lands: wet thud.
            ph = 0; lp = 0;
            SpitHit = Make("spit_hit", 0.16f, t => {
                ph += Tau * (240f - 120f * t / 0.16f) / Rate;
                lp += (N() - lp) * 0.15f;
                return (lp * 1.2f + Mathf.Sin(ph) * 0.3f) * Env(t, 0.005f, 0.05f); });

            // Spitter banish: gurgle out, slosh.
            lp = 0;
            SpitDie = Make("spit_die", 0.45f, t => {
                lp += (N() - lp) * 0.4f;
                float gurgle = Mathf.Sin(Tau * (300f + 200f * Mathf.Sin(t * 40f)) * t) * 0.15f * Mathf.Exp(-t / 0.2f);
                return lp * Mathf.Exp(-t / 0.07f) * 0.8f + gurgle; });

            // Brute stride: a heavy sub thump.
            BruteStep = Make("brute_step", 0.22f, t => {
                return (Mathf.Sin(Tau * (40f + 30f * Mathf.Exp(-t / 0.03f)) * t) * 0.8f
                      + N() * 0.15f * Mathf.Exp(-t / 0.01f)) * Mathf.Exp(-t / 0.06f); });

            // Brute grunt: a low, guttural effort.
            ph = 0; lp = 0;
            BruteGrunt = Make("brute_grunt", 0.32f, t => {
                ph += Tau * Mathf.Lerp(95f, 70f, t / 0.32f) / Rate;
                lp += (N() - lp) * 0.1f;
                float growl = (ph / Tau % 1f) * 2f - 1f;
                return (growl * 0.3f + lp * 0.6f) * Env(t, 0.02f, 0.1f); });

            // Brute banish: a long choked rumble with a dying tremor.
            float clickAmp = 0f;
            BruteDie = Make("brute_die", 1.0f, t => {
                // Clicks can only start after 0.08 s, and their chance shrinks linearly to zero at
                // 1 s, so the tremor thins out toward the end.
                if (t > 0.08f && rng.NextDouble() < 0.004 * (1f - t)) clickAmp = 0.2f + (float)rng.NextDouble() * 0.3f;
                // Each click decays by 0.985 per sample, halving in about 46 samples, roughly a
                // millisecond.
                clickAmp *= 0.985f;
                return Mathf.Sin(Tau * 48f * t) * Mathf.Exp(-t / 0.15f) * 0.8f + N() * clickAmp; });

            // King: a metallic hit over a low thump.
            KingHit = Make("king_hit", 0.3f, t =>
                (Mathf.Sin(Tau * 330f * t) + 0.6f * Mathf.Sin(Tau * 471f * t) + 0.4f * Mathf.Sin(Tau * 762f * t))
                    * Mathf.Exp(-t / 0.1f) * 0.2f
                + Mathf.Sin(Tau * 70f * t) * Mathf.Exp(-t / 0.05f) * 0.5f);

            // Summon rite: building drone over rushing noise.
            lp = 0;
            KingSummon = Make("king_summon", 0.9f, t => {
                lp += (N() - lp) * 0.05f;
                // Tones at 110 Hz and 116.5 Hz beat against each other at 6.5 Hz.
                return (Mathf.Sin(Tau * 110f * t) + Mathf.Sin(Tau * 116.5f * t) + lp * 2f) * Env(t, 0.3f, 0.3f) * 0.2f; });

            // Three loops.
            lp = 0;
            ambience = MakeLoop("ambience", 8f, t => {
                lp += (N() - lp) * 0.015f;
                // The swell has a 4 s period, and 55, 82.5 and 110 Hz all complete whole cycles in
                // 8 s, so the tonal part already lines up at the wrap; the crossfade covers the
                // noise.
                float swell = 0.6f + 0.4f * Mathf.Sin(Tau * 0.25f * t);
                return (0.2f * Mathf.Sin(Tau * 55f * t) * swell + 0.12f * Mathf.Sin(Tau * 82.5f * t) * (1.6f - swell)
                      + 0.05f * Mathf.Sin(Tau * 110f * t) * swell) + lp * 1.2f; });

            float click = 0, hiss = 0;
            crackle = MakeLoop("crackle", 4f, t => {
                // About 0.0007 chance per sample, roughly 31 pops per second, each with a random
                // strength of 0.25..0.75.
                if (rng.NextDouble() < 0.0007) click = 0.25f + (float)rng.NextDouble() * 0.5f;
                // Multiplying by 0.975 per sample halves a pop in about 27 samples, giving short
                // ticks rather than tones.
                click *= 0.975f;
                hiss += (N() - hiss) * 0.5f;
                return N() * click + hiss * 0.025f; });

            heartbeat = MakeLoop("heartbeat", 1.0f, t => {
                // One thump is a 52 Hz sine with a 70 ms decay, started at local time u.
                float dub(float u) => Mathf.Sin(Tau * 52f * u) * Mathf.Exp(-u / 0.07f);
                // A double thump at the start of the mod-1s cycle.
                float a = t % 1f, b = a - 0.28f;
                // The second beat follows 0.28 s later at 0.6 strength; since the loop is exactly
                // 1 s, the crossfade region past 1 s repeats the start of the cycle, so the blend
                // leaves the head unchanged.
                return dub(a) * 0.9f + (b < 0 ? 0 : dub(b)) * 0.6f; });
        }
    }
}
