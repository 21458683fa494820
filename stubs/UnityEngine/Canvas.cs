// Stand-in for the Unity engine (UnityEngine): fonts, text enums, canvases and the UI vertex, kept as plain state.
namespace UnityEngine
{
    /// <summary>A font by name; there are no glyphs.</summary>
    public class Font : Object { }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerRight }
    public enum FontStyle { Normal, Bold, Italic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }
        /// <summary>There is no layout to bring up to date.</summary>
        public static void ForceUpdateCanvases() { }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector4 uv0;
        public Vector4 uv1;
    }
}
