// Stand-in for UnityEngine's GameObject, Component and Behaviour (the Unity engine is not
// available here).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        // Live GameObjects in creation order, for Find and FindObjectsOfType.
        internal static readonly List<GameObject> all = new List<GameObject>();

        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        // Set while being destroyed, so OnDisable runs as for a deactivated object.
        bool dying;

        // typeof(RectTransform) among the components makes the transform a RectTransform.
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            all.Add(this);
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
            }
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !dying && !destroyed && (transform.parentTransform is null || transform.parentTransform.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value || destroyed) return;
            active = value;
            RefreshTree();
        }

        // Runs Awake/OnEnable/OnDisable for the scripts whose active state changed.
        internal void RefreshTree()
        {
            foreach (MonoBehaviour b in Tree(true).SelectMany(g => g.components).OfType<MonoBehaviour>().ToArray()) b.Refresh();
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b) MonoBehaviour.all.Add(b);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Awake and OnEnable run at once when the object is active.
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType)) throw new ArgumentException("A GameObject has its one Transform already.");
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            (c as MonoBehaviour)?.Refresh();
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            Tree(includeInactive).SelectMany(g => g.components).OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree(includeInactive).SelectMany(g => g.components).OfType<T>().ToArray();

        // As in Unity, only active GameObjects are searched.
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        // The first active GameObject of that name.
        public static GameObject Find(string name) => all.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        // This object and its descendants, depth first; inactive ones only when asked.
        internal List<GameObject> Tree(bool includeInactive)
        {
            var list = new List<GameObject>();
            if (includeInactive || activeInHierarchy) Collect(list, includeInactive);
            return list;
        }

        void Collect(List<GameObject> list, bool includeInactive)
        {
            list.Add(this);
            foreach (Transform child in transform.children)
            {
                if (includeInactive || child.gameObject.active) child.gameObject.Collect(list, includeInactive);
            }
        }

        // OnDisable for every script of the tree, then OnDestroy, then all of it counts as null.
        internal override void DestroyNow()
        {
            if (dying) return;
            List<GameObject> tree = Tree(true);
            MonoBehaviour[] scripts = tree.SelectMany(g => g.components).OfType<MonoBehaviour>().ToArray();
            foreach (GameObject g in tree) g.dying = true;
            foreach (MonoBehaviour b in scripts) b.Refresh();
            foreach (MonoBehaviour b in scripts) b.SendDestroy();
            transform.Detach();
            foreach (GameObject g in tree)
            {
                foreach (Component c in g.components) c.destroyed = true;
                g.destroyed = true;
                all.Remove(g);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal override void DestroyNow()
        {
            gameObject.components.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        internal bool isEnabled = true;

        // Turning a script on or off runs its OnEnable/OnDisable.
        public bool enabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                (this as MonoBehaviour)?.Refresh();
            }
        }
    }
}
