using CommunityToolkit.Maui;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using System.Globalization;
using System.Threading;
using static Microsoft.Maui.ApplicationModel.Permissions;

namespace D_Judge;

public partial class App : Application
{
    /// <summary>
    /// Shared through static fields so code without a reference to this instance can reach the same
    /// settings, database and TCP objects.
    /// </summary>
    public static Settings dataStore;
    public static PostgreSQL postgreSQL;
    public static TCPClient tcpClient;
    public static readonly CultureInfo const_CI = new CultureInfo("en-GB");
    public static CultureInfo ci = const_CI;

    public string LogFile;
    public StreamWriter writer;

    public double screenHeight;
    public double screenWidth;
    public double pixelDensity = 420 / 160.0;

    public App(Settings settings, PostgreSQL postgreSQL, TCPClient tcpClient)
	{
        App.dataStore = settings;
        App.postgreSQL = postgreSQL;
        App.tcpClient = tcpClient;
        // Only the thread running the constructor gets en-GB; other threads keep their own
        // culture.
        Thread.CurrentThread.CurrentCulture = ci;

        InitializeComponent();

        MainPage = new AppShell();

        string LogFolder = FileSystem.Current.AppDataDirectory;
        // The timestamp goes down to fractions of a second, so each launch gets its own log file.
        LogFile = $"{LogFolder}/Log_{DateTime.Now.ToString("yyyyMMddHHmmss_fffff")}.txt";
        var temp = File.Create(LogFile); temp.Close();
        // The StreamWriter opens the empty file just created and stays open for the app's
        // lifetime.
        writer = new StreamWriter(LogFile);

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
}
public class UpdateHomeMessage : ValueChangedMessage<bool>
{
    public UpdateHomeMessage(bool value) : base(value) { }
}
