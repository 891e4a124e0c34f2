// Stand-in for the Android platform: View, ViewGroup and the view plumbing (observers, keys, menus, windows).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }
    public enum LayerType { None = 0, Software = 1, Hardware = 2 }
    public enum ScrollbarStyles { InsideOverlay = 0, InsideInset = 16777216, OutsideOverlay = 33554432, OutsideInset = 50331648 }
    [Flags] public enum SoftInput { StateUnspecified = 0, StateHidden = 2, StateVisible = 4, AdjustResize = 16, AdjustPan = 32 }
    public enum KeyEventActions { Down = 0, Up = 1, Multiple = 2 }
    public enum Keycode { Unknown = 0, Back = 4, Enter = 66, Del = 67 }

    public partial interface IViewParent { }

    public partial class View
    {
        public const int NoId = -1;
        IOnKeyListener keyListener;
        ViewTreeObserver observer;

        protected View() { }
        public View(Context context) { Context = context; }

        public Context Context { get; private set; }
        public Android.Content.Res.Resources Resources => Context?.Resources ?? Android.Content.Res.Resources.App;
        public virtual int Id { get; set; } = NoId;
        public Java.Lang.Object Tag { get; set; }
        public virtual ViewStates Visibility { get; set; }
        public virtual bool Enabled { get; set; } = true;
        public bool Focusable { get; set; } = true;
        public bool Clickable { get; set; }
        public bool HapticFeedbackEnabled { get; set; }
        /// <summary>
        /// A visible view with no parent counts as shown here, while Android reports false for a
        /// view that is not attached to a window.
        /// </summary>
        public bool IsShown => Visibility == ViewStates.Visible && (!(Parent is View p) || p.IsShown);
        public IViewParent Parent { get; internal set; }
        public View RootView => Parent is View p ? p.RootView : this;
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        /// <summary>
        /// Every view reports the full display width and height here, whereas Android returns the
        /// size the view was given by layout.
        /// </summary>
        public virtual int Width => Android.Content.Res.Resources.App.DisplayMetrics.WidthPixels;
        public virtual int Height => Android.Content.Res.Resources.App.DisplayMetrics.HeightPixels;
        public Drawable Background { get; set; }
        public ScrollbarStyles ScrollBarStyle { get; set; }
        public bool ScrollbarFadingEnabled { get; set; } = true;
        public LayerType LayerType { get; private set; }
        /// <summary>
        /// Always null here, while Android gives the window's token once the view is attached.
        /// </summary>
        public Android.OS.IBinder WindowToken => null;
        public ViewTreeObserver ViewTreeObserver => observer ??= new ViewTreeObserver();
        internal ViewTreeObserver ObserverIfAny => observer;
        // the layout's tag (short) for the screen dump
        public string LayoutName { get; internal set; }

        public event EventHandler Click;
        public bool HasClickHandler => Click != null;
        public void SetOnKeyListener(IOnKeyListener l) => keyListener = l;

        public virtual bool PerformClick()
        {
            // A disabled view refuses the click here, whereas Android's PerformClick still calls
            // the click listener of a disabled view.
            if (!Enabled || !HasClickHandler) return false;
            Click?.Invoke(this, EventArgs.Empty);
            return true;
        }

        // A key from the device: the key listener first, then the view's own handling.
        public virtual bool DispatchKeyEvent(KeyEvent e)
        {
            if (keyListener != null && keyListener.OnKey(this, e.KeyCode, e)) return true;
            return e.Action == KeyEventActions.Down && OnKeyDown(e.KeyCode, e);
        }

        public virtual bool OnKeyDown(Keycode keyCode, KeyEvent e) => false;

        public View FindViewById(int id) => id == NoId ? null : StandIn.Screen.Tree(this).FirstOrDefault(v => v.Id == id);
        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

        public bool RequestFocus()
        {
            if (!Focusable || Visibility != ViewStates.Visible) return false;
            StandIn.Screen.Focused = this;
            return true;
        }

        public bool Post(Action action) { StandIn.Device.Current.Post(action); return true; }
        /// <summary>
        /// Does nothing here, while Android schedules a redraw.
        /// </summary>
        public void PostInvalidate() { }
        public void SetLayerType(LayerType layerType, Paint paint) => LayerType = layerType;
        /// <summary>
        /// The frame is the whole display here, while Android leaves out the system bars and the
        /// soft keyboard.
        /// </summary>
        public void GetWindowVisibleDisplayFrame(Rect outRect) => outRect.Set(0, 0, Width, Height);

        public partial interface IOnKeyListener { bool OnKey(View v, Keycode keyCode, KeyEvent e); }
    }

    public abstract partial class ViewGroup : IViewParent
    {
        readonly List<View> children = new List<View>();

        protected ViewGroup(Context context) : base(context) { }

        internal virtual IEnumerable<View> Children => children;

        public virtual void AddView(View child)
        {
            if (child.Parent != null) throw new Java.Lang.IllegalStateException("The specified child already has a parent. You must call removeView() on the child's parent first.");
            child.Parent = this;
            children.Add(child);
            StandIn.Screen.LayoutSoon(this);
        }

        public void RemoveView(View child) { if (children.Remove(child)) child.Parent = null; }
        public void RemoveAllViews() { foreach (var c in children) c.Parent = null; children.Clear(); }

        public partial class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1, FillParent = -1, WrapContent = -2;
            public LayoutParams(int width, int height) { Width = width; Height = height; }
            public int Width { get; set; }
            public int Height { get; set; }
        }
    }

    public partial class ViewTreeObserver : Java.Lang.Object
    {
        readonly List<IOnGlobalLayoutListener> listeners = new List<IOnGlobalLayoutListener>();
        public event EventHandler GlobalLayout;
        public void AddOnGlobalLayoutListener(IOnGlobalLayoutListener l) => listeners.Add(l);
        public void DispatchOnGlobalLayout()
        {
            GlobalLayout?.Invoke(this, EventArgs.Empty);
            foreach (var l in listeners.ToArray()) l.OnGlobalLayout();
        }
        public partial interface IOnGlobalLayoutListener { void OnGlobalLayout(); }
    }

    public partial class KeyEvent : Java.Lang.Object
    {
        public KeyEvent(KeyEventActions action, Keycode code) { Action = action; KeyCode = code; }
        public KeyEventActions Action { get; }
        public Keycode KeyCode { get; }
        public int UnicodeChar { get; set; }
    }

    public partial interface IMenuItem { int ItemId { get; } }

    public partial class Window : Java.Lang.Object
    {
        internal Window(Context context) { DecorView = new Android.Widget.FrameLayout(context) { LayoutName = "decor" }; }
        public View DecorView { get; }
        public SoftInput SoftInputMode { get; private set; }
        public void SetSoftInputMode(SoftInput mode) => SoftInputMode = mode;
    }

    public partial interface IWindowManager { Display DefaultDisplay { get; } }

    public partial class Display : Java.Lang.Object
    {
        public void GetMetrics(Android.Util.DisplayMetrics outMetrics)
        {
            var m = Android.Content.Res.Resources.App.DisplayMetrics;
            outMetrics.Density = m.Density; outMetrics.ScaledDensity = m.ScaledDensity; outMetrics.DensityDpi = m.DensityDpi;
            outMetrics.WidthPixels = m.WidthPixels; outMetrics.HeightPixels = m.HeightPixels;
        }
    }

    // Enabled listeners hear the device's rotations.
    public abstract partial class OrientationEventListener : Java.Lang.Object
    {
        public static readonly List<OrientationEventListener> Enabled = new List<OrientationEventListener>();
        protected OrientationEventListener(Context context) { }
        public abstract void OnOrientationChanged(int orientation);
        public virtual void Enable() { lock (Enabled) if (!Enabled.Contains(this)) Enabled.Add(this); }
        public virtual void Disable() { lock (Enabled) Enabled.Remove(this); }
    }
}

namespace Android.Views.InputMethods
{
    public enum HideSoftInputFlags { None = 0, ImplicitOnly = 1, NotAlways = 2 }

    public partial class InputMethodManager : Java.Lang.Object
    {
        public bool HideSoftInputFromWindow(Android.OS.IBinder windowToken, HideSoftInputFlags flags) => true;
    }
}
