// Stand-in for the Unity engine: objects, GameObjects and their components, without rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int lastId;
        private static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private int id = ++lastId;
        private bool destroyed;

        public virtual string name { get; set; }

        public int GetInstanceID() => id;

        public static implicit operator bool(Object o) => o != null && !o.destroyed;

        // A GameObject is copied with its children and components; plain data is copied deep, references into
        // the copied hierarchy point into the copy, assets and objects outside stay shared.
        public static T Instantiate<T>(T original) where T : Object
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            // Any other object is copied alone, where Unity copies a component's whole GameObject
            // and returns the matching component.
            var objects = original is GameObject go
                ? go.GetComponentsInChildren<Transform>(true).SelectMany(t => t.gameObject.components.Prepend<Object>(t.gameObject)).ToList()
                : new List<Object> { original };
            foreach (var o in objects)
            {
                var c = (Object)memberwiseClone.Invoke(o, null);
                c.id = ++lastId;
                map[o] = c;
            }
            foreach (var o in objects) CopyFields(map[o], map);
            var copy = (T)map[original];
            copy.name = original.name + "(Clone)";
            if (copy is GameObject g)
            {
                g.transform.parent = null;
                // Awake goes to every copied object, active or not, where Unity skips inactive
                // ones until they are enabled.
                foreach (var t in g.GetComponentsInChildren<Transform>(true)) t.gameObject.SendMessage("Awake");
            }
            return copy;
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            var copy = Instantiate(original);
            (copy as GameObject).transform.SetParent(parent, instantiateInWorldSpace);
            return copy;
        }

        private static void CopyFields(object o, Dictionary<object, object> map)
        {
            for (var t = o.GetType(); t != null; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(o, Copy(f.GetValue(o), map));
        }

        private static object Copy(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string || v is Delegate || v.GetType().IsValueType) return v;
            if (map.TryGetValue(v, out var c)) return c;
            if (v is Object) return v;
            c = memberwiseClone.Invoke(v, null);
            map[v] = c;
            if (c is Array a)
            {
                if (!a.GetType().GetElementType().IsValueType)
                    for (int i = 0; i < a.Length; i++) a.SetValue(Copy(a.GetValue(i), map), i);
            }
            else CopyFields(c, map);
            return c;
        }

        /// <summary>
        /// Destruction is immediate here, where Unity destroys at the end of the frame.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj is GameObject go)
            {
                go.transform.SetParent(null, false);
                foreach (var t in go.GetComponentsInChildren<Transform>(true))
                {
                    t.gameObject.destroyed = true;
                    foreach (var c in t.gameObject.components) c.destroyed = true;
                    t.gameObject.SendMessage("OnDestroy");
                }
            }
            else if (obj is Component c)
            {
                c.gameObject.components.Remove(c);
                c.destroyed = true;
                c.Send("OnDestroy");
            }
            else obj.destroyed = true;
        }
    }

    public class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        public Transform transform;
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public bool activeSelf { get; private set; } = true;

        /// <summary>
        /// Only the flag changes, so no OnEnable or OnDisable is sent as Unity would send them.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            c.Send("Awake");
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        // Itself first, then its children, depth first.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!activeSelf && !includeInactive) return new T[0];
            return components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }

        // Calls the named method, public or not, on each component, as Unity does with its messages.
        public void SendMessage(string methodName)
        {
            // A method that no component has is skipped without notice, where Unity's default
            // SendMessage reports a missing receiver.
            foreach (var c in components.ToArray()) c.Send(methodName);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        internal void Send(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public class MonoBehaviour : Component
    {
    }

    public class ScriptableObject : Object
    {
    }

    public class Transform : Component, IEnumerable
    {
        internal List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        /// <summary>
        /// Unity lets callers set parent, which acts as SetParent with the world position kept.
        /// </summary>
        public Transform parent { get; internal set; }

        private Quaternion rotation => parent ? parent.rotation * localRotation : localRotation;
        private Vector3 lossyScale => parent ? Vector3.Scale(parent.lossyScale, localScale) : localScale;

        public Matrix4x4 localToWorldMatrix =>
            parent ? parent.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale) : Matrix4x4.TRS(localPosition, localRotation, localScale);

        // The local matrix undone (translation, then rotation, then scale), after the parent's.
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                var s = new Vector3(1f / localScale.x, 1f / localScale.y, 1f / localScale.z);
                var m = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, s) * Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(localRotation), Vector3.one)
                        * Matrix4x4.TRS(localPosition * -1f, Quaternion.identity, Vector3.one);
                return parent ? m * parent.worldToLocalMatrix : m;
            }
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 position = localToWorldMatrix.MultiplyPoint3x4(Vector3.zero), scale = lossyScale;
            Quaternion rot = rotation;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            // When unparenting with worldPositionStays, the local values are kept here, where
            // Unity turns the world position into the new local one.
            if (!worldPositionStays || !p) return;
            localPosition = p.worldToLocalMatrix.MultiplyPoint3x4(position);
            localRotation = Quaternion.Inverse(p.rotation) * rot;
            var ps = p.lossyScale;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        /// <summary>
        /// This matches a direct child's name only, where Unity's Find also takes paths such as
        /// a/b.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);

        public IEnumerator GetEnumerator() => children.GetEnumerator();
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];

        public Material sharedMaterial
        {
            get => sharedMaterials.FirstOrDefault();
            set => sharedMaterials = new[] { value };
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Collider : Component
    {
    }
}
