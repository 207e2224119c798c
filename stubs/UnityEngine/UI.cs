// Stand-in for the engine's UnityEvent types and its UI toolkit (UnityEngine.UI): graphics, selectables, input field,
// scroll view and layout components. Layout is not simulated; components keep their settings for callers to read.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> calls = new List<Delegate>();
        public void RemoveAllListeners() => calls.Clear();
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => calls.Add(call);
        public void RemoveListener(UnityAction call) => calls.Remove(call);
        public void Invoke() { foreach (UnityAction a in calls.ToArray()) a(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => calls.Remove(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in calls.ToArray()) a(arg0); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
        public bool preserveAspect;
    }

    public class Text : MaskableGraphic
    {
        private string m_Text = "";
        public string text { get => m_Text; set => m_Text = value ?? ""; }
        public Font font;
        public int fontSize = 14;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public HorizontalWrapMode horizontalOverflow;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize = 10, resizeTextMaxSize = 40;
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable = true;
        public Transition transition = Transition.ColorTint;
        public Navigation navigation = Navigation.defaultNavigation;
        public Graphic targetGraphic;
        public bool IsInteractable() => interactable;
        public virtual void Select() => EventSystem.current.SetSelectedGameObject(gameObject);
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        /// <summary>
        /// Runs onClick when the button is active and interactable without checking which pointer
        /// button clicked, unlike Unity, which answers only the left button.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData) { if (IsActive() && IsInteractable()) onClick.Invoke(); }
        // Plumbing: a click as the player makes it (ignored while inactive or not interactable).
        public void Click() => OnPointerClick(new PointerEventData(null));
    }

    public class InputField : Selectable, IDeselectHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public class OnChangeEvent : UnityEvent<string> { }
        private string m_Text = "";
        [NonSerialized] private bool _focused;
        public Text textComponent;
        public Graphic placeholder;
        public int characterLimit;
        public ContentType contentType;
        public OnChangeEvent onValueChanged = new OnChangeEvent();

        public string text { get => m_Text; set => Set(value, true); }
        public void SetTextWithoutNotify(string value) => Set(value, false);
        public bool isFocused => _focused;

        private void Set(string value, bool notify)
        {
            value ??= "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (value == m_Text) return;
            m_Text = value;
            if (textComponent != null) textComponent.text = value;
            if (placeholder != null) placeholder.enabled = value.Length == 0;
            if (notify) onValueChanged.Invoke(value);
        }

        // Focuses at once and becomes the selected object.
        public void ActivateInputField()
        {
            // Unity defers focusing until the field's next update, but here isFocused is true as
            // soon as this returns.
            if (!isActiveAndEnabled || !interactable) return;
            EventSystem.current.SetSelectedGameObject(gameObject);
            _focused = true;
        }
        public void DeactivateInputField() => _focused = false;
        public void OnDeselect(BaseEventData eventData) => DeactivateInputField();
        private void OnDisable() => DeactivateInputField();
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public Direction direction;
        public float value;
        public RectTransform handleRect;
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public RectTransform viewport, content;
        public bool horizontal = true, vertical = true;
        public MovementType movementType = MovementType.Elastic;
        public Scrollbar verticalScrollbar;
        public ScrollbarVisibility verticalScrollbarVisibility;
        public float scrollSensitivity = 1f;
        private float m_Vertical = 1f;
        // 1 is the top, 0 the bottom; kept in step with the vertical scrollbar.
        public float verticalNormalizedPosition
        {
            // Only the stored value is read and written here; Unity works the position out from
            // the content and viewport bounds and moves the content when it is set.
            get => m_Vertical;
            set { m_Vertical = Mathf.Clamp01(value); if (verticalScrollbar != null) verticalScrollbar.value = m_Vertical; }
        }
    }

    public class RectMask2D : UIBehaviour { }

    public class LayoutElement : UIBehaviour
    {
        public float minWidth = -1, minHeight = -1, preferredWidth = -1, preferredHeight = -1, flexibleWidth = -1, flexibleHeight = -1;
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding = new RectOffset();
        public TextAnchor childAlignment;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childControlWidth = true, childControlHeight = true, childForceExpandWidth = true, childForceExpandHeight = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit, verticalFit;
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { } // layout is not simulated
    }

    public static class DefaultControls
    {
        public struct Resources { public Sprite standard, background, inputField, knob, checkmark, dropdown, mask; }

        // Scrollbar > Sliding Area > Handle, as the engine builds it.
        public static GameObject CreateScrollbar(Resources resources)
        {
            var bar = new GameObject("Scrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            var area = new GameObject("Sliding Area", typeof(RectTransform));
            area.transform.SetParent(bar.transform, false);
            var handle = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            handle.transform.SetParent(area.transform, false);
            bar.GetComponent<Image>().sprite = resources.background;
            handle.GetComponent<Image>().sprite = resources.standard;
            var scrollbar = bar.GetComponent<Scrollbar>();
            scrollbar.handleRect = (RectTransform)handle.transform;
            scrollbar.targetGraphic = handle.GetComponent<Image>();
            return bar;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public GameObject pointerEnter;
    }

    public abstract class UIBehaviour : MonoBehaviour
    {
        internal override bool NeedsRect => true;
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventSystem : UIBehaviour
    {
        private static EventSystem _current;
        [NonSerialized] private GameObject _selected, _pointed;
        internal override bool NeedsRect => false;

        // Created on demand.
        public static EventSystem current
        {
            // Unity gives null here when no EventSystem exists, but this stub builds one on first
            // read.
            get { if (_current == null) _current = new GameObject("EventSystem").AddComponent<EventSystem>(); return _current; }
            set => _current = value;
        }

        public GameObject currentSelectedGameObject => _selected;

        public void SetSelectedGameObject(GameObject selected)
        {
            GameObject previous = _selected;
            if (ReferenceEquals(previous, selected)) return;
            _selected = selected;
            // Only the deselect message is sent here; Unity also sends a select message to the
            // newly selected object.
            if (previous != null) Send<IDeselectHandler>(previous, h => h.OnDeselect(new BaseEventData(this)));
        }

        // Plumbing: the pointer moves onto target (null = off everything). Exit goes to the old target and its
        // parents, enter to the new target and its parents, skipping the parents they share.
        public void PointAt(GameObject target)
        {
            GameObject previous = _pointed;
            _pointed = target;
            var data = new PointerEventData(this) { pointerEnter = target };
            List<GameObject> from = Chain(previous), to = Chain(target);
            foreach (var g in from.Except(to)) Send<IPointerExitHandler>(g, h => h.OnPointerExit(data));
            foreach (var g in to.Except(from)) Send<IPointerEnterHandler>(g, h => h.OnPointerEnter(data));
        }

        private static List<GameObject> Chain(GameObject g)
        {
            var chain = new List<GameObject>();
            for (Transform t = g != null ? g.transform : null; t != null; t = t.parent) chain.Add(t.gameObject);
            return chain;
        }

        private static void Send<T>(GameObject g, Action<T> call)
        {
            foreach (var c in g.comps.ToArray())
                if (c is T h && !c.dead && (!(c is Behaviour b) || b.isActiveAndEnabled)) call(h);
        }
    }
}
