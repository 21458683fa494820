/*
 * Drives a staged world colour grade by pushing global shader values blended from per-stage
 * tables, and supplies one shared material for sprites that read them. Set picks two adjacent
 * stages and blends between them by the fraction of the stage; SetPool writes a separate on/off
 * tint vector, which Set writes as off if nothing has set it yet.
 */
using UnityEngine;

namespace Aldemex
{
    public static class WorldColor
    {
        // stage table: Base, Warm, LightBoost, dawn wash strength
        static readonly Vector4[] Table =
        {
            // stage 0: ash
            new Vector4(0.12f, 0.0f,  0.4f,  0f),
            new Vector4(0.22f, 0.55f, 0.45f, 0f),
            new Vector4(0.30f, 0.58f, 0.43f, 0f),
            new Vector4(0.42f, 0.55f, 0.40f, 0f),
            new Vector4(0.60f, 0.40f, 0.30f, 0f),
            // stage 5: full colour + dawn wash (.w = wash strength)
            new Vector4(1.0f, 0.0f, 0.0f, 1f),
        };
        /// <summary>
        /// Hue per stage, indexed like Table; both need six entries so that i + 1 stays in range.
        /// </summary>
        static readonly Vector3[] Hues =
        {
            new Vector3(0f, 0f, 0f), new Vector3(0f,0f,0f),       // ash: no hue
            new Vector3(0.62f, 0f, 0f), new Vector3(0.58f,0.60f,0f),
            new Vector3(0.45f, 0.50f, 0.55f),
            new Vector3(0f, 0f, 0f),                               // full colour: no hue
        };

        // the dawn's wash: pale gold-white, passed alongside the stage table
        static readonly Color Dawn = new Color(1.07f, 1f, 0.90f, 1f);

        public const int Full = 5;
        /// <summary>
        /// Last clamped stage given to Set; -1 until Set first runs.
        /// </summary>
        public static float Current { get; private set; } = -1f;
        static Material mat;
        static Material Load()
        {
            var sh = Resources.Load<Shader>("Shaders/WorldColor");
            if (sh == null) sh = Shader.Find("Aldemex/WorldColor"); // fallback
            if (sh == null) { Debug.LogWarning("[LB] WorldColor shader missing; the world stays in colour"); return null; }
            var m = new Material(sh); m.name = "WorldColor";
            return m;
        }
        /// <summary>
        /// Caches the loaded material; if loading fails, mat stays null and Load retries on every
        /// access.
        /// </summary>
        public static Material Material => mat != null ? mat : (mat = Load());
        static bool poolSet;
        // pool tint: on or off
        public static void SetPool(bool on)
        {
            poolSet = true;
            Shader.SetGlobalVector("_LB_Pool", on
                ? new Vector4(0.2f, 1.6f, 0.3f, 0f)
                : new Vector4(1f, 1f, 0f, 0f));
        }

        public static SpriteRenderer Apply(SpriteRenderer sr)
        {
            var m = Material;
            if (m != null && sr != null) sr.sharedMaterial = m;
            return sr;
        }

        public static void Set(float stage)
        {
            stage = Mathf.Clamp(stage, 0f, Full);
            Current = stage;
            // Capping at 4 keeps i + 1 valid: stage 5 gives i = 4, f = 1, and stage 2.25 gives i =
            // 2, f = 0.25.
            int i = Mathf.Min(4, Mathf.FloorToInt(stage));
            float f = stage - i;
            var v = Vector4.Lerp(Table[i], Table[i + 1], f);
            Vector3 hue = Vector3.Lerp(Hues[i], Hues[i + 1], f);
            Shader.SetGlobalVector("_LB_Hues", new Vector4(hue.x, hue.y, hue.z, 0f));
            Shader.SetGlobalFloat("_LB_Base", v.x);
            Shader.SetGlobalFloat("_LB_Warm", v.y);
            Shader.SetGlobalFloat("_LB_LightBoost", v.z);
            Shader.SetGlobalVector("_LB_Dawn", new Vector4(Dawn.r, Dawn.g, Dawn.b, v.w));
            // SetPool sets poolSet, so this default is written at most once.
            if (!poolSet) SetPool(false); // safety: never leave the pool mask reading garbage
        }
    }
}
