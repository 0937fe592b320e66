// Stand-in for the phone (its screen and the user's hands): the renderer of the app's Xamarin.Forms
// pages, as text, and the touches a user makes on them. It launches the app through the Android
// stand-in's Launcher, shows pages as a renderer does (lays them out on the phone's screen, sends
// their appearing and disappearing), prints the page title, the visible controls numbered (PageView's
// widgets are their MR.Gestures touch zones with the images on them, a video view its player's state
// and media) and any open dialog, and sends
// typed touches through each control's own command or event on the UI thread. Callers serialize
// Start, Execute and Poll.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.OS;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace AndroidHost
{
    public class Host
    {
        public const string Commands = "tap N | press N | release N | pan N DX DY | type N TEXT | toggle N | pick N CHOICE | answer BUTTON-OR-TEXT | menu | back | screen | sleep | resume | quit";

        readonly List<object> dialogs = new List<object>();
        string shown, link;

        public bool Ended { get; private set; }

        class Refusal : Exception { public Refusal(string message) : base(message) { } }

        class Control
        {
            public Action Tap, Press, Release, Toggle;
            public Action<double, double> Pan;
            public Action<string> Type, Pick;
        }

        /// <summary>Launches the app (005's assembly unless another is given) and returns its first settled screen.</summary>
        public string Start(Assembly app = null)
        {
            Launcher.Alert += args => { lock (dialogs) dialogs.Add(args); };
            Launcher.ActionSheet += args => { lock (dialogs) dialogs.Add(args); };
            Launcher.Prompt += args => { lock (dialogs) dialogs.Add(args); };
            Launcher.UriOpened += uri => link = uri.ToString();
            Launcher.Launch(app ?? Assembly.Load("IxsaRia.Droid"));
            return shown = Settle();
        }

        /// <summary>Runs one typed line; returns the screen after it, or why it was refused.</summary>
        public string Execute(string line)
        {
            var words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return "";
            if (Ended) return "The app has closed.";
            var verb = words[0].ToLowerInvariant();
            var rest = line.Trim().Substring(words[0].Length).Trim();
            link = null;
            try
            {
                switch (verb)
                {
                    case "screen": break;
                    case "quit": Ui(Launcher.Quit); Ended = true; return shown = "The app has closed.";
                    case "sleep": Ui(Launcher.Sleep); break;
                    case "resume": Ui(Launcher.Resume); break;
                    case "answer": Answer(rest); break;
                    case "back": if (Dialog() != null) Answer(null); else Ui(Back); break;
                    case "menu": Touch(() => Menu()); break;
                    default:
                        var act = Gesture(verb, words);
                        if (act == null) return "Unknown command \"" + verb + "\". Commands: " + Commands;
                        Touch(act);
                        break;
                }
            }
            catch (Refusal refusal) { return refusal.Message; }
            catch (Exception e) { return "The app threw " + e.GetType().Name + ": " + e.Message + "\n" + (shown = Settle()); }
            return shown = Settle();
        }

        /// <summary>The screen when it has changed since it was last returned (the app may change it by itself), else null.</summary>
        public string Poll()
        {
            string text;
            try { text = Render(out _); }
            catch (Exception e) { text = "The app threw " + e.GetType().Name + ": " + e.Message; }
            return text == shown ? null : shown = text;
        }

        Action Gesture(string verb, string[] w)
        {
            if (w.Length < 2 || !int.TryParse(w[1], out var n)) return verb is "tap" or "press" or "release" or "pan" or "type" or "toggle" or "pick" ? () => throw new Refusal("Which control? e.g. " + verb + " 1") : null;
            var arg = w.Length > 2 ? w[2] : "";
            return verb switch
            {
                "tap" => () => Find(n, c => c.Tap, "tapped")(),
                "press" => () => Find(n, c => c.Press, "pressed")(),
                "release" => () => Find(n, c => c.Release, "released")(),
                "toggle" => () => Find(n, c => c.Toggle, "toggled")(),
                "type" => () => Find(n, c => c.Type, "typed into")(arg),
                "pick" => () => Find(n, c => c.Pick, "picked from")(arg),
                "pan" => () =>
                {
                    var d = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (d.Length != 2 || !double.TryParse(d[0], out var dx) || !double.TryParse(d[1], out var dy)) throw new Refusal("pan N DX DY");
                    Find(n, c => c.Pan, "dragged")(dx, dy);
                },
                _ => null
            };
        }

        T Find<T>(int n, Func<Control, T> verb, string what) where T : Delegate
        {
            Render(out var controls);
            if (n < 1 || n > controls.Count) throw new Refusal("No control " + n + " on the screen (1-" + controls.Count + ").");
            return verb(controls[n - 1]) ?? throw new Refusal("Control " + n + " cannot be " + what + ".");
        }

        void Touch(Action act)
        {
            if (Dialog() != null) throw new Refusal("A dialog is open: answer it first.");
            Ui(act);
        }

        void Ui(Action act)
        {
            if (Ended || !new Handler(Looper.MainLooper).Post(() => { })) { Ended = true; throw new Refusal("The app has closed."); }
            Launcher.Run(act);
        }

        object Dialog()
        {
            lock (dialogs)
            {
                dialogs.RemoveAll(d => d is AlertArguments a ? a.Result.Task.IsCompleted : d is ActionSheetArguments s ? s.Result.Task.IsCompleted : ((PromptArguments)d).Result.Task.IsCompleted);
                return dialogs.LastOrDefault();
            }
        }

        /// <summary>Presses a dialog's button, or types the prompt's answer and accepts; null is the back key (cancel).</summary>
        void Answer(string answer)
        {
            static bool Is(string a, string b) => a != null && b != null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
            var dialog = Dialog() ?? throw new Refusal("No dialog is open.");
            Ui(() =>
            {
                switch (dialog)
                {
                    case AlertArguments a when answer == null || Is(answer, a.Cancel) || Is(answer, a.Accept): a.SetResult(answer != null && Is(answer, a.Accept)); break;
                    case ActionSheetArguments s:
                        var button = answer == null ? s.Cancel : s.Buttons.Append(s.Cancel).Append(s.Destruction).FirstOrDefault(b => Is(b, answer));
                        if (button == null && answer != null) throw new Refusal("Buttons: " + string.Join(" | ", Buttons(s)));
                        s.SetResult(button);
                        break;
                    case PromptArguments p: p.SetResult(answer == null || Is(answer, p.Cancel) ? null : Is(answer, p.Accept) ? p.InitialValue ?? "" : answer); break;
                    default: throw new Refusal("Buttons: " + string.Join(" | ", Buttons(dialog)));
                }
            });
        }

        static IEnumerable<string> Buttons(object dialog) => (dialog switch
        {
            AlertArguments a => new[] { a.Accept, a.Cancel },
            ActionSheetArguments s => s.Buttons.Append(s.Destruction).Append(s.Cancel),
            PromptArguments p => new[] { p.Accept, p.Cancel },
            _ => new string[0]
        }).Where(b => !string.IsNullOrEmpty(b));

        static void Menu()
        {
            var menu = Shown(Root()).OfType<MasterDetailPage>().LastOrDefault() ?? throw new Refusal("There is no menu on this screen.");
            menu.IsPresented = true;
        }

        /// <summary>The hardware back key: an open menu closes, else the page handles it (a NavigationPage pops).</summary>
        static void Back()
        {
            // On Android, a back key that no page handles finishes the activity and leaves the
            // app. Here that case is refused and the app keeps running.
            var menu = Shown(Root()).OfType<MasterDetailPage>().FirstOrDefault(m => m.IsPresented);
            if (menu != null)
                menu.IsPresented = false;
            else if (!Root().SendBackButtonPressed())
                throw new Refusal("Nothing to go back to (back would leave the app).");
        }

        static Page Root() => Application.Current?.MainPage?.Navigation.ModalStack.LastOrDefault() ?? Application.Current?.MainPage;

        /// <summary>The pages shown from the root down: a MasterDetailPage's menu when open, else its detail; a NavigationPage's top page.</summary>
        static List<Page> Shown(Page root)
        {
            var path = new List<Page>();
            for (var p = root; p != null; p = p is MasterDetailPage m ? (m.IsPresented ? m.Master : m.Detail) : p is NavigationPage n ? n.CurrentPage : null)
                path.Add(p);
            return path;
        }

        /// <summary>Waits until the screen has stayed the same for a second with nothing busy unless a dialog is open (at most 10 s) and returns it.</summary>
        string Settle()
        {
            string text = null;
            var until = DateTime.UtcNow.AddSeconds(10);
            for (int same = 0; same < 10 && DateTime.UtcNow < until && !Ended;)
            {
                Thread.Sleep(100);
                var now = Render(out _);
                same = now == text && (!now.Contains("(busy)") || Dialog() != null) ? same + 1 : 0;
                text = now;
            }
            return text;
        }

        List<Page> attached = new List<Page>();

        /// <summary>
        /// As the renderer does on the UI thread: the pages on the screen (a MasterDetailPage holds its
        /// menu and its detail, a NavigationPage its top page) count as shown and are laid out on the
        /// phone's screen; pages put on it appear, pages taken off it disappear.
        /// </summary>
        void Show()
        {
            var now = new List<Page>();
            void Add(Page p)
            {
                if (p == null) return;
                now.Add(p);
                Enable(p);
                var screen = new Rectangle(Point.Zero, Device.Info.ScaledScreenSize);
                if (p is MasterDetailPage menu)
                    ((IMasterDetailPageController)menu).MasterBounds = ((IMasterDetailPageController)menu).DetailBounds = screen;
                p.Layout(screen);
                if (p is MasterDetailPage m) { Add(m.Master); Add(m.Detail); }
                else if (p is NavigationPage n) Add(n.CurrentPage);
            }
            Add(Root());
            foreach (var gone in attached.Except(now).Reverse().ToList()) gone.SendDisappearing();
            var added = now.Except(attached).ToList();
            attached = now;
            foreach (var page in added) page.SendAppearing();
        }

        /// <summary>What is drawn has its renderer: it counts as shown (a page then sends its dialogs).</summary>
        static void Enable(Element e)
        {
            if (e is VisualElement v) v.IsPlatformEnabled = true;
            foreach (var child in ((IElementController)e).LogicalChildren) Enable(child);
        }

        string Render(out List<Control> controls)
        {
            var screen = new Screen();
            try { Ui(() => { Show(); screen.Draw(); }); }
            catch (Refusal refusal) { controls = new List<Control>(); return refusal.Message; }
            controls = screen.Controls;
            var dialog = Dialog();
            if (dialog != null) screen.Lines.Add(dialog switch
            {
                AlertArguments a => "*** " + a.Title + ": " + a.Message,
                ActionSheetArguments s => "*** " + s.Title,
                PromptArguments p => "*** " + p.Title + ": " + p.Message + (p.Placeholder == null ? "" : " <" + p.Placeholder + ">") + " (answer with the text)",
                _ => "***"
            } + "  [ " + string.Join(" | ", Buttons(dialog)) + " ]");
            if (link != null) screen.Lines.Add("(the browser opened " + link + ")");
            return string.Join("\n", screen.Lines);
        }

        /// <summary>One drawing of the screen, on the UI thread.</summary>
        class Screen
        {
            public readonly List<string> Lines = new List<string>();
            public readonly List<Control> Controls = new List<Control>();
            readonly List<(int line, MR.Gestures.Button zone)> zones = new List<(int, MR.Gestures.Button)>();
            readonly List<MR.Gestures.Image> images = new List<MR.Gestures.Image>();

            void Add(string text, Control control)
            {
                Controls.Add(control);
                Lines.Add("[" + Controls.Count + "] " + text);
            }

            static string Q(string s) => "\"" + s + "\"";

            public void Draw()
            {
                var root = Root();
                if (root == null) { Lines.Add("=== (no page) ==="); return; }
                var path = Shown(root);
                var shown = path.Last();
                Lines.Add("=== " + (string.IsNullOrEmpty(shown.Title) ? shown.GetType().Name : shown.Title) + " ===");
                Walk(shown);
                foreach (var item in path.SelectMany(p => p.ToolbarItems))
                    Add("toolbar " + Q(item.Text) + (item.IsEnabled ? "" : " (disabled)"), new Control { Tap = item.IsEnabled ? ((IMenuItemController)item).Activate : null });
                foreach (var (line, zone) in zones)
                {
                    var b = zone.Bounds;
                    var on = images.Where(i => i.Bounds.IntersectsWith(b)).ToList();
                    images.RemoveAll(on.Contains);
                    Lines[line] += $" {b.X:0},{b.Y:0} {b.Width:0}x{b.Height:0}: " + string.Join(", ", on.Select(i => Image(i, b.Size)));
                }
                if (images.Count > 0) Lines.Add("images: " + string.Join(", ", images.Select(i => Image(i, Size.Zero) + $" at {i.Bounds.X:0},{i.Bounds.Y:0}")));
            }

            /// <summary>An image by its file, with its size where it differs from its zone's (a cropped fill shows a value).</summary>
            static string Image(MR.Gestures.Image i, Size zone) =>
                System.IO.Path.GetFileName(((FileImageSource)i.Source).File) + (i.Bounds.Size == zone ? "" : $" {i.Bounds.Width:0}x{i.Bounds.Height:0}");

            void Walk(Element e)
            {
                if (e == null || e is VisualElement v && !v.IsVisible) return;
                switch (e)
                {
                    case MR.Gestures.Button zone:
                        var mid = new Point(zone.Bounds.Width / 2, zone.Bounds.Height / 2);
                        zones.Add((Lines.Count, zone));
                        Add("zone", new Control
                        {
                            Tap = () => { zone.RaiseDown(mid); zone.RaiseUp(mid); },
                            Press = () => zone.RaiseDown(mid),
                            Release = () => zone.RaiseUp(mid),
                            Pan = (dx, dy) =>
                            {
                                zone.RaiseDown(mid);
                                for (int i = 1; i <= 4; i++) zone.RaisePanning(new Point(mid.X + dx * i / 4, mid.Y + dy * i / 4));
                                zone.RaiseUp(new Point(mid.X + dx, mid.Y + dy));
                            }
                        });
                        return;
                    case MR.Gestures.Image image:
                        if (image.Source is FileImageSource) images.Add(image);
                        return;
                    case LibVLCSharp.Forms.Shared.VideoView video:
                        var player = video.MediaPlayer;
                        Lines.Add($"video {video.Bounds.X:0},{video.Bounds.Y:0} {video.Bounds.Width:0}x{video.Bounds.Height:0}: " + (player == null ? "no player" : player.State + " " + player.Media?.Mrl));
                        return;
                    case Button button:
                        // A tap here raises only the button's Clicked. The Android renderer raises
                        // Pressed and Released around Clicked when the button is touched, so
                        // handlers of those two events never run here.
                        Add("button " + Q(button.Text) + (button.IsEnabled ? "" : " (disabled)"), new Control { Tap = button.IsEnabled ? button.SendClicked : null });
                        return;
                    case Label label:
                        var text = label.Text;
                        var taps = label.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
                        // A tap here fires every TapGestureRecognizer on the label once, whatever
                        // its NumberOfTapsRequired. On a phone, a recognizer that needs two taps
                        // ignores a single tap. For example, a label with both a one-tap and a
                        // two-tap recognizer gets both Tapped events from one "tap N".
                        if (!string.IsNullOrEmpty(text)) Add("label " + Q(text), new Control { Tap = taps.Count == 0 ? null : () => taps.ForEach(t => t.SendTapped(label)) });
                        return;
                    case Entry entry:
                        var value = entry.Text ?? "";
                        // Typing replaces the whole Text in one change and then always sends
                        // Completed. On a phone each keystroke changes Text on its own, and
                        // Completed fires only when the return key is pressed. So "type 2 abc"
                        // gives one TextChanged instead of three.
                        Add((entry.IsPassword ? "password " + Q(new string('*', value.Length)) : "entry " + Q(value)) + (value.Length == 0 && !string.IsNullOrEmpty(entry.Placeholder) ? " <" + entry.Placeholder + ">" : ""),
                            new Control { Type = entry.IsEnabled ? s => { entry.Text = s; entry.SendCompleted(); } : null });
                        return;
                    case Switch toggle:
                        Add("switch " + (toggle.IsToggled ? "on" : "off"), new Control { Toggle = toggle.IsEnabled ? () => toggle.IsToggled = !toggle.IsToggled : null });
                        return;
                    case Picker picker:
                        Add("picker " + Q(picker.Title) + ": " + (picker.SelectedIndex >= 0 ? picker.Items[picker.SelectedIndex] : "-") + "  { " + string.Join(" | ", picker.Items) + " }",
                            new Control
                            {
                                Pick = picker.IsEnabled ? s =>
                                {
                                    // A phone shows the picker's items in a dialog for the user to
                                    // choose from. Here the choice is matched by its text,
                                    // ignoring case and surrounding spaces, and SelectedIndex is
                                    // set at once.
                                    var i = picker.Items.ToList().FindIndex(x => string.Equals(x, s.Trim(), StringComparison.OrdinalIgnoreCase));
                                    picker.SelectedIndex = i >= 0 ? i : throw new Refusal("No choice " + Q(s) + " in the picker.");
                                } : null
                            });
                        return;
                    case ActivityIndicator busy:
                        if (busy.IsRunning) Lines.Add("(busy)");
                        return;
                    case ListView list:
                        if (list.IsRefreshing) Lines.Add("(busy)");
                        Walk(list.HeaderElement);
                        Items(list);
                        Walk(list.FooterElement);
                        return;
                }
                foreach (var child in ((IElementController)e).LogicalChildren.ToList())
                    Walk(child);
            }

            /// <summary>The list's rows as its templates make them (each cell bound to its item); grouped lists with their group headers.</summary>
            void Items(ListView list)
            {
                var rows = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
                if (!list.IsGroupingEnabled)
                {
                    for (int i = 0; i < rows.Count; i++) Row(list, 0, i, rows[i]);
                    return;
                }
                for (int g = 0; g < rows.Count; g++)
                {
                    var group = rows.GetGroup(g);
                    Lines.Add("-- " + CellText(group.HeaderContent) + " --");
                    for (int i = 0; i < group.Count; i++) Row(list, g, i, group[i]);
                }
            }

            void Row(ListView list, int group, int index, Cell cell) =>
                Add("item " + Q(CellText(cell)), new Control { Tap = cell.IsEnabled ? () => list.NotifyRowTapped(group, index, cell) : null });

            static string CellText(Cell cell) => cell switch
            {
                TextCell t => t.Text + (string.IsNullOrEmpty(t.Detail) ? "" : " - " + t.Detail),
                ViewCell v => string.Join(" ", Texts(v.View)),
                _ => cell?.BindingContext?.ToString()
            };

            static IEnumerable<string> Texts(Element e) =>
                e == null || e is VisualElement v && !v.IsVisible ? Enumerable.Empty<string>()
                : e is Label l ? new[] { l.Text }.Where(t => !string.IsNullOrEmpty(t))
                : ((IElementController)e).LogicalChildren.SelectMany(Texts);
        }
    }
}
