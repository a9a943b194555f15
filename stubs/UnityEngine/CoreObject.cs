// Stand-in for UnityEngine's Object, Resources and SceneManager (the Unity engine is not
// available here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int lastID;
        static readonly List<Object> pendingDestroys = new List<Object>();

        int id = ++lastID;
        string objectName = "";
        // Once set, the object compares equal to null, as a destroyed Unity object does.
        internal bool destroyed;

        // A component's name is its GameObject's.
        public string name
        {
            get { return this is Component c && !ReferenceEquals(c.gameObject, null) ? c.gameObject.name : objectName; }
            set
            {
                if (this is Component c && !ReferenceEquals(c.gameObject, null)) c.gameObject.name = value;
                else objectName = value;
            }
        }

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public static bool operator ==(Object x, Object y)
        {
            if (ReferenceEquals(x, null)) return !Alive(y);
            if (ReferenceEquals(y, null)) return !Alive(x);
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object o) => Alive(o);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Deferred to the end of the frame (EngineHost.RunFrame step 9).
        public static void Destroy(Object obj)
        {
            if (obj) pendingDestroys.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj) obj.DestroyNow();
        }

        // Destroys requested by OnDestroy handlers are carried out in the same pass.
        internal static void FlushDestroys()
        {
            while (pendingDestroys.Count > 0)
            {
                Object[] batch = pendingDestroys.ToArray();
                pendingDestroys.Clear();
                foreach (Object o in batch)
                {
                    if (o) o.DestroyNow();
                }
            }
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
        }

        // There are no scene loads here.
        public static void DontDestroyOnLoad(Object target)
        {
        }

        // Components (and GameObjects) on active GameObjects, in creation order.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.all)
            {
                if (!go.activeInHierarchy) continue;
                if (go is T self) found.Add(self);
                found.AddRange(go.components.OfType<T>());
            }
            return found.ToArray();
        }

        // Without a parent the copy keeps the original's place in the world.
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, true);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Clone(original, parent, worldPositionStays);

        static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                // An asset: a plain copy of its fields.
                Object asset = (Object)original.MemberwiseClone();
                asset.id = ++lastID;
                asset.name = original.name + "(Clone)";
                return asset;
            }
            var map = new Dictionary<Object, Object>();
            GameObject root = CopyTree(source, map, true);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);
            }
            root.name = source.name + "(Clone)";
            // The copy is built inactive, so its scripts wake only once it is complete and placed.
            Transform t = root.transform, s = source.transform;
            t.SetParent(parent, false);
            if (parent == null || worldPositionStays)
            {
                t.position = s.position;
                t.rotation = s.rotation;
            }
            root.SetActive(source.activeSelf);
            return map[original];
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map, bool root)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy.active = !root && source.activeSelf;
            copy.layer = source.layer;
            copy.transform.CopyLocal(source.transform);
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component c in source.components)
            {
                if (c is Transform) continue;
                var twin = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(twin);
                map[c] = twin;
            }
            foreach (Transform child in source.transform.children)
            {
                CopyTree(child.gameObject, map, false).transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        // Every field below the engine's own classes; references into the copied hierarchy (also
        // inside arrays and lists) point at the copies.
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour b) ((Behaviour)to).isEnabled = b.isEnabled;
            const BindingFlags fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(fields))
                {
                    // Every field is copied here, private fields without SerializeField included,
                    // while Unity copies only serialized fields and leaves the others as the new
                    // instance's own initializers set them. A plain class instance or a dictionary
                    // held in a field is shared with the original rather than copied.
                    if (!typeof(Delegate).IsAssignableFrom(f.FieldType)) f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out Object twin) ? twin : o;
            if (value is Array array && array.Rank == 1)
            {
                var copy = (Array)array.Clone();
                if (!array.GetType().GetElementType().IsValueType)
                {
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                }
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            return value;
        }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> builtin = new Dictionary<string, Object>();

        // One named instance per type and path, as Unity hands out the same built-in asset.
        public static T GetBuiltinResource<T>(string path) where T : Object, new()
        {
            string key = typeof(T).FullName + "/" + path;
            if (!builtin.TryGetValue(key, out Object found) || !found)
            {
                builtin[key] = found = new T { name = Path.GetFileNameWithoutExtension(path) };
            }
            return (T)found;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    /// <summary>
    /// GetActiveScene gives a fresh Scene that has only the name Level, unlike Unity, which
    /// describes the scene that is actually loaded.
    /// </summary>
    public static class SceneManager
    {
        // The example host runs a single level.
        public static Scene GetActiveScene() => new Scene { name = "Level" };
    }
}
