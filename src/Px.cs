using System;
using System.Collections.Generic;
using UnityEngine;

namespace Aldemex
{
    /// <summary>
    /// Shared building helpers. 1 world unit = 32 mockup pixels. All positions in this game
    /// are written in mockup pixels (Y runs down, origin at the top-left); the helpers convert to
    /// world units.
    /// </summary>
    public static class Px
    {
        /// <summary> One world unit, in mockup pixels. </summary>
        public const float Tile = 32f;

        /// <summary>
        /// Cached on first use. The Unity bool check also rebuilds a sprite whose object was
        /// destroyed.
        /// </summary>
        static Sprite white, disc, ring;

        // ---------------------------------------------------------------- coordinates

        public static Vector3 ToWorld(Vector2 p, float z = 0f) => new Vector3(p.x / Tile, -p.y / Tile, z);

        /// <summary> Offset between two stage points, in dx/dy style (positive down the stage). </summary>
        public static Vector3 ToLocal(float dx, float dy) => new Vector3(dx / Tile, -dy / Tile, 0f);

        /// <summary>
        /// Inverse of ToWorld; z is dropped.
        /// </summary>
        public static Vector2 FromWorld(Vector3 w) => new Vector2(w.x * Tile, -w.y * Tile);

        // ---------------------------------------------------------------- procedural art

        /// <summary> 4×4 solid white. </summary>
        public static Sprite White => white ? white : white = Make(Fill(4, 4, (x, y) => Color.white), 4f);

        /// <summary> Soft circle with a one-pixel edge falloff. </summary>
        public static Sprite Disc => disc ? disc : disc = Make(Fill(64, 64, (x, y) =>
        {
            // Tile doubles as the centre of the 64×64 texture. The +.5 samples pixel centres.
            float d = Vector2.Distance(new Vector2(x + .5f, y + .5f), new Vector2(Tile, Tile));
            // Alpha is 1 up to radius 30.5 and fades to 0 at 31.5.
            return new Color(1, 1, 1, Mathf.Clamp01(31.5f - d));
        }, FilterMode.Bilinear), 64f);

        /// <summary> Thin ring. </summary>
        public static Sprite Ring => ring ? ring : ring = Make(Fill(128, 128, (x, y) =>
        {
            float d = Vector2.Distance(new Vector2(x + .5f, y + .5f), new Vector2(64, 64));
            // Alpha is 1 at radius 60 and falls to 0 at 57 and 63, giving a 6-pixel band.
            return new Color(1, 1, 1, Mathf.Clamp01(1f - Mathf.Abs(d - 60f) / 3f));
        }, FilterMode.Bilinear), 128f);

        public static Texture2D Fill(int w, int h, Func<int, int, Color> f, FilterMode filter = FilterMode.Point)
        {
            // No mipmaps and clamp wrap, so the texture edges do not bleed.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = filter, wrapMode = TextureWrapMode.Clamp };
            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    px[y * w + x] = f(x, y);
            t.SetPixels(px);
            t.Apply(false);
            return t;
        }

        public static Sprite Make(Texture2D t, float ppu) => Make(t, ppu, new Vector2(.5f, .5f));

        public static Sprite Make(Texture2D t, float ppu, Vector2 pivot) =>
            Sprite.Create(t, new Rect(0, 0, t.width, t.height), pivot, ppu, 0, SpriteMeshType.FullRect);

        /// <summary>
        /// Pixel art from a character map. Row 0 is the LAST text line, so the map reads top-down.
        /// Unmapped characters are transparent.
        /// </summary>
        public static Sprite FromMap(string[] rows, Dictionary<char, string> palette, float ppu)
        {
            // Width comes from the first row. Longer rows are cut and shorter ones padded with
            // transparency. An empty array throws.
            int h = rows.Length, w = rows[0].Length;
            var pal = new Dictionary<char, Color>();
            // Bad hex strings become magenta so they stand out on screen.
            foreach (var kv in palette) pal[kv.Key] = Hex(kv.Value);
            var t = Fill(w, h, (x, y) =>
            {
                string row = rows[h - 1 - y];
                return x < row.Length && pal.TryGetValue(row[x], out var c) ? c : Color.clear;
            });
            return Make(t, ppu);
        }

        public static Color Hex(string hex) => ColorUtility.TryParseHtmlString(hex, out var c) ? c : Color.magenta;

        // ---------------------------------------------------------------- hierarchy

        /// <summary> A sprite child at local position 0. </summary>
        public static SpriteRenderer Spr(Transform parent, string name, Sprite sprite, int order, Color color)
        {
            var go = new GameObject(name);
            // false keeps the child at local zero instead of preserving its world position.
            go.transform.SetParent(parent, false);
            var s = go.AddComponent<SpriteRenderer>();
            s.sprite = sprite;
            s.sortingOrder = order;
            s.color = color;
            return s;
        }

        public static SpriteRenderer SprAt(Transform parent, string name, Sprite sprite, int order, Vector2 stagePos)
        {
            return At(Spr(parent, name, sprite, order, Color.white), stagePos);
        }

        public static SpriteRenderer At(SpriteRenderer sr, Vector2 stagePos)
        {
            // Local position, so stagePos is measured from the parent's origin.
            sr.transform.localPosition = ToWorld(stagePos);
            return sr;
        }

        // ---------------------------------------------------------------- deterministic noise

        /// <summary> Deterministic hash in [0, 1], identical every run. </summary>
        public static float Hash(int x, int y, int seed = 0)
        {
            // Multiplications are meant to wrap on overflow.
            unchecked
            {
                uint h = (uint)(x * 374761393 + y * 668265263 + seed * 2147483647);
                h = (h ^ (h >> 13)) * 1274126177u;
                // The low 16 bits over 65535 give [0, 1] inclusive; 0xFFFF maps to exactly 1.
                return ((h ^ (h >> 16)) & 0xFFFF) / 65535f;
            }
        }

        /// <summary>
        /// 0 at or before a and 1 at or after b, eased between, since InverseLerp clamps.
        /// </summary>
        public static float Smooth(float a, float b, float t) => Mathf.SmoothStep(0, 1, Mathf.InverseLerp(a, b, t));
    }
}
