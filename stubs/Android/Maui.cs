// Stand-in for MAUI's Android layer: builds the app, creates its window for the activity and gives the
// window and its page handlers that draw nothing; prompts are answered from standard input.
using Android.App;
using Android.OS;
using Android.Runtime;
using Microsoft.Maui.Controls.Internals;

namespace Microsoft.Maui
{
    public abstract class MauiApplication(nint handle, JniHandleOwnership ownership) : Android.App.Application(handle, ownership), IPlatformApplication
    {
        protected abstract MauiApp CreateMauiApp();
        public IServiceProvider Services { get; private set; } = null!;
        public IApplication Application { get; private set; } = null!;

        public override void OnCreate()
        {
            DispatcherProvider.SetCurrent(new StandInDispatcher());
            IPlatformApplication.Current = this;
            Services = CreateMauiApp().Services;
            Application = Services.GetRequiredService<IApplication>();
            base.OnCreate();
        }
    }

    public class MauiAppCompatActivity : Activity
    {
        protected override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            var app = IPlatformApplication.Current!;
            var context = new MauiContext(new StandInServices(app.Services));
            var window = (Window)app.Application.CreateWindow(new ActivationState(context));
            window.Handler = new StandInHandler(context, this);
            window.Page!.Handler = new StandInHandler(context, this);
        }
    }

    /// <summary>One main thread: work is run where it is dispatched.</summary>
    sealed class StandInDispatcher : IDispatcherProvider, IDispatcher
    {
        public IDispatcher? GetForCurrentThread() => this;
        public bool IsDispatchRequired => false;
        public bool Dispatch(Action action) { action(); return true; }
        /// <summary>
        /// Runs the action on a thread-pool thread after the delay, whereas MAUI's Android
        /// dispatcher runs it on the UI thread.
        /// </summary>
        public bool DispatchDelayed(TimeSpan delay, Action action) { Task.Delay(delay).ContinueWith(_ => action()); return true; }
        /// <summary>
        /// Throws here, whereas MAUI's dispatcher returns a working timer.
        /// </summary>
        public IDispatcherTimer CreateTimer() => throw new NotSupportedException();
    }

    sealed class StandInHandler(IMauiContext context, object platformView) : IViewHandler
    {
        public object? PlatformView => platformView;
        public IElement? VirtualView { get; private set; }
        IView? IViewHandler.VirtualView => VirtualView as IView;
        public bool HasContainer { get; set; }
        public object? ContainerView => null;
        /// <summary>
        /// Always measures zero, whereas a MAUI handler measures its platform view.
        /// </summary>
        public Graphics.Size GetDesiredSize(double widthConstraint, double heightConstraint) => Graphics.Size.Zero;
        public void PlatformArrange(Graphics.Rect frame) { }
        public IMauiContext? MauiContext => context;
        public void SetMauiContext(IMauiContext mauiContext) { }
        public void SetVirtualView(IElement view) => VirtualView = view;
        public void UpdateValue(string property) { }
        public void Invoke(string command, object? args = null) { }
        public void DisconnectHandler() => VirtualView = null;
    }

    /// <summary>The app's services plus MAUI's keyed DisplayPrompt delegate, which reads standard input.</summary>
    sealed class StandInServices(IServiceProvider services) : IKeyedServiceProvider
    {
        static readonly Func<Page, PromptArguments, Task<string?>> Prompt = (_, args) =>
        {
            Console.Write($"{args.Title}: {args.Message} (blank cancels) ");
            var answer = Console.ReadLine();
            return Task.FromResult(string.IsNullOrEmpty(answer) ? null : answer);
        };

        public object? GetService(Type serviceType) => services.GetService(serviceType);
        public object? GetKeyedService(Type serviceType, object? serviceKey)
            => serviceKey is "Microsoft.Maui.Controls.DisplayPrompt" ? Prompt : ((IKeyedServiceProvider)services).GetKeyedService(serviceType, serviceKey);
        public object GetRequiredKeyedService(Type serviceType, object? serviceKey)
            => GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service for {serviceType}.");
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public static class PlatformExtensions
    {
        extension(Platform)
        {
            public static Activity? CurrentActivity => Activity.Current;
        }
    }
}

namespace Microsoft.Maui.Handlers
{
    /// <summary>The platform views' members that the app sets; nothing is drawn here.</summary>
    public static class PlatformViewExtensions
    {
        extension(object view)
        {
            public Android.Graphics.Drawables.Drawable? Background { set { } }
            public void SetPadding(int left, int top, int right, int bottom) { }
        }
    }
}
