using Android.Net.Wifi;
using Android.App;
using Android.Net;
using Android.Util;
using CommunityToolkit.Maui;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.LifecycleEvents;

namespace D_Judge;

/// <summary>
/// Configuration and service registration for the .NET MAUI application.
///
/// This class creates the MauiApp instance, wires up fonts, registers
/// services (including the WifiLockService) and connects Android lifecycle
/// events so the app manages a WifiLock while active.
/// </summary>
public static class MauiProgram
{
    /// <summary>
    /// Build the MauiApp: configure fonts, services and lifecycle hooks.
    /// Returns the fully built MauiApp instance.
    /// </summary>
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>()
            .UseMauiCommunityToolkit();
        builder.ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                fonts.AddFont("FontAwesome5Brands.otf", "FontAwesomeBrands");
                fonts.AddFont("FontAwesome5Regular.otf", "FontAwesomeRegular");
                fonts.AddFont("FontAwesome5Solid.otf", "FontAwesomeSolid");
            });

        // Register long-lived services and the main App instance for DI.
        builder.Services.AddSingleton<WifiLockService>();
        builder.Services.AddSingleton<App>();

        // Shared provider so the same WifiLockService acquires and releases the lock.
        ServiceProvider lifecycleServices = null;

        // Wire up Android lifecycle events so we can acquire/release the
        // WifiLock when the app is created/destroyed.
        builder.ConfigureLifecycleEvents(events =>
        {
            events.AddAndroid(android =>
            {
                android.OnCreate((activity, bundle) =>
                    (lifecycleServices ??= builder.Services.BuildServiceProvider()).GetRequiredService<WifiLockService>().AcquireWifiLock());

                // This goes through the same ??= expression as OnCreate, so if OnDestroy is the
                // first event it builds the provider itself and resolves the same instance later
                // events will use.
                android.OnDestroy((activity) =>
                    (lifecycleServices ??= builder.Services.BuildServiceProvider()).GetRequiredService<WifiLockService>().ReleaseWifiLock());
            });
        });

        return builder.Build();
    }
}

/// <summary>
/// Small wrapper around Android's WifiManager/WifiLock used by the app to
/// keep Wi‑Fi resources alive while the app is active. Also provides a
/// helper to read the current SSID in a defensive manner.
/// </summary>
public class WifiLockService
{
    // WifiManager instance (may be null if not available on the device).
    private readonly WifiManager _wifiManager;

    // Native WifiLock used to keep the Wi‑Fi radio active.
    private WifiManager.WifiLock _wifiLock;

    /// <summary>
    /// Initializes the service and obtains a WifiManager from the Android application context.
    /// </summary>
    public WifiLockService()
    {
        _wifiManager = (WifiManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.WifiService);
    }

