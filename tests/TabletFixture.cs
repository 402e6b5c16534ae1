/*
 * Shared test setup: it rebuilds a PostgreSQL database from db/schema.sql with one competition,
 * entrant and panel. It runs the device program once as a child process, sends it a UDP Join
 * datagram and makes it quit. It then starts the app inside this process with console output
 * captured, and keeps the first screen and the tariffs. The static helpers poll the screen, send
 * datagrams to local port 11001 and run scalar SQL, and tests use them to steer the running app.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using D_Judge;
using DeviceStandIn;
using Npgsql;
using Xunit;

namespace D_Judge.Tests;

/// <summary>
/// xUnit builds one TabletFixture for all tests in the "Tablet" collection and does not run those
/// tests in parallel.
/// </summary>
[CollectionDefinition("Tablet")]
public class TabletCollection : ICollectionFixture<TabletFixture> { }

/// <summary>
/// One tablet a process: a first run of the device program joins a fresh competition database and
/// quits, then the app is started again here through the device's own start code.
/// </summary>
public class TabletFixture
{
    /// <summary>
    /// This name is put straight into DROP and CREATE DATABASE text, so it must stay a plain
    /// identifier.
    /// </summary>
    public const string Database = "djudge_test";
    public static readonly StringWriter Output = new();
    public readonly string AppData = Directory.CreateTempSubdirectory("djudge").FullName;
    public readonly string StartScreen;
    public readonly int[] RestoredTariffs;

    public TabletFixture()
    {
        // These are set before FirstRun, so the child process inherits them and both runs share
        // the same AppData directory.
        Environment.SetEnvironmentVariable("DJUDGE_APPDATA", AppData);
        Environment.SetEnvironmentVariable("WIFI_SSID", "Sports Hall");
        // The database must exist and be seeded before the device is told to join it.
        CreateDatabase();
        FirstRun();
        // This runs after FirstRun, so it captures only the in-process app; Synchronized makes
        // writes from other threads safe.
        Console.SetOut(TextWriter.Synchronized(Output));
        Tablet.Start();
        // Alex Smith is entrant 101, the entrant the seeded PanelStatus row points to.
        Assert.True(Eventually(() => Show().Contains("lGymnast: Alex Smith")), Show());
        StartScreen = Show();
        // ToArray keeps a snapshot, so later changes to the live scores do not alter it.
        RestoredTariffs = Running.scores.Tariffs.ToArray();
    }

    public static App Running => (App)Application.Current;

    public static string Show() => Tablet.Command("show");

    /// <summary>
    /// Checks the condition before each 100 ms sleep and gives up after 10 s, so it makes about 100
    /// checks at most.
    /// </summary>
    public static bool Eventually(Func<bool> condition)
    {
        for (Stopwatch watch = Stopwatch.StartNew(); watch.Elapsed < TimeSpan.FromSeconds(10); Thread.Sleep(100))
            if (condition())
                return true;
        return false;
    }

    public static void Send(string datagram)
    {
        using UdpClient udp = new();
        // Any non-ASCII character becomes '?'.
        byte[] bytes = Encoding.ASCII.GetBytes(datagram);
        udp.Send(bytes, bytes.Length, "127.0.0.1", 11001);
    }

    public static object Sql(string sql, params object[] values) => Sql(Database, sql, values);

    /// <summary>
    /// Opens a new connection for every call and binds the values in order to $1, $2 and so on; it
    /// returns the first column of the first row.
    /// </summary>
    static object Sql(string database, string sql, params object[] values)
    {
        using NpgsqlConnection conn = new($"Host=127.0.0.1;Username=postgres;Password=postgres;Database={database}");
        conn.Open();
        using NpgsqlCommand command = new(sql, conn);
        foreach (object value in values)
            command.Parameters.Add(new NpgsqlParameter { Value = value });
        return command.ExecuteScalar();
    }

    /// <summary>
    /// Makes entrant the panel's current gymnast in round, and waits for a Next datagram to load it.
    /// </summary>
    public static void Current(int entrant, string name, int round = 1)
    {
        Tablet.Invoke(Running.scores.ClearEntrant);
        // Leaves exactly one status row, for panel 1, pointing at the requested round and entrant.
        Sql("DELETE FROM PanelStatus");
        Sql("INSERT INTO PanelStatus VALUES (1, $1, $2, 'Open', 'No', 'L', 'NoConnect', now())", round, entrant);
        Send($"TScore|Next|1|9|2|{entrant}");
        Assert.True(Eventually(() => Show().Contains($"lGymnast: {name}") && Running.data.LoadedOK), Show());
    }

    static void CreateDatabase()
    {
        // These commands connect to the postgres database, because the test database cannot be
        // dropped from a session connected to it; FORCE ends the other sessions.
        Sql("postgres", $"DROP DATABASE IF EXISTS {Database} WITH (FORCE)");
        Sql("postgres", $"CREATE DATABASE {Database}");
        string root = AppContext.BaseDirectory;
        // Walks up from the build output directory to the first folder that has db/schema.sql;
        // Path.Combine throws if the walk passes the root.
        while (!File.Exists(Path.Combine(root, "db", "schema.sql")))
            root = Path.GetDirectoryName(root);
        Sql(File.ReadAllText(Path.Combine(root, "db", "schema.sql")));
        Sql("INSERT INTO Competition VALUES ('Winter Open', 'City Hall', '14/12/2026')");
        Sql("INSERT INTO TSVersion VALUES ('80.03.05')");
        Sql("INSERT INTO Settings (Name, SValue, IValue) VALUES ('DMTOneSkill', '', '7'), ('DMTFrom7', 'Y', '')");
        Sql("INSERT INTO Classes VALUES (1, 'Senior', 'TRI', '58')");
        Sql("INSERT INTO Entrants VALUES ($1, $2, 'Spring TC', 'A', 'F', '17+', 1)", 101, "Alex Smith");
        Sql("INSERT INTO Panels VALUES (1, '')");
        Sql("INSERT INTO PanelStatus VALUES (1, 1, 101, 'Open', 'No', 'L', 'NoConnect', now())");
        Sql("INSERT INTO Scores (Panel, Judge, Entrant, Round, D1, D2, Pen, Bon) VALUES (1, 9, -101, 1, 14, 20, 3, 2)");
    }

    /// <summary>
    /// The device program on its own: started, joined to the test database by a datagram, quit.
    /// </summary>
    static void FirstRun()
    {
        using Process device = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Device.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        });
        // Output events arrive on another thread, so every read and write of the buffer takes its
        // lock.
        StringBuilder screen = new();
        device.OutputDataReceived += (sender, e) => { lock (screen) screen.AppendLine(e.Data); };
        device.BeginOutputReadLine();
        bool Shows(string text) { lock (screen) return screen.ToString().Contains(text); }
        Assert.True(Eventually(() => Shows("== Difficulty")));
        Send($"TScore|Join|1|9|1|127.0.0.1|{Database}|0|127.0.0.1");
        // Writing "show" on each poll makes the device print its screen again.
        Assert.True(Eventually(() => { device.StandardInput.WriteLine("show"); return Shows("lStatus: Joined panel 1"); }));
        // The program only exits on quit; WaitForExit lets the in-process start reuse the joined
        // AppData.
        device.StandardInput.WriteLine("quit");
        device.WaitForExit();
    }
}
