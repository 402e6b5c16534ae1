/*
 * Static helpers format tariff, score and total values as display text, parse integers with a
 * fallback, show a short toast and open the Wi-Fi settings screen.
 */
namespace D_Judge
{
    public class Utils
    {
        public readonly static Utils Default = new();

        public static string TariffToText(int Tariff)
        {
            if (Tariff == 0)
                return "0";
            // Zero returns above, so only negative tariffs reach this check and show a dash.
            if (Tariff <= 0)
                return "-";
            // Tariffs are held in tenths, so 25 becomes "2.5".
            return string.Format("{0:0.0}", Tariff / 10.0);
        }

        public static string ScoreToText(int Dedn)
        {
            if (Dedn < 0)
                return "-";

            return Convert.ToString(Dedn);
        }

        public static string TotalToText(double Total)
        {
            // N1 rounds to one decimal with group separators, so 1234.56 gives "1,234.6" under an
            // English culture.
            return Total.ToString("N1");
        }

        public static int SafeStringToInt(string intString, int defaultValue)
        {
            // Null, empty, non-numeric or out-of-range input all yield defaultValue.
            if (!int.TryParse(intString, out int intVal))
                return defaultValue;

            return intVal;
        }

        public static async void ShowToast(string Message)
        {
            CancellationTokenSource cancellationTokenSource = new();
            CommunityToolkit.Maui.Core.ToastDuration duration = CommunityToolkit.Maui.Core.ToastDuration.Short;
            double fontSize = 20;
            await CommunityToolkit.Maui.Alerts.Toast.Make(Message, duration, fontSize).Show(cancellationTokenSource.Token);
        }

        public static string GetMyIPAddress()
        {
            return "OK";
        }

        public static void PromptReconnect()
        {

            Android.Content.Context context = Android.App.Application.Context;
            Android.Content.Intent intent = new Android.Content.Intent(Android.Provider.Settings.ActionWifiSettings);
            // Android requires NewTask when an activity is started from the application context
            // rather than from an activity.
            intent.AddFlags(Android.Content.ActivityFlags.NewTask);
            context.StartActivity(intent);
        }
    }
}
