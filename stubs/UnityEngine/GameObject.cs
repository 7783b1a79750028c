// Stand-in for Unity's GameObject and component classes: not the real UnityEngine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class GameObject : Object
    {
        internal readonly List<Component> components = new();
        /// active: activeSelf; inert: the root of a prefab (no messages, not in the scene).
        internal bool active = true, inert;

        public GameObject(string name) : this(name, typeof(Transform), false) { }
        /// `typeof(RectTransform)` replaces the Transform; other types are added as components.
        public GameObject(string name, params Type[] components)
            : this(name, Array.IndexOf(components, typeof(RectTransform)) >= 0 ? typeof(RectTransform) : typeof(Transform), false)
        {
            foreach (Type type in components) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }
        internal GameObject(string name, Type transformType, bool inert)
        {
            this.name = name;
            this.inert = inert;
            transform = (Transform)Engine.Attach(this, transformType);
            Engine.gameObjects.Add(this);
        }

        public Transform transform { get; }
        /// <summary>
        /// Any int is accepted here; Unity only allows layers 0 to 31 and logs an error for other
        /// values.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parentTransform is null || transform.parentTransform.gameObject.activeInHierarchy);
        internal bool isPrefab => transform.root.gameObject.inert;

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            Engine.Sync(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>
        /// No [DisallowMultipleComponent] check is made here, so a second such component is always
        /// added; Unity refuses it and returns null.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type type in require.types) if (type != null && GetComponent(type) is null) AddComponent(type);
            Component component = Engine.Attach(this, componentType);
            Engine.Sync(component);
            return component;
        }

        public Component GetComponent(Type type) => components.Find(type.IsInstanceOfType);
        public T GetComponent<T>() { foreach (Component c in components) if (c is T t) return t; return default; }
        public T[] GetComponents<T>() { var list = new List<T>(); foreach (Component c in components) if (c is T t) list.Add(t); return list.ToArray(); }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
        /// Depth first, this object first; inactive objects only when asked.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }
        static void Collect<T>(Transform t, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (Component c in t.gameObject.components) if (c is T found) list.Add(found);
            foreach (Transform child in t.children) Collect(child, includeInactive, list);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t is not null; t = t.parentTransform)
                if (includeInactive || t.gameObject.activeInHierarchy) { T found = t.gameObject.GetComponent<T>(); if (found != null) return found; }
            return default;
        }
    }

    public partial class Component : Object
    {
        /// awoken: Awake ran; on: OnEnable was the last of OnEnable/OnDisable sent; started: Start ran.
        internal bool awoken, on, started;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public partial class Behaviour : Component
    {
        internal bool enabledValue = true;
        public bool enabled
        {
            get => enabledValue;
            set { if (enabledValue == value) return; enabledValue = value; Engine.Sync(this); }
        }
    }

    public partial class MonoBehaviour : Behaviour { }

    public partial class Animator : Behaviour { }
}
