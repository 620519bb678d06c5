// Stand-in for the Unity engine's uGUI selectables (UnityEngine.UI: Selectable, Button, Toggle, Scrollbar, ScrollRect), for running the plug-in outside the game.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct SpriteState
    {
        public Sprite highlightedSprite, pressedSprite, selectedSprite, disabledSprite;
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        bool _interactable = true, _down, _inside;
        /// <summary>
        /// Only SpriteSwap changes anything in this stub: ColorTint never tints the target graphic,
        /// unlike Unity, which cross-fades its color for each state.
        /// </summary>
        public Transition transition = Transition.ColorTint;
        public SpriteState spriteState;
        public Graphic targetGraphic;
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
        public bool interactable { get => _interactable; set { if (_interactable == value) return; _interactable = value; Refresh(); } }

        // Interactable unless a CanvasGroup above says otherwise.
        public virtual bool IsInteractable()
        {
            if (!_interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g != null && g.isActiveAndEnabled) { if (!g.interactable) return false; if (g.ignoreParentGroups) break; }
            }
            return true;
        }

        // Sprite swap shows the state's sprite as the target image's override sprite.
        void Refresh()
        {
            var img = targetGraphic as Image;
            if (img == null || transition != Transition.SpriteSwap) return;
            // The selected sprite is never shown here, since no selected state is kept; Unity
            // shows it while the object is selected.
            img.overrideSprite = !IsInteractable() ? spriteState.disabledSprite : _down ? spriteState.pressedSprite : _inside ? spriteState.highlightedSprite : null;
        }

        public virtual void OnPointerDown(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) { _down = true; Refresh(); } }
        public virtual void OnPointerUp(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) { _down = false; Refresh(); } }
        public virtual void OnPointerEnter(PointerEventData e) { _inside = true; Refresh(); }
        public virtual void OnPointerExit(PointerEventData e) { _inside = false; Refresh(); }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        ButtonClickedEvent _onClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => _onClick; set => _onClick = value; }

        void Press() { if (IsActive() && IsInteractable()) _onClick.Invoke(); }
        public virtual void OnPointerClick(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) Press(); }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }
        bool _on = true;
        Graphic _graphic;
        public ToggleEvent onValueChanged = new ToggleEvent();
        public Graphic graphic { get => _graphic; set { _graphic = value; Show(); } }
        public bool isOn { get => _on; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool v) { Set(v, false); }

        void Set(bool v, bool notify)
        {
            if (_on == v) return;
            _on = v; Show();
            if (notify) onValueChanged.Invoke(v);
        }
        // The check mark is faded in or out, its object stays active.
        void Show() { if (_graphic != null) _graphic.canvasRenderer.SetAlpha(_on ? 1f : 0f); }
        public virtual void OnPointerClick(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) isOn = !isOn;
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public Direction direction;
        public RectTransform handleRect;
        /// <summary>
        /// Plain fields in this stub: no change event fires and size is not clamped to 0..1, unlike
        /// Unity's Scrollbar.
        /// </summary>
        public float value, size = 0.2f;
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public RectTransform content, viewport;
        public bool horizontal = true, vertical = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1f;
        public Scrollbar horizontalScrollbar, verticalScrollbar;
        public ScrollbarVisibility horizontalScrollbarVisibility, verticalScrollbarVisibility;
        public float horizontalScrollbarSpacing, verticalScrollbarSpacing;
    }
}
