using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;

namespace D_Judge;

public partial class App : Application
{
    /// <summary>
    /// Shared through a static field so code without a reference to this instance can reach the
    /// same settings.
    /// </summary>
    public static Settings dataStore;
    public static readonly CultureInfo const_CI = new CultureInfo("en-GB");
    public static CultureInfo ci = const_CI;

    public string LogFile;
    public StreamWriter writer;

    public Scores scores; // Active session scores
    public Settings settings; // Global settings for session
    public Data data;
    public double screenHeight;
    public double screenWidth;
    public double pixelDensity;
    public string currentVersion = "";
    public string currentBuild = "";
    public string hostIPAddress = "";
    UDPListener listener;
    private CancellationTokenSource _listenerCts;
    private Task _listenerTask;

    /// <summary>
    /// Builds the shared session objects and starts the UDP listener before the first page is
    /// shown.
    /// </summary>
    public App(WifiLockService wifiLockService)
    {
        // Only the thread running the constructor gets en-GB; other threads keep their own
        // culture.
        Thread.CurrentThread.CurrentCulture = ci;

        InitializeComponent();

        string LogFolder = FileSystem.Current.AppDataDirectory;
        // The timestamp goes down to fractions of a second, so each launch gets its own log file.
        LogFile = $"{LogFolder}/Log_{DateTime.Now.ToString("yyyyMMddHHmmss_fffff")}.txt";
        File.Create(LogFile).Close();
        // The StreamWriter opens the empty file just created and stays open for the app's
        // lifetime.
        writer = new StreamWriter(LogFile);

        hostIPAddress = Utils.GetMyIPAddress();
     
        currentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

        // Work out the actual screen resolution
        screenWidth = Microsoft.Maui.Devices.DeviceDisplay.MainDisplayInfo.Width;
        screenHeight = Microsoft.Maui.Devices.DeviceDisplay.MainDisplayInfo.Height;
        // DeviceDisplay reports size in the device's current orientation; swapping makes
        // screenWidth always the longer side, so layout code can assume landscape whatever way the
        // tablet was held at launch.
        if (screenWidth < screenHeight)
        {
            (screenWidth, screenHeight) = (screenHeight, screenWidth);
        }

        // On very high resolution/density devices, everything looks too small as it is scaled down from from
        // a high resolution. We can correct this by reducing the pixel density slightly, but not all the way to 1.
        // For very high densities (>1) we reduce the density slightly to make the image slightly larger.
        pixelDensity = Microsoft.Maui.Devices.DeviceDisplay.MainDisplayInfo.Density;
        if (pixelDensity > 1.0)
        {
            // Only the part above 1 is scaled by 0.95, so a density of 3.0 becomes 2.9 and 2.0
            // becomes 1.95; a density of 1 or less is left unchanged.
            pixelDensity = 1.0 + (pixelDensity - 1) * 0.95;
        }

        // Scores and Settings must exist before Data is constructed, because Data's field
        // initialisers read them through Application.Current.
        scores = new Scores();
        settings = new Settings();
        settings.LoadSettings();
        App.dataStore = settings;

        data = new Data();

        // The token source is kept as a field so the listener task has something that can cancel
        // it; the task is stored but not awaited here, so the constructor returns while listening
        // continues.
        _listenerCts = new CancellationTokenSource();
        // The listener is handed the same Data instance the app holds, so anything it stores shows
        // up in the data field.
        listener = new UDPListener(data);
        _listenerTask = listener.StartListenerAsync(_listenerCts.Token);

        MainPage = new NavigationPage(new MainPage(wifiLockService))
        {
            BackgroundColor = Colors.PeachPuff
        };

        // A true value from any sender marks the scores view as busy and false clears it, through
        // Settings.BusyUpdating.
        WeakReferenceMessenger.Default.Register<UpdateHomeMessage>(this, OnUpdateHomeMessage);
    }

    protected override void OnStart() { }
    protected override void OnSleep() { }

    public void OnUpdateHomeMessage(object recipient, UpdateHomeMessage message)
    {
        dataStore.BusyUpdating = message.Value;
    }

    protected override void OnResume()
    {
        // When coming back from the background or minimised, call UpDateCurrentSSID to auto-reconnect wifi if required.
        // There is a race condition here - the first time the app starts, MainPage is not yet set up, so we need to wait
        // until it is ready before calling the Wifi lock update...
        base.OnResume();
        // Runs on the main thread because MainPage and its children are UI objects.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                Console.WriteLine("=======================>Resumed - attempting to call UpateCurrentSSID");
                // On a first start MainPage may not yet be a NavigationPage showing MainPage; the
                // pattern match then skips the call instead of throwing.
                if (MainPage is NavigationPage mainNav && mainNav.CurrentPage is MainPage mainPage)
                {
                    Console.WriteLine("=======================>Calling UpateCurrentSSID");
                    mainPage.UpdateCurrentSSID();
                }
            }
            catch (Exception) 
            {
                Console.WriteLine("=======================>Exception trying to call UpateCurrentSSID");
            }
        });
    }
}
public class UpdateHomeMessage : ValueChangedMessage<bool>
{
    public UpdateHomeMessage(bool value) : base(value) { }
}
