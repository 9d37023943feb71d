/*
 * Stand-in for the game's web view: IWebView.ExecuteJavaScript, the prefab that holds the web
 * view, and BaseWebView.HandleMessageEmitted, the path a page's message takes to the game. There is
 * no browser engine here: the web view keeps the scripts it runs, in order, in one page file,
 * phone.html in the game's web UI folder, where window.vuplex.postMessage writes each message to
 * the browser's console, so the page can be opened in a browser.
 */
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

namespace Vuplex.WebView
{
    public interface IWebView
    {
        void ExecuteJavaScript(string javaScript, Action<string> callback);
    }

    public sealed class CanvasWebViewPrefab
    {
        public IWebView WebView { get; } = new Internal.BaseWebView();
    }
}

namespace Vuplex.WebView.Internal
{
    public class BaseWebView : IWebView
    {
        private readonly List<string> _scripts = [];

        public static string PagePath => Path.Combine(Application.streamingAssetsPath, "WebUI", "phone.html");

        public void ExecuteJavaScript(string javaScript, Action<string> callback)
        {
            _scripts.Add(javaScript);
            var page = new StringBuilder("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>phone</title></head><body>\n")
                .Append("<script>window.vuplex={postMessage:function(m){console.log(m);}};</script>\n");
            foreach (var script in _scripts) page.Append("<script>\n").Append(script.Replace("</script", "<\\/script")).Append("\n</script>\n");
            Directory.CreateDirectory(Path.GetDirectoryName(PagePath)!);
            File.WriteAllText(PagePath, page.Append("</body></html>\n").ToString());
        }

        /// <summary>A message the page posted, as the web view hands it to the game.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleMessageEmitted(string serializedMessage) =>
            Console.WriteLine("[game] the web UI handled a page message: " + serializedMessage);
    }
}
