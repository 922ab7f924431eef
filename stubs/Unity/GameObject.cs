// Stand-in for UnityEngine's GameObject and Scene, written from what the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        // Component order as added; the Transform is always first.
        internal readonly List<Component> components = new List<Component>();
        bool isActiveSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, typeof(Transform), true) { }

        public GameObject(string name, params Type[] components) : this(name, typeof(Transform), true)
        {
            foreach (Type type in components) AddComponent(type);
        }

        internal GameObject(string name, Type transformType, bool active)
        {
            this.name = name;
            isActiveSelf = active;
            Register();
            Attach((Component)Activator.CreateInstance(transformType, true));
        }

        public Transform transform => (Transform)components[0];

        public bool activeSelf => isActiveSelf;

        public bool activeInHierarchy =>
            isActiveSelf && (transform.parentTransform is null || transform.parentTransform.gameObject.activeInHierarchy);

        // Every live object is in the one loaded scene.
        public Scene scene => new Scene(!destroyed);

        public void SetActive(bool value)
        {
            if (isActiveSelf == value) return;
            EngineLoop.ChangeActivity(this, () => isActiveSelf = value);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                // A GameObject has one Transform; asking for a RectTransform turns it into one.
                if (type == typeof(RectTransform)) EnsureRectTransform();
                return transform;
            }
            // Unlike Unity, this stub does not read attributes on the component type such as
            // RequireComponent and DisallowMultipleComponent. No required component is added, and
            // a duplicate is not refused.
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (component.RequiresRectTransform) EnsureRectTransform();
            if (component is MonoBehaviour behaviour && activeInHierarchy) EngineLoop.Awaken(behaviour);
            return component;
        }

        internal void Attach(Component component)
        {
            component.owner = this;
            components.Add(component);
            component.Register();
            if (component is MonoBehaviour behaviour) EngineLoop.Behaviours.Add(behaviour);
        }

        void EnsureRectTransform()
        {
            if (transform is RectTransform) return;
            Transform old = transform;
            var rect = new RectTransform { owner = this };
            rect.Register();
            rect.TakeOver(old);
            components[0] = rect;
            old.destroyed = true;
            Live.Remove(old);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject node, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !node.activeInHierarchy) return;
            found.AddRange(node.components.OfType<T>());
            foreach (Transform child in node.transform.children) Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform node = transform; node != null; node = node.parentTransform)
            {
                if (!includeInactive && !node.gameObject.activeInHierarchy) continue;
                T component = node.gameObject.GetComponent<T>();
                if (component != null) return component;
            }
            return default;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public readonly struct Scene
    {
        readonly bool valid;

        internal Scene(bool valid) { this.valid = valid; }

        public bool IsValid() => valid;
    }
}
