// Stand-in for the phone's platform (what Xamarin.Forms' Android backend supplies): one main
// thread with its queue, timers, device info and the platform classes the shared code asks
// DependencyService for. Plain, for running the app on a Linux host.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Nautilus.Host
{
    /// <summary>The main thread: runs posted actions in order; awaits on it resume on it.</summary>
    class MainThread : SynchronizationContext
    {
        /// <summary>
        /// Actions that Run executes in the order they were added. Post and Send can add to it from
        /// any thread. Nothing ever completes the collection, so the loop in Run ends only through
        /// Stop.
        /// </summary>
        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        /// <summary>
        /// Run sets this to the thread that drains the queue. It is null until then, so
        /// IsInvokeRequired is true on every thread before Run starts.
        /// </summary>
        public static Thread Thread;
        /// <summary>
        /// Called after each action that returns without throwing. Program sets it to CheckScreen,
        /// so every posted step is followed by a screen check. An action that throws skips it.
        /// </summary>
        public static Action AfterEach = () => { };

        public static void Post(Action action) => queue.Add(action);

        /// <summary>
        /// An await that resumes under this context comes through here. Its continuation is queued
        /// like any other action, so it runs on the main thread after everything already queued.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state) => queue.Add(() => d(state));

        public override void Send(SendOrPostCallback d, object state)
        {
            // On the main thread the callback runs at once, because queuing it and then waiting
            // would block the very thread that has to run it.
            if (Thread.CurrentThread == Thread) { d(state); return; }
            var done = new ManualResetEventSlim();
            // The finally sets the event even when the callback throws, so the sending thread is
            // released. The exception itself goes on to Run, which prints it.
            queue.Add(() => { try { d(state); } finally { done.Set(); } });
            done.Wait();
        }

        /// <summary>Runs the queue on the calling thread until the host quits.</summary>
        public static void Run()
        {
            // Thread must be set before the context is installed and the first action runs, so
            // that IsInvokeRequired and Send recognise this thread as the main one.
            Thread = Thread.CurrentThread;
            SetSynchronizationContext(new MainThread());
            foreach (var action in queue.GetConsumingEnumerable())
            {
                // An exception ends only that action. Its base message is printed and the loop
                // carries on with the next action.
                try { action(); AfterEach(); }
                catch (Exception e) { Console.WriteLine("[exception] " + e.GetBaseException().Message); }
            }
        }

        /// <summary>Ends the host, as the phone ends the app.</summary>
        public static void Stop()
        {
            // Output is flushed before the process exits with code 0. Exit does not return, so
            // nothing queued after this point runs.
            Console.Out.Flush();
            Environment.Exit(0);
        }

        /// <summary>Waits until what is queued now, and what that queues in turn, has run.</summary>
        public static void WaitIdle()
        {
            // Works in three rounds. Each round posts a marker behind everything queued and blocks
            // until the marker has run. It then sleeps 40 ms, so timers and ticks due in that time
            // can queue work for the next round. One call takes at least 120 ms. It must not be
            // called on the main thread, because the wait would block the thread that has to run
            // the marker.
            for (int i = 0; i < 3; i++)
            {
                var done = new ManualResetEventSlim();
                Post(() => done.Set());
                done.Wait();
                Thread.Sleep(40);
            }
        }
    }

    class PlatformServices : IPlatformServices
    {
        public bool IsInvokeRequired => Thread.CurrentThread != MainThread.Thread;
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => MainThread.Post(action);

        public Ticker CreateTicker() => new HostTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            // The result is uppercase hex. BitConverter gives dash-separated pairs for the 16-byte
            // digest, and removing the dashes leaves 32 characters.
            using (var md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(input))).Replace("-", "");
        }

        /// <summary>
        /// Returns fixed sizes whatever the element type or useOldSizes. For example, Medium and
        /// Body give 16, and any size not listed, such as Default, gives 14.
        /// </summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: case NamedSize.Caption: return 12;
                case NamedSize.Medium: case NamedSize.Body: return 16;
                case NamedSize.Large: case NamedSize.Header: return 20;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 18;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        /// <summary>A plain size from the view's text: 8 units a character, 20 a line.</summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            // Takes the first non-null text among the supported controls. An Entry with null text
            // falls back to its placeholder, and any other view measures as empty text.
            string text = (view as Label)?.Text ?? (view as Button)?.Text ?? (view as Entry)?.Text ?? (view as Entry)?.Placeholder
                ?? (view as SearchBar)?.Text ?? (view as Picker)?.Title ?? "";
            // Worked example: 30 characters give a width of 240. With a width constraint of 100
            // that wraps to ceil(2.4) = 3 lines, so the width becomes 100 and the height 20 × 3 +
            // 8 = 68. Empty text still gives 40 wide by 28 high.
            double width = Math.Max(text.Length * 8, 40);
            double lines = 1;
            if (!double.IsInfinity(widthConstraint) && widthConstraint > 0 && width > widthConstraint)
            {
                lines = Math.Ceiling(width / widthConstraint);
                width = widthConstraint;
            }
            // Each newline adds one line on top of the wrapped count. A short text with one
            // newline is therefore 2 lines, or 48 high.
            lines += text.Split('\n').Length - 1;
            return new SizeRequest(new Size(width, 20 * lines + 8));
        }

        /// <summary>
        /// Any image or resource loaded from a URI fails here, with the URI as the exception
        /// message.
        /// </summary>
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException(uri.ToString());

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

        public void OpenUriAction(Uri uri) => Console.WriteLine("[open] " + uri);

        /// <summary>
        /// The timer is one-shot and is re-armed only after the callback has run on the main
        /// thread. Calls therefore never overlap, and each interval counts from the end of the
        /// previous call. Returning false disposes the timer.
        /// </summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => MainThread.Post(() =>
            {
                if (callback())
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                else
                    timer.Dispose();
            }), null, interval, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Quitting ends the whole process through MainThread.Stop.
        /// </summary>
        public void QuitApplication() => MainThread.Stop();
    }

    class HostTicker : Ticker
    {
        Timer timer;
        /// <summary>
        /// Fires every 16 ms from the start, about 60 times a second. Each tick is queued, so
        /// animation steps run on the main thread and wait behind anything already queued there.
        /// </summary>
        protected override void EnableTimer() =>
            timer = new Timer(_ => MainThread.Post(() => SendSignals()), null, 16, 16);
        protected override void DisableTimer() => timer?.Dispose();
    }

    class HostDeviceInfo : DeviceInfo
    {
        /// <summary>
        /// A fixed 360 × 640 at scale 1. Program uses the same size for App.ScreenWidth and
        /// ScreenHeight and for laying out pages.
        /// </summary>
        public override Size PixelScreenSize => new Size(360, 640);
        public override Size ScaledScreenSize => new Size(360, 640);
        public override double ScalingFactor => 1;
    }

    class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>The database and settings in the app's folder; recordings and exports beside it.</summary>
    class FileHelper : IFileHelper
    {
        /// <summary>
        /// Lies under the user's local application data folder, which is created if missing.
        /// External is a subfolder of it.
        /// </summary>
        public static string Local => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Nautilus");
        public static string External => Path.Combine(Local, "external");

        public string GetLocalFilePath(string filename)
        {
            // CreateDirectory does nothing when the folder already exists, so each call can make
            // sure the folder is there before its path is returned.
            Directory.CreateDirectory(Local);
            return Path.Combine(Local, filename);
        }

        public string GetExternalFilePath(string filename)
        {
            // Called with an empty name, as the CSV export does, this returns the folder path
            // itself.
            Directory.CreateDirectory(External);
            return Path.Combine(External, filename);
        }
    }

    class PermissionHandler : IPermissionHandler
    {
        /// <summary>
        /// Location always counts as switched on. The two settings prompts only print a line.
        /// </summary>
        public bool checkGPS() => true;
        public void ShowBluetoothSetting() => Console.WriteLine("[platform] Please turn Bluetooth on");
        public void ShowGPSSetting() => Console.WriteLine("[platform] Please turn location on");
    }
}
