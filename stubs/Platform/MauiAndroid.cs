// Stand-in for MAUI's Android layer (Microsoft.Maui's MauiApplication, MauiAppCompatActivity and the
// AndroidLifecycle hooks), which only the MAUI Android workload brings. It starts the app as MAUI
// does on Android: the application builds the MauiApp and the App, the launcher activity fires the
// lifecycle events and drives the window through its states.
using Android.OS;
using Microsoft.Maui.LifecycleEvents;

namespace Microsoft.Maui
{
    public abstract class MauiApplication : Android.App.Application, IPlatformApplication
    {
        protected MauiApplication(IntPtr handle, Android.Runtime.JniHandleOwnership ownership) : base(handle, ownership) { }

        protected abstract MauiApp CreateMauiApp();

        public IServiceProvider Services { get; protected set; }

        public IApplication Application { get; protected set; }

        public override void OnCreate()
        {
            IPlatformApplication.Current = this;
            Services = CreateMauiApp().Services;
            Application = Services.GetRequiredService<IApplication>();
            // MAUI finds its animation manager through the application's handler.
            ApplicationHandler handler = new(this);
            handler.SetMauiContext(new MauiContext(Services));
            Application.Handler = handler;
            base.OnCreate();
        }

        sealed class ApplicationHandler(Android.App.Application application) : Handlers.ApplicationHandler
        {
            protected override object CreatePlatformElement() => application;
        }
    }

    public class MauiAppCompatActivity : Android.App.Activity
    {
        IWindow window;

        static ILifecycleEventService Events => IPlatformApplication.Current.Services.GetRequiredService<ILifecycleEventService>();

        public virtual void OnCreate(Bundle savedInstanceState)
        {
            Events.InvokeEvents<AndroidLifecycle.OnCreate>(nameof(AndroidLifecycle.OnCreate), del => del(this, savedInstanceState));
            window = IPlatformApplication.Current.Application.CreateWindow(new ActivationState(new MauiContext(IPlatformApplication.Current.Services)));
            window.Created();
            window.Activated();
            window.Resumed();
        }

        /// <summary>
        /// This stub's pause and resume only move the window and fire no AndroidLifecycle handlers,
        /// while MAUI's activity invokes any registered OnPause and OnResume handlers.
        /// </summary>
        public virtual void OnPause() => window.Stopped();

        public virtual void OnResume() => window.Resumed();

        /// <summary>
        /// Only the registered OnDestroy handlers run here; the window is not told it is being
        /// destroyed, which MAUI's activity does on destroy.
        /// </summary>
        public virtual void OnDestroy()
        {
            Events.InvokeEvents<AndroidLifecycle.OnDestroy>(nameof(AndroidLifecycle.OnDestroy), del => del(this));
        }
    }
}

namespace Microsoft.Maui.LifecycleEvents
{
    public static class AndroidLifecycle
    {
        public delegate void OnCreate(Android.App.Activity activity, Bundle savedInstanceState);
        public delegate void OnDestroy(Android.App.Activity activity);
    }

    public interface IAndroidLifecycleBuilder : ILifecycleBuilder { }

    public static class AndroidLifecycleExtensions
    {
        public static ILifecycleBuilder AddAndroid(this ILifecycleBuilder builder, Action<IAndroidLifecycleBuilder> configureDelegate)
        {
            configureDelegate(new AndroidLifecycleBuilder(builder));
            return builder;
        }

        public static IAndroidLifecycleBuilder OnCreate(this IAndroidLifecycleBuilder lifecycle, AndroidLifecycle.OnCreate del) => lifecycle.On(del);

        public static IAndroidLifecycleBuilder OnDestroy(this IAndroidLifecycleBuilder lifecycle, AndroidLifecycle.OnDestroy del) => lifecycle.On(del);

        static IAndroidLifecycleBuilder On<TDelegate>(this IAndroidLifecycleBuilder lifecycle, TDelegate del) where TDelegate : Delegate
        {
            lifecycle.AddEvent(typeof(TDelegate).Name, del);
            return lifecycle;
        }

        sealed class AndroidLifecycleBuilder(ILifecycleBuilder builder) : IAndroidLifecycleBuilder
        {
            public void AddEvent<TDelegate>(string eventName, TDelegate action) where TDelegate : Delegate => builder.AddEvent(eventName, action);
        }
    }
}
