/*
 * A small working replacement for the companion toast toolkit mod: its plug-in binds
 * Toasts/Enabled and Toasts/Seconds and adds the component that, each frame, shows the queued
 * toasts, merges a repeat of the newest one and lets toasts go once their seconds are up; Raised
 * fires as a toast shows or merges, always after Show has returned. Each toast that shows, merges,
 * is clicked or goes prints one line. LiveSettings.Watch calls back on a change of any entry.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace ExiledToolkit
{
    public enum ToastKind { Info, Success, Warning, Error }

    public readonly record struct ToastId(long Value)
    {
        public bool IsNone => Value == 0;
    }

    public sealed record ToastItem(string Name)
    {
        public string Icon { get; init; }
        public int Count { get; init; }
    }

    public sealed record ToastRequest(string Source, string Title)
    {
        public string Body { get; init; }
        public ToastKind Kind { get; init; }
        public string Icon { get; init; }
        public IReadOnlyList<ToastItem> Items { get; init; }
        public Action OnClick { get; init; }
    }

    public sealed record ToastRecord(ToastId Id, string Source, string Title, string Body, ToastKind Kind, string Icon,
        DateTime RaisedAtUtc, bool HasClickAction, bool IsMerge);

    public static class Toasts
    {
        private sealed class Toast(long id, ToastRequest request)
        {
            public long Id { get; } = id;
            public ToastRequest Request { get; set; } = request;
            public int Count { get; set; }
            public double ShownAt { get; set; } = double.NaN;
        }

        private static readonly List<Toast> Showing = [];
        private static readonly Queue<(Toast Toast, bool IsMerge)> Due = new();
        private static long _lastId;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> Seconds;

        public static event Action<ToastRecord> Raised;

        /// <summary>Queues a toast for the next frame; a repeat of the newest one merges into it. None while toasts are off.</summary>
        public static ToastId Show(ToastRequest request)
        {
            if (Enabled is { Value: false }) return new ToastId(0);
            var newest = Showing.LastOrDefault();
            var isMerge = newest is not null && (newest.Request.Source, newest.Request.Title, newest.Request.Body, newest.Request.Kind)
                == (request.Source, request.Title, request.Body, request.Kind);
            var toast = isMerge ? newest! : new Toast(++_lastId, request);
            toast.Request = request;
            if (!isMerge) Showing.Add(toast);
            Due.Enqueue((toast, isMerge));
            return new ToastId(toast.Id);
        }

        /// <summary>Clicks a toast still showing.</summary>
        public static bool Activate(ToastId id)
        {
            if (Showing.Find(toast => toast.Id == id.Value) is not { } clicked) return false;
            Say("clicked", clicked);
            clicked.Request.OnClick?.Invoke();
            return true;
        }

        internal static void Reset()
        {
            Showing.Clear();
            Due.Clear();
            Raised = null;
        }

        internal static void Tick(double now)
        {
            while (Due.TryDequeue(out var due))
            {
                if (!Showing.Contains(due.Toast)) continue;
                due.Toast.Count++;
                due.Toast.ShownAt = now;
                Say(due.IsMerge ? "merged" : "shown", due.Toast);
                var request = due.Toast.Request;
                Raised?.Invoke(new ToastRecord(new ToastId(due.Toast.Id), request.Source, request.Title, request.Body, request.Kind, request.Icon,
                    DateTime.UtcNow, request.OnClick is not null, due.IsMerge));
            }

            foreach (var gone in Showing.Where(toast => now - toast.ShownAt >= (Seconds?.Value ?? 7)).ToList())
            {
                Showing.Remove(gone);
                Say("gone", gone);
            }
        }

        private static void Say(string what, Toast toast)
        {
            var request = toast.Request;
            var items = request.Items is { Count: > 0 } ? string.Join(", ", request.Items.Select(item => $"{item.Name} x{item.Count}")) : "none";
            Console.WriteLine($"[toast #{toast.Id}] {what}: {request.Kind} | {request.Source} | {request.Title} | {request.Body} | items: {items} | count {toast.Count} | "
                + (request.OnClick is null ? "not clickable" : "clickable"));
        }
    }

    public static class LiveSettings
    {
        public static void Watch<T>(Action changed, IEnumerable<ConfigEntry<T>> entries)
        {
            foreach (var entry in entries) entry.SettingChanged += (_, _) => changed();
        }
    }

    /// <summary>Shows, merges and lets go of the toasts each frame.</summary>
    public sealed class ToastBoard(IntPtr pointer) : MonoBehaviour(pointer)
    {
        private void Update() => Toasts.Tick(Time.unscaledTime);
    }

    [BepInPlugin("com.dev.survivallog.exiledtoolkit", "Exiled's Toolkit", "0.7.0")]
    public sealed class ToolkitPlugin : BasePlugin
    {
        public override void Load()
        {
            Toasts.Reset();
            Toasts.Enabled = Config.Bind("Toasts", "Enabled", true, "Show toasts.");
            Toasts.Seconds = Config.Bind("Toasts", "Seconds", 7, "How many seconds a toast stays on screen.");
            AddComponent<ToastBoard>();
        }
    }
}
