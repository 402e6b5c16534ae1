/*
 * Holds connection, panel and display values as observable properties, plus a colour palette for
 * the views. The constructor picks the palette once, partly from the system theme. LoadSettings
 * fills the observable values from device Preferences, and SaveSettings writes them back under the
 * same keys, so LoadSettings should run before the values are read. ActualTextScale sizes fonts
 * from the screen and a percentage, and ProcessingLock is a single-slot semaphore shared by its
 * callers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.Graphics;

namespace D_Judge
{
    public partial class Settings : ObservableObject
    {
        /// <summary>
        /// Each [ObservableProperty] field gets a generated public property that raises change
        /// notifications for bindings, for example busyUpdating becomes BusyUpdating and dBServer
        /// becomes DBServer.
        /// </summary>
        [ObservableProperty] bool busyUpdating;

        [ObservableProperty]
        bool initialised;
        [ObservableProperty]
        string myIPAddr;
        [ObservableProperty]
        string dBServer;
        [ObservableProperty]
        string dBName;
        [ObservableProperty]
        string dBUser;
        [ObservableProperty]
        string dBPass;
        [ObservableProperty]
        int panel;
        [ObservableProperty]
        int judgeNumber;
        [ObservableProperty]
        int passNumber;
        [ObservableProperty]
        string connectionCode;
        [ObservableProperty]
        int textScale;

        /// <summary>
        /// These colour and brush auto-properties raise no change notification, so assigning them
        /// after the views have bound will not update those views.
        /// </summary>
        public Color MainBGColor { get; set; }
        public Color MainFGColor { get; set; }
        public Color TextInfoColor { get; set; }
        public Color TextTot1Color { get; set; }
        public Color TextTot2Color { get; set; }
        /// <summary>
        /// The Brush properties are assigned Color values, which MAUI's implicit Color-to-Brush
        /// conversion turns into solid colour brushes.
        /// </summary>
        public Brush ScoreBGColor { get; set; }
        public Brush ScoreDDColor { get; set; }
        public Brush ScoreFGColor { get; set; }
        public Brush ScoreERColor { get; set; }
        public Brush ButtonERColor { get; set; }
        public Brush ButtonBGColor { get; set; }
        public Brush ButtonFGColor { get; set; }
        public Brush ConfirmBGColor { get; set; }
        public Brush ConfirmFGColor { get; set; }
        public Color ContentColor { get; set; }
        public Color AttentionColor { get; set; }
        public Brush Button2BGColor { get; set; }
        public Brush Button2FGColor { get; set; }
        public Brush Button3BGColor { get; set; }
        public Brush Button3FGColor { get; set; }

        /// <summary>
        /// It starts with one slot and allows at most one, so only one caller holds it at a time;
        /// each Wait or WaitAsync must be paired with Release, or later callers block.
        /// </summary>
        public readonly SemaphoreSlim ProcessingLock = new SemaphoreSlim(1, 1);

        public Settings()
        {
            // The theme is read once here, so a later theme switch does not change ContentColor.
            bool darkMode = Application.Current.RequestedTheme == AppTheme.Dark;
            // The switch value is the literal "Strong", so that case supplies the palette; the
            // other case sets the same properties with different colours.
            switch ("Strong")
            {
                case "Normal":
                    MainBGColor = Colors.White;
                    MainFGColor = Colors.Black;
                    TextInfoColor = Colors.White;
                    TextTot1Color = Colors.Orange;
                    TextTot2Color = Colors.LimeGreen; 
                    ScoreBGColor = Colors.LightSteelBlue;
                    ScoreDDColor = Colors.Silver;
                    ScoreFGColor = Colors.LightGreen;
                    ScoreERColor = Colors.LightPink;
                    ButtonERColor = Colors.LightPink;
                    ButtonBGColor = Colors.Silver;
                    ButtonFGColor = Colors.White;
                    Button2BGColor = Colors.Silver;
                    Button2FGColor = Colors.White;
                    Button3BGColor = Colors.Silver;
                    Button3FGColor = Colors.White;
                    ConfirmBGColor = Colors.LightYellow;
                    ConfirmFGColor = Colors.Black;
                    ContentColor = darkMode ? Colors.DodgerBlue : Colors.MediumBlue;
                    AttentionColor = Colors.Red;
                    break;
                case "Strong":
                    MainBGColor = Colors.White;
                    MainFGColor = Colors.Black;
                    TextInfoColor = Colors.White;
                    TextTot1Color = Colors.DarkOrange;
                    TextTot2Color = Colors.LimeGreen;
                    ScoreBGColor = Colors.MediumSlateBlue; 
                    ScoreDDColor = Colors.DarkGray; 
                    ScoreFGColor = Colors.LimeGreen;
                    ScoreERColor = Colors.Salmon; 
                    ButtonERColor = Colors.Salmon; 
                    ButtonBGColor = Colors.DarkGray; 
                    ButtonFGColor = Colors.White; 
                    Button2BGColor = Colors.SandyBrown; 
                    Button2FGColor = Colors.White; 
                    Button3BGColor = Colors.Gray; 
                    Button3FGColor = Colors.White; 
                    ConfirmBGColor = Colors.Yellow; 
                    ConfirmFGColor = Colors.Black; 
                    ContentColor = darkMode ? Colors.DodgerBlue : Colors.MediumBlue; 
                    AttentionColor = Colors.Red; 
                    break;
                default:
                    break;
            }

            // Writing the backing field directly means no PropertyChanged is raised for
            // Initialised during construction.
            initialised = false;

        }

        /// <summary>
        /// A key that was never saved returns its default, and assigning the generated properties
        /// notifies any bound views.
        /// </summary>
        public void LoadSettings()
        {
            MyIPAddr = GetProp("MyIPAddr", "192.168.1.?");
            DBServer = GetProp("DBServer", "192.168.1.2");
            DBName = GetProp("DBName", "");
            DBUser = GetProp("DBUser", "postgres");
            DBPass = GetProp("DBPass", "postgres");
            Panel = GetProp("Panel", 1);
            PassNumber = GetProp("PassNumber", 0);
            // JudgeNumber is set to 9 on every load rather than read from its stored key.
            JudgeNumber = 9;
            ConnectionCode = GetProp("ConnectionCode", " ");
            // The stored key is TextScaleA; the value is a percentage, where 100 means unscaled,
            // because ActualTextScale divides it by 100.
            TextScale = GetProp("TextScaleA", 100);
        }

        /// <summary>
        /// The keys and value types match LoadSettings, so a later load reads these values back.
        /// </summary>
        public void SaveSettings()
        {
            SetProp("MyIPAddr", MyIPAddr);
            SetProp("DBServer", DBServer);
            SetProp("DBName", DBName);
            SetProp("DBUser", DBUser);
            SetProp("DBPass", DBPass);
            SetProp("Panel", Panel);
            SetProp("PassNumber", PassNumber);
            SetProp("JudgeNumber", JudgeNumber);
            SetProp("ConnectionCode", ConnectionCode);
            SetProp("TextScaleA", TextScale);
        }

        /// <summary>
        /// Scales FontSize by screen height relative to 550 times the pixel density, then by TScale
        /// percent, and truncates to int; for example, screenHeight 1100, pixelDensity 2, FontSize
        /// 20 and TScale 100 give 1100/(550*2)=1, then 1*20*100/100=20.
        /// </summary>
        public int ActualTextScale(int FontSize, int TScale)
        {
            return (int)(((App)Application.Current).screenHeight / (550.0 * ((App)Application.Current).pixelDensity) * FontSize * TScale / 100.0);
        }

        /// <summary>
        /// Preferences.Default stores the value per key on the device and overwrites any earlier
        /// value for that key.
        /// </summary>
        void SetProp(string Key, string Value)
        {
            Preferences.Default.Set(Key, Value);
        }


        void SetProp(string Key, int Value)
        {
            Preferences.Default.Set(Key, Value);
        }


        /// <summary>
        /// These static readers return Default when the key is absent.
        /// </summary>
        static string GetProp(string Key, string Default)
        {
            return Preferences.Default.Get(Key, Default);
        }


        static int GetProp(string Key, int Default)
        {
            return Preferences.Default.Get(Key, Default);
        }
    }
}
