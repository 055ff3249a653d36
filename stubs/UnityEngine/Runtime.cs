// Stand-in for Unity's engine, written for this project: Time on the virtual clock, Application,
// Debug, Screen and Resources.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// Sums the steps of the virtual clock, unlike Unity, where it is real elapsed time.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;

        internal static void BeginFrame()
        {
            frameCount++;
            if (frameCount == 1) return;
            unscaledDeltaTime = Host.FrameSeconds;
            deltaTime = Host.FrameSeconds * timeScale;
            unscaledTime += unscaledDeltaTime;
            time += deltaTime;
        }
    }

    public delegate void LogCallback(string condition, string stackTrace, LogType type);

    public static class Application
    {
        public static event LogCallback logMessageReceived;
        public static bool isPlaying => Host.IsPlaying;
        /// <summary>
        /// Always true, unlike Unity, which reports whether the player window has focus.
        /// </summary>
        public static bool isFocused => true;
        public static string absoluteURL => "";
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Gives the entry assembly's informational version, or empty when there is none, unlike
        /// Unity, which gives the version set in Player Settings.
        /// </summary>
        public static string version
        {
            get
            {
                Assembly entry = Assembly.GetEntryAssembly();
                return entry?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
            }
        }
        public static void Quit() { Quit(0); }
        public static void Quit(int exitCode) { Host.Quit(exitCode); }

        internal static void Log(string condition, string stackTrace, LogType type) { logMessageReceived?.Invoke(condition, stackTrace, type); }
    }

    public static class Debug
    {
        static void Write(string text, string stackTrace, LogType type)
        {
            if (type == LogType.Log) Console.Out.WriteLine(text);
            else Console.Error.WriteLine(text + (string.IsNullOrEmpty(stackTrace) ? "" : "\n" + stackTrace));
            Application.Log(text, stackTrace, type);
        }
        public static void Log(object message) { Write(message?.ToString() ?? "Null", "", LogType.Log); }
        public static void LogWarning(object message) { Write(message?.ToString() ?? "Null", "", LogType.Warning); }
        public static void LogError(object message) { Write(message?.ToString() ?? "Null", "", LogType.Error); }
        public static void LogException(Exception exception) { Write(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception); }
    }

    public static class Screen
    {
        static int pendingWidth = -1, pendingHeight = -1;
        public static int width { get; private set; } = 1600;
        public static int height { get; private set; } = 900;
        /// <summary>Kept across starts, as Unity's player keeps its screen mode beside the PlayerPrefs.</summary>
        public static bool fullScreen
        {
            get { return PlayerPrefs.GetInt(FullscreenKey, 0) != 0; }
            set { if (fullScreen != value) PlayerPrefs.SetInt(FullscreenKey, value ? 1 : 0); }
        }
        const string FullscreenKey = "Screenmanager Fullscreen mode";

        public static void SetResolution(int width, int height, bool fullscreen) { pendingWidth = width; pendingHeight = height; fullScreen = fullscreen; }
        public static void SetResolution(int width, int height, FullScreenMode mode) { SetResolution(width, height, mode != FullScreenMode.Windowed); }

        /// <summary>A new resolution takes effect on the frame after it is asked for.</summary>
        internal static void ApplyPending()
        {
            if (pendingWidth < 0) return;
            width = pendingWidth; height = pendingHeight;
            pendingWidth = pendingHeight = -1;
        }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        /// <summary>Host API of this stand-in: the start registers the assets that a Resources folder held.</summary>
        public static void Register(string path, Object asset) { assets[path] = asset; }
        public static T Load<T>(string path) where T : Object { return assets.TryGetValue(path, out Object asset) ? asset as T : null; }
        /// <summary>
        /// Any path gives an asset: an unknown one becomes a new T named after the file and is kept
        /// for later calls. Unity, by contrast, has only a fixed set of built-in resources.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (!assets.TryGetValue("builtin:" + path, out Object asset))
            {
                asset = (Object)Activator.CreateInstance(typeof(T), true);
                asset.name = System.IO.Path.GetFileNameWithoutExtension(path);
                assets["builtin:" + path] = asset;
            }
            return asset as T;
        }
    }
}
