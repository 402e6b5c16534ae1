/*
 * Each test drives the one running app the way the device does. UDP datagrams go in through Send,
 * taps and typing through Tablet.Command, and the screen comes back as text from Show or the
 * command. The database is checked and prepared with Sql. The listener's changes reach the page
 * through messages posted to the main thread, so their effects are polled with Eventually rather
 * than read at once. The "Tablet" collection shares the app, the database and the preferences
 * between tests. Each test therefore sets its own gymnast or rows first, and changes shared Scores
 * only inside Tablet.Invoke, on the main thread.
 */
using D_Judge;
using DeviceStandIn;
using Xunit;
using static D_Judge.Tests.TabletFixture;

namespace D_Judge.Tests;

/// <summary>
/// One test a job, driven as the device drives the app: datagrams, taps and typing.
/// </summary>
[Collection("Tablet")]
public class JobTests(TabletFixture fixture)
{
    /// <summary>
    /// The app's shared Settings and Scores objects, the same ones MainPage and the listener read
    /// and change.
    /// </summary>
    static Settings Settings => Running.settings;
    static Scores Scores => Running.scores;

    [Fact]
    public void Start_ShowsMainPageWithLoadedSettingsAndTakesTheWifiLock()
    {
        Assert.IsType<MainPage>(Assert.IsType<NavigationPage>(Application.Current.Windows[0].Page).RootPage);
        Assert.Equal(100, Settings.TextScale);
        Assert.Equal(9, Settings.JudgeNumber);
        Assert.Contains("WifiLockService: WiFi lock acquired.", Output.ToString());
    }

    [Fact]
    public void RestartWithStoredDatabase_BringsBackGymnastTariffsPenaltyAndBonus()
    {
        Assert.Contains("lCompetition: Winter Open", fixture.StartScreen);
        Assert.Contains("eT2: [2.0]", fixture.StartScreen);
        // The total counts the stored penalty and bonus as well as the two tariffs: 1.4 + 2.0 −
        // 0.3 + 0.2 = 3.3.
        Assert.Contains("lTotal: 3.3", fixture.StartScreen);
        Assert.Equal([14, 20, -1, -1, -1, -1, -1, -1, -1, -1, 3, 2], fixture.RestoredTariffs[..12]);
    }

    [Fact]
    public void Join_StoresSettingsMarksThePanelAndShowsTheCompetition()
    {
        // Clears what an earlier load left, so that the competition name and the DMT flag checked
        // below must come from this join.
        Tablet.Invoke(() => (Scores.Competition, Scores.DMTFrom7) = ("", false));
        Send($"TScore|Join|1|9|1|127.0.0.1|{Database}|0|127.0.1.1");
        Assert.True(Eventually(() => Show().Contains("lStatus: Joined panel 1")), Show());
        Assert.Contains("lCompetition: Winter Open", Show());
        Assert.Equal((true, 7), (Scores.DMTFrom7, Scores.DMTOneSkill));
        Assert.Equal(("127.0.0.1", Database, "127.0.1.1"), (Settings.DBServer, Settings.DBName, Settings.MyIPAddr));
        Assert.Equal("127.0.1.1", Preferences.Default.Get("MyIPAddr", ""));
        // The join also writes this device's address into judge 9's column of the panel row.
        Assert.Equal("127.0.1.1", Sql("SELECT BindJ9 FROM Panels WHERE Panel = 1"));
    }

