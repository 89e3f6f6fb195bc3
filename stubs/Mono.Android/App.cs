// Stand-in for Android's API (Android.App, Android.Support.V7.App, Android.Support.V4.App): not
// Android, just the members this project calls, written from how its files call them. Activities
// and dialogs live in the host's session (Android.Host.Driver).
using System;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    /// <summary>
    /// Only MainLauncher is carried here; Android's ActivityAttribute has many more settings, such
    /// as Label, Icon and Theme.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public bool MainLauncher { get; set; }
    }

    public class Activity : Context
    {
        internal View Content;

        public Intent Intent { get; set; }

        protected internal virtual void OnCreate(Bundle savedInstanceState) { }
        protected internal virtual void OnResume() { }
        public virtual void OnBackPressed() => Finish();

        public void SetContentView(int layout) => Content = Host.Inflate(this, layout);

        public T FindViewById<T>(int id) where T : View => Content?.FindViewById<T>(id);

        /// <summary>Runs at once on the UI thread, else queues there.</summary>
        public void RunOnUiThread(Action action) => Host.Loop.Run(action);

        /// <summary>Closes this activity (and its dialogs) and resumes the one below.</summary>
        public void Finish() => Host.Finish(this);
    }

    public class Dialog
    {
        internal View Content;
        internal bool Cancelable = true;
        bool showing;

        public Dialog(Context context)
        {
            Context = context;
            Window = new Window(context);
        }

        public Context Context { get; }
        public Window Window { get; }

        public event EventHandler DismissEvent, CancelEvent;

        public void Show()
        {
            if (showing) return;
            showing = true;
            lock (Context.Host.Open) Context.Host.Open.Add(this);
        }

        public void Dismiss()
        {
            if (!showing) return;
            showing = false;
            lock (Context.Host.Open) Context.Host.Open.Remove(this);
            DismissEvent?.Invoke(this, EventArgs.Empty);
        }

        public void Cancel()
        {
            if (!showing) return;
            CancelEvent?.Invoke(this, EventArgs.Empty);
            Dismiss();
        }
    }

    public class AlertDialog : Dialog
    {
        protected AlertDialog(Context context) : base(context) { }

        public class Builder
        {
            readonly AlertDialog dialog;
            public Builder(Context context) { dialog = new AlertDialog(context); }
            public Builder SetView(View view) { dialog.Content = view; return this; }
            public Builder SetCancelable(bool cancelable) { dialog.Cancelable = cancelable; return this; }
            public AlertDialog Create() => dialog;
        }
    }

    public class DatePickerDialog : AlertDialog
    {
        public DatePickerDialog(Context context, EventHandler<DateSetEventArgs> callBack, int year, int month, int dayOfMonth) : base(context)
        {
            DatePicker = new DatePicker(context) { Date = new DateTime(year, month + 1, dayOfMonth) };
            DateSet += callBack;
        }

        public DatePicker DatePicker { get; }

        public event EventHandler<DateSetEventArgs> DateSet;

        /// <summary>The user's pick and OK (for the driver).</summary>
        internal void Confirm(DateTime date)
        {
            DatePicker.Date = date.Date < DatePicker.Min ? DatePicker.Min : date.Date;
            DateSet?.Invoke(this, new DateSetEventArgs(DatePicker.Date));
            Dismiss();
        }

        public class DateSetEventArgs : EventArgs
        {
            internal DateSetEventArgs(DateTime date) { Date = date; }
            public DateTime Date { get; }
        }
    }

    public static class ActionBar
    {
        public class LayoutParams : ViewGroup.LayoutParams
        {
            LayoutParams() : base(0, 0) { }
        }
    }

    public class NotificationManager
    {
        public static NotificationManager FromContext(Context context) => new NotificationManager { host = context.Host };

        Android.Host.Driver host;

        /// <summary>
        /// Does nothing in this stub, whereas Android registers the channel with the system.
        /// </summary>
        public void CreateNotificationChannel(NotificationChannel channel) { }
        /// <summary>
        /// The id is ignored, so a second Notify with the same id is reported again, whereas
        /// Android replaces the shown notification that has that id; only the title and text reach
        /// the host.
        /// </summary>
        public void Notify(int id, Notification notification) => host.Notify(notification.Title, notification.Text);
    }

    public class NotificationChannel
    {
        public NotificationChannel(string id, string name, NotificationImportance importance) { }
    }

    public enum NotificationImportance { Default = 3 }

    public class Notification
    {
        internal string Title, Text;
    }
}

namespace Android.Support.V7.App
{
    public class AppCompatActivity : Android.App.Activity { }

    public class AlertDialog : Android.App.AlertDialog
    {
        AlertDialog(Context context) : base(context) { }

        public new class Builder
        {
            readonly AlertDialog dialog;
            public Builder(Context context) { dialog = new AlertDialog(context); }
            public Builder SetView(View view) { dialog.Content = view; return this; }
            public Builder SetCancelable(bool cancelable) { dialog.Cancelable = cancelable; return this; }
            public AlertDialog Create() => dialog;
        }
    }
}

namespace Android.Support.V4.App
{
    public static class NotificationCompat
    {
        public class Builder
        {
            readonly Android.App.Notification built = new Android.App.Notification();
            public Builder(Context context, string channelId) { }
            /// <summary>
            /// Auto-cancel and both icons are accepted and dropped in this stub; Android stores
            /// them on the notification.
            /// </summary>
            public Builder SetAutoCancel(bool autoCancel) => this;
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetLargeIcon(Android.Graphics.Bitmap icon) => this;
            public Builder SetContentTitle(string title) { built.Title = title; return this; }
            /// <summary>
            /// Unlike Android, which keeps the style itself, the stub keeps only a BigTextStyle's
            /// text, and only as the notification text when none is set yet.
            /// </summary>
            public Builder SetStyle(Style style) { built.Text ??= (style as BigTextStyle)?.Text; return this; }
            public Android.App.Notification Build() => built;
        }

        public abstract class Style { }

        public class BigTextStyle : Style
        {
            internal string Text;
            public BigTextStyle BigText(string text) { Text = text; return this; }
            /// <summary>
            /// The summary text is ignored here, unlike Android.
            /// </summary>
            public BigTextStyle SetSummaryText(string text) => this;
        }
    }
}
