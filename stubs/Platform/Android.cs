// Stand-in for Android, the device and its OS: only the members that the app's files call.
// The Wi-Fi network the device is on is read from the environment variable WIFI_SSID; when it is
// unset the device is on no Wi-Fi. Log lines and started activities go to standard output.
namespace Java.Lang
{
    public class Object
    {
        public Class Class => new(GetType().FullName);
    }

    public class Class(string name) : Object
    {
        public string Name { get; } = name;
    }

    public class ClassCastException(string message) : Exception(message) { }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer }

    public static class Extensions
    {
        public static T JavaCast<T>(this Java.Lang.Object instance) where T : Java.Lang.Object
        {
            return instance as T ?? throw new Java.Lang.ClassCastException($"{instance.Class.Name} cannot be cast to {typeof(T).FullName}");
        }
    }
}

namespace Android.Util
{
    public static class Log
    {
        public static int Info(string tag, string msg) => Write("I", tag, msg);
        public static int Warn(string tag, string msg) => Write("W", tag, msg);
        public static int Error(string tag, string msg) => Write("E", tag, msg);

        static int Write(string priority, string tag, string msg)
        {
            Console.WriteLine($"{priority}/{tag}: {msg}");
            return msg.Length;
        }
    }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object { }
}

namespace Android.Views
{
    // MainActivity.cs names this namespace; nothing in it is called.
    public class View : Java.Lang.Object { }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionWifiSettings = "android.settings.WIFI_SETTINGS";
    }
}

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags { NewTask = 0x10000000 }

    public class Intent(string action) : Java.Lang.Object
    {
        public string Action { get; } = action;
        public ActivityFlags Flags { get; private set; }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }
    }

    public class Context : Java.Lang.Object
    {
        public const string WifiService = "wifi";
        public const string ConnectivityService = "connectivity";

        public Java.Lang.Object GetSystemService(string name) => name switch
        {
            WifiService => new Net.Wifi.WifiManager(),
            ConnectivityService => new Net.ConnectivityManager(),
            _ => null
        };

        // Android would open the activity that handles the intent; here the screen says so.
        public virtual void StartActivity(Intent intent)
        {
            Console.WriteLine($"Activity started: {intent.Action} (flags {intent.Flags})");
        }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80, ScreenLayout = 0x100, UiMode = 0x200, ScreenSize = 0x400,
        SmallestScreenSize = 0x800, Density = 0x1000
    }

    public enum ScreenOrientation { Landscape = 0 }
}

namespace Android.App
{
    using Android.Content;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Content.PM.ConfigChanges ConfigurationChanges { get; set; }
        public Content.PM.ScreenOrientation ScreenOrientation { get; set; }
    }

    public class Application : Context
    {
        /// <summary>
        /// In this stub the application context is a new Application of its own, not the
        /// MainApplication the tablet starts, unlike Android, where it is the running app's
        /// context.
        /// </summary>
        public static Context Context { get; } = new Application();

        public Application() { }

        public Application(IntPtr javaReference, Runtime.JniHandleOwnership transfer) { }

        public virtual void OnCreate() { }
    }

    public class Activity : Context { }
}

namespace Android.Net
{
    public class Network : Java.Lang.Object { }

    public class NetworkCapabilities : Java.Lang.Object
    {
        public Java.Lang.Object TransportInfo { get; init; }
    }

    public class ConnectivityManager : Java.Lang.Object
    {
        public Network ActiveNetwork => Wifi.WifiInfo.Connected ? new Network() : null;

        public NetworkCapabilities GetNetworkCapabilities(Network network) => new() { TransportInfo = new Wifi.WifiInfo() };
    }
}

namespace Android.Net.Wifi
{
    public enum WifiMode { Full = 1 }

    public class WifiInfo : Java.Lang.Object
    {
        internal static string NetworkName => Environment.GetEnvironmentVariable("WIFI_SSID");
        internal static bool Connected => !string.IsNullOrEmpty(NetworkName);

        // Android hands the name back in double quotes, or "<unknown ssid>" when it has none.
        public string SSID => Connected ? $"\"{NetworkName}\"" : "<unknown ssid>";
    }

    public class WifiManager : Java.Lang.Object
    {
        public WifiInfo ConnectionInfo => new();

        /// <summary>
        /// The mode and tag are ignored in this stub, unlike Android, which creates the lock with
        /// the given mode and tag.
        /// </summary>
        public WifiLock CreateWifiLock(WifiMode lockType, string tag) => new();

        public class WifiLock : Java.Lang.Object
        {
            bool referenceCounted = true;
            int count;

            public bool IsHeld => count > 0;

            public void SetReferenceCounted(bool value) => referenceCounted = value;

            public void Acquire() => count = referenceCounted ? count + 1 : 1;

            /// <summary>
            /// A reference-counted release with no acquire left drops the count below zero in this
            /// stub, where Android throws because the lock is under-locked.
            /// </summary>
            public void Release() => count = referenceCounted ? count - 1 : 0;
        }
    }
}

namespace _Microsoft.Android.Resource.Designer
{
    // Stand-in for the resource class that Android's build generates (R); the app's files call no resource.
    public class ResourceConstant { }
}
