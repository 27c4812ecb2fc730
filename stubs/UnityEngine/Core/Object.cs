// Stand-in for UnityEngine.Object, ScriptableObject, HideFlags and the Find/Instantiate/Destroy statics
// (the host game's engine, not rebuilt: only what the mod and the stand-in game call).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        static int s_NextInstanceId;
        // Loaded objects that are neither GameObjects nor Components (assets such as ScriptableObjects,
        // textures, fonts). Weak, so unreferenced runtime assets can be collected.
        internal static readonly ConditionalWeakTable<Object, object> s_LooseObjects = new ConditionalWeakTable<Object, object>();

        int m_InstanceID;
        internal bool m_Destroyed;
        string m_Name = "";

        public Object()
        {
            m_InstanceID = ++s_NextInstanceId;
            if (!(this is GameObject) && !(this is Component)) s_LooseObjects.Add(this, null);
        }

        public virtual string name { get => m_Name; set => m_Name = value; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;

        public override string ToString() => $"{name} ({GetType().FullName})";
        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_Destroyed;

        static bool IsNull(Object o) => o is null || o.m_Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object exists) => !IsNull(exists);

        // ---- Destroy ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            EngineLoop.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        /// <summary>
        /// allowDestroyingAssets is ignored in this stub, which destroys prefab assets and loose
        /// assets like any other object, unlike Unity, which refuses to destroy an asset unless the
        /// argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            EngineLoop.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (IsNull(go)) return;
            if (go.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            go.m_SceneHandle = SceneManagement.SceneManager.DontDestroyOnLoadHandle;
        }

        // ---- Find ----

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var result = new List<T>();
            Collect(typeof(T), findObjectsInactive == FindObjectsInactive.Include, false, o => result.Add((T)o), false);
            if (sortMode == FindObjectsSortMode.InstanceID) result.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return result.ToArray();
        }

        public static T FindFirstObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);

        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            T found = null;
            Collect(typeof(T), findObjectsInactive == FindObjectsInactive.Include, false, o => found = (T)o, true);
            return found;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            FindObjectsByType<T>(includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude, FindObjectsSortMode.None);

        // Walks loaded objects of a type. Scene queries skip prefab assets, objects flagged DontSave and
        // (unless includeInactive) objects inactive in the hierarchy; includeAssets is the
        // Resources.FindObjectsOfTypeAll view.
        internal static void Collect(Type type, bool includeInactive, bool includeAssets, Action<Object> add, bool firstOnly)
        {
            bool wantGo = type.IsAssignableFrom(typeof(GameObject));
            bool wantComp = typeof(Component).IsAssignableFrom(type) || type.IsAssignableFrom(typeof(Component));
            foreach (var go in EngineLoop.AllGameObjects())
            {
                if (!includeAssets && go.IsAsset) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (wantGo && (includeAssets || (go.hideFlags & HideFlags.DontSave) == 0))
                {
                    add(go);
                    if (firstOnly) return;
                }
                if (!wantComp) continue;
                foreach (var c in go.m_Components)
                {
                    if (c.m_Destroyed || !type.IsInstanceOfType(c)) continue;
                    if (!includeAssets && (c.hideFlags & HideFlags.DontSave) != 0) continue;
                    add(c);
                    if (firstOnly) return;
                }
            }
            if (typeof(GameObject).IsAssignableFrom(type) || typeof(Component).IsAssignableFrom(type)) return;
            var loose = new List<Object>();
            foreach (var kv in s_LooseObjects)
                if (!kv.Key.m_Destroyed && type.IsInstanceOfType(kv.Key) && (includeAssets || (kv.Key.hideFlags & HideFlags.DontSave) == 0))
                    loose.Add(kv.Key);
            loose.Sort((a, b) => a.m_InstanceID.CompareTo(b.m_InstanceID));
            foreach (var o in loose)
            {
                add(o);
                if (firstOnly) return;
            }
        }

        // ---- Instantiate ----

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object =>
            (T)CloneObject(original, parent, false, null, null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)CloneObject(original, parent, worldPositionStays, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)CloneObject(original, null, true, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)CloneObject(original, parent, true, position, rotation);

        static Object CloneObject(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                Type type = original.GetType();
                Object copy;
                if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                    copy = (Object)Activator.CreateInstance(type, true);
                else
                {
                    copy = (Object)original.MemberwiseClone();
                    copy.m_InstanceID = ++s_NextInstanceId;
                    s_LooseObjects.Add(copy, null);
                }
                CopySerializedFields(original, copy, null);
                copy.name = original.name + "(Clone)";
                copy.hideFlags = original.hideFlags;
                if (copy is ScriptableObject)
                {
                    Lifecycle.Call(copy, Lifecycle.Msg.Awake);
                    Lifecycle.Call(copy, Lifecycle.Msg.OnEnable);
                }
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            GameObject root = CloneHierarchy(srcGo, map);
            foreach (var pair in map)
                if (pair.Key is Component sc && !(sc is Transform))
                {
                    CopySerializedFields(sc, pair.Value, map);
                    if (sc is Behaviour sb) ((Behaviour)pair.Value).m_Enabled = sb.m_Enabled;
                }
            root.name = srcGo.name + "(Clone)";
            root.m_SceneHandle = parent != null ? parent.gameObject.m_SceneHandle : SceneManagement.SceneManager.ActiveHandle;
            root.m_IsAsset = false;
            Transform rt = root.transform;
            if (parent != null) rt.SetParentNoRefresh(parent, worldPositionStays && !position.HasValue);
            if (position.HasValue) rt.position = position.Value;
            if (rotation.HasValue) rt.rotation = rotation.Value;
            EngineLoop.RefreshSubtree(root);
            return original is GameObject ? root : map[original];
        }

        static GameObject CloneHierarchy(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, src.transform is RectTransform, true);
            map[src] = go;
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.layer = src.layer;
            go.tag = src.tag;
            go.hideFlags = src.hideFlags;
            src.transform.CopyLocalTo(go.transform);
            map[src.transform] = go.transform;
            foreach (var c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                map[c] = go.AttachNew(c.GetType());
            }
            foreach (var child in src.transform.m_Children)
            {
                GameObject cc = CloneHierarchy(child.gameObject, map);
                cc.transform.m_Parent = go.transform;
                go.transform.m_Children.Add(cc.transform);
            }
            return go;
        }

        // Unity copies serialized fields: public or [SerializeField], not [NonSerialized], not readonly.
        // Stand-ins of engine/package types (UnityEngine.*, TMPro) keep their state in private fields,
        // so those are copied whole. References into the cloned hierarchy are remapped.
        internal static void CopySerializedFields(object src, object dst, Dictionary<Object, Object> map, int depth = 0)
        {
            for (Type t = src.GetType(); t != null && !IsEngineBase(t); t = t.BaseType)
            {
                bool copyAll = t.Namespace != null && (t.Namespace.StartsWith("UnityEngine") || t.Namespace.StartsWith("TMPro"));
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute))) continue;
                    if (!copyAll && !f.IsPublic && !f.IsDefined(typeof(SerializeField))) continue;
                    if (TryCloneValue(f.GetValue(src), f.FieldType, map, depth, out object v)) f.SetValue(dst, v);
                }
            }
        }

        static bool IsEngineBase(Type t) =>
            t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)
            || t == typeof(ScriptableObject) || t == typeof(object);

        static bool TryCloneValue(object v, Type declared, Dictionary<Object, Object> map, int depth, out object result)
        {
            result = v;
            if (typeof(Delegate).IsAssignableFrom(declared)) return false;
            if (v == null || v is string || declared.IsValueType) return true;
            if (v is Object o)
            {
                if (map != null && map.TryGetValue(o, out var mapped)) result = mapped;
                return true;
            }
            if (depth > 8) return false;
            Type vt = v.GetType();
            if (v is Array arr)
            {
                Type et = vt.GetElementType();
                var copy = Array.CreateInstance(et, arr.Length);
                for (int i = 0; i < arr.Length; i++)
                    if (TryCloneValue(arr.GetValue(i), et, map, depth + 1, out var e)) copy.SetValue(e, i);
                result = copy;
                return true;
            }
            if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type et = vt.GetGenericArguments()[0];
                var copy = (IList)Activator.CreateInstance(vt);
                foreach (var item in (IList)v)
                    copy.Add(TryCloneValue(item, et, map, depth + 1, out var e) ? e : null);
                result = copy;
                return true;
            }
            if (vt.IsDefined(typeof(SerializableAttribute), false) && vt.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                && !vt.IsGenericType)
            {
                object copy = Activator.CreateInstance(vt, true);
                CopySerializedFields(v, copy, map, depth + 1);
                result = copy;
                return true;
            }
            return false;
        }
    }

    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1,
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1,
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Lifecycle.Call(so, Lifecycle.Msg.Awake);
            Lifecycle.Call(so, Lifecycle.Msg.OnEnable);
            return so;
        }
    }
}
