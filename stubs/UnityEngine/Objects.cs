// Plain stand-in of the Unity engine for this project: objects, the scene hierarchy and components.
// Object keeps a destroyed flag, so `== null` is true after Destroy; GameObject and Transform keep a
// real hierarchy; AddComponent runs Awake and OnEnable; EngineLoop (Engine.cs) runs the frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{

    public class Object
    {
        private static int nextId;
        private readonly int instanceId = ++nextId;
        private string objectName = "";
        internal bool destroyed;
        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public int GetInstanceID() => instanceId;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            if (t > 0f) { EngineLoop.After(t, () => DestroyImmediate(obj)); return; }
            // With no delay this stub destroys the object at once, so `== null` is already true on
            // the next line. Unity defers Destroy to the end of the current frame, and only
            // DestroyImmediate acts at once.
            DestroyImmediate(obj);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            // In this stub, destroying a Transform destroys its whole GameObject. Unity does not
            // allow a Transform component to be destroyed and logs an error instead.
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Transform tr) tr.gameObject.DestroyTree();
            else if (obj is Component c) c.DestroyComponent();
            else obj.destroyed = true;
        }
        /// <summary>
        /// The body is empty in this stub, so the call has no effect. Unity moves the object's root
        /// into a scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, null, null);
        /// <summary>
        /// This stub ignores worldPositionStays: the clone always keeps the original's local
        /// position, rotation and scale under the new parent. Unity keeps the original's world
        /// placement when the argument is true.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)CloneObject(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)CloneObject(original, null, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)CloneObject(original, parent, position, rotation);
        public static Object Instantiate(Object original) => CloneObject(original, null, null, null);

        private static Object CloneObject(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) { var copy = (Object)original.MemberwiseClone(); copy.objectName = original.name; return copy; }
            var clone = source.CloneTree(parent, source.name + "(Clone)");
            if (position.HasValue) clone.transform.position = position.Value;
            if (rotation.HasValue) clone.transform.rotation = rotation.Value;
            clone.RunAwakeTree();
            if (original is Component comp)
            {
                int index = source.components.IndexOf(comp);
                return clone.components[index];
            }
            return clone;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static Object[] FindObjectsOfType(Type type)
        {
            var found = new List<Object>();
            foreach (var go in GameObject.All.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) found.Add(go);
                foreach (var c in go.components) if (!c.destroyed && type.IsInstanceOfType(c)) found.Add(c);
            }
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelfFlag = true;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var rect = components != null && components.Contains(typeof(RectTransform));
            AttachTransform(rect ? new RectTransform() : new Transform());
            All.Add(this);
            if (components != null) foreach (var t in components) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }
        private void AttachTransform(Transform t) { t.gameObjectRef = this; components.Insert(0, t); transform = t; }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// This stub accepts any string as a tag. Unity throws when a tag is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string value) => tag == value;
        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => !destroyed && activeSelfFlag && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool isStatic { get; set; }
        public void SetActive(bool value)
        {
            if (activeSelfFlag == value) return;
            bool before = activeInHierarchy;
            activeSelfFlag = value;
            if (before != activeInHierarchy) NotifyActiveChanged(activeInHierarchy);
        }
        internal void NotifyActiveChanged(bool nowActive)
        {
            foreach (var c in components.ToArray()) if (c is Behaviour b && b.enabled) { if (nowActive) b.RunActivated(); else b.RunDeactivated(); }
            foreach (var child in transform.children.ToArray()) if (child.gameObject.activeSelfFlag) child.gameObject.NotifyActiveChanged(nowActive);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform)) { EnsureRectTransform(); return transform; }
            if (typeof(Transform).IsAssignableFrom(componentType)) return transform;
            if (componentType.GetCustomAttributes(typeof(RequireRectTransform), true).Length > 0) EnsureRectTransform();
            // In this stub, RequireComponent holds only one type. Unity's attribute also has
            // constructors that take two or three types.
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true)) if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObjectRef = this;
            components.Add(c);
            if (activeInHierarchy && c is Behaviour b) b.RunAwake();
            return c;
        }
        private void EnsureRectTransform()
        {
            if (transform is RectTransform) return;
            var old = transform; var rect = new RectTransform();
            rect.CopyFrom(old);
            components.Remove(old); old.destroyed = true;
            AttachTransform(rect);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public Component GetComponent(string type) => components.FirstOrDefault(c => !c.destroyed && c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && o == null); }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => GetComponentsInChildren(type, includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var found = new List<Component>(); CollectChildren(type, includeInactive, found); return found.ToArray();
        }
        private void CollectChildren(Type type, bool includeInactive, List<Component> found)
        {
            if (destroyed || !includeInactive && !activeInHierarchy) return;
            found.AddRange(components.Where(c => !c.destroyed && type.IsInstanceOfType(c)));
            foreach (var child in transform.children) child.gameObject.CollectChildren(type, includeInactive, found);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c != null && !(c is Object o && o == null)) return c; }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = transform; t != null; t = t.parent) if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }
        /// <summary>
        /// For a path containing '/', this stub returns the first active root object that has the
        /// part after the first '/' beneath it, whatever that root is named. Unity returns the
        /// object the whole path names.
        /// </summary>
        public static GameObject Find(string name) => All.FirstOrDefault(g => !g.destroyed && g.activeInHierarchy && (g.name == name || name.Contains("/") && g.transform.parent == null && g.transform.Find(name.Substring(name.IndexOf('/') + 1)) != null));

        internal void DestroyTree()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyTree();
            bool wasActive = activeInHierarchy;
            foreach (var c in components.ToArray()) { if (c is Behaviour b) { if (wasActive && b.enabled) b.RunDeactivated(); b.RunDestroy(); } c.destroyed = true; }
            transform.parent?.children.Remove(transform);
            destroyed = true;
            All.Remove(this);
        }

        internal GameObject CloneTree(Transform parent, string newName)
        {
            var clone = new GameObject(newName ?? name, transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]);
            clone.layer = layer; clone.tag = tag; clone.activeSelfFlag = activeSelfFlag;
            clone.transform.CopyFrom(transform);
            if (parent != null) clone.transform.SetParent(parent, false);
            foreach (var c in components.Skip(1))
            {
                var copy = c.CloneComponent(); copy.gameObjectRef = clone; clone.components.Add(copy);
            }
            foreach (var child in transform.children) child.gameObject.CloneTree(clone.transform, child.gameObject.name);
            return clone;
        }
        internal void RunAwakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (var c in components.ToArray()) if (c is Behaviour b) b.RunAwake();
            foreach (var child in transform.children.ToArray()) child.gameObject.RunAwakeTree();
        }
    }


    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    internal sealed class RequireRectTransform : Attribute { }

    /// <summary>AddComponent adds the required component first when the object lacks it.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute { public Type m_Type0; public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; } }

    public class Component : Object
    {
        internal GameObject gameObjectRef;
        public GameObject gameObject => gameObjectRef;
        public Transform transform => gameObjectRef?.transform;
        public override string name { get => gameObjectRef != null ? gameObjectRef.name : base.name; set { if (gameObjectRef != null) gameObjectRef.name = value; else base.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string value) => gameObject.CompareTag(value);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => gameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);
        /// <summary>Copies the component as Unity's Instantiate does: [Serializable] data, arrays and lists by value, engine objects by reference.</summary>
        internal virtual Component CloneComponent() { var c = (Component)MemberwiseClone(); CopyFieldsByValue(c, GetType()); return c; }
        /// <summary>
        /// This stub copies every declared field, including private fields without
        /// [SerializeField], fields marked [NonSerialized] and dictionaries. Unity's Instantiate
        /// copies only serialized data and leaves other fields at their initial values.
        /// </summary>
        private static void CopyFieldsByValue(object target, Type type)
        {
            for (var t = type; t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.FieldType.IsPrimitive && !f.IsInitOnly) f.SetValue(target, CopyValue(f.GetValue(target)));
        }
        private static object CopyValue(object value)
        {
            if (value == null || value is Object || value is string || value is Delegate) return value;
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum) return value;
            // Unity copies only an event's persistent listeners; those added at run time stay with the original.
            if (value is Events.UnityEvent) return Activator.CreateInstance(type);
            if (value is Array array) { var copy = (Array)array.Clone(); for (int i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(copy.GetValue(i)), i); return copy; }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) { var list = (IList)Activator.CreateInstance(type); foreach (var item in (IList)value) list.Add(CopyValue(item)); return list; }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>)) return Activator.CreateInstance(type, value);
            if (!type.IsSerializable) return value;
            var clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(value, null);
            CopyFieldsByValue(clone, type);
            return clone;
        }
        internal virtual void DestroyComponent()
        {
            if (this is Behaviour b) { if (gameObject.activeInHierarchy && b.enabled) b.RunDeactivated(); b.RunDestroy(); }
            destroyed = true; gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        private bool enabledFlag = true;
        internal bool awoken, started;
        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return; enabledFlag = value;
                if (gameObjectRef == null || !gameObject.activeInHierarchy) return;
                if (value) RunActivated(); else RunDeactivated();
            }
        }
        public bool isActiveAndEnabled => enabledFlag && gameObjectRef != null && gameObject.activeInHierarchy && !destroyed;
        internal override Component CloneComponent() { var c = (Behaviour)base.CloneComponent(); c.awoken = c.started = false; return c; }
        internal void RunAwake()
        {
            if (awoken) return; awoken = true;
            Invoke("Awake");
            if (enabledFlag && !destroyed && gameObject.activeInHierarchy) { Invoke("OnEnable"); EngineLoop.Register(this); }
        }
        internal void RunActivated() { if (!awoken) { RunAwake(); return; } Invoke("OnEnable"); EngineLoop.Register(this); }
        internal void RunDeactivated() { if (awoken) Invoke("OnDisable"); (this as MonoBehaviour)?.StopAllCoroutines(); }
        internal void RunDestroy() { if (awoken) Invoke("OnDestroy"); }
        internal void Invoke(string method)
        {
            var m = FindLifecycle(GetType(), method);
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
        private static readonly Dictionary<(Type, string), MethodInfo> Lifecycle = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo FindLifecycle(Type type, string method)
        {
            if (Lifecycle.TryGetValue((type, method), out var m)) return m;
            for (var t = type; t != null && t != typeof(Behaviour) && m == null; t = t.BaseType)
                m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Lifecycle[(type, method)] = m;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        public bool useGUILayout { get; set; } = true;
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!isActiveAndEnabled) throw new InvalidOperationException("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
            var c = new Coroutine(this, routine); coroutines.Add(c); c.Step(); return c;
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine((IEnumerator)GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(this, null));
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.done = true; coroutines.Remove(routine); } }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in coroutines.Where(c => c.routineRoot == routine).ToArray()) StopCoroutine(c); }
        public void StopAllCoroutines() { foreach (var c in coroutines.ToArray()) c.done = true; coroutines.Clear(); }
        public void Invoke(string methodName, float time) => EngineLoop.After(time, () => { if (this) base.Invoke(methodName); });
        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            void Tick() { if (!this) return; base.Invoke(methodName); EngineLoop.After(repeatRate, Tick); }
            EngineLoop.After(time, Tick);
        }
        /// <summary>
        /// The body is empty in this stub, so calls already scheduled by Invoke or InvokeRepeating
        /// still run. Unity cancels all pending invokes on this MonoBehaviour.
        /// </summary>
        public void CancelInvoke() { }
        public static void print(object message) => Debug.Log(message);
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentRef;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public bool hasChanged { get; set; }
        public Transform parent { get => parentRef; set => SetParent(value, true); }
        public Transform root => parentRef == null ? this : parentRef.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentRef) return;
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            parentRef?.children.Remove(this);
            parentRef = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; var ps = p != null ? p.lossyScale : Vector3.one; localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z)); }
            if (wasActive != gameObject.activeInHierarchy) gameObject.NotifyActiveChanged(!wasActive);
        }
        private static float Div(float a, float b) => b == 0f ? a : a / b;
        public Vector3 position
        {
            get => parentRef == null ? localPosition : parentRef.TransformPoint(localPosition);
            set => localPosition = parentRef == null ? value : parentRef.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentRef == null ? localRotation : parentRef.rotation * localRotation;
            set => localRotation = parentRef == null ? value : Quaternion.Inverse(parentRef.rotation) * value;
        }
        public Vector3 lossyScale => parentRef == null ? localScale : Vector3.Scale(parentRef.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p) { var s = lossyScale; var v = Quaternion.Inverse(rotation) * (p - position); return new Vector3(Div(v.x, s.x), Div(v.y, s.y), Div(v.z, s.z)); }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);
        public void Translate(Vector3 t) => position += rotation * t;
        public void Rotate(Vector3 euler) => localRotation = localRotation * Quaternion.Euler(euler);
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(Vector3 axis, float angle) => localRotation = localRotation * Quaternion.AngleAxis(angle, axis);
        public void RotateAround(Vector3 point, Vector3 axis, float angle) { var q = Quaternion.AngleAxis(angle, axis); position = point + q * (position - point); rotation = q * rotation; }
        public void LookAt(Transform target) => LookAt(target.position);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) { var d = worldPosition - position; if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d, worldUp); }
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/')) { t = t.children.FirstOrDefault(c => c.gameObject.name == part); if (t == null) return null; }
            return t;
        }
        public Transform FindChild(string n) => Find(n);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentRef) if (t == p) return true; return false; }
        public int GetSiblingIndex() => parentRef?.children.IndexOf(this) ?? 0;
        /// <summary>
        /// This stub does nothing for an object with no parent, and GetSiblingIndex returns 0 for
        /// such an object. Unity reorders root objects within their scene.
        /// </summary>
        public void SetSiblingIndex(int index) { if (parentRef == null) return; parentRef.children.Remove(this); parentRef.children.Insert(Mathf.Clamp(index, 0, parentRef.children.Count), this); }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void DetachChildren() { foreach (var c in children.ToArray()) c.SetParent(null); }
        internal virtual void CopyFrom(Transform other) { localPosition = other.localPosition; localRotation = other.localRotation; localScale = other.localScale; }
    }


    public sealed class RectTransform : Transform
    {
        public enum Edge { Left, Right, Top, Bottom }
        public enum Axis { Horizontal, Vertical }
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition
        {
            get { var l = localPosition; var a = AnchorReference(); return new Vector2(l.x - a.x, l.y - a.y); }
            set { var a = AnchorReference(); localPosition = new Vector3(value.x + a.x, value.y + a.y, localPosition.z); }
        }
        public Vector3 anchoredPosition3D { get => new Vector3(anchoredPosition.x, anchoredPosition.y, localPosition.z); set { anchoredPosition = value; localPosition = new Vector3(localPosition.x, localPosition.y, value.z); } }
        public Vector2 offsetMin { get => anchoredPosition - Vector2.Scale(sizeDelta, pivot); set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); } }
        public Vector2 offsetMax { get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); } }
        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);
        // Where the anchors' reference point sits in the parent's local space.
        private Vector2 AnchorReference()
        {
            var pr = ParentRect; var amin = anchorMin; var amax = anchorMax;
            var refMin = new Vector2(pr.x + pr.width * amin.x, pr.y + pr.height * amin.y);
            var refMax = new Vector2(pr.x + pr.width * amax.x, pr.y + pr.height * amax.y);
            return new Vector2(refMin.x + (refMax.x - refMin.x) * pivot.x, refMin.y + (refMax.y - refMin.y) * pivot.y);
        }
        public Rect rect
        {
            get
            {
                var pr = ParentRect;
                float w = sizeDelta.x + pr.width * (anchorMax.x - anchorMin.x), h = sizeDelta.y + pr.height * (anchorMax.y - anchorMin.y);
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
        public void GetLocalCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin); corners[1] = new Vector3(r.xMin, r.yMax);
            corners[2] = new Vector3(r.xMax, r.yMax); corners[3] = new Vector3(r.xMax, r.yMin);
        }
        public void GetWorldCorners(Vector3[] corners) { GetLocalCorners(corners); for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]); }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var pr = ParentRect; var s = sizeDelta;
            if (axis == Axis.Horizontal) s.x = size - pr.width * (anchorMax.x - anchorMin.x); else s.y = size - pr.height * (anchorMax.y - anchorMin.y);
            sizeDelta = s;
        }
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            bool horizontal = edge == Edge.Left || edge == Edge.Right; bool end = edge == Edge.Top || edge == Edge.Right;
            float anchor = end ? 1f : 0f;
            if (horizontal) { anchorMin = new Vector2(anchor, anchorMin.y); anchorMax = new Vector2(anchor, anchorMax.y); sizeDelta = new Vector2(size, sizeDelta.y); anchoredPosition = new Vector2(end ? -inset - size * (1 - pivot.x) : inset + size * pivot.x, anchoredPosition.y); }
            else { anchorMin = new Vector2(anchorMin.x, anchor); anchorMax = new Vector2(anchorMax.x, anchor); sizeDelta = new Vector2(sizeDelta.x, size); anchoredPosition = new Vector2(anchoredPosition.x, end ? -inset - size * (1 - pivot.y) : inset + size * pivot.y); }
        }
        /// <summary>
        /// The body is empty in this stub because rect and anchoredPosition are recomputed on every
        /// read. Unity uses this call to force a recalculation of the rect transforms.
        /// </summary>
        public void ForceUpdateRectTransforms() { }
        internal override void CopyFrom(Transform other)
        {
            base.CopyFrom(other);
            if (other is RectTransform r) { anchorMin = r.anchorMin; anchorMax = r.anchorMax; pivot = r.pivot; sizeDelta = r.sizeDelta; }
        }
    }

}