    [Fact]
    public void Next_ShowsTheGymnastWithOneEntryASkillForTheRound()
    {
        // ON CONFLICT DO NOTHING lets the insert run again on the shared database without failing.
        Sql("INSERT INTO Entrants VALUES (102, 'Bea Jones', 'Bounce', 'B', 'F', '13-14', 1) ON CONFLICT DO NOTHING");
        // With no PanelStatus rows there is no current gymnast, so the first Next must show the
        // info message.
        Sql("DELETE FROM PanelStatus");
        // A bonus of 0.2 left in place would show as 0.2, so a total of 0.0 shows that the Next
        // cleared it.
        Tablet.Invoke(() => Scores.Tariffs[Scores.BonusIndex] = 2);
        Send("TScore|Next|1|9|2|102");
        Assert.True(Eventually(() => Show().Contains("lStatus: There is currently no gymnast selected for scoring on panel 1")), Show());
        Assert.Contains("lTotal: 0.0", Show());
        Current(102, "Bea Jones", round: 2);
        // ShowLoaded writes a single space after a load that succeeds, so this wait is for a clean
        // status line.
        Assert.True(Eventually(() => Show().Contains("lStatus:  \n")), Show());
        string screen = Show();
        Assert.Contains("lClub: Bounce", screen);
        Assert.Contains("lLabel: L\n", screen);
        Assert.Contains("lAgeGroup: 13-14", screen);
        // Round 2 shows eight entries, and an empty slot shows as a dash. The ninth entry is
        // hidden, and Screen leaves hidden controls out.
        Assert.Contains("eT8: [-]", screen);
        Assert.DoesNotContain("eT9:", screen);
        Assert.Equal("NoScore", Sql("SELECT StatusJ9 FROM PanelStatus WHERE Entrant = 102"));
    }

    [Fact]
    public void Test_ShowsAndTotalsTheListedTariffs()
    {
        Current(101, "Alex Smith");
        // The three tariffs add to 6.9; the penalty of 5 and the bonus of 1 make 6.9 − 0.5 + 0.1 =
        // 6.5.
        Send("TScore|Test|1|9|3|101|14,20,35,-1,-1,-1,-1,-1,-1,-1,5,1");
        Assert.True(Eventually(() => Show().Contains("eT3: [3.5]")), Show());
        Assert.Contains("lTotal: 6.5", Show());
    }

    [Fact]
    public void Mess_ShowsTheTextToTheJudge()
    {
        Send("TScore|Mess|1|9|4|Warm-up ends");
        Assert.True(Eventually(() => Show().Contains("lStatus: Warm-up ends")), Show());
    }

    [Fact]
    public void TypingTariffs_RecalculatesTheTotal()
    {
        // Alex Smith's stored penalty 0.3 and bonus 0.2 count in the total too.
        Current(101, "Alex Smith");
        Tablet.Command("type eT1 1.4");
        Assert.Contains("lTotal: 3.3", Tablet.Command("type eT2 2.0"));
        // "two" does not parse, so the slot stores −1 and counts as zero: 1.4 − 0.3 + 0.2 = 1.3.
        string screen = Tablet.Command("type eT2 two");
        Assert.Contains("lTotal: 1.3", screen);
        Assert.Contains("eT2: [-]", screen);
        Assert.Equal(-1, Scores.Tariffs[1]);
    }

    [Fact]
    public void Submit_SavesTheFinalRowOrShowsWhyNot()
    {
        Sql("INSERT INTO Entrants VALUES (103, 'Cal Brown', 'Spring TC', 'A', 'M', '17+', 1) ON CONFLICT DO NOTHING");
        Current(103, "Cal Brown");
        // No Eventually is needed, because Submit_Clicked sets this message before its first
        // await.
        Assert.Contains("lStatus: No tariffs have been entered", Tablet.Command("tap btnSubmit"));

        Tablet.Command("type eT1 1.4");
        Tablet.Command("type eT5 2.0");
        // MainPage has no entries for penalty and bonus, so they are set directly, on the main
        // thread.
        Tablet.Invoke(() => (Scores.Tariffs[Scores.PenaltyIndex], Scores.Tariffs[Scores.BonusIndex]) = (3, 2));
        Tablet.Command("tap btnSubmit");
        Assert.True(Eventually(() => Output.ToString().Contains("Toast: Scores saved")));
        Assert.Equal("ScoreOK", Sql("SELECT StatusJ9 FROM PanelStatus WHERE Entrant = 103"));
        // Slots with no score are stored as −1 and D11 as null, which coalesce prints as an empty
        // field; penalty and bonus are in tenths.
        Assert.Equal("14,-1,-1,-1,20,-1,-1,-1,-1,-1,,3,2", Sql("SELECT concat_ws(',', D1, D2, D3, D4, D5, D6, D7, D8, D9, D10, coalesce(D11::text, ''), Pen, Bon) FROM Scores WHERE Entrant = -103 AND Judge = 9"));

        // Once the panel row is Approved, a further submit is refused.
        Sql("UPDATE PanelStatus SET Status = 'Approved'");
        Tablet.Command("tap btnSubmit");
        Assert.True(Eventually(() => Show().Contains("lStatus: The scores for this competitor have already been accepted")), Show());

        Sql("DELETE FROM PanelStatus");
        Tablet.Command("tap btnSubmit");
        Assert.True(Eventually(() => Show().Contains("This panel is not currently accepting scores")), Show());
        // A count of one shows that neither refused submit wrote a row.
        Assert.Equal(1L, Sql("SELECT count(*) FROM Scores WHERE Entrant = -103"));
    }

