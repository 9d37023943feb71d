namespace Notifications.Core;

/// <summary>The update calls the page's own code receives, one definition for both transports.</summary>
public static class PageCalls
{
    /// <summary>The page's update namespace, reached from any context.</summary>
    public const string Global = "window.__slnotify";

    /// <summary>The reply sent to the host when the page's script is missing.</summary>
    public const string NoScriptReply = "window.vuplex&&window.vuplex.postMessage('slmod|notifications|noscript')";

    /// <summary>The page's update namespace, or the no-script reply when the page lacks it.</summary>
    public const string Probe = Global + "||(" + NoScriptReply + ")";

    /// <summary>Hands the view to the page's update call, or replies that the script is missing.</summary>
    public static string Set(string viewJson) => Global + "?" + Global + ".set(" + viewJson + "):(" + NoScriptReply + ")";

    /// <summary>The script followed by its first update call.</summary>
    public static string Install(string script, string viewJson) => script + "\n;" + Set(viewJson);
}
