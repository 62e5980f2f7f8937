// Stands in for the phone's screen and its user: launches the app as Android does, plays the part of the Forms
// renderers and platform (pages appear and disappear as pushes, pops and modal pages take their time, alerts, action
// sheets and prompts show), takes the user's commands and shows the screen as text once the app has gone quiet.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Host
{
    public sealed class Phone : IDisposable, INavigation
    {
        /// <summary>DataWedge's extras in the intent it broadcasts for a scan.</summary>
        private const string DataWedge = "com.motorolasolutions.emdk.datawedge.";
        private readonly Looper looper = Looper.Instance;
        private readonly List<Dialog> dialogs = new List<Dialog>();
        private readonly List<Exception> crashes = new List<Exception>();
        private readonly HashSet<Page> watched = new HashSet<Page>();
        /// <summary>The page each NavigationPage's renderer shows; null while its fragment transaction is pending.</summary>
        private readonly Dictionary<NavigationPage, Page> fronts = new Dictionary<NavigationPage, Page>();
        /// <summary>The modal pages the platform holds for the app (Forms' Android platform is the app's NavigationProxy.Inner).</summary>
        private readonly List<Page> modals = new List<Page>();
        private readonly StreamWriter log;
        private readonly string home = Environment.GetEnvironmentVariable("HOME");
        private List<Page> shown = new List<Page>();
        private List<Page> enabled = new List<Page>();
        private Application app;
        private bool syncing, again;
        /// <summary>Modal pages sliding in or out: nothing is in front until they stop.</summary>
        private int moving;

        /// <summary>A phone whose app keeps its data (files, preferences, Documents) in the folder.</summary>
        public Phone(string dataDir)
        {
            DataDir = Path.GetFullPath(dataDir);
            // The reader transports wait on pool threads (blocking reads, send signals); a pool that starts with one
            // thread a core would hold their reads back for seconds on a small machine.
            ThreadPool.SetMinThreads(Math.Max(16, Environment.ProcessorCount), Math.Max(16, Environment.ProcessorCount));
            Directory.CreateDirectory(Path.Combine(DataDir, "Documents"));
            // The user's Documents folder (Environment.SpecialFolder.Personal) is $HOME/Documents.
            Environment.SetEnvironmentVariable("HOME", DataDir);
            Simulated.Phone.DataRoot = DataDir;
            Simulated.Phone.MainThread = looper;
            LoadLibraries();
            log = new StreamWriter(Path.Combine(DataDir, "logcat.txt"), true) { AutoFlush = true };
            Simulated.Phone.Log = log;
            looper.Crashed += OnCrash;
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, a) => dialogs.Add(new Dialog(
                "alert " + Quote(a.Title) + ": " + a.Message, new[] { a.Accept, a.Cancel }, answer => a.SetResult(answer == a.Accept), () => a.SetResult(false))));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, a) => dialogs.Add(new Dialog(
                "sheet " + Quote(a.Title), new[] { a.Destruction }.Concat(a.Buttons).Append(a.Cancel).ToArray(), a.SetResult, () => a.SetResult(null))));
            MessagingCenter.Subscribe<Page, PromptArguments>(this, Page.PromptSignalName, (page, a) => dialogs.Add(new Dialog(
                "prompt " + Quote(a.Title) + ": " + a.Message + (a.InitialValue?.Length > 0 ? " " + Quote(a.InitialValue) : ""), new[] { a.Accept, a.Cancel },
                answer => a.SetResult(answer == a.Cancel ? null : answer), () => a.SetResult(null), true)));
        }

        public string DataDir { get; }

        /// <summary>Loads the platform libraries the phone holds beside the app (the Zebra reader's SDK), so that Forms'
        /// DependencyService, which looks once, when first asked, finds the implementations they declare.</summary>
        public static void LoadLibraries()
        {
            Assembly.Load("Zebra.Stubs");
        }

        /// <summary>The pages in front, the outermost first (the top modal page, else the main page, and their current pages).</summary>
        public IReadOnlyList<Page> Pages => looper.Invoke(Chain);

        /// <summary>The innermost page in front.</summary>
        public Page Page => Pages.LastOrDefault();

        /// <summary>The texts of the open dialogs, the top one last.</summary>
        public IReadOnlyList<string> Dialogs => looper.Invoke(() => dialogs.Select(d => d.Text).ToList());

        /// <summary>Taps the app's icon: Android starts its MainLauncher activity. Returns the first screen.</summary>
        public string Start()
        {
            Simulated.Phone.Launch(typeof(LorreDor.Droid.SplashActivity).Assembly);
            return Settle();
        }

        /// <summary>Closes the app's activities (the process ends) and starts it again.</summary>
        public string Restart()
        {
            CancelDialogs();
            for (var activity = Simulated.Phone.CurrentActivity; activity != null; activity = Simulated.Phone.CurrentActivity)
            {
                activity.Finish();
                Settle();
            }
            looper.Invoke(Detach);
            // What the ended process held (its open files among them) is let go.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return Start();
        }

        /// <summary>Runs one command and returns the screen after it, once the app is quiet.</summary>
        public string Run(string command)
        {
            var words = command.Trim().Split(' ', 2);
            var rest = words.Length > 1 ? words[1].Trim() : "";
            string error = null;
            try
            {
                if (words[0] == "wait")
                {
                    Thread.Sleep(int.Parse(rest, CultureInfo.InvariantCulture));
                }
                else
                {
                    looper.Invoke(() => Do(words[0], rest), true);
                }
            }
            catch (Exception e) when (e is HostException || e is FormatException || e is ArgumentException)
            {
                error = "! " + e.Message + "\n";
            }
            // The reader's and the camera's work runs on threads of their own, unseen by the UI thread: it gets longer.
            return error + Settle("trigger tags camera".Split(' ').Contains(words[0]) ? 1000 : 150);
        }

        public void Dispose()
        {
            CancelDialogs();
            Simulated.Phone.Reset();
            looper.Invoke(Detach);
            looper.Crashed -= OnCrash;
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName);
            MessagingCenter.Unsubscribe<Page, PromptArguments>(this, Page.PromptSignalName);
            Simulated.Phone.Log = TextWriter.Null;
            log.Dispose();
            Environment.SetEnvironmentVariable("HOME", home);
        }

        /// <summary>Before the app is let go, its open dialogs are cancelled, as the back key would, so that no handler is
        /// left waiting for an answer (the idle wait would count it in every later command of the process).</summary>
        private void CancelDialogs()
        {
            while (looper.Invoke(() => dialogs.Count > 0))
            {
                Run("back");
            }
        }

        /// <summary>Waits until the app is quiet (nothing posted or due soon; no async handler still running, unless
        /// it waits for the user) and returns the screen.</summary>
        private string Settle(int quiet = 150)
        {
            var deadline = Environment.TickCount64 + 120000;
            while (Environment.TickCount64 < deadline)
            {
                Thread.Sleep(10);
                var waiting = looper.Operations > 0 && looper.Invoke(() => dialogs.Count == 0);
                if (looper.IsQuiet(waiting ? 2000 : quiet, 1000) && !looper.Invoke(Pass))
                {
                    break;
                }
            }
            return looper.Invoke(Show);
        }

        /// <summary>What the platform does between frames: take up a new application and bring the pages in front up to date.</summary>
        private bool Pass()
        {
            bool changed = false;
            if (Device.PlatformServices != null && !(Device.PlatformServices is Timers))
            {
                Device.PlatformServices = new Timers(Device.PlatformServices);
            }
            var current = Simulated.Phone.CurrentActivity != null ? Application.Current : null;
            if (current != app)
            {
                Detach();
                app = current;
                changed = true;
            }
            if (changed && app != null)
            {
                app.PropertyChanged += OnChanged;
                app.NavigationProxy.Inner = this;
            }
            return Sync() | changed;
        }

        private void Detach()
        {
            if (app == null)
            {
                return;
            }
            app.PropertyChanged -= OnChanged;
            foreach (var page in watched)
            {
                page.PropertyChanged -= OnChanged;
            }
            foreach (var nav in fronts.Keys)
            {
                nav.PushRequested -= OnPushed;
                nav.PopToRootRequested -= OnPushed;
                nav.PopRequested -= OnPopped;
            }
            watched.Clear();
            fronts.Clear();
            modals.Clear();
            moving = 0;
            for (int i = shown.Count - 1; i >= 0; i--)
            {
                shown[i].SendDisappearing();
            }
            enabled.ForEach(p => p.IsPlatformEnabled = false);
            shown.Clear();
            enabled.Clear();
            dialogs.Clear();
            app = null;
        }

        /// <summary>A new main page drops the modal pages (the platform starts a new navigation model); a NavigationPage's
        /// renderer follows its navigation requests, not its CurrentPage.</summary>
        private void OnChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Application.MainPage))
            {
                modals.Clear();
            }
            if (e.PropertyName == nameof(Application.MainPage) || e.PropertyName == nameof(NavigationPage.CurrentPage) && !(sender is NavigationPage))
            {
                Sync();
            }
        }

        private void OnPushed(object sender, NavigationRequestedEventArgs e) => Navigate((NavigationPage)sender, e.Page, e);

        private void OnPopped(object sender, NavigationRequestedEventArgs e) => Navigate((NavigationPage)sender, ((NavigationPage)sender).Peek(1), e);

        /// <summary>As Forms' Android NavigationPageRenderer: the page leaving the front disappears at once, the page coming
        /// appears when the fragment transaction runs (a later turn of the looper), and the push's or pop's task ends when
        /// the transition's timer fires after that (a pop takes the page off the stack only then).</summary>
        private void Navigate(NavigationPage nav, Page coming, NavigationRequestedEventArgs e)
        {
            var done = new TaskCompletionSource<bool>();
            e.Task = done.Task;
            fronts[nav] = null;
            Sync();
            looper.Post(_ => { fronts[nav] = coming; Sync(); }, null);
            looper.PostDelayed(TimeSpan.FromMilliseconds(e.Animated ? 220 : 1), () => done.SetResult(true));
        }

        /// <summary>As Forms' Android platform: the page in front disappears at once; the modal appears when it has slid in,
        /// before the push's task ends.</summary>
        Task INavigation.PushModalAsync(Page modal, bool animated)
        {
            var done = new TaskCompletionSource<bool>();
            modals.Add(modal);
            moving++;
            Sync();
            looper.PostDelayed(TimeSpan.FromMilliseconds(animated ? 300 : 0), () =>
            {
                moving--;
                Sync();
                done.SetResult(true);
            });
            return done.Task;
        }

        /// <summary>The modal disappears at once; the pop's task ends when it has slid out (at once, unanimated), and the
        /// page it uncovers appears after that (after what awaits the pop, when animated).</summary>
        Task<Page> INavigation.PopModalAsync(bool animated)
        {
            var done = new TaskCompletionSource<Page>();
            var modal = modals[modals.Count - 1];
            modals.Remove(modal);
            moving++;
            Sync();
            Action end = () =>
            {
                done.SetResult(modal);
                moving--;
                Sync();
            };
            if (animated)
            {
                looper.PostDelayed(TimeSpan.FromMilliseconds(300), end);
            }
            else
            {
                end();
            }
            return done.Task;
        }

        IReadOnlyList<Page> INavigation.ModalStack => modals;
        IReadOnlyList<Page> INavigation.NavigationStack => new List<Page>();
        Task INavigation.PushModalAsync(Page modal) => ((INavigation)this).PushModalAsync(modal, true);
        Task<Page> INavigation.PopModalAsync() => ((INavigation)this).PopModalAsync(true);
        Task INavigation.PushAsync(Page page) => throw Global();
        Task INavigation.PushAsync(Page page, bool animated) => throw Global();
        Task<Page> INavigation.PopAsync() => throw Global();
        Task<Page> INavigation.PopAsync(bool animated) => throw Global();
        Task INavigation.PopToRootAsync() => throw Global();
        Task INavigation.PopToRootAsync(bool animated) => throw Global();
        void INavigation.InsertPageBefore(Page page, Page before) => throw Global();
        void INavigation.RemovePage(Page page) => throw Global();

        private static Exception Global() => new InvalidOperationException("Not supported globally on Android, please use a NavigationPage.");

        /// <summary>As a renderer: pages that left the front disappear, pages that came appear; every page of the app
        /// is platform-enabled. Returns whether anything changed.</summary>
        private bool Sync()
        {
            if (syncing)
            {
                again = true;
                return true;
            }
            bool changed = false;
            syncing = true;
            try
            {
                do
                {
                    again = false;
                    var chain = Chain();
                    if (chain.SequenceEqual(shown))
                    {
                        continue;
                    }
                    changed = true;
                    var gone = shown.Except(chain).Reverse().ToList();
                    shown = chain;
                    var all = new List<Page>();
                    foreach (var root in new[] { app.MainPage }.Concat(app.NavigationProxy.ModalStack))
                    {
                        AddPages(root, all);
                    }
                    enabled.Except(all).ToList().ForEach(p => p.IsPlatformEnabled = false);
                    all.ForEach(p => p.IsPlatformEnabled = true);
                    enabled = all;
                    foreach (var page in chain.Where(p => p is IPageContainer<Page> && watched.Add(p)))
                    {
                        page.PropertyChanged += OnChanged;
                        if (page is NavigationPage nav)
                        {
                            nav.PushRequested += OnPushed;
                            nav.PopToRootRequested += OnPushed;
                            nav.PopRequested += OnPopped;
                            fronts[nav] = nav.CurrentPage;
                        }
                    }
                    gone.ForEach(p => p.SendDisappearing());
                    chain.ForEach(p => p.SendAppearing());
                }
                while (again);
            }
            finally
            {
                syncing = false;
            }
            return changed;
        }

        private List<Page> Chain()
        {
            var chain = new List<Page>();
            if (app?.MainPage == null || moving > 0)
            {
                return chain;
            }
            for (var page = modals.Count > 0 ? modals[modals.Count - 1] : app.MainPage; page != null;
                page = page is NavigationPage nav && fronts.TryGetValue(nav, out var front) ? front : (page as IPageContainer<Page>)?.CurrentPage)
            {
                chain.Add(page);
            }
            return chain;
        }

        private static void AddPages(Page page, List<Page> all)
        {
            all.Add(page);
            foreach (var child in ((IElementController)page).LogicalChildren.OfType<Page>())
            {
                AddPages(child, all);
            }
        }

        private string Show()
        {
            var chain = Chain();
            var text = (app == null ? "(the app is not on the screen)\n" : "") + new Screen(chain, app?.NavigationProxy.ModalStack.Count > 0).ToString()
                + string.Concat(dialogs.Select(d => d.Text + "\n"))
                + string.Concat(crashes.Select(e => "! crash: " + e.GetType().Name + ": " + e.Message + "\n"));
            crashes.Clear();
            return text;
        }

        private void OnCrash(Exception e)
        {
            crashes.Add(e);
            log.WriteLine("E/AndroidRuntime: FATAL EXCEPTION: main " + e);
        }

        /// <summary>One command, on the UI thread.</summary>
        private void Do(string verb, string rest)
        {
            if (dialogs.Count > 0 && "tap type enter pick check select tab slide up".Split(' ').Contains(verb))
            {
                throw new HostException("a dialog is open: answer it (or back)");
            }
            var screen = new Screen(Chain(), false);
            var (name, value) = (rest.Split(' ', 2)[0], rest.Contains(' ') ? rest.Substring(rest.IndexOf(' ') + 1) : "");
            switch (verb)
            {
                case "show":
                    break;
                case "tap":
                    Tap(screen.Find(rest, t => t is ToolbarItem || t is Element).Target);
                    break;
                case "type":
                    ((InputView)screen.Find(name, t => t is InputView).Target).Text = value;
                    break;
                case "enter":
                    switch (screen.Find(rest, t => t is Entry || t is Editor || t is SearchBar).Target)
                    {
                        case Entry entry: ((IEntryController)entry).SendCompleted(); break;
                        case Editor editor: editor.SendCompleted(); break;
                        case SearchBar bar: bar.OnSearchButtonPressed(); break;
                    }
                    break;
                case "pick":
                    var picker = (Picker)screen.Find(name, t => t is Picker).Target;
                    picker.SelectedIndex = int.TryParse(value, out int index) ? index : picker.Items.IndexOf(value);
                    break;
                case "check":
                    var box = Enabled(screen.Find(rest, t => t is CheckBox || t is Switch).Target);
                    if (box is CheckBox check) { check.IsChecked = !check.IsChecked; } else { ((Switch)box).IsToggled = !((Switch)box).IsToggled; }
                    break;
                case "select":
                    var list = (ListView)screen.Find(name, t => t is ListView).Target;
                    int row = int.Parse(value, CultureInfo.InvariantCulture);
                    if (row < 0 || row >= list.TemplatedItems.Count)
                    {
                        throw new HostException(name + " has no row " + row);
                    }
                    list.NotifyRowTapped(row);
                    break;
                case "tab":
                    switch (Chain().LastOrDefault(p => p is TabbedPage || p is CarouselPage))
                    {
                        case TabbedPage tabs: tabs.CurrentPage = Pick(tabs.Children, rest); break;
                        case CarouselPage carousel: carousel.CurrentPage = Pick(carousel.Children, rest); break;
                        default: throw new HostException("no tabs");
                    }
                    break;
                case "slide":
                    ((Slider)Enabled(screen.Find(name, t => t is Slider).Target)).Value = double.Parse(value, CultureInfo.InvariantCulture);
                    break;
                case "back":
                    Back();
                    break;
                case "up":
                    Simulated.Phone.PressUp();
                    break;
                case "answer":
                    var dialog = dialogs.LastOrDefault() ?? throw new HostException("no dialog is open");
                    var button = dialog.Prompt ? rest : dialog.Buttons.FirstOrDefault(b => string.Equals(b, rest, StringComparison.OrdinalIgnoreCase))
                        ?? throw new HostException("answer one of " + string.Join(", ", dialog.Buttons));
                    dialogs.Remove(dialog);
                    dialog.Answer(button);
                    break;
                case "scan":
                    var intent = new Intent(LorreDor.Droid.ScanReceiver.IntentAction)
                        .PutExtra(DataWedge + "source", "scanner")
                        .PutExtra(DataWedge + "data_string", name)
                        .PutExtra(DataWedge + "label_type", "LABEL_TYPE_" + (value.Length > 0 ? value : "CODE128"));
                    Android.App.Application.Context.SendBroadcast(intent);
                    break;
                case "broadcast":
                    // As the developer's adb shell, which holds DUMP.
                    Simulated.Phone.Broadcast(new Intent(rest), "android.permission.DUMP");
                    break;
                case "tags":
                    Simulated.TagField.Set(rest.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                    break;
                case "trigger":
                    Simulated.RfidReader.Instance.Trigger();
                    break;
                case "camera":
                    Simulated.Camera.ImageFile = rest.Length > 0 ? Path.GetFullPath(rest) : null;
                    break;
                default:
                    throw new HostException("unknown command " + verb);
            }
        }

        private static T Pick<T>(IList<T> pages, string key) where T : Page
        {
            return int.TryParse(key, out int i) && i >= 0 && i < pages.Count ? pages[i]
                : pages.FirstOrDefault(p => string.Equals(p.Title, key, StringComparison.OrdinalIgnoreCase)) ?? throw new HostException("no tab " + key);
        }

        private static void Tap(object target)
        {
            switch (Enabled(target))
            {
                case ToolbarItem tool:
                    ((IMenuItemController)tool).Activate();
                    return;
                case IButtonController button:
                    button.SendClicked();
                    return;
            }
            for (var element = target as Element; element != null; element = element.Parent)
            {
                if (element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is TapGestureRecognizer tap)
                {
                    tap.SendTapped(view);
                    return;
                }
            }
            throw new HostException("it does not take a tap");
        }

        private static object Enabled(object target)
        {
            if (target is VisualElement view && !view.IsEnabled || target is MenuItem item && !item.IsEnabled)
            {
                throw new HostException("it is disabled");
            }
            return target;
        }

        /// <summary>The back key: an open dialog is cancelled, a modal page decides or is closed, else the activity takes it.</summary>
        private void Back()
        {
            if (dialogs.Count > 0)
            {
                var dialog = dialogs[dialogs.Count - 1];
                dialogs.Remove(dialog);
                dialog.Cancel();
            }
            else if (app?.NavigationProxy.ModalStack.Count > 0)
            {
                if (!app.NavigationProxy.ModalStack.Last().SendBackButtonPressed())
                {
                    app.NavigationProxy.PopModalAsync();
                }
            }
            else
            {
                Simulated.Phone.PressBack();
            }
        }

        private static string Quote(string text) => "\"" + text + "\"";

        private sealed class Dialog
        {
            public Dialog(string text, string[] buttons, Action<string> answer, Action cancel, bool prompt = false)
            {
                Buttons = buttons.Where(b => b != null).ToArray();
                Text = text + " " + string.Concat(Buttons.Select(b => "[" + b + "]"));
                Answer = answer;
                Cancel = cancel;
                Prompt = prompt;
            }

            public string Text { get; }
            public string[] Buttons { get; }
            public Action<string> Answer { get; }
            public Action Cancel { get; }
            public bool Prompt { get; }
        }
    }
}
