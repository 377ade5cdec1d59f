// Stand-in of the Unity engine API: Object, GameObject, Component, Transform, Behaviour and MonoBehaviour (life cycle run by EngineLoop).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public class Object
    {
        static int s_nextId;
        internal int m_id = ++s_nextId;
        internal bool m_destroyed;
        string m_name = "";

        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_id;
        public override string ToString() => $"{name} ({GetType().FullName})";
        public override int GetHashCode() => m_id;
        public override bool Equals(object o) => ReferenceEquals(this, o) || (o == null && m_destroyed);

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) && Dead(b) || ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (Dead(obj)) return;
            EngineLoop.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) { if (!Dead(obj)) EngineLoop.DestroyNow(obj); }
        /// <summary>
        /// This body is empty, so the object stays where it is. Unity moves a root GameObject into
        /// its DontDestroyOnLoad scene so that loading another scene does not destroy it.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, false, position, rotation);
        public static Object Instantiate(Object original) => Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, false, position, rotation);

        static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                Object c = (Object)original.MemberwiseCloneObject();
                c.m_id = ++s_nextId;
                c.name = original.name + "(Clone)";
                c.OnCloned();
                return c;
            }
            var map = new Dictionary<Object, Object>();
            GameObject go = GameObject.CloneTree(srcGo, map);
            go.name = srcGo.name + "(Clone)";
            foreach (var kv in map)
            {
                if (kv.Key is Component sc) CopyFields(sc, (Component)kv.Value, map);
            }
            foreach (Object o in map.Values) if (o is Component cc) cc.OnCloned();
            Transform t = go.transform;
            if (parent != null) t.SetParentRaw(parent, worldStays);
            if (pos.HasValue) t.position = pos.Value;
            if (rot.HasValue) t.rotation = rot.Value;
            go.AttachTree();
            return original is GameObject ? go : map[original];
        }

        internal object MemberwiseCloneObject() => MemberwiseClone();
        // Lets an asset copied by Instantiate take its own copies of the collections it holds.
        internal virtual void OnCloned() { }
        // Called once a component is on its GameObject, before Awake (adds the components it requires).
        internal virtual void OnAdded() { }

        static readonly HashSet<Type> s_baseTypes = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform) };
        static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            if (src is Behaviour sb) ((Behaviour)dst).m_enabled = sb.m_enabled;
            // This copies every instance field a script class declares, including private,
            // readonly and non-serialized ones. A clone therefore keeps runtime state that Unity's
            // Instantiate would not carry over, because Unity copies only the fields its
            // serializer handles.
            for (Type ty = src.GetType(); ty != null && !s_baseTypes.Contains(ty); ty = ty.BaseType)
            {
                foreach (FieldInfo f in ty.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    f.SetValue(dst, Remap(f.GetValue(src), map));
                }
            }
        }

        // Object references into the cloned tree point at the clone's own; arrays and collections are copied (elements shallowly).
        static object Remap(object v, Dictionary<Object, Object> map)
        {
            // Class instances other than Unity objects, arrays, lists, dictionaries and hash sets
            // are shared by reference between the original and the clone, and list elements are
            // copied shallowly. Unity's Instantiate gives a clone its own copy of serializable
            // class fields and does not carry dictionaries or hash sets over at all.
            if (v is Object o) return map.TryGetValue(o, out Object n) ? n : v;
            if (v is Array arr)
            {
                Array copy = (Array)arr.Clone();
                if (typeof(Object).IsAssignableFrom(arr.GetType().GetElementType()))
                {
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                }
                return copy;
            }
            Type t = v?.GetType();
            if (t == null || !t.IsGenericType) return v;
            Type def = t.GetGenericTypeDefinition();
            if (def == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)v) copy.Add(Remap(e, map));
                return copy;
            }
            if (def == typeof(Dictionary<,>) || def == typeof(HashSet<>)) return Activator.CreateInstance(t, v, t.GetProperty("Comparer").GetValue(v));
            return v;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var res = new List<T>();
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (go.m_destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) res.Add(g);
                foreach (Component c in go.m_components) if (c is T tc && !c.m_destroyed) res.Add(tc);
            }
            return res.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        int m_layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            s_all.Add(this);
            var t = new Transform();
            t.m_gameObject = this;
            m_components.Add(t);
            foreach (Type ty in components) AddComponent(ty);
        }
        GameObject(bool raw) { }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is stored here, whereas Unity accepts only layers 0 to 31 and logs an error for
        /// any other value.
        /// </summary>
        public int layer { get => m_layer; set => m_layer = value; }
        /// <summary>
        /// Any string can be set as a tag in this stub, unlike Unity, which throws a UnityException
        /// for a tag that is not defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.m_parent) if (!t.m_gameObject.m_activeSelf) return false;
                return !m_destroyed;
            }
        }
        public bool isStatic { get; set; }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            var before = Snapshot(transform);
            m_activeSelf = value;
            ApplyActivation(before);
        }

        internal static List<(GameObject go, bool was)> Snapshot(Transform root)
        {
            var list = new List<(GameObject, bool)>();
            Collect(root, list);
            return list;
        }
        static void Collect(Transform t, List<(GameObject, bool)> list)
        {
            list.Add((t.m_gameObject, t.m_gameObject.activeInHierarchy));
            foreach (Transform c in t.m_children.ToArray()) Collect(c, list);
        }
        internal static void ApplyActivation(List<(GameObject go, bool was)> before)
        {
            foreach (var (go, was) in before)
            {
                bool now = go.activeInHierarchy;
                if (was == now || go.m_destroyed) continue;
                foreach (Component c in go.m_components.ToArray())
                {
                    if (!(c is Behaviour b) || c.m_destroyed) continue;
                    if (now) EngineLoop.Activate(b);
                    else EngineLoop.Deactivate(b);
                }
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform))
            {
                UnityEngine.UI.Graphic.EnsureRect(this);
                return transform;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            c.OnAdded();
            if (c is Behaviour b)
            {
                EngineLoop.Register(b);
                if (activeInHierarchy) EngineLoop.Activate(b);
            }
            return c;
        }

        public T GetComponent<T>() { foreach (Component c in m_components) if (c is T t && !c.m_destroyed) return t; return default; }
        public Component GetComponent(Type type) { foreach (Component c in m_components) if (type.IsInstanceOfType(c) && !c.m_destroyed) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var res = new List<T>();
            Walk(transform, includeInactive, res);
            return res.ToArray();
        }
        static void Walk<T>(Transform t, bool inactive, List<T> res)
        {
            GameObject go = t.m_gameObject;
            if (!inactive && !go.activeInHierarchy) return;
            res.AddRange(go.GetComponents<T>());
            foreach (Transform c in t.m_children) Walk(c, inactive, res);
        }
        public T GetComponentInParent<T>() => GetComponentsInParent<T>(false).FirstOrDefault();
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var res = new List<T>();
            for (Transform t = transform; t != null; t = t.m_parent)
            {
                if (includeInactive || t.m_gameObject.activeInHierarchy) res.AddRange(t.m_gameObject.GetComponents<T>());
            }
            return res.ToArray();
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject go in s_all)
            {
                if (go.m_destroyed || !go.activeInHierarchy) continue;
                if (name.Contains("/"))
                {
                    string n = name.TrimStart('/');
                    int i = n.IndexOf('/');
                    if (go.transform.m_parent == null && go.name == n.Substring(0, i))
                    {
                        Transform t = go.transform.Find(n.Substring(i + 1));
                        if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                    }
                }
                else if (go.name == name) return go;
            }
            return null;
        }

        // Clone of this GameObject and its children, not yet awake; map gets original -> clone for every GameObject and component.
        internal static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(true) { name = src.name, m_activeSelf = src.m_activeSelf, m_layer = src.m_layer, tag = src.tag, hideFlags = src.hideFlags };
            s_all.Add(go);
            map[src] = go;
            foreach (Component sc in src.m_components)
            {
                if (sc.m_destroyed) continue;
                var c = (Component)Activator.CreateInstance(sc.GetType(), true);
                c.m_gameObject = go;
                go.m_components.Add(c);
                map[sc] = c;
            }
            Transform st = src.transform, t = go.transform;
            t.m_localPosition = st.m_localPosition;
            t.m_localRotation = st.m_localRotation;
            t.m_localScale = st.m_localScale;
            foreach (Transform sch in st.m_children)
            {
                if (sch.m_destroyed) continue;
                GameObject ch = CloneTree(sch.m_gameObject, map);
                ch.transform.m_parent = t;
                t.m_children.Add(ch.transform);
            }
            return go;
        }

        // Registers the cloned tree's behaviours and wakes those active in the hierarchy.
        internal void AttachTree()
        {
            var all = Snapshot(transform);
            foreach (var (go, _) in all)
            {
                foreach (Component c in go.m_components) if (c is Behaviour b) EngineLoop.Register(b);
            }
            foreach (var (go, _) in all)
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.m_components.ToArray()) if (c is Behaviour b && !c.m_destroyed) EngineLoop.Activate(b);
            }
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject?.name; set { if (m_gameObject != null) m_gameObject.name = value; } }
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
        public bool CompareTag(string t) => m_gameObject.tag == t;
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_gameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentsInParent<T>(includeInactive);
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value.normalized; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }
        public Vector3 localEulerAngles { get => m_localRotation.eulerAngles; set => m_localRotation = Quaternion.Euler(value); }
        public Vector3 position
        {
            get => m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = (m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value).normalized;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void GetPositionAndRotation(out Vector3 p, out Quaternion r) { p = position; r = rotation; }
        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = m_localPosition + m_localRotation * Vector3.Scale(m_localScale, p);
            return m_parent == null ? v : m_parent.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (m_parent != null) p = m_parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(m_localRotation) * (p - m_localPosition);
            return new Vector3(Div(v.x, m_localScale.x), Div(v.y, m_localScale.y), Div(v.z, m_localScale.z));
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);
        public Vector3 InverseTransformVector(Vector3 v) => InverseTransformPoint(v) - InverseTransformPoint(Vector3.zero);
        public void Translate(Vector3 d) => position += rotation * d;
        public void Rotate(Vector3 euler) => m_localRotation = (m_localRotation * Quaternion.Euler(euler)).normalized;
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(Vector3 axis, float angle) => m_localRotation = (m_localRotation * Quaternion.AngleAxis(angle, axis)).normalized;
        public void LookAt(Vector3 target) => LookAt(target, Vector3.up);
        public void LookAt(Vector3 target, Vector3 worldUp) { Vector3 d = target - position; if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d, worldUp); }
        public void LookAt(Transform target) => LookAt(target.position);

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.m_children.IndexOf(this);
        public void SetAsLastSibling() { if (m_parent != null) { m_parent.m_children.Remove(this); m_parent.m_children.Add(this); } }
        public void SetAsFirstSibling() { if (m_parent != null) { m_parent.m_children.Remove(this); m_parent.m_children.Insert(0, this); } }
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.m_parent) if (t == p) return true; return false; }
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();
        public void DetachChildren() { foreach (Transform c in m_children.ToArray()) c.SetParent(null, true); }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            var before = GameObject.Snapshot(this);
            SetParentRaw(p, worldPositionStays);
            GameObject.ApplyActivation(before);
        }
        internal void SetParentRaw(Transform p, bool worldStays)
        {
            if (p == this || (p != null && p.IsChildOf(this))) return;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (!worldStays) return;
            position = wp;
            rotation = wr;
            if (p != null)
            {
                Vector3 ps = p.lossyScale;
                m_localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            else m_localScale = ws;
        }

        // Finds a child by name, or by a path of names separated by '/'.
        public Transform Find(string n)
        {
            Transform cur = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in cur.m_children) if (!c.m_destroyed && c.name == part) { next = c; break; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        internal bool m_awake, m_started, m_onEnabled;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_destroyed || m_gameObject == null || !m_gameObject.activeInHierarchy || !m_awake) return;
                if (value) EngineLoop.Activate(this);
                else EngineLoop.Deactivate(this);
            }
        }
        public bool isActiveAndEnabled => m_enabled && !m_destroyed && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public bool useGUILayout { get; set; } = true;
        public static void print(object message) => Debug.Log(message);

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_destroyed || m_gameObject == null || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            return EngineLoop.Start(this, routine);
        }
        public Coroutine StartCoroutine(string methodName)
        {
            MethodInfo m = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return StartCoroutine((IEnumerator)m.Invoke(this, null));
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null && routine.m_owner == this) routine.Stop(); }
        public void StopCoroutine(IEnumerator routine) => EngineLoop.StopWhere(c => c.m_owner == this && c.m_root == routine);
        public void StopAllCoroutines() => EngineLoop.StopWhere(c => c.m_owner == this);

        public void Invoke(string methodName, float time) => EngineLoop.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => EngineLoop.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => EngineLoop.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => EngineLoop.CancelInvoke(this, methodName);
        public bool IsInvoking(string methodName) => EngineLoop.IsInvoking(this, methodName);
    }
}
