// Stand-in for the Unity engine (UnityEngine): objects, hierarchy, components, coroutines and the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int lastId;
        int id = ++lastId;
        bool destroyed;

        public virtual string name { get; set; } = "";

        public int GetInstanceID() => id;

        static bool Alive(Object o) => (object)o != null && !o.destroyed;

        public static implicit operator bool(Object o) => Alive(o);

        public static bool operator ==(Object a, Object b) => (object)a == null || (object)b == null ? !Alive(a) && !Alive(b) : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object o) => ReferenceEquals(this, o);

        public override int GetHashCode() => id;

        /// <summary>
        /// Destruction takes effect at once here: the object tests false and leaves its
        /// GameObject's component list immediately, whereas Unity destroys it only after the
        /// current frame's update loop.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!Alive(o)) return;
            o.destroyed = true;
            if (o is Component c) { c.gameObject.components.Remove(c); return; }
            if (!(o is GameObject g)) return;
            g.transform.SetParent(null, false);
            foreach (var comp in g.components.ToArray()) comp.destroyed = true;
            foreach (var child in g.transform.children.ToArray()) Destroy(child.gameObject);
        }

        /// <summary>Copies an object like the engine does: a GameObject with its hierarchy and components, references inside the copy pointing at the copy.</summary>
        public static T Instantiate<T>(T original, Transform parent = null) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            var copy = original is GameObject g ? CopyTree(g, parent, map) : Clone(original, map);
            foreach (var c in map.Values)
                for (var t = c.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var v = f.GetValue(c);
                        if (v is Object o && map.TryGetValue(o, out var mapped)) f.SetValue(c, mapped);
                        else if (v is Array a)
                        {
                            a = (Array)a.Clone();
                            for (int i = 0; i < a.Length; i++)
                                if (a.GetValue(i) is Object e && map.TryGetValue(e, out mapped)) a.SetValue(mapped, i);
                            f.SetValue(c, a);
                        }
                    }
            copy.name = original.name + "(Clone)";
            return (T)copy;
        }

        static Object Clone(Object o, Dictionary<Object, Object> map)
        {
            var c = (Object)o.MemberwiseClone();
            c.id = ++lastId;
            map[o] = c;
            return c;
        }

        static GameObject CopyTree(GameObject g, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(g.name) { activeSelf = g.activeSelf };
            map[g] = copy;
            map[g.transform] = copy.transform;
            copy.transform.SetParent(parent, false);
            foreach (var comp in g.components)
            {
                if (comp is Transform) continue;
                var c = (Component)Clone(comp, map);
                copy.components.Add(c);
                // Copied MonoBehaviours get no Awake here; Unity's Instantiate calls Awake on the
                // copies in active objects.
                if (c is MonoBehaviour mb) { mb.started = false; PlayerLoop.behaviours.Add(mb); }
            }
            foreach (var child in g.transform.children) CopyTree(child.gameObject, copy.transform, map);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            components.Add(new Transform { go = this });
        }

        public Transform transform => (Transform)components[0];

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here; Unity's SetActive also sends OnEnable or OnDisable to the
        /// object's behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public Component GetComponent(Type type) => components.Find(type.IsInstanceOfType);

        public T GetComponent<T>() where T : Component => GetComponent(typeof(T)) as T;

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { go = this };
            components.Add(c);
            if (c is MonoBehaviour mb)
            {
                PlayerLoop.behaviours.Add(mb);
                mb.Send("Awake");
            }
            return c;
        }
    }

    public class Component : Object
    {
        internal GameObject go;

        public override string name { get => go.name; set => go.name = value; }

        public GameObject gameObject => go;

        public Transform transform => go.transform;

        public Component GetComponent(Type type) => go.GetComponent(type);

        public T GetComponent<T>() where T : Component => go.GetComponent<T>();

        public T[] GetComponents<T>() where T : Component => go.components.OfType<T>().ToArray();

        public Component GetComponentInParent(Type type)
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.GetComponent(type) is Component c) return c;
            return null;
        }

        /// <summary>
        /// Inactive children are searched here too; Unity's GetComponentInChildren(Type) skips
        /// inactive GameObjects unless asked to include them.
        /// </summary>
        public Component GetComponentInChildren(Type type)
        {
            if (GetComponent(type) is Component c) return c;
            foreach (var child in transform.children)
                if (child.GetComponentInChildren(type) is Component found) return found;
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var all = GetComponents<T>().Where(c => includeInactive || c.gameObject.activeInHierarchy);
            foreach (var child in transform.children) all = all.Concat(child.GetComponentsInChildren<T>(includeInactive));
            return all.ToArray();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
                if ((t = t.children.Find(c => c.name == part)) == null) return null;
            return t;
        }

        public bool IsChildOf(Transform t)
        {
            for (var x = this; x != null; x = x.parent)
                if (x == t) return true;
            return false;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        internal void Send(string message)
        {
            try { GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null); }
            catch (TargetInvocationException e) { PlayerLoop.LogException(e.InnerException); }
        }

        /// <summary>
        /// Unity refuses to start a coroutine on an inactive GameObject and returns a Coroutine
        /// handle; this stub starts it anyway and returns nothing.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            if (PlayerLoop.Step(routine)) PlayerLoop.coroutines.Add((this, routine));
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Mesh : Object
    {
    }

    public class Material : Object
    {
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;

        public Material sharedMaterial { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class WaitForSecondsRealtime
    {
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly float seconds;

        public WaitForSecondsRealtime(float time) => seconds = time;

        internal bool keepWaiting => clock.Elapsed.TotalSeconds < seconds;
    }

    public static class Time
    {
        public static int frameCount { get; private set; }

        internal static void NextFrame() => frameCount++;
    }

    /// <summary>The engine's loop: RunFrame runs one frame of every live MonoBehaviour and coroutine.</summary>
    public static class PlayerLoop
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<(MonoBehaviour owner, IEnumerator routine)> coroutines = new List<(MonoBehaviour, IEnumerator)>();

        public static void RunFrame()
        {
            Time.NextFrame();
            behaviours.RemoveAll(b => !b);
            foreach (var b in behaviours.ToArray())
            {
                if (!b || !b.enabled || !b.gameObject.activeInHierarchy) continue;
                if (!b.started) { b.started = true; b.Send("Start"); }
                b.Send("Update");
            }
            foreach (var c in coroutines.ToArray())
                if (!c.owner || !Step(c.routine)) coroutines.Remove(c);
        }

        internal static bool Step(IEnumerator routine)
        {
            if (routine.Current is WaitForSecondsRealtime w && w.keepWaiting) return true;
            try { return routine.MoveNext(); }
            catch (Exception e) { LogException(e); return false; }
        }

        internal static void LogException(Exception e) => Console.WriteLine("[Error  : Unity Log] " + e.GetType().Name + ": " + e.Message);
    }
}
