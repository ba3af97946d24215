// Engine stand-in, not Unity: objects, the GameObject hierarchy, the behaviour lifecycle, Instantiate and
// frames, as far as the plug-in and the other stand-ins call them. No renderer, no physics.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization;

namespace UnityEngine
{
    public class Object
    {
        // every live object, so that lookups over the loaded objects can find them
        internal static readonly List<Object> Live = new List<Object>();
        [NonSerialized] private string objectName;
        [NonSerialized] internal bool destroyed;

        public Object() { Live.Add(this); }

        public virtual string name { get => objectName; set => objectName = value; }

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        /// <summary>Copies original's whole GameObject tree; references inside the tree point at the copies.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(source, null, map);
            foreach (KeyValuePair<Object, Object> pair in map.ToArray())
                if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map);
            copy.name = source.name + "(Clone)";
            copy.transform.SetParent(parent, worldPositionStays);
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name) { layer = source.layer };
            copy.SetActive(source.activeSelf);
            map[source] = copy;
            map[source.transform] = copy.transform;
            if (parent != null) copy.transform.Attach(parent);
            foreach (Component c in source.components.Skip(1))
            {
                Component cc = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(cc);
                map[c] = cc;
            }
            foreach (Transform child in source.transform.children)
                CloneTree(child.gameObject, copy.transform, map);
            return copy;
        }

        // Unity's serializer: engine objects are referenced (or re-pointed into the copy), the game's
        // [Serializable] classes, lists, arrays and structs are copied deeply.
        private static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            // Unlike Unity's serializer, this copies every instance field, private and readonly
            // ones included, unless it is marked [NonSerialized]. Unity copies only public or
            // [SerializeField] fields.
            for (Type t = source.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized) f.SetValue(target, CopyValue(f.GetValue(source), map));
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            Type t = value?.GetType();
            // A null field stays null in the copy. Unity's serializer gives a null [Serializable]
            // class field a new instance instead.
            if (value == null || value is string || t.IsPrimitive || t.IsEnum) return value;
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            if (value is Array a)
            {
                Array copy = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) copy.SetValue(CopyValue(a.GetValue(i), map), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)value) copy.Add(CopyValue(e, map));
                return copy;
            }
            if (t.IsValueType || (t.IsSerializable && !(value is Delegate) && t.Assembly != typeof(object).Assembly))
            {
                object copy = t.IsValueType ? value : FormatterServices.GetUninitializedObject(t);
                CopyFields(value, copy, map);
                return copy;
            }
            // Other objects, such as a Dictionary or an instance of a class without
            // [Serializable], are shared by reference between the original and the copy. Unity
            // skips such fields, so its copy keeps its own value.
            return value;
        }

        /// <summary>
        /// Unlike Unity's Destroy, which waits until the end of the frame, this destroys at once.
        /// The object tests false when this returns, and an awoken component's OnDestroy has
        /// already run.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);

        public static void DestroyImmediate(Object o)
        {
            // Destroying a Transform is ignored here without a message. Unity refuses it and logs
            // an error.
            if (!o || o is Transform) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyImmediate(child.gameObject);
                foreach (Component c in go.components.ToArray()) Kill(c);
                go.transform.Attach(null);
            }
            else if (o is Component c)
            {
                c.gameObject.components.Remove(c);
            }
            Kill(o);
        }

        private static void Kill(Object o)
        {
            o.destroyed = true;
            Live.Remove(o);
            // Only OnDestroy is sent. Unity also sends OnDisable to an enabled component before
            // OnDestroy, and this never does.
            if (o is Component c && c.awoken) c.Call("OnDestroy");
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] private bool active = true;
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            Sync(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            c.OnAdded();
            Sync(this);
            return c;
        }

        internal void Attach(Component c)
        {
            c.go = this;
            components.Add(c);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }

        // Lifecycle: Awake once the object is active in an active tree, OnEnable each time a component
        // becomes active and enabled there.
        internal static void Sync(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (!c || c.go != go) continue;
                if (go.activeInHierarchy && !c.awoken)
                {
                    c.awoken = true;
                    c.Call("Awake");
                }
                bool on = go.activeInHierarchy && (!(c is Behaviour b) || b.enabled);
                if (on && !c.enabledCalled)
                {
                    c.enabledCalled = true;
                    c.Call("OnEnable");
                }
                else if (!on) c.enabledCalled = false;
            }
            foreach (Transform child in go.transform.children.ToArray()) Sync(child.gameObject);
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject go;
        [NonSerialized] internal bool awoken, enabledCalled;
        private static readonly Dictionary<string, MethodInfo> Messages = new Dictionary<string, MethodInfo>();

        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);

        internal virtual void OnAdded() { }

        // Calls a message such as Awake or Update, private ones too, as the engine does.
        internal void Call(string message)
        {
            string key = GetType().FullName + "." + message;
            if (!Messages.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = GetType(); m == null && t != typeof(Component); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = m;
            }
            try { m?.Invoke(this, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set { isEnabled = value; if (go != null) GameObject.Sync(go); }
        }
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object { }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] private Transform parentTransform;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => parentTransform;
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
                if ((t = t.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }

        public Vector3 position => localToWorldMatrix.MultiplyPoint3x4(Vector3.zero);
        public Quaternion rotation => parent == null ? localRotation : parent.rotation * localRotation;
        private Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Matrix4x4 localToWorldMatrix =>
            (parent == null ? Matrix4x4.identity : parent.localToWorldMatrix) * Matrix4x4.TRS(localPosition, localRotation, localScale);

        public Matrix4x4 worldToLocalMatrix =>
            Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(1f / localScale.x, 1f / localScale.y, 1f / localScale.z))
            * Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(localRotation), Vector3.one)
            * Matrix4x4.TRS(-localPosition, Quaternion.identity, Vector3.one)
            * (parent == null ? Matrix4x4.identity : parent.worldToLocalMatrix);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            Attach(newParent);
            if (worldPositionStays)
            {
                localPosition = newParent == null ? pos : newParent.worldToLocalMatrix.MultiplyPoint3x4(pos);
                localRotation = newParent == null ? rot : Quaternion.Inverse(newParent.rotation) * rot;
                Vector3 ps = newParent == null ? Vector3.one : newParent.lossyScale;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            GameObject.Sync(gameObject);
        }

        internal void Attach(Transform newParent)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }
    }

    /// <summary>Stand-in only, not Unity API: the calls that the example and the tests use to drive the engine.</summary>
    public static class StandIn
    {
        /// <summary>Runs frames of the given length: Time advances, then every active, enabled behaviour gets Update.</summary>
        public static void RunFrames(int frames, float deltaTime)
        {
            for (int i = 0; i < frames; i++)
            {
                Time.time += deltaTime;
                foreach (Component c in Object.Live.OfType<Component>().ToArray())
                    if (c && c.enabledCalled) c.Call("Update");
            }
        }

        /// <summary>An empty scene: every object destroyed, the clock at zero, the stand-ins' registries and static events cleared.</summary>
        public static void NewScene()
        {
            foreach (GameObject go in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null).ToArray())
                Object.DestroyImmediate(go);
            foreach (Object o in Object.Live) o.destroyed = true;
            Object.Live.Clear();
            Time.time = 0f;
            Jotunn.Managers.PrefabManager.ResetStandIn();
            ValheimGame.ResetStandIn();
        }
    }
}
