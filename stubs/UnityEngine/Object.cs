// Stand-in for Unity's object model: objects, GameObjects, components, scene and assets.
using System.Collections;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        // Every live object, in creation order: the scene, the assets and everything else.
        internal static readonly List<Object> live = new List<Object>();
        private bool destroyed;

        public virtual string name { get; set; }

        public Object() { live.Add(this); }

        // A copy as Instantiate makes it; references to other objects stay shared.
        internal virtual Object Copy()
        {
            Object c = (Object)MemberwiseClone();
            live.Add(c);
            return c;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        public static Object Instantiate(Object original)
        {
            Object c = original is GameObject g ? g.CopyTree(null) : original.Copy();
            c.name = original.name + "(Clone)";
            return c;
        }

        /// <summary>
        /// This stub ignores worldPositionStays and sends no Awake to the copy's components, while
        /// Unity uses the flag to keep either the world or the local pose and runs Awake on an
        /// active clone.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            GameObject c = original.CopyTree(parent);
            c.name = original.name + "(Clone)";
            return c;
        }

        // The stand-in has one scene that is never unloaded, so every object already survives.
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Unity destroys at the end of the current frame, but this stub destroys at once, so the
        /// object compares equal to null right after the call.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            obj.destroyed = true;
            live.Remove(obj);
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed() { }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            live.OfType<T>().Where(o => !(o is Component c) || c.gameObject.InScene(includeInactive)).ToArray();

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed, bNull = (object)b == null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;
    }

    public class ScriptableObject : Object { }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.live.Where(type.IsInstanceOfType).ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        // Set by the game's loader for its prefab assets, which are not in the scene.
        internal bool asset;
        private bool active = true;

        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public bool activeSelf => active;

        /// <summary>
        /// Only the flag changes in this stub; Unity also sends OnEnable or OnDisable to the
        /// components.
        /// </summary>
        public void SetActive(bool value) => active = value;

        internal bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        private GameObject root => transform.parent == null ? this : transform.parent.gameObject.root;

        public Scene scene => new Scene(!root.asset);

        internal bool InScene(bool includeInactive) => scene.IsValid() && (includeInactive || activeInHierarchy);

        private void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type);
            Attach(c);
            if (activeInHierarchy) MonoBehaviour.Send(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            return components.OfType<T>().Concat(transform.children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }

        // Copies this object, its components and its children under parent.
        internal GameObject CopyTree(Transform parent)
        {
            GameObject g = new GameObject(name) { active = active };
            g.transform.position = transform.position;
            g.transform.rotation = transform.rotation;
            g.transform.parent = parent;
            foreach (Component c in components)
            {
                if (!(c is Transform)) g.Attach((Component)c.Copy());
            }
            foreach (Transform child in transform.children) child.gameObject.CopyTree(g.transform);
            return g;
        }

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.children.ToArray()) DestroyImmediate(child.gameObject);
            foreach (Component c in components.ToArray()) DestroyImmediate(c);
            transform.parent = null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        internal override void OnDestroyed() => gameObject.components.Remove(this);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine(this, routine);
            c.Step();
            if (!c.done) Coroutine.running.Add(c);
            return c;
        }

        // Calls a message method such as Awake, Update or OnGUI; an exception is logged, as Unity does.
        internal static void Send(Component c, string message)
        {
            MethodInfo m = c.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try { m?.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Unity] " + e.InnerException); }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly bool valid;

        internal Scene(bool valid) { this.valid = valid; }

        public bool IsValid() => valid;
    }
}
