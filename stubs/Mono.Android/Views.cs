// Stand-in for Android's API (Android.Views, Android.Widget, Android.Text): not Android, just the
// members this project calls, written from how its files call them. Views are plain objects in a
// tree, built from the app's layout files; they report a phone screen's size.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;

namespace Android.Views
{
    public interface IViewParent { }

    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

    [Flags]
    public enum GravityFlags { Bottom = 80 }

    public class View : Java.Lang.Object
    {
        public const int NoId = -1;

        internal string IdName;

        public View(Context context) { Context = context; }

        public Context Context { get; }
        public int Id { get; internal set; } = NoId;
        public Java.Lang.Object Tag { get; set; }
        public ViewStates Visibility { get; set; }
        public bool Enabled { get; set; } = true;
        public IViewParent Parent { get; internal set; }
        public ViewGroup.LayoutParams LayoutParameters { get; set; } = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);

        /// <summary>A phone screen's size, so that drawing has something to draw.</summary>
        public int Width => 1080;
        /// <summary>
        /// Fixed in this stub; on Android Width and Height come from layout and are 0 before the
        /// view is laid out.
        /// </summary>
        public int Height => 1920;
        public int MinimumWidth { get; set; }
        public int PaddingLeft { get; private set; }
        public int PaddingTop { get; private set; }
        public int PaddingRight { get; private set; }
        public int PaddingBottom { get; private set; }

        public event EventHandler Click;

        internal void PerformClick() => Click?.Invoke(this, EventArgs.Empty);

        /// <summary>Always queues on the UI thread, never runs at once.</summary>
        public bool Post(Action action)
        {
            Context.Host.Loop.Enqueue(action);
            return true;
        }

        public void SetPadding(int left, int top, int right, int bottom)
        {
            PaddingLeft = left; PaddingTop = top; PaddingRight = right; PaddingBottom = bottom;
        }

        /// <summary>Throws when the drawable's file is missing.</summary>
        public void SetBackgroundResource(int resid) => Context.Host.ImageFile(resid);

        /// <summary>
        /// Draws nothing here; Android's View.Draw renders the view onto the canvas.
        /// </summary>
        public void Draw(Canvas canvas) { }

        internal virtual View Find(Func<View, bool> match) => match(this) ? this : null;

        public T FindViewById<T>(int id) where T : View
        {
            var view = Find(v => v.Id == id);
            return view == null || view is T ? (T)view
                : throw new InvalidCastException($"View {view.IdName} is a {view.GetType().Name}, not a {typeof(T).Name}");
        }

        public View FindViewWithTag(Java.Lang.Object tag) => Find(v => Equals(v.Tag, tag));
    }

    public class ViewGroup : View, IViewParent
    {
        internal readonly List<View> Children = new List<View>();

        public ViewGroup(Context context) : base(context) { }

        public void AddView(View child) => AddView(child, Children.Count);

        public void AddView(View child, int index)
        {
            Children.Insert(index, child);
            child.Parent = this;
        }

        public void RemoveView(View view)
        {
            if (Children.Remove(view)) view.Parent = null;
        }

        internal override View Find(Func<View, bool> match)
        {
            if (match(this)) return this;
            foreach (var child in Children)
                if (child.Find(match) is View found) return found;
            return null;
        }

        public class LayoutParams
        {
            public const int MatchParent = -1, WrapContent = -2;

            public LayoutParams(int width, int height) { Width = width; Height = height; }

            public int Width { get; set; }
            public int Height { get; set; }
        }
    }

    public class LayoutInflater
    {
        readonly Context context;

        public static LayoutInflater FromContext(Context context) => new LayoutInflater(context);

        LayoutInflater(Context context) { this.context = context; }

        /// <summary>Builds the views of Resources/layout/NAME.axml; attached, it returns the root.</summary>
        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var view = context.Host.Inflate(context, resource);
            if (root == null || !attachToRoot) return view;
            root.AddView(view);
            return root;
        }
    }

    /// <summary>A dialog's window: only its drawable background is checked.</summary>
    public class Window
    {
        readonly Context context;

        internal Window(Context context) { this.context = context; }

        /// <summary>
        /// Gravity, layout size and a drawable background are all ignored by this stub, unlike
        /// Android's Window.
        /// </summary>
        public void SetGravity(GravityFlags gravity) { }
        public void SetLayout(int width, int height) { }
        public void SetBackgroundDrawable(Drawable drawable) { }
        public void SetBackgroundDrawableResource(int resourceId) => context.Host.ImageFile(resourceId);
    }
}

