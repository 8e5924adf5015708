// Stand-in for the phone that hosts the app: does what Android and the Xamarin.Forms renderers do
// for it, and no more. It runs the main thread (a queue of calls, the timers and a ticker for the
// animations), keeps the app's properties in the file that PHONE_PROPERTIES names, shows the page
// that the app puts up (Appearing, Disappearing, alerts), gives each web view a stand-in that
// fetches its page over HTTP, and draws toolbar badges. Screen() prints what the phone shows.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using RenleVia.V5;
using RenleVia.V5.Controls;
using RenleVia.V5.Services;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Phone
{
    public class Phone : IPlatformServices, IDeserializer, ISystemResourcesProvider, IToolbarItemBadgeService
    {
        class PhoneTimer
        {
            public DateTime Due;
            public TimeSpan Interval;
            public Func<bool> Callback;
        }

        class PhoneTicker : Ticker
        {
            public bool Enabled;

            protected override void EnableTimer() => Enabled = true;

            protected override void DisableTimer() => Enabled = false;

            public void Signal() => SendSignals();
        }

        class MainThreadContext : SynchronizationContext
        {
            readonly Phone phone;

            public MainThreadContext(Phone phone) => this.phone = phone;

            public override void Post(SendOrPostCallback d, object state) => phone.BeginInvokeOnMainThread(() => d(state));

            public override SynchronizationContext CreateCopy() => this;
        }

        readonly ConcurrentQueue<Action> queue = new();
        readonly AutoResetEvent wake = new(false);
        readonly List<PhoneTimer> timers = new();
        readonly PhoneTicker ticker = new();
        readonly HttpClient http = new();
        readonly HashSet<WebView> webViews = new();
        readonly Dictionary<WebView, string> pages = new();
        readonly Dictionary<ToolbarItem, string> badges = new();
        readonly List<string> events = new();
        Thread mainThread;
        DateTime nextTick;
        int fetches;

        App App { get; set; }

        public Page Shown { get; private set; }

        /// <summary>
        /// What Forms.Init and LoadApplication do on a phone: the platform's services, then the
        /// app, started.
        /// </summary>
        public void Start()
        {
            mainThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(new MainThreadContext(this));
            Device.PlatformServices = this;
            Ticker.SetDefault(ticker);
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(this);
            DependencyService.RegisterSingleton<IDeserializer>(this);
            DependencyService.RegisterSingleton<IToolbarItemBadgeService>(this);
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, alert) =>
            {
                events.Add($"alert: {alert.Title}: {alert.Message} [{alert.Cancel}]" + (alert.Accept == null ? "" : $" [{alert.Accept}]"));
                // Each alert is answered at once with false, as if cancel were tapped, unlike a
                // phone, which waits for the user's tap.
                alert.SetResult(false);
            });
            App = new App();
            App.SendStart();
            Settle();
        }

        public void Run(string line)
        {
            var parts = line.Trim().Split(' ', 2);
            var arg = parts.Length > 1 ? parts[1] : "";
            var args = arg.Split(' ', 2);
            switch (parts[0])
            {
                case "type":
                    Find<Entry>(Shown).First(e => e.StyleId == args[0]).Text = args.Length > 1 ? args[1] : "";
                    break;
                case "enter":
                    Find<Entry>(Shown).First(e => e.StyleId == arg).SendCompleted();
                    break;
                case "tap":
                    Tap(arg);
                    break;
                case "go":
                    var going = Shell.Current.GoToAsync(arg);
                    Settle();
                    going.GetAwaiter().GetResult();
                    break;
                case "js":
                    Find<HybridWebView>(Shown).First().InvokeAction(args[0], args.Length > 1 ? args[1] : null);
                    break;
                case "sleep":
                    App.SendSleep();
                    break;
                case "resume":
                    App.SendResume();
                    break;
                case "wait":
                    Pump(DateTime.Now.AddSeconds(double.Parse(arg, CultureInfo.InvariantCulture)));
                    break;
                default:
                    throw new ArgumentException("unknown command: " + parts[0]);
            }
            Settle();
        }

        /// <summary>
        /// Runs every timer now, as if its interval had passed.
        /// </summary>
        public void FireTimers()
        {
            foreach (var timer in timers)
                timer.Due = DateTime.Now;
            Settle();
        }

        void Tap(string text)
        {
            if (App.MainPage is Shell shell && shell.CurrentItem.Items.FirstOrDefault(s => s.Title == text) is ShellSection tab)
                shell.CurrentItem.CurrentItem = tab;
            else
                ((IButtonController)Find<Button>(Shown).First(b => b.Text == text)).SendClicked();
        }

        /// <summary>
        /// The page on the screen: MainPage, or the page that the shell presents in its tab.
        /// </summary>
        Page Current()
        {
            if (!(App.MainPage is Shell shell))
                return App.MainPage;
            var section = shell.CurrentItem.CurrentItem;
            ((IShellContentController)section.CurrentItem).GetOrCreateContent();
            return App.MainPage == shell ? ((IShellSectionController)section).PresentedPage : Current();
        }

        /// <summary>
        /// Runs the main thread until the app is idle, showing each page that it puts up.
        /// </summary>
        void Settle()
        {
            while (true)
            {
                Pump(DateTime.Now);
                var page = Current();
                if (page == Shown)
                    return;
                Shown?.SendDisappearing();
                Shown = page;
                page.IsPlatformEnabled = true;
                foreach (var web in Find<WebView>(page).Where(webViews.Add))
                {
                    ((IWebViewController)web).EvaluateJavaScriptRequested += script =>
                    {
                        events.Add("script: " + script);
                        // No script runs here: each evaluation only logs the script and returns
                        // the string "null", unlike a phone's web view, which runs it in the page
                        // and returns its result.
                        return Task.FromResult("null");
                    };
                    web.PropertyChanged += (sender, e) =>
                    {
                        if (e.PropertyName == WebView.SourceProperty.PropertyName)
                            Load(web);
                    };
                    Load(web);
                }
                page.SendAppearing();
            }
        }

        /// <summary>
        /// Runs queued calls, due timers and animation ticks until the given time, then until
        /// nothing is left to do but the timers.
        /// </summary>
        void Pump(DateTime until)
        {
            while (true)
            {
                while (queue.TryDequeue(out var action))
                    action();
                var now = DateTime.Now;
                foreach (var timer in timers.Where(t => t.Due <= now).ToList())
                {
                    timer.Due = now + timer.Interval;
                    if (!timer.Callback())
                        timers.Remove(timer);
                }
                if (ticker.Enabled && now >= nextTick)
                {
                    nextTick = now.AddMilliseconds(16);
                    ticker.Signal();
                }
                if (!queue.IsEmpty)
                    continue;
                if (now >= until && fetches == 0 && !ticker.Enabled)
                    return;
                var next = timers.Select(t => t.Due).Append(until > now ? until : now.AddMilliseconds(50)).Min();
                if (ticker.Enabled && nextTick < next)
                    next = nextTick;
                if (next > now)
                    wake.WaitOne(next - now);
            }
        }

        /// <summary>
        /// The stand-in web view: Navigating (which the page may cancel), the page fetched over
        /// HTTP, then Navigated.
        /// </summary>
        void Load(WebView web)
        {
            if (!(web.Source is UrlWebViewSource source) || string.IsNullOrEmpty(source.Url))
                return;
            var url = source.Url;
            var navigating = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, source, url);
            ((IWebViewController)web).SendNavigating(navigating);
            if (navigating.Cancel)
                return;
            Interlocked.Increment(ref fetches);
            http.GetStringAsync(url).ContinueWith(fetch => BeginInvokeOnMainThread(() =>
            {
                Interlocked.Decrement(ref fetches);
                // Only the fetched page's text is kept, with the title and tags stripped; nothing
                // in the page runs, unlike a phone's web view, which renders it.
                pages[web] = url + Environment.NewLine + "  " + (fetch.IsFaulted ? "error: " + fetch.Exception.InnerException.Message : Text(fetch.Result));
                ((IWebViewController)web).SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, source, url,
                    fetch.IsFaulted ? WebNavigationResult.Failure : WebNavigationResult.Success));
            }), TaskScheduler.Default);
        }

        static string Text(string html)
        {
            var text = Regex.Replace(Regex.Replace(html, "<title>.*?</title>", ""), "<[^>]+>", " ");
            return Regex.Replace(WebUtility.HtmlDecode(text), @"\s+", " ").Trim();
        }

        static IEnumerable<T> Find<T>(Element root) where T : Element
        {
            if (root is T found)
                yield return found;
            foreach (var child in ((IElementController)root).LogicalChildren)
                foreach (var element in Find<T>(child))
                    yield return element;
        }

        /// <summary>
        /// The screen as text: the page, its entries, buttons, toolbar badges and web view, the
        /// tabs, and the alerts and scripts since the last screen.
        /// </summary>
        public string Screen()
        {
            var screen = new StringBuilder($"== {Shown.GetType().Name}: {Shown.Title}").AppendLine();
            if (App.MainPage is Shell shell)
                screen.AppendLine("tabs: " + string.Join(" ", shell.CurrentItem.Items.Select(t => t == shell.CurrentItem.CurrentItem ? $"[{t.Title}]" : t.Title)));
            foreach (var entry in Find<Entry>(Shown))
                screen.AppendLine($"{entry.StyleId}: " + (entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text));
            foreach (var button in Find<Button>(Shown))
                screen.AppendLine($"button: {button.Text}");
            foreach (var item in Shown.ToolbarItems)
                screen.AppendLine("toolbar badge: " + (badges.TryGetValue(item, out var badge) ? badge : "none"));
            foreach (var web in Find<WebView>(Shown).Where(pages.ContainsKey))
                screen.AppendLine("web: " + pages[web]);
            events.ForEach(e => screen.AppendLine(e));
            events.Clear();
            return screen.ToString();
        }

        public void SetBadge(Page page, ToolbarItem item, string value, Color backgroundColor, Color textColor) => badges[item] = value;

        string PropertiesFile => Environment.GetEnvironmentVariable("PHONE_PROPERTIES") is { Length: > 0 } file ? file : "phone-properties.json";

        public Task<IDictionary<string, object>> DeserializePropertiesAsync() => Task.FromResult<IDictionary<string, object>>(
            File.Exists(PropertiesFile) ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(PropertiesFile)) : new Dictionary<string, object>());

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            File.WriteAllText(PropertiesFile, JsonConvert.SerializeObject(properties));
            return Task.CompletedTask;
        }

        public IResourceDictionary GetSystemResources() => new ResourceDictionary();

        public bool IsInvokeRequired => Thread.CurrentThread != mainThread;

        public void BeginInvokeOnMainThread(Action action)
        {
            queue.Enqueue(action);
            wake.Set();
        }

        /// <summary>
        /// These timers fire only while the phone pumps its main thread (after each command, during
        /// wait, or from FireTimers), unlike a phone, whose timers fire as time passes.
        /// </summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback) =>
            BeginInvokeOnMainThread(() => timers.Add(new PhoneTimer { Due = DateTime.Now + interval, Interval = interval, Callback = callback }));

        public Ticker CreateTicker() => ticker;

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input)));

        /// <summary>
        /// Every named size is 14 in this stub, unlike Android, which gives each NamedSize its own
        /// size.
        /// </summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 14;

        public Color GetNamedColor(string name) => Color.Default;

        /// <summary>
        /// Always Light here, unlike a phone, which reports the user's light or dark setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => http.GetStreamAsync(uri, cancellationToken);

        /// <summary>
        /// An empty size for every view, unlike Android, which measures the native view within the
        /// constraints.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest();

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

        /// <summary>
        /// Opening a link throws in this stub, where a phone hands the address to another app.
        /// </summary>
        public void OpenUriAction(Uri uri) => throw new NotSupportedException();

        /// <summary>
        /// Quitting throws in this stub, where a phone closes the app.
        /// </summary>
        public void QuitApplication() => throw new NotSupportedException();
    }
}
