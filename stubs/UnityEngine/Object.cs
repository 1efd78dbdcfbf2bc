// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// Behaviour, MonoBehaviour, Transform, RectTransform): only what the add-on and the example host call.
// A destroyed object compares equal to null, as in Unity.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Keeps every created object in a live list with an id that counts up in creation order, and
    /// treats a destroyed object as equal to null. Destroying a game object destroys its children,
    /// then its components, then unparents it. Components added to a game object register with
    /// EngineLoop and get Awake straight away.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        /// <summary>
        /// Ids count up from 1 in creation order here, an order Unity does not promise for its
        /// instance ids.
        /// </summary>
        private static int _nextInstanceId = 1;
        internal static readonly List<Object> Live = new List<Object>();
        private readonly int _instanceId;
        internal bool Destroyed;

        public Object()
        {
            _instanceId = _nextInstanceId++;
            Live.Add(this);
        }

        public virtual string name { get; set; } = string.Empty;
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _instanceId;

        /// <summary>
        /// Destroys the object at once in this stub, unlike Unity, which waits until after the
        /// current frame's update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.Destroyed) return;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed()
        {
            Destroyed = true;
            Live.Remove(this);
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed;
            bool bNull = b is null || b.Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object obj) => !(obj is null) && !obj.Destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && Destroyed;
        public override int GetHashCode() => _instanceId;
        public override string ToString() => $"{name} ({GetType().FullName})";
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only sets the flag here; Unity also calls OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => _activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (component is Behaviour behaviour) EngineLoop.Register(behaviour);
            // Awake runs here even on an inactive game object, and OnEnable and Start never run;
            // Unity waits for the object to be active and then calls all three.
            EngineLoop.Invoke(component, "Awake");
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            _components.Add(component);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => _components.FirstOrDefault(c => type.IsInstanceOfType(c) && c);
        internal IEnumerable<Component> Components => _components.Where(c => c);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Every primitive but a cube gets a CapsuleCollider here, and none gets a MeshFilter.
            // Unity gives a sphere a SphereCollider and a plane or quad a MeshCollider, and adds a
            // MeshFilter to each.
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>(); else go.AddComponent<CapsuleCollider>();
            go.AddComponent<MeshRenderer>();
            return go;
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            foreach (Transform child in transform.Children.ToList()) Destroy(child.gameObject);
            foreach (Component component in _components.ToList()) Destroy(component);
            transform.SetParent(null);
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);

        public Component GetComponentInChildren(Type type, bool includeInactive = false) =>
            Collect(transform, type, includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Collect(transform, typeof(T), includeInactive).Cast<T>().ToArray();

        private static IEnumerable<Component> Collect(Transform root, Type type, bool includeInactive)
        {
            if (!includeInactive && !root.gameObject.activeInHierarchy) yield break;
            foreach (Component component in root.gameObject.Components)
                if (type.IsInstanceOfType(component)) yield return component;
            foreach (Transform child in root.Children.ToList())
                foreach (Component component in Collect(child, type, includeInactive)) yield return component;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            EngineLoop.Invoke(this, "OnDestroy");
        }
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => _parent; set => SetParent(value); }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            Vector3 scale = lossyScale;
            return new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            _parent?.Children.Remove(this);
            _parent = newParent;
            _parent?.Children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public void SetAsLastSibling()
        {
            // At the root this does nothing here, unlike Unity, which moves a root object to the
            // end of the scene's order.
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Add(this);
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform current = this; current != null; current = current._parent)
                if (current == other) return true;
            return false;
        }
    }

    public sealed class RectTransform : Transform
    {
        /// <summary>
        /// These all start at zero and setting one leaves the others unchanged here. In Unity, a
        /// new RectTransform starts with anchors and pivot at (0.5, 0.5) and a 100 by 100 size, and
        /// its offsets, anchored position and size change together.
        /// </summary>
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }
}
