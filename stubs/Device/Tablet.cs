// Stand-in for the Android tablet: the device program. It supplies what Android supplies to MAUI's
// Essentials (a main thread and its dispatcher, Preferences kept in a file, the display, the app's
// data folder), starts MainApplication and MainActivity as Android does, and is the screen and the
// touch: it prints the current page and takes one command a line on standard input.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Android.Runtime;
using D_Judge;

namespace DeviceStandIn;

public static class Tablet
{
    static readonly BlockingCollection<Action> mainQueue = new();
    static readonly Thread mainThread = new(RunMainThread) { IsBackground = true, Name = "main" };
    static MainActivity activity;

    public static void Main()
    {
        Start();
        Console.Write(Screen());
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            try { Console.Write(Command(line)); }
            catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException) { Console.WriteLine($"Not done: {line}: {ex.Message}"); }
        }
        Command("quit");
    }

    /// <summary>
    /// Supplies the platform, then launches the application and its launcher activity on the main
    /// thread, as Android does.
    /// </summary>
    public static void Start()
    {
        mainThread.Start();
        string appData = Environment.GetEnvironmentVariable("DJUDGE_APPDATA") ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "D_Judge");
        Directory.CreateDirectory(appData);
        DispatcherProvider.SetCurrent(new MainDispatcher());
        // Essentials' setters for these are internal: they are set by reflection.
        SetPlatform(typeof(FileSystem), "SetCurrent", new AppFileSystem(appData));
        SetPlatform(typeof(Preferences), "SetDefault", new FilePreferences(Path.Combine(appData, "preferences.json")));
        SetPlatform(typeof(DeviceDisplay), "SetCurrent", new TabletDisplay());
        Invoke(() =>
        {
            new MainApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer).OnCreate();
            activity = new MainActivity();
            activity.OnCreate(null);
        });
    }

    static void SetPlatform(Type essentials, string setter, object implementation) =>
        essentials.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, [implementation]);

    /// <summary>
    /// Runs one command on the main thread and returns what the screen shows after it.
    /// </summary>
    public static string Command(string line)
    {
        string[] words = line.Trim().Split(' ', 3);
        string shown = "";
        Invoke(() =>
        {
            switch (words[0])
            {
                case "show": break;
                case "tap": Find<Button>(words[1]).SendClicked(); break;
                case "type":
                    Entry entry = Find<Entry>(words[1]);
                    entry.Text = words.Length > 2 ? words[2] : "";
                    entry.SendCompleted();
                    break;
                case "back": Navigation.PopAsync(); break;
                case "sleep": activity.OnPause(); return;
                case "resume": activity.OnResume(); return;
                case "quit": activity.OnDestroy(); return;
                default: shown = $"Unknown command: {line}\n"; return;
            }
            shown = Screen();
        });
        return shown;
    }

    static NavigationPage Navigation => (NavigationPage)Application.Current.Windows[0].Page;

    static IEnumerable<Element> Shown(Element element)
    {
        if (element is VisualElement { IsVisible: false })
            yield break;
        yield return element;
        foreach (Element child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().SelectMany(Shown))
            yield return child;
    }

    static IEnumerable<Element> Controls()
    {
        // The page's visual children include its title view.
        return Shown(Navigation.CurrentPage).Where(e => !string.IsNullOrEmpty(e.StyleId));
    }

    static T Find<T>(string name) where T : Element =>
        Controls().OfType<T>().FirstOrDefault(e => e.StyleId == name) ?? throw new ArgumentException($"No {typeof(T).Name} named {name} on screen");

    /// <summary>
    /// The current page: its title, then each named label, button and entry shown on it.
    /// </summary>
    public static string Screen()
    {
        StringBuilder screen = new($"== {Navigation.CurrentPage.Title}\n");
        foreach (Element control in Controls())
        {
            switch (control)
            {
                case Label label: screen.AppendLine($"{label.StyleId}: {label.Text}"); break;
                case Entry entry: screen.AppendLine($"{entry.StyleId}: [{entry.Text}]"); break;
                case Button button: screen.AppendLine($"{button.StyleId}: ({button.Text}) {ColourName(button.Background)}"); break;
            }
        }
        return screen.ToString();
    }

    static string ColourName(Brush brush) => brush is SolidColorBrush { Color: Color colour }
        ? typeof(Colors).GetFields().FirstOrDefault(f => colour.Equals(f.GetValue(null)))?.Name ?? colour.ToArgbHex()
        : "";

    /// <summary>
    /// Runs an action on the main thread and waits for it, as a tap waits for its handler.
    /// </summary>
    public static void Invoke(Action action)
    {
        if (Thread.CurrentThread == mainThread)
        {
            action();
            return;
        }
        TaskCompletionSource done = new();
        mainQueue.Add(() =>
        {
            try { action(); done.SetResult(); }
            catch (Exception ex) { done.SetException(ex); }
        });
        done.Task.GetAwaiter().GetResult();
    }

    static void RunMainThread()
    {
        SynchronizationContext.SetSynchronizationContext(new MainContext());
        foreach (Action action in mainQueue.GetConsumingEnumerable())
        {
            try { action(); }
            catch (Exception ex) { Console.WriteLine($"E/AndroidRuntime: {ex}"); }
        }
    }

    /// <summary>
    /// Awaits on the main thread come back to it, as on Android's main looper.
    /// </summary>
    sealed class MainContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state) => mainQueue.Add(() => d(state));
        public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));
    }

    sealed class MainDispatcher : IDispatcher, IDispatcherProvider
    {
        public bool IsDispatchRequired => Thread.CurrentThread != mainThread;
        public IDispatcher GetForCurrentThread() => this;
        public bool Dispatch(Action action)
        {
            mainQueue.Add(action);
            return true;
        }
        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            Task.Delay(delay).ContinueWith(_ => mainQueue.Add(action));
            return true;
        }
        public IDispatcherTimer CreateTimer() => new MainTimer();
    }

    sealed class MainTimer : IDispatcherTimer
    {
        Timer timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => timer != null;
        public event EventHandler Tick;
        public void Start() => timer ??= new Timer(_ => mainQueue.Add(OnTick), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }
        void OnTick()
        {
            if (!IsRepeating) Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Android keeps an app's preferences in a file of its own, so they survive a restart.
    /// </summary>
    sealed class FilePreferences(string file) : IPreferences
    {
        readonly Dictionary<string, string> values = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) : [];
        public bool ContainsKey(string key, string sharedName = null) => values.ContainsKey(key);
        public void Remove(string key, string sharedName = null) => Save(() => values.Remove(key));
        public void Clear(string sharedName = null) => Save(values.Clear);
        public void Set<T>(string key, T value, string sharedName = null) => Save(() => values[key] = Convert.ToString(value, CultureInfo.InvariantCulture));
        public T Get<T>(string key, T defaultValue, string sharedName = null) =>
            values.TryGetValue(key, out string value) && value != null ? (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
        void Save(Action change)
        {
            lock (values)
            {
                change();
                File.WriteAllText(file, JsonSerializer.Serialize(values));
            }
        }
    }

    sealed class AppFileSystem(string appData) : IFileSystem
    {
        public string CacheDirectory => Directory.CreateDirectory(Path.Combine(appData, "cache")).FullName;
        public string AppDataDirectory => appData;
        public Task<Stream> OpenAppPackageFileAsync(string filename) => throw new FileNotFoundException("The tablet has no app package files", filename);
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(false);
    }

    /// <summary>
    /// A tablet held upright at launch: 1600 × 2560 pixels, density 2.
    /// </summary>
    sealed class TabletDisplay : IDeviceDisplay
    {
        public bool KeepScreenOn { get; set; }
        public DisplayInfo MainDisplayInfo => new(1600, 2560, 2, DisplayOrientation.Portrait, DisplayRotation.Rotation0);
        public event EventHandler<DisplayInfoChangedEventArgs> MainDisplayInfoChanged { add { } remove { } }
    }
}
