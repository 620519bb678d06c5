// Stand-in for the Unity engine's uGUI graphics and layout components (UnityEngine.UI), for running the plug-in outside the game. They hold data; nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() { return isActiveAndEnabled; }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Material material;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public CanvasRenderer canvasRenderer { get { var r = GetComponent<CanvasRenderer>(); return r != null ? r : gameObject.AddComponent<CanvasRenderer>(); } }
        /// <summary>
        /// Gives null here, whereas in Unity the base graphic gives its built-in white texture.
        /// </summary>
        public virtual Texture mainTexture => null;

        // Hit test as the graphic raycaster sees it: inside the rect, not clipped by a RectMask2D, not under a group that blocks raycasts.
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled || !RectTransformUtility.RectangleContainsScreenPoint(rectTransform, sp, eventCamera)) return false;
            bool groups = true;
            for (Transform t = transform; t != null; t = t.parent)
            {
                var m = t.GetComponent<RectMask2D>();
                if (m != null && m.isActiveAndEnabled && !RectTransformUtility.RectangleContainsScreenPoint((RectTransform)t, sp, eventCamera)) return false;
                if (!groups) continue;
                var g = t.GetComponent<CanvasGroup>();
                if (g != null && g.isActiveAndEnabled) { if (!g.blocksRaycasts) return false; if (g.ignoreParentGroups) groups = false; }
            }
            return true;
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable = true;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        Sprite _override;
        public Sprite sprite;
        public Type type = Type.Simple;
        public bool preserveAspect;
        public bool fillCenter = true;
        public float fillAmount = 1f;
        public Sprite overrideSprite { get => _override != null ? _override : sprite; set => _override = value; }
        /// <summary>
        /// With no sprite this stub gives null, where Unity's Image falls back to the material's
        /// texture or the white texture.
        /// </summary>
        public override Texture mainTexture => overrideSprite != null ? overrideSprite.texture : null;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
        /// <summary>
        /// A null texture stays null here, whereas Unity's RawImage then gives the material's
        /// texture or the white texture.
        /// </summary>
        public override Texture mainTexture => texture;
    }

    public class RectMask2D : UIBehaviour { }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout;
        public float minWidth = -1f, minHeight = -1f, preferredWidth = -1f, preferredHeight = -1f, flexibleWidth = -1f, flexibleHeight = -1f;
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding = new RectOffset();
        public TextAnchor childAlignment = TextAnchor.UpperLeft;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childForceExpandWidth = true, childForceExpandHeight = true;
        public bool childControlWidth = true, childControlHeight = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Vector2 cellSize = new Vector2(100f, 100f);
        public Vector2 spacing;
        public Constraint constraint;
        public int constraintCount = 2;
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit, verticalFit;
    }
}
