// Stand-in for the Android platform: the class hierarchy the app's types derive from.
// Every class is partial: the members live in the files of their namespace.
namespace Java.Lang
{
    public partial class Object : System.IDisposable
    {
        public Object() { }
        /// <summary>
        /// Dispose does nothing here, while Xamarin's Java.Lang.Object releases its reference to
        /// the Java peer.
        /// </summary>
        public virtual void Dispose() { }
    }
}

namespace Android.Content
{
    public abstract partial class Context : Java.Lang.Object { }
    public partial class ContextWrapper : Context { }
    public abstract partial class BroadcastReceiver : Java.Lang.Object { }
    public partial class Intent : Java.Lang.Object { }
}

namespace Android.Views
{
    public partial class ContextThemeWrapper : Android.Content.ContextWrapper { }
    public partial class View : Java.Lang.Object { }
    public abstract partial class ViewGroup : View { }
}

namespace Android.App
{
    public partial class Activity : Android.Views.ContextThemeWrapper { }
    public partial class Application : Android.Content.ContextWrapper { }
    public abstract partial class Service : Android.Content.ContextWrapper { }
    public abstract partial class IntentService : Service { }
    public partial class Dialog : Java.Lang.Object { }
    public partial class AlertDialog : Dialog { }
}

namespace AndroidX.Core.App
{
    public partial class ComponentActivity : Android.App.Activity { }
}

namespace AndroidX.Fragment.App
{
    public partial class FragmentActivity : AndroidX.Core.App.ComponentActivity { }
}

namespace AndroidX.AppCompat.App
{
    public partial class AppCompatActivity : AndroidX.Fragment.App.FragmentActivity { }
    public partial class AlertDialog : Android.App.Dialog { }
}

namespace Android.OS
{
    public partial class Bundle : Java.Lang.Object { }
}

namespace Android.Runtime
{
    public static partial class ResourceIdManager
    {
        public static void UpdateIdValues() { }
    }
}
