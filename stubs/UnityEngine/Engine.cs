// Plain stand-in of the Unity engine for this project: time, the frame pump (EngineLoop), coroutines,
// logging, screen and application facts. EngineLoop is this stand-in's own: the host and the tests
// call it to run frames (Start before the first Update; Update, LateUpdate, FixedUpdate and the
// physics step; coroutines).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// fixedUnscaledTime equals fixedTime in this stub, so it follows timeScale, unlike Unity,
        /// where it ignores timeScale.
        /// </summary>
        public static float fixedUnscaledTime => fixedTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        /// <summary>
        /// realtimeSinceStartup only advances by the frame times given to EngineLoop.Frame in this
        /// stub, unlike Unity, which reads the real clock even while no frame runs.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static double timeAsDouble => time;
    }

    public static class EngineLoop
    {
        private static readonly List<Behaviour> behaviours = new List<Behaviour>();
        private static readonly List<(float at, Action action)> timers = new List<(float, Action)>();

        internal static void Register(Behaviour b) { if (!behaviours.Contains(b)) behaviours.Add(b); }
        internal static void After(float seconds, Action action) => timers.Add((Time.time + seconds, action));

        /// <summary>Runs one frame of deltaTime seconds: Start, FixedUpdate, Update, coroutines, LateUpdate.</summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime; Time.unscaledTime += deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale; Time.time += Time.deltaTime;
            var live = behaviours.Where(b => !b.destroyed && b.isActiveAndEnabled).ToList();
            foreach (var b in live) if (!b.started && b.isActiveAndEnabled) { b.started = true; b.Invoke("Start"); }
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                foreach (var b in live) if (b.isActiveAndEnabled) b.Invoke("FixedUpdate");
                // The physics step: bodies move by their velocity (no colliders or gravity here).
                foreach (var body in GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<Rigidbody>()))
                    if (!body.isKinematic) body.position += body.linearVelocity * Time.fixedDeltaTime;
            }
            foreach (var b in live) if (b.isActiveAndEnabled) b.Invoke("Update");
            foreach (var t in timers.Where(t => t.at <= Time.time).ToList()) { timers.Remove(t); t.action(); }
            foreach (var m in live.OfType<MonoBehaviour>()) foreach (var c in m.coroutines.ToArray()) if (m.isActiveAndEnabled) c.Step();
            foreach (var b in live) if (b.isActiveAndEnabled) b.Invoke("LateUpdate");
            behaviours.RemoveAll(b => b.destroyed);
        }

        public static void Run(int frames, float deltaTime = 1f / 60f) { for (int i = 0; i < frames; i++) Frame(deltaTime); }
        public static void RunSeconds(float seconds, float deltaTime = 1f / 60f) { float end = Time.time + seconds; while (Time.time < end - 1e-6f) Frame(deltaTime); }

        /// <summary>Destroys every object and restarts the clock, so a test starts from an empty scene.</summary>
        public static void Reset()
        {
            foreach (var go in GameObject.All.ToArray()) if (go.transform.parent == null) Object.DestroyImmediate(go);
            GameObject.All.Clear(); behaviours.Clear(); timers.Clear();
            Time.time = Time.unscaledTime = Time.fixedTime = 0f; Time.frameCount = 0; Time.timeScale = 1f;
        }
    }

    public class YieldInstruction { internal virtual bool KeepWaiting => false; }
    public sealed class WaitForSeconds : YieldInstruction
    {
        private readonly float until;
        public WaitForSeconds(float seconds) { until = Time.time + seconds; }
        internal override bool KeepWaiting => Time.time < until;
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour owner;
        internal readonly IEnumerator routineRoot;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private object waiting;
        internal bool done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; routineRoot = routine; stack.Push(routine); }
        internal override bool KeepWaiting => !done;
        /// <summary>Advances the routine until it yields something that still waits.</summary>
        internal void Step()
        {
            while (!done)
            {
                if (waiting is YieldInstruction y && y.KeepWaiting) return;
                if (waiting is IEnumerator nested) { waiting = null; stack.Push(nested); }
                bool wasNull = waiting == null && stack.Count > 0;
                var top = stack.Peek(); bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(); return; }
                if (!moved) { stack.Pop(); if (stack.Count == 0) { Finish(); return; } waiting = null; continue; }
                waiting = top.Current;
                if (waiting == null) return;
            }
        }
        private void Finish() { done = true; owner.coroutines.Remove(this); }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static event Action<string, LogType> Logged;
        private static void Write(LogType type, object message) { var text = message?.ToString() ?? "Null"; Console.WriteLine("[Unity " + type + "] " + text); Logged?.Invoke(text, type); }
        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
        /// <summary>
        /// DrawLine and DrawRay draw nothing in this stub; in Unity they draw lines in the editor's
        /// Scene view.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f) { }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        /// <summary>
        /// dpi is fixed at 96 in this stub, unlike Unity, which reports the display's value, or 0
        /// when it is unknown.
        /// </summary>
        public static float dpi => 96f;
    }


    public static class Application
    {
        public static bool isBatchMode { get; set; }
        /// <summary>
        /// isPlaying and isFocused are always true in this stub, while Unity's follow the editor's
        /// play mode and the window's focus.
        /// </summary>
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static string version => "0.0.0";
        public static string productName => "Valheim";
        public static string persistentDataPath => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "unity-standin");
        public static string dataPath => AppDomain.CurrentDomain.BaseDirectory;
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Quit does nothing in this stub, while a built Unity player exits on it.
        /// </summary>
        public static void Quit() { }
    }

    public static class SystemInfo
    {
        public static UnityEngine.Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
        public static string deviceUniqueIdentifier => "standin-device";
        public static int processorCount => Environment.ProcessorCount;
    }

}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { OpenGL2 = 0, Direct3D9 = 1, Direct3D11 = 2, Null = 4, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21, Metal = 16 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
}
