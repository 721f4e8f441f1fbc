// Stand-in for the Unity engine's object model: UnityEngine.Object, GameObject, components and their
// life cycle, coroutines, with a host side of its own (Player) that loads the scripts and runs frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }

        // As in the engine, a destroyed object counts as null.
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => !a || !b ? !a && !b : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name + " (" + GetType().FullName + ")";
        /// <summary>
        /// The ID is built from the runtime hash code, which two live objects can share; in Unity,
        /// each object's instance ID is unique.
        /// </summary>
        public int GetInstanceID() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        internal Object Copy() => (Object)MemberwiseClone();

        public static void Destroy(Object obj, float t = 0)
        {
            if (obj) Player.destroys.Add((obj, Time.time + t));
        }

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject copy = Clone(original, parent);
            copy.Refresh();
            return copy;
        }

        static GameObject Clone(GameObject original, Transform parent)
        {
            // Unlike Unity, the copy keeps the original's name with no (Clone) suffix. Each
            // component is a shallow member copy, so its references into the original hierarchy
            // are not redirected to the copies, as Unity redirects them.
            GameObject copy = new GameObject(original.name) { active = false };
            copy.transform.SetParent(parent);
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.rotation = original.transform.rotation;
            foreach (Component component in original.components)
                if (!(component is Transform)) copy.Attach((Component)component.Copy());
            foreach (Transform child in original.transform.children) Clone(child.gameObject, copy.transform);
            copy.active = original.active;
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        public Transform transform { get; }

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            // Every object gets a RectTransform in this stub; in Unity, a new GameObject gets a
            // plain Transform.
            transform = AddComponent<RectTransform>();
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            active = value;
            Refresh();
        }

        internal void Refresh()
        {
            foreach (Component component in components.ToArray()) (component as Behaviour)?.Refresh();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Refresh();
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes<RequireComponent>(true))
                if (!components.Any(required.m_Type0.IsInstanceOfType)) AddComponent(required.m_Type0);
            return Attach((Component)Activator.CreateInstance(type));
        }

        internal Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (component is Behaviour behaviour)
            {
                behaviour.awoken = behaviour.live = behaviour.started = false;
                Player.behaviours.Add(behaviour);
                behaviour.Refresh();
            }
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        // Depth first, on active objects only, as in the engine.
        public T GetComponentInChildren<T>()
        {
            T found = gameObject.activeInHierarchy ? GetComponent<T>() : default;
            foreach (Transform child in transform.children)
                if (found == null) found = child.GetComponentInChildren<T>();
            return found;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion rotation = Quaternion.identity;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// Searches only direct children, by exact name; Unity's Transform.Find also takes a path
        /// such as a/b and descends through it.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(child => child.name == childName);
        public void Rotate(float x, float y, float z) => rotation = rotation * Quaternion.Euler(x, y, z);

        /// <summary>
        /// The local position is left as it is; Unity's SetParent by default keeps the world
        /// position and changes the local one.
        /// </summary>
        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            gameObject.Refresh();
        }
    }

    public class RectTransform : Transform { }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        internal bool awoken, live, started;

        public bool enabled
        {
            get => isEnabled;
            set { isEnabled = value; Refresh(); }
        }

        internal void Refresh()
        {
            bool active = !destroyed && gameObject.activeInHierarchy;
            if (active && !awoken)
            {
                awoken = true;
                Send("Awake");
            }
            if (!active) (this as MonoBehaviour)?.StopAllCoroutines();
            if (live == (active && isEnabled)) return;
            live = !live;
            Send(live ? "OnEnable" : "OnDisable");
        }

        // Each script's message methods, looked up once a type and message.
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal void Send(string message)
        {
            if (!messages.TryGetValue((GetType(), message), out MethodInfo method))
                messages[(GetType(), message)] = method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try
            {
                // The method's return value is dropped, so a Start written as an IEnumerator does
                // not run as a coroutine in this stub, as it does in Unity.
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Starts a coroutine on an inactive object too; Unity refuses a coroutine on an inactive
        /// game object and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(this, routine);
            coroutine.Step();
            if (!coroutine.done) Player.routines.Add(coroutine);
            return coroutine;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine coroutine in Player.routines) if (coroutine.owner == this) coroutine.done = true;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class AsyncOperation : YieldInstruction
    {
        internal Task task;
        public bool isDone => task.IsCompleted;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        readonly IEnumerator routine;
        internal bool done;
        object wait;
        float until;
        int frame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        internal bool Ready => wait is WaitForSeconds ? Time.time >= until
            : wait is Coroutine inner ? inner.done
            : wait is AsyncOperation operation ? operation.isDone
            : Player.frameCount > frame;

        internal void Step()
        {
            try
            {
                if (!routine.MoveNext())
                {
                    done = true;
                    return;
                }
            }
            catch (Exception e)
            {
                done = true;
                Debug.LogException(e);
                return;
            }
            wait = routine.Current;
            frame = Player.frameCount;
            if (wait is WaitForSeconds seconds) until = Time.time + seconds.seconds;
            else if (wait is IEnumerator nested) wait = owner.StartCoroutine(nested);
        }
    }

    /// <summary>The stand-in's own host side (not engine API): loads the scripts and runs frames.</summary>
    public static class Player
    {
        internal static readonly List<Behaviour> behaviours = new List<Behaviour>();
        internal static readonly List<Coroutine> routines = new List<Coroutine>();
        internal static readonly List<(Object obj, float due)> destroys = new List<(Object, float)>();
        static readonly HashSet<Assembly> loaded = new HashSet<Assembly>();
        internal static int frameCount;

        /// <summary>True once Application.Quit has been let through.</summary>
        public static bool quit { get; internal set; }

        /// <summary>Calls the assembly's [RuntimeInitializeOnLoadMethod] methods, once.</summary>
        public static void Load(Assembly assembly)
        {
            if (!loaded.Add(assembly)) return;
            foreach (Type type in assembly.GetTypes())
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    if (method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute))) method.Invoke(null, null);
        }

        public static void Frame(float deltaTime)
        {
            frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Input.NextFrame();
            foreach (Behaviour behaviour in behaviours.ToArray())
                if (behaviour.live && !behaviour.started)
                {
                    behaviour.started = true;
                    behaviour.Send("Start");
                }
            foreach (Behaviour behaviour in behaviours.ToArray()) if (behaviour.live) behaviour.Send("Update");
            foreach (Coroutine coroutine in routines.ToArray()) if (!coroutine.done && coroutine.Ready) coroutine.Step();
            foreach (Behaviour behaviour in behaviours.ToArray()) if (behaviour.live) behaviour.Send("LateUpdate");
            routines.RemoveAll(coroutine => coroutine.done);
            foreach (var destroy in destroys.ToArray())
                if (destroy.due <= Time.time)
                {
                    destroys.Remove(destroy);
                    DestroyNow(destroy.obj);
                }
        }

        /// <summary>Runs real-time frames until Application.Quit is let through; eachFrame runs after every frame.</summary>
        public static void Run(Action eachFrame = null)
        {
            Stopwatch clock = Stopwatch.StartNew();
            double last = 0;
            while (!quit)
            {
                Thread.Sleep(15);
                double now = clock.Elapsed.TotalSeconds;
                Frame((float)(now - last));
                last = now;
                eachFrame?.Invoke();
            }
        }

        /// <summary>Destroys every object at once and clears what is pending, for a new run in the same process.</summary>
        public static void Reset()
        {
            foreach (Behaviour behaviour in behaviours.ToArray())
            {
                Transform root = behaviour.transform;
                while (!(root.parent is null)) root = root.parent;
                DestroyNow(root.gameObject);
            }
            routines.Clear();
            destroys.Clear();
            quit = false;
        }

        static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.children.ToArray()) DestroyNow(child.gameObject);
                gameObject.transform.parent?.children.Remove(gameObject.transform);
                foreach (Component component in gameObject.components.ToArray()) DestroyNow(component);
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                if (component is Behaviour behaviour)
                {
                    behaviour.destroyed = true;
                    behaviour.Refresh();
                    if (behaviour.awoken) behaviour.Send("OnDestroy");
                    behaviours.Remove(behaviour);
                }
            }
            obj.destroyed = true;
        }
    }
}
