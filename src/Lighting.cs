using UnityEngine;
using System.Collections.Generic;

namespace Aldemex
{
    // The darkness pass. A 320x192 texture covering the room: the renderer is
    // parented to the level and the sprite is anchored at its top-left corner.
    // R is the darkness overlay, G is magic light, B is the trail.
    // Each frame it first clears to full dark, then every light punches a
    // soft-edged circle out of the dark, and the texture is uploaded and the
    // overlay shader pointed at it.
    public sealed class Lighting
    {
        /// <summary>
        /// With 16 pixels per unit on the sprite, the texture spans TW/16 = 20 by TH/16 = 12 units.
        /// </summary>
        private const int TW = 320, TH = 192;
        private const float Texel = 2f;      // world px per texture pixel
        private readonly Texture2D tex;
        private readonly SpriteRenderer sr;
        private readonly Color32[] pixels = new Color32[TW * TH];
        /// <summary>
        /// dark, glow and trail share one indexing, y * TW + x, with y counting down from the top.
        /// Render flips rows on upload.
        /// </summary>
        private readonly float[] dark = new float[TW * TH];
        private readonly float[] glow = new float[TW * TH];

        // The footprint trail: per-texel memory of where someone walked in the dark.
        // AddTrail stamps it; readers see a soft revealed patch around the Keeper.
        private readonly float[] trail = new float[TW * TH];

        public void ClearTrail() { System.Array.Clear(trail, 0, trail.Length); }

        public void AddTrail(float x, float y, float r)
        {
            // The box is clipped to the texture. A stamp lying wholly outside gives x0 > x1 or y0
            // > y1, and the loops never run.
            int x0 = Mathf.Max(0, (int)((x - r) / Texel)), x1 = Mathf.Min(TW - 1, (int)((x + r) / Texel));
            int y0 = Mathf.Max(0, (int)((y - r) / Texel)), y1 = Mathf.Min(TH - 1, (int)((y + r) / Texel));
            // fall is at least 1, so a tiny or zero radius never divides by zero. With r = 8, hold
            // is 2 and fall is 6, so a texel 5 away gets 0.5. Past r, k clamps to 0 and leaves the
            // trail as it was.
            float hold = r * 0.25f, fall = Mathf.Max(1f, r - hold);
            for (int j = y0; j <= y1; j++)
            {
                float vy = (j + 0.5f) * Texel - y;   // texel CENTRE vs centre, as the Render path below
                for (int i = x0; i <= x1; i++)
                {
                    float vx = (i + 0.5f) * Texel - x;
                    float d = Mathf.Sqrt(vx * vx + vy * vy);
                    float k = Mathf.Clamp01((r - d) / fall);
                    int idx = j * TW + i;
                    if (k > trail[idx]) trail[idx] = k;   // max, so overlapping stamps keep the stronger one
                }
            }
        }

        public float TrailAt(UnityEngine.Vector2 p)
        {
            // Points off the texture read the nearest edge texel instead of throwing.
            int x = Mathf.Clamp((int)(p.x / Texel), 0, TW - 1), y = Mathf.Clamp((int)(p.y / Texel), 0, TH - 1);
            return trail[y * TW + x];
        }

        public bool Visible { set { sr.enabled = value; } }

        // How strong the overlay is.
        public const float PlayStrength = 0.8f;
        // The gloom eases between these: a full lantern reads clearest,
        // an empty one presses darkest.
        public const float FullFuelStrength = 0.72f, EmptyFuelStrength = 0.95f;
        public static float FuelStrength(float fuel01)
        {
            // Fuel 0 gives 0.95, 1 gives 0.72, and 0.5 gives 0.835. Values outside 0 to 1 are
            // clamped first.
            return Mathf.Lerp(EmptyFuelStrength, FullFuelStrength, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(fuel01)));
        }
        public float Strength = PlayStrength;

        // A flicker offset in {-amp, 0, +amp}: it hops between values rather than
        // gliding around, so the light reads as flame catching air instead of a
        // wobble on a spring.
        public static float Flicker(float time, float seed, float amp, float rate = 7f)
        {
            // The value holds for 1/rate seconds, about 0.14 s at the default of 7. The seed
            // offsets both the timing and the hash, so lights with different seeds flicker out of
            // step.
            int t = Mathf.FloorToInt(time * rate + seed * 3.7f);
            // The unchecked cast keeps wrapped or negative products usable. % 3 gives 0 to 2,
            // which the next line shifts to -1, 0 or +1.
            uint k = unchecked((uint)(t * 73856093 ^ Mathf.RoundToInt(seed * 1000f) * 19349663)) % 3u;
            return ((int)k - 1) * amp;
        }

