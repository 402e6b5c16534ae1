/*
 * Android launcher activity that hosts the MAUI app with a splash theme and is locked to
 * landscape; the listed configuration changes are handled without recreating the activity.
 */
using Android.App;
using Android.Content.PM;
using Android.Views;

namespace D_Judge
{
	[Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density, ScreenOrientation = ScreenOrientation.Landscape)]
	public class MainActivity : MauiAppCompatActivity { }
}
