// Stand-in of the Unity engine API: RectTransform, Canvas, UI Image and TextMeshPro texts (they hold settings and draw nothing).
using System;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// rect is taken from pivot and sizeDelta alone; in Unity, anchors set apart also add a
        /// share of the parent's size. With the defaults, rect is (-50, -50, 100, 100).
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public float scaleFactor { get; set; } = 1f;
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        internal override void OnAdded() => UnityEngine.UI.Graphic.EnsureRect(gameObject);
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        internal override void OnAdded() => EnsureRect(gameObject);

        // UI objects are placed by a RectTransform: the plain Transform is swapped for one, keeping its place in the tree.
        internal static void EnsureRect(GameObject go)
        {
            if (go.transform is RectTransform) return;
            Transform old = go.transform;
            var rt = new RectTransform { m_gameObject = go, m_localPosition = old.m_localPosition, m_localRotation = old.m_localRotation, m_localScale = old.m_localScale };
            rt.m_parent = old.m_parent;
            if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rt;
            foreach (Transform c in old.m_children) { c.m_parent = rt; rt.m_children.Add(c); }
            old.m_children.Clear();
            old.m_destroyed = true;
            go.m_components[0] = rt;
        }
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Left = 513, Center = 514, Right = 516, BottomLeft = 1025 }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public void SetText(string sourceText) => text = sourceText;
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
}
