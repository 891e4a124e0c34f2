// Stand-in for the Android platform: the widgets (text, buttons, images, lists, layouts, toasts).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Text.Method;
using Android.Views;

namespace Android.Widget
{
    public partial class TextView : View
    {
        string text = "";
        List<ITextWatcher> watchers;
        IInputFilter[] filters = new IInputFilter[0];

        public TextView(Context context) : base(context) { }

        // Set by the app or typed by the device: input filters, then the watchers' before/on/after calls.
        public virtual string Text
        {
            get => text;
            set
            {
                var s = value ?? "";
                foreach (var f in filters) s = f.FilterFormatted(new SpannableStringBuilder(s), 0, s.Length, new SpannableStringBuilder(""), 0, 0)?.ToString() ?? s;
                var old = text;
                var ws = watchers?.ToArray() ?? new ITextWatcher[0];
                foreach (var w in ws) w.BeforeTextChanged(new SpannableStringBuilder(old), 0, old.Length, s.Length);
                text = s;
                foreach (var w in ws) w.OnTextChanged(new SpannableStringBuilder(s), 0, old.Length, s.Length);
                foreach (var w in ws) w.AfterTextChanged(new SpannableStringBuilder(s));
            }
        }

        public string Hint { get; set; }
        public InputTypes InputType { get; set; } = InputTypes.ClassText;
        public ITransformationMethod TransformationMethod { get; set; }
        public void AddTextChangedListener(ITextWatcher watcher) => (watchers ??= new List<ITextWatcher>()).Add(watcher);
        public void SetFilters(IInputFilter[] f) => filters = f ?? new IInputFilter[0];
        public bool IsPassword => TransformationMethod is PasswordTransformationMethod || ((int)InputType & 0xfff) is 0x81 or 0xe1 or 0x12;
    }

    public partial class EditText : TextView
    {
        public EditText(Context context) : base(context) { }

