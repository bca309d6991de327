// Stand-in for the Unity engine's UI, events and event system: the controls hold their values and
// the event system finds what is under the pointer from the rect geometry. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum HorizontalWrapMode { Wrap, Overflow }

    public enum VerticalWrapMode { Truncate, Overflow }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke() { foreach (UnityAction c in calls.ToArray()) c(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke(T0 arg) { foreach (UnityAction<T0> c in calls.ToArray()) c(arg); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 position { get; set; }
    }

    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
    }

    /// <summary>Finds the graphics under the pointer, front-most first, and on a left press selects
    /// and clicks what it hits (the input module's part).</summary>
    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; private set; }

        private void Awake() => current = this;

        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            var hits = new List<GameObject>();
            foreach (GameObject go in GameObject.All())
                if (go.transform.parent == null) Walk(go.transform, eventData.position, hits);
            for (int i = hits.Count - 1; i >= 0; i--) raycastResults.Add(new RaycastResult { gameObject = hits[i] });
        }

        // Draw order: parent before children, siblings in order; so what comes later is in front.
        private static void Walk(Transform t, Vector2 p, List<GameObject> hits)
        {
            if (!t.gameObject.activeInHierarchy) return;
            UI.Graphic g = t.gameObject.GetComponent<UI.Graphic>();
            // Only enabled raycast-target graphics whose world rect contains the point count here.
            // Masks such as RectMask2D and canvas sort order are not considered, unlike in Unity's
            // graphic raycaster.
            if (g != null && g.enabled && g.raycastTarget && t is RectTransform rt && rt.WorldRect.Contains(p)) hits.Add(t.gameObject);
            foreach (Transform c in t.children) Walk(c, p, hits);
        }

        internal void Process()
        {
            // The click fires on the frame the left button goes down. Unity's standalone input
            // module selects on press but sends the click on release over the same object.
            if (!Input.GetMouseButtonDown(0)) return;
            var hits = new List<RaycastResult>();
            RaycastAll(new PointerEventData(this) { position = Input.mousePosition }, hits);
            GameObject hit = hits.Count > 0 ? hits[0].gameObject : null;
            UI.Selectable target = hit != null ? hit.GetComponentInParent<UI.Selectable>() : null;
            SetSelectedGameObject(target != null && target.interactable ? target.gameObject : null);
            // The click goes to the nearest object up from the hit that handles clicks, to each of its handlers.
            for (Transform t = hit != null ? hit.transform : null; t != null; t = t.parent)
            {
                var handlers = new List<IPointerClickHandler>();
                foreach (Component c in t.gameObject.components)
                    if (c is IPointerClickHandler h && (!(c is Behaviour be) || be.enabled)) handlers.Add(h);
                if (handlers.Count == 0) continue;
                var data = new PointerEventData(this) { position = Input.mousePosition };
                foreach (IPointerClickHandler h in handlers)
                {
                    try
                    {
                        h.OnPointerClick(data);
                    }
                    catch (Exception e)
                    {
                        Debug.LogError(e);
                    }
                }
                break;
            }
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;

        public RectTransform rectTransform => transform as RectTransform;
    }

    public class MaskableGraphic : Graphic
    {
        public bool maskable = true;
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class Text : MaskableGraphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public TextAnchor alignment;
        public bool supportRichText = true;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;

        /// <summary>Lines times the line height: 1.2 x font size.</summary>
        public float preferredHeight => (text ?? "").Split('\n').Length * fontSize * 1.2f;
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : Events.UnityEvent { }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            if (interactable) onClick.Invoke();
        }
    }

    public class Slider : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        public class SliderEvent : Events.UnityEvent<float> { }

        public RectTransform fillRect;
        public RectTransform handleRect;
        public Direction direction;
        public float minValue;
        public float maxValue = 1f;
        public bool wholeNumbers;
        [SerializeField] private float current;

        public SliderEvent onValueChanged { get; } = new SliderEvent();

        public float value
        {
            get => current;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool notify)
        {
            float v = Mathf.Clamp(input, minValue, maxValue);
            if (wholeNumbers) v = (float)Math.Round(v);
            if (v == current) return;
            // Only the value is stored here; fillRect and handleRect are never moved, while
            // Unity's Slider repositions them on every change.
            current = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard, IntegerNumber }

        public Text textComponent;
        public Graphic placeholder;
        public ContentType contentType;
        public int characterLimit;
        [SerializeField] private string value = "";

        public string text
        {
            get => value;
            set
            {
                // The value is stored as given, without the content-type validation and character
                // limit that Unity's InputField applies when text is set; Filter does that
                // filtering separately.
                this.value = value ?? "";
                if (textComponent != null) textComponent.text = this.value;
                if (placeholder != null) placeholder.enabled = this.value.Length == 0;
            }
        }

        public bool isFocused => EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;

        /// <summary>What typing gives: characters the content type allows, up to the character limit.</summary>
        public string Filter(string typed)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char c in typed)
            {
                if (characterLimit > 0 && sb.Length >= characterLimit) break;
                bool ok = contentType == ContentType.Standard || char.IsDigit(c) || (c == '-' && sb.Length == 0);
                if (ok) sb.Append(c);
            }
            return sb.ToString();
        }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        public RectTransform content;
        public RectTransform viewport;
        public bool horizontal = true;
        public bool vertical = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1f;
        /// <summary>
        /// This is a plain field: setting it moves no content, whereas Unity's ScrollRect
        /// recomputes the content position from it.
        /// </summary>
        public float verticalNormalizedPosition;
    }

    public class RectMask2D : UIBehaviour { }
}
