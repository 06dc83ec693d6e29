// Stand-in for Unity's UI: Canvas, CanvasRenderer and CanvasGroup (UnityEngine), the uGUI graphics
// Graphic, Image and Text (UnityEngine.UI), and EventSystem with its input modules
// (UnityEngine.EventSystems). Nothing is drawn or ray-cast; the components keep the state the
// code reads and writes, and the EventSystem picks and runs its input module every frame.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
        public float scaleFactor { get; set; } = 1f;

        /// <summary>True when no Canvas sits on an object above this one.</summary>
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c && c != null) root = c;
                return root;
            }
        }
    }

    /// <summary>The per-object render state of a UI element.</summary>
    public sealed class CanvasRenderer : Component
    {
        float alpha = 1f;
        Color color = Color.white;

        public bool cull { get; set; }
        public float GetAlpha() => alpha;
        public void SetAlpha(float alpha) => this.alpha = alpha;
        public Color GetColor() => color;
        public void SetColor(Color color) => this.color = color;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    /// <summary>Routes input to the UI. The first enabled EventSystem is current; each frame it runs
    /// the first enabled input module on its object.</summary>
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();

        /// <summary>Null until an EventSystem is enabled.</summary>
        public static EventSystem current
        {
            get => systems.Count > 0 ? systems[0] : null;
            set
            {
                // Unity moves the given system to the front of the list.
                if (value == null || !systems.Remove(value)) return;
                systems.Insert(0, value);
            }
        }

        public BaseInputModule currentInputModule { get; private set; }
        public bool sendNavigationEvents { get; set; } = true;

        protected virtual void OnEnable() { if (!systems.Contains(this)) systems.Add(this); }

        protected virtual void OnDisable()
        {
            systems.Remove(this);
            currentInputModule = null;
        }

        protected virtual void Update()
        {
            if (current != this) return;
            // The first module that is active and enabled takes the input; a disabled one gets none.
            currentInputModule = GetComponents<BaseInputModule>().FirstOrDefault(m => m != null && m.IsActive() && m.IsModuleSupported());
            currentInputModule?.Process();
        }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        protected EventSystem eventSystem => GetComponent<EventSystem>();
        public virtual bool IsModuleSupported() => true;
        public abstract void Process();
    }

    public abstract class PointerInputModule : BaseInputModule { }

    /// <summary>Reads the pointer and submit/cancel keys through the legacy Input class.</summary>
    public class StandaloneInputModule : PointerInputModule
    {
        public string submitButton { get; set; } = "Submit";
        public string cancelButton { get; set; } = "Cancel";

        /// <summary>The pointer position the module saw at its last Process, and the frame of it.</summary>
        internal Vector2 lastPointerPosition;
        internal int lastProcessedFrame = -1;

        // There is nothing to ray-cast against here, so processing is reading the pointer.
        public override void Process()
        {
            lastPointerPosition = Input.mousePosition;
            lastProcessedFrame = Time.frameCount;
        }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        static Material defaultMaterial;
        Material materialValue;

        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;

        /// <summary>The object's RectTransform; a plain Transform is turned into one first, as a UI element needs it.</summary>
        public RectTransform rectTransform => transform as RectTransform ?? gameObject.AddComponent<RectTransform>();

        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();

        public Canvas canvas => GetComponentInParent<Canvas>();

        public static Material defaultGraphicMaterial => defaultMaterial ?? (defaultMaterial = new Material(Shader.Find("UI/Default")));

        /// <summary>The material set on this graphic, or the shared default one.</summary>
        public virtual Material material { get => materialValue ?? defaultGraphicMaterial; set => materialValue = value; }

        /// <summary>Gives the element its RectTransform and CanvasRenderer, as Unity's required components do.</summary>
        protected virtual void Awake()
        {
            _ = rectTransform;
            _ = canvasRenderer;
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }

        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get; set; }
        public Type type { get; set; } = Type.Simple;
        public bool preserveAspect { get; set; }
        public float fillAmount { get; set; } = 1f;
        public Texture mainTexture => (overrideSprite ?? sprite)?.texture;
    }

    public class Text : MaskableGraphic
    {
        string textValue = "";

        public string text { get => textValue; set => textValue = value ?? ""; }
        public int fontSize { get; set; } = 14;
        public float lineSpacing { get; set; } = 1f;

        /// <summary>Lines times line height, a line being 1.2 font sizes; with a width set, lines longer
        /// than it (at half a font size per character) wrap.</summary>
        public float preferredHeight
        {
            get
            {
                if (textValue.Length == 0) return 0f;
                float width = transform is RectTransform rt ? rt.rect.width : 0f;
                float charWidth = fontSize * 0.5f;
                int lines = 0;
                foreach (string line in textValue.Split('\n'))
                    lines += width > 0 && line.Length > 0 ? Mathf.CeilToInt(line.Length * charWidth / width) : 1;
                return lines * fontSize * 1.2f * lineSpacing;
            }
        }

        public float preferredWidth
        {
            get
            {
                if (textValue.Length == 0) return 0f;
                return textValue.Split('\n').Max(l => l.Length) * fontSize * 0.5f;
            }
        }
    }
}