        public Lighting(Transform parent)
        {
            tex = new Texture2D(TW, TH, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            var go = new GameObject("Darkness");
            go.transform.SetParent(parent, false);
            sr = go.AddComponent<SpriteRenderer>();
            // The pivot (0, 1) anchors the sprite at its top-left corner, at 16 texture pixels per
            // unit.
            sr.sprite = Sprite.Create(tex, new Rect(0, 0, TW, TH), new Vector2(0f, 1f), 16f);
            // The dither shader.
            var shader = Resources.Load<Shader>("Shaders/LightDither")
                ?? Shader.Find("Aldemex/LightDither");
            if (shader) { var mat = new Material(shader); mat.name = "LightDither"; sr.sharedMaterial = mat; }
            else Debug.LogWarning("[LB] LightDither shader missing: darkness drawn without dithering");
            // Draws above renderers with a lower order in the same sorting layer.
            sr.sortingOrder = 1000;
            go.transform.localPosition = Vector3.zero;
            Shader.SetGlobalTexture("_LB_LightMap", tex);
        }

        private struct Light { public float X, Y, R, Glow; }
        private readonly List<Light> lights = new List<Light>();
        public void Clear() { lights.Clear(); }

        // glow adds magic light (the G channel), fading out towards the rim.
        public void Add(float x, float y, float r, float glowAmount = 0f)
        {
            // Lights of radius 1 or less are dropped. This also keeps fall in Render positive.
            if (r <= 1f) return;   // too small to draw
            lights.Add(new Light { X = x, Y = y, R = r, Glow = glowAmount });
        }

        // The darkness AT a point, 0 (bright) to 1 (dark), this frame, read at the
        // strength it was actually drawn at.
        public float DarknessAt(Vector2 p)
        {
            int x = Mathf.Clamp((int)(p.x / Texel), 0, TW - 1);
            int y = Mathf.Clamp((int)(p.y / Texel), 0, TH - 1);   // nearest texel
            // The lookup is rescaled so it reads as a fraction of the darkest strength. At 0.95 it
            // returns the raw value; at PlayStrength 0.8 it returns about 0.84 of it.
            return dark[y * TW + x] * Mathf.Clamp01(Strength / EmptyFuelStrength);
        }

        public void Render()
        {
            // Only dark and glow reset each frame. The trail persists until ClearTrail.
            for (int i = 0; i < dark.Length; i++) { dark[i] = 1f; glow[i] = 0f; }
            foreach (var L in lights)
            {
                int x0 = Mathf.Max(0, (int)((L.X - L.R) / Texel)), x1 = Mathf.Min(TW - 1, (int)((L.X + L.R) / Texel));
                int y0 = Mathf.Max(0, (int)((L.Y - L.R) / Texel)), y1 = Mathf.Min(TH - 1, (int)((L.Y + L.R) / Texel));
                // Full light within 12% of the radius, then the edge fades to zero
                // at R. Scaled to the light's size, so a small light's rim stays small.
                float hold = L.R * 0.12f, fall = L.R - hold;
                for (int j = y0; j <= y1; j++)
                {
                    // Texel centre vs the light's centre.
                    float vy = (j + 0.5f) * Texel - L.Y;
                    for (int i = x0; i <= x1; i++)
                    {
                        float vx = (i + 0.5f) * Texel - L.X;
                        float d = Mathf.Sqrt(vx * vx + vy * vy);
                        if (d >= L.R) continue;   // beyond the edge: nothing to touch
                        float cut = Mathf.Clamp01((L.R - d) / fall);
                        int idx = j * TW + i;
                        // Cuts multiply, so the order of lights never matters. Two overlapping
                        // half cuts leave 0.25 dark.
                        dark[idx] *= 1f - cut;
                        // Glow keeps the strongest light and falls off linearly to the rim,
                        // ignoring the hold zone.
                        if (L.Glow > 0f) glow[idx] = Mathf.Max(glow[idx], L.Glow * (1f - d / L.R));
                    }
                }
            }
            for (int y = 0; y < TH; y++)
            {
                // Texture2D rows run bottom-up, so array row 0 is written to the top texture row
                // to match the top-left pivot.
                int row = (TH - 1 - y) * TW;
                for (int x = 0; x < TW; x++)
                {
                    int i = y * TW + x;
                    // R: darkness. G: magic light. B: the trail.
                    // A: the darkness times the overlay strength.
                    pixels[row + x] = new Color32(
                        (byte)(dark[i] * 255f),
                        (byte)(Mathf.Clamp01(glow[i]) * 255f),
                        (byte)(trail[i] * 255f),
                        (byte)(Strength * dark[i] * 255f));
                }
            }
            tex.SetPixels32(pixels);
            // The texture has no mipmaps, so none are rebuilt.
            tex.Apply(false);
            // The shader's mapping window: the texture's bottom-left corner in world
            // units and the inverse of its size, then its alpha multiplier.
            var c = sr.transform.position;
            // The top-left pivot puts the bottom edge TH/16 = 12 units below the position. 16/TW
            // is 1/20 and 16/TH is 1/12.
            Shader.SetGlobalVector("_LB_LightRect", new Vector4(c.x, c.y - TH / 16f, 16f / TW, 16f / TH));
            Shader.SetGlobalFloat("_LB_LightStrength", Strength);
        }
    }
}
