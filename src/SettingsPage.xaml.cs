/*
 * Shows the app's shared settings on a page, lets the user change them, and writes them back. It
 * fills entry fields, and two button groups for panel (1–8) and pass (0–4). Panel, judge and pass
 * choices are held in temporary fields until save, so tapping those buttons only changes
 * highlighting. Text-size changes go straight into the shared settings object. Saving copies
 * everything back, writes it to file, starts a reconnect that is not awaited, and pops the page;
 * reset reloads from file. An UpdateSettingsMessage refreshes the display on the main thread
 * unless settings report BusyUpdating.
 */
using CommunityToolkit.Mvvm.Messaging;

namespace D_Judge;

public partial class SettingsPage : ContentPage
{
    /// <summary>
    /// These are the App's shared instances, so a change made here, such as TextScale, is seen by
    /// other pages at once, before any save.
    /// </summary>
    readonly Settings settings = ((App)Application.Current).settings;
    readonly Data data = ((App)Application.Current).data;
    /// <summary>
    /// Pending selections copied to settings only in SaveSettings_Clicked; TempJudge is seeded in
    /// ShowSettings and written back unchanged because no control on this page sets it.
    /// </summary>
    int TempPanel;
    int TempJudge;
    int TempPass;

    public SettingsPage()
    {
        InitializeComponent();
        btnSaveSettings.Clicked += SaveSettings_Clicked;
        btnResetSettings.Clicked += ResetSettings_Clicked;
        bDecSize.Clicked += DecSize_Clicked;
        bIncSize.Clicked += IncSize_Clicked;
        P1.Clicked += P1_Clicked;
        P2.Clicked += P2_Clicked;
        P3.Clicked += P3_Clicked;
        P4.Clicked += P4_Clicked;
        P5.Clicked += P5_Clicked;
        P6.Clicked += P6_Clicked;
        P7.Clicked += P7_Clicked;
        P8.Clicked += P8_Clicked;
        R1.Clicked += R1_Clicked;
        R2.Clicked += R2_Clicked;
        R3.Clicked += R3_Clicked;
        R4.Clicked += R4_Clicked;
        RA.Clicked += RA_Clicked;

        // Scaling and colouring run after InitializeComponent because they set properties on the
        // named controls it creates.
        ScaleText(settings.TextScale);
        SetColours();

        // Seeds the Temp fields from settings as well as filling the entries.
        ShowSettings();

        // The handler ignores the message contents and re-reads settings; AwaitShowSettings
        // decides whether the refresh actually happens.
        WeakReferenceMessenger.Default.Register<UpdateSettingsMessage>(this, async (recipient, message) => { await AwaitShowSettings(); });
    }
    //-----------------------------------------------------------------------
    void P1_Clicked(object Sender, EventArgs e) => Panel_Clicked(1);
    void P2_Clicked(object Sender, EventArgs e) => Panel_Clicked(2);
    void P3_Clicked(object Sender, EventArgs e) => Panel_Clicked(3);
    void P4_Clicked(object Sender, EventArgs e) => Panel_Clicked(4);
    void P5_Clicked(object Sender, EventArgs e) => Panel_Clicked(5);
    void P6_Clicked(object Sender, EventArgs e) => Panel_Clicked(6);
    void P7_Clicked(object Sender, EventArgs e) => Panel_Clicked(7);
    void P8_Clicked(object Sender, EventArgs e) => Panel_Clicked(8);
    /// <summary>
    /// RA selects pass value 0, which HighlightPass shows on RA.
    /// </summary>
    void RA_Clicked(object Sender, EventArgs e) => Pass_Clicked(0);
    void R1_Clicked(object Sender, EventArgs e) => Pass_Clicked(1);
    void R2_Clicked(object Sender, EventArgs e) => Pass_Clicked(2);
    void R3_Clicked(object Sender, EventArgs e) => Pass_Clicked(3);
    void R4_Clicked(object Sender, EventArgs e) => Pass_Clicked(4);
    /// <summary>
    /// Records the pending choice and re-highlights; nothing reaches settings until save.
    /// </summary>
    void Panel_Clicked(int Value)
    {
        TempPanel = Value;
        HighlightPanel();
    }
    void Pass_Clicked(int Value)
    {
        TempPass = Value;
        HighlightPass();
    }
    void DecSize_Clicked(object Sender, EventArgs e)
    {
        // Steps of 5 with a floor check: from 30 one tap gives 25, and a further tap leaves 25 but
        // still refreshes the label and fonts.
        if (settings.TextScale > 25) settings.TextScale -= 5;
        fFontScale.Text = settings.TextScale.ToString() + "%";
        ScaleText(settings.TextScale);
    }
    void IncSize_Clicked(object Sender, EventArgs e)
    {
        // Same stepping with a ceiling: 195 becomes 200, and at 200 the value stays put.
        if (settings.TextScale < 200) settings.TextScale += 5;
        fFontScale.Text = settings.TextScale.ToString() + "%";
        ScaleText(settings.TextScale);
    }
    private void SetColours()
    {
        // Save and reset use the Background brush, while the two size buttons take BackgroundColor
        // from the main background colour.
        Brush b = settings.ButtonBGColor;
        btnSaveSettings.Background = b;
        btnResetSettings.Background = b;
        bIncSize.BackgroundColor = bDecSize.BackgroundColor = settings.MainBGColor;
    }
    public void ShowSettings()
    {
        eDBServer.Text = settings.DBServer;
        eDBName.Text = settings.DBName;
        eDBUser.Text = settings.DBUser;
        eIPAddr.Text = settings.MyIPAddr;
        fFontScale.Text = settings.TextScale.ToString() + "%";
        // Reseeding here discards any unsaved panel or pass taps.
        TempPass = settings.PassNumber;
        TempPanel = settings.Panel;
        TempJudge = settings.JudgeNumber;
        ScaleText(settings.TextScale);
        HighlightPass();
        HighlightPanel();
    }
    public async Task AwaitShowSettings()
    {
        // While settings are busy updating the refresh is skipped and only logged, so the page
        // keeps its old values until the next message.
        if (settings.BusyUpdating)
            System.Console.WriteLine("=======================>AwaitShowSettings skipped!");
        else
        {
            System.Console.WriteLine("=======================>AwaitShowSettings");

            // Marshalled to the UI thread because the messenger handler is not guaranteed to run
            // on it and ShowSettings touches controls.
            await MainThread.InvokeOnMainThreadAsync(ShowSettings);
        }

    }
    /// <summary>
    /// Declared async void, so the caller cannot await it or see its exceptions; the toast appears
    /// before any connection is attempted.
    /// </summary>
    public async void ReconnectComp(bool AlertErrors)
    {
        Utils.ShowToast("The new settings have been saved");
        // With no server or database name, the competition is reset and "Settings Changed" is
        // broadcast without contacting the database.
        if (settings.DBServer == "" || //If one of these is blank there is no point attempting a database connection
            settings.DBName == "")
        {
            data.ResetCompetition();
            WeakReferenceMessenger.Default.Send(new SendItemMessage("Settings Changed"));
        }
        else
        {
            // One 6-second timeout covers all three database calls together, not each call
            // separately.
            CancellationTokenSource cts = new(TimeSpan.FromSeconds(6));
            try
            {
                // On a false result the alert title is the friendly error and the body is the SQL
                // error, or the info message when the SQL error is empty; the same reset and
                // broadcast as the blank case follow.
                if (!await data.GetCompInfoAsync(cts.Token))
                {
                    if (AlertErrors)
                        await MainThread.InvokeOnMainThreadAsync(
                          async () =>
                          {
                              await Application.Current.MainPage.DisplayAlert(
                                                data.LastFriendlyError,
                                                string.IsNullOrEmpty(data.LastSQLError) ? data.LastInfoMessage : data.LastSQLError,
                                                "OK");
                          }
                        );
                    data.ResetCompetition();
                    WeakReferenceMessenger.Default.Send(new SendItemMessage("Settings Changed"));
                }
                else
                {
                    // Joining with this device's IP address comes first, then competition settings
                    // are fetched, both under the shared token.
                    await data.SetPanelJoinedAsync(settings.MyIPAddr, cts.Token);
                    await data.GetCompSettingsAsync(cts.Token);
                    Utils.ShowToast("Reconnected to competition database");
                }
            }
            finally
            {
                // Disposal sits in finally so the timer is released even if a call throws.
                cts?.Dispose();
            }

        }

    }
    //----------------------------------------------------------------------------
    public void SaveSettings_Clicked(object Sender, EventArgs e)
    {
        // Entry text is stored exactly as typed.
        settings.DBServer = eDBServer.Text;
        settings.DBName = eDBName.Text;
        settings.DBUser = eDBUser.Text;
        settings.MyIPAddr = eIPAddr.Text;
        settings.Panel = TempPanel;
        settings.JudgeNumber = TempJudge;
        settings.PassNumber = TempPass;
        settings.SaveSettings(); //Write updated settings to file
        // Passing false suppresses the alert, so a failed reconnect on save only resets the
        // competition.
        ReconnectComp(false);  //Reconnect competition
        //Not trapping for errors here as if any return false they return an error message for the user so all we can do is continue
        Application.Current.MainPage.Navigation.PopAsync();
    }
    //----------------------------------------------------------------------------
    public void ResetSettings_Clicked(object Sender, EventArgs e)
    {
        // Reloads from file and redisplays, dropping unsaved edits and reseeding the Temp fields
        // through ShowSettings.
        settings.LoadSettings(); //Read current settings from file
        ShowSettings();
    }
    private void ScaleText(int Scale)
    {
        // Four base sizes are scaled by the same percentage: 32 for save and reset, 48 for
        // selection and size buttons, 24 for entries and section labels, and 20 for field labels.
        double scaleFont = settings.ActualTextScale(32, Scale); //Main buttons
        btnSaveSettings.FontSize = scaleFont;
        btnResetSettings.FontSize = scaleFont;

        scaleFont = settings.ActualTextScale(48, Scale);
        P1.FontSize = scaleFont;
        P2.FontSize = scaleFont;
        P3.FontSize = scaleFont;
        P4.FontSize = scaleFont;
        P5.FontSize = scaleFont;
        P6.FontSize = scaleFont;
        P7.FontSize = scaleFont;
        P8.FontSize = scaleFont;
        RA.FontSize = scaleFont;
        R1.FontSize = scaleFont;
        R2.FontSize = scaleFont;
        R3.FontSize = scaleFont;
        R4.FontSize = scaleFont;
        bIncSize.FontSize = scaleFont;
        bDecSize.FontSize = scaleFont;

        scaleFont = settings.ActualTextScale(24, Scale);
        eDBServer.FontSize = scaleFont;
        eDBName.FontSize = scaleFont;
        eDBUser.FontSize = scaleFont;
        eIPAddr.FontSize = scaleFont;

        scaleFont = settings.ActualTextScale(24, Scale);
        lPanel.FontSize = scaleFont;
        lPass.FontSize = scaleFont;

        scaleFont = settings.ActualTextScale(20, Scale);
        fFontScale.FontSize = scaleFont;
        lFontScale.FontSize = scaleFont;
        lDBServer.FontSize = scaleFont;
        lDBName.FontSize = scaleFont;
        lDBUser.FontSize = scaleFont;
        lIPAddr.FontSize = scaleFont;
    }
    private void HighlightPanel()
    {
        // The selected button gets the score foreground colour and the rest get the background
        // colour; a TempPanel outside 1–8 leaves none highlighted.
        P1.Background = (1 == TempPanel) ? settings.ScoreFGColor : settings.ScoreBGColor;
        P2.Background = (2 == TempPanel) ? settings.ScoreFGColor : settings.ScoreBGColor;
        P3.Background = (3 == TempPanel) ? settings.ScoreFGColor : settings.ScoreBGColor;
        P4.Background = (4 == TempPanel) ? settings.ScoreFGColor : settings.ScoreBGColor;
        P5.Background = (5 == TempPanel) ? settings.ScoreFGColor : settings.ScoreBGColor;
        P6.Background = (6 == TempPanel) ? settings.ScoreFGColor : settings.ScoreBGColor;
        P7.Background = (7 == TempPanel) ? settings.ScoreFGColor : settings.ScoreBGColor;
        P8.Background = (8 == TempPanel) ? settings.ScoreFGColor : settings.ScoreBGColor;
    }
    private void HighlightPass()
    {
        // Pass 0 highlights RA; values 1–4 highlight R1–R4, and any other value highlights none.
        RA.Background = (TempPass == 0) ? settings.ScoreFGColor : settings.ScoreBGColor;
        R1.Background = (1 == TempPass) ? settings.ScoreFGColor : settings.ScoreBGColor;
        R2.Background = (2 == TempPass) ? settings.ScoreFGColor : settings.ScoreBGColor;
        R3.Background = (3 == TempPass) ? settings.ScoreFGColor : settings.ScoreBGColor;
        R4.Background = (4 == TempPass) ? settings.ScoreFGColor : settings.ScoreBGColor;
    }


}
