// Stand-in for the phone: a text console host for Xamarin.Forms. It runs the app's main thread, sends the page
// lifecycle a renderer would send, shows alerts and action sheets, prints the screen as text whenever it changes,
// and takes typed commands: tap, row, type, toggle, pick, back, outside, wait, quit.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace ConsolePlatform
{
    public class ConsoleHost
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly List<object> alerts = new List<object>();
        readonly TextWriter output;
        readonly Thread mainThread;
        Application app;
        NavigationPage navigation;
        Page shown;
        string lastScreen;
        bool stopped;

        /// <summary>Sets Xamarin.Forms up on this host and starts its main thread; output may be null.</summary>
        public ConsoleHost(TextWriter output)
        {
            this.output = output;
            Device.PlatformServices = new ConsolePlatformServices(this);
            Device.Info = new ConsoleDeviceInfo();
            DependencyService.Register<ISystemResourcesProvider, ConsoleSystemResources>();
            // Alerts and action sheets are not shown as dialogs. They wait in alerts, oldest
            // first, until a tap command answers them, and only the oldest can be answered,
            // whereas a phone opens a later dialog over an earlier one.
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, args) => AddAlert(args));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, args) => AddAlert(args));
            mainThread = new Thread(Loop) { IsBackground = true, Name = "main" };
            mainThread.Start();
        }

        internal bool OnMainThread => Thread.CurrentThread == mainThread;

        internal bool Post(Action action)
        {
            try
            {
                queue.Add(action);
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>Runs func on the main thread and waits for its result.</summary>
        T Invoke<T>(Func<T> func)
        {
            if (OnMainThread)
            {
                return func();
            }
            T result = default(T);
            using (var done = new ManualResetEventSlim())
            {
                if (Post(() =>
                {
                    try
                    {
                        result = func();
                    }
                    finally
                    {
                        done.Set();
                    }
                }))
                {
                    done.Wait(TimeSpan.FromSeconds(30));
                }
            }
            return result;
        }

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new MainThreadContext(this));
            foreach (Action action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                    if (queue.Count == 0 && !stopped)
                    {
                        Render();
                    }
                }
                catch (Exception ex)
                {
                    // An exception thrown on the main thread is only printed and the loop goes on,
                    // where on a phone an unhandled exception on the UI thread ends the app.
                    Print("! unhandled exception: " + ex);
                }
            }
        }

        void Print(string text)
        {
            if (output != null)
            {
                lock (output)
                {
                    output.WriteLine(text);
                    output.Flush();
                }
            }
        }

        /// <summary>Creates the app on the main thread, starts it and shows its main page.</summary>
        public void Start(Func<Application> createApp)
        {
            Invoke(() =>
            {
                app = createApp();
                navigation = (NavigationPage)app.MainPage;
                navigation.IsPlatformEnabled = true;
                navigation.Pushed += (s, e) => Post(SyncPage);
                navigation.Popped += (s, e) => Post(SyncPage);
                navigation.PoppedToRoot += (s, e) => Post(SyncPage);
                app.SendStart();
                SyncPage();
                return true;
            });
        }

        /// <summary>Sends Disappearing to the page that left and Appearing to the page that shows, as a renderer does.</summary>
        void SyncPage()
        {
            Page current = navigation.CurrentPage;
            if (current != shown)
            {
                shown?.SendDisappearing();
                shown = current;
                current.IsPlatformEnabled = true;
                current.SendAppearing();
            }
        }

        /// <summary>The current page leaves and the app sleeps, as when a phone closes it; the main thread then ends.</summary>
        public void Stop()
        {
            Invoke(() =>
            {
                if (!stopped)
                {
                    stopped = true;
                    shown?.SendDisappearing();
                    // Sleep is sent only here, once, and no Resume ever follows, unlike a phone,
                    // which sends them as the app goes to and comes back from the background.
                    app?.SendSleep();
                    MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
                    MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName);
                    queue.CompleteAdding();
                }
                return true;
            });
        }

        void AddAlert(object args)
        {
            lock (alerts)
            {
                alerts.Add(args);
            }
            Post(() => { });
        }

        object PendingAlert
        {
            get { lock (alerts) return alerts.FirstOrDefault(); }
        }

        /// <summary>Reads commands until quit or end of input, printing what a command could not do.</summary>
        public void Run(TextReader input)
        {
            string line;
            while ((line = input.ReadLine()) != null && line.Trim() != "quit")
            {
                string result = Execute(line);
                if (result != "ok")
                {
                    Print("> " + result);
                }
            }
            Stop();
        }

        /// <summary>Runs one typed command and answers "ok" or what went wrong.</summary>
        public string Execute(string line)
        {
            line = line.Trim();
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (verb)
            {
                case "":
                    return "ok";
                case "quit":
                    Stop();
                    return "ok";
                case "wait":
                    return Wait(rest);
                case "tap":
                case "row":
                case "type":
                case "toggle":
                case "pick":
                case "back":
                case "outside":
                    return Invoke(() => Act(verb, rest)) ?? "no match: " + line;
                default:
                    return "unknown command: " + line;
            }
        }

        string Wait(string rest)
        {
            double seconds = 10;
            int space = rest.LastIndexOf(' ');
            if (space > 0 && double.TryParse(rest.Substring(space + 1), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double given))
            {
                seconds = given;
                rest = rest.Substring(0, space);
            }
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (!Screen.Contains(rest))
            {
                if (DateTime.UtcNow > until)
                {
                    return "not shown within " + seconds + " s: " + rest;
                }
                Thread.Sleep(50);
            }
            return "ok";
        }

        /// <summary>Does a command on the main thread; null when nothing on screen matches it.</summary>
        string Act(string verb, string rest)
        {
            object alert = PendingAlert;
            if (verb == "tap" && alert != null)
            {
                return AnswerAlert(alert, rest);
            }
            if (alert != null)
            {
                return "an alert is open: answer it first";
            }
            List<Element> roots = Reachable();
            IEnumerable<Element> all = roots.SelectMany(Visible);
            string name = rest.Split(' ')[0];
            string value = rest.Length > name.Length ? rest.Substring(name.Length + 1) : "";
            switch (verb)
            {
                case "tap":
                    foreach (Element element in all)
                    {
                        if (element is Button button && button.IsEnabled && button.Text?.Trim() == rest)
                        {
                            // Only Clicked and the button's Command run. Pressed and Released,
                            // which a touch on a phone also raises, are never sent.
                            button.SendClicked();
                            return "ok";
                        }
                        if (element is Label label && label.Text?.Trim() == rest)
                        {
                            TapGestureRecognizer tap = label.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
                            if (tap != null)
                            {
                                tap.SendTapped(label);
                                return "ok";
                            }
                        }
                    }
                    ToolbarItem item = roots.Contains(shown) ? shown.ToolbarItems.FirstOrDefault(t => t.Text?.Trim() == rest) : null;
                    if (item != null)
                    {
                        ((IMenuItemController)item).Activate();
                        return "ok";
                    }
                    return null;
                case "row":
                    ListView list = all.OfType<ListView>().FirstOrDefault();
                    if (list == null || !int.TryParse(rest, out int row) || row < 0 || row >= list.TemplatedItems.Count)
                    {
                        return null;
                    }
                    list.NotifyRowTapped(row, list.TemplatedItems[row]);
                    return "ok";
                case "type":
                    Entry entry = all.OfType<Entry>().FirstOrDefault(e => e.StyleId == name);
                    if (entry == null)
                    {
                        return null;
                    }
                    // The whole text is set at once, so TextChanged fires once rather than once
                    // per keystroke, and Focused, Unfocused and Completed are never sent.
                    entry.Text = value;
                    return "ok";
                case "toggle":
                    Switch toggle = all.OfType<Switch>().FirstOrDefault(e => e.StyleId == name);
                    if (toggle == null)
                    {
                        return null;
                    }
                    toggle.IsToggled = !toggle.IsToggled;
                    return "ok";
                case "pick":
                    Picker picker = all.OfType<Picker>().FirstOrDefault(e => e.StyleId == name);
                    if (picker == null || !picker.Items.Contains(value))
                    {
                        return null;
                    }
                    picker.SelectedIndex = picker.Items.IndexOf(value);
                    return "ok";
                case "back":
                    // Back pops the navigation stack directly instead of calling
                    // SendBackButtonPressed, so a page's OnBackButtonPressed is never asked,
                    // unlike the hardware back button on a phone.
                    if (!roots.Contains(shown) || !CanGoBack)
                    {
                        return null;
                    }
                    navigation.PopAsync();
                    return "ok";
                default:
                    PopupPage top = PopupNavigation.PopupStack.LastOrDefault();
                    if (top == null || !top.CloseWhenBackgroundIsClicked)
                    {
                        return null;
                    }
                    PopupNavigation.PopAsync();
                    return "ok";
            }
        }

        string AnswerAlert(object alert, string text)
        {
            if (alert is AlertArguments a && (text == a.Accept?.Trim() || text == a.Cancel?.Trim()))
            {
                RemoveAlert(alert);
                a.SetResult(text == a.Accept?.Trim());
                return "ok";
            }
            if (alert is ActionSheetArguments s)
            {
                string chosen = new[] { s.Cancel, s.Destruction }.Concat(s.Buttons ?? new string[0]).FirstOrDefault(b => b?.Trim() == text);
                if (chosen != null)
                {
                    RemoveAlert(alert);
                    s.SetResult(chosen);
                    return "ok";
                }
            }
            return null;
        }

        void RemoveAlert(object alert)
        {
            lock (alerts)
            {
                alerts.Remove(alert);
            }
        }

        bool CanGoBack => navigation.Navigation.NavigationStack.Count > 1 && NavigationPage.GetHasBackButton(shown);

        /// <summary>The popups, top first, and the page too unless a popup that takes input covers it.</summary>
        List<Element> Reachable()
        {
            List<Element> roots = PopupNavigation.PopupStack.Reverse().Cast<Element>().ToList();
            if (PopupNavigation.PopupStack.All(p => p.InputTransparent))
            {
                roots.Add(shown);
            }
            return roots;
        }

        /// <summary>The element and its visible descendants, depth first; invisible or fully transparent ones are left out with theirs.</summary>
        static IEnumerable<Element> Visible(Element element)
        {
            // No layout is done, so an element that is scrolled out of view, clipped or covered by
            // another still counts as visible and can be acted on.
            if (element is VisualElement visual && !(element is Page) && (!visual.IsVisible || visual.Opacity <= 0))
            {
                yield break;
            }
            yield return element;
            if (element is ListView)
            {
                yield break;
            }
            foreach (Element child in ((IElementController)element).LogicalChildren.ToList())
            {
                foreach (Element e in Visible(child))
                {
                    yield return e;
                }
            }
        }

        /// <summary>The screen as text: navigation bar, the page's visible elements, the popups, a pending alert.</summary>
        public string Screen => Invoke(() => ScreenText());

        string ScreenText()
        {
            if (shown == null)
            {
                return "";
            }
            var lines = new List<string>();
            string toolbar = string.Concat(shown.ToolbarItems.Select(t => "  [" + t.Text + "]"));
            lines.Add("== " + (CanGoBack ? "< " : "") + shown.Title + " ==" + toolbar);
            lines.AddRange(Visible(shown).SelectMany(Describe));
            foreach (PopupPage popup in PopupNavigation.PopupStack)
            {
                popup.IsPlatformEnabled = true;
                lines.Add("-- popup --");
                lines.AddRange(Visible(popup).SelectMany(Describe));
            }
            object alert = PendingAlert;
            if (alert is AlertArguments a)
            {
                lines.Add("-- alert --");
                lines.Add(a.Title);
                lines.Add(a.Message);
                lines.Add(string.Join(" ", new[] { a.Accept, a.Cancel }.Where(b => b != null).Select(b => "[" + b + "]")));
            }
            else if (alert is ActionSheetArguments s)
            {
                lines.Add("-- action sheet --");
                lines.Add(s.Title);
                lines.Add(string.Join(" ", (s.Buttons ?? new string[0]).Concat(new[] { s.Destruction, s.Cancel }).Where(b => b != null).Select(b => "[" + b + "]")));
            }
            return string.Join("\n", lines.Where(l => l != null));
        }

        static IEnumerable<string> Describe(Element element)
        {
            switch (element)
            {
                case Label label:
                    return string.IsNullOrEmpty(label.Text) ? new string[0] : new[] { label.Text };
                case Entry entry:
                    return new[] { entry.StyleId + "=" + entry.Text };
                case Button button:
                    return new[] { "[" + button.Text + "]" + (button.IsEnabled ? "" : " (disabled)") };
                case Switch toggle:
                    return new[] { toggle.StyleId + ": " + (toggle.IsToggled ? "on" : "off") };
                case Picker picker:
                    return new[] { picker.StyleId + ": " + (picker.SelectedItem ?? picker.Title) + " (" + string.Join(" | ", picker.Items) + ")" };
                case ActivityIndicator spinner:
                    return spinner.IsRunning ? new[] { "(working ...)" } : new string[0];
                case ListView list:
                    return Enumerable.Range(0, list.TemplatedItems.Count).Select(i =>
                        "row " + i + ": " + string.Join(" ", Visible(((ViewCell)list.TemplatedItems[i]).View).OfType<Label>()
                            .Select(l => l.Text).Where(t => !string.IsNullOrEmpty(t))));
                default:
                    return new string[0];
            }
        }

        void Render()
        {
            string screen = ScreenText();
            if (screen != lastScreen)
            {
                lastScreen = screen;
                Print("\n" + screen);
            }
        }

        class MainThreadContext : SynchronizationContext
        {
            readonly ConsoleHost host;

            public MainThreadContext(ConsoleHost host)
            {
                this.host = host;
            }

            public override void Post(SendOrPostCallback d, object state) => host.Post(() => d(state));

            /// <summary>
            /// Waits at most 30 seconds and then returns, possibly before the callback has run,
            /// whereas SynchronizationContext.Send returns only after it has run.
            /// </summary>
            public override void Send(SendOrPostCallback d, object state) => host.Invoke(() => { d(state); return true; });

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
