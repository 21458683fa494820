// Stand-in for the Unity engine (UnityEngine): textures, sprites, shaders, renderers, the camera, screen capture and Resources; nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    /// <summary>Pixels kept in memory, row 0 at the bottom as in Unity.</summary>
    public class Texture2D : Texture
    {
        private readonly Color[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public Color GetPixel(int x, int y) => pixels[Index(x, y)];

        /// <summary>Coordinates outside the texture clamp or repeat by the wrap mode.</summary>
        private int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Clamp)
            {
                x = Mathf.Clamp(x, 0, width - 1);
                y = Mathf.Clamp(y, 0, height - 1);
            }
            else
            {
                x = (x % width + width) % width;
                y = (y % height + height) % height;
            }
            return y * width + x;
        }

        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, pixels.Length);

        public Color32[] GetPixels32()
        {
            var result = new Color32[pixels.Length];
            for (int i = 0; i < pixels.Length; i++) result[i] = pixels[i];
            return result;
        }

        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
        }

        /// <summary>Nothing is rendered, so there is nothing to copy from RenderTexture.active.</summary>
        public void ReadPixels(Rect source, int destX, int destY) { }

        /// <summary>There is no GPU copy to upload to.</summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            using (var stream = new MemoryStream())
            {
                new StbImageWriteSharp.ImageWriter().WritePng(TopDownRgba(tex), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
                return stream.ToArray();
            }
        }

        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            using (var stream = new MemoryStream())
            {
                new StbImageWriteSharp.ImageWriter().WriteJpg(TopDownRgba(tex), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream, quality);
                return stream.ToArray();
            }
        }

        /// <summary>Image files run top row first; textures run bottom row first.</summary>
        private static byte[] TopDownRgba(Texture2D tex)
        {
            Color32[] px = tex.GetPixels32();
            var data = new byte[px.Length * 4];
            for (int y = 0; y < tex.height; y++)
            {
                int row = (tex.height - 1 - y) * tex.width;
                for (int x = 0; x < tex.width; x++)
                {
                    Color32 c = px[y * tex.width + x];
                    int o = (row + x) * 4;
                    data[o] = c.r; data[o + 1] = c.g; data[o + 2] = c.b; data[o + 3] = c.a;
                }
            }
            return data;
        }
    }

    /// <summary>A texture a camera draws into; nothing is drawn.</summary>
    public class RenderTexture : Texture
    {
        static RenderTexture()
        {
            Host.Resetting += () => active = null;
        }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// The depth argument is dropped here; in Unity it sets the number of bits in the texture's
        /// depth buffer.
        /// </summary>
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.FullRect);

        /// <summary>
        /// Only the texture is kept, and rect, pivot, pixelsPerUnit, extrude and meshType are
        /// ignored; a Unity sprite keeps its rect, pivot and pixels per unit.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) =>
            new Sprite { texture = texture };
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private static readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        private static readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        static Shader()
        {
            Host.Resetting += () => { floats.Clear(); vectors.Clear(); textures.Clear(); };
        }

        private Shader() { }

        /// <summary>No shaders are built in here, so every name is unknown.</summary>
        public static Shader Find(string name) => null;

        public static void SetGlobalFloat(string name, float value) => floats[name] = value;
        public static void SetGlobalVector(string name, Vector4 value) => vectors[name] = value;
        public static void SetGlobalTexture(string name, Texture value) => textures[name] = value;

        public static Vector4 GetGlobalVector(string name)
        {
            vectors.TryGetValue(name, out Vector4 value);
            return value;
        }
    }

    public class Material : Object
    {
        /// <summary>
        /// The shader is not kept here, unlike Unity, where it becomes the material's shader.
        /// </summary>
        public Material(Shader shader) { }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public int sortingOrder { get; set; }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
    }

    public enum CameraClearFlags { SolidColor = 2 }

    public class Camera : Behaviour
    {
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public CameraClearFlags clearFlags { get; set; }
        public RenderTexture targetTexture { get; set; }
        /// <summary>There is no renderer, so nothing is drawn.</summary>
        public void Render() { }
        /// <summary>Width over height of the whole screen the camera draws to.</summary>
        public float aspect => (float)Screen.width / Screen.height;

        /// <summary>Screen pixels from the bottom-left corner; z is the distance in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            // Every camera is treated as orthographic and unrotated and is mapped onto the whole
            // screen; Unity projects perspective cameras, applies the camera's rotation and maps
            // onto the camera's pixel rect.
            Vector3 c = transform.position;
            float halfH = orthographicSize, halfW = orthographicSize * aspect;
            return new Vector3(
                (position.x - c.x) / halfW * 0.5f * Screen.width + 0.5f * Screen.width,
                (position.y - c.y) / halfH * 0.5f * Screen.height + 0.5f * Screen.height,
                position.z - c.z);
        }
    }

    public static class ScreenCapture
    {
        /// <summary>Nothing is rendered, so a capture is a blank texture the size of the screen.</summary>
        public static Texture2D CaptureScreenshotAsTexture() =>
            new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);

        /// <summary>
        /// The blank PNG is written at once, while Unity writes the capture at the end of the
        /// frame.
        /// </summary>
        public static void CaptureScreenshot(string filename) =>
            File.WriteAllBytes(filename, CaptureScreenshotAsTexture().EncodeToPNG());
    }

    /// <summary>Assets are files under Resources beside the program, found by path without extension.</summary>
    public static class Resources
    {
        private static string Folder => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object
        {
            string name = Path.GetFileName(path);
            if (typeof(T) == typeof(Sprite) || typeof(T) == typeof(Texture2D))
            {
                string png = Path.Combine(Folder, path + ".png");
                if (!File.Exists(png)) return null;
                var image = StbImageSharp.ImageResult.FromMemory(File.ReadAllBytes(png), StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                var tex = new Texture2D(image.Width, image.Height, TextureFormat.RGBA32, false);
                var px = new Color32[image.Width * image.Height];
                for (int y = 0; y < image.Height; y++)
                    for (int x = 0; x < image.Width; x++)
                    {
                        int o = ((image.Height - 1 - y) * image.Width + x) * 4;
                        px[y * image.Width + x] = new Color32(image.Data[o], image.Data[o + 1], image.Data[o + 2], image.Data[o + 3]);
                    }
                tex.SetPixels32(px);
                tex.name = name;
                if (typeof(T) == typeof(Texture2D)) return tex as T;
                var sprite = Sprite.Create(tex, new Rect(0, 0, image.Width, image.Height), new Vector2(0.5f, 0.5f), 100f);
                sprite.name = name;
                return sprite as T;
            }
            // Any other type comes back as an empty object that carries only the file's name and
            // none of its content, whereas Unity loads the asset itself.
            string dir = Path.Combine(Folder, Path.GetDirectoryName(path));
            if (!Directory.Exists(dir)) return null;
            foreach (string file in Directory.GetFiles(dir))
                if (Path.GetFileNameWithoutExtension(file) == name) return Named<T>(name);
            return null;
        }

        /// <summary>
        /// Any path gives a new empty object named after the file, unlike Unity, whose built-in
        /// resources are a fixed set.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object =>
            Named<T>(Path.GetFileNameWithoutExtension(path));

        private static T Named<T>(string name) where T : Object
        {
            var asset = (T)Activator.CreateInstance(typeof(T), true);
            asset.name = name;
            return asset;
        }
    }
}
