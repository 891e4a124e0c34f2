// Stand-in for the Android platform: dialogs (Dialog, AlertDialog and their builders, Android and AndroidX).
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Views;

namespace Android.Content
{
    public enum DialogButtonType { Positive = -1, Negative = -2, Neutral = -3 }

    public partial interface IDialogInterface { void Cancel(); void Dismiss(); }
    public partial interface IDialogInterfaceOnClickListener { void OnClick(IDialogInterface dialog, int which); }
    public partial interface IDialogInterfaceOnDismissListener { void OnDismiss(IDialogInterface dialog); }

    public partial class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }
}

namespace Android.App
{
    public partial class Dialog : IDialogInterface
    {
        internal readonly Dictionary<DialogButtonType, (string Text, EventHandler<DialogClickEventArgs> Handler)> Buttons = new();
        IDialogInterfaceOnDismissListener dismissListener;
        Window window;

        public Dialog(Context context) { Context = context; }
        public Context Context { get; }
        public Window Window => window ??= new Window(Context);
        public bool IsShowing { get; private set; }
        public bool Cancelable { get; private set; } = true;
        public string Title { get; set; }
        public string Message { get; set; }
        public int IconId { get; set; }

        public void SetCancelable(bool flag) => Cancelable = flag;
        public void SetOnDismissListener(IDialogInterfaceOnDismissListener listener) => dismissListener = listener;

        public void SetContentView(View view)
        {
            ((ViewGroup)Window.DecorView).RemoveAllViews();
            // A view that already has a parent is first removed from it here, whereas Android's
            // addView throws IllegalStateException for a child that still has a parent.
            if (view != null) { (view.Parent as ViewGroup)?.RemoveView(view); ((ViewGroup)Window.DecorView).AddView(view); }
        }

        public virtual void Show()
        {
            if (IsShowing) return;
            IsShowing = true;
            StandIn.Screen.ShowDialog(this);
        }

        public virtual void Dismiss()
        {
            if (!IsShowing) return;
            IsShowing = false;
            StandIn.Screen.RemoveDialog(this);
            // The listener runs at once inside Dismiss. Android posts the dismiss as a message, so
            // there the listener runs only after Dismiss has returned.
            dismissListener?.OnDismiss(this);
        }

        // back on a cancelable dialog
        public virtual void Cancel() => Dismiss();

        // A press on a dialog button (the device's "dialog positive|negative|neutral"): the handler, then dismiss.
        public bool Click(DialogButtonType which)
        {
            if (!Buttons.TryGetValue(which, out var b)) return false;
            b.Handler?.Invoke(this, new DialogClickEventArgs((int)which));
            Dismiss();
            return true;
        }
    }

    public partial class AlertDialog
    {
        public AlertDialog(Context context) : base(context) { }

        public partial class Builder : StandIn.AlertDialogBuilder<Builder, AlertDialog>
        {
            public Builder(Context context) : base(context, c => new AlertDialog(c)) { }
        }
    }
}

namespace AndroidX.AppCompat.App
{
    public partial class AlertDialog
    {
        public AlertDialog(Android.Content.Context context) : base(context) { }

        public partial class Builder : StandIn.AlertDialogBuilder<Builder, AlertDialog>
        {
            public Builder(Android.Content.Context context) : base(context, c => new AlertDialog(c)) { }
        }
    }
}

namespace StandIn
{
    using Android.App;

    public abstract class AlertDialogBuilder<TBuilder, TDialog> : Java.Lang.Object where TBuilder : AlertDialogBuilder<TBuilder, TDialog> where TDialog : Dialog
    {
        readonly Func<Context, TDialog> create;
        readonly List<Action<TDialog>> steps = new List<Action<TDialog>>();

        protected AlertDialogBuilder(Context context, Func<Context, TDialog> create) { Context = context; this.create = create; }
        public Context Context { get; }

        TBuilder Step(Action<TDialog> a) { steps.Add(a); return (TBuilder)this; }
        // as Android, a button with an empty caption is not shown
        TBuilder Button(DialogButtonType t, string text, EventHandler<DialogClickEventArgs> h) => Step(d => { if (!string.IsNullOrEmpty(text)) d.Buttons[t] = (text, h); });

        public TBuilder SetTitle(string title) => Step(d => d.Title = title);
        public TBuilder SetMessage(string message) => Step(d => d.Message = message);
        public TBuilder SetIcon(int iconId) => Step(d => d.IconId = iconId);
        public TBuilder SetCancelable(bool cancelable) => Step(d => d.SetCancelable(cancelable));
        public TBuilder SetView(View view) => Step(d => d.SetContentView(view));
        public TBuilder SetOnDismissListener(IDialogInterfaceOnDismissListener l) => Step(d => d.SetOnDismissListener(l));
        public TBuilder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(DialogButtonType.Positive, text, handler);
        public TBuilder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(DialogButtonType.Negative, text, handler);
        public TBuilder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(DialogButtonType.Neutral, text, handler);

        public TDialog Create()
        {
            var d = create(Context);
            foreach (var s in steps) s(d);
            return d;
        }

        public TDialog Show()
        {
            var d = Create();
            d.Show();
            return d;
        }
    }
}