namespace Android.Text
{
    [Flags]
    public enum InputTypes { ClassText = 1, TextVariationPassword = 0x80, TextFlagImeMultiLine = 0x40000 }
}

namespace Android.Widget
{
    using Android.Text;
    using Android.Views;

    public class TextView : View
    {
        public TextView(Context context) : base(context) { }

        public string Text { get; set; }
        public string Hint { get; set; }
        public Typeface Typeface { get; set; }
        public InputTypes InputType { get; set; }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context) { }

        /// <summary>
        /// Scale type and bitmap are dropped here; Android's ImageView stores them and shows the
        /// image.
        /// </summary>
        public void SetScaleType(ScaleType scaleType) { }
        public void SetImageBitmap(Bitmap bitmap) { }

        public sealed class ScaleType
        {
            ScaleType() { }
            public static readonly ScaleType Matrix = new ScaleType();
        }
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context) { }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
    }

    public class AdapterView : ViewGroup
    {
        public AdapterView(Context context) : base(context) { }

        public event EventHandler<ItemClickEventArgs> ItemClick;
        public event EventHandler<ItemLongClickEventArgs> ItemLongClick;

        /// <summary>A tap or long tap on row n (for the driver).</summary>
        internal void ClickRow(int n, bool longClick)
        {
            if (longClick) ItemLongClick?.Invoke(this, new ItemLongClickEventArgs(n));
            else ItemClick?.Invoke(this, new ItemClickEventArgs(n));
        }

        public class ItemClickEventArgs : EventArgs
        {
            internal ItemClickEventArgs(int position) { Position = position; }
            public int Position { get; }
        }

        public class ItemLongClickEventArgs : EventArgs
        {
            internal ItemLongClickEventArgs(int position) { Position = position; }
            public int Position { get; }
        }
    }

    public class ListView : AdapterView
    {
        public ListView(Context context) : base(context) { }

        public BaseAdapter Adapter { get; set; }
    }

    /// <summary>Rows are asked for when the screen is read, so a change shows at once.</summary>
    public abstract class BaseAdapter : Java.Lang.Object
    {
        public abstract int Count { get; }
        public abstract Java.Lang.Object GetItem(int position);
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);
        /// <summary>
        /// An empty body; Android's adapter tells attached lists to refresh, which this stub gets
        /// by reading rows on demand.
        /// </summary>
        public void NotifyDataSetChanged() { }
    }

    /// <summary>Holds a date (no earlier than MinDate, milliseconds since 1970-01-01).</summary>
    public class DatePicker : View
    {
        static readonly DateTime Epoch = new DateTime(1970, 1, 1);

        public DatePicker(Context context) : base(context) { }

        internal DateTime Date, Min = DateTime.MinValue;

        /// <summary>
        /// Only a setter exists here, while Android's MinDate can also be read; the stub keeps the
        /// bound as a date without time.
        /// </summary>
        public long MinDate
        {
            set
            {
                Min = Epoch.AddMilliseconds(value).Date;
                if (Date < Min) Date = Min;
            }
        }
    }

    public enum ToastLength { Short = 0, Long = 1 }

    public class Toast
    {
        Context context;
        string text;

        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast { context = context, text = text };

        /// <summary>
        /// The duration given to MakeText is ignored in this stub; Android shows a short or long
        /// toast.
        /// </summary>
        public void Show() => context.Host.Toast(text);
    }
}
