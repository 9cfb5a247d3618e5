// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events,
// UnityEngine.Rendering), which cannot be had here. Written from what the plug-in and the other stand-ins
// call: objects, hierarchy, components and UI widgets hold their state and the maths is real, but nothing
// is drawn, simulated or heard (lights, materials, meshes, colliders and canvases only hold their fields).
//
// Single-threaded, no scene loop: Awake/OnEnable run when a component becomes active (AddComponent,
// SetActive, SetParent, Instantiate), OnDisable/OnDestroy on deactivation/destruction. Destroy is immediate
// (Destroy(obj, t) with t > 0 waits for Time.Advance). Start and Update are not called by the engine.
//
// Host-only members (not in Unity):
//   Time.Advance(float seconds)        one frame: sets deltaTime/unscaledDeltaTime, adds to time, unscaledTime
//                                      and realtimeSinceStartup, frameCount++; then runs due Invoke/
//                                      InvokeRepeating calls, resumes coroutines and does delayed Destroys.
//   MonoBehaviour.CallPendingStarts()  calls Start once on every awake, enabled, active MonoBehaviour that
//                                      has not had it yet (what Unity does before a script's first Update).
//   LayerMask.DefineLayer(int, string) names a layer (built in: Default, TransparentFX, Ignore Raycast,
//                                      Water, UI) so NameToLayer/LayerToName know it.
// Screen.SetResolution (real Unity API) sets Screen.width/height (default 1920 x 1080), which the root
// canvas rect and RectTransformUtility use.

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
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }

    // Honoured by AddComponent: the required components are added first.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }

    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    // ------------------------------------------------------------------ Object
    public class Object
    {
        private static int s_nextId;
        // Scene objects live until destroyed (strong list); other objects (textures, materials...) are
        // tracked weakly so FindObjectsOfType can see them without keeping them alive.
        internal static readonly List<GameObject> s_gameObjects = new List<GameObject>();
        private static readonly List<WeakReference<Object>> s_assets = new List<WeakReference<Object>>();
        private static int s_assetsPrune = 256;
        private static readonly List<(Object obj, double due)> s_pendingDestroy = new List<(Object, double)>();

        private int m_InstanceID;
        private string m_Name = "";
        internal bool m_Destroyed;
        public HideFlags hideFlags;

        public Object()
        {
            m_InstanceID = ++s_nextId;
            if (!(this is GameObject) && !(this is Component)) TrackAsset(this);
        }

        private static void TrackAsset(Object o)
        {
            s_assets.Add(new WeakReference<Object>(o));
            if (s_assets.Count <= s_assetsPrune) return;
            s_assets.RemoveAll(w => !w.TryGetTarget(out var t) || t.m_Destroyed);
            s_assetsPrune = Math.Max(256, s_assets.Count * 2);
        }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string v) => m_Name = v ?? "";
        public int GetInstanceID() => m_InstanceID;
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
        public static implicit operator bool(Object exists) => !Compare(exists, null);

        internal static bool Alive(Object o) => (object)o != null && !o.m_Destroyed;

        // ---- destruction
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        public static void Destroy(Object obj, float t)
        {
            if (t <= 0f) { DestroyImmediate(obj); return; }
            if (Alive(obj)) s_pendingDestroy.Add((obj, Time.timeAsDouble + t));
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!Alive(obj)) return;
            switch (obj)
            {
                case GameObject go: go.DestroyHierarchy(); break;
                case Transform _: Debug.LogError("Can't destroy Transform component of '" + obj.name + "'. Destroy the GameObject instead."); break;
                case Component c: c.DestroyComponent(); break;
                case ScriptableObject so:
                    MonoBehaviour.SendMessageTo(so, "OnDisable"); MonoBehaviour.SendMessageTo(so, "OnDestroy");
                    so.m_Destroyed = true; break;
                default: obj.m_Destroyed = true; break;
            }
        }
        internal static void RunPendingDestroys()
        {
            double now = Time.timeAsDouble;
            var due = s_pendingDestroy.Where(p => p.due <= now).ToList();
            s_pendingDestroy.RemoveAll(p => p.due <= now);
            foreach (var p in due) DestroyImmediate(p.obj);
        }
        public static void DontDestroyOnLoad(Object target) { } // one scene only

        // ---- finding
        public static T[] FindObjectsOfType<T>() where T : Object => FindAll(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindAll(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => FindAll(type, false).ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => FindAll(type, includeInactive).ToArray();
        public static T FindObjectOfType<T>() where T : Object => (T)FindAll(typeof(T), false).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindAll(typeof(T), includeInactive).FirstOrDefault();
        public static Object FindObjectOfType(Type type) => FindAll(type, false).FirstOrDefault();

        private static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            var result = new List<Object>();
            foreach (var go in s_gameObjects.ToArray())
            {
                if (!Alive(go) || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) result.Add(go);
                foreach (var c in go.m_Components) if (Alive(c) && type.IsInstanceOfType(c)) result.Add(c);
            }
            foreach (var w in s_assets.ToArray())
                if (w.TryGetTarget(out var o) && Alive(o) && type.IsInstanceOfType(o)) result.Add(o);
            return result;
        }

        // ---- instantiation
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, true, position, rotation);
        public static Object Instantiate(Object original) => Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Clone(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Clone(original, parent, true, position, rotation);

        private static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is Component comp)
            {
                var goClone = CloneGameObject(comp.gameObject, parent, worldStays, pos, rot);
                return goClone.m_Components[comp.gameObject.m_Components.IndexOf(comp)];
            }
            if (original is GameObject g) return CloneGameObject(g, parent, worldStays, pos, rot);
            var copy = original.CloneAsset();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        // Non-scene objects: a field copy (serialized data copied by value), fresh id. Material overrides.
        internal virtual Object CloneAsset()
        {
            var c = (Object)MemberwiseClone();
            c.m_InstanceID = ++s_nextId;
            c.m_Destroyed = false;
            TrackAsset(c);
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
                if (parent != null) t.SetParent(parent, false);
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
            return v;
        }
    }

    // ------------------------------------------------------------------ GameObject
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        private bool m_ActiveSelf = true;
        private int m_Layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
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

        public GameObject gameObject => this;
        public Transform transform => m_Transform;
        public int layer
        {
            get => m_Layer;
            set { if (value < 0 || value > 31) Debug.LogError("A game object can only be in one layer. The layer needs to be in the range [0...31]"); else m_Layer = value; }
        }
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => !m_Destroyed && m_ActiveSelf && (m_Transform.m_Parent == null || m_Transform.m_Parent.m_GameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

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
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = Mesh.Primitive(type); break;
            }
            return go;
        }

        public static GameObject Find(string name)
        {
            foreach (var go in s_gameObjects.ToArray())
                if (go.activeInHierarchy && go.name == name) return go;
            return null;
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
                foreach (var req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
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
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => m_Components.Where(Alive).OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => m_Components.Where(c => Alive(c) && type.IsInstanceOfType(c)).ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { var all = new List<T>(); Collect(this, includeInactive, all, true); return all.Count > 0 ? all[0] : default; }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var all = new List<T>(); Collect(this, includeInactive, all, false); return all.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); Collect(this, includeInactive, results, false); }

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

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = m_Transform; t != null; t = t.m_Parent)
                if (includeInactive || t.m_GameObject.activeInHierarchy) { var c = t.m_GameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var all = new List<T>();
            for (var t = m_Transform; t != null; t = t.m_Parent)
                if (includeInactive || t.m_GameObject.activeInHierarchy) all.AddRange(t.m_GameObject.GetComponents<T>());
            return all.ToArray();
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
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        internal override string GetName() => m_GameObject != null ? m_GameObject.name : "";
        internal override void SetName(string v) { if (m_GameObject != null) m_GameObject.name = v; }
        public bool CompareTag(string t) => m_GameObject.tag == t;

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => m_GameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentsInParent<T>(includeInactive);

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
        public bool isActiveAndEnabled => m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    // Custom instructions are enumerators that keep the coroutine waiting while keepWaiting is true.
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float m_Until;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; m_Until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < m_Until;
    }
    public sealed class WaitUntil : CustomYieldInstruction { private readonly Func<bool> m_P; public WaitUntil(Func<bool> predicate) { m_P = predicate; } public override bool keepWaiting => !m_P(); }
    public sealed class WaitWhile : CustomYieldInstruction { private readonly Func<bool> m_P; public WaitWhile(Func<bool> predicate) { m_P = predicate; } public override bool keepWaiting => m_P(); }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal IEnumerator m_Root;
        internal bool m_Done;
        internal double m_WaitUntil;
        internal Coroutine m_WaitFor;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken, m_Started;
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private sealed class Invocation { public MonoBehaviour Owner; public string Method; public double Due; public float Repeat; }
        private static readonly List<Invocation> s_invokes = new List<Invocation>();

        internal void ResetLifecycle() { m_Awoken = false; m_Started = false; }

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
            else if (m_Awoken && enabled) { SendMessageTo(this, "OnDisable"); StopAllCoroutines(); }
        }

        internal void OnDestroyed(bool wasActive)
        {
            if (m_Awoken)
            {
                if (wasActive && enabled) SendMessageTo(this, "OnDisable");
                SendMessageTo(this, "OnDestroy");
            }
            StopAllCoroutines();
            CancelInvoke();
        }

        /// <summary>Host-only: Start for every awake, enabled, active behaviour that has not had it.</summary>
        public static void CallPendingStarts()
        {
            foreach (var go in s_gameObjects.ToArray())
                foreach (var c in go.m_Components.ToArray())
                    if (c is MonoBehaviour mb && Alive(mb) && mb.m_Awoken && !mb.m_Started && mb.isActiveAndEnabled)
                    { mb.m_Started = true; SendMessageTo(mb, "Start"); }
        }

        // ---- Invoke
        public void Invoke(string methodName, float time) => s_invokes.Add(new Invocation { Owner = this, Method = methodName, Due = Time.timeAsDouble + time, Repeat = -1f });
        public void InvokeRepeating(string methodName, float time, float repeatRate) => s_invokes.Add(new Invocation { Owner = this, Method = methodName, Due = Time.timeAsDouble + time, Repeat = repeatRate });
        public void CancelInvoke() => s_invokes.RemoveAll(i => ReferenceEquals(i.Owner, this));
        public void CancelInvoke(string methodName) => s_invokes.RemoveAll(i => ReferenceEquals(i.Owner, this) && i.Method == methodName);
        public bool IsInvoking() => s_invokes.Any(i => ReferenceEquals(i.Owner, this));
        public bool IsInvoking(string methodName) => s_invokes.Any(i => ReferenceEquals(i.Owner, this) && i.Method == methodName);

        // ---- coroutines: the first step runs at once, the rest on Time.Advance.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine { m_Owner = this, m_Root = routine };
            co.m_Stack.Push(routine);
            Step(co);
            if (!co.m_Done) s_coroutines.Add(co);
            return co;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null && ReferenceEquals(routine.m_Owner, this)) routine.m_Done = true; }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in s_coroutines) if (ReferenceEquals(c.m_Owner, this) && c.m_Root == routine) c.m_Done = true; }
        public void StopAllCoroutines() { foreach (var c in s_coroutines) if (ReferenceEquals(c.m_Owner, this)) c.m_Done = true; }

        private static void Step(Coroutine co)
        {
            while (!co.m_Done)
            {
                var top = co.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.m_Done = true; return; }
                if (!moved)
                {
                    co.m_Stack.Pop();
                    if (co.m_Stack.Count == 0) co.m_Done = true;
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested: co.m_Stack.Push(nested); continue;
                    case WaitForSeconds w: co.m_WaitUntil = Time.timeAsDouble + w.m_Seconds; return;
                    case Coroutine other: co.m_WaitFor = other; return;
                    default: return; // null and anything else: next frame
                }
            }
        }

        internal static void RunFrame()
        {
            double now = Time.timeAsDouble;
            foreach (var inv in s_invokes.ToArray())
            {
                if (!s_invokes.Contains(inv)) continue;
                if (!Alive(inv.Owner)) { s_invokes.Remove(inv); continue; }
                if (inv.Due > now) continue;
                if (inv.Repeat > 0f) { while (inv.Due <= now) inv.Due += inv.Repeat; }
                else if (inv.Repeat == 0f) inv.Due = now;
                else s_invokes.Remove(inv);
                SendMessageTo(inv.Owner, inv.Method);
            }
            foreach (var co in s_coroutines.ToArray())
            {
                if (co.m_Done || !Alive(co.m_Owner) || !co.m_Owner.m_GameObject.activeInHierarchy) { co.m_Done = true; continue; }
                if (co.m_WaitFor != null && !co.m_WaitFor.m_Done) continue;
                if (co.m_WaitUntil > now) continue;
                co.m_WaitFor = null;
                Step(co);
            }
            s_coroutines.RemoveAll(c => c.m_Done);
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
        public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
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
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix
        {
            get { var m = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale); return m_Parent == null ? m : m_Parent.localToWorldMatrix * m; }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
        public void Translate(Vector3 translation) => localPosition += m_Parent == null ? rotation * translation : Quaternion.Inverse(m_Parent.rotation) * (rotation * translation);
        public void Rotate(Vector3 eulers) => localRotation = m_LocalRotation * Quaternion.Euler(eulers);
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void LookAt(Vector3 worldPosition) { var d = worldPosition - position; if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d); }
        public void LookAt(Transform target) => LookAt(target.position);

        public void SetParent(Transform p) => SetParent(p, true);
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
        public void DetachChildren() { foreach (var c in m_Children.ToArray()) c.SetParent(null, true); }

        // Find("a/b") goes down by name, inactive children included.
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                t = t.m_Children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.m_Parent) if (ReferenceEquals(t, p)) return true; return false; }
        public int GetSiblingIndex() => m_Parent == null ? 0 : m_Parent.m_Children.IndexOf(this);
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
        public enum Axis { Horizontal, Vertical }
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100f, 100f);

        public Vector3 anchoredPosition3D { get => new Vector3(anchoredPosition.x, anchoredPosition.y, localPosition.z); set { anchoredPosition = value; localPosition = new Vector3(localPosition.x, localPosition.y, value.z); } }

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
        private bool IsRootCanvas => ParentRect == null && gameObject.GetComponent<Canvas>() is Canvas c && c.renderMode != RenderMode.WorldSpace;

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

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var p = ParentRect; var ps = p == null ? Vector2.zero : p.Size;
            int i = (int)axis; var sd = sizeDelta;
            sd[i] = size - ps[i] * (anchorMax[i] - anchorMin[i]);
            sizeDelta = sd;
        }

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

        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect; var pp = PivotInCanvas();
            corners[0] = pp + r.min; corners[1] = pp + new Vector2(r.xMin, r.yMax); corners[2] = pp + r.max; corners[3] = pp + new Vector2(r.xMax, r.yMin);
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
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
            => ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var lp) && rect.rect.Contains(lp);
    }

    // ------------------------------------------------------------------ maths
    [Serializable]
    public struct Vector2 : IEquatable<Vector2>
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float this[int i] { get => i == 0 ? x : i == 1 ? y : throw new IndexOutOfRangeException(); set { if (i == 0) x = value; else if (i == 1) y = value; else throw new IndexOutOfRangeException(); } }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 up => new Vector2(0f, 1f);
        public static Vector2 down => new Vector2(0f, -1f);
        public static Vector2 left => new Vector2(-1f, 0f);
        public static Vector2 right => new Vector2(1f, 0f);
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => (float)Math.Sqrt(x * x + y * y);
        public Vector2 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public void Normalize() => this = normalized;
        public void Set(float newX, float newY) { x = newX; y = newY; }
        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) { t = Mathf.Clamp01(t); return new Vector2(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t); }
        public static Vector2 LerpUnclamped(Vector2 a, Vector2 b, float t) => new Vector2(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t);
        public static Vector2 MoveTowards(Vector2 current, Vector2 target, float maxDelta) { var d = target - current; float m = d.magnitude; return m <= maxDelta || m == 0f ? target : current + d / m * maxDelta; }
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 Min(Vector2 a, Vector2 b) => new Vector2(Math.Min(a.x, b.x), Math.Min(a.y, b.y));
        public static Vector2 Max(Vector2 a, Vector2 b) => new Vector2(Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        public static Vector2 ClampMagnitude(Vector2 v, float max) => v.sqrMagnitude > max * max ? v.normalized * max : v;
        public static float Angle(Vector2 from, Vector2 to) { float d = (float)Math.Sqrt(from.sqrMagnitude * to.sqrMagnitude); return d < 1e-15f ? 0f : (float)Math.Acos(Mathf.Clamp(Dot(from, to) / d, -1f, 1f)) * Mathf.Rad2Deg; }
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator *(float d, Vector2 a) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator *(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static Vector2 operator /(Vector2 a, Vector2 b) => new Vector2(a.x / b.x, a.y / b.y);
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public bool Equals(Vector2 o) => x == o.x && y == o.y;
        public override bool Equals(object o) => o is Vector2 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
    }

    [Serializable]
    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) { this.x = x; this.y = y; z = 0f; }
        public float this[int i] { get => i == 0 ? x : i == 1 ? y : i == 2 ? z : throw new IndexOutOfRangeException(); set { if (i == 0) x = value; else if (i == 1) y = value; else if (i == 2) z = value; else throw new IndexOutOfRangeException(); } }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 left => new Vector3(-1f, 0f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public void Normalize() => this = normalized;
        public void Set(float newX, float newY, float newZ) { x = newX; y = newY; z = newZ; }
        public static Vector3 Normalize(Vector3 v) => v.normalized;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float SqrMagnitude(Vector3 v) => v.sqrMagnitude;
        public static float Magnitude(Vector3 v) => v.magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => LerpUnclamped(a, b, Mathf.Clamp01(t));
        public static Vector3 LerpUnclamped(Vector3 a, Vector3 b, float t) => new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDelta) { var d = target - current; float m = d.magnitude; return m <= maxDelta || m == 0f ? target : current + d / m * maxDelta; }
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public void Scale(Vector3 s) { x *= s.x; y *= s.y; z *= s.z; }
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static Vector3 ClampMagnitude(Vector3 v, float max) => v.sqrMagnitude > max * max ? v.normalized * max : v;
        public static Vector3 Project(Vector3 v, Vector3 n) { float s = Dot(n, n); return s < Mathf.Epsilon ? zero : n * (Dot(v, n) / s); }
        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 planeNormal) => v - Project(v, planeNormal);
        public static Vector3 Reflect(Vector3 dir, Vector3 normal) => dir - 2f * Dot(normal, dir) * normal;
        public static float Angle(Vector3 from, Vector3 to) { float d = (float)Math.Sqrt(from.sqrMagnitude * to.sqrMagnitude); return d < 1e-15f ? 0f : (float)Math.Acos(Mathf.Clamp(Dot(from, to) / d, -1f, 1f)) * Mathf.Rad2Deg; }
        public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis) => Angle(from, to) * (Dot(axis, Cross(from, to)) >= 0f ? 1f : -1f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public bool Equals(Vector3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is Vector3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    [Serializable]
    public struct Vector2Int
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
        public static implicit operator Vector2(Vector2Int v) => new Vector2(v.x, v.y);
        public override string ToString() => $"({x}, {y})";
    }

    [Serializable]
    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static implicit operator Vector4(Vector3 v) => new Vector4(v.x, v.y, v.z, 0f);
        public static implicit operator Vector3(Vector4 v) => new Vector3(v.x, v.y, v.z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2}, {3:F2})", x, y, z, w);
    }

    [Serializable]
    public struct Quaternion : IEquatable<Quaternion>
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
        public static bool operator ==(Quaternion a, Quaternion b) => Dot(a, b) > 0.999999f;
        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);

        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static Quaternion Inverse(Quaternion q) { float n = Dot(q, q); return n > 0f ? new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n) : identity; }
        public Quaternion normalized { get { float n = (float)Math.Sqrt(Dot(this, this)); return n < Mathf.Epsilon ? identity : new Quaternion(x / n, y / n, z / n, w / n); } }
        public static Quaternion Normalize(Quaternion q) => q.normalized;
        public static float Angle(Quaternion a, Quaternion b) { float d = Math.Min(Math.Abs(Dot(a, b)), 1f); return d > 0.999999f ? 0f : 2f * (float)Math.Acos(d) * Mathf.Rad2Deg; }

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            var n = axis.normalized; double h = angle * Mathf.Deg2Rad * 0.5; float s = (float)Math.Sin(h);
            return new Quaternion(n.x * s, n.y * s, n.z * s, (float)Math.Cos(h));
        }
        // Unity's order: z first, then x, then y (about the fixed axes).
        public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);
        public Vector3 eulerAngles
        {
            get
            {
                // From the rotation matrix of Ry * Rx * Rz.
                float m12 = 2f * (y * z - w * x), m02 = 2f * (x * z + w * y), m22 = 1f - 2f * (x * x + y * y);
                float m10 = 2f * (x * y + w * z), m11 = 1f - 2f * (x * x + z * z), m00 = 1f - 2f * (y * y + z * z), m20 = 2f * (x * z - w * y);
                float sx = Mathf.Clamp(-m12, -1f, 1f);
                float ex = (float)Math.Asin(sx), ey, ez;
                if (Math.Abs(sx) < 0.99999f) { ey = (float)Math.Atan2(m02, m22); ez = (float)Math.Atan2(m10, m11); }
                else { ey = (float)Math.Atan2(-m20, m00); ez = 0f; }
                return new Vector3(Wrap360(ex * Mathf.Rad2Deg), Wrap360(ey * Mathf.Rad2Deg), Wrap360(ez * Mathf.Rad2Deg));
            }
            set => this = Euler(value);
        }
        private static float Wrap360(float a) { a %= 360f; return a < 0f ? a + 360f : a; }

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
        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            var a = from.normalized; var b = to.normalized; float d = Vector3.Dot(a, b);
            if (d > 0.999999f) return identity;
            if (d < -0.999999f) { var ax = Vector3.Cross(Vector3.right, a); if (ax.sqrMagnitude < 1e-6f) ax = Vector3.Cross(Vector3.up, a); return AngleAxis(180f, ax); }
            var c = Vector3.Cross(a, b);
            return new Quaternion(c.x, c.y, c.z, 1f + d).normalized;
        }
        public static Quaternion Lerp(Quaternion a, Quaternion b, float t) => LerpUnclamped(a, b, Mathf.Clamp01(t));
        public static Quaternion LerpUnclamped(Quaternion a, Quaternion b, float t)
        {
            if (Dot(a, b) < 0f) b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
            return new Quaternion(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t).normalized;
        }
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t); float d = Dot(a, b);
            if (d < 0f) { b = new Quaternion(-b.x, -b.y, -b.z, -b.w); d = -d; }
            if (d > 0.9995f) return LerpUnclamped(a, b, t);
            double th = Math.Acos(d), s = Math.Sin(th); float wa = (float)(Math.Sin((1 - t) * th) / s), wb = (float)(Math.Sin(t * th) / s);
            return new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb);
        }
        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
        {
            float a = Angle(from, to); return a == 0f ? to : Slerp(from, to, Math.Min(1f, maxDegreesDelta / a));
        }
        public bool Equals(Quaternion o) => x == o.x && y == o.y && z == o.z && w == o.w;
        public override bool Equals(object o) => o is Quaternion q && Equals(q);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F5}, {1:F5}, {2:F5}, {3:F5})", x, y, z, w);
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
        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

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
        public static Matrix4x4 Translate(Vector3 v) => TRS(v, Quaternion.identity, Vector3.one);
        public static Matrix4x4 Rotate(Quaternion q) => TRS(Vector3.zero, q, Vector3.one);
        public static Matrix4x4 Scale(Vector3 v) => TRS(Vector3.zero, Quaternion.identity, v);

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
        public Vector3 MultiplyPoint(Vector3 p)
        {
            var v = MultiplyPoint3x4(p); float w = m30 * p.x + m31 * p.y + m32 * p.z + m33;
            return w != 0f ? v / w : v;
        }
        public Vector3 MultiplyVector(Vector3 v) => new Vector3(m00 * v.x + m01 * v.y + m02 * v.z, m10 * v.x + m11 * v.y + m12 * v.z, m20 * v.x + m21 * v.y + m22 * v.z);
        public Vector3 GetPosition() => new Vector3(m03, m13, m23);
        public Matrix4x4 transpose { get { var m = new Matrix4x4(); for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) m[r, c] = this[c, r]; return m; } }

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
        public static Matrix4x4 Inverse(Matrix4x4 m) => m.inverse;
    }

    [Serializable]
    public struct Rect : IEquatable<Rect>
    {
        private float m_XMin, m_YMin, m_Width, m_Height;
        public Rect(float x, float y, float width, float height) { m_XMin = x; m_YMin = y; m_Width = width; m_Height = height; }
        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }
        public static Rect zero => new Rect(0f, 0f, 0f, 0f);
        public float x { get => m_XMin; set => m_XMin = value; }
        public float y { get => m_YMin; set => m_YMin = value; }
        public float width { get => m_Width; set => m_Width = value; }
        public float height { get => m_Height; set => m_Height = value; }
        public Vector2 position { get => new Vector2(m_XMin, m_YMin); set { m_XMin = value.x; m_YMin = value.y; } }
        public Vector2 size { get => new Vector2(m_Width, m_Height); set { m_Width = value.x; m_Height = value.y; } }
        public Vector2 center => new Vector2(m_XMin + m_Width / 2f, m_YMin + m_Height / 2f);
        public Vector2 min => new Vector2(xMin, yMin);
        public Vector2 max => new Vector2(xMax, yMax);
        public float xMin { get => m_XMin; set { float xm = xMax; m_XMin = value; m_Width = xm - m_XMin; } }
        public float yMin { get => m_YMin; set { float ym = yMax; m_YMin = value; m_Height = ym - m_YMin; } }
        public float xMax { get => m_XMin + m_Width; set => m_Width = value - m_XMin; }
        public float yMax { get => m_YMin + m_Height; set => m_Height = value - m_YMin; }
        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
        public bool Contains(Vector3 p) => Contains((Vector2)p);
        public bool Overlaps(Rect o) => o.xMax > xMin && o.xMin < xMax && o.yMax > yMin && o.yMin < yMax;
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);
        public static bool operator ==(Rect a, Rect b) => a.Equals(b);
        public static bool operator !=(Rect a, Rect b) => !a.Equals(b);
        public bool Equals(Rect o) => x == o.x && y == o.y && width == o.width && height == o.height;
        public override bool Equals(object o) => o is Rect r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(x, y, width, height);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", x, y, width, height);
    }

    [Serializable]
    public struct Bounds
    {
        private Vector3 m_Center, m_Extents;
        public Bounds(Vector3 center, Vector3 size) { m_Center = center; m_Extents = size * 0.5f; }
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 extents { get => m_Extents; set => m_Extents = value; }
        public Vector3 size { get => m_Extents * 2f; set => m_Extents = value * 0.5f; }
        public Vector3 min { get => m_Center - m_Extents; set => SetMinMax(value, max); }
        public Vector3 max { get => m_Center + m_Extents; set => SetMinMax(min, value); }
        public void SetMinMax(Vector3 min, Vector3 max) { m_Extents = (max - min) * 0.5f; m_Center = min + m_Extents; }
        public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
        public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
        public void Expand(float amount) => m_Extents += Vector3.one * (amount * 0.5f);
        public bool Contains(Vector3 p) => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
        public bool Intersects(Bounds b) => min.x <= b.max.x && max.x >= b.min.x && min.y <= b.max.y && max.y >= b.min.y && min.z <= b.max.z && max.z >= b.min.z;
        public override string ToString() => $"Center: {m_Center}, Extents: {m_Extents}";
    }

    [Serializable]
    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color red => new Color(1f, 0f, 0f, 1f);
        public static Color green => new Color(0f, 1f, 0f, 1f);
        public static Color blue => new Color(0f, 0f, 1f, 1f);
        public static Color yellow => new Color(1f, 0.92156863f, 0.015686275f, 1f);
        public static Color cyan => new Color(0f, 1f, 1f, 1f);
        public static Color magenta => new Color(1f, 0f, 1f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f, 1f);
        public static Color grey => gray;
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public float grayscale => 0.299f * r + 0.587f * g + 0.114f * b;
        public float maxColorComponent => Math.Max(r, Math.Max(g, b));
        public float this[int i] { get => i switch { 0 => r, 1 => g, 2 => b, 3 => a, _ => throw new IndexOutOfRangeException() }; set { switch (i) { case 0: r = value; break; case 1: g = value; break; case 2: b = value; break; case 3: a = value; break; default: throw new IndexOutOfRangeException(); } } }
        public static Color Lerp(Color x, Color y, float t) => LerpUnclamped(x, y, Mathf.Clamp01(t));
        public static Color LerpUnclamped(Color x, Color y, float t) => new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        public static Color operator +(Color x, Color y) => new Color(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a);
        public static Color operator -(Color x, Color y) => new Color(x.r - y.r, x.g - y.g, x.b - y.b, x.a - y.a);
        public static Color operator *(Color x, Color y) => new Color(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
        public static Color operator *(Color x, float f) => new Color(x.r * f, x.g * f, x.b * f, x.a * f);
        public static Color operator *(float f, Color x) => x * f;
        public static Color operator /(Color x, float f) => new Color(x.r / f, x.g / f, x.b / f, x.a / f);
        public static bool operator ==(Color x, Color y) { float dr = x.r - y.r, dg = x.g - y.g, db = x.b - y.b, da = x.a - y.a; return dr * dr + dg * dg + db * db + da * da < 9.99999944E-11f; }
        public static bool operator !=(Color x, Color y) => !(x == y);
        public static implicit operator Color32(Color c) => new Color32(To8(c.r), To8(c.g), To8(c.b), To8(c.a));
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a);
        public static implicit operator Color(Vector4 v) => new Color(v.x, v.y, v.z, v.w);
        private static byte To8(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);
        public static void RGBToHSV(Color c, out float H, out float S, out float V)
        {
            float max = Math.Max(c.r, Math.Max(c.g, c.b)), min = Math.Min(c.r, Math.Min(c.g, c.b)), d = max - min;
            V = max; S = max > 0f ? d / max : 0f;
            if (d <= 0f) { H = 0f; return; }
            float h = max == c.r ? (c.g - c.b) / d : max == c.g ? 2f + (c.b - c.r) / d : 4f + (c.r - c.g) / d;
            h /= 6f; H = h < 0f ? h + 1f : h;
        }
        public static Color HSVToRGB(float H, float S, float V)
        {
            float h = (H - (float)Math.Floor(H)) * 6f; int i = (int)Math.Floor(h); float f = h - i;
            float p = V * (1f - S), q = V * (1f - S * f), t = V * (1f - S * (1f - f));
            return (i % 6) switch { 0 => new Color(V, t, p), 1 => new Color(q, V, p), 2 => new Color(p, V, t), 3 => new Color(p, q, V), 4 => new Color(t, p, V), _ => new Color(V, p, q) };
        }
        public bool Equals(Color o) => r == o.r && g == o.g && b == o.b && a == o.a;
        public override bool Equals(object o) => o is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    [Serializable]
    public struct Color32 : IEquatable<Color32>
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color32 Lerp(Color32 x, Color32 y, float t) => LerpUnclamped(x, y, Mathf.Clamp01(t));
        public static Color32 LerpUnclamped(Color32 x, Color32 y, float t) => new Color32(
            (byte)(x.r + (y.r - x.r) * t), (byte)(x.g + (y.g - x.g) * t), (byte)(x.b + (y.b - x.b) * t), (byte)(x.a + (y.a - x.a) * t));
        public bool Equals(Color32 o) => r == o.r && g == o.g && b == o.b && a == o.a;
        public override bool Equals(object o) => o is Color32 c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
    }

    public static class ColorUtility
    {
        private static readonly Dictionary<string, string> s_names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["red"] = "ff0000", ["cyan"] = "00ffff", ["blue"] = "0000ff", ["darkblue"] = "0000a0", ["lightblue"] = "add8e6",
            ["purple"] = "800080", ["yellow"] = "ffff00", ["lime"] = "00ff00", ["fuchsia"] = "ff00ff", ["white"] = "ffffff",
            ["silver"] = "c0c0c0", ["grey"] = "808080", ["gray"] = "808080", ["black"] = "000000", ["orange"] = "ffa500",
            ["brown"] = "a52a2a", ["maroon"] = "800000", ["green"] = "008000", ["olive"] = "808000", ["navy"] = "000080",
            ["teal"] = "008080", ["aqua"] = "00ffff", ["magenta"] = "ff00ff",
        };
        // "#RGB", "#RGBA", "#RRGGBB", "#RRGGBBAA" or a colour name.
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            if (string.IsNullOrEmpty(htmlString)) return false;
            string hex;
            if (htmlString[0] == '#') hex = htmlString.Substring(1);
            else if (!s_names.TryGetValue(htmlString, out hex)) return false;
            if (hex.Length == 3 || hex.Length == 4) hex = string.Concat(hex.Select(ch => new string(ch, 2)));
            if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            if (hex.Length == 6) v = (v << 8) | 0xff;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
        public static string ToHtmlStringRGB(Color c) { Color32 k = c; return $"{k.r:X2}{k.g:X2}{k.b:X2}"; }
        public static string ToHtmlStringRGBA(Color c) { Color32 k = c; return $"{k.r:X2}{k.g:X2}{k.b:X2}{k.a:X2}"; }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Infinity = float.PositiveInfinity;
        public const float NegativeInfinity = float.NegativeInfinity;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public static readonly float Epsilon = float.Epsilon;

        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int i) => Math.Abs(i);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Min(params float[] v) => v.Length == 0 ? 0f : v.Min();
        public static int Min(params int[] v) => v.Length == 0 ? 0 : v.Min();
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Max(params float[] v) => v.Length == 0 ? 0f : v.Max();
        public static int Max(params int[] v) => v.Length == 0 ? 0 : v.Max();
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;
        public static float InverseLerp(float a, float b, float v) => a != b ? Clamp01((v - a) / (b - a)) : 0f;
        public static float SmoothStep(float from, float to, float t) { t = Clamp01(t); t = -2f * t * t * t + 3f * t * t; return to * t + from * (1f - t); }
        public static float MoveTowards(float current, float target, float maxDelta) => Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        public static float Repeat(float t, float length) => Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);
        public static float PingPong(float t, float length) { t = Repeat(t, length * 2f); return length - Math.Abs(t - length); }
        public static float DeltaAngle(float current, float target) { float d = Repeat(target - current, 360f); return d > 180f ? d - 360f : d; }
        public static float LerpAngle(float a, float b, float t) => a + DeltaAngle(a, b) * Clamp01(t);
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), Epsilon * 8f);
        // Halves round to even, as in Unity (System.Math.Round underneath).
        public static float Round(float f) => (float)Math.Round(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Floor(float f) => (float)Math.Floor(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static float Ceil(float f) => (float)Math.Ceiling(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Exp(float p) => (float)Math.Exp(p);
        public static float Log(float f) => (float)Math.Log(f);
        public static float Log(float f, float p) => (float)Math.Log(f, p);
        public static float Log10(float f) => (float)Math.Log10(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Tan(float f) => (float)Math.Tan(f);
        public static float Asin(float f) => (float)Math.Asin(f);
        public static float Acos(float f) => (float)Math.Acos(f);
        public static float Atan(float f) => (float)Math.Atan(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static bool IsPowerOfTwo(int v) => v > 0 && (v & (v - 1)) == 0;
        public static int NextPowerOfTwo(int v) { int p = 1; while (p < v) p <<= 1; return p; }
        public static float SmoothDamp(float current, float target, ref float currentVelocity, float smoothTime) => SmoothDamp(current, target, ref currentVelocity, smoothTime, Infinity, Time.deltaTime);
        // Critically damped spring (the usual closed-form approximation).
        public static float SmoothDamp(float current, float target, ref float currentVelocity, float smoothTime, float maxSpeed, float deltaTime)
        {
            smoothTime = Math.Max(0.0001f, smoothTime);
            float omega = 2f / smoothTime, x = omega * deltaTime, exp = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
            float change = current - target, original = target, maxChange = maxSpeed * smoothTime;
            change = Clamp(change, -maxChange, maxChange); target = current - change;
            float temp = (currentVelocity + omega * change) * deltaTime;
            currentVelocity = (currentVelocity - omega * temp) * exp;
            float output = target + (change + temp) * exp;
            if (original - current > 0f == output > original) { output = original; currentVelocity = (output - original) / deltaTime; }
            return output;
        }
    }

    // Real pseudo-random numbers from System.Random; InitState reseeds.
    public static class Random
    {
        private static System.Random s_rng = new System.Random();
        public static void InitState(int seed) => s_rng = new System.Random(seed);
        // [0, 1] with both ends included.
        public static float value => s_rng.Next(0, (1 << 24) + 1) / (float)(1 << 24);
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            return minInclusive < maxExclusive ? s_rng.Next(minInclusive, maxExclusive) : s_rng.Next(maxExclusive + 1, minInclusive + 1);
        }
        public static Vector2 insideUnitCircle { get { Vector2 v; do v = new Vector2(value * 2f - 1f, value * 2f - 1f); while (v.sqrMagnitude > 1f); return v; } }
        public static Vector3 insideUnitSphere { get { Vector3 v; do v = new Vector3(value * 2f - 1f, value * 2f - 1f, value * 2f - 1f); while (v.sqrMagnitude > 1f); return v; } }
        public static Vector3 onUnitSphere { get { Vector3 v; do v = insideUnitSphere; while (v.sqrMagnitude < 1e-6f); return v.normalized; } }
        public static Quaternion rotation => Quaternion.Euler(value * 360f, value * 360f, value * 360f);
        public static Color ColorHSV() => Color.HSVToRGB(value, value, value);
    }

    // Clocks moved only by the host (Time.Advance).
    public static class Time
    {
        private static double s_time, s_unscaled, s_real;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time => (float)s_time;
        public static double timeAsDouble => s_time;
        public static float unscaledTime => (float)s_unscaled;
        public static double unscaledTimeAsDouble => s_unscaled;
        public static float realtimeSinceStartup => (float)s_real;
        public static double realtimeSinceStartupAsDouble => s_real;
        public static float timeSinceLevelLoad => (float)s_time;
        public static float fixedTime => (float)s_time;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float smoothDeltaTime => deltaTime;

        /// <summary>Host-only: one frame of the given length; then due invokes, coroutines and delayed destroys run.</summary>
        public static void Advance(float seconds)
        {
            if (seconds < 0f || float.IsNaN(seconds)) throw new ArgumentOutOfRangeException(nameof(seconds));
            unscaledDeltaTime = seconds;
            deltaTime = seconds * timeScale;
            s_unscaled += seconds; s_real += seconds; s_time += deltaTime;
            frameCount++;
            MonoBehaviour.RunFrame();
            Object.RunPendingDestroys();
        }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; }
        public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = width; Screen.height = height; fullScreen = fullscreen; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static bool isPlaying => true;
        public static bool isBatchMode => true;
        internal static void Raise(string msg, string trace, LogType t) => logMessageReceived?.Invoke(msg, trace, t);
    }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception);
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message); }
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        private static void Write(LogType t, object message)
        {
            string s = message?.ToString() ?? "Null";
            (t == LogType.Log ? Console.Out : Console.Error).WriteLine($"[Unity {t}] {s}");
            Application.Raise(s, message is Exception e ? e.StackTrace ?? "" : "", t);
        }
    }

    public struct LayerMask
    {
        private static readonly string[] s_names = new string[32];
        static LayerMask() { s_names[0] = "Default"; s_names[1] = "TransparentFX"; s_names[2] = "Ignore Raycast"; s_names[4] = "Water"; s_names[5] = "UI"; }
        private int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
        public static int NameToLayer(string layerName) => Array.IndexOf(s_names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? "" : "";
        public static int GetMask(params string[] layerNames) { int m = 0; foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
        /// <summary>Host-only: gives layer a name (the game's project settings are not here).</summary>
        public static void DefineLayer(int layer, string layerName) => s_names[layer] = layerName;
    }

    // ------------------------------------------------------------------ assets
    public sealed class Shader : Object
    {
        // No shader database: Find gives a shader of that name.
        public static Shader Find(string name) => string.IsNullOrEmpty(name) ? null : new Shader { name = name };
        public static int PropertyToID(string name) => name.GetHashCode();
    }

    public class Material : Object
    {
        private Dictionary<string, object> m_Props = new Dictionary<string, object>();
        private HashSet<string> m_Keywords = new HashSet<string>();
        public Shader shader;
        public int renderQueue = -1;
        internal static readonly Material Default = new Material(Shader.Find("Standard")) { name = "Default-Material" };

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            if ((object)source == null) return;
            shader = source.shader; renderQueue = source.renderQueue; name = source.name;
            m_Props = new Dictionary<string, object>(source.m_Props);
            m_Keywords = new HashSet<string>(source.m_Keywords);
        }
        internal override Object CloneAsset() => new Material(this);

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(string n) => m_Props.ContainsKey(n);
        public void SetFloat(string n, float v) => m_Props[n] = v;
        public float GetFloat(string n) => m_Props.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public void SetInt(string n, int v) => m_Props[n] = (float)v;
        public int GetInt(string n) => (int)GetFloat(n);
        public void SetInteger(string n, int v) => SetInt(n, v);
        public int GetInteger(string n) => GetInt(n);
        public void SetColor(string n, Color v) => m_Props[n] = v;
        public Color GetColor(string n) => m_Props.TryGetValue(n, out var v) && v is Color c ? c : default;
        public void SetVector(string n, Vector4 v) => m_Props[n] = v;
        public Vector4 GetVector(string n) => m_Props.TryGetValue(n, out var v) && v is Vector4 c ? c : default;
        public void SetTexture(string n, Texture t) => m_Props[n] = t;
        public Texture GetTexture(string n) => m_Props.TryGetValue(n, out var v) ? v as Texture : null;
        public void EnableKeyword(string k) => m_Keywords.Add(k);
        public void DisableKeyword(string k) => m_Keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => m_Keywords.Contains(k);
    }

    public class Font : Object
    {
        public Material material;
        public Font() { material = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" }; }
        public Font(string name) : this() { this.name = name; }
        public bool dynamic => true;
        public int fontSize;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public int[] triangles = new int[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Bounds bounds;
        public int vertexCount => vertices.Length;
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals() { }
        public void Clear() { vertices = new Vector3[0]; triangles = new int[0]; normals = new Vector3[0]; uv = new Vector2[0]; bounds = new Bounds(); }

        private static readonly Dictionary<PrimitiveType, Mesh> s_primitives = new Dictionary<PrimitiveType, Mesh>();
        internal static Mesh Primitive(PrimitiveType t)
        {
            if (s_primitives.TryGetValue(t, out var m)) return m;
            var size = t switch
            {
                PrimitiveType.Capsule or PrimitiveType.Cylinder => new Vector3(1f, 2f, 1f),
                PrimitiveType.Plane => new Vector3(10f, 0f, 10f),
                PrimitiveType.Quad => new Vector3(1f, 1f, 0f),
                _ => Vector3.one
            };
            return s_primitives[t] = new Mesh { name = t.ToString(), bounds = new Bounds(Vector3.zero, size) };
        }
    }

    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63 }

    public class Texture : Object
    {
        protected int m_Width, m_Height;
        public virtual int width => m_Width;
        public virtual int height => m_Height;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
        public int anisoLevel = 1;
    }

    // Keeps its pixels; 8-bit formats store values rounded to 1/255 as the GPU format would.
    public class Texture2D : Texture
    {
        private Color[] m_Pixels;
        public TextureFormat format { get; private set; }
        public int mipmapCount { get; private set; }
        public bool isReadable => true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive.");
            m_Width = width; m_Height = height; format = textureFormat;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(width, height), 2)) : 1;
            m_Pixels = new Color[width * height];
        }
        private bool EightBit => format != TextureFormat.RHalf && format != TextureFormat.RGHalf && format != TextureFormat.RGBAHalf
                                 && format != TextureFormat.RFloat && format != TextureFormat.RGFloat && format != TextureFormat.RGBAFloat;
        private Color Store(Color c)
        {
            if (format == TextureFormat.RGB24 || format == TextureFormat.RGB565) c.a = 1f;
            return EightBit ? (Color)(Color32)c : c;
        }
        // Coordinates outside the texture clamp, repeat or mirror according to wrapMode.
        private int Wrap(int v, int n)
        {
            switch (wrapMode)
            {
                case TextureWrapMode.Clamp: return Math.Clamp(v, 0, n - 1);
                case TextureWrapMode.Mirror:
                case TextureWrapMode.MirrorOnce: { int p = (v % (2 * n) + 2 * n) % (2 * n); return p >= n ? 2 * n - 1 - p : p; }
                default: return (v % n + n) % n;
            }
        }
        private int Index(int x, int y) => Wrap(y, m_Height) * m_Width + Wrap(x, m_Width);

        public void SetPixel(int x, int y, Color color) => m_Pixels[Index(x, y)] = Store(color);
        public Color GetPixel(int x, int y) => m_Pixels[Index(x, y)];
        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * m_Width - 0.5f, fy = v * m_Height - 0.5f; int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy); float tx = fx - x0, ty = fy - y0;
            return Color.LerpUnclamped(Color.LerpUnclamped(GetPixel(x0, y0), GetPixel(x0 + 1, y0), tx), Color.LerpUnclamped(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), tx), ty);
        }
        public Color[] GetPixels() => (Color[])m_Pixels.Clone();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = GetPixel(x + i, y + j);
            return r;
        }
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != m_Pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < colors.Length; i++) m_Pixels[i] = Store(colors[i]);
        }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public Color32[] GetPixels32() => m_Pixels.Select(c => (Color32)c).ToArray();
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != m_Pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < colors.Length; i++) m_Pixels[i] = Store(colors[i]);
        }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        public bool Reinitialize(int width, int height) { m_Width = width; m_Height = height; m_Pixels = new Color[width * height]; return true; }
        public bool Resize(int width, int height) => Reinitialize(width, height);
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; } // in pixels, as Unity's
        public float pixelsPerUnit { get; private set; }
        public Bounds bounds => new Bounds(new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0f), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));
        // pivot is given normalised (0..1 of the rect).
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if ((object)texture == null) throw new ArgumentNullException(nameof(texture));
            return new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit, name = texture.name };
        }
    }

    // ------------------------------------------------------------------ scene components (hold fields only)
    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10f, intensity = 1f, spotAngle = 30f, shadowStrength = 1f, bounceIntensity = 1f;
        public LightShadows shadows = LightShadows.None;
        public LightRenderMode renderMode;
        public int cullingMask = -1;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        private Material[] m_Shared = new Material[0];
        private bool m_Instanced;
        public Material[] sharedMaterials { get => (Material[])m_Shared.Clone(); set { m_Shared = value == null ? new Material[0] : (Material[])value.Clone(); m_Instanced = false; } }
        public Material sharedMaterial
        {
            get => m_Shared.Length > 0 ? m_Shared[0] : null;
            set { if (m_Shared.Length == 0) m_Shared = new Material[1]; m_Shared[0] = value; m_Instanced = false; }
        }
        // Like Unity, the first use of material(s) gives this renderer its own copies.
        public Material[] materials
        {
            get { Instance(); return (Material[])m_Shared.Clone(); }
            set { sharedMaterials = value; m_Instanced = true; }
        }
        public Material material { get { Instance(); return sharedMaterial; } set { sharedMaterial = value; m_Instanced = true; } }
        private void Instance()
        {
            if (m_Instanced) return;
            m_Shared = m_Shared.Select(m => (object)m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
            m_Instanced = true;
        }
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
        public int sortingOrder;
        public bool isVisible => false;
        public Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                var mesh = this is SkinnedMeshRenderer s ? s.sharedMesh : mf != null ? mf.sharedMesh : null;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                var m = transform.localToWorldMatrix; var lb = mesh.bounds; Bounds b = default; bool first = true;
                for (int i = 0; i < 8; i++)
                {
                    var p = m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    if (first) { b = new Bounds(p, Vector3.zero); first = false; } else b.Encapsulate(p);
                }
                return b;
            }
        }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh; public Transform[] bones = new Transform[0]; public Transform rootBone; }
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; fadeTransitionWidth = 0f; }
    }
    public class LODGroup : Component
    {
        private LOD[] m_LODs = new LOD[0];
        public bool enabled = true;
        public int lodCount => m_LODs.Length;
        public LOD[] GetLODs() => (LOD[])m_LODs.Clone();
        public void SetLODs(LOD[] lods) => m_LODs = lods == null ? new LOD[0] : (LOD[])lods.Clone();
        public void RecalculateBounds() { }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }
    public class BoxCollider : Collider { public Vector3 center; public Vector3 size = Vector3.one; }
    public class SphereCollider : Collider { public Vector3 center; public float radius = 0.5f; }
    public class CapsuleCollider : Collider { public Vector3 center; public float radius = 0.5f; public float height = 2f; public int direction = 1; }
    public class MeshCollider : Collider { public Mesh sharedMesh; public bool convex; }

    public enum ForceMode { Force, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    // No physics: a body only holds its values.
    public class Rigidbody : Component
    {
        public Vector3 velocity, angularVelocity;
        public float mass = 1f, drag, angularDrag = 0.05f;
        public bool useGravity = true, isKinematic;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void MovePosition(Vector3 p) => position = p;
        public void MoveRotation(Quaternion r) => rotation = r;
        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        public void AddForce(Vector3 force, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Impulse: velocity += force / mass; break;
                case ForceMode.VelocityChange: velocity += force; break;
                case ForceMode.Acceleration: velocity += force * Time.fixedDeltaTime; break;
                default: velocity += force / mass * Time.fixedDeltaTime; break;
            }
        }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text = "";
        public Font font;
        public int fontSize;
        public float characterSize = 1f, lineSpacing = 1f, offsetZ;
        public TextAnchor anchor = TextAnchor.UpperLeft;
        public TextAlignment alignment = TextAlignment.Left;
        public FontStyle fontStyle;
        public bool richText = true;
        public Color color = Color.white;
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera;
        public float scaleFactor = 1f, planeDistance = 100f;
        public int sortingOrder;
        public bool overrideSorting, pixelPerfect;
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;
        public Canvas rootCanvas { get { Canvas r = this; for (var t = transform.parent; t != null; t = t.parent) if (t.GetComponent<Canvas>() is Canvas c) r = c; return r; } }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true, blocksRaycasts = true, ignoreParentGroups;
    }

    public sealed class CanvasRenderer : Component
    {
        public bool cull;
        private Color m_Color = Color.white;
        public void SetColor(Color c) => m_Color = c;
        public Color GetColor() => m_Color;
        public void SetAlpha(float a) => m_Color.a = a;
        public float GetAlpha() => m_Color.a;
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, orthographicSize = 5f, depth;
        public bool orthographic;
        public int cullingMask = -1;
        public Color backgroundColor = Color.black;
        // The first enabled, active camera tagged "MainCamera".
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312,
        AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5,
        JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9,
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
            return JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? s_pretty : s_compact);
        }
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try { return JsonSerializer.Deserialize(json, type, s_compact); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }
        // Fields named in the JSON are overwritten; nested [Serializable] objects are overwritten in place.
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json) || objectToOverwrite == null) return;
            try
            {
                using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true });
                Overwrite(doc.RootElement, objectToOverwrite);
            }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }
        private static void Overwrite(JsonElement e, object target)
        {
            if (e.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
            var fields = Fields(target.GetType());
            foreach (var prop in e.EnumerateObject())
            {
                var f = fields.FirstOrDefault(x => x.Name == prop.Name);
                if (f == null) continue;
                var cur = f.GetValue(target);
                bool nested = cur != null && prop.Value.ValueKind == JsonValueKind.Object && !f.FieldType.IsArray
                              && !(f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(List<>));
                if (nested) { Overwrite(prop.Value, cur); if (f.FieldType.IsValueType) f.SetValue(target, cur); }
                else f.SetValue(target, prop.Value.Deserialize(f.FieldType, s_compact));
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    // Runtime listeners only (no persistent, inspector-made ones). Invoke calls a snapshot of the listeners,
    // in the order they were added; an exception from a listener passes on.
    public abstract class UnityEventBase
    {
        public int GetPersistentEventCount() => 0;
        public abstract void RemoveAllListeners();
        internal abstract int ListenerCount { get; }
    }
    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> m_Calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_Calls.Add(call ?? throw new ArgumentNullException(nameof(call)));
        public void RemoveListener(UnityAction call) => m_Calls.Remove(call);
        public override void RemoveAllListeners() => m_Calls.Clear();
        internal override int ListenerCount => m_Calls.Count;
        public void Invoke() { foreach (var c in m_Calls.ToArray()) c(); }
    }
    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> m_Calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => m_Calls.Add(call ?? throw new ArgumentNullException(nameof(call)));
        public void RemoveListener(UnityAction<T0> call) => m_Calls.Remove(call);
        public override void RemoveAllListeners() => m_Calls.Clear();
        internal override int ListenerCount => m_Calls.Count;
        public void Invoke(T0 arg0) { foreach (var c in m_Calls.ToArray()) c(arg0); }
    }
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        private readonly List<UnityAction<T0, T1>> m_Calls = new List<UnityAction<T0, T1>>();
        public void AddListener(UnityAction<T0, T1> call) => m_Calls.Add(call ?? throw new ArgumentNullException(nameof(call)));
        public void RemoveListener(UnityAction<T0, T1> call) => m_Calls.Remove(call);
        public override void RemoveAllListeners() => m_Calls.Clear();
        internal override int ListenerCount => m_Calls.Count;
        public void Invoke(T0 arg0, T1 arg1) { foreach (var c in m_Calls.ToArray()) c(arg0, arg1); }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }

    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
        public bool used { get; private set; }
        public void Use() => used = true;
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position, delta, scrollDelta, pressPosition;
        public InputButton button;
        public int clickCount;
        public GameObject pointerEnter, pointerPress;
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
        public Material material;
        public RectTransform rectTransform => transform as RectTransform;
        // The nearest canvas up the hierarchy.
        public Canvas canvas => GetComponentInParent<Canvas>(true);
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();
        public virtual Texture mainTexture => null;
        public void SetAllDirty() { }
        public void SetVerticesDirty() { }
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => color = new Color(color.r, color.g, color.b, alpha);
    }
    public abstract class MaskableGraphic : Graphic { public bool maskable = true; }

    public class Text : MaskableGraphic
    {
        private string m_Text = "";
        public string text { get => m_Text; set => m_Text = value ?? ""; }
        public Font font;
        public int fontSize = 14;
        public FontStyle fontStyle = FontStyle.Normal;
        public TextAnchor alignment = TextAnchor.UpperLeft;
        public bool supportRichText = true, alignByGeometry;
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
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public Sprite sprite, overrideSprite;
        public Type type = Type.Simple;
        public FillMethod fillMethod = FillMethod.Radial360;
        public float fillAmount = 1f;
        public bool preserveAspect, fillCenter = true, fillClockwise = true;
        public int fillOrigin;
        public override Texture mainTexture => sprite != null ? sprite.texture : null;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
        public override Texture mainTexture => texture;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color(1f, 1f, 1f, 1f), highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            pressedColor = new Color(0.78431374f, 0.78431374f, 0.78431374f, 1f), selectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            disabledColor = new Color(0.78431374f, 0.78431374f, 0.78431374f, 0.5019608f), colorMultiplier = 1f, fadeDuration = 0.1f
        };
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;
        public ColorBlock colors = ColorBlock.defaultColorBlock;
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
        // Interactable also needs every CanvasGroup above to allow it.
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            for (var t = transform; t != null; t = t.parent)
            {
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (g.enabled && !g.interactable) return false;
                    if (g.enabled && g.ignoreParentGroups) return true;
                }
            }
            return true;
        }
        public virtual void Select() => EventSystem.current?.SetSelectedGameObject(gameObject);
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        // A left click on an active, interactable button fires onClick (onClick.Invoke() fires it directly).
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left) return;
            if (IsActive() && IsInteractable()) onClick.Invoke();
        }
        public virtual void OnSubmit(BaseEventData eventData) { if (IsActive() && IsInteractable()) onClick.Invoke(); }
    }

    public class InputField : Selectable, ISubmitHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public enum InputType { Standard, AutoCorrect, Password }
        public enum CharacterValidation { None, Integer, Decimal, Alphanumeric, Name, EmailAddress }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        public class EndEditEvent : UnityEvent<string> { }

        private string m_Text = "";
        private ContentType m_ContentType = ContentType.Standard;
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SubmitEvent onEndEdit = new SubmitEvent();
        public SubmitEvent onSubmit = new SubmitEvent();
        public int characterLimit;
        public LineType lineType = LineType.SingleLine;
        public InputType inputType = InputType.Standard;
        public CharacterValidation characterValidation = CharacterValidation.None;
        public bool readOnly;
        public Text textComponent;
        public Graphic placeholder;
        public Color caretColor = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f), selectionColor = new Color(168f / 255f, 206f / 255f, 1f, 192f / 255f);
        public bool isFocused { get; private set; }
        public bool multiLine => lineType != LineType.SingleLine;

        public ContentType contentType
        {
            get => m_ContentType;
            set
            {
                m_ContentType = value;
                characterValidation = value switch
                {
                    ContentType.IntegerNumber or ContentType.Pin => CharacterValidation.Integer,
                    ContentType.DecimalNumber => CharacterValidation.Decimal,
                    ContentType.Alphanumeric => CharacterValidation.Alphanumeric,
                    ContentType.Name => CharacterValidation.Name,
                    ContentType.EmailAddress => CharacterValidation.EmailAddress,
                    ContentType.Custom => characterValidation,
                    _ => CharacterValidation.None
                };
                if (value != ContentType.Custom && value != ContentType.Standard && value != ContentType.Autocorrected && value != ContentType.Password) lineType = LineType.SingleLine;
                inputType = value == ContentType.Password || value == ContentType.Pin ? InputType.Password : InputType.Standard;
            }
        }

        // Setting text cleans the value (single line, the validation of the content type, characterLimit)
        // and fires onValueChanged when it changes.
        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);
        private void SetText(string value, bool notify)
        {
            value = Clean(value ?? "");
            if (value == m_Text) return;
            m_Text = value;
            if (textComponent != null) textComponent.text = inputType == InputType.Password ? new string('*', value.Length) : value;
            if (placeholder != null) placeholder.enabled = value.Length == 0;
            if (notify) onValueChanged.Invoke(m_Text);
        }
        private string Clean(string v)
        {
            if (lineType == LineType.SingleLine) v = v.Replace("\n", "").Replace("\r", "").Replace("\t", "");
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
                case CharacterValidation.Alphanumeric: return char.IsLetterOrDigit(ch);
                case CharacterValidation.Name: return char.IsLetter(ch) || ch == ' ' || ch == '\'' || ch == '-';
                case CharacterValidation.EmailAddress: return char.IsLetterOrDigit(ch) || "@.!#$%&'*+-/=?^_`{|}~".IndexOf(ch) >= 0;
                default: return true;
            }
        }

        public void ActivateInputField() { if (IsActive() && IsInteractable()) isFocused = true; }
        public void DeactivateInputField() => isFocused = false;
        public virtual void OnSubmit(BaseEventData eventData) { if (IsActive() && IsInteractable()) onSubmit.Invoke(m_Text); }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        public RectTransform content, viewport;
        public bool horizontal = true, vertical = true, inertia = true;
        public MovementType movementType = MovementType.Elastic;
        public float elasticity = 0.1f, decelerationRate = 0.135f, scrollSensitivity = 1f;
        public Vector2 velocity;
        public ScrollRectEvent onValueChanged = new ScrollRectEvent();
        public void StopMovement() => velocity = Vector2.zero;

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
            onValueChanged.Invoke(normalizedPosition);
        }
        public float horizontalNormalizedPosition { get => Norm(0); set => SetNorm(0, value); }
        public float verticalNormalizedPosition { get => Norm(1); set => SetNorm(1, value); }
        public Vector2 normalizedPosition { get => new Vector2(Norm(0), Norm(1)); set { SetNorm(0, value.x); SetNorm(1, value.y); } }

        // Wheel up shows content further up; Clamped keeps the content inside the viewport.
        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || content == null) return;
            var d = data.scrollDelta;
            if (vertical && !horizontal && Math.Abs(d.x) > Math.Abs(d.y)) d.y = d.x;
            if (horizontal && !vertical && Math.Abs(d.y) > Math.Abs(d.x)) d.x = d.y;
            var p = content.anchoredPosition;
            if (horizontal) p.x += d.x * scrollSensitivity;
            if (vertical) p.y -= d.y * scrollSensitivity;
            content.anchoredPosition = p;
            if (movementType == MovementType.Clamped)
                for (int axis = 0; axis < 2; axis++)
                {
                    float n = Norm(axis), hidden = Hidden(axis);
                    if (hidden > 0f && (n < 0f || n > 1f)) SetNorm(axis, Mathf.Clamp01(n));
                }
            onValueChanged.Invoke(normalizedPosition);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour { public Vector4 padding; public Vector2Int softness; }

    public abstract class BaseMeshEffect : UIBehaviour { protected Graphic graphic => GetComponent<Graphic>(); }
    public class Shadow : BaseMeshEffect
    {
        public Color effectColor = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance = new Vector2(1f, -1f);
        public bool useGraphicAlpha = true;
    }
    public class Outline : Shadow { }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout;
        public float minWidth = -1f, minHeight = -1f, preferredWidth = -1f, preferredHeight = -1f, flexibleWidth = -1f, flexibleHeight = -1f;
        public int layoutPriority = 1;
    }
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit, verticalFit;
    }
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public float scaleFactor = 1f, matchWidthOrHeight;
    }
    public class GraphicRaycaster : UIBehaviour { public bool ignoreReversedGraphics = true; }
}
