// The start, doing Android's part and no more: creates the [Application] class with (0, DoNotTransfer),
// which makes it the application context, calls its OnCreate, then creates the MainLauncher activity
// and calls OnCreate and OnResume.
using System.Reflection;
using Android.App;
using Android.Runtime;

var types = typeof(TelegramDownloader.Android.MainApplication).Assembly.GetTypes();
var application = (Android.App.Application)Activator.CreateInstance(types.Single(t => t.GetCustomAttribute<ApplicationAttribute>() != null),
    (nint)0, JniHandleOwnership.DoNotTransfer)!;
application.OnCreate();
var activity = (Activity)Activator.CreateInstance(types.Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true))!;
activity.PerformCreate(null);
activity.PerformResume();
