using System.Globalization;
using CommunityToolkit.Mvvm.Messaging;

namespace D_Judge;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Shared scores, settings and data come from the running App instance, so what is shown here
    /// is what the UDP listener and the settings page change.
    /// </summary>
    readonly Scores scores = ((App)Application.Current).scores;
    readonly Settings settings = ((App)Application.Current).settings;
    readonly Data data = ((App)Application.Current).data;
    readonly WifiLockService wifiLockService;
    /// <summary>
    /// One entry a skill: eT1 holds scores.Tariffs[0].
    /// </summary>
    readonly Entry[] tariffEntries;

    public MainPage(WifiLockService wifiLockService)
    {
        InitializeComponent();
        this.wifiLockService = wifiLockService;
        BindingContext = scores;
        navBottom.BindingContext = settings;
        tariffEntries = [eT1, eT2, eT3, eT4, eT5, eT6, eT7, eT8, eT9, eT10];
        foreach (Entry entry in tariffEntries)
            entry.Completed += Tariff_Completed;
        btnSubmit.Clicked += Submit_Clicked;
        btnSettings.Clicked += Settings_Clicked;
        btnScoreCard.Clicked += ScoreCard_Clicked;

        SetColours();

        // The listener and the settings page tell this page what changed; each refresh runs on the
        // main thread because the controls are UI objects.
        WeakReferenceMessenger.Default.Register<ReloadMessage>(this, (recipient, message) => MainThread.BeginInvokeOnMainThread(ShowLoaded));
        WeakReferenceMessenger.Default.Register<ScoresMessage>(this, (recipient, message) => MainThread.BeginInvokeOnMainThread(ShowScores));
        WeakReferenceMessenger.Default.Register<JoinMessage>(this, (recipient, message) => MainThread.BeginInvokeOnMainThread(() => ShowStatus($"Joined panel {settings.Panel}")));
        WeakReferenceMessenger.Default.Register<SendItemMessage>(this, (recipient, message) => MainThread.BeginInvokeOnMainThread(() => ShowStatus(message.Value)));

        LoadCompetition();
    }
    //-----------------------------------------------------------------------
    /// <summary>
    /// Reads the stored competition and its current gymnast, as SettingsPage.ReconnectComp reads
    /// the competition; with no server or database set, nothing is contacted.
    /// </summary>
    async void LoadCompetition()
    {
        if (settings.DBServer == "" || settings.DBName == "")
        {
            ShowStatus("No competition database is set: join a panel or check Settings");
            return;
        }
        CancellationTokenSource cts = new(TimeSpan.FromSeconds(6));
        try
        {
            if (await data.GetCompInfoAsync(cts.Token))
            {
                await data.GetCompSettingsAsync(cts.Token);
                await data.GetCurrentEntrantAsync(cts.Token);
            }
        }
        finally
        {
            cts.Dispose();
        }
        ShowLoaded();
    }
    void ShowLoaded()
    {
        lStatus.Text = data.LoadedOK ? " " : DataError();
        ShowScores();
    }
    void ShowStatus(string Message)
    {
        lStatus.Text = Message;
        ShowScores();
    }
    /// <summary>
    /// The info message alone where there is no SQL error; otherwise the friendly error, then the SQL error.
    /// </summary>
    string DataError()
    {
        if (string.IsNullOrEmpty(data.LastSQLError) && !string.IsNullOrEmpty(data.LastInfoMessage))
            return data.LastInfoMessage;
        return data.LastFriendlyError + "\n" + data.LastSQLError;
    }
    void ShowScores()
    {
        // SettingsPage skips its own refresh while this one runs.
        WeakReferenceMessenger.Default.Send(new UpdateHomeMessage(true));
        ScaleText(settings.TextScale);
        for (int i = 0; i < Scores.maxSkills; i++)
        {
            tariffEntries[i].IsVisible = i < scores.NumSkills;
            tariffEntries[i].Text = Utils.TariffToText(scores.Tariffs[i]);
        }
        ShowTotal();
        WeakReferenceMessenger.Default.Send(new UpdateHomeMessage(false));
    }
    void ShowTotal()
    {
        scores.Recalculate();
        scores.TotalScoreText = Utils.TotalToText(scores.Totals[Scores.MaxIndex]);
    }
    /// <summary>
    /// A tariff is typed in points (1.4) and stored in tenths (14); an empty or unreadable entry
    /// stores -1, no score; the entry then shows what was stored.
    /// </summary>
    void Tariff_Completed(object Sender, EventArgs e)
    {
        Entry entry = (Entry)Sender;
        int index = Array.IndexOf(tariffEntries, entry);
        scores.Tariffs[index] =
            double.TryParse(entry.Text, NumberStyles.Float, App.ci, out double tariff) ? (int)Math.Round(tariff * 10) : -1;
        entry.Text = Utils.TariffToText(scores.Tariffs[index]);
        ShowTotal();
    }
    async void Submit_Clicked(object Sender, EventArgs e)
    {
        if (!scores.ScoresEntered())
        {
            lStatus.Text = "No tariffs have been entered, so nothing has been saved";
            return;
        }
        // One 6 second budget covers the whole save, as in SettingsPage.ReconnectComp.
        CancellationTokenSource cts = new(TimeSpan.FromSeconds(6));
        try
        {
            if (await data.SaveScoresAsync(cts.Token))
                Utils.ShowToast("Scores saved");
            else
                lStatus.Text = DataError();
        }
        finally
        {
            cts.Dispose();
        }
    }
    void Settings_Clicked(object Sender, EventArgs e) => Navigation.PushAsync(new SettingsPage());
    void ScoreCard_Clicked(object Sender, EventArgs e) => Navigation.PushAsync(new ScoreCard());
    /// <summary>
    /// Shows the Wi-Fi network, and asks the judge to reconnect when there is none.
    /// </summary>
    public void UpdateCurrentSSID()
    {
        lSSID.Text = wifiLockService.GetWifiSSID();
        if (lSSID.Text == "SSID?")
            Utils.PromptReconnect();
    }
    protected override void OnAppearing()
    {
        // Back from SettingsPage or ScoreCard: the text size may have changed.
        base.OnAppearing();
        ShowScores();
    }
    private void SetColours()
    {
        btnSubmit.Background = settings.ButtonBGColor;
        btnSettings.Background = settings.Button2BGColor;
        btnScoreCard.Background = settings.Button3BGColor;
        lStatus.TextColor = settings.AttentionColor;
        lTotal.TextColor = settings.ContentColor;
    }
    private void ScaleText(int Scale)
    {
        double scaleFont = settings.ActualTextScale(32, Scale);
        lGymnast.FontSize = scaleFont;
        foreach (Entry entry in tariffEntries)
            entry.FontSize = scaleFont;

        scaleFont = settings.ActualTextScale(64, Scale);
        lTotal.FontSize = scaleFont;

        scaleFont = settings.ActualTextScale(24, Scale);
        lClub.FontSize = scaleFont;
        lClass.FontSize = scaleFont;
        lLabel.FontSize = scaleFont;
        lGrade.FontSize = scaleFont;
        lGender.FontSize = scaleFont;
        lAgeGroup.FontSize = scaleFont;
        btnSubmit.FontSize = scaleFont;
        btnSettings.FontSize = scaleFont;
        btnScoreCard.FontSize = scaleFont;

        scaleFont = settings.ActualTextScale(20, Scale);
        lStatus.FontSize = scaleFont;
        lSSID.FontSize = scaleFont;
    }
}