        // a typed character goes into the text (a hardware keyboard or wedge scanner)
        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            if (!Enabled) return false;
            // Del always removes the last character and a typed character is always appended at
            // the end, whereas Android edits at the cursor or replaces the selection.
            if (keyCode == Keycode.Del) { if (Text.Length > 0) Text = Text.Substring(0, Text.Length - 1); return true; }
            if (e.UnicodeChar < 32) return false;
            Text += (char)e.UnicodeChar;
            return true;
        }
    }

    public partial class Button : TextView
    {
        public Button(Context context) : base(context) { Clickable = true; Background = new ColorDrawable(Color.LightGray); }
    }

    public abstract partial class CompoundButton : Button
    {
        bool isChecked;
        protected CompoundButton(Context context) : base(context) { }
        public bool Checked
        {
            get => isChecked;
            set { if (isChecked == value) return; isChecked = value; CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value)); }
        }
        public event EventHandler<CheckedChangeEventArgs> CheckedChange;
        /// <summary>
        /// Returns true whenever the button is enabled, whether or not a click handler ran, while
        /// Android's CompoundButton returns what View.PerformClick returned and toggles even when
        /// disabled.
        /// </summary>
        public override bool PerformClick() { if (!Enabled) return false; Checked = !Checked; base.PerformClick(); return true; }

        public partial class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
            public bool IsChecked { get; }
        }
    }

    public partial class CheckBox : CompoundButton
    {
        public CheckBox(Context context) : base(context) { }
    }

    public partial class ImageView : View
    {
        public ImageView(Context context) : base(context) { }
        public Bitmap ImageBitmap { get; private set; }
        public int ImageResource { get; private set; }
        public void SetImageBitmap(Bitmap bm) { ImageBitmap = bm; ImageResource = 0; }
        public void SetImageResource(int resId) { ImageResource = resId; ImageBitmap = null; }
    }

    public partial class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context) { Clickable = true; }
    }

    public partial class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context) { }
    }

    public partial class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
    }

    public partial interface IAdapter
    {
        int Count { get; }
        long GetItemId(int position);
        View GetView(int position, View convertView, ViewGroup parent);
        void RegisterDataSetObserver(Android.Database.DataSetObserver observer);
        void UnregisterDataSetObserver(Android.Database.DataSetObserver observer);
    }

    public partial interface IListAdapter : IAdapter { }

    public abstract partial class BaseAdapter : Java.Lang.Object, IListAdapter
    {
        readonly List<Android.Database.DataSetObserver> observers = new List<Android.Database.DataSetObserver>();
        public abstract int Count { get; }
        public abstract Java.Lang.Object GetItem(int position);
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);
        public void RegisterDataSetObserver(Android.Database.DataSetObserver observer) => observers.Add(observer);
        public void UnregisterDataSetObserver(Android.Database.DataSetObserver observer) => observers.Remove(observer);
        public virtual void NotifyDataSetChanged() { foreach (var o in observers.ToArray()) o.OnChanged(); }
    }

    public abstract partial class BaseAdapter<T> : BaseAdapter
    {
        public abstract T this[int position] { get; }
        public override Java.Lang.Object GetItem(int position) => this[position] as Java.Lang.Object;
    }

    public abstract partial class AdapterView : ViewGroup
    {
        protected AdapterView(Context context) : base(context) { }
        public event EventHandler<ItemClickEventArgs> ItemClick;

        public bool PerformItemClick(View view, int position, long id)
        {
            if (ItemClick == null) return false;
            ItemClick(this, new ItemClickEventArgs(this, view, position, id));
            return true;
        }

        public partial class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(AdapterView parent, View view, int position, long id) { Parent = parent; View = view; Position = position; Id = id; }
            public AdapterView Parent { get; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
        }
    }

    public abstract partial class AbsListView : AdapterView
    {
        protected AbsListView(Context context) : base(context) { }
        public new partial class LayoutParams : ViewGroup.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
        }
    }

    // Rows come from the adapter (Count/GetView, the old row as convertView) whenever they are read after a change.
    public partial class ListView : AbsListView
    {
        IListAdapter adapter;
        readonly List<View> rows = new List<View>();
        readonly List<View> footers = new List<View>();
        readonly Observer observer;
        bool dirty = true;

        public ListView(Context context) : base(context) { observer = new Observer(this); }

        public IListAdapter Adapter
        {
            get => adapter;
            set { adapter?.UnregisterDataSetObserver(observer); adapter = value; adapter?.RegisterDataSetObserver(observer); Changed(); }
        }

        /// <summary>
        /// The data and isSelectable arguments are ignored, and Adapter keeps returning the adapter
        /// as set, whereas Android wraps it so that footers take positions after the last row.
        /// </summary>
        public void AddFooterView(View v, Java.Lang.Object data, bool isSelectable) { v.Parent = this; footers.Add(v); }

        public IReadOnlyList<View> Rows
        {
            get
            {
                // Every row of the adapter is built here, not only the visible ones as in Android,
                // so GetView runs Count times on the first read after each change.
                if (!dirty) return rows;
                dirty = false;
                var old = rows.ToArray();
                rows.Clear();
                for (int i = 0, n = adapter?.Count ?? 0; i < n; i++)
                {
                    var v = adapter.GetView(i, i < old.Length ? old[i] : null, this);
                    if (v == null) continue;
                    v.Parent = this;
                    rows.Add(v);
                }
                return rows;
            }
        }

        internal override IEnumerable<View> Children => base.Children.Concat(Rows).Concat(footers);

        // A tap on row N (the device's "item N").
        public bool ClickRow(int position) => position >= 0 && position < (adapter?.Count ?? 0) && PerformItemClick(position < Rows.Count ? Rows[position] : null, position, adapter.GetItemId(position));

        void Changed() { dirty = true; StandIn.Screen.LayoutSoon(this); }

        sealed class Observer : Android.Database.DataSetObserver
        {
            readonly ListView list;
            public Observer(ListView l) { list = l; }
            public override void OnChanged() => list.Changed();
        }
    }

    public enum ToastLength { Short = 0, Long = 1 }

    public partial class Toast : Java.Lang.Object
    {
        string text;
        /// <summary>
        /// The context and duration are ignored and Show only records the text, while Android
        /// displays the toast for the chosen length.
        /// </summary>
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast { text = text };
        public static Toast MakeText(Context context, int resId, ToastLength duration) => MakeText(context, (context?.Resources ?? Android.Content.Res.Resources.App).GetText(resId), duration);
        public void Show() => StandIn.Screen.AddToast(text);
    }
}

namespace Android.Database
{
    public abstract partial class DataSetObserver : Java.Lang.Object
    {
        public virtual void OnChanged() { }
    }
}
