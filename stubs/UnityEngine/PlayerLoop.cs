// Stand-in for the Unity engine's player loop (no Unity here): the host (example/ or a test) calls
// PlayerLoop.Frame, which sends the scripts their messages in Unity's order and keeps the clock.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// The host's side of the engine stand-in: one scene, one clock. Frame runs Start, the fixed
    /// steps (FixedUpdate then physics), Update, coroutines, LateUpdate, the camera messages,
    /// OnGUI and the end-of-frame destroys.
    /// </summary>
    public static class PlayerLoop
    {
        private static readonly List<GameObject> gameObjects = new List<GameObject>();
        private static readonly List<KeyValuePair<Object, double>> destroyQueue = new List<KeyValuePair<Object, double>>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Dictionary<string, MethodInfo> messageCache = new Dictionary<string, MethodInfo>();
        private static readonly Type[] RenderImageArgs = { typeof(RenderTexture), typeof(RenderTexture) };

        /// <summary>Runs one frame of the given real duration in seconds.</summary>
        public static void Frame(float deltaTime)
        {
            Time.BeginFrame(deltaTime);
            RunStarts();

            // Runs zero or more fixed steps to catch up with the frame's scaled time. With the
            // 0.02 s default step and a 0.05 s frame, two steps run and the remaining 0.01 s
            // carries into the next frame.
            while (Time.fixedTimeD + Time.fixedDeltaTime <= Time.timeD + 1e-9)
            {
                Time.BeginFixedStep();
                ForEachActive(c => Send(c, "FixedUpdate"));
                Physics.Simulate(Time.fixedDeltaTime);
            }
            Time.EndFixedSteps();

            ForEachActive(c => Send(c, "Update"));
            StepCoroutines();
            ForEachActive(c => Send(c, "LateUpdate"));
            AudioSource.Advance(Time.unscaledDeltaTime);
            RenderCameras();
            // OnGUI is sent once per frame here. Unity sends it at least twice per frame, for
            // layout and for repaint, and again for each input event.
            ForEachActive(c => Send(c, "OnGUI"));

            EndOfFrame();
            Input.EndFrame();
        }

        /// <summary>Runs frames of frameTime seconds until the given time has passed.</summary>
        public static void Run(float seconds, float frameTime)
        {
            int frames = Mathf.Max(1, (int)Math.Round(seconds / frameTime));
            for (int i = 0; i < frames; i++)
                Frame(frameTime);
        }

        /// <summary>The host quits: OnApplicationQuit, PlayerPrefs saved, then every object destroyed.</summary>
        public static void Quit()
        {
            ForEachActive(c => Send(c, "OnApplicationQuit"), false);
            PlayerPrefs.Save();
            DestroyAll();
        }

        /// <summary>For a fresh start in the same process (tests): the scene emptied, the clock and input reset.</summary>
        public static void Reset()
        {
            DestroyAll();
            coroutines.Clear();
            Time.Reset();
            Input.Reset();
            SceneManagement.SceneManager.Reset();
        }

        private static void DestroyAll()
        {
            destroyQueue.Clear();
            foreach (GameObject go in gameObjects.ToArray())
                if (!go.destroyed && go.transform.parent == null)
                    DestroyNow(go);
            gameObjects.Clear();
        }

        internal static void Register(GameObject go) { gameObjects.Add(go); }

        internal static IEnumerable<GameObject> AllGameObjects()
        {
            foreach (GameObject go in gameObjects.ToArray())
                if (!go.destroyed)
                    yield return go;
        }

        /// <summary>
        /// Components of active objects, enabled behaviours only, in creation order; by default
        /// only those whose Start has run.
        /// </summary>
        private static void ForEachActive(Action<Component> action, bool startedOnly = true)
        {
            foreach (GameObject go in gameObjects.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy)
                    continue;
                foreach (Component c in go.components.ToArray())
                    if (IsRunning(c, startedOnly))
                        action(c);
            }
        }

        private static bool IsRunning(Component c, bool startedOnly = true)
        {
            return !c.destroyed && c.awoken && (c.started || !startedOnly) && (!(c is Behaviour b) || b.enabled) && c.gameObject.activeInHierarchy;
        }

        private static void RunStarts()
        {
            foreach (GameObject go in gameObjects.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy)
                    continue;
                foreach (Component c in go.components.ToArray())
                {
                    if (c.started || c.destroyed || !c.awoken || (c is Behaviour b && !b.enabled) || !go.activeInHierarchy)
                        continue;
                    c.started = true;
                    object result = Send(c, "Start");
                    if (result is IEnumerator routine && c is MonoBehaviour mb)
                        StartCoroutine(mb, routine);
                }
            }
        }

        private static void RenderCameras()
        {
            foreach (GameObject go in gameObjects.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy)
                    continue;
                Camera cam = go.GetComponent<Camera>();
                if (cam == null || !cam.enabled)
                    continue;
                ForEachOn(go, c => Send(c, "OnPreRender"));
                var effects = new List<Component>();
                ForEachOn(go, c => { if (FindMessage(c.GetType(), "OnRenderImage", RenderImageArgs) != null) effects.Add(c); });
                RenderTexture source = cam.targetTexture ?? new RenderTexture(Screen.width, Screen.height, 24);
                for (int i = 0; i < effects.Count; i++)
                {
                    RenderTexture destination = i == effects.Count - 1 ? cam.targetTexture : new RenderTexture(source.width, source.height, 24);
                    Send(effects[i], "OnRenderImage", RenderImageArgs, source, destination);
                    source = destination;
                }
                ForEachOn(go, c => Send(c, "OnPostRender"));
            }
        }

        private static void ForEachOn(GameObject go, Action<Component> action)
        {
            foreach (Component c in go.components.ToArray())
                if (IsRunning(c))
                    action(c);
        }

        // --- messages ---

        internal static object Send(Component c, string message)
        {
            return Send(c, message, Type.EmptyTypes);
        }

        /// <summary>
        /// Calls the named message if the component's class or a base class declares it, private
        /// or not; the most derived wins. An exception is logged and the loop goes on, as in Unity.
        /// </summary>
        internal static object Send(Component c, string message, Type[] argTypes, params object[] args)
        {
            MethodInfo method = FindMessage(c.GetType(), message, argTypes);
            if (method == null)
                return null;
            try
            {
                return method.Invoke(c, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        private static MethodInfo FindMessage(Type type, string message, Type[] argTypes)
        {
            string key = type.AssemblyQualifiedName + ":" + message + ":" + argTypes.Length;
            lock (messageCache)
            {
                if (messageCache.TryGetValue(key, out MethodInfo cached))
                    return cached;
                MethodInfo found = null;
                for (Type t = type; t != null && t != typeof(Object) && found == null; t = t.BaseType)
                    found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, argTypes, null);
                messageCache[key] = found;
                return found;
            }
        }

        // --- activation ---

        /// <summary>Awake once, then OnEnable if enabled and still active.</summary>
        internal static void Awaken(Component c)
        {
            if (c.awoken || c.destroyed)
                return;
            c.awoken = true;
            Send(c, "Awake");
            if (!c.destroyed && c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled))
                Send(c, "OnEnable");
        }

        /// <summary>The object's activeInHierarchy changed: its components and active children follow.</summary>
        internal static void HierarchyActiveChanged(GameObject go, bool nowActive)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (c.destroyed)
                    continue;
                if (nowActive)
                {
                    if (!go.activeInHierarchy)
                        return;
                    if (!c.awoken)
                        Awaken(c);
                    else if (!(c is Behaviour b) || b.enabled)
                        Send(c, "OnEnable");
                }
                else if (c.awoken && (!(c is Behaviour b) || b.enabled))
                {
                    Send(c, "OnDisable");
                    if (c is MonoBehaviour mb)
                        StopAllCoroutines(mb);
                }
            }
            foreach (Transform child in go.transform)
                if (child.gameObject.activeSelf)
                    HierarchyActiveChanged(child.gameObject, nowActive);
        }

        // --- destruction ---

        internal static void QueueDestroy(Object obj, float delay)
        {
            destroyQueue.Add(new KeyValuePair<Object, double>(obj, Time.timeD + delay));
        }

        private static void EndOfFrame()
        {
            SceneManagement.SceneManager.ApplyPendingLoad();
            foreach (var entry in destroyQueue.ToArray())
            {
                if (entry.Value > Time.timeD + 1e-9)
                    continue;
                destroyQueue.Remove(entry);
                if (entry.Key)
                    DestroyNow(entry.Key);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is GameObject go)
            {
                bool wasActive = go.activeInHierarchy;
                DisableTree(go, wasActive);
                DestroyTree(go);
                go.transform.SetParentRaw(null);
            }
            else if (obj is Component c && !(c is Transform))
            {
                if (c.awoken && c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled))
                    Send(c, "OnDisable");
                if (c.awoken)
                    Send(c, "OnDestroy");
                if (c is MonoBehaviour mb)
                    StopAllCoroutines(mb);
                c.destroyed = true;
                c.gameObject.components.Remove(c);
            }
            else
            {
                obj.destroyed = true;
            }
        }

        private static void DisableTree(GameObject go, bool active)
        {
            if (!active)
                return;
            foreach (Component c in go.components.ToArray())
                if (!c.destroyed && c.awoken && (!(c is Behaviour b) || b.enabled))
                    Send(c, "OnDisable");
            foreach (Transform child in go.transform)
                DisableTree(child.gameObject, child.gameObject.activeSelf);
        }

        private static void DestroyTree(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (c.destroyed)
                    continue;
                if (c.awoken)
                    Send(c, "OnDestroy");
                if (c is MonoBehaviour mb)
                    StopAllCoroutines(mb);
                c.destroyed = true;
            }
            foreach (Transform child in go.transform)
                DestroyTree(child.gameObject);
            go.destroyed = true;
            gameObjects.Remove(go);
        }

        // --- coroutines ---

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null)
                return null;
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(owner, routine);
            coroutines.Add(co);
            co.Step();
            return co;
        }

        internal static void StopCoroutine(Coroutine co)
        {
            if (co != null)
            {
                co.done = true;
                coroutines.Remove(co);
            }
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in coroutines.ToArray())
                if (ReferenceEquals(co.owner, owner))
                    StopCoroutine(co);
        }

        private static void StepCoroutines()
        {
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (co.done)
                    continue;
                if (co.owner.destroyed || !co.owner.gameObject.activeInHierarchy)
                {
                    StopCoroutine(co);
                    continue;
                }
                if (co.Ready())
                    co.Step();
            }
            coroutines.RemoveAll(co => co.done);
        }
    }

    /// <summary>Game time, kept by the player loop.</summary>
    public static class Time
    {
        internal static double timeD;
        internal static double fixedTimeD;
        internal static double realtimeD;
        private static float frameDelta;

        public static float timeScale = 1f;
        public static float fixedDeltaTime = 0.02f;
        public static float maximumDeltaTime = 1f / 3f;

        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        /// <summary>
        /// This counts only the frame durations the host passes to Frame, not wall-clock time as
        /// Unity's does. A slow host frame therefore adds nothing beyond the value it passed.
        /// </summary>
        public static float realtimeSinceStartup { get { return (float)realtimeD; } }
        public static int frameCount { get; private set; }

        internal static void BeginFrame(float realDelta)
        {
            frameCount++;
            realtimeD += realDelta;
            frameDelta = Math.Min(realDelta, maximumDeltaTime) * timeScale;
            timeD += frameDelta;
            unscaledDeltaTime = realDelta;
            time = (float)timeD;
            deltaTime = frameDelta;
        }

        internal static void BeginFixedStep()
        {
            fixedTimeD += fixedDeltaTime;
            time = (float)fixedTimeD;
            deltaTime = fixedDeltaTime;
        }

        internal static void EndFixedSteps()
        {
            time = (float)timeD;
            deltaTime = frameDelta;
        }

        internal static void Reset()
        {
            timeD = fixedTimeD = realtimeD = 0;
            frameDelta = 0f;
            deltaTime = unscaledDeltaTime = time = 0f;
            frameCount = 0;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
            maximumDeltaTime = 1f / 3f;
        }
    }

    public class YieldInstruction { }

    /// <summary>Waits the given seconds of scaled game time.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>Waits the given seconds of real time, whatever Time.timeScale is.</summary>
    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float seconds) { this.seconds = seconds; }
    }

    /// <summary>A running coroutine: a stack of iterators and what the top one waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal bool done;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private double resumeTime = double.MinValue;
        private double resumeRealtime = double.MinValue;
        private Coroutine waitFor;
        private int lastFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal bool Ready()
        {
            if (lastFrame == Time.frameCount)
                return false;
            if (waitFor != null && !waitFor.done)
                return false;
            return Time.timeD >= resumeTime - 1e-9 && Time.realtimeD >= resumeRealtime - 1e-9;
        }

        internal void Step()
        {
            lastFrame = Time.frameCount;
            waitFor = null;
            resumeTime = resumeRealtime = double.MinValue;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    done = true;
                    return;
                }
                if (!more)
                {
                    stack.Pop();
                    continue;
                }
                object yielded = top.Current;
                if (yielded is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                if (yielded is WaitForSeconds wait)
                    resumeTime = Time.timeD + wait.seconds;
                else if (yielded is WaitForSecondsRealtime waitReal)
                    resumeRealtime = Time.realtimeD + waitReal.seconds;
                else if (yielded is Coroutine other)
                    waitFor = other;
                // Any other yielded object, null included, only waits for the next frame's step
                // after Update. Unity runs a WaitForFixedUpdate or WaitForEndOfFrame at their own
                // points of the loop.
                return;
            }
            done = true;
        }
    }
}
