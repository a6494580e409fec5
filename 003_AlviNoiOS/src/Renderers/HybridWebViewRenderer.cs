/*
 * Renders HybridWebView on iOS as a WKWebView and bridges it both ways. An injected script gives
 * each page window.MobileApp.invokeMethodFromJavascript, whose JSON messages reach
 * DidReceiveScriptMessage and then the element's InvokeAction. Shared code sends script to run
 * through the MessagingCenter message "JavascriptInjectionRequest". The nested navigation delegate
 * reports load start, finish and failure to the element, and OnElementChanged sets up and tears
 * down the user content controller kept in the field.
 */
using System.IO;
using System.Text.Json;
using CoreGraphics;
using Foundation;
using WebKit;
using Xamarin.Forms;
using Xamarin.Forms.Platform.iOS;
using AlviNo.Controls;

[assembly: ExportRenderer(typeof(HybridWebView), typeof(AlviNo.iOS.Renderers.HybridWebViewRenderer))]

namespace AlviNo.iOS.Renderers
{
    public class HybridWebViewRenderer : ViewRenderer<HybridWebView, WKWebView>, IWKScriptMessageHandler
    {
        /// <summary>
        /// Posts to the handler named "invokeAction", so that name must match the one registered
        /// and removed below.
        /// </summary>
        const string jsMethod = "window.MobileApp = { invokeMethodFromJavascript: function (methodName, methodData) { window.webkit.messageHandlers.invokeAction.postMessage(JSON.stringify({ method: methodName, data: methodData })); } };";
        WKUserContentController userController;

        protected override void OnElementChanged(ElementChangedEventArgs<HybridWebView> e)
        {
            base.OnElementChanged(e);

            if (e.OldElement != null)
            {
                userController.RemoveAllUserScripts();
                userController.RemoveScriptMessageHandler("invokeAction");
                MessagingCenter.Unsubscribe<HybridWebView, string>(this, "JavascriptInjectionRequest");
                e.OldElement.Cleanup();
            }
            if (e.NewElement != null)
            {
                // The native view is built only once; later element changes reuse it and its
                // existing controller.
                if (Control == null)
                {
                    userController = new WKUserContentController();
                    // Injected after each document has loaded, into every frame rather than only
                    // the main one.
                    userController.AddUserScript(new WKUserScript(new NSString(jsMethod), WKUserScriptInjectionTime.AtDocumentEnd, false));
                    userController.AddScriptMessageHandler(this, "invokeAction");
                    var webView = new WKWebView(CGRect.Empty, new WKWebViewConfiguration { UserContentController = userController });
                    webView.NavigationDelegate = new NavigationDelegate(this);
                    SetNativeControl(webView);
                }
                // Filtered to the new element as sender, so requests from other HybridWebViews are
                // not run here.
                MessagingCenter.Subscribe<HybridWebView, string>(this, "JavascriptInjectionRequest", (sender, javascript) =>
                {
                    Control.EvaluateJavaScript(javascript, null);
                }, e.NewElement);

                // A bundled LocalFile wins over Uri; its path is taken relative to the app bundle
                // and loaded as a file URL.
                if (!string.IsNullOrEmpty(Element.LocalFile))
                {
                    string fileName = Path.Combine(NSBundle.MainBundle.BundlePath, Element.LocalFile);
                    Control.LoadRequest(new NSUrlRequest(new NSUrl(fileName, false)));
                }
                else if (!string.IsNullOrEmpty(Element.Uri))
                {
                    Control.LoadRequest(new NSUrlRequest(new NSUrl(Element.Uri)));
                }
            }
        }

        /// <summary>
        /// The page posts {method, data} as JSON; data that is not a string is handed on as its JSON text.
        /// </summary>
        public void DidReceiveScriptMessage(WKUserContentController userContentController, WKScriptMessage message)
        {
            // Body holds the string built by JSON.stringify; a message without "method" makes
            // GetProperty throw.
            using (var call = JsonDocument.Parse(message.Body.ToString()))
            {
                string method = call.RootElement.GetProperty("method").GetString();
                string data = null;
                if (call.RootElement.TryGetProperty("data", out var value) && value.ValueKind != JsonValueKind.Null)
                {
                    // For example data "x" gives x, {"a":1} gives {"a":1} and 5 gives 5, while
                    // null or absent data stays null.
                    data = value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText();
                }
                Element?.InvokeAction(method, data);
            }
        }

        class NavigationDelegate : WKNavigationDelegate
        {
            readonly HybridWebViewRenderer renderer;

            public NavigationDelegate(HybridWebViewRenderer renderer)
            {
                this.renderer = renderer;
            }

            public override void DidStartProvisionalNavigation(WKWebView webView, WKNavigation navigation)
            {
                renderer.Element?.InvokeStarted();
            }

            public override void DidFinishNavigation(WKWebView webView, WKNavigation navigation)
            {
                renderer.Element?.InvokeCompleted();
            }

            public override void DidFailProvisionalNavigation(WKWebView webView, WKNavigation navigation, NSError error)
            {
                renderer.Element?.InvokeFailed((int)error.Code);
            }
        }
    }
}
