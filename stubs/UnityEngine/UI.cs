// Stand-in for the Unity engine (UnityEngine.UI): uGUI components as plain state, with the mesh-effect pipeline and no drawing.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface IMeshModifier
    {
        void ModifyMesh(VertexHelper verts);
    }

    /// <summary>Vertices and triangle indices of one graphic's mesh.</summary>
    public class VertexHelper
    {
        readonly List<UIVertex> verts = new List<UIVertex>();
        readonly List<int> indices = new List<int>();

        public int currentVertCount => verts.Count;
        public void Clear() { verts.Clear(); indices.Clear(); }
        public void AddVert(UIVertex v) => verts.Add(v);
        public void AddTriangle(int idx0, int idx1, int idx2) { indices.Add(idx0); indices.Add(idx1); indices.Add(idx2); }

        /// <summary>Appends every vertex in the list as its own triangle corner.</summary>
        public void AddUIVertexTriangleStream(List<UIVertex> verts)
        {
            foreach (var v in verts) { indices.Add(this.verts.Count); this.verts.Add(v); }
        }

        /// <summary>Fills the stream with the triangles' corners, three per triangle.</summary>
        public void GetUIVertexStream(List<UIVertex> stream)
        {
            stream.Clear();
            foreach (int i in indices) stream.Add(verts[i]);
        }
    }

    public abstract class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>
        /// Rebuilds the mesh, a quad over the rect (corners bottom-left, top-left, top-right,
        /// bottom-right; triangles 0-1-2 and 2-3-0), and passes it through every IMeshModifier on
        /// the object. Nothing draws the result.
        /// </summary>
        public void SetVerticesDirty()
        {
            // The mesh is rebuilt right away on each call here; Unity's SetVerticesDirty only
            // registers the graphic for a rebuild at the next canvas update.
            if (!IsActive()) return;
            var vh = new VertexHelper();
            var r = rectTransform.rect;
            Color32 c = color;
            void Corner(float x, float y, float u, float v) => vh.AddVert(new UIVertex { position = new Vector3(x, y, 0), color = c, uv0 = new Vector4(u, v, 0, 0) });
            float x1 = r.x + r.width, y1 = r.y + r.height;
            Corner(r.x, r.y, 0, 0); Corner(r.x, y1, 0, 1); Corner(x1, y1, 1, 1); Corner(x1, r.y, 1, 0);
            vh.AddTriangle(0, 1, 2); vh.AddTriangle(2, 3, 0);
            foreach (var m in GetComponents<IMeshModifier>()) m.ModifyMesh(vh);
        }
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class Text : Graphic
    {
        string m_Text = "";
        /// <summary>Null reads back as empty.</summary>
        public string text { get => m_Text; set => m_Text = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public float lineSpacing { get; set; } = 1f;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
    }

    public abstract class BaseMeshEffect : UIBehaviour, IMeshModifier
    {
        protected Graphic graphic => GetComponent<Graphic>();
        public abstract void ModifyMesh(VertexHelper vh);
    }

    /// <summary>Draws a copy of the mesh in effectColor under it, offset by effectDistance.</summary>
    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, .5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            var verts = new List<UIVertex>();
            vh.GetUIVertexStream(verts);
            ApplyShadow(verts, 0, verts.Count, effectDistance.x, effectDistance.y);
            vh.Clear();
            vh.AddUIVertexTriangleStream(verts);
        }

        /// <summary>
        /// Moves verts[start..end) to the end of the list and turns the ones left in place into the
        /// shadow, so the original draws over it. The shadow's alpha is multiplied by the vertex's.
        /// </summary>
        protected void ApplyShadow(List<UIVertex> verts, int start, int end, float x, float y)
        {
            Color32 shade = effectColor;
            for (int i = start; i < end; i++)
            {
                var v = verts[i];
                verts.Add(v);
                v.position = new Vector3(v.position.x + x, v.position.y + y, v.position.z);
                // The shadow always takes the vertex's alpha here; Unity's Shadow does so only
                // while useGraphicAlpha is on, which is its default.
                v.color = new Color32(shade.r, shade.g, shade.b, (byte)(shade.a * v.color.a / 255));
                verts[i] = v;
            }
        }
    }

    /// <summary>Four shadows, one toward each diagonal.</summary>
    public class Outline : Shadow
    {
        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            var verts = new List<UIVertex>();
            vh.GetUIVertexStream(verts);
            float x = effectDistance.x, y = effectDistance.y;
            int end = verts.Count;
            ApplyShadow(verts, 0, end, x, y);
            ApplyShadow(verts, end, verts.Count, x, -y);
            ApplyShadow(verts, 2 * end, verts.Count, -x, y);
            ApplyShadow(verts, 3 * end, verts.Count, -x, -y);
            vh.Clear();
            vh.AddUIVertexTriangleStream(verts);
        }
    }

    /// <summary>
    /// Clips nothing in this stub, unlike Unity's RectMask2D, which clips and culls child graphics
    /// outside its rect.
    /// </summary>
    public class RectMask2D : UIBehaviour { }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255), highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255), selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128), fadeDuration = .1f,
        };
    }

    public struct Navigation
    {
        public enum Mode { None }
        public Mode mode { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        bool m_Interactable = true;
        /// <summary>Turning it off drops the selection if this control holds it.</summary>
        public bool interactable
        {
            get => m_Interactable;
            set
            {
                m_Interactable = value;
                if (!value && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                    EventSystem.current.SetSelectedGameObject(null);
            }
        }
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        /// <summary>
        /// This starts at Mode.None, the only mode the stub has; Unity's Selectable starts with
        /// Automatic navigation.
        /// </summary>
        public Navigation navigation { get; set; }
        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    /// <summary>A horizontal slider: the fill and handle anchors follow the value.</summary>
    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        float m_Value;
        RectTransform m_FillRect, m_HandleRect;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        /// <summary>Clamped to 0..1; a change is sent to onValueChanged.</summary>
        public float value
        {
            get => m_Value;
            set
            {
                // The range is fixed at 0..1 here; Unity's Slider clamps to minValue..maxValue
                // (0..1 by default) and can round to whole numbers.
                float v = Mathf.Clamp01(value);
                if (v == m_Value) return;
                m_Value = v;
                UpdateVisuals();
                onValueChanged.Invoke(v);
            }
        }
        public RectTransform fillRect { get => m_FillRect; set { m_FillRect = value; UpdateVisuals(); } }
        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateVisuals(); } }

        void UpdateVisuals()
        {
            float t = m_Value;
            if (m_FillRect != null) { m_FillRect.anchorMin = Vector2.zero; m_FillRect.anchorMax = new Vector2(t, 1f); }
            if (m_HandleRect != null) { m_HandleRect.anchorMin = new Vector2(t, 0f); m_HandleRect.anchorMax = new Vector2(t, 1f); }
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, BottomToTop }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
    }

    /// <summary>Scroll settings and position kept as given; nothing scrolls on its own.</summary>
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Clamped }
        public enum ScrollbarVisibility { Permanent }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; }
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar horizontalScrollbar { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility horizontalScrollbarVisibility { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public Vector2 normalizedPosition { get; set; }
        public Vector2 velocity { get; set; }
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ScaleWithScreenSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }

    public class GraphicRaycaster : UIBehaviour { }
}
