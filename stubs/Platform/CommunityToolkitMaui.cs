// Stand-in for CommunityToolkit.Maui, which the package registry does not serve: only the members
// that the app calls. A toast is shown where this device shows things, as a line on standard output.
using Microsoft.Maui.Hosting;

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Core
{
    public enum ToastDuration { Short, Long }
}

namespace CommunityToolkit.Maui.Alerts
{
    using CommunityToolkit.Maui.Core;

    public class Toast
    {
        string text;

        public static Toast Make(string message, ToastDuration duration = ToastDuration.Short, double textSize = 14) => new() { text = message };

        public Task Show(CancellationToken token = default)
        {
            Console.WriteLine($"Toast: {text}");
            return Task.CompletedTask;
        }
    }
}
