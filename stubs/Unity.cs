/*
 * Stand-in for the Unity engine: MonoBehaviour with Il2CppInterop's pointer constructor, the
 * clocks, the streaming-assets path, and the engine's part for the host (Engine): step frames,
 * advancing both clocks and calling each added component's Update, and quit, calling each
 * component's OnApplicationQuit.
 */
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        public MonoBehaviour(IntPtr pointer)
        {
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        public static string streamingAssetsPath { get; internal set; } = "";
    }

    public static class Engine
    {
        /// <summary>One frame at 60 frames a second.</summary>
        public const float FrameSeconds = 1f / 60;

        private static readonly List<MonoBehaviour> Components = [];

        public static string GameFolder { get; private set; } = "";

        /// <summary>A game started anew in this folder; the clocks keep running, as they do in one process.</summary>
        public static void Start(string gameFolder)
        {
            GameFolder = Path.GetFullPath(gameFolder);
            Application.streamingAssetsPath = Path.Combine(GameFolder, "Game_Data", "StreamingAssets");
            Components.Clear();
            GameCore.HotUpdate.Singletons.Boot();
        }

        internal static void Add(MonoBehaviour component) => Components.Add(component);

        /// <summary>Runs frames until the given seconds have passed.</summary>
        public static void Run(double seconds)
        {
            for (var frame = 0; frame < Math.Max(1, (int)Math.Round(seconds / FrameSeconds)); frame++)
            {
                Time.frameCount++;
                Time.unscaledTime += FrameSeconds;
                foreach (var component in Components.ToList()) Call(component, "Update");
            }
        }

        public static void Quit()
        {
            foreach (var component in Components.ToList()) Call(component, "OnApplicationQuit");
        }

        private static void Call(MonoBehaviour component, string message) =>
            component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
    }
}
