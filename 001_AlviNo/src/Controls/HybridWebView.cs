/*
 * WebView subclass that gives page code and outside code a shared contract. It carries a Uri or a
 * local file to load and sends JavaScript injection requests through MessagingCenter. A JavaScript
 * evaluator flows back to bound sources through a one-way-to-source property. The public Invoke
 * methods let outside code pass page messages to one registered callback on the main thread and
 * report loading start, finish or failure as events.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace AlviNo.Controls
{
    public class HybridWebView : WebView
    {
        /// <summary>
        /// Single (method, data) callback: RegisterAction replaces any earlier one, and Cleanup
        /// clears it so that InvokeAction does nothing.
        /// </summary>
        Action<string, string> _action;

        public static readonly BindableProperty UriProperty = BindableProperty.Create(
            propertyName: "Uri",
            returnType: typeof(string),
            declaringType: typeof(HybridWebView),
            defaultValue: default(string));

        public string Uri
        {
            get { return (string)GetValue(UriProperty); }
            set { SetValue(UriProperty, value); }
        }

        public static readonly BindableProperty LocalFileProperty = BindableProperty.Create(
            propertyName: "LocalFile",
            returnType: typeof(string),
            declaringType: typeof(HybridWebView),
            defaultValue: default(string));

        public string LocalFile
        {
            get { return (string)GetValue(LocalFileProperty); }
            set { SetValue(LocalFileProperty, value); }
        }

        public void RegisterAction(Action<string, string> callback)
        {
            _action = callback;
        }

        public void Cleanup()
        {
            _action = null;
        }

        public void InjectJavascript(string javascript)
        {
            // Sent with this control as sender under the name JavascriptInjectionRequest; it has
            // an effect only if something subscribed to that name.
            MessagingCenter.Send(this, "JavascriptInjectionRequest", javascript);
        }

        /// <summary>
        /// OneWayToSource: a function assigned on the control is pushed to the bound source, so a
        /// view model can receive the evaluator.
        /// </summary>
        public static BindableProperty EvaluateJavascriptProperty = BindableProperty.Create(nameof(EvaluateJavascript), typeof(Func<string, Task<string>>), typeof(HybridWebView), null, BindingMode.OneWayToSource);

        public Func<string, Task<string>> EvaluateJavascript
        {
            get => (Func<string, Task<string>>)GetValue(EvaluateJavascriptProperty);
            set => SetValue(EvaluateJavascriptProperty, value);
        }

        public void InvokeAction(string method, string data)
        {
            // Messages with null data are dropped, as are all messages while no callback is
            // registered.
            if (_action == null || data == null)
                return;

            if (MainThread.IsMainThread)
                _action(method, data);
            else
            {
                // Queued onto the UI thread; ?. re-checks the callback because Cleanup may clear
                // it before the queued work runs.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    _action?.Invoke(method, data);
                });
            }
        }

        public event EventHandler LoadingStart;
        public event EventHandler LoadingFinished;
        public event EventHandler LoadingFailed;

        public int ErrorKind
        {
            get;
            set;
        }

        public void InvokeCompleted()
        {
            // Events are raised with null EventArgs, so handlers must not use e.
            if (LoadingFinished != null)
                LoadingFinished(this, null);
        }

        public void InvokeStarted()
        {
            if (LoadingStart != null)
                LoadingStart(this, null);
        }

        public void InvokeFailed(int errorKind)
        {
            // With no subscriber, ErrorKind is not updated and keeps its previous value.
            if (LoadingFailed == null) return;

            ErrorKind = errorKind;
            LoadingFailed(this, null);
        }

    }
}
