// Stand-in for Unity UI, its event system, TextMeshPro and the game's GUI framework (host libraries, not
// served here): only the members src/ uses. Setting a value raises onValueChanged as Unity does, so the
// host's part can move a slider, click a button or type into a field; nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button;
        public Vector2 delta, position;
    }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
    public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler { void OnPointerUp(PointerEventData eventData); }
}

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        readonly List<Vector3> vertices = new();
        readonly List<int> indices = new();
        public int currentVertCount => vertices.Count;
        public int currentIndexCount => indices.Count;
        public void Clear() { vertices.Clear(); indices.Clear(); }
        /// <summary>
        /// Colour and uv are ignored here, while Unity's VertexHelper stores them with each vertex.
        /// </summary>
        public void AddVert(Vector3 position, Color color, Vector2 uv) => vertices.Add(position);
        public void AddTriangle(int a, int b, int c) { indices.Add(a); indices.Add(b); indices.Add(c); }
    }

    public abstract class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Rect GetPixelAdjustedRect() => rectTransform ? rectTransform.rect : default;
        /// <summary>Builds the mesh once, as a canvas rebuild would.</summary>
        protected virtual void Start() { if (this is MaskableGraphic) OnPopulateMesh(new VertexHelper()); }
        /// <summary>
        /// Unity's Graphic fills the helper with a quad of four vertices and two triangles for its
        /// rect; this stub only clears it.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();
    }
    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite;
    }

    public class Selectable : MonoBehaviour
    {
        public Graphic targetGraphic;
        public bool interactable = true;
        public virtual void OnPointerDown(PointerEventData eventData) { }
        public virtual void OnPointerUp(PointerEventData eventData) { }
        protected virtual void OnDisable() { }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new();
    }

    public class Slider : Selectable, IPointerDownHandler, IPointerUpHandler
    {
        public class SliderEvent : UnityEvent<float> { }
        public RectTransform handleRect, fillRect;
        public float minValue, maxValue = 1f;
        float current;
        public SliderEvent onValueChanged { get; } = new();
        public float value { get => current; set { float v = Mathf.Clamp(value, minValue, maxValue); if (v == current) return; current = v; onValueChanged.Invoke(v); } }
        public void SetValueWithoutNotify(float v) => current = Mathf.Clamp(v, minValue, maxValue);
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public RectTransform handleRect;
        public Direction direction;
        /// <summary>
        /// A plain field here: Unity's Scrollbar clamps value to between 0 and 1 and raises
        /// onValueChanged.
        /// </summary>
        public float value;
    }

    public class ScrollRect : MonoBehaviour
    {
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public RectTransform content, viewport;
        public bool vertical = true;
        public Scrollbar verticalScrollbar;
        public ScrollbarVisibility verticalScrollbarVisibility;
        public Vector2 velocity;
        public float verticalNormalizedPosition { get; set; } = 1f;
        public void StopMovement() => velocity = Vector2.zero;
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Center = 514, MidlineLeft = 4097, Midline = 4098 }
    public class TMP_FontAsset : UnityEngine.Object { }

    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 36f, fontSizeMin, fontSizeMax;
        public bool enableAutoSizing;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
    }
    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }
        string current = "";
        public OnChangeEvent onValueChanged { get; } = new();
        public string text { get => current; set { if (value == current) return; current = value ?? ""; onValueChanged.Invoke(current); } }
        public void SetTextWithoutNotify(string v) => current = v ?? "";
    }
}

namespace GUIFramework
{
    public class GuiInputField : TMPro.TMP_InputField { }
}
