// Stand-in for Unity's object model (engine, not served here): game objects, components, transforms and
// behaviours with Unity's lifecycle (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy called
// by reflection) and Instantiate copying public and [SerializeField] fields. Engine drives the frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        string objectName = "";
        internal bool destroyed;
        public virtual string name { get => objectName; set => objectName = value; }
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o is null && destroyed;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        /// <summary>
        /// The identity hash code is not guaranteed unique, so two live objects can share an ID
        /// here, unlike Unity, where instance IDs are unique among loaded objects.
        /// </summary>
        public int GetInstanceID() => GetHashCode();
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static void Destroy(Object o) { if (o) Engine.QueueDestroy(o); }
        /// <summary>
        /// The delay is ignored in this stub: the object goes at the end of the current Frame,
        /// unlike Unity, which destroys it only after the delay has passed.
        /// </summary>
        public static void Destroy(Object o, float delay) => Destroy(o);
        public static void DestroyImmediate(Object o) { if (o) Engine.DestroyNow(o); }
        /// <summary>
        /// The body is empty in this stub, unlike Unity, which keeps the object alive across scene
        /// loads; there are no scenes to load here.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original) where T : Object => Engine.Clone(original, null, null, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Engine.Clone(original, parent, null, null, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Engine.Clone(original, parent, null, null, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Engine.Clone(original, null, position, rotation, true);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Engine.Clone(original, parent, position, rotation, true);

        /// <summary>
        /// The sort mode is ignored in this stub, so InstanceID gives no sorting: results come in
        /// creation order and then component order, unlike Unity, which sorts by instance ID for
        /// that mode.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            Engine.Live().Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        bool active = true;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; }
        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            components.Add(transform);
            Engine.all.Add(this);
            foreach (Type t in types) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (active == value) return;
            var before = transform.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).Where(g => g.activeInHierarchy).ToList();
            active = value;
            if (value) Engine.Activate(this);
            else foreach (GameObject g in before) if (!g.activeInHierarchy) Engine.Disable(g);
        }
        public bool CompareTag(string t) => tag == t;
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T GetComponent<T>() => (T)(object)components.FirstOrDefault(c => !c.destroyed && c is T);
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component is not null; }
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => transform.GetComponentInParent<T>(includeInactive);
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject { get => owner; internal set => owner = value; }
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public string tag { get => owner.tag; set => owner.tag = value; }
        public bool CompareTag(string t) => owner.tag == t;
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                found.AddRange(t.gameObject.GetComponents<T>());
                foreach (Transform child in t.children.ToArray()) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }
        /// <summary>
        /// includeInactive is ignored in this stub, and components on inactive parents are returned
        /// too, unlike Unity, which skips inactive GameObjects unless includeInactive is true.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t is not null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found && found is not null) return found;
            return default;
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (gameObject.activeInHierarchy && awoken) Engine.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => isEnabled && gameObject.activeInHierarchy;
        internal bool awoken, started;
    }

    public sealed class Coroutine
    {
        internal IEnumerator routine;
        internal float wakeAt;
        internal MonoBehaviour owner;
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal sealed class Scheduled { public string method; public float at, repeat; }
        internal readonly List<Scheduled> invokes = new();
        internal readonly List<Coroutine> routines = new();
        public void Invoke(string method, float delay) => invokes.Add(new Scheduled { method = method, at = Time.time + delay, repeat = -1 });
        public void InvokeRepeating(string method, float delay, float rate) => invokes.Add(new Scheduled { method = method, at = Time.time + delay, repeat = rate });
        public void CancelInvoke() => invokes.Clear();
        public void CancelInvoke(string method) => invokes.RemoveAll(s => s.method == method);
        public bool IsInvoking(string method) => invokes.Any(s => s.method == method);
        public bool IsInvoking() => invokes.Count > 0;
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { routine = routine, owner = this };
            routines.Add(c);
            Engine.Step(c);
            return c;
        }
        public void StopCoroutine(Coroutine c) => routines.Remove(c);
        public void StopAllCoroutines() => routines.Clear();
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new();
        Transform parentTransform;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Transform root => parentTransform is null ? this : parentTransform.root;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                rotation = rot;
                position = pos;
                Vector3 ps = p is null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(scale.x / NonZero(ps.x), scale.y / NonZero(ps.y), scale.z / NonZero(ps.z));
            }
            if (!wasActive && gameObject.activeInHierarchy) Engine.Activate(gameObject);
            else if (wasActive && !gameObject.activeInHierarchy) foreach (var t in GetComponentsInChildren<Transform>(true)) Engine.Disable(t.gameObject);
        }
        static float NonZero(float v) => MathF.Abs(v) < 1e-8f ? 1e-8f : v;
        public int GetSiblingIndex() => parentTransform?.children.IndexOf(this) ?? 0;
        public void SetAsLastSibling() { if (parentTransform is null) return; parentTransform.children.Remove(this); parentTransform.children.Add(this); }
        Vector3 ToParent(Vector3 p) => localPosition + localRotation * Vector3.Scale(localScale, p);
        Vector3 FromParent(Vector3 p)
        {
            Vector3 q = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(q.x / NonZero(localScale.x), q.y / NonZero(localScale.y), q.z / NonZero(localScale.z));
        }
        public Vector3 TransformPoint(Vector3 p) => parentTransform is null ? ToParent(p) : parentTransform.TransformPoint(ToParent(p));
        public Vector3 InverseTransformPoint(Vector3 p) => FromParent(parentTransform is null ? p : parentTransform.InverseTransformPoint(p));
        public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);
        public Vector3 InverseTransformVector(Vector3 v) => InverseTransformPoint(v) - InverseTransformPoint(Vector3.zero);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 position
        {
            get => parentTransform is null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTransform is null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 eulerAngles { set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentTransform is null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void Translate(Vector3 d) => position += d;
        public bool IsChildOf(Transform t)
        {
            for (Transform c = this; c is not null; c = c.parentTransform) if (ReferenceEquals(c, t)) return true;
            return false;
        }
        /// <summary>Finds a direct child by name, or a descendant by a slash-separated path.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part && !c.gameObject.destroyed);
                if (t is null) return null;
            }
            return t;
        }
    }

    public sealed class RectTransform : Transform
    {
        Vector2 min = new(0.5f, 0.5f), max = new(0.5f, 0.5f), pivotPoint = new(0.5f, 0.5f);
        public Vector2 sizeDelta;
        Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);
        Vector2 AnchorReference
        {
            get
            {
                Rect r = ParentRect;
                Vector2 a = new(min.x + (max.x - min.x) * pivotPoint.x, min.y + (max.y - min.y) * pivotPoint.y);
                return r.min + Vector2.Scale(a, r.size);
            }
        }
        public Vector2 anchoredPosition
        {
            get => (Vector2)localPosition - AnchorReference;
            set { Vector2 p = AnchorReference + value; localPosition = new Vector3(p.x, p.y, localPosition.z); }
        }
        void Keep(Action change) { Vector2 a = anchoredPosition; change(); anchoredPosition = a; }
        public Vector2 anchorMin { get => min; set => Keep(() => min = value); }
        public Vector2 anchorMax { get => max; set => Keep(() => max = value); }
        public Vector2 pivot { get => pivotPoint; set => Keep(() => pivotPoint = value); }
        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentRect.size, max - min) + sizeDelta;
                return new Rect(-Vector2.Scale(pivotPoint, size), size);
            }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivotPoint);
            set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivotPoint); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivotPoint);
            set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivotPoint); }
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
    }

    /// <summary>
    /// The stand-in engine loop: the host's part (an example or a test) calls Frame or Run to advance
    /// time and call Start, Update, LateUpdate, invokes and coroutines; destroyed objects go at frame end.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> all = new();
        static readonly List<Object> doomed = new();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new();

        internal static IEnumerable<GameObject> Live() => all.Where(g => !g.destroyed).ToList();

        internal static void Call(Component c, string method)
        {
            var key = (c.GetType(), method);
            if (!methods.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = c.GetType(); t is not null && m is null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = m;
            }
            if (m is null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Wake(Component c)
        {
            if (c is not Behaviour b || b.awoken || c.destroyed) return;
            b.awoken = true;
            Call(c, "Awake");
            if (b.enabled && !c.destroyed && c.gameObject.activeInHierarchy) Call(c, "OnEnable");
        }

        internal static void Activate(GameObject g)
        {
            foreach (Transform t in g.transform.GetComponentsInChildren<Transform>(false))
                foreach (Component c in t.gameObject.components.ToArray())
                    if (c is Behaviour b)
                    {
                        if (!b.awoken) Wake(c);
                        else if (b.enabled) Call(c, "OnEnable");
                    }
        }

        internal static void Disable(GameObject g)
        {
            foreach (Component c in g.components.ToArray())
                if (c is Behaviour b && b.awoken && b.enabled) Call(c, "OnDisable");
        }

        internal static void QueueDestroy(Object o) { if (!doomed.Contains(o)) doomed.Add(o); }

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is Component c && o is not Transform)
            {
                if (c is Behaviour b && b.awoken)
                {
                    if (b.enabled && c.gameObject.activeInHierarchy) Call(c, "OnDisable");
                    Call(c, "OnDestroy");
                }
                c.destroyed = true;
                c.gameObject.components.Remove(c);
                return;
            }
            GameObject g = o as GameObject ?? ((Component)o).gameObject;
            foreach (Transform t in g.transform.GetComponentsInChildren<Transform>(true).Reverse())
            {
                foreach (Component k in t.gameObject.components.ToArray())
                    if (k is Behaviour b && b.awoken)
                    {
                        if (b.enabled && k.gameObject.activeInHierarchy) Call(k, "OnDisable");
                        Call(k, "OnDestroy");
                    }
            }
            foreach (Transform t in g.transform.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.destroyed = true;
                foreach (Component k in t.gameObject.components) k.destroyed = true;
            }
            g.transform.parent?.children.Remove(g.transform);
            all.RemoveAll(x => x.destroyed);
        }

        /// <summary>Runs one frame of deltaTime seconds.</summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            var behaviours = Live().Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<MonoBehaviour>().ToList();
            foreach (var b in behaviours.Where(b => !b.started && b.enabled && b.awoken))
            {
                b.started = true;
                if (!b.destroyed) Call(b, "Start");
            }
            foreach (var b in behaviours) if (b.enabled && b.started && !b.destroyed && b.gameObject.activeInHierarchy) Call(b, "Update");
            foreach (var b in behaviours) if (b.enabled && b.started && !b.destroyed && b.gameObject.activeInHierarchy) Call(b, "LateUpdate");
            // Invokes and coroutines run after LateUpdate in this stub, unlike Unity, which
            // resumes coroutines waiting on null or WaitForSeconds after Update and before
            // LateUpdate.
            foreach (var b in behaviours)
            {
                foreach (var s in b.invokes.ToArray())
                {
                    if (b.destroyed || s.at > Time.time || !b.invokes.Contains(s)) continue;
                    if (s.repeat > 0) s.at += s.repeat; else b.invokes.Remove(s);
                    Call(b, s.method);
                }
                // While the GameObject is inactive, its coroutines only pause here and resume once
                // it is active again, unlike Unity, which stops a behaviour's coroutines when its
                // GameObject is deactivated.
                foreach (var c in b.routines.ToArray()) if (!b.destroyed && c.wakeAt <= Time.time && b.gameObject.activeInHierarchy) Step(c);
            }
            Input.EndFrame();
            foreach (Object o in doomed.ToArray()) DestroyNow(o);
            doomed.Clear();
        }

        public static void Run(int frames, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < frames; i++) Frame(deltaTime);
        }

        internal static void Step(Coroutine c)
        {
            if (!c.routine.MoveNext()) { c.owner.routines.Remove(c); return; }
            // Every yield that is not WaitForSeconds resumes on the next frame in this stub,
            // including a yielded Coroutine or IEnumerator, unlike Unity, which waits for such a
            // nested routine to finish first.
            c.wakeAt = c.routine.Current is WaitForSeconds w ? Time.time + w.seconds : Time.time;
        }

        internal static T Clone<T>(T original, Transform parent, Vector3? position, Quaternion? rotation, bool worldPositionStays) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject Copy(GameObject from)
            {
                var to = new GameObject(from.name, from.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
                to.SetActiveSilently(from.activeSelf);
                to.layer = from.layer; to.tag = from.tag;
                map[from] = to; map[from.transform] = to.transform;
                if (from.transform is RectTransform fr && to.transform is RectTransform tr)
                {
                    tr.anchorMin = fr.anchorMin; tr.anchorMax = fr.anchorMax; tr.pivot = fr.pivot; tr.sizeDelta = fr.sizeDelta;
                }
                to.transform.localPosition = from.transform.localPosition;
                to.transform.localRotation = from.transform.localRotation;
                to.transform.localScale = from.transform.localScale;
                foreach (Component c in from.components)
                {
                    if (c is Transform) continue;
                    var k = (Component)Activator.CreateInstance(c.GetType(), true);
                    k.gameObject = to;
                    if (c is Behaviour b) ((Behaviour)k).EnabledSilently(b.enabled);
                    to.components.Add(k);
                    map[c] = k;
                }
                foreach (Transform child in from.transform.children) Copy(child.gameObject).transform.SetParentSilently(to.transform);
                return to;
            }
            GameObject clone = Copy(source);
            clone.name = source.name + "(Clone)";
            foreach (var pair in map.ToList())
                if (pair.Key is Component c && c is not Transform) CopyFields(c, (Component)pair.Value, map);
            if (parent is not null) clone.transform.SetParentSilently(parent);
            if (position.HasValue) { clone.transform.position = position.Value; clone.transform.rotation = rotation.Value; }
            else if (parent is not null && worldPositionStays)
            {
                clone.transform.position = source.transform.position;
                clone.transform.rotation = source.transform.rotation;
            }
            if (clone.activeInHierarchy) Activate(clone);
            return original is GameObject ? (T)(Object)clone : (T)map[original];
        }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t is not null && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Serialized(f)) f.SetValue(to, CopyValue(f.GetValue(from), f.FieldType, map, 0));
        }

        static bool Serialized(FieldInfo f) => !f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && Serializable(f.FieldType);

        static bool Serializable(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || t.IsValueType ||
            t.IsArray && Serializable(t.GetElementType()) || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0]) ||
            t.IsClass && t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t);

        static object CopyValue(object value, Type type, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string: return value;
                case Array a:
                    var array = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) array.SetValue(CopyValue(a.GetValue(i), a.GetType().GetElementType(), map, depth + 1), i);
                    return array;
                case IList list when value.GetType().IsGenericType:
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) copy.Add(CopyValue(item, value.GetType().GetGenericArguments()[0], map, depth + 1));
                    return copy;
            }
            Type vt = value.GetType();
            if (vt.IsValueType || vt.IsPrimitive || depth > 6 || !vt.IsSerializable) return value;
            object clone = Activator.CreateInstance(vt, true);
            foreach (FieldInfo f in vt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!f.IsNotSerialized) f.SetValue(clone, Serializable(f.FieldType) ? CopyValue(f.GetValue(value), f.FieldType, map, depth + 1) : f.GetValue(value));
            return clone;
        }

        static void SetActiveSilently(this GameObject g, bool value) => typeof(GameObject).GetField("active", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(g, value);
        static void EnabledSilently(this Behaviour b, bool value) => typeof(Behaviour).GetField("isEnabled", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(b, value);
        static void SetParentSilently(this Transform t, Transform parent)
        {
            t.parent?.children.Remove(t);
            typeof(Transform).GetField("parentTransform", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(t, parent);
            parent.children.Add(t);
        }
    }
}
