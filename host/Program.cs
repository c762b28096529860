// Stand-in for the phone's renderer and screen: creates the app, keeps the page on screen laid
// out and sent Appearing/Disappearing, answers alerts, and takes the user's commands as text
// lines on standard input (see README). Plain, for running the app on a Linux host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using OxyPlot.Xamarin.Forms;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Nautilus.Host
{
    static class Program
    {
        /// <summary>
        /// Serves only to identify the alert subscription to MessagingCenter.
        /// </summary>
        static readonly object alertSubscriber = new object();
        /// <summary>
        /// Alerts waiting for an answer. The head is the one that has been printed, and yes or no
        /// answers it.
        /// </summary>
        static readonly Queue<AlertArguments> alerts = new Queue<AlertArguments>();
        /// <summary>
        /// top is the page on screen, found by looking through menu and navigation pages. leaf is
        /// the open tab when top is a TabbedPage, and otherwise top itself. CheckScreen updates
        /// both.
        /// </summary>
        static Page top, leaf;

        /// <summary>
        /// One numbered line of the show listing. Which of Tap, Type, Pick and Canvas is set
        /// decides which command works on it.
        /// </summary>
        class Item
        {
            public string Text;
            public Action Tap;
            public Action<string> Type, Pick;
            public SKCanvasView Canvas;
            public bool Disabled;
        }

        static void Main()
        {
            // Platform services and device info are set before any Forms object is created.
            Device.PlatformServices = new PlatformServices();
            Device.Info = new HostDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            DependencyService.Register<IFileHelper, FileHelper>();
            DependencyService.Register<IPermissionHandler, PermissionHandler>();
            Console.WriteLine("external folder: " + FileHelper.External);
            // A page's DisplayAlert arrives here. Only the first pending alert is printed; the
            // rest wait until it has been answered.
            MessagingCenter.Subscribe<Page, AlertArguments>(alertSubscriber, Page.AlertSignalName, (page, alert) =>
            {
                alerts.Enqueue(alert);
                if (alerts.Count == 1)
                    PrintAlert();
            });
            // The screen is checked after every main-thread action, so navigation caused by a tap
            // or a timer is noticed and the new page gets its Appearing.
            MainThread.AfterEach = CheckScreen;
            // The app is built inside a posted action, so it is created on the main thread with
            // the MainThread context already installed. The screen size is set before the App
            // constructor runs.
            MainThread.Post(() =>
            {
                App.ScreenWidth = 360;
                App.ScreenHeight = 640;
                var app = new App();
                // Elements added to the app later are enabled as they arrive, just as CheckScreen
                // enables the tree it finds.
                app.DescendantAdded += (s, e) => Enable(e.Element);
                app.SendStart();
            });
            // Commands are read on a background thread so that Run can keep this thread as the
            // main thread. Being a background thread, the reader does not keep the process alive.
            new Thread(ReadCommands) { IsBackground = true }.Start();
            MainThread.Run();
        }

        static void ReadCommands()
        {
            // Lets the app's start settle before the first command is read.
            MainThread.WaitIdle();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line == "quit")
                    break;
                // wait N sleeps N seconds, parsed with the invariant culture, so wait 1.5 sleeps
                // 1500 ms while timers and ticks keep running on the main thread. Every other
                // non-empty line runs on the main thread, one at a time.
                if (line.StartsWith("wait"))
                    Thread.Sleep((int)(double.Parse(line.Substring(4).Trim(), System.Globalization.CultureInfo.InvariantCulture) * 1000));
                else if (line.Length > 0)
                    OnMain(() => Execute(line));
                // Follow-up work queued by the command, such as navigation or awaits, runs before
                // the next line is read.
                MainThread.WaitIdle();
            }
            // End of input or quit ends the process.
            MainThread.Stop();
        }

        /// <summary>
        /// Runs the action on the main thread and blocks the reader until it has finished or
        /// thrown.
        /// </summary>
        static void OnMain(Action action)
        {
            var done = new ManualResetEventSlim();
            MainThread.Post(() => { try { action(); } finally { done.Set(); } });
            done.Wait();
        }

        static void Execute(string line)
        {
            // Splits into at most three parts. For example, type 3 hello world gives command type,
            // n = 3 and rest hello world. A missing or non-numeric second part gives n = 0, which
            // matches no item.
            string[] parts = line.Split(new[] { ' ' }, 3);
            string command = parts[0];
            int n = parts.Length > 1 && int.TryParse(parts[1], out int number) ? number : 0;
            string rest = parts.Length > 2 ? parts[2] : "";

            // yes sets the result true and no sets it false for the oldest alert, even one with a
            // single button. With no alert pending, these words fall through like any other and
            // end as unknown.
            if ((command == "yes" || command == "no") && alerts.Count > 0)
            {
                alerts.Dequeue().SetResult(command == "yes");
                if (alerts.Count > 0)
                    PrintAlert();
                return;
            }
            if (command == "back")
            {
                // The back press goes to the main page. False means nothing handled it.
                if (!(Application.Current.MainPage?.SendBackButtonPressed() ?? false))
                    Console.WriteLine("nothing to go back to");
                return;
            }
            if (command == "menu")
            {
                Menu(n);
                return;
            }
            // Item commands need a page, which CheckScreen sets after the first action that puts
            // one on screen.
            if (top == null)
            {
                Console.WriteLine("no page on screen");
                return;
            }
            // Layout and the item list are rebuilt for every command, so the numbers follow the
            // current screen and can shift after it changes. show lists them again.
            Layout();
            List<Item> items = Items();
            if (command == "show")
            {
                Console.WriteLine("== " + Title());
                for (int i = 0; i < items.Count; i++)
                    Console.WriteLine($"{i + 1,2} {items[i].Text}" + (items[i].Disabled ? " (disabled)" : ""));
                return;
            }
            // Items are numbered from 1. A disabled item refuses every command, and a command the
            // item has no action for is reported as unknown.
            Item item = n >= 1 && n <= items.Count ? items[n - 1] : null;
            if (item != null && item.Disabled)
                Console.WriteLine("disabled: " + item.Text.Trim());
            else if (command == "tap" && item?.Tap != null)
                item.Tap();
            else if (command == "type" && item?.Type != null)
                item.Type(rest);
            else if (command == "pick" && item?.Pick != null)
                item.Pick(rest);
            else if (command == "save" && item?.Canvas != null)
                Save(item.Canvas, rest);
            else
                Console.WriteLine("unknown command or item: " + line);
        }

        static void PrintAlert()
        {
            AlertArguments a = alerts.Peek();
            // Lists only the buttons that are set. An alert with only a Cancel button shows just
            // that one button.
            string buttons = string.Join("/", new[] { a.Accept, a.Cancel }.Where(b => b != null));
            Console.WriteLine($"[alert] {a.Title}: {a.Message} ({buttons})");
        }

        /// <summary>
        /// For a TabbedPage the title is the tabbed page's own title and the open tab's title,
        /// joined by a slash.
        /// </summary>
        static string Title() => top is TabbedPage && leaf != top ? top.Title + " / " + leaf.Title : top.Title;

        /// <summary>
        /// Recursively follows a master-detail page into its detail and a navigation page into its
        /// current page. A master-detail page whose detail is a navigation page showing tabs gives
        /// the tabbed page.
        /// </summary>
        static Page Top(Page page)
        {
            if (page is MasterDetailPage md)
                return Top(md.Detail);
            if (page is NavigationPage np && np.CurrentPage != null)
                return Top(np.CurrentPage);
            return page;
        }

        /// <summary>What a renderer does when another page comes on screen.</summary>
        static void CheckScreen()
        {
            Page root = Application.Current?.MainPage;
            if (root == null)
                return;
            Page newTop = Top(root);
            Page newLeaf = newTop is TabbedPage tp && tp.CurrentPage != null ? tp.CurrentPage : newTop;
            // Events are sent only when top or leaf has changed, so repeated checks on an
            // unchanged screen send nothing.
            if (newTop == top && newLeaf == leaf)
                return;
            // The whole tree is enabled first, so the new pages can be laid out.
            Enable(root);
            Page oldTop = top, oldLeaf = leaf;
            top = newTop;
            leaf = newLeaf;
            // Disappearing goes to the old tab and then to the old top page, each only if it has
            // left the screen. Switching tabs inside the same TabbedPage sends it only to the old
            // tab.
            if (oldLeaf != null && oldLeaf != newLeaf)
                oldLeaf.SendDisappearing();
            if (oldTop != null && oldTop != newTop)
                oldTop.SendDisappearing();
            // The new page is laid out before Appearing, so its handlers see sized views. Top then
            // appears before leaf.
            Layout();
            newTop.SendAppearing();
            newLeaf.SendAppearing();
        }

        static void Enable(Element element)
        {
            // IsPlatformEnabled is what a renderer sets on the views it shows. Here it is set on
            // the element and on every logical descendant.
            if (element is VisualElement visual)
                visual.IsPlatformEnabled = true;
            // The children are copied to a list before the recursion walks them.
            foreach (Element child in ((IElementController)element).LogicalChildren.ToList())
                Enable(child);
        }

        static void Layout()
        {
            // Uses the same 360 × 640 screen as HostDeviceInfo. A tab is laid out on its own as
            // well as through its TabbedPage, and ForceLayout then places the children.
            var screen = new Rectangle(0, 0, 360, 640);
            top.Layout(screen);
            if (leaf != top)
                leaf.Layout(screen);
            top.ForceLayout();
            leaf.ForceLayout();
        }

        static void Menu(int n)
        {
            // The menu is the ListView that forms the content of a master-detail page's master.
            // Any other arrangement prints no menu.
            var list = ((Application.Current.MainPage as MasterDetailPage)?.Master as ContentPage)?.Content as ListView;
            if (list == null)
            {
                Console.WriteLine("no menu");
                return;
            }
            for (int i = 0; i < list.TemplatedItems.Count; i++)
            {
                Cell cell = list.TemplatedItems[i];
                // menu with no number lists the rows' texts, which are empty for cells that are
                // not TextCells. menu k taps row k, counted from 1.
                if (n == 0)
                    Console.WriteLine($"{i + 1,2} {(cell as TextCell)?.Text}");
                else if (n == i + 1)
                    list.NotifyRowTapped(i, cell);
            }
        }

        static List<Item> Items()
        {
            var items = new List<Item>();
            // Numbering order is tabs first, with the open tab marked by a star, then the open
            // page's controls, then toolbar items.
            if (top is TabbedPage tabbed)
                foreach (Page child in tabbed.Children)
                    items.Add(new Item { Text = "tab: " + child.Title + (child == leaf ? " *" : ""), Tap = () => tabbed.CurrentPage = child });
            Walk(leaf, items, "");
            // Distinct stops a page that is both top and leaf from listing its toolbar twice.
            foreach (Page page in new[] { top, leaf }.Distinct())
                foreach (ToolbarItem tool in page.ToolbarItems)
                    items.Add(new Item { Text = "toolbar: " + tool.Text, Tap = () => ((IMenuItemController)tool).Activate() });
            return items;
        }

        static void Walk(Element element, List<Item> items, string indent)
        {
            // A hidden element keeps its whole subtree out of the listing.
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            int count = items.Count;
            WalkVisible(element, items, indent);
            // A disabled element marks the first item it added, so that control shows as disabled
            // and refuses commands.
            if (element is VisualElement view && !view.IsEnabled && count < items.Count)
                items[count].Disabled = true;
        }

        static void WalkVisible(Element element, List<Item> items, string indent)
        {
            // Each recognised control becomes one item and its children are not walked. Any other
            // element is looked through to its logical children at the same indent.
            switch (element)
            {
                case Label label:
                    var tap = label.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
                    // Only the first TapGestureRecognizer is used. A label without one is listed
                    // but cannot be tapped.
                    items.Add(new Item { Text = indent + "label: " + label.Text, Tap = tap == null ? (Action)null : () => tap.SendTapped(label) });
                    return;
                case Button button:
                    items.Add(new Item { Text = indent + "button: " + (button.Text ?? (button.ImageSource as FileImageSource)?.File), Tap = () => ((IButtonController)button).SendClicked() });
                    return;
                case Entry entry:
                    items.Add(new Item
                    {
                        Text = indent + "entry: " + (string.IsNullOrEmpty(entry.Text) ? "(" + entry.Placeholder + ")" : entry.Text),
                        Type = text => { entry.Text = text; ((IEntryController)entry).SendCompleted(); }
                    });
                    return;
                case SearchBar search:
                    items.Add(new Item
                    {
                        Text = indent + "search: " + (string.IsNullOrEmpty(search.Text) ? "(" + search.Placeholder + ")" : search.Text),
                        Type = text => { search.Text = text; ((ISearchBarController)search).OnSearchButtonPressed(); }
                    });
                    return;
                case Switch toggle:
                    items.Add(new Item { Text = indent + "switch: " + (toggle.IsToggled ? "on" : "off"), Tap = () => toggle.IsToggled = !toggle.IsToggled });
                    return;
                case Picker picker:
                    // pick takes the entry's index counted from 0, not its text. A non-number
                    // throws, and Run prints the exception.
                    items.Add(new Item { Text = indent + "picker: " + (picker.SelectedItem ?? "(" + picker.Title + ")"), Pick = value => picker.SelectedIndex = int.Parse(value) });
                    return;
                case Slider slider:
                    // Parsed with the invariant culture, so a value of 0.5 sets 0.5 whatever the
                    // system language.
                    items.Add(new Item { Text = indent + "slider: " + slider.Value, Pick = value => slider.Value = double.Parse(value, System.Globalization.CultureInfo.InvariantCulture) });
                    return;
                case Image image:
                    items.Add(new Item { Text = indent + "image: " + (image.Source as FileImageSource)?.File });
                    return;
                case SKCanvasView canvas:
                    // Shows the size the last layout gave the canvas, rounded to whole units.
                    items.Add(new Item { Text = indent + $"canvas: {canvas.Width:0}x{canvas.Height:0}", Canvas = canvas });
                    return;
                case PlotView plot:
                    // Each series shows its title, or its type name when it has none, followed by
                    // its point count and, for a heat map, its values.
                    string series = plot.Model == null ? "" : string.Join(", ", plot.Model.Series.Select(s => (s.Title ?? s.GetType().Name) + " " + Points(s) + " points" + Values(s)));
                    items.Add(new Item { Text = indent + "plot: " + plot.Model?.Title + " [" + series + "]" });
                    return;
                case ListView list:
                    for (int i = 0; i < list.TemplatedItems.Count; i++)
                    {
                        Cell cell = list.TemplatedItems[i];
                        // A copy of i for the closure. A lambda capturing i itself would see the
                        // loop's final value.
                        int index = i;
                        Enable(cell);
                        // The row text is the first Label directly inside the ViewCell's layout.
                        // Other cells give an empty row text.
                        string text = ((cell as ViewCell)?.View as Layout<View>)?.Children.OfType<Label>().FirstOrDefault()?.Text;
                        items.Add(new Item { Text = indent + "row: " + text, Tap = () => list.NotifyRowTapped(index, cell) });
                        if (cell is ViewCell viewCell)
                        {
                            // The cell's view gets a 44-high row and is walked with extra indent,
                            // so its controls are numbered right after the row.
                            viewCell.View.Layout(new Rectangle(0, 0, 360, 44));
                            Walk(viewCell.View, items, indent + "  ");
                        }
                    }
                    return;
            }
            foreach (Element child in ((IElementController)element).LogicalChildren.ToList())
                Walk(child, items, indent);
        }

        static int Points(OxyPlot.Series.Series series)
        {
            if (series is OxyPlot.Series.DataPointSeries points)
                return points.Points.Count + (points.ItemsSource?.Cast<object>().Count() ?? 0);
            if (series is OxyPlot.Series.HeatMapSeries heatMap)
                return heatMap.Data?.GetLength(0) ?? 0;
            return 0;
        }

        /// <summary>A heat map's cells along X (its first row), as a user reads the strip's colours.</summary>
        static string Values(OxyPlot.Series.Series series)
        {
            if (!(series is OxyPlot.Series.HeatMapSeries heatMap) || heatMap.Data == null)
                return "";
            // The values are Data[i, 0] for each i, written with the invariant culture.
            return ": " + string.Join(" ", Enumerable.Range(0, heatMap.Data.GetLength(0)).Select(i => heatMap.Data[i, 0].ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        static void Save(SKCanvasView canvas, string file)
        {
            // Snapshot gives null before anything has been drawn.
            using (SKImage image = canvas.Snapshot())
            {
                if (image == null)
                {
                    Console.WriteLine("nothing drawn yet");
                    return;
                }
                // Writes a PNG at quality 100 to the path exactly as given, relative to the
                // working folder. An existing file is replaced, and an empty name makes
                // File.Create throw.
                using (SKData data = image.Encode(SKEncodedImageFormat.Png, 100))
                using (FileStream stream = File.Create(file))
                    data.SaveTo(stream);
            }
            Console.WriteLine("saved " + file);
        }
    }
}
