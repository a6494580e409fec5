// Stand-in of the phone's web view engine (Android's WebView, iOS's WKWebView): loads pages through the
// device's network or from the app's files, runs their inline scripts and the app's scripts on Jint,
// exposes the app's bridge objects, keeps a history and hands an answer that is not a page to a download listener.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Jint;
using Jint.Native;

namespace StandIn
{
    public class WebEngine
    {
        readonly List<string> history = new List<string>();
        int index = -1;
        Engine js;

        public readonly Dictionary<string, object> Interfaces = new Dictionary<string, object>();
        public readonly Dictionary<string, Action<string>> Handlers = new Dictionary<string, Action<string>>();
        public readonly List<string> EndScripts = new List<string>();
        public Action<string> PageStarted, PageFinished;
        public Action<string> PageFailed;
        public Action<string, string, long> Download;

        public string Url => index >= 0 ? history[index] : null;
        public bool CanGoBack => index > 0;

        /// <summary>Opens a URL as a new history entry (asynchronously, as a phone does).</summary>
        public void Load(string url) => Phone.Post(() => Open(url, true));

        public void Reload()
        {
            if (Url != null)
                Phone.Post(() => Open(Url, false));
        }

        public void GoBack()
        {
            if (!CanGoBack)
                return;
            index--;
            Phone.Post(() => Open(Url, false));
        }

        void Open(string url, bool push)
        {
            PageStarted?.Invoke(url);
            string html;
            try
            {
                var uri = new Uri(url);
                if (uri.IsFile)
                {
                    html = File.ReadAllText(LocalPath(uri));
                }
                else
                {
                    var response = Phone.Http.GetAsync(uri).GetAwaiter().GetResult();
                    response.EnsureSuccessStatusCode();
                    var content = response.Content;
                    if (content.Headers.ContentType?.MediaType != "text/html")
                    {
                        Download?.Invoke(url, content.Headers.ContentType?.MediaType, content.Headers.ContentLength ?? -1);
                        return;
                    }
                    html = content.ReadAsStringAsync().Result;
                }
            }
            catch (Exception e)
            {
                Phone.Out("error " + url + " " + e.GetBaseException().Message);
                PageFailed?.Invoke(url);
                return;
            }
            if (push)
            {
                history.RemoveRange(index + 1, history.Count - index - 1);
                history.Add(url);
                index = history.Count - 1;
            }
            js = new Engine();
            js.SetValue("__log", new Action<string>(text => Phone.Out("console " + text)));
            js.SetValue("__post", new Action<string, JsValue>((name, body) =>
            {
                if (Handlers.TryGetValue(name, out var handler))
                    handler(body.IsString() ? body.AsString() : new Jint.Native.Json.JsonSerializer(js).Serialize(body).ToString());
            }));
            js.Execute("var window = this; var console = { log: function () { __log(Array.prototype.slice.call(arguments).join(' ')); } };"
                + "window.webkit = { messageHandlers: {} };");
            foreach (var name in Handlers.Keys)
                js.Execute("window.webkit.messageHandlers['" + name + "'] = { postMessage: function (b) { __post('" + name + "', b); } };");
            foreach (var item in Interfaces)
                js.SetValue(item.Key, item.Value);
            foreach (Match script in Regex.Matches(html, @"<script(?![^>]*\bsrc=)[^>]*>([\s\S]*?)</script>", RegexOptions.IgnoreCase))
                Run(script.Groups[1].Value);
            foreach (var script in EndScripts.ToList())
                Run(script);
            PageFinished?.Invoke(url);
            Phone.Out("load " + url);
        }

        static string LocalPath(Uri uri)
        {
            const string assets = "/android_asset/";
            string path = Uri.UnescapeDataString(uri.AbsolutePath);
            return path.StartsWith(assets) ? Path.Combine(AppContext.BaseDirectory, "Assets", path.Substring(assets.Length)) : path;
        }

        /// <summary>Runs a script in the page, as the user does; errors go to the console.</summary>
        public void Run(string script)
        {
            try
            {
                js?.Execute(script);
            }
            catch (Exception e)
            {
                Phone.Out("console Uncaught " + e.Message);
            }
        }

        /// <summary>Runs the app's script later on the main thread, as a phone's web view does, and hands on its JSON result.</summary>
        public void EvaluateLater(string script, Action<string> done) => Phone.Post(() => done(Evaluate(script)));

        /// <summary>Runs a script that the app sends and gives its result as JSON ("null" for none), as Android does.</summary>
        public string Evaluate(string script)
        {
            Phone.Out("js> " + script);
            if (js == null)
                return "null";
            try
            {
                var value = js.Evaluate(script);
                return value.IsUndefined() || value.IsNull() ? "null" : new Jint.Native.Json.JsonSerializer(js).Serialize(value).ToString();
            }
            catch (Exception e)
            {
                Phone.Out("console Uncaught " + e.Message);
                return "null";
            }
        }
    }
}