    /// <summary>
    /// Acquire a native WifiLock (if not already held). This keeps the Wi‑Fi
    /// radio active while the lock is held.
    /// Safe to call multiple times — duplicate acquire calls are ignored.
    /// </summary>
    public void AcquireWifiLock()
    {
        try
        {
            // If the system service could not be obtained, the method logs and returns without
            // creating a lock. Release then finds _wifiLock null and does nothing.
            if (_wifiManager == null)
            {
                Log.Warn("WifiLockService", "Cannot acquire WiFi lock: WifiManager is null.");
                return;
            }

            if (_wifiLock == null)
            {
                // Create a full Wi‑Fi lock that keeps the network active.
                _wifiLock = _wifiManager.CreateWifiLock(WifiMode.Full, "D_JudgeWifiLock");
                // With reference counting off, a single Release frees the lock however many times
                // Acquire ran. This keeps repeated OnCreate calls from leaving a count that one
                // OnDestroy could not clear.
                _wifiLock?.SetReferenceCounted(false);
            }

            // The IsHeld check makes repeated calls harmless. Creation above happens only once, so
            // a later call after a release reuses the existing lock object.
            if (!_wifiLock.IsHeld)
            {
                _wifiLock.Acquire();
                Log.Info("WifiLockService", "WiFi lock acquired.");
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so a lifecycle callback never throws because of
            // the lock.
            Log.Error("WifiLockService", $"Error acquiring WiFi lock: {ex}");
        }
    }

    /// <summary>
    /// Release any held WifiLock. Should be called when the app is no longer
    /// actively using Wi‑Fi (e.g. when the activity is destroyed).
    /// </summary>
    public void ReleaseWifiLock()
    {
        try
        {
            // This does nothing when no lock was ever created or it is not currently held, so it
            // is safe to call before Acquire or more than once.
            if (_wifiLock != null && _wifiLock.IsHeld)
            {
                _wifiLock.Release();
                Log.Info("WifiLockService", "WiFi lock released.");
            }
        }
        catch (Exception ex)
        {
            Log.Error("WifiLockService", $"Error releasing WiFi lock: {ex}");
        }
    }

    /// <summary>
    /// Attempts to read the current Wi‑Fi SSID using a sequence of defensive approaches:
    /// 1. Inspect the active network's capabilities and attempt to cast any TransportInfo to WifiInfo.
    /// 2. If that fails, fall back to WifiManager.ConnectionInfo.
    /// Returns "SSID?" when the SSID is unavailable or unknown, otherwise the cleaned SSID value.
    /// </summary>
    public string GetWifiSSID()
    {
        const string unknown = "<unknown ssid>";
        const string fallback = "SSID?";
        var context = Android.App.Application.Context;
        try
        {
            var connectivityManager = (ConnectivityManager)context.GetSystemService(Android.Content.Context.ConnectivityService);
            Network network = connectivityManager.ActiveNetwork;
            try
            {
                if (network != null)
                {
                    // NetworkCapabilities.TransportInfo may expose WifiInfo on newer API levels.
                    NetworkCapabilities caps = connectivityManager.GetNetworkCapabilities(network);
                    if (caps != null)
                    {
                        var transportInfo = caps.TransportInfo;
                        if (transportInfo != null)
                        {
                            try
                            {
                                // Check that TransportInfo is a Java object, then JavaCast it to WifiInfo.
                                var javaObj = transportInfo as Java.Lang.Object;
                                // A plain C# cast is not used here. JavaCast is what converts the
                                // Java-side object to the WifiInfo binding.
                                Android.Net.Wifi.WifiInfo wifiInfo = javaObj != null ? Android.Runtime.Extensions.JavaCast<Android.Net.Wifi.WifiInfo>(javaObj) : null;
                                if (wifiInfo != null)
                                {
                                    string result = wifiInfo.SSID;
                                    // Null, empty, and the "<unknown ssid>" placeholder all fall
                                    // through to the ConnectionInfo path instead of being
                                    // returned.
                                    if (!string.IsNullOrEmpty(result) && result != unknown)
                                    {
                                        return CleanSsid(result);
                                    }
                                }
                                else
                                {
                                    // If TransportInfo is present but we couldn't JavaCast it, log the transport class name
                                    // to help diagnose unexpected TransportInfo types on the device/emulator.
                                    string transportClass = javaObj?.Class?.Name;
                                    // This logs only when TransportInfo is a Java object that did
                                    // not yield a WifiInfo. Execution then continues to the
                                    // ConnectionInfo fallback.
                                    Log.Error("WifiLockService", $"TransportInfo present but JavaCast returned null. Transport class: {transportClass}");
                                }
                            }
                            catch (Java.Lang.ClassCastException)
                            {
                                // TransportInfo is not a WifiInfo on this device; fall through to other methods.
                            }
                            catch (Exception exCast)
                            {
                                Log.Error("WifiLockService", $"Error casting TransportInfo to WifiInfo: {exCast}");
                            }
                        }
                    }
                }
            }
            catch (Exception exCaps)
            {
                // Any failure in the capabilities path is logged and the method still tries
                // ConnectionInfo.
                Log.Error("WifiLockService", $"Error retrieving network capabilities: {exCaps}");
            }

            // Fallback: read WifiManager.ConnectionInfo.
            if (_wifiManager != null)
            {
                Android.Net.Wifi.WifiInfo conn = _wifiManager.ConnectionInfo;
                // Unlike the first path, an empty SSID passes this check and is returned as an
                // empty string. Only null and "<unknown ssid>" reach the fallback.
                if (conn != null && conn.SSID != null && conn.SSID != unknown)
                {
                    return CleanSsid(conn.SSID);
                }
            }
        }
        catch (Exception)
        {
        }

        // This is reached when both sources yield nothing usable or an exception hit the outer
        // catch, which discards it without logging. A caller always gets a non-null string.
        return fallback;
    }

    /// <summary>
    /// Removes surrounding quotation marks from an SSID (Android sometimes returns quoted SSIDs).
    /// </summary>
    private static string CleanSsid(string ssid)
    {
        // Android sometimes returns SSIDs surrounded by double-quotes; remove them for display/use.
        return ssid.Replace("\"", "");
    }
}
