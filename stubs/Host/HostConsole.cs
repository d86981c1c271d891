// Stand-in for the phone's screen and touch: starts the app as the platform does, shows the current
// page as text and carries out typed commands (taps, typing, picking, list rows, alert answers,
// back, map taps, GPS and sensor readings, the web view's page loads).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Location;
using Esri.ArcGISRuntime.Xamarin.Forms;
using OpTracker2.Models;
using Xamarin.Essentials;
using Xamarin.Forms;
using ActionSheetArguments = Xamarin.Forms.Internals.ActionSheetArguments;
using AlertArguments = Xamarin.Forms.Internals.AlertArguments;

namespace OpTracker2.Host
{
    /// <summary>
    /// Runs the app from typed text in place of a touchscreen. Start applies the options, creates
    /// and starts App on the UI thread, and then calls Refresh every 100 ms to raise appearing and
    /// disappearing. Execute splits each line and runs Command on the UI thread, and Settle then
    /// waits briefly. Alerts and action sheets are caught through MessagingCenter and held in lists
    /// until an answer command resolves them. Elements are found through reflection over the app's
    /// own pages and views: by field name, then by bound path, shown text or type.
    /// </summary>
    public class HostConsole
    {
        private static readonly HttpClient _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        private readonly HostPlatform _platform;
        private readonly List<AlertArguments> _alerts = new List<AlertArguments>();
        private readonly List<ActionSheetArguments> _sheets = new List<ActionSheetArguments>();
        private static HostConsole _current;
        private Page _shownPage;
        private Timer _pageTimer;

        private HostConsole(HostPlatform platform)
        {
            _platform = platform;
        }

        public App App { get; private set; }

        public UiThread Ui => _platform.Ui;

        /// <summary>
        /// Starts the app as the phone does: the options first (--set NAME=VALUE stores a setting,
        /// --wifi SSID,... names the networks in reach), then the app is created and started.
        /// </summary>
        public static HostConsole Start(params string[] args)
        {
            _current?.Stop();
            var host = new HostConsole(HostPlatform.Init());
            _current = host;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--set")
                {
                    int split = args[i + 1].IndexOf('=');
                    AppModel.Instance.Settings.UpdateValue(args[i + 1].Substring(0, split), args[i + 1].Substring(split + 1));
                    AppModel.Instance.SaveSettings();
                }
                else if (args[i] == "--wifi")
                {
                    Android.Net.Wifi.WifiManager.SetVisibleNetworks(args[i + 1].Split(',', StringSplitOptions.RemoveEmptyEntries));
                }
            }
            host.Ui.Invoke(() =>
            {
                MessagingCenter.Subscribe<Page, AlertArguments>(host, "Xamarin.SendAlert", (page, alert) => host._alerts.Add(alert));
                MessagingCenter.Subscribe<Page, ActionSheetArguments>(host, "Xamarin.ShowActionSheet", (page, sheet) => host._sheets.Add(sheet));
                host.App = new App();
                host.App.SendStart();
                host.Refresh();
            });
            // Appearing and disappearing are detected by polling here, so they can lag a
            // navigation by up to 100 ms. A Xamarin.Forms platform raises them as part of the
            // navigation itself.
            host._pageTimer = new Timer(_ => host.Ui.Post(__ => host.Refresh(), null), null, 100, 100);
            host.Settle();
            return host;
        }

        /// <summary>
        /// Reads commands until "quit" or the end of the input, writing what each shows.
        /// </summary>
        public void Run(TextReader input, TextWriter output)
        {
            output.Write(Execute("show"));
            string line;
            while ((line = input.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim().Length > 0)
                {
                    output.Write(Execute(line));
                }
            }
            Ui.Invoke(() => App.SendSleep());
        }

