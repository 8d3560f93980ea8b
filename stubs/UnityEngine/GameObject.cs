// Stand-in of the Unity engine (UnityEngine): GameObject (active flag, components, lookup).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfFlag = true;
        internal SceneData scene;
        readonly RectTransform m_Transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            // Every GameObject here starts with a RectTransform, whereas a new Unity GameObject
            // gets a plain Transform.
            m_Transform = new RectTransform();
            m_Transform.gameObject = this;
            components.Add(m_Transform);
            scene = Engine.ActiveScene;
            scene.roots.Add(this);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => !destroyed && activeSelfFlag && (m_Transform.m_Parent == null || m_Transform.m_Parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the strings are compared, so an undefined tag just gives false, whereas Unity
        /// reports a tag that is not defined as an error.
        /// </summary>
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (activeSelfFlag == value || destroyed) return;
            bool was = activeInHierarchy;
            activeSelfFlag = value;
            if (was != activeInHierarchy) Engine.RefreshActivation(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) => Engine.AddComponent(this, type, true);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in components)
                if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in components)
                if (!c.destroyed && c is T t) list.Add(t);
            return list.ToArray();
        }
        public Component[] GetComponents(Type type)
        {
            var list = new List<Component>();
            foreach (var c in components)
                if (!c.destroyed && type.IsInstanceOfType(c)) list.Add(c);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            foreach (var c in EnumerateComponentsInChildren(type, includeInactive)) return c;
            return null;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            foreach (var c in EnumerateComponentsInChildren(typeof(T), includeInactive)) list.Add((T)(object)c);
            return list.ToArray();
        }

        internal IEnumerable<Component> EnumerateComponentsInChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (var c in components.ToArray())
                if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
            foreach (var child in m_Transform.children.ToArray())
                foreach (var c in child.gameObject.EnumerateComponentsInChildren(type, includeInactive))
                    yield return c;
        }

        public T GetComponentInParent<T>() => (T)(object)GetComponentInParent(typeof(T));
        public Component GetComponentInParent(Type type)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string path = name.TrimStart('/');
            int slash = path.IndexOf('/');
            foreach (var root in Engine.AllRoots())
            {
                if (!root.activeInHierarchy) continue;
                Transform found = slash < 0 ? FindByName(root.transform, path)
                    : root.name == path.Substring(0, slash) ? root.transform.Find(path.Substring(slash + 1)) : null;
                if (found != null && found.gameObject.activeInHierarchy) return found.gameObject;
            }
            return null;
        }

        static Transform FindByName(Transform t, string name)
        {
            if (!t.gameObject.activeInHierarchy) return null;
            if (t.name == name) return t;
            foreach (var c in t.children.ToArray())
            {
                var r = FindByName(c, name);
                if (r != null) return r;
            }
            return null;
        }
    }
}
