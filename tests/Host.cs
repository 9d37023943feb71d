// A game folder with the toolkit's replacement and the plug-in loaded by the loader stand-in, as
// the start loads them, and the game stand-in driven as the game would.
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using ExiledToolkit;
using GameCore.HotUpdate;
using GameCore.HotUpdate.ReduxUI;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Notifications.Adapters;
using Notifications.Core;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Notifications.Tests;

internal sealed class Host
{
    private readonly StringWriter _console = new();

    public Host(string folder = null, string save = "Slot1")
    {
        Folder = folder ?? Directory.CreateTempSubdirectory("notifications").FullName;
        // Console output is redirected for the whole process, so Console collects the lines the
        // stubs print. Each new Host replaces the last one's writer.
        System.Console.SetOut(_console);
        // The hooks are process-wide: a new game starts with none of the last one's.
        new Harmony("tests").UnpatchAll();
        IL2CPPChainloader.Instance.Load(Folder, typeof(ToolkitPlugin), typeof(Plugin));
        // This must follow the load, because the toolkit's Load resets Toasts, which sets Raised
        // to null and would drop an earlier handler.
        ExiledToolkit.Toasts.Raised += Toasts.Add;
        if (save is not null) GameSaveManager.Instance.Load(save);
        // Queued toasts are raised only in the toolkit component's Update, so frames must run
        // before Toasts fills.
        Frames();
    }

    public string Folder { get; }

    public List<ToastRecord> Toasts { get; } = [];

    public string Console => _console.ToString();

    public string Log => Read(Path.Combine(Folder, "BepInEx", "notifications.log"));

    public History History => NoteTicker.Ledger.Current;

    public LogicAdapter Adapter => ReduxUISystem.Instance._logicAdapter;

    /// <summary>
    /// For example, 0.5 seconds at 60 frames a second runs 30 frames. Any span shorter than half a
    /// frame still runs one.
    /// </summary>
    public void Frames(double seconds = 0.5) => Engine.Run(seconds);

    public bool IsUp<T>() => ReduxUISystem.Instance.IsUIActive(Il2CppType.Of<T>());

    /// <summary>
    /// Takes the newest match, so a merged repeat gives its latest record. This throws if no toast
    /// has the title.
    /// </summary>
    public ToastRecord Toast(string title) => Toasts.Last(toast => toast.Title == title);

    public bool Click(ToastRecord toast)
    {
        // This is false once the toast is no longer showing, after the Toasts/Seconds time has
        // passed.
        var clicked = ExiledToolkit.Toasts.Activate(toast.Id);
        Frames();
        return clicked;
    }

    public void Set<T>(string guid, string section, string key, T value)
    {
        // The assert fails if that plug-in bound no such entry.
        Assert.True(((BasePlugin)IL2CPPChainloader.Instance.Plugins[guid].Instance).Config.TryGetEntry(section, key, out ConfigEntry<T> entry));
        entry.Value = value;
        Frames();
    }

    public void Set(string section, string key, bool value) => Set("com.dev.survivallog.notifications", section, key, value);

    public void Items(string presentation, int bumper, string desc, params (int Id, int Count)[] stacks)
    {
        // A KeyValuePair of two ints holds no references, so the list stores each pair inline as 8
        // bytes, not as a handle.
        var list = new Il2CppSystem.Collections.Generic.List<Il2CppSystem.Collections.Generic.KeyValuePair<int, int>>();
        foreach (var (id, count) in stacks) list.Add(new(id, count));
        Ac_RewardList_OpenAddItem.SendAction(list, null, bumper, 0, presentation, desc);
        Frames();
    }

    public void Page(string message)
    {
        ((Vuplex.WebView.Internal.BaseWebView)ReduxUISystem.Instance.GetWebUILayer().canvasWebViewPrefab.WebView).HandleMessageEmitted(message);
        Frames();
    }

    public static string Read(string path)
    {
        // FileShare.ReadWrite keeps the open from failing while another handle still has the log
        // open for writing.
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }
}