        /// <summary>
        /// Ends this run of the app, so that another can start in the same process: its pages let go
        /// of what they are bound to and stop listening.
        /// </summary>
        public void Stop()
        {
            _pageTimer.Dispose();
            Ui.Invoke(() =>
            {
                MessagingCenter.Unsubscribe<Page, AlertArguments>(this, "Xamarin.SendAlert");
                MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, "Xamarin.ShowActionSheet");
                foreach (Page page in App.MainPage.Navigation.ModalStack.Concat(App.MainPage.Navigation.NavigationStack).Append(App.MainPage))
                {
                    page.SendDisappearing();
                    page.BindingContext = null;
                }
            });
        }

        public string Execute(string line)
        {
            string[] words = line.Trim().Split(' ', 2);
            string rest = words.Length > 1 ? words[1].Trim() : "";
            string[] parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                if (words[0] == "wait")
                {
                    Thread.Sleep(TimeSpan.FromSeconds(Number(parts[0])));
                }
                string result = Ui.Invoke(() => Command(words[0], rest, parts));
                Settle();
                return result;
            }
            catch (Exception e)
            {
                return "error: " + e.Message + Environment.NewLine;
            }
        }

        private string Command(string command, string rest, string[] parts)
        {
            switch (command)
            {
                case "show":
                    return Show();
                case "tap":
                    Tap(Find(rest) ?? throw new ArgumentException("nothing named or showing " + rest));
                    return "";
                case "type":
                    string text = rest.Substring(parts[0].Length).Trim();
                    object field = Find(parts[0]);
                    if (field is Entry entry)
                    {
                        // The whole text is set in one step, so TextChanged fires once and not
                        // once per keystroke as on a device. Completed follows at once, as if the
                        // return key had been pressed, and an Editor gets no Completed at all.
                        entry.Text = text;
                        entry.SendCompleted();
                    }
                    else
                    {
                        ((InputView)field).Text = text;
                    }
                    return "";
                case "pick":
                    ((Picker)Find(parts[0])).SelectedIndex = int.Parse(parts[1]);
                    return "";
                case "row":
                    var list = (ListView)Find(parts[0]);
                    int index = int.Parse(parts[1]);
                    Cell row = CreateCell(list, ((IList)list.ItemsSource)[index]);
                    View rowView = (row as ViewCell)?.View;
                    if (rowView != null && Elements(rowView).Prepend(rowView).OfType<View>().Any(v => v.GestureRecognizers.OfType<TapGestureRecognizer>().Any()))
                    {
                        Tap(Elements(rowView).Prepend(rowView).OfType<View>().First(v => v.GestureRecognizers.OfType<TapGestureRecognizer>().Any()));
                    }
                    else
                    {
                        list.NotifyRowTapped(index, row);
                    }
                    return "";
                case "answer":
                    return Answer(rest);
                case "back":
                    Page top = TopPage();
                    if (!top.SendBackButtonPressed())
                    {
                        if (top.Navigation.ModalStack.Contains(top) || App.MainPage.Navigation.ModalStack.Count > 0)
                        {
                            App.MainPage.Navigation.PopModalAsync();
                        }
                        else
                        {
                            App.MainPage.Navigation.PopAsync();
                        }
                    }
                    return "";
                case "maptap":
                    Elements(TopPage()).OfType<MapView>().First().HostTap(new MapPoint(Number(parts[0]), Number(parts[1]), SpatialReferences.Wgs84));
                    return "";
                case "gps":
                    double speed = parts.Length > 2 ? Number(parts[2]) : 0;
                    double course = parts.Length > 3 ? Number(parts[3]) : 0;
                    double accuracy = parts.Length > 4 ? Number(parts[4]) : 3;
                    Geolocation.SetLocation(new Xamarin.Essentials.Location(Number(parts[1]), Number(parts[0])) { Speed = speed, Course = course, Accuracy = accuracy, Timestamp = DateTimeOffset.Now });
                    SystemLocationDataSource.HostLocation(Number(parts[0]), Number(parts[1]), speed, course, accuracy);
                    return "";
                case "sensor":
                    SensorFeed.Raise(parts[0], Number(parts[1]), Number(parts[2]), Number(parts[3]));
                    return "";
                case "browse":
                    return Browse();
                case "wait":
                    return "";
                case "sleep":
                    App.SendSleep();
                    return "";
                case "resume":
                    App.SendResume();
                    return "";
                default:
                    return "commands: show, tap NAME|TEXT, type NAME TEXT, pick NAME INDEX, row LIST INDEX, answer BUTTON, back, maptap LON LAT, gps LON LAT [SPEED COURSE ACCURACY], sensor KIND X Y Z, browse, wait SECONDS, sleep, resume, quit" + Environment.NewLine;
            }
        }

        /// <summary>
        /// The current page as text: its visible elements (type, name, text), list rows, and the
        /// alerts waiting for an answer.
        /// </summary>
        public string Show()
        {
            Page page = TopPage();
            var names = Names(page);
            var text = new StringBuilder("== " + page.GetType().Name + (string.IsNullOrEmpty(page.Title) ? "" : " \"" + page.Title + "\"") + Environment.NewLine);
            Describe(page, names, text, 1);
            foreach (AlertArguments alert in _alerts)
            {
                text.AppendLine($"ALERT \"{alert.Title}\": \"{alert.Message}\"" + (alert.Accept == null ? "" : $" [{alert.Accept}]") + (alert.Cancel == null ? "" : $" [{alert.Cancel}]"));
            }
            foreach (ActionSheetArguments sheet in _sheets)
            {
                text.AppendLine($"SHEET \"{sheet.Title}\": [" + string.Join("] [", sheet.Buttons.Append(sheet.Cancel).Where(b => b != null)) + "]");
            }
            return text.ToString();
        }

        public Page TopPage()
        {
            Page page = App.MainPage.Navigation.ModalStack.LastOrDefault() ?? App.MainPage;
            while (page is NavigationPage navigation)
            {
                page = navigation.CurrentPage;
            }
            return page;
        }

        /// <summary>
        /// Waits until the main thread has run what the last command started, as far as it does not
        /// wait on the network or a timer.
        /// </summary>
        public void Settle()
        {
            for (int i = 0; i < 3; i++)
            {
                Thread.Sleep(50);
                Ui.Invoke(() => { });
            }
        }

        /// <summary>
        /// What a platform renderer does for each page on the screen: it is enabled (so its alerts
        /// reach the platform) and told when it appears and disappears.
        /// </summary>
        private void Refresh()
        {
            foreach (Page page in App.MainPage.Navigation.ModalStack.Prepend(App.MainPage).SelectMany(p => p is NavigationPage n ? n.Navigation.NavigationStack.Prepend(p) : new[] { p }))
            {
                page.IsPlatformEnabled = true;
            }
            Page top = TopPage();
            if (top != _shownPage)
            {
                // A popup shows over the page, which stays on the screen beneath it.
                if (!(top is Rg.Plugins.Popup.Pages.PopupPage))
                {
                    _shownPage?.SendDisappearing();
                }
                _shownPage = top;
                top.SendAppearing();
            }
        }

        private void Describe(Element element, Dictionary<Element, string> names, StringBuilder text, int depth)
        {
            foreach (Element child in ((IElementController)element).LogicalChildren)
            {
                if (child is VisualElement visual && !visual.IsVisible)
                {
                    continue;
                }
                names.TryGetValue(child, out string name);
                string content = Text(child);
                if (name != null || content != null || child is ListView || child is WebView || child is MapView)
                {
                    text.Append(new string(' ', depth * 2)).Append(child.GetType().Name);
                    text.Append(name == null ? "" : " " + name).Append(content == null ? "" : " \"" + content + "\"");
                    if (child.GetType().GetProperty("Active")?.GetValue(child) is false)
                    {
                        text.Append(" [inactive]");
                    }
                    if (child is VisualElement { IsEnabled: false })
                    {
                        text.Append(" [disabled]");
                    }
                    text.AppendLine();
                }
                if (child is ListView list && list.ItemsSource != null)
                {
                    int row = 0;
                    foreach (object item in list.ItemsSource)
                    {
                        Cell cell = CreateCell(list, item);
                        string cells = cell is ViewCell view ? string.Join(" | ", Elements(view.View).Select(Text).Where(t => t != null)) : (cell as TextCell)?.Text ?? item.ToString();
                        text.Append(new string(' ', depth * 2 + 2)).AppendLine($"[{row++}] {cells}" + (Equals(list.SelectedItem, item) ? " (selected)" : ""));
                    }
                }
                if (!(child is Controls.IronIconButton))
                {
                    Describe(child, names, text, depth + 1);
                }
            }
        }

        private static string Text(Element element)
        {
            switch (element)
            {
                case Label label: return label.Text ?? label.FormattedText?.ToString();
                case Button button: return button.Text;
                case Entry entry: return entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text ?? entry.Placeholder;
                case Editor editor: return editor.Text;
                case Picker picker: return picker.SelectedIndex < 0 ? "(" + string.Join(", ", picker.Items) + ")" : picker.Items[picker.SelectedIndex];
                case Switch toggle: return toggle.IsToggled ? "on" : "off";
                case Controls.ToggleButton toggle: return toggle.Value ? "on" : "off";
                case WebView web: return (web.Source as UrlWebViewSource)?.Url;
                case Controls.IronIconButton button: return button.Active ? button.Text : button.InactiveText;
                case Controls.IronIcon icon when icon.GestureRecognizers.Count > 0: return "(" + icon.Icon + ")";
                default: return null;
            }
        }

        private static IEnumerable<Element> Elements(Element root)
        {
            return ((IElementController)root).LogicalChildren.SelectMany(child => (child is VisualElement visual && !visual.IsVisible) ? Enumerable.Empty<Element>() : Elements(child).Prepend(child));
        }

        /// <summary>
        /// The fields that the pages and controls of the app keep their elements in, by element.
        /// </summary>
        private static Dictionary<Element, string> Names(Page page)
        {
            var names = new Dictionary<Element, string>();
            foreach (Element owner in Elements(page).Prepend(page).Where(e => e.GetType().Assembly == typeof(App).Assembly && (e is Page || e is ContentView)))
            {
                for (Type type = owner.GetType(); type.Assembly == typeof(App).Assembly; type = type.BaseType)
                {
                    // The fields XAML declares for its x:Names come first.
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).OrderBy(f => f.IsDefined(typeof(System.CodeDom.Compiler.GeneratedCodeAttribute)) ? 0 : 1))
                    {
                        if (field.GetValue(owner) is Element element && element != owner && !names.ContainsKey(element))
                        {
                            names[element] = field.Name;
                        }
                    }
                }
            }
            foreach (Element element in Elements(page).Where(e => !names.ContainsKey(e)))
            {
                BindableProperty main = element is Entry || element is Editor ? InputView.TextProperty : element is Switch ? Switch.IsToggledProperty : element is Picker ? Picker.SelectedItemProperty
                    : element is Controls.ToggleButton ? Controls.ToggleButton.ValueProperty : null;
                if (main != null && BindingPath(element, main) is string path)
                {
                    names[element] = "{" + path + "}";
                }
            }
            return names;
        }

        /// <summary>
        /// The path an element's property is bound to: unnamed settings controls are called by it.
        /// </summary>
        private static string BindingPath(BindableObject element, BindableProperty property)
        {
            object context = typeof(BindableObject).GetMethod("GetContext", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(element, new object[] { property });
            return (context?.GetType().GetField("Binding")?.GetValue(context) as Binding)?.Path;
        }

        /// <summary>
        /// The visible element of the current page with that field name, else the one showing that text,
        /// else the first of that type (as "ListView").
        /// </summary>
        private Element Find(string nameOrText)
        {
            Page page = TopPage();
            var names = Names(page);
            List<Element> shown = Elements(page).ToList();
            return shown.FirstOrDefault(e => names.TryGetValue(e, out string name) && name == nameOrText)
                ?? names.FirstOrDefault(n => n.Value == nameOrText).Key
                ?? shown.FirstOrDefault(e => Text(e) == nameOrText)
                ?? shown.FirstOrDefault(e => e.GetType().Name == nameOrText);
        }

        private static void Tap(Element element)
        {
            for (Element target = element; target != null; target = target.Parent)
            {
                if (target is VisualElement { IsEnabled: false })
                {
                    // A tap on a disabled control gives an error here, whereas on a device it
                    // simply does nothing.
                    throw new ArgumentException("that is disabled");
                }
                switch (target)
                {
                    case Button button:
                        button.SendClicked();
                        return;
                    case Switch toggle:
                        toggle.IsToggled = !toggle.IsToggled;
                        return;
                    case Controls.ToggleButton toggleButton:
                        toggleButton.Value = !toggleButton.Value;
                        return;
                    case View view when view.GestureRecognizers.OfType<TapGestureRecognizer>().Any():
                        foreach (TapGestureRecognizer tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                        {
                            tap.SendTapped(view);
                        }
                        return;
                }
            }
            throw new ArgumentException("nothing to tap there");
        }

        private static Cell CreateCell(ListView list, object item)
        {
            DataTemplate template = list.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, list) : list.ItemTemplate;
            Cell cell = template == null ? new TextCell { Text = item?.ToString() } : (Cell)template.CreateContent();
            cell.BindingContext = item;
            cell.Parent = list;
            return cell;
        }

        private string Answer(string button)
        {
            AlertArguments alert = _alerts.FirstOrDefault(a => a.Accept == button || a.Cancel == button);
            if (alert != null)
            {
                _alerts.Remove(alert);
                alert.SetResult(alert.Accept == button);
                return "";
            }
            ActionSheetArguments sheet = _sheets.First(s => s.Buttons.Contains(button) || s.Cancel == button);
            _sheets.Remove(sheet);
            sheet.SetResult(button);
            return "";
        }

        /// <summary>
        /// The web view loads its page from the server; a redirect is reported as navigation to
        /// its target, which is not loaded.
        /// </summary>
        private string Browse()
        {
            WebView web = Elements(TopPage()).OfType<WebView>().First();
            string url = ((UrlWebViewSource)web.Source).Url;
            HttpResponseMessage answer = _http.GetAsync(url).GetAwaiter().GetResult();
            int status = (int)answer.StatusCode;
            string target = status >= 300 && status < 400 ? new Uri(new Uri(url), answer.Headers.Location).AbsoluteUri : url;
            web.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = target }, target, answer.IsSuccessStatusCode || target != url ? WebNavigationResult.Success : WebNavigationResult.Failure));
            return "navigated to " + target + Environment.NewLine;
        }

        private static double Number(string text)
        {
            return double.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