    [Fact]
    public void SettingsPage_SavesResetsAndLimitsTextSize()
    {
        Tablet.Command("tap btnSettings");
        Tablet.Command("tap P2");
        Tablet.Command("tap R2");
        // Saving returns to the main page, whose title the screen shows first.
        Assert.Contains("== Difficulty", Tablet.Command("tap btnSaveSettings"));
        Assert.Equal((2, 2), (Preferences.Default.Get("Panel", 0), Preferences.Default.Get("PassNumber", 0)));
        Assert.True(Eventually(() => Output.ToString().Contains("Toast: Reconnected to competition database")));
        Assert.Contains("lPanel: Panel: 2", Show());

        Tablet.Command("tap btnSettings");
        Assert.Contains("P3: (3) LimeGreen", Tablet.Command("tap P3"));
        // Reset brings the highlight back to the saved panel 2, not the panel 3 just tapped.
        Assert.Contains("P2: (2) LimeGreen", Tablet.Command("tap btnResetSettings"));

        // The presses go well past each limit, so the text size stops at 25% going down and at
        // 200% going up.
        for (int i = 0; i < 20; i++) Tablet.Command("tap bDecSize");
        Assert.Contains("fFontScale: 25%", Show());
        for (int i = 0; i < 40; i++) Tablet.Command("tap bIncSize");
        Assert.Contains("fFontScale: 200%", Show());

        // Restores panel 1, pass 0 and a scale of 100, so later tests start as the app did at
        // launch.
        Tablet.Command("tap btnResetSettings");
        Tablet.Command("tap P1");
        Tablet.Command("tap RA");
        Tablet.Command("tap btnSaveSettings");
        Assert.Equal((1, 0, 100), (Settings.Panel, Settings.PassNumber, Settings.TextScale));
    }

    [Fact]
    public void ScoreCard_ShowsTheTotalRisingIntoView()
    {
        Tablet.Invoke(() => Scores.TotalScoreText = "8.8");
        Assert.Contains("scScore: 8.8", Tablet.Command("tap btnScoreCard"));
        Label score = null;
        Tablet.Invoke(() => score = ((ContentPage)((NavigationPage)Application.Current.Windows[0].Page).CurrentPage).FindByName<Label>("scScore"));
        // The label's animation ends 575 units up, scaled by TextScale as a percentage; it is
        // polled because the animation runs on the dispatcher's timer.
        Assert.True(Eventually(() => score.TranslationY == -575 * Settings.TextScale / 100d), score.TranslationY.ToString());
        Assert.Contains("== Difficulty", Tablet.Command("back"));
    }

    [Fact]
    public void Wifi_ShowsTheNetworkOrAsksToReconnectAndIsReleasedOnDestroy()
    {
        Tablet.Command("resume");
        Assert.Contains("lSSID: Sports Hall", Show());

        // With no network name the page shows "SSID?" and asks for a reconnect. The variable is
        // put back straight after, so later tests see the network again.
        Environment.SetEnvironmentVariable("WIFI_SSID", null);
        Tablet.Command("resume");
        Environment.SetEnvironmentVariable("WIFI_SSID", "Sports Hall");
        Assert.Contains("lSSID: SSID?", Show());
        Assert.Contains("Activity started: android.settings.WIFI_SETTINGS", Output.ToString());

        // Quit destroys the activity, whose OnDestroy handlers release the Wi-Fi lock.
        Tablet.Command("quit");
        Assert.Contains("WifiLockService: WiFi lock released.", Output.ToString());
    }
}
