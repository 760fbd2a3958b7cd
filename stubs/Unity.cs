// 替身：Unity 引擎（UnityEngine、UI、Events、TextMeshPro、Localization）的簡化版，
// 只有 OagScore 與遊戲替身用到的成員；無繪圖，只記階層與版面數值
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color clear => new Color(0f, 0f, 0f, 0f);
    }

    public struct Rect
    {
        public float width, height;
        public Vector2 size => new Vector2(width, height);
    }

    public class Object
    {
        internal bool destroyed;
        internal virtual bool Gone => destroyed;
        public int GetInstanceID() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        // 如 Unity：已銷毀的物件與 null 相等
        public static bool operator ==(Object a, Object b) =>
            ReferenceEquals(a is null || a.Gone ? null : a, b is null || b.Gone ? null : b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => base.Equals(o);
        public override int GetHashCode() => base.GetHashCode();

        // 複製整個階層；元件內指向原階層的參照改指向複製體
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            // Unlike Unity, the copy keeps the original's name without a (Clone) suffix, and no
            // Awake is run on any copied component.
            var map = new Dictionary<object, object>();
            var copy = Copy(original, map);
            foreach (var c in copy.GetComponentsInChildren<Component>())
                for (var t = c.GetType(); t != null; t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public
                        | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(c) is Object o && map.TryGetValue(o, out var n)) f.SetValue(c, n);
            copy.transform.SetParent(parent, false);
            return copy;
        }

        static GameObject Copy(GameObject src, Dictionary<object, object> map)
        {
            var go = (GameObject)src.MemberwiseClone();
            map[src] = go;
            go.components = new List<Component>();
            foreach (var c in src.components)
            {
                var k = (Component)c.MemberwiseClone();
                k.gameObject = go;
                map[c] = k;
                go.components.Add(k);
            }
            go.transform.children = new List<Transform>();
            go.transform.parent = null;
            foreach (var child in src.transform.children)
                Copy(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        // 銷毀：標記並自父節點卸下
        public static void Destroy(Object o)
        {
            // Destruction takes effect at once and detaches the object from its parent
            // immediately, whereas Unity destroys objects at the end of the current frame.
            o.destroyed = true;
            if (o is GameObject go) go.transform.SetParent(null, false);
        }
    }

    public class GameObject : Object
    {
        public string name;
        bool active = true;
        internal List<Component> components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        /// <summary>
        /// Only sets the flag; unlike Unity, no OnEnable or OnDisable messages are sent to the
        /// object's components.
        /// </summary>
        public void SetActive(bool value) => active = value;

        Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        // 新增元件並執行其 Awake
        public T AddComponent<T>() where T : Component, new()
        {
            var c = (T)Attach(new T());
            Call(c, "Awake");
            return c;
        }

        public void SendMessage(string method)
        {
            // A method name no component has is silently skipped, whereas Unity by default reports
            // an error when a message finds no receiver.
            foreach (var c in components.ToList()) Call(c, method);
        }

        static void Call(Component c, string method) =>
            c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(c, null);

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        /// <summary>
        /// includeInactive is ignored, so inactive children are always searched, whereas Unity
        /// leaves them out when the flag is false.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            components.OfType<T>().Concat(transform.children.SelectMany(
                c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject;
        internal override bool Gone => destroyed || gameObject.Gone;
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(string type) => gameObject.components.FirstOrDefault(c => c.GetType().Name == type);
        public T GetComponentInChildren<T>() => gameObject.GetComponentsInChildren<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.GetComponent<T>() is T found) return found;
            return default;
        }
    }

    public class Behaviour : Component { public bool enabled = true; }
    public class MonoBehaviour : Behaviour { }

    public class Transform : Component, IEnumerable
    {
        internal List<Transform> children = new List<Transform>();
        public Vector3 position, localScale;
        public Transform parent { get; internal set; }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }

        /// <summary>
        /// Matches only direct children by exact name, whereas Unity's Find also accepts
        /// slash-separated paths to deeper descendants.
        /// </summary>
        public Transform Find(string name) => children.FirstOrDefault(c => c.gameObject.name == name);
        public bool IsChildOf(Transform p) => this == p || parent != null && parent.IsChildOf(p);
        /// <summary>
        /// On a root transform parent is null and this throws, whereas Unity returns the index
        /// among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parent.children.IndexOf(this);

        public void SetSiblingIndex(int i)
        {
            parent.children.Remove(this);
            parent.children.Insert(Math.Min(i, parent.children.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        // 列舉子節點的快照：迭代中銷毀不受影響
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, sizeDelta, anchoredPosition, offsetMin, offsetMax;

        // 父矩形 × 錨點跨度 + sizeDelta（最上層只有 sizeDelta）
        public Rect rect
        {
            get
            {
                var p = parent is RectTransform r ? r.rect.size : Vector2.zero;
                return new Rect
                {
                    width = p.x * (anchorMax.x - anchorMin.x) + sizeDelta.x,
                    height = p.y * (anchorMax.y - anchorMin.y) + sizeDelta.y
                };
            }
        }

        // 0 左下 1 左上 2 右上 3 右下
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            float x = position.x - pivot.x * r.width, y = position.y - pivot.y * r.height;
            corners[0] = new Vector3(x, y, position.z);
            corners[1] = new Vector3(x, y + r.height, position.z);
            corners[2] = new Vector3(x + r.width, y + r.height, position.z);
            corners[3] = new Vector3(x + r.width, y, position.z);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction a) => listeners.Add(a);
        public void Invoke() => listeners.ForEach(a => a());
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic { }
    public class RectMask2D : MonoBehaviour { }
    public class Button : MonoBehaviour { public Events.UnityEvent onClick = new Events.UnityEvent(); }

    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Clamped }
        public RectTransform viewport, content;
        public bool horizontal, vertical;
        public MovementType movementType;
        public float scrollSensitivity, verticalNormalizedPosition;
    }
}

namespace UnityEngine.Localization.Components
{
    // 本地化字串：RefreshString 把字串放回同物件的文字上
    public class LocalizeStringEvent : MonoBehaviour
    {
        public string Value;
        /// <summary>
        /// Copies Value straight onto the text, whereas the real component looks the string up in a
        /// localization table.
        /// </summary>
        public void RefreshString() => GetComponent<TMPro.TMP_Text>().text = Value;
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { TopLeft, Center, MidlineLeft, MidlineRight }

    public class TMP_FontAsset { }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text;
        public TMP_FontAsset font;
        public float fontSize = 36f, fontSizeMin, fontSizeMax, lineSpacing, paragraphSpacing;
        public bool enableAutoSizing, enableWordWrapping = true, richText = true;
        public TextAlignmentOptions alignment;

        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, 0f, 0f);

        // 粗估：每字寬 0.6 倍字級、行高 1.2 倍字級；給了寬度就折行
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float w = 0f, lines = 0f;
            foreach (var line in Regex.Replace(text ?? "", "<[^>]*>", "").Split('\n'))
            {
                float lw = line.Length * fontSize * 0.6f;
                w = Math.Max(w, lw);
                lines += width > 0f ? Math.Max(1f, (float)Math.Ceiling(lw / width)) : 1f;
            }
            return new Vector2(width > 0f ? Math.Min(w, width) : w, lines * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
