// Stand-in for the Unity engine (assembly UnityEngine), which is not here. Written from the mod's
// callers: a real object tree with component lifecycle, rect geometry and input state that the
// host sets. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        internal bool destroyed;
        private string objectName = "";

        public virtual string name { get => objectName; set => objectName = value; }

        private static bool IsNull(Object o) => (object)o == null || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Gives the bare name, whereas Unity's Object.ToString adds the object's type in
        /// parentheses after the name.
        /// </summary>
        public override string ToString() => name;

        /// <summary>Immediate: the object and its subtree are detached and compare equal to null.</summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            // A Transform falls through to the last branch and is only flagged destroyed, so it
            // then compares equal to null while its GameObject stays alive. Unity refuses to
            // destroy a Transform and logs an error instead.
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c && !(c is Transform)) c.gameObject.RemoveComponent(c);
            else obj.destroyed = true;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = Cloner.Clone(source, parent, map);
            return original is GameObject ? (T)(Object)copy : (T)map[original];
        }

        /// <summary>
        /// worldPositionStays is ignored in this stub. The copy is always parented with its local
        /// position kept, which Unity does only when the flag is false.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            return Instantiate(original, parent);
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (GameObject go in GameObject.All())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.components)
                    if (c is T t) return t;
            }
            return null;
        }
    }

    public sealed class GameObject : Object
    {
        private static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelfFlag = true;

        public Transform transform { get; private set; }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        internal GameObject(string name, Transform t)
        {
            this.name = name;
            transform = t;
            t.go = this;
            components.Add(t);
            Live.Add(this);
        }

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = Array.IndexOf(types, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            transform.go = this;
            components.Add(transform);
            Live.Add(this);
            foreach (Type t in types)
                if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
        }

        internal static List<GameObject> All()
        {
            Live.RemoveAll(g => g.destroyed);
            return new List<GameObject>(Live);
        }

        public bool activeSelf => activeSelfFlag;

        public bool activeInHierarchy =>
            !destroyed && activeSelfFlag && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == activeSelfFlag) return;
            bool was = activeInHierarchy;
            activeSelfFlag = value;
            if (was != activeInHierarchy) PlayerLoop.ActiveChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform))
            {
                if (transform is RectTransform existing) return existing;
                var rt = new RectTransform { go = this };
                transform.MoveTo(rt);
                components[0] = rt;
                transform = rt;
                return rt;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            PlayerLoop.Awaken(c);
            return c;
        }

        internal void Attach(Component c)
        {
            c.go = this;
            components.Add(c);
        }


        internal void RemoveComponent(Component c)
        {
            if (activeInHierarchy) PlayerLoop.Disable(c);
            components.Remove(c);
            c.destroyed = true;
        }

        internal void DestroyTree()
        {
            bool active = activeInHierarchy;
            foreach (Transform child in new List<Transform>(transform.children)) child.gameObject.DestroyTree();
            foreach (Component c in components)
            {
                if (active) PlayerLoop.Disable(c);
                c.destroyed = true;
            }
            transform.SetParent(null, false);
            destroyed = true;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);
    }

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;

        public Transform transform => go?.transform;

        public override string name { get => go.name; set => go.name = value; }

        public T GetComponent<T>() => go.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                object c = t.gameObject.GetComponent(typeof(T));
                if (c != null) return (T)c;
            }
            return default;
        }

        public T GetComponentInChildren<T>()
        {
            T[] all = GetComponentsInChildren<T>(false);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (Component c in t.gameObject.components)
                if (c is T x) found.Add(x);
            foreach (Transform child in t.children) Collect(child, includeInactive, found);
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool enabledFlag = true;

        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (value == enabledFlag) return;
                enabledFlag = value;
                if (go != null && go.activeInHierarchy)
                {
                    if (value) PlayerLoop.Send(this, "OnEnable");
                    else PlayerLoop.Send(this, "OnDisable");
                }
            }
        }
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        [SerializeField] private Vector3 localPos;

        public Transform parent { get => parentT; set => SetParent(value, true); }

        public IEnumerator GetEnumerator() => new List<Transform>(children).GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentT) return;
            Vector3 world = position;
            bool was = go.activeInHierarchy;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays) position = world;
            if (!go.destroyed && was != go.activeInHierarchy) PlayerLoop.ActiveChanged(go, !was);
        }

        internal void MoveTo(Transform other)
        {
            other.parentT = parentT;
            if (parentT != null) parentT.children[parentT.children.IndexOf(this)] = other;
            other.children.AddRange(children);
            foreach (Transform c in children) c.parentT = other;
            children.Clear();
            parentT = null;
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.children)
                    if (c.gameObject.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public int GetSiblingIndex() => parentT == null ? 0 : parentT.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (parentT == null) return;
            parentT.children.Remove(this);
            parentT.children.Insert(Math.Clamp(index, 0, parentT.children.Count), this);
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parentT)
                if (t == other) return true;
            return false;
        }

        public virtual Vector3 localPosition { get => localPos; set => localPos = value; }

        /// <summary>
        /// World position is the parent's position plus the local position, with no rotation or
        /// scale, unlike Unity, which applies the parent's full rotation and scale.
        /// </summary>
        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.position + localPosition;
            set => localPosition = parentT == null ? value : value - parentT.position;
        }

        /// <summary>
        /// TransformPoint and InverseTransformPoint are plain offsets by the position here, while
        /// Unity also applies the transform's rotation and scale.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + p;

        public Vector3 InverseTransformPoint(Vector3 p) => p - position;
    }

    /// <summary>
    /// Rect geometry without scale or rotation: the rect follows from the parent's rect, anchors,
    /// pivot, sizeDelta and anchoredPosition; world units are screen pixels.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        [SerializeField] private Vector2 anchorMinV = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 anchorMaxV = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 pivotV = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 anchoredV;
        [SerializeField] private Vector2 sizeV = new Vector2(100f, 100f);

        public Vector2 anchorMin { get => anchorMinV; set => anchorMinV = value; }
        public Vector2 anchorMax { get => anchorMaxV; set => anchorMaxV = value; }
        public Vector2 pivot { get => pivotV; set => pivotV = value; }
        public Vector2 anchoredPosition { get => anchoredV; set => anchoredV = value; }
        public Vector2 sizeDelta { get => sizeV; set => sizeV = value; }

        private Rect ParentRect => parentT is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        public Rect rect
        {
            get
            {
                Rect pr = ParentRect;
                float w = pr.width * (anchorMaxV.x - anchorMinV.x) + sizeV.x;
                float h = pr.height * (anchorMaxV.y - anchorMinV.y) + sizeV.y;
                return new Rect(-pivotV.x * w, -pivotV.y * h, w, h);
            }
        }

        private Vector2 ReferencePoint
        {
            get
            {
                Rect pr = ParentRect;
                return new Vector2(pr.xMin + pr.width * (anchorMinV.x + (anchorMaxV.x - anchorMinV.x) * pivotV.x),
                                   pr.yMin + pr.height * (anchorMinV.y + (anchorMaxV.y - anchorMinV.y) * pivotV.y));
            }
        }

        /// <summary>
        /// The cast to Vector2 drops z, so a z set here is lost and the getter always gives a z of
        /// 0, whereas a Unity RectTransform keeps its local z.
        /// </summary>
        public override Vector3 localPosition
        {
            get => ReferencePoint + anchoredV;
            set => anchoredV = (Vector2)value - ReferencePoint;
        }

        public Vector2 offsetMin
        {
            get => anchoredV - Vector2.Scale(sizeV, pivotV);
            set
            {
                Vector2 d = value - offsetMin;
                sizeV -= d;
                anchoredV += Vector2.Scale(d, Vector2.one - pivotV);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredV + Vector2.Scale(sizeV, Vector2.one - pivotV);
            set
            {
                Vector2 d = value - offsetMax;
                sizeV += d;
                anchoredV += Vector2.Scale(d, pivotV);
            }
        }

        /// <summary>The rect in screen pixels.</summary>
        internal Rect WorldRect
        {
            get
            {
                Rect r = rect;
                Vector3 p = position;
                return new Rect(r.x + p.x, r.y + p.y, r.width, r.height);
            }
        }
    }

    /// <summary>Copies a GameObject tree as Instantiate does: serialized fields are copied, and
    /// references into the copied tree point at the copies.</summary>
    internal static class Cloner
    {
        internal static GameObject Clone(GameObject source, Transform parent, Dictionary<object, object> map)
        {
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject copy = Shell(source, map, pairs);
            copy.name = source.name + "(Clone)";
            foreach (var pair in pairs) CopyFields(pair.Key, pair.Value, map);
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (var pair in pairs)
                if (!(pair.Value is Transform)) PlayerLoop.Awaken(pair.Value);
            return copy;
        }

        private static GameObject Shell(GameObject source, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            Transform st = source.transform;
            Transform t = st is RectTransform ? new RectTransform() : new Transform();
            var go = new GameObject(source.name, t);
            map[source] = go;
            map[st] = t;
            pairs.Add(new KeyValuePair<Component, Component>(st, t));
            if (!source.activeSelf) go.SetActive(false);
            foreach (Component c in source.components)
            {
                if (c is Transform) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(cc);
                map[c] = cc;
                pairs.Add(new KeyValuePair<Component, Component>(c, cc));
            }
            foreach (Transform child in st.children)
            {
                GameObject cg = Shell(child.gameObject, map, pairs);
                cg.transform.parentT = t;
                t.children.Add(cg.transform);
            }
            return go;
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!Serialized(f)) continue;
                    f.SetValue(to, Copy(f.GetValue(from), map));
                }
            }
        }

        private static bool Serialized(FieldInfo f)
        {
            if (f.IsInitOnly || f.IsNotSerialized) return false;
            if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) return false;
            return Serializable(f.FieldType);
        }

        private static bool Serializable(Type t)
        {
            if (t.IsArray) return Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (typeof(Delegate).IsAssignableFrom(t) || typeof(Events.UnityEventBase).IsAssignableFrom(t)) return false;
            // Any struct counts as serializable here, while Unity serializes a custom struct only
            // when it is marked Serializable. So Instantiate in this stub also copies struct
            // fields that Unity would skip.
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
                   || t.IsValueType || t.IsSerializable;
        }

        private static object Copy(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string || v.GetType().IsPrimitive || v.GetType().IsEnum) return v;
            if (v is Object) return map.TryGetValue(v, out object m) ? m : v;
            if (v is Array a)
            {
                var n = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) n.SetValue(Copy(a.GetValue(i), map), i);
                return n;
            }
            if (v is IList list && v.GetType().IsGenericType)
            {
                var n = (IList)Activator.CreateInstance(v.GetType());
                foreach (object e in list) n.Add(Copy(e, map));
                return n;
            }
            if (v.GetType().IsValueType) return v;
            object o = Activator.CreateInstance(v.GetType(), true);
            CopyFields(v, o, map);
            return o;
        }
    }
}
