// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events,
// UnityEngine.Rendering), which cannot be had here. Written from what the plug-in and the other stand-ins
// call: objects, hierarchy, components and UI widgets hold their state and the maths is real, but nothing
// is drawn, simulated or heard (lights, materials, meshes, colliders and canvases only hold their fields).
//
// Single-threaded, no scene loop: Awake/OnEnable run when a component becomes active (AddComponent,
// SetActive, SetParent, Instantiate), OnDisable/OnDestroy on deactivation/destruction. Destroy is immediate.
// Start and Update are not called by the engine.
//
// Host-only members (not in Unity):
//   Time.Advance(float seconds)        one frame: sets deltaTime/unscaledDeltaTime, adds to unscaledTime and
//                                      realtimeSinceStartup.
// Screen.width/height are 1920 x 1080, which the root canvas rect and RectTransformUtility use.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Text.RegularExpressions;

// [Serializable]/[NonSerialized] are read from the type/field flags, which .NET marks obsolete.
#pragma warning disable SYSLIB0050

namespace UnityEngine
{
    // ------------------------------------------------------------------ attributes
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    // Honoured by AddComponent: the required components are added first.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
    }

    // ------------------------------------------------------------------ Object
    public class Object
    {
        private static int s_nextId;
        // Scene objects live until destroyed.
        internal static readonly List<GameObject> s_gameObjects = new List<GameObject>();

        private int m_InstanceID;
        private string m_Name = "";
        internal bool m_Destroyed;

        public Object()
        {
            m_InstanceID = ++s_nextId;
        }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string v) => m_Name = v ?? "";
        public override string ToString() => $"{name} ({GetType().FullName})";
        public override int GetHashCode() => m_InstanceID;

        // Unity's null semantics: a destroyed object compares equal to null.
        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return Compare(this, (Object)other);
        }
        private static bool Compare(Object a, Object b)
        {
            bool an = (object)a == null || a.m_Destroyed, bn = (object)b == null || b.m_Destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator ==(Object x, Object y) => Compare(x, y);
        public static bool operator !=(Object x, Object y) => !Compare(x, y);

        internal static bool Alive(Object o) => (object)o != null && !o.m_Destroyed;

        // ---- destruction
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        public static void DestroyImmediate(Object obj)
        {
            if (!Alive(obj)) return;
            switch (obj)
            {
                case GameObject go: go.DestroyHierarchy(); break;
                case Transform _: Debug.LogError("Can't destroy Transform component of '" + obj.name + "'. Destroy the GameObject instead."); break;
                case Component c: c.DestroyComponent(); break;
                default: obj.m_Destroyed = true; break;
            }
        }

        // ---- finding (active objects only)
        public static T[] FindObjectsOfType<T>() where T : Object => FindAll(typeof(T)).Cast<T>().ToArray();

        private static IEnumerable<Object> FindAll(Type type)
        {
            var result = new List<Object>();
            foreach (var go in s_gameObjects.ToArray())
            {
                if (!Alive(go) || !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) result.Add(go);
                foreach (var c in go.m_Components) if (Alive(c) && type.IsInstanceOfType(c)) result.Add(c);
            }
            return result;
        }

        // ---- instantiation
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, position, rotation);

        private static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject g) return CloneGameObject(g, parent, worldStays, pos, rot);
            var copy = original.CloneAsset();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        // Non-scene objects: a field copy (serialized data copied by value), fresh id.
        private Object CloneAsset()
        {
            var c = (Object)MemberwiseClone();
            c.m_InstanceID = ++s_nextId;
            c.m_Destroyed = false;
            CloneUtil.CopyFields(c, null, 0);
            if (c is ScriptableObject) { MonoBehaviour.SendMessageTo(c, "Awake"); MonoBehaviour.SendMessageTo(c, "OnEnable"); }
            return c;
        }

        private static GameObject CloneGameObject(GameObject src, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var root = CloneTree(src, map);
            root.name = src.name + "(Clone)";
            // Serialized references into the original hierarchy now point at the clones.
            foreach (var kv in map)
                if (kv.Value is Component c && !(c is Transform)) CloneUtil.CopyFields(c, map, 0);
            var t = root.transform;
            if (pos.HasValue)
            {
                t.position = pos.Value; t.rotation = rot.Value;
            }
            else if (parent != null)
            {
                if (worldStays) { t.localPosition = src.transform.position; t.localRotation = src.transform.rotation; t.SetParent(parent, true); }
                else t.SetParent(parent, false);
            }
            else { t.localPosition = src.transform.position; t.localRotation = src.transform.rotation; }
            // Awake (and OnEnable) on the clones, as Unity does for an active object.
            if (root.activeInHierarchy) root.PropagateActive(true);
            return root;
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = (GameObject)src.MemberwiseClone();
            go.m_InstanceID = ++s_nextId;
            go.m_Components = new List<Component>();
            map[src] = go;
            s_gameObjects.Add(go);
            foreach (var c in src.m_Components)
            {
                var cc = (Component)c.MemberwiseClone();
                cc.m_InstanceID = ++s_nextId;
                cc.m_GameObject = go;
                if (cc is MonoBehaviour mb) mb.ResetLifecycle();
                if (cc is Transform tr) { tr.m_Parent = null; tr.m_Children = new List<Transform>(); go.m_Transform = tr; }
                go.m_Components.Add(cc);
                map[c] = cc;
            }
            foreach (var child in src.transform.m_Children)
            {
                var cg = CloneTree(child.gameObject, map);
                cg.m_Transform.m_Parent = go.m_Transform;
                go.m_Transform.m_Children.Add(cg.m_Transform);
            }
            return go;
        }
    }

    // Field copying used by Instantiate: references to objects of the cloned hierarchy are remapped, arrays,
    // List<T> and [Serializable] classes are copied by value (as Unity's serialization would), UnityEvents
    // lose their runtime listeners (Unity does not copy those), anything else is shared.
    internal static class CloneUtil
    {
        private static readonly HashSet<Type> s_engineBases = new HashSet<Type>
        {
            typeof(Object), typeof(GameObject), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour),
            typeof(Transform), typeof(RectTransform), typeof(ScriptableObject), typeof(object)
        };
        private static readonly MethodInfo s_memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static void CopyFields(object target, Dictionary<Object, Object> map, int depth)
        {
            for (var t = target.GetType(); t != null && !s_engineBases.Contains(t); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(target);
                    var nv = CopyValue(v, map, depth);
                    if (!ReferenceEquals(v, nv)) f.SetValue(target, nv);
                }
        }

        private static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            // A null field stays null in the clone, whereas Unity's serialization gives a null
            // field of a [Serializable] class type a new default instance.
            if (v == null || v is string) return v;
            if (v is Object o) return map != null && map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsValueType) return v;
            if (v is Events.UnityEventBase) return Activator.CreateInstance(t);
            if (v is Array a)
            {
                var na = (Array)a.Clone();
                if (!t.GetElementType().IsValueType)
                    for (int i = 0; i < na.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map, depth), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (IList)v; var nl = (IList)Activator.CreateInstance(t, l.Count);
                foreach (var x in l) nl.Add(CopyValue(x, map, depth));
                return nl;
            }
            if (depth < 10 && (t.Attributes & TypeAttributes.Serializable) != 0 && !(v is Delegate)
                && !(t.Namespace ?? "").StartsWith("System"))
            {
                var c = s_memberwise.Invoke(v, null);
                CopyFields(c, map, depth + 1);
                return c;
            }
            // Any other reference value, such as a Dictionary, is shared with the original.
            // Private fields without [SerializeField] are carried over too. Unity does not copy
            // non-serialized fields, so the clone keeps its own field initialiser values there.
            return v;
        }
    }

    // ------------------------------------------------------------------ GameObject
    public enum PrimitiveType { Cube = 3 }

    public sealed class GameObject : Object
    {
        internal List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        private bool m_ActiveSelf = true;
        private int m_Layer;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_Transform = new Transform { m_GameObject = this };
            m_Components.Add(m_Transform);
            s_gameObjects.Add(this);
            foreach (var t in components ?? Type.EmptyTypes)
                if (t != typeof(Transform)) AddComponent(t);
        }

        public Transform transform => m_Transform;
        public int layer
        {
            get => m_Layer;
            set { if (value < 0 || value > 31) Debug.LogError("A game object can only be in one layer. The layer needs to be in the range [0...31]"); else m_Layer = value; }
        }
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => !m_Destroyed && m_ActiveSelf && (m_Transform.m_Parent == null || m_Transform.m_Parent.m_GameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            if (activeInHierarchy != was) PropagateActive(!was);
        }

        // Awake/OnEnable (becoming active in the hierarchy) or OnDisable, down the tree.
        internal void PropagateActive(bool now)
        {
            foreach (var c in m_Components.ToArray())
            {
                if (now && !activeInHierarchy) return;
                if (c is MonoBehaviour mb && Alive(mb)) mb.OnHierarchyActive(now);
            }
            foreach (var ch in m_Transform.m_Children.ToArray())
                if (Alive(ch) && ch.m_GameObject.m_ActiveSelf) ch.m_GameObject.PropagateActive(now);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            go.AddComponent<BoxCollider>();
            return go;
        }

        // ---- components
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed) throw new InvalidOperationException("The object of type 'GameObject' has been destroyed.");
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract || componentType == typeof(Transform))
            {
                Debug.LogError($"AddComponent: cannot add '{componentType}' to '{name}'.");
                return null;
            }
            if (typeof(RectTransform).IsAssignableFrom(componentType)) return ReplaceTransform(componentType);
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var req in new[] { rc.m_Type0, rc.m_Type1 })
                    if (req != null && GetComponent(req) == null) AddComponent(req);
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.OnHierarchyActive(true);
            return c;
        }

        // A RectTransform takes the place of the plain Transform, keeping parent, children and local values.
        private Component ReplaceTransform(Type rtType)
        {
            var old = m_Transform;
            if (old is RectTransform) { Debug.LogError($"'{name}' already has a RectTransform."); return null; }
            var rt = (RectTransform)Activator.CreateInstance(rtType, true);
            rt.m_GameObject = this;
            rt.m_Parent = old.m_Parent;
            if (old.m_Parent != null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = rt;
            rt.m_Children = old.m_Children;
            foreach (var ch in rt.m_Children) ch.m_Parent = rt;
            rt.localPosition = old.localPosition; rt.localRotation = old.localRotation; rt.localScale = old.localScale;
            m_Components[m_Components.IndexOf(old)] = rt;
            m_Transform = rt;
            old.m_Children = new List<Transform>(); old.m_Parent = null; old.m_Destroyed = true;
            return rt;
        }

        public T GetComponent<T>() { foreach (var c in m_Components) if (c is T t && Alive(c)) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in m_Components) if (type.IsInstanceOfType(c) && Alive(c)) return c; return null; }
        public T[] GetComponents<T>() => m_Components.Where(Alive).OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { var all = new List<T>(); Collect(this, includeInactive, all, true); return all.Count > 0 ? all[0] : default; }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var all = new List<T>(); Collect(this, includeInactive, all, false); return all.ToArray(); }

        // Depth first, the object itself first; inactive objects are skipped unless asked for.
        private static bool Collect<T>(GameObject go, bool includeInactive, List<T> into, bool firstOnly)
        {
            if (!includeInactive && !go.activeInHierarchy) return false;
            foreach (var c in go.m_Components)
                if (c is T t && Alive(c)) { into.Add(t); if (firstOnly) return true; }
            foreach (var ch in go.m_Transform.m_Children.ToArray())
                if (Collect(ch.m_GameObject, includeInactive, into, firstOnly) && firstOnly) return true;
            return false;
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = m_Transform; t != null; t = t.m_Parent)
                if (includeInactive || t.m_GameObject.activeInHierarchy) { var c = t.m_GameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }

        internal void DestroyHierarchy()
        {
            if (m_Destroyed) return;
            bool active = activeInHierarchy;
            foreach (var ch in m_Transform.m_Children.ToArray()) ch.m_GameObject.DestroyHierarchy();
            for (int i = m_Components.Count - 1; i >= 0; i--)
                if (m_Components[i] is MonoBehaviour mb && Alive(mb)) mb.OnDestroyed(active);
            m_Transform.m_Parent?.m_Children.Remove(m_Transform);
            m_Transform.m_Parent = null;
            s_gameObjects.RemoveAll(g => ReferenceEquals(g, this));
            foreach (var c in m_Components) c.m_Destroyed = true;
            m_Destroyed = true;
        }
    }

    // ------------------------------------------------------------------ Component / Behaviour / MonoBehaviour
    public class Component : Object
    {
        internal GameObject m_GameObject;
        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.m_Transform;
        internal override string GetName() => m_GameObject != null ? m_GameObject.name : "";
        internal override void SetName(string v) { if (m_GameObject != null) m_GameObject.name = v; }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);

        internal void DestroyComponent()
        {
            if (this is MonoBehaviour mb) mb.OnDestroyed(m_GameObject.activeInHierarchy);
            m_GameObject.m_Components.Remove(this);
            m_Destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        private bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb && mb.m_Awoken && m_GameObject.activeInHierarchy)
                    MonoBehaviour.SendMessageTo(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken;
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        internal void ResetLifecycle() { m_Awoken = false; }

        // Calls a Unity message (Awake, OnEnable, ...) declared at any access level; like Unity, an exception
        // thrown by it is logged, not passed on.
        internal static void SendMessageTo(object target, string message)
        {
            var type = target.GetType();
            MethodInfo m;
            lock (s_messages)
                if (!s_messages.TryGetValue((type, message), out m))
                {
                    for (var t = type; m == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
                        m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    s_messages[(type, message)] = m;
                }
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal void OnHierarchyActive(bool now)
        {
            if (now)
            {
                if (!m_Awoken) { m_Awoken = true; SendMessageTo(this, "Awake"); }
                if (Alive(this) && enabled && m_GameObject.activeInHierarchy) SendMessageTo(this, "OnEnable");
            }
            else if (m_Awoken && enabled) SendMessageTo(this, "OnDisable");
        }

        internal void OnDestroyed(bool wasActive)
        {
            if (m_Awoken)
            {
                if (wasActive && enabled) SendMessageTo(this, "OnDisable");
                SendMessageTo(this, "OnDestroy");
            }
        }
    }

    public class ScriptableObject : Object
    {
        // Like Unity: Awake and OnEnable run on creation.
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            MonoBehaviour.SendMessageTo(so, "Awake");
            MonoBehaviour.SendMessageTo(so, "OnEnable");
            return so;
        }
    }

    // ------------------------------------------------------------------ Transform
    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal List<Transform> m_Children = new List<Transform>();
        private Vector3 m_LocalPosition;
        private Quaternion m_LocalRotation = Quaternion.identity;
        private Vector3 m_LocalScale = Vector3.one;

        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value.normalized; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }

        public Transform parent => m_Parent;
        public int childCount => m_Children.Count;
        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count) throw new ArgumentOutOfRangeException(nameof(index), "Transform child out of bounds");
            return m_Children[index];
        }

        // World values. A parent's scale applies to its children's positions, as in Unity.
        public Vector3 position
        {
            get => m_Parent == null ? m_LocalPosition : m_Parent.localToWorldMatrix.MultiplyPoint3x4(m_LocalPosition);
            set => m_LocalPosition = m_Parent == null ? value : m_Parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }
        public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);
        public Vector3 forward => rotation * Vector3.forward;

        public Matrix4x4 localToWorldMatrix
        {
            get { var m = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale); return m_Parent == null ? m : m_Parent.localToWorldMatrix * m; }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, m_Parent)) return;
            for (var t = p; t != null; t = t.m_Parent)
                if (ReferenceEquals(t, this)) { Debug.LogError("Cannot make a transform a child of itself."); return; }
            bool wasActive = m_GameObject.activeInHierarchy;
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            m_Parent?.m_Children.Remove(this);
            m_Parent = p;
            p?.m_Children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                var ps = p == null ? Vector3.one : p.lossyScale;
                m_LocalScale = new Vector3(ps.x != 0f ? ws.x / ps.x : ws.x, ps.y != 0f ? ws.y / ps.y : ws.y, ps.z != 0f ? ws.z / ps.z : ws.z);
            }
            bool nowActive = m_GameObject.activeInHierarchy;
            if (nowActive != wasActive) m_GameObject.PropagateActive(nowActive);
        }
        public void SetSiblingIndex(int index)
        {
            if (m_Parent == null) return;
            var l = m_Parent.m_Children; l.Remove(this);
            l.Insert(Math.Clamp(index, 0, l.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        // Live enumeration by index, as Unity's.
        public IEnumerator GetEnumerator() { for (int i = 0; i < m_Children.Count; i++) yield return m_Children[i]; }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100f, 100f);

        // Lower-left corner relative to the lower-left anchor, upper-right relative to the upper-right one.
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }

        private RectTransform ParentRect => m_Parent as RectTransform;
        private bool IsRootCanvas => ParentRect == null && gameObject.GetComponent<Canvas>() != null;

        internal Vector2 Size
        {
            get
            {
                if (IsRootCanvas) { float s = Math.Max(1e-5f, gameObject.GetComponent<Canvas>().scaleFactor); return new Vector2(Screen.width / s, Screen.height / s); }
                var p = ParentRect;
                return p == null ? sizeDelta : sizeDelta + Vector2.Scale(p.Size, anchorMax - anchorMin);
            }
        }
        // The rect in local space, relative to the pivot.
        public Rect rect { get { var s = Size; return new Rect(-pivot.x * s.x, -pivot.y * s.y, s.x, s.y); } }

        // Position of the pivot in root-canvas units (origin bottom-left of the screen); rotation and scale of
        // the UI are not taken into account.
        internal Vector2 PivotInCanvas()
        {
            var p = ParentRect;
            if (p == null) return IsRootCanvas ? Vector2.Scale(Size, pivot) : (Vector2)position;
            var pr = p.rect; var pp = p.PivotInCanvas();
            var aMin = pp + pr.min + Vector2.Scale(pr.size, anchorMin);
            var aMax = pp + pr.min + Vector2.Scale(pr.size, anchorMax);
            return aMin + Vector2.Scale(aMax - aMin, pivot) + anchoredPosition;
        }
        internal float RootScale()
        {
            Transform t = this; while (t.parent is RectTransform pr) t = pr;
            return t.gameObject.GetComponent<Canvas>() is Canvas c ? c.scaleFactor : 1f;
        }
    }

    // Plain maths for an overlay canvas: the screen point in the rect's pivot space; always on the plane.
    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null) return false;
            float s = rect.RootScale(); if (s <= 0f) s = 1f;
            localPoint = screenPoint / s - rect.PivotInCanvas();
            return true;
        }
    }

    // ------------------------------------------------------------------ maths
    [Serializable]
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float this[int i] { get => i == 0 ? x : i == 1 ? y : throw new IndexOutOfRangeException(); set { if (i == 0) x = value; else if (i == 1) y = value; else throw new IndexOutOfRangeException(); } }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => (float)Math.Sqrt(x * x + y * y);
        public Vector2 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    }

    [Serializable]
    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public bool Equals(Vector3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is Vector3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    [Serializable]
    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }

        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static Quaternion Inverse(Quaternion q) { float n = Dot(q, q); return n > 0f ? new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n) : identity; }
        public Quaternion normalized { get { float n = (float)Math.Sqrt(Dot(this, this)); return n < Mathf.Epsilon ? identity : new Quaternion(x / n, y / n, z / n, w / n); } }

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            var n = axis.normalized; double h = angle * Mathf.Deg2Rad * 0.5; float s = (float)Math.Sin(h);
            return new Quaternion(n.x * s, n.y * s, n.z * s, (float)Math.Cos(h));
        }
        // Unity's order: z first, then x, then y (about the fixed axes).
        public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            if (forward.sqrMagnitude < 1e-12f) return identity; // Unity logs "viewing vector is zero"
            var f = forward.normalized;
            var r = Vector3.Cross(upwards, f);
            if (r.sqrMagnitude < 1e-12f) r = Vector3.Cross(Math.Abs(f.y) < 0.9f ? Vector3.up : Vector3.right, f);
            r = r.normalized;
            var u = Vector3.Cross(f, r);
            return FromAxes(r, u, f);
        }
        // Columns r, u, f of a rotation matrix to a quaternion.
        private static Quaternion FromAxes(Vector3 r, Vector3 u, Vector3 f)
        {
            float m00 = r.x, m01 = u.x, m02 = f.x, m10 = r.y, m11 = u.y, m12 = f.y, m20 = r.z, m21 = u.z, m22 = f.z;
            float tr = m00 + m11 + m22;
            if (tr > 0f) { float s = (float)Math.Sqrt(tr + 1f) * 2f; return new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s); }
            if (m00 > m11 && m00 > m22) { float s = (float)Math.Sqrt(1f + m00 - m11 - m22) * 2f; return new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s); }
            if (m11 > m22) { float s = (float)Math.Sqrt(1f + m11 - m00 - m22) * 2f; return new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s); }
            { float s = (float)Math.Sqrt(1f + m22 - m00 - m11) * 2f; return new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s); }
        }
    }

    [Serializable]
    public struct Matrix4x4
    {
        public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;
        public float this[int row, int col]
        {
            get => this[row + col * 4];
            set => this[row + col * 4] = value;
        }
        // Column-major index, as Unity's.
        public float this[int i]
        {
            get => i switch { 0 => m00, 1 => m10, 2 => m20, 3 => m30, 4 => m01, 5 => m11, 6 => m21, 7 => m31, 8 => m02, 9 => m12, 10 => m22, 11 => m32, 12 => m03, 13 => m13, 14 => m23, 15 => m33, _ => throw new IndexOutOfRangeException() };
            set { switch (i) { case 0: m00 = value; break; case 1: m10 = value; break; case 2: m20 = value; break; case 3: m30 = value; break; case 4: m01 = value; break; case 5: m11 = value; break; case 6: m21 = value; break; case 7: m31 = value; break; case 8: m02 = value; break; case 9: m12 = value; break; case 10: m22 = value; break; case 11: m32 = value; break; case 12: m03 = value; break; case 13: m13 = value; break; case 14: m23 = value; break; case 15: m33 = value; break; default: throw new IndexOutOfRangeException(); } }
        }
        public static Matrix4x4 zero => new Matrix4x4();

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            var r = q * Vector3.right; var u = q * Vector3.up; var f = q * Vector3.forward;
            return new Matrix4x4
            {
                m00 = r.x * s.x, m10 = r.y * s.x, m20 = r.z * s.x,
                m01 = u.x * s.y, m11 = u.y * s.y, m21 = u.z * s.y,
                m02 = f.x * s.z, m12 = f.y * s.z, m22 = f.z * s.z,
                m03 = pos.x, m13 = pos.y, m23 = pos.z, m33 = 1f
            };
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var m = new Matrix4x4();
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    m[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
            return m;
        }
        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            m00 * p.x + m01 * p.y + m02 * p.z + m03, m10 * p.x + m11 * p.y + m12 * p.z + m13, m20 * p.x + m21 * p.y + m22 * p.z + m23);

        // Gauss-Jordan with partial pivoting; a singular matrix gives zero, as Unity's.
        public Matrix4x4 inverse
        {
            get
            {
                var a = new double[4, 8];
                for (int r = 0; r < 4; r++) { for (int c = 0; c < 4; c++) a[r, c] = this[r, c]; a[r, r + 4] = 1; }
                for (int c = 0; c < 4; c++)
                {
                    int p = c;
                    for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                    if (Math.Abs(a[p, c]) < 1e-12) return zero;
                    if (p != c) for (int k = 0; k < 8; k++) (a[p, k], a[c, k]) = (a[c, k], a[p, k]);
                    double d = a[c, c];
                    for (int k = 0; k < 8; k++) a[c, k] /= d;
                    for (int r = 0; r < 4; r++)
                        if (r != c && a[r, c] != 0) { double f = a[r, c]; for (int k = 0; k < 8; k++) a[r, k] -= f * a[c, k]; }
                }
                var m = new Matrix4x4();
                for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) m[r, c] = (float)a[r, c + 4];
                return m;
            }
        }
    }

    [Serializable]
    public struct Rect
    {
        private float m_XMin, m_YMin, m_Width, m_Height;
        public Rect(float x, float y, float width, float height) { m_XMin = x; m_YMin = y; m_Width = width; m_Height = height; }
        public float x => m_XMin;
        public float y => m_YMin;
        public float width => m_Width;
        public float height => m_Height;
        public Vector2 size => new Vector2(m_Width, m_Height);
        public Vector2 min => new Vector2(xMin, yMin);
        public float xMin => m_XMin;
        public float yMin => m_YMin;
    }

    [Serializable]
    public struct Bounds
    {
        private Vector3 m_Center, m_Extents;
        public Bounds(Vector3 center, Vector3 size) { m_Center = center; m_Extents = size * 0.5f; }
        public Vector3 center => m_Center;
        public Vector3 extents => m_Extents;
        public Vector3 size => m_Extents * 2f;
        public Vector3 min => m_Center - m_Extents;
        public Vector3 max => m_Center + m_Extents;
        public void SetMinMax(Vector3 min, Vector3 max) { m_Extents = (max - min) * 0.5f; m_Center = min + m_Extents; }
        public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
    }

    [Serializable]
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static Color Lerp(Color x, Color y, float t) => LerpUnclamped(x, y, Mathf.Clamp01(t));
        public static Color LerpUnclamped(Color x, Color y, float t) => new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        public static Color operator *(Color x, float f) => new Color(x.r * f, x.g * f, x.b * f, x.a * f);
        public static implicit operator Color32(Color c) => new Color32(To8(c.r), To8(c.g), To8(c.b), To8(c.a));
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        private static byte To8(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);
    }

    [Serializable]
    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color32 Lerp(Color32 x, Color32 y, float t) => LerpUnclamped(x, y, Mathf.Clamp01(t));
        public static Color32 LerpUnclamped(Color32 x, Color32 y, float t) => new Color32(
            (byte)(x.r + (y.r - x.r) * t), (byte)(x.g + (y.g - x.g) * t), (byte)(x.b + (y.b - x.b) * t), (byte)(x.a + (y.a - x.a) * t));
    }

    public static class ColorUtility
    {
        // "#RRGGBB" (opaque).
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            // Only the "#RRGGBB" form is accepted here, whereas Unity also takes "#RGB", "#RGBA",
            // "#RRGGBBAA" and named colors such as "red".
            if (string.IsNullOrEmpty(htmlString) || htmlString[0] != '#') return false;
            string hex = htmlString.Substring(1);
            if (hex.Length != 6 || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            color = new Color32((byte)(v >> 16), (byte)(v >> 8), (byte)v, 0xff);
            return true;
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public static readonly float Epsilon = float.Epsilon;

        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        // Halves round to even, as in Unity (System.Math.Round underneath).
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static float Ceil(float f) => (float)Math.Ceiling(f);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Exp(float p) => (float)Math.Exp(p);
        public static float Sin(float f) => (float)Math.Sin(f);
    }

    // Real pseudo-random numbers from System.Random.
    public static class Random
    {
        private static System.Random s_rng = new System.Random();
        // [0, 1] with both ends included.
        public static float value => s_rng.Next(0, (1 << 24) + 1) / (float)(1 << 24);
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static Vector2 insideUnitCircle { get { Vector2 v; do v = new Vector2(value * 2f - 1f, value * 2f - 1f); while (v.sqrMagnitude > 1f); return v; } }
    }

    // Clocks moved only by the host (Time.Advance).
    public static class Time
    {
        private static double s_unscaled, s_real;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float unscaledTime => (float)s_unscaled;
        public static float realtimeSinceStartup => (float)s_real;

        /// <summary>Host-only: one frame of the given length.</summary>
        public static void Advance(float seconds)
        {
            if (seconds < 0f || float.IsNaN(seconds)) throw new ArgumentOutOfRangeException(nameof(seconds));
            unscaledDeltaTime = seconds;
            // deltaTime is the unscaled step with no time scale and no cap, whereas Unity
            // multiplies it by Time.timeScale and limits it to Time.maximumDeltaTime.
            deltaTime = seconds;
            s_unscaled += seconds; s_real += seconds;
        }
    }

    public static class Screen
    {
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }

    public enum LogType { Error = 0, Exception = 4 }

    public static class Debug
    {
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        private static void Write(LogType t, object message)
        {
            string s = message?.ToString() ?? "Null";
            // Written to standard error here, whereas Unity hands the message to its log handler,
            // which writes the player log and the editor console.
            Console.Error.WriteLine($"[Unity {t}] {s}");
        }
    }

    /// <summary>
    /// NameToLayer gives -1 even for Unity's built-in layer names such as Default and UI, which
    /// Unity resolves to their layer indices.
    /// </summary>
    public struct LayerMask
    {
        // No layers are named here: every name is unknown (-1).
        public static int NameToLayer(string layerName) => -1;
    }

    // ------------------------------------------------------------------ assets
    public sealed class Shader : Object
    {
        // No shader database: Find gives a shader of that name.
        public static Shader Find(string name) => string.IsNullOrEmpty(name) ? null : new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader;
        public int renderQueue = -1;
        internal static readonly Material Default = new Material(Shader.Find("Standard")) { name = "Default-Material" };

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            if ((object)source == null) return;
            shader = source.shader; renderQueue = source.renderQueue; name = source.name;
        }

        // Properties are not kept: nothing reads them back.
        public void SetInt(string n, int v) { }
    }

    public class Font : Object
    {
        public Material material;
        public Font() { material = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" }; }
        public Font(string name) : this() { this.name = name; }
    }

    public class Mesh : Object
    {
        public Bounds bounds;

        private static readonly Dictionary<PrimitiveType, Mesh> s_primitives = new Dictionary<PrimitiveType, Mesh>();
        internal static Mesh Primitive(PrimitiveType t)
        {
            if (s_primitives.TryGetValue(t, out var m)) return m;
            return s_primitives[t] = new Mesh { name = t.ToString(), bounds = new Bounds(Vector3.zero, Vector3.one) };
        }
    }

    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        protected int m_Width, m_Height;
        public virtual int width => m_Width;
        public virtual int height => m_Height;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
    }

    // Keeps its pixels (RGBA32: values rounded to 1/255 as the GPU format would).
    public class Texture2D : Texture
    {
        private Color[] m_Pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive.");
            m_Width = width; m_Height = height;
            m_Pixels = new Color[width * height];
        }
        private static Color Store(Color c) => (Color32)c;
        // Coordinates outside the texture clamp or repeat according to wrapMode.
        private int Wrap(int v, int n) => wrapMode == TextureWrapMode.Clamp ? Math.Clamp(v, 0, n - 1) : (v % n + n) % n;
        private int Index(int x, int y) => Wrap(y, m_Height) * m_Width + Wrap(x, m_Width);

        public void SetPixel(int x, int y, Color color) => m_Pixels[Index(x, y)] = Store(color);
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != m_Pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < colors.Length; i++) m_Pixels[i] = Store(colors[i]);
        }
        /// <summary>
        /// Nothing is uploaded by Apply here, whereas Unity copies the pixels to the GPU texture at
        /// this point.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
    }

    public sealed class Sprite : Object
    {
        // Only the name is kept: nothing reads a sprite's texture, rect or pivot back.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            if ((object)texture == null) throw new ArgumentNullException(nameof(texture));
            return new Sprite { name = texture.name };
        }
    }

    // ------------------------------------------------------------------ scene components (hold fields only)
    public enum LightType { Point = 2 }
    public enum LightShadows { None }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10f, intensity = 1f, spotAngle = 30f;
        public LightShadows shadows = LightShadows.None;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        private Material[] m_Shared = new Material[0];
        public Material[] sharedMaterials { get => (Material[])m_Shared.Clone(); set => m_Shared = value == null ? new Material[0] : (Material[])value.Clone(); }
        public Material sharedMaterial
        {
            get => m_Shared.Length > 0 ? m_Shared[0] : null;
            set { if (m_Shared.Length == 0) m_Shared = new Material[1]; m_Shared[0] = value; }
        }
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh; }
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public struct LOD
    {
        public Renderer[] renderers;
    }
    public class LODGroup : Component
    {
        // Nothing sets LODs here.
        public LOD[] GetLODs() => new LOD[0];
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
    }
    public class BoxCollider : Collider { public Vector3 center; public Vector3 size = Vector3.one; }
    public class SphereCollider : Collider { public Vector3 center; public float radius = 0.5f; }
    public class CapsuleCollider : Collider { public Vector3 center; public float radius = 0.5f; public float height = 2f; public int direction = 1; }
    public class MeshCollider : Collider { public Mesh sharedMesh; public bool convex; }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft }
    public enum TextAlignment { Left, Center }
    public enum FontStyle { Normal = 0, Italic = 2 }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text = "";
        public Font font;
        public int fontSize;
        public float characterSize = 1f;
        public TextAnchor anchor = TextAnchor.UpperLeft;
        public TextAlignment alignment = TextAlignment.Left;
        public Color color = Color.white;
    }

    public enum RenderMode { ScreenSpaceOverlay = 0 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera;
        public float scaleFactor = 1f;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true, blocksRaycasts = true;
    }

    public sealed class CanvasRenderer : Component { }

    public sealed class Camera : Behaviour { }

    // The keys a player would bind (the config reads a key by name), in Unity's numbering.
    public enum KeyCode
    {
        None = 0, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    // ------------------------------------------------------------------ JsonUtility
    // Unity's rules on top of System.Text.Json: public fields (and [SerializeField] private ones) that are not
    // [NonSerialized] or readonly, of primitive, enum, string, [Serializable] class/struct, array or List<T>
    // type; no properties, no dictionaries, no Object references. Null strings and lists are written as ""
    // and [], as Unity does.
    public static class JsonUtility
    {
        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        private static readonly JsonSerializerOptions s_compact = Make(false), s_pretty = Make(true);

        private static JsonSerializerOptions Make(bool pretty)
        {
            var o = new JsonSerializerOptions
            {
                IncludeFields = true, WriteIndented = pretty,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping, // text as written, like Unity
                NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
                TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { UnityRules } }
            };
            if (pretty) o.IndentSize = 4;
            return o;
        }

        private static void UnityRules(JsonTypeInfo ti)
        {
            if (ti.Kind != JsonTypeInfoKind.Object) return;
            ti.Properties.Clear();
            foreach (var f in Fields(ti.Type))
            {
                var field = f;
                var p = ti.CreateJsonPropertyInfo(field.FieldType, field.Name);
                p.Get = obj => field.GetValue(obj) ?? EmptyFor(field.FieldType);
                p.Set = (obj, v) => field.SetValue(obj, v);
                ti.Properties.Add(p);
            }
            if (!ti.Type.IsValueType && !ti.Type.IsAbstract && ti.Type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) == null)
                ti.CreateObject = () => RuntimeHelpers.GetUninitializedObject(ti.Type);
        }

        private static object EmptyFor(Type t)
        {
            if (t == typeof(string)) return "";
            if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(t);
            return null;
        }

        internal static FieldInfo[] Fields(Type type)
        {
            lock (s_fields)
            {
                if (s_fields.TryGetValue(type, out var cached)) return cached;
                var chain = new List<Type>();
                for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
                var list = new List<FieldInfo>();
                foreach (var t in chain)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if ((f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsInitOnly
                            && (f.Attributes & FieldAttributes.NotSerialized) == 0 && Serializable(f.FieldType, true))
                            list.Add(f);
                return s_fields[type] = list.ToArray();
            }
        }

        private static bool Serializable(Type t, bool allowCollection)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return t != typeof(IntPtr) && t != typeof(UIntPtr);
            if (typeof(Object).IsAssignableFrom(t) || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.IsArray) return allowCollection && t.GetArrayRank() == 1 && Serializable(t.GetElementType(), false);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return allowCollection && Serializable(t.GetGenericArguments()[0], false);
            if ((t.Namespace ?? "").StartsWith("System")) return false;
            return (t.Attributes & TypeAttributes.Serializable) != 0 && !t.IsAbstract;
        }

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            // A bare array, list or primitive is written as JSON here, whereas Unity's ToJson
            // handles only an object at the top level and gives "{}" for an array.
            return JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? s_pretty : s_compact);
        }
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try { return JsonSerializer.Deserialize(json, type, s_compact); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum CompareFunction { LessEqual = 4 }
    public enum ShadowCastingMode { On = 1 }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    // Runtime listeners only (no persistent, inspector-made ones). Invoke calls a snapshot of the listeners,
    // in the order they were added; an exception from a listener passes on.
    public abstract class UnityEventBase { }
    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> m_Calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_Calls.Add(call ?? throw new ArgumentNullException(nameof(call)));
        public void Invoke() { foreach (var c in m_Calls.ToArray()) c(); }
    }
    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> m_Calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => m_Calls.Add(call ?? throw new ArgumentNullException(nameof(call)));
        public void Invoke(T0 arg0) { foreach (var c in m_Calls.ToArray()) c(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    // Nothing sends events here: a handler's methods are only called directly.
    public interface IScrollHandler : IEventSystemHandler { }

    public abstract class UIBehaviour : MonoBehaviour { }

    public class BaseEventData { }

    public class PointerEventData : BaseEventData
    {
        public Vector2 scrollDelta;
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    [RequireComponent(typeof(RectTransform), typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
        // The nearest canvas up the hierarchy.
        public Canvas canvas => GetComponentInParent<Canvas>(true);
    }
    public abstract class MaskableGraphic : Graphic { }

    public class Text : MaskableGraphic
    {
        private string m_Text = "";
        public string text { get => m_Text; set => m_Text = value ?? ""; }
        public Font font;
        public int fontSize = 14;
        public FontStyle fontStyle = FontStyle.Normal;
        public TextAnchor alignment = TextAnchor.UpperLeft;
        public bool supportRichText = true;
        public HorizontalWrapMode horizontalOverflow = HorizontalWrapMode.Wrap;
        public VerticalWrapMode verticalOverflow = VerticalWrapMode.Truncate;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize = 10, resizeTextMaxSize = 40;
        public float lineSpacing = 1f;

        // No font rasteriser: a rough metric of 0.5 em per character and 1.15 em per line, rich-text tags
        // removed, wrapping at the rect width when horizontalOverflow is Wrap.
        private static readonly Regex s_tags = new Regex(@"</?(b|i|color|size|material|quad)(=[^>]*)?>", RegexOptions.Compiled);
        private string Plain => supportRichText ? s_tags.Replace(m_Text, "") : m_Text;
        private float CharW => fontSize * 0.5f;
        public float preferredWidth => Plain.Split('\n').Select(l => l.Length * CharW).DefaultIfEmpty(0f).Max();
        public float preferredHeight
        {
            get
            {
                float w = rectTransform != null ? rectTransform.rect.width : 0f;
                int lines = 0;
                foreach (var l in Plain.Split('\n'))
                    lines += horizontalOverflow == HorizontalWrapMode.Wrap && w > CharW ? Math.Max(1, (int)Math.Ceiling(l.Length * CharW / w)) : 1;
                return lines * fontSize * 1.15f * lineSpacing;
            }
        }
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
    }

    public struct ColorBlock
    {
        public Color highlightedColor;
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;
        /// <summary>
        /// Starts as default(ColorBlock) with every color clear, whereas Unity's Selectable starts
        /// with ColorBlock.defaultColorBlock.
        /// </summary>
        public ColorBlock colors;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard = 0, IntegerNumber = 2, DecimalNumber = 3 }
        public enum CharacterValidation { None, Integer, Decimal }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        private string m_Text = "";
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SubmitEvent onEndEdit = new SubmitEvent();
        public int characterLimit;
        public CharacterValidation characterValidation = CharacterValidation.None;
        public Text textComponent;
        public Graphic placeholder;
        public bool isFocused => false;   // nothing focuses a field here

        /// <summary>
        /// Write-only in this stub and it sets only characterValidation, whereas Unity's
        /// contentType can be read back and also sets the line type, input type and keyboard type.
        /// </summary>
        public ContentType contentType
        {
            set
            {
                characterValidation = value switch
                {
                    ContentType.IntegerNumber => CharacterValidation.Integer,
                    ContentType.DecimalNumber => CharacterValidation.Decimal,
                    _ => CharacterValidation.None
                };
            }
        }

        // Setting text cleans the value (single line, the validation of the content type, characterLimit)
        // and fires onValueChanged when it changes.
        public string text { get => m_Text; set => SetText(value); }
        private void SetText(string value)
        {
            value = Clean(value ?? "");
            if (value == m_Text) return;
            m_Text = value;
            if (textComponent != null) textComponent.text = value;
            if (placeholder != null) placeholder.enabled = value.Length == 0;
            onValueChanged.Invoke(m_Text);
        }
        private string Clean(string v)
        {
            v = v.Replace("\n", "").Replace("\r", "").Replace("\t", "");
            if (characterValidation != CharacterValidation.None)
            {
                var sb = new System.Text.StringBuilder();
                foreach (char ch in v) if (Accepts(sb.ToString(), ch)) sb.Append(ch);
                v = sb.ToString();
            }
            return characterLimit > 0 && v.Length > characterLimit ? v.Substring(0, characterLimit) : v;
        }
        private bool Accepts(string sofar, char ch)
        {
            switch (characterValidation)
            {
                case CharacterValidation.Integer: return char.IsDigit(ch) || (ch == '-' && sofar.Length == 0);
                case CharacterValidation.Decimal: return char.IsDigit(ch) || (ch == '-' && sofar.Length == 0) || (ch == '.' && !sofar.Contains('.'));
                default: return true;
            }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Elastic = 1, Clamped = 2 }

        public RectTransform content, viewport;
        public bool horizontal = true, vertical = true, inertia = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1f;

        // Normalised positions from the content rect against the viewport rect (0 = bottom/left edge shown).
        private RectTransform View => viewport != null ? viewport : transform as RectTransform;
        private float Hidden(int axis) => content.rect.size[axis] - View.rect.size[axis];
        private float Norm(int axis)
        {
            if (content == null) return 0f;
            float hidden = Hidden(axis);
            float viewMin = View.PivotInCanvas()[axis] + View.rect.min[axis], contentMin = content.PivotInCanvas()[axis] + content.rect.min[axis];
            if (hidden <= 0f) return viewMin > contentMin ? 1f : 0f;
            return (viewMin - contentMin) / hidden;
        }
        private void SetNorm(int axis, float v)
        {
            if (content == null) return;
            float hidden = Hidden(axis);
            if (hidden <= 0f) return;
            var p = content.anchoredPosition;
            p[axis] -= (v - Norm(axis)) * hidden;
            content.anchoredPosition = p;
        }
        /// <summary>
        /// Write-only in this stub, whereas Unity's verticalNormalizedPosition can also be read.
        /// </summary>
        public float verticalNormalizedPosition { set => SetNorm(1, value); }
    }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour { }

    public abstract class BaseMeshEffect : UIBehaviour { }
    public class Shadow : BaseMeshEffect
    {
        public Color effectColor = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance = new Vector2(1f, -1f);
    }
    public class Outline : Shadow { }
}
