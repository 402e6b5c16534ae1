/*
 * Moves competition data between a PostgreSQL competition database and the app's shared Scores
 * object, and writes this judge's scores and panel status back to it. Each public async method
 * opens its own short-lived connection from the current Settings, so no connection is shared
 * between calls. Every public async method catches its exceptions and reports through a bool
 * result or through the LastSQLError, LastFriendlyError and LastInfoMessage fields, with
 * CleanupSQLError turning raw driver text into guidance. GetCompInfoAsync sets the HasLabels,
 * HasNumSkills and HasConcurrent flags that decide the columns and filters GetCurrentEntrantAsync,
 * FilterRoundSQL and SaveScoresAsync use, so it needs to run before them.
 */
using Npgsql;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace D_Judge
{
    public class Data
    {
        /// <summary>
        /// Rebuilt on every call, so a change to the server, database or login in Settings takes
        /// effect on the next connection without recreating Data.
        /// </summary>
        private string BuildConnectionString()
        {
            // The 5-second connect and command limits bound how long a call can hang on an
            // unreachable server; when they are hit, the resulting exception lands in the calling
            // method's catch blocks.
            var builder = new NpgsqlConnectionStringBuilder
            {
                Host = settings.DBServer,
                Database = settings.DBName,
                Username = settings.DBUser,
                Password = settings.DBPass,
                Timeout = 5,          // initial connect timeout in seconds
                CommandTimeout = 5,          // command timeout in seconds
                KeepAlive = 30           // keeps connection alive without manual polling
            };
            // The builder's ConnectionString also carries Password, so the returned text contains
            // the login.
            return builder.ConnectionString;
        }

        /// <summary>
        /// The caller owns the returned open connection and disposes it with await using. If
        /// opening fails or ct is cancelled, OpenAsync throws and nothing is returned.
        /// </summary>
        private async Task<NpgsqlConnection> OpenConnectionAsync(CancellationToken ct)
        {
            var conn = new NpgsqlConnection(BuildConnectionString());
            await conn.OpenAsync(ct);
            return conn;
        }

        /// <summary>
        /// Set true only by a GetCurrentEntrantAsync that got through all of its steps, or by a
        /// successful GetCompInfoAsync.
        /// </summary>
        public bool LoadedOK = false;
        
        /// <summary>
        /// Both are read once, when Data is constructed; App creates its settings and scores before
        /// it creates Data, so these refer to the objects the rest of the app uses.
        /// </summary>
        private readonly Settings settings = ((App)Application.Current).settings;
        private readonly Scores scores = ((App)Application.Current).scores;
        /// <summary>
        /// -1 marks an empty tariff slot. It is written into Tariffs on every reset and passed as
        /// the fallback when a stored tariff is parsed.
        /// </summary>
        private readonly int noScore = -1;

        /// <summary>
        /// LastFriendlyError is set before each database step and cleared after it succeeds, so
        /// after a failure it names the step that was running; LastSQLError holds the cleaned
        /// driver message; LastInfoMessage holds outcomes that are not errors, such as no gymnast
        /// being selected.
        /// </summary>
        public string LastSQLError = "";
        public string LastFriendlyError = "";
        public string LastInfoMessage = "";

        public Data()
        {
        }

        /// <summary>
        /// Only the competition name is cleared; venue, date, version and the feature flags keep
        /// their values.
        /// </summary>
        public void ResetCompetition()
        {
            scores.Competition = "";
        }

        public void ResetScores()
        {
            scores.GymnastName = "";
            scores.ClubName = "";
            scores.Grade = "";
            scores.Gender = "";
            scores.AgeGroup = "";
            scores.ClassName = "";
            // 0 stands for no gymnast loaded, and Round goes back to the first round.
            scores.GymnastID = 0;
            scores.Round = 1;

            // Every slot is reset, so no penalty or bonus is left over from the last gymnast.
            for (int i = 0; i <= Scores.MaxIndex; i++)
            {
                scores.Tariffs[i] = noScore;
            }
            // Each time this class rewrites the Tariffs array, Recalculate is called straight
            // after it.
            scores.Recalculate();
        }

        /// <summary>
        /// Returns a fragment that starts with " and", to be appended to a WHERE clause that has
        /// PanelStatus in scope. For example, PassNumber 2 with concurrency gives " and
        /// PanelStatus.Round = 2 and PanelStatus.Concurrent = 'Yes'"; PassNumber 0 with concurrency
        /// gives " and PanelStatus.Concurrent = 'No'"; PassNumber 0 without concurrency gives an
        /// empty string, so no round filter is added.
        /// </summary>
        private string FilterRoundSQL()
        {
            // In concurrent competitions *do not* filter by round (code 800305)
            // Instead, we filter on the Concurrent column of the Panels table.
            // This will only show the row that is appropriate to the current panel - e.g. a panel that has been separated into
            // two rounds won't also show the rounds that it isn't part of.

            string SQL = "";
            // GetCompInfoAsync resets PassNumber to 0 on databases without concurrency, so a pass
            // number normally arrives here together with HasConcurrent.
            if (settings.PassNumber > 0)
            {
                SQL += " and PanelStatus.Round = " + settings.PassNumber.ToString();

                if (scores.HasConcurrent)
                {
                    SQL += " and PanelStatus.Concurrent = 'Yes'";
                }
            }
            else
            {
                if (scores.HasConcurrent)
                {
                    SQL += " and PanelStatus.Concurrent = 'No'";
                }
            }
            return SQL;

        }

        /// <summary>
        /// The count starts from a default for the discipline (DMT 2, TUM 8, anything else 10). It
        /// is then replaced by the single digit at position Round in Skills, so a per-round value
        /// can only be 0 to 9.
        /// </summary>
        private static int SkillsForRound(string Discipline, string Skills, int Round)
        {
            // See how many skills this compeititon has for the current discipline and round
            int num;
            int defNum;

            // First of all work out the default number of skills for the discipline 
            switch (Discipline)
            {
                case "DMT": defNum = 2; break;
                case "TUM": defNum = 8; break;
                default: defNum = 10; break;
            }
            num = defNum;

            // we have a string of digits for each round for this comp/class
            if (Skills.Length >= Round)
            {
                try
                {
                    // Example: Skills "853" with Round 2 gives "5", so 5. With Round 4, the length
                    // 3 is below 4 and the default is kept. A non-digit character, or Round 0 or
                    // below making Substring throw, also falls back to the default through the
                    // empty catch.
                    num = int.Parse(Skills.Substring(Round - 1, 1));
                }
                catch 
                {
                // If it fails (no string or none for the round, we'll just use the default num for this class/round
                }
            }
            return num;
        }

        /// <summary>
        /// Loads the entrant that PanelStatus shows on this judge's panel into Scores, restores any
        /// tariffs this judge already stored for that entrant and round, moves this judge's status
        /// from NoConnect to NoScore, and stamps the entrant's PanelStatus rows. It returns false
        /// with LastInfoMessage set when no entrant is selected, and false with LastSQLError set
        /// when a step throws.
        /// </summary>
        public async Task<bool> GetCurrentEntrantAsync(CancellationToken ct)
        {
            // Read details for the next competitor from the competition database.
            // Start by reading gymnast details from the Entrants table
            string ClassSkills = "";
            string ConcurrentWarning = "";
            // Cleared first so that an exception at any later point leaves the method returning
            // false.
            LoadedOK = false;

            try
            {
                Console.WriteLine("=======================>Getting next entrant data");
                // This message stays in place if opening the connection or running the first query
                // throws.
                LastFriendlyError = "Unable to connect to the TScore competition database. Please check the server address and database name";
                string SQL = "SELECT Name, Club, Grade, Gender, AgeGroup, Class, Discipline, Entrant, Round ";
                // With the flags as GetCompInfoAsync sets them, a version at or past the skills
                // threshold is also past the labels threshold, so when Skills is selected it
                // follows Label and is read at index 10.
                if (scores.HasLabels)
                {
                    SQL += ", Label ";
                }
                if (scores.HasNumSkills)
                {
                    SQL += ", Skills ";
                }
                // The comma joins are narrowed by the conditions below to the entrant's class and
                // to the entrant's status row on this panel; only the first matching row is read.
                SQL += " FROM Entrants, Classes, PanelStatus";
                SQL += " where Entrants.ClassID = Classes.ClassID";
                SQL += " and   Entrants.ID  = PanelStatus.Entrant";
                SQL += " and   PanelStatus.panel = " + settings.Panel.ToString();

                SQL += FilterRoundSQL();

                // The connection is disposed when the method leaves, including through the catch.
                await using var conn = await OpenConnectionAsync(ct);
                using (NpgsqlCommand command = new NpgsqlCommand(SQL, conn))
                {
                    using (var reader = await command.ExecuteReaderAsync(ct))
                    {
                        // No row means nothing on this panel passes the panel and round filters.
                        if (await reader.ReadAsync(ct) == false)
                        {
                            // We didn't get a result
                            ResetScores();
                            LastInfoMessage = "There is currently no gymnast selected for scoring";
                            if (settings.PassNumber > 0)
                            {
                                LastInfoMessage += " pass " + settings.PassNumber.ToString();

                                // The hint about Round/Pass is only added when a pass number is
                                // set, because only then is the query filtered by round.
                                ConcurrentWarning = "\nCheck the Round/Pass in Settings";
                            }
                            LastInfoMessage += " on panel " + settings.Panel.ToString();
                            LastInfoMessage += ConcurrentWarning;

                            LastSQLError = "";
                            LastFriendlyError = "";
                            Console.WriteLine("=======================>Load error: " + LastInfoMessage + " \n");
                            // Both error fields are empty here, so callers can tell "no gymnast
                            // selected" from a database failure.
                            return false;
                        }
                        // We got the entrant details
                        LastFriendlyError = "Error reading the current gymnast's details.";
                        scores.GymnastName = reader[0].ToString(); 
                        scores.ClubName = reader[1].ToString();
                        scores.Grade = reader[2].ToString();
                        scores.Gender = reader[3].ToString();
                        scores.AgeGroup = reader[4].ToString();
                        scores.ClassName = reader[5].ToString() ;
                        scores.Discipline = reader[6].ToString();
                        // An unparseable entrant ID becomes 0, the same value ResetScores uses for
                        // no gymnast.
                        scores.GymnastID = Utils.SafeStringToInt(reader[7].ToString(), 0);
                        if (settings.PassNumber > 0)
                        {
                            // We are running a split competition, so ignore the round controlled by the menus and 
                            // use the round we together from the panel selected in settings
                            scores.Round = settings.PassNumber;
                        }
                        else
                        {
                            // The round stored in PanelStatus is used, falling back to 1 when it
                            // is not a number.
                            scores.Round = Utils.SafeStringToInt(reader[8].ToString(), 1);
                        }
                        if (scores.HasLabels)
                        {
                            scores.GymnastLabel = reader[9].ToString();
                        }
                        if (scores.HasNumSkills)
                        {
                            ClassSkills = reader[10].ToString();
                        } 
                        // Example: a DMT entrant on a database without the Skills column keeps
                        // ClassSkills as "", whose length 0 is below any round of 1 or more, so
                        // NumSkills becomes the DMT default of 2.
                        scores.NumSkills = SkillsForRound(scores.Discipline, ClassSkills, scores.Round);


                        // Reset the tariffs for now in case any of the next stage fails
                        for (int i = 0; i <= Scores.MaxIndex; i++)
                        {
                            scores.Tariffs[i] = noScore;
                        }
                        scores.Recalculate();

                        LastSQLError = "";
                        LastFriendlyError = "";
                        // Npgsql allows one open reader per connection, so this reader is closed
                        // before the same command runs the tariff query.
                        reader.Close();
                        Console.WriteLine("=======================>Read " + scores.GymnastName + " Ok");

                        LastFriendlyError = "Error reading the current gymnast's Tariffs.";
                        // Now read the tariffs for the current gymnast already stored in the competition database - 
                        // restores the tariffs after closing/reloading D-Judge
                        SQL = "SELECT D1, D2, D3, D4, D5, D6, D7, D8, D9, D10, D11, Pen, Bon, Entrant FROM Scores ";
                        // The Scores row is looked up by round, entrant and judge only; the panel
                        // is not part of the filter.
                        SQL += " WHERE Round = " + scores.Round.ToString();
                        // ABS matches both the positive ID and the negated ID that SaveScoresAsync
                        // writes for final scores. ORDER BY Entrant puts a negated row first (for
                        // example -42 before 42), so final scores win over any positive-ID row.
                        SQL += " AND ABS(Entrant) = " + scores.GymnastID.ToString();
                        SQL += " AND Judge = " + settings.JudgeNumber.ToString();
                        SQL += " ORDER BY Entrant";

                        command.CommandText = SQL;
                        using (var reader2 = await command.ExecuteReaderAsync(ct))
                        {
                            if (reader2.Read())
                            {
                                // D1 to D10 go to Tariffs[0..9], Pen (column 11) and Bon (column 12)
                                // to their own slots; D11 and the Entrant column are not copied.
                                for (int i = 0; i < Scores.maxSkills; i++)
                                {
                                    scores.Tariffs[i] = Utils.SafeStringToInt(reader2[i].ToString(), noScore);
                                }
                                // Pen and Bon are read by their column positions in the SELECT, 11
                                // and 12.
                                scores.Tariffs[Scores.PenaltyIndex] = Utils.SafeStringToInt(reader2[11].ToString(), noScore);
                                scores.Tariffs[Scores.BonusIndex] = Utils.SafeStringToInt(reader2[12].ToString(), noScore);
                            }
                            else
                            {
                                // no tariffs in the scores table - reset them
                                for (int i = 0; i <= Scores.MaxIndex; i++)
                                {
                                    scores.Tariffs[i] = noScore;
                                }
                            }
                            scores.Recalculate();

                            reader.Close();  // close off the first reader
                            Console.WriteLine("=======================>Read scores for " + scores.GymnastName + " Ok");

                            // We've loaded the tariffs, so mark the panel/entrant as 'no score' (one set of scores has been entered)
                            LastFriendlyError = "Error updating the panel status.";
                            SQL = "UPDATE PanelStatus";
                            // The column name is built from the judge number, so judge 3 updates
                            // StatusJ3.
                            SQL += "   SET StatusJ" + settings.JudgeNumber.ToString() + "= 'NoScore' ";
                            SQL += " WHERE Round   = " + scores.Round.ToString();
                            // Only a NoConnect status is changed, so a judge whose status is
                            // already ScoreOK keeps it when the entrant is reloaded.
                            SQL += " AND StatusJ" + settings.JudgeNumber.ToString() + "= 'NoConnect'";
                            SQL += " AND Entrant = " + scores.GymnastID.ToString();
                            command.CommandText = SQL;
                            await command.ExecuteNonQueryAsync(ct);
                            Console.WriteLine("=======================>Panel status updated");

                            // Timestamp all judges in the selected panel, so that judges connected to
                            // other gymnasts on other panels will be automatically advised that they
                            // need to connect and will start polling the panel status.

                            LastFriendlyError = "Error updating the panel 'last changed' status.";
                            SQL = "UPDATE PanelStatus";
                            SQL += "   SET TStamp = now() ";
                            // There is no panel or judge filter, so every PanelStatus row for this
                            // entrant and round receives the new TStamp.
                            SQL += " WHERE Round   = " + scores.Round.ToString();
                            SQL += " AND Entrant = " + scores.GymnastID.ToString();
                            command.CommandText = SQL;
                            await command.ExecuteNonQueryAsync(ct);

                            LastSQLError = "";
                            LastFriendlyError = "";
                            // Set only after both status updates have run, so a failure in either
                            // of them leaves the result false.
                            LoadedOK = true;

                            Console.WriteLine("=======================>New gymnast loaded ok");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The full exception text, stack included, is passed here; CleanupSQLError cuts it
                // off at the first Npgsql connector frame.
                SetSQLError(ex.ToString());
            }
            return LoadedOK;
        }

        /// <summary>
        /// With Judge above 0 it sets that judge's StatusJn column; otherwise it sets the overall
        /// Status column. Either way it stamps TStamp, on the rows for settings.Panel narrowed by
        /// FilterRoundSQL. It returns true once the statement has run, even if no row matched, and
        /// both message fields start empty.
        /// </summary>
        public async Task<bool> SetPanelStatusAsync(int Judge, string GymnastID, string Status, CancellationToken ct)
        {
            // Update the Panelstatus table in the current competition database with supplied Status for a judge and gymnast
            LastSQLError = "";
            LastFriendlyError = "";
            string SQL;

            if (Judge > 0)
            {
                // The status value goes in as a parameter, with null sent as an empty string,
                // while the column name is built by concatenating the judge number.
                SQL = "UPDATE PanelStatus set StatusJ" + Judge.ToString() + "= @status";
            }
            else 
            {
                SQL = "UPDATE PanelStatus set Status=@status";
            }
            SQL += " , TStamp = now() ";
            SQL += " WHERE Panel = " + settings.Panel.ToString();
            SQL += FilterRoundSQL();
            try
            {
                await using var conn = await OpenConnectionAsync(ct);
                await using var command = conn.CreateCommand();
                command.CommandText = SQL;
                command.Parameters.AddWithValue("status", Status ?? "");
                await command.ExecuteNonQueryAsync(ct);
                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation through ct gets its own message instead of going through
                // SetSQLError.
                LastFriendlyError = "Panel status update cancelled or timed out.";
                LastSQLError = "Operation cancelled";
            }
            catch (Exception ex)
            {
                SetSQLError(ex.ToString());
                LastFriendlyError = "Error updating the panel status";
            }
            return false;
        }

        /// <summary>
        /// Writes the status into this judge's BindJn column of the Panels row for the current
        /// panel. There is no result, so failures show up only in LastSQLError and
        /// LastFriendlyError.
        /// </summary>
        public async Task SetPanelJoinedAsync(string Status, CancellationToken ct)
        {
            // Set this judge's flag on the panels table - used to 'bind' most views and keep them consistent.
            try
            {
                string SQL = "UPDATE Panels set BindJ" + settings.JudgeNumber.ToString() + "= @status" +
                            " WHERE Panel = " + settings.Panel.ToString();
                await using var conn = await OpenConnectionAsync(ct);
                using var cmd = new NpgsqlCommand(SQL, conn);
                cmd.Parameters.AddWithValue("status", Status ?? "");
                await cmd.ExecuteNonQueryAsync(ct);
            }
            catch (Exception ex)
            {
                SetSQLError(ex.Message);
                LastFriendlyError = "Error updating the Panel 'Joined' status.";
            }
        }

        /// <summary>
        /// It checks that the panel is taking scores, then replaces this judge's final row for the
        /// entrant inside a transaction, then marks the judge ScoreOK through SetPanelStatusAsync,
        /// which opens a second connection. It returns true only when all three succeed. The inner
        /// catches cover steps on an open connection, and the outer ones cover opening it.
        /// </summary>
        public async Task<bool> SaveScoresAsync(CancellationToken ct)
        {
            bool SavedOK = false;
            LastSQLError = "";
            LastFriendlyError = "";
            LastInfoMessage = "";

            try
            {
                LastFriendlyError = "Unable to connect to the competition database. Please check the network connection, database and server settings.";
                await using var conn = await OpenConnectionAsync(ct);
                await using var command = conn.CreateCommand();
                try
                {
                    // First of all verify that the scores for this competitor/judge/panel are required
                    LastFriendlyError = "Unable to read the panel status.";
                    string SQL = "SELECT Status FROM PanelStatus ";
                    SQL += "WHERE Panel   = " + settings.Panel.ToString();
                    SQL += FilterRoundSQL();
                    command.CommandText = SQL;

                    await using var reader = await command.ExecuteReaderAsync(ct);
                    // Only the first status row is checked; any status other than Approved lets
                    // the save go ahead.
                    if (await reader.ReadAsync(ct))
                    {
                        string panelStatus = reader[0].ToString();
                        if (panelStatus == "Approved")
                        {
                            // The scores for this entrant have already been confirmed, so refuse to change them
                            LastInfoMessage = "The scores for this competitor have already been accepted. \nPlease notify the chair if you need to amend them.";
                            CleanupSQLError();
                            return false;
                        }
                    }
                    else
                    {
                        // No record in PanelStatus
                        LastInfoMessage = "This panel is not currently accepting scores";
                        if (settings.PassNumber > 0)
                        {
                            LastInfoMessage += " for pass " + settings.PassNumber.ToString();
                        }
                        LastInfoMessage += "\nPlease notify the computer recorder.";
                        CleanupSQLError();
                        return false;
                    }
                    // We got this far, so it is OK to proceed with saving the scores
                    reader.Close();
                    // The delete and the insert stand or fall together, so a failed insert keeps the old row.
                    await using var transaction = await conn.BeginTransactionAsync(ct);

                    // Delete any existing scores
                    LastFriendlyError = "Error clearing out the old scores before update.";
                    SQL = "DELETE FROM Scores ";
                    // Final rows are stored under the negated ID, so for gymnast 42 this deletes
                    // only Entrant -42 rows for this panel, round and judge; positive-ID rows are
                    // left alone.
                    SQL += " where Entrant = -" + scores.GymnastID.ToString();
                    SQL += " and   Round   = " + scores.Round.ToString();
                    SQL += " and   Panel   = " + settings.Panel.ToString();
                    SQL += " and   Judge   = " + settings.JudgeNumber.ToString();

                    command.CommandText = SQL;
                    await command.ExecuteNonQueryAsync(ct);

                    // Now insert the new scores, including the Panel, Judge, Round and entrant
                    LastFriendlyError = "Error inserting the new scores for this entrant.";
                    SQL = "INSERT INTO Scores (Panel, Judge, Entrant, Round, D1, D2, D3, D4, D5, D6, D7, D8, D9, D10, Pen, Bon) ";
                    SQL += " VALUES (";
                    SQL += settings.Panel.ToString() + ",";
                    SQL += settings.JudgeNumber.ToString() + ",";
                    SQL += "-" + scores.GymnastID.ToString() + ","; // Negate Gymnast ID to mark final scores
                    SQL += scores.Round.ToString();

                    // Writes Tariffs[0..11] into D1..D10, Pen (PenaltyIndex) and Bon (BonusIndex);
                    // D11 is not saved.
                    for (int i = 1; i <= 12; i++)
                    {
                        // Empty slots are written as -1, so an unscored skill is stored as the
                        // noScore value rather than as NULL.
                        SQL += "," + scores.Tariffs[i-1].ToString();
                    }

                    SQL += ")";
                    command.CommandText = SQL;
                    await command.ExecuteNonQueryAsync(ct);
                    // The commit comes before the status update, so if marking ScoreOK fails the
                    // scores stay saved and the method still returns false.
                    await transaction.CommitAsync(ct);

                    // Mark the judge/panelstatus as ScoresOK
                    if (await SetPanelStatusAsync(settings.JudgeNumber, scores.GymnastID.ToString(), "ScoreOK", ct))
                    {
                        LastFriendlyError = "";
                        SavedOK = true;
                    }
                }
                catch (OperationCanceledException)
                {
                    LastFriendlyError = "Score save operation was cancelled or timed out.";
                    LastSQLError = "Operation cancelled";
                }
                catch (Exception secondEx)
                {
                    SetSQLError(secondEx.Message);
                }
            }
            catch (OperationCanceledException)
            {
                // The inner try covers everything after the command is created, so these handlers
                // see failures from opening the connection.
                LastFriendlyError = "Unable to connect to database - operation timed out.";
                LastSQLError = "Connection timeout";
            }
            catch (Exception outerEx)
            {
                SetSQLError(outerEx.Message);
            }

            return SavedOK;
        }

        /// <summary>
        /// Reads the first row of the Competition and TSVersion join into the Scores header fields,
        /// putting placeholders in for empty values. It then derives the feature flags from the
        /// version text and sets LoadedOK on success.
        /// </summary>
        public async Task<bool> GetCompInfoAsync(CancellationToken ct)
        {
            try
            {
                await using var conn = await OpenConnectionAsync(ct);
                using (NpgsqlCommand command = new NpgsqlCommand("SELECT Name, Venue, CompetitionDate, Version from Competition, TSVersion ", conn))
                {
                    using (var reader = await command.ExecuteReaderAsync(ct))
                    {
                        if (await reader.ReadAsync(ct) == false)
                        {
                            LastFriendlyError = "Competition not found";
                            return false;
                        }
                        else
                        {
                            scores.Competition = reader[0].ToString(); 
                            if (scores.Competition == "")
                            {
                                scores.Competition = "<competition>";
                            }
                            scores.Venue = reader[1].ToString();
                            if (scores.Venue == "")
                            {
                                scores.Venue = "<venue>";
                            }
                            scores.TheDate = reader[2].ToString(); 
                            if (scores.TheDate == "")
                            {
                                scores.TheDate = "<date>";
                            }
                            scores.Version = reader[3].ToString();
                            // string.Compare orders the text character by character, not by
                            // number. "80.03.01" passes the labels check ('3' beats '2') but fails
                            // the skills check against "80.03.02". This matches version order only
                            // while every part keeps the same number of digits, and an empty
                            // version makes all three flags false.
                            scores.HasLabels = (string.Compare(scores.Version, "80.02.14") >= 0);   // Versions 80.02.14 onwards have column labels in PanelStatus
                            scores.HasNumSkills = (string.Compare(scores.Version, "80.03.02") >= 0);   // Versions 80.03.02 onwards have varible skills per round
                            scores.HasConcurrent = (string.Compare(scores.Version, "80.03.05") >= 0);   // Versions 80.03.05 onwards have concurreny
                            if (scores.HasConcurrent == false)
                            {
                                settings.PassNumber = 0;  // Reset pass when set back from version supporting concurrency to one that doesn't 
                            }
                        }
                        LastSQLError = "";

                        reader.Close();
                        // LoadedOK becomes true here without an entrant having been read.
                        LoadedOK = true;
                        return true;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                LastFriendlyError = "Connection timed out";
                return false;
            }
            catch (Exception ex)
            {
                LastFriendlyError = "Database connection failed";
                SetSQLError(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads the two DMT settings into Scores. Example: DMTFrom7 "Y" with DMTOneSkill 7 leaves
        /// DMTFrom7 true; DMTOneSkill 8 forces DMTFrom7 false; a DMTFrom7 row alone leaves
        /// DMTOneSkill at 7; with neither row, Scores is unchanged.
        /// </summary>
        public async Task GetCompSettingsAsync(CancellationToken ct)
        {
            // Read the global comp settings for the current competition database
            try
            {
                await using var conn = await OpenConnectionAsync(ct);
                // ORDER BY Name puts DMTOneSkill after DMTFrom7, as the defaults below need; the
                // loop stops after DMTOneSkill.
                using (NpgsqlCommand command = new NpgsqlCommand("SELECT Name, Svalue, IValue from Settings WHERE Name IN ('DMTFrom7', 'DMTOneSkill') ORDER BY Name", conn))
                {
                    using (var reader = await command.ExecuteReaderAsync(ct))
                    {
                        bool KeepLooking = true;
                        while (KeepLooking && await reader.ReadAsync(ct))
                        {
                            string Name = reader.GetString(0);
                            string SValue = reader.GetString(1);

                            switch (Name)
                            {
                                case "DMTFrom7":
                                    // Only an exact "Y" turns the option on; any other text,
                                    // including "y", turns it off.
                                    scores.DMTFrom7 = (SValue == "Y");
                                    scores.DMTOneSkill = 7; // Just in case it isn't loaded from settings (violates REQ 800415)
                                    break;
                                case "DMTOneSkill":
                                    SValue = reader.GetString(2);
                                    // The third column is parsed, with 8 passed as the fallback.
                                    scores.DMTOneSkill = Utils.SafeStringToInt(SValue, 8);
                                    if (scores.DMTOneSkill != 7)
                                    {
                                        scores.DMTFrom7 = false;
                                    }
                                    KeepLooking = false;    // Has to be last row, so we can stop if we got here
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only LastSQLError is set here; LastFriendlyError is not touched.
                SetSQLError(ex.Message);
            }
        }

        /// <summary>
        /// Every stored error goes through CleanupSQLError, so callers read the reworded form.
        /// </summary>
        private void SetSQLError(string Message)
        {
            LastSQLError = Message;
            CleanupSQLError();
        }

        /// <summary>
        /// It trims the message, then runs a series of substring checks in which each match
        /// replaces the whole text. Each check runs on the text left by the ones before, so a later
        /// check fires only if its pattern is still present after an earlier replacement.
        /// </summary>
        private void CleanupSQLError()
        {
            // Reformat the .NET/Npgsql error messages we get do something more understande
            string rowDetails;

            // The test is pos > 0, so a message that starts with this marker is left whole.
            int pos = LastSQLError.IndexOf(" at Npgsql.NpgsqlConnector");
            if (pos > 0)
            {
                // remove .NET error stack if it is present
                LastSQLError = LastSQLError.Substring(0, pos);
            }

            LastSQLError = LastSQLError.Replace("Npgsql.NpgsqlException (0x80004005);", "");
            LastSQLError = LastSQLError.Replace("Npgsql.PostgresException (0x80004005);", "");

            if (LastSQLError.Contains("No route to host"))
            {
                LastSQLError = "Unable to contact the competition database server (" + settings.DBServer + ") - 'no route to host' reported.\n\n";
                LastSQLError += "Please check the server address in Settings and verify your wi-fi connection and configuration.";
            }

            if (LastSQLError.Contains("Failed to connect to"))
            {
                LastSQLError = "Unable to contact the competition database server (" + settings.DBServer + ") - 'failed to connect' reported.\n\n";
                LastSQLError += "Please check the server address in Settings and verify your wi-fi connection and configuration.";
            }
            if (LastSQLError.Contains("Could not resolve host"))
            {
                LastSQLError = "The named database server is not recognised.\n\n";
                LastSQLError += "Please check that the tablet is connected to the right wireless network and that the server name is correct (or change it to an IP address)." ;
            }

            if (LastSQLError.Contains("database \"" + settings.DBName + "\" does not exist"))
            {
                LastSQLError = "There is no competition database called '" + settings.DBName + "' on the current server\n\nPlease check the database name in Settings.";
            }
            // A missing core table is reported as a wrong database name, with a separate message
            // when no name is set at all.
            if (LastSQLError.Contains("relation \"competition\" does not exist") ||
                LastSQLError.Contains("relation \"panelstatus\" does not exist") ||
                LastSQLError.Contains("relation \"entrants\" does not exist") ||
                LastSQLError.Contains("relation \"settings\" does not exist") ||
                LastSQLError.Contains("relation \"scores\" does not exist") ||
                LastSQLError.Contains("relation \"panels\" does not exist"))
            {
                if (settings.DBName == "")
                {
                    LastSQLError = "There is no competition database name set.\n\nPlease set the database name in Settings or reconnect from the TScore Preferences->Panels screen.";
                }
                else
                {
                    LastSQLError = "There is no competition database called '" + settings.DBName + "' on the current server\n\nPlease check the database name in Settings.";
                }
            }
            if (LastSQLError.Contains("TimeoutException"))
            {
                LastSQLError = "The competition database server (" + settings.DBServer + ") did not respond.\n\n";
                LastSQLError += "There may be a network problem, but more likely there is no competition database called '" + settings.DBName + "'\n";
                LastSQLError += "Please check the server address and database name in Settings.";
            }
            if (LastSQLError.Contains("Network is unreachable"))
            {
                LastSQLError = "There is no network connection to the database server.\n\n";
                LastSQLError += "Please check that the server address is correct, and that the tablet is connected to the right wireless network.";
            }
            if (LastSQLError.Contains("Connection refused"))
            {
                LastSQLError = "Connection to the server (" + settings.DBServer + ") has been blocked by a firewall (port 5432 is required), or there is no database installed on the server.\n\n";
                LastSQLError += "Please check that the server address is correct, that the firewall is allowing access and that PostgreSQL has been installed correctly.";
            }
            if (LastSQLError.Contains("Timeout during connection"))
            {
                LastSQLError = "There is no database running on the server (" + settings.DBServer + "), or access to port 5432 is blocked by a firewall.\n\n";
                LastSQLError += "Please check that the server address is correct, that the PostgreSQL service is running and that the firewall is allowing traffic on port 5432.";
            }
            if (LastSQLError.Contains("no pg_hba.conf entry"))
            {
                // The name is taken from between the quotes after "host". Example: with "host" at
                // index 10 and the ", user" comma at 21, Substring(16, 4) returns the four
                // characters inside the quotes. If either marker is missing, "?" is shown instead.
                int pos1 = LastSQLError.IndexOf("host");
                int pos2 = LastSQLError.IndexOf(", user");
                if ((pos1 > 0) && (pos2 > pos1 + 5))
                {
                    rowDetails = LastSQLError.Substring(pos1 + 6, pos2 - pos1 - 7);
                }
                else
                {
                    rowDetails = "?";
                }
                LastSQLError = $"The database server ({settings.DBServer}) does not allow this device ({rowDetails}) to connect.\n\n ";
                LastSQLError += "Please edit the database pg_hba.conf file (in the database 'data' folder) to allow this connection. ";
            }
            if (LastSQLError.Contains("password authentication failed"))
            {
                LastSQLError = "The database username or password is wrong.\n\n";
                LastSQLError += "Please set the correct username and password in Settings, or disable authentication in the pg_hba.conf file. ";
            }
            // Matches the server's report of an unknown role, which carries SQLSTATE 28000
            // (invalid authorization).
            if (LastSQLError.Contains("28000: role"))
            {
                LastSQLError = "The database username is wrong.\n\n";
                LastSQLError += "Please set the correct username in Settings.";
            }
        }

    }
}
