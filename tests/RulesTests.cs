/*
 * Scores and Utils are checked on fresh objects with no device. DataRulesTests joins the "Tablet"
 * collection and goes through the running app and its database, like the job tests. Those tests
 * change the shared server, database and pass, so each test restores them in a finally block.
 */
using System.Globalization;
using D_Judge;
using DeviceStandIn;
using Xunit;
using static D_Judge.Tests.TabletFixture;

namespace D_Judge.Tests;

/// <summary>
/// The rules that the jobs rest on: totals, deductions, formats, the database's friendly errors and
/// the pass filter.
/// </summary>
public class ScoresRulesTests
{
    [Fact]
    public void Recalculate_AddsTenthsAsRunningTotalsWithUnsetAsZeroLessPenaltyPlusBonus()
    {
        // Only three skills are set: the others keep their unset value and count as zero.
        Scores scores = new();
        scores.Tariffs[0] = 14;
        scores.Tariffs[2] = 20;
        scores.Tariffs[9] = 5;
        scores.Tariffs[Scores.PenaltyIndex] = 3;
        scores.Tariffs[Scores.BonusIndex] = 5;
        scores.Recalculate();
        // Totals[k] is the running sum up to and including slot k: 1.4, then 1.4 + 0 + 2.0 = 3.4,
        // then 3.4 + 0.5 = 3.9. The penalty takes 0.3 off (3.6) and the bonus adds 0.5 (4.1),
        // which is also the total at MaxIndex.
        Assert.Equal(1.4, scores.Totals[1], 9);
        Assert.Equal(3.4, scores.Totals[2], 9);
        Assert.Equal(3.9, scores.Totals[9], 9);
        Assert.Equal(3.6, scores.Totals[Scores.PenaltyIndex], 9);
        Assert.Equal(4.1, scores.Totals[Scores.BonusIndex], 9);
        Assert.Equal(4.1, scores.Totals[Scores.MaxIndex], 9);
    }

    [Theory]
    [InlineData("TRI", 8, 7)]
    [InlineData("TUM", 8, Scores.BonusIndex)]
    [InlineData("DMT", 2, Scores.BonusIndex)]
    public void NextDeduction_StopsAtTheDisciplinesLastSkill(string discipline, int skillsSet, int expected)
    {
        Scores scores = new() { Discipline = discipline };
        for (int i = 0; i < skillsSet; i++)
            scores.Tariffs[i] = 10;
        // With TRI and eight slots filled the answer is slot 7. With TUM and eight slots, or DMT
        // and two, it is BonusIndex.
        Assert.Equal(expected, scores.NextDeduction());
    }

    [Fact]
    public void ScoresEntered_CountsSkillsPenaltyAndBonusButNotTheClearSlot()
    {
        Scores scores = new();
        // A value in the clear slot alone does not count as entered.
        scores.Tariffs[Scores.ClearIndex] = 5;
        Assert.False(scores.ScoresEntered());
        // A bonus of zero counts as entered, since only −1 marks an empty slot.
        scores.Tariffs[Scores.BonusIndex] = 0;
        Assert.True(scores.ScoresEntered());
    }
}

public class UtilsRulesTests
{
    [Fact]
    public void Formats_ShowTenthsDashesAndTotals()
    {
        // Fixes the current culture to the app's culture, so the expected comma and point do not
        // depend on the test machine.
        CultureInfo.CurrentCulture = App.ci;
        // Tariffs are tenths, so 45 shows as 4.5, and −1 shows as a dash; ScoreToText shows 7 as
        // it is.
        Assert.Equal(["0", "-", "4.5"], new[] { 0, -1, 45 }.Select(Utils.TariffToText));
        Assert.Equal(["-", "7"], new[] { -1, 7 }.Select(Utils.ScoreToText));
        Assert.Equal("1,234.5", Utils.TotalToText(1234.5));
    }

    [Fact]
    public void SafeStringToInt_FallsBackToTheDefault()
    {
        Assert.Equal(12, Utils.SafeStringToInt("12", -1));
        // "1.5" is not an integer, so the default is returned.
        Assert.Equal(-1, Utils.SafeStringToInt("1.5", -1));
    }
}

[Collection("Tablet")]
public class DataRulesTests
{
    static void Join(string server, string database)
    {
        // A fresh status first, so the wait for "Joined panel 1" cannot be met by a status left
        // from an earlier join.
        Send("TScore|Mess|1|9|4|Joining");
        Assert.True(Eventually(() => Show().Contains("lStatus: Joining")));
        Send($"TScore|Join|1|9|1|{server}|{database}|0|127.0.0.1");
        Assert.True(Eventually(() => Show().Contains("lStatus: Joined panel 1")), Show());
    }

    [Theory]
    [InlineData("127.0.0.1", "nosuchdb", "There is no competition database called 'nosuchdb' on the current server")]
    [InlineData("127.0.0.2", Database, "Unable to contact the competition database server (127.0.0.2) - 'failed to connect' reported")]
    public void FailedLoad_ShowsTheFriendlyError(string server, string database, string expected)
    {
        Join(server, database);
        try
        {
            // The Next makes the app load from the database just joined, and the failure shows as
            // the friendly error.
            Send("TScore|Next|1|9|5|101");
            Assert.True(Eventually(() => Show().Contains(expected)), Show());
        }
        finally
        {
            // Joins the working database again, so the tests after this one can load.
            Join("127.0.0.1", Database);
        }
    }

    /// <summary>
    /// The pass is set and the load started on the main thread, where awaits return to the main
    /// queue. The task is awaited here, off that thread, so the queue keeps running.
    /// </summary>
    static async Task<bool> Load(int pass)
    {
        Task<bool> load = null;
        Tablet.Invoke(() =>
        {
            Running.settings.PassNumber = pass;
            load = Running.data.GetCurrentEntrantAsync(CancellationToken.None);
        });
        return await load;
    }

    [Fact]
    public async Task PassFilter_ChoosesTheConcurrentRowOnlyForAPass()
    {
        Sql("INSERT INTO Entrants VALUES (104, 'Dee Grey', 'Bounce', 'A', 'F', '17+', 1), (105, 'Eve Park', 'Bounce', 'A', 'F', '17+', 1) ON CONFLICT DO NOTHING");
        Sql("DELETE FROM PanelStatus");
        Sql("INSERT INTO PanelStatus VALUES (1, 1, 104, 'Open', 'No', 'L', 'NoConnect', now()), (1, 2, 105, 'Open', 'Yes', 'L', 'NoConnect', now())");
        try
        {
            // Pass 0 gives entrant 104 in round 1, and pass 2 gives entrant 105 in round 2. Pass 3
            // has no row, so the load fails and sets the info message.
            Assert.True(await Load(0));
            Assert.Equal((104, 1), (Running.scores.GymnastID, Running.scores.Round));
            Assert.True(await Load(2));
            Assert.Equal((105, 2), (Running.scores.GymnastID, Running.scores.Round));
            Assert.False(await Load(3));
            Assert.Equal("There is currently no gymnast selected for scoring pass 3 on panel 1\nCheck the Round/Pass in Settings", Running.data.LastInfoMessage);
        }
        finally
        {
            // Puts the pass back to 0 for the tests that follow.
            Tablet.Invoke(() => Running.settings.PassNumber = 0);
        }
    }
}
