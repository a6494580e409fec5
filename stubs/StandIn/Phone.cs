// Stand-in device: the phone that AlviNo's heads run on here (no Android or iOS exists on this machine).
// One main thread with a queue, the console (input lines in, effect lines out), the `?` prompts, the device's
// settings (DEVICE_*), its network and installed apps, and Xamarin.Forms' platform services and screen.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace StandIn
{
    /// <summary>A renderer that the device creates for a view of the page it shows.</summary>
    public interface IRenderer
    {
        void SetElement(VisualElement element);
        object NativeView { get; }
    }

    /// <summary>A native web view: its page runs on a <see cref="WebEngine"/>.</summary>
    public interface IHasEngine
    {
        WebEngine Engine { get; }
    }

    public class InstalledApp
    {
        public string Package, Label;
        public string[] Schemes;
    }

    public static class Phone
    {
        public static string Platform;
        /// <summary>The head that runs: its assembly registers the renderers and DependencyService classes.</summary>
        public static Assembly Head;
        public static string Home;
        public static bool Online;
        /// <summary>Joined a network that has no internet access (`net local`).</summary>
        public static bool Local;
        public static bool HasCamera, HasFingerprint;
        public static List<InstalledApp> Apps;
        public static Dictionary<string, string> Hosts;
        /// <summary>The Android activity that Forms.Init was given (renderers take it); none on iOS.</summary>
        public static object Context;
        public static Action BackPressed;
        public static event Action Booting;

        static BlockingCollection<Action> queue;
        static Thread mainThread;
        static readonly Queue<TaskCompletionSource<string>> answers = new Queue<TaskCompletionSource<string>>();
        static readonly object outLock = new object();
        static readonly Dictionary<VisualElement, IRenderer> renderers = new Dictionary<VisualElement, IRenderer>();
        static Page shown;

        public static bool IsMainThread => Thread.CurrentThread == mainThread;

        /// <summary>Boots the device with a head and runs its main loop until the app closes or `quit`.</summary>
        public static void Run(string platform, Assembly head, Action start)
        {
            Platform = platform;
            Head = head;
            Home = Setting("DEVICE_HOME") ?? Directory.CreateTempSubdirectory("device-").FullName;
            Directory.CreateDirectory(Home);
            Online = Setting("DEVICE_NETWORK") != "off";
            Local = false;
            HasCamera = Setting("DEVICE_CAMERA") != "none";
            HasFingerprint = Setting("DEVICE_FINGERPRINT") != "none";
            Hosts = (Setting("DEVICE_HOSTS") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split('=', 2)).ToDictionary(p => p[0].Trim().ToLowerInvariant(), p => p[1].Trim().TrimEnd('/'));
            string appsFile = Setting("DEVICE_APPS") ?? Path.Combine(AppContext.BaseDirectory, "device", "apps.txt");
            Apps = File.ReadAllLines(appsFile).Where(l => l.Contains('|')).Select(l => l.Split('|'))
                .Select(p => new InstalledApp { Package = p[0], Label = p[1], Schemes = p[2].Split(' ', StringSplitOptions.RemoveEmptyEntries) }).ToList();
            renderers.Clear();
            shown = null;
            answers.Clear();
            Booting?.Invoke();

            var loop = new BlockingCollection<Action>();
            queue = loop;
            mainThread = Thread.CurrentThread;
            var oldContext = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new LoopContext());
            var input = Console.In;
            var reader = new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null && !loop.IsAddingCompleted)
                {
                    string l = line;
                    Add(loop, () => Input(l));
                }
                Add(loop, Quit);
            }) { IsBackground = true };
            Post(start);
            reader.Start();
            foreach (var action in loop.GetConsumingEnumerable())
            {
                try
                {
                    action();
                    ShowScreen();
                }
                catch (Exception e)
                {
                    Out("error " + e.GetBaseException().Message);
                }
            }
            foreach (var renderer in renderers.Values)
                (renderer as IDisposable)?.Dispose();
            SynchronizationContext.SetSynchronizationContext(oldContext);
        }

        public static string Setting(string name)
        {
            string value = System.Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? null : value;
        }

        public static void Post(Action action) => Add(queue, action);

        static void Add(BlockingCollection<Action> loop, Action action)
        {
            try
            {
                if (loop != null && !loop.IsAddingCompleted)
                    loop.Add(action);
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>Ends the main loop: the app is closed.</summary>
        public static void Quit()
        {
            queue?.CompleteAdding();
        }

        public static void Out(string line)
        {
            lock (outLock)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }

        /// <summary>Asks the user: prints `? question`, and the next input line answers it.</summary>
        public static Task<string> Ask(string question)
        {
            var answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (answers)
            {
                answers.Enqueue(answer);
                Out("? " + question);
            }
            return answer.Task;
        }

        public static async Task<bool> AskYes(string question)
        {
            return (await Ask(question + " (y/n)")).Trim().ToLowerInvariant().StartsWith("y");
        }

        static void Input(string line)
        {
            lock (answers)
            {
                if (answers.Count > 0)
                {
                    answers.Dequeue().SetResult(line);
                    return;
                }
            }
            string[] words = line.Trim().Split(' ', 2);
            string rest = words.Length > 1 ? words[1].Trim() : "";
            Page page = Screen();
            switch (words[0])
            {
                case "js":
                case "link":
                    var web = Web(page);
                    if (web == null)
                        Out("error no web view on the screen");
                    else if (words[0] == "js")
                        web.Run(rest);
                    else
                        web.Load(rest);
                    break;
                case "back":
                    BackPressed?.Invoke();
                    break;
                case "tap":
                    var button = page?.FindByName<Button>(rest);
                    if (button != null && button.IsEnabled && Visible(button))
                        ((IButtonController)button).SendClicked();
                    else
                        Out("error no button " + rest);
                    break;
                case "pull":
                    var refresh = Views(page).OfType<RefreshView>().FirstOrDefault();
                    if (refresh != null && refresh.IsEnabled)
                        refresh.IsRefreshing = true;
                    break;
                case "net":
                    var access = Xamarin.Essentials.Connectivity.NetworkAccess;
                    Online = rest == "on";
                    Local = rest == "local";
                    if (Xamarin.Essentials.Connectivity.NetworkAccess != access)
                        Xamarin.Essentials.Connectivity.Changed();
                    break;
                case "quit":
                    Quit();
                    break;
                case "":
                    break;
                default:
                    Out("error unknown input " + line);
                    break;
            }
        }

        static bool Visible(Element element)
        {
            for (; element != null; element = element.Parent)
                if (element is VisualElement v && !v.IsVisible)
                    return false;
            return true;
        }

        static WebEngine Web(Page page)
        {
            foreach (var view in Views(page))
                if (renderers.TryGetValue(view, out var renderer) && renderer.NativeView is IHasEngine web)
                    return web.Engine;
            return null;
        }

        static IEnumerable<VisualElement> Views(Element element)
        {
            if (element == null)
                yield break;
            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                if (child is VisualElement v)
                    yield return v;
                foreach (var d in Views(child))
                    yield return d;
            }
        }

        /// <summary>The current page: the top of the modal stack, else the NavigationPage's current page.</summary>
        public static Page Screen()
        {
            Page main = Xamarin.Forms.Application.Current?.MainPage;
            if (main == null)
                return null;
            var modal = main.Navigation.ModalStack.LastOrDefault();
            Page page = modal ?? main;
            while (page is NavigationPage nav && nav.CurrentPage != null)
                page = nav.CurrentPage;
            return page;
        }

        static void ShowScreen()
        {
            Page page = Screen();
            if (page == null || page == shown)
                return;
            foreach (var view in Views(page).Where(v => !renderers.ContainsKey(v)))
            {
                Type type = Registrar.Registered.GetHandlerTypeForObject(view);
                if (type == null || !typeof(IRenderer).IsAssignableFrom(type))
                    continue;
                var renderer = (IRenderer)(Context != null ? Activator.CreateInstance(type, Context) : Activator.CreateInstance(type));
                renderers[view] = renderer;
                renderer.SetElement(view);
            }
            for (Element e = page; e != null; e = e.Parent)
                if (e is VisualElement v)
                    v.IsPlatformEnabled = true;
            var old = shown;
            shown = page;
            old?.SendDisappearing();
            page.SendAppearing();
        }

        /// <summary>Xamarin.Forms on this device: platform services, system resources, renderers, alerts.</summary>
        public static void InitForms()
        {
            Device.PlatformServices = new Services();
            DependencyService.Register<ISystemResourcesProvider, Resources>();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
            MessagingCenter.Unsubscribe<Page, AlertArguments>(typeof(Phone), Page.AlertSignalName);
            // Every alert is printed and completed with true at once, as though its accept button
            // were pressed; on a real platform a dialog is shown and the result waits for the
            // user's choice.
            MessagingCenter.Subscribe<Page, AlertArguments>(typeof(Phone), Page.AlertSignalName, (page, alert) =>
            {
                Out("alert " + alert.Title + ": " + alert.Message);
                alert.SetResult(true);
            });
        }

        /// <summary>Starts the app that the head loaded, as the platform does once its window shows.</summary>
        public static void Start(Xamarin.Forms.Application app)
        {
            Post(app.SendStart);
        }

        /// <summary>The device's network: a URL on a host of DEVICE_HOSTS goes to that base.</summary>
        public static Uri Route(Uri uri)
        {
            if (Hosts != null && Hosts.TryGetValue(uri.Host.ToLowerInvariant(), out var target))
                return new Uri(target + uri.PathAndQuery);
            return uri;
        }

        public static readonly HttpClient Http = new HttpClient(new NetworkHandler());

        /// <summary>Whether an installed app opens this URI's scheme; the first such app, or the named package.</summary>
        public static InstalledApp Resolve(string uri, string package = null)
        {
            int colon = uri.IndexOf(':');
            string scheme = colon > 0 ? uri.Substring(0, colon).ToLowerInvariant() : "";
            return Apps.FirstOrDefault(a => a.Schemes.Contains(scheme) && (package == null || a.Package == package));
        }

        /// <summary>Another app opens the URI, or an ActivityNotFoundException-like error when none can.</summary>
        public static void Open(string uri, string package = null)
        {
            var app = Resolve(uri, package) ?? throw new InvalidOperationException("No Activity found to handle " + uri);
            Out("start " + uri + " " + app.Package);
        }

        /// <summary>The app's package name or version ("package", "version"), from the head's manifest or Info.plist.</summary>
        public static string Manifest(string key)
        {
            if (Platform == "Android")
            {
                var root = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Properties", "AndroidManifest.xml")).Root;
                return key == "package" ? (string)root.Attribute("package") : (string)root.Attribute(XName.Get("versionName", "http://schemas.android.com/apk/res/android"));
            }
            var entries = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Info.plist")).Root.Element("dict").Elements().ToList();
            string name = key == "package" ? "CFBundleIdentifier" : "CFBundleShortVersionString";
            return entries[entries.FindIndex(e => e.Value == name) + 1].Value;
        }

        public static string Storage(params string[] parts)
        {
            string path = Path.Combine(new[] { Home }.Concat(parts).ToArray());
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }

        class LoopContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => Phone.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => d(state);
            public override SynchronizationContext CreateCopy() => this;
        }

        class Resources : ISystemResourcesProvider
        {
            /// <summary>
            /// This gives an empty dictionary, so no system style keys resolve here, unlike the
            /// platform providers, which fill it with the platform's built-in text styles.
            /// </summary>
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        class NoTicker : Ticker
        {
            /// <summary>
            /// Both timer hooks do nothing, so Forms animations driven by this ticker never
            /// advance, unlike the platform tickers, which fire on each display frame while
            /// enabled.
            /// </summary>
            protected override void EnableTimer() { }
            protected override void DisableTimer() { }
        }

        class Services : IPlatformServices
        {
            public bool IsInvokeRequired => !IsMainThread;
            /// <summary>
            /// The theme is always Light here, whereas a real platform reports the system's current
            /// light or dark setting.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;
            public string RuntimePlatform => Platform;
            public void BeginInvokeOnMainThread(Action action) => Post(action);
            public Ticker CreateTicker() => new NoTicker();
            /// <summary>
            /// Only the head assembly is given, whereas the platform services return every assembly
            /// loaded in the app domain, so export attributes in other assemblies are not seen.
            /// </summary>
            public Assembly[] GetAssemblies() => new[] { Head };
            public string GetHash(string input) => GetMD5Hash(input);
            public string GetMD5Hash(string input) => Convert.ToHexString(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(input)));
            /// <summary>
            /// Every named size gives 14 regardless of the size asked for or the element type,
            /// while the platforms return a different font size for each NamedSize value.
            /// </summary>
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 14;
            public Color GetNamedColor(string name) => Color.Default;
            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => Http.GetStreamAsync(uri, cancellationToken);
            /// <summary>
            /// App isolated storage throws here, unlike the platforms, which return a store for the
            /// app's files.
            /// </summary>
            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
            /// <summary>
            /// The URI is only printed as a browser line; a platform hands it to the system browser
            /// or another app.
            /// </summary>
            public void OpenUriAction(Uri uri) => Out("browser " + uri);
            public void QuitApplication() => Quit();
            /// <summary>
            /// Every view measures as an empty size request here, whereas the platforms measure the
            /// view's native control through its renderer.
            /// </summary>
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest();

            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                var loop = queue;
                Timer timer = null;
                timer = new Timer(_ =>
                {
                    if (loop.IsAddingCompleted)
                    {
                        timer.Dispose();
                        return;
                    }
                    Post(() =>
                    {
                        if (!callback())
                            timer.Dispose();
                    });
                }, null, interval, interval);
            }
        }
    }

    /// <summary>The phone's network stack: routes DEVICE_HOSTS and fails while the device is offline.</summary>
    public class NetworkHandler : HttpClientHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (!Phone.Online)
                throw new HttpRequestException("net::ERR_INTERNET_DISCONNECTED");
            request.RequestUri = Phone.Route(request.RequestUri);
            return base.SendAsync(request, cancellationToken);
        }
    }
}
