// The host's driver for the Android stand-in: not an Android API. It runs one session of the app
// (a UI thread with its queue, the activity stack, the open dialogs, and the toasts,
// notifications and opened links the app made), finds the app's resources, and acts on the
// screen as a user would. AndroidHost and the tests use it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Views;
using Android.Widget;

namespace Android.Host
{
    /// <summary>
    /// The UI thread: a queue of work run in order on one thread, with a SynchronizationContext
    /// that brings awaits back to it and counts async void operations.
    /// </summary>
    sealed class UiLoop : SynchronizationContext
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly List<Exception> errors = new List<Exception>();
        readonly Thread thread;
        int pending, operations;

        public UiLoop()
        {
            thread = new Thread(() =>
            {
                SetSynchronizationContext(this);
                foreach (var work in queue.GetConsumingEnumerable())
                {
                    try { if (!queue.IsAddingCompleted) work(); } // a closed session drops its queue
                    catch (Exception e) { lock (errors) errors.Add(e); }
                    finally { Interlocked.Decrement(ref pending); }
                }
            }) { IsBackground = true, Name = "Android UI" };
            thread.Start();
        }

        public bool OnThread => Thread.CurrentThread == thread;
        public bool Idle => Volatile.Read(ref pending) == 0 && Volatile.Read(ref operations) == 0;
        public string State => $"{pending} queued, {operations} async operations running";

        public void Enqueue(Action work)
        {
            Interlocked.Increment(ref pending);
            try { queue.Add(work); }
            catch (InvalidOperationException) { Interlocked.Decrement(ref pending); } // a closed session drops late work
        }

        public void Run(Action work) { if (OnThread) work(); else Enqueue(work); }

        /// <summary>Runs on the UI thread and waits for it; its exception goes to the caller.</summary>
        public T Call<T>(Func<T> work, TimeSpan timeout)
        {
            if (OnThread) return work();
            if (queue.IsAddingCompleted) throw new ObjectDisposedException("Driver", "This session is closed (a later Launch replaced it)");
            T result = default;
            ExceptionDispatchInfo error = null;
            using var done = new ManualResetEventSlim();
            Enqueue(() =>
            {
                try { result = work(); }
                catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
                finally { done.Set(); }
            });
            if (!done.Wait(timeout)) throw new TimeoutException($"The UI thread is busy ({State})");
            error?.Throw();
            return result;
        }

        public void ThrowErrors()
        {
            Exception first;
            lock (errors)
            {
                if (errors.Count == 0) return;
                first = errors[0];
                errors.Clear();
            }
            ExceptionDispatchInfo.Capture(first).Throw();
        }

        public void Stop() => queue.CompleteAdding();

        public override void Post(SendOrPostCallback d, object state) => Enqueue(() => d(state));
        public override void Send(SendOrPostCallback d, object state) => Call<object>(() => { d(state); return null; }, Timeout.InfiniteTimeSpan);
        public override void OperationStarted() => Interlocked.Increment(ref operations);
        public override void OperationCompleted() => Interlocked.Decrement(ref operations);
        public override SynchronizationContext CreateCopy() => this;
    }

    /// <summary>One run of the app on the stand-in, and what a user does on its screen.</summary>
    public sealed class Driver : IDisposable
    {
        static readonly XNamespace A = "http://schemas.android.com/apk/res/android";

        internal readonly UiLoop Loop = new UiLoop();
        internal readonly string AppDir, DataDir;
        internal readonly List<Activity> Activities = new List<Activity>();
        internal readonly List<Dialog> Open = new List<Dialog>();
        readonly Type resource;
        readonly Dictionary<string, Dictionary<int, string>> names = new Dictionary<string, Dictionary<int, string>>();
        readonly List<string> toasts = new List<string>(), links = new List<string>();
        readonly List<(string Title, string Text)> notes = new List<(string, string)>();
        XElement manifest;

        /// <summary>The session started last.</summary>
        public static Driver Current { get; private set; }

        /// <summary>How long WaitIdle waits for the app (20 s unless changed).</summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(20);

        Driver(Assembly app, string filesDir)
        {
            AppDir = Path.GetDirectoryName(app.Location);
            DataDir = Path.GetFullPath(filesDir);
            var designer = app.GetCustomAttribute<Android.Runtime.ResourceDesignerAttribute>()
                ?? throw new InvalidOperationException($"{app.GetName().Name} has no ResourceDesigner attribute");
            resource = app.GetType(designer.FullName, true);
        }

        /// <summary>
        /// Closes the previous session, starts a fresh UI thread and launches the app's
        /// [Activity(MainLauncher = true)] class with filesDir as its FilesDir; waits until idle.
        /// </summary>
        public static Driver Launch(Assembly app, string filesDir)
        {
            Current?.Dispose();
            var main = app.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)
                ?? throw new InvalidOperationException($"{app.GetName().Name} has no [Activity(MainLauncher = true)]");
            var driver = Current = new Driver(app, filesDir);
            driver.Loop.Enqueue(() => driver.Start(new Intent(null, main)));
            driver.WaitIdle();
            return driver;
        }

        /// <summary>Stops this session's UI thread and forgets its screens.</summary>
        public void Dispose()
        {
            Loop.Stop();
            lock (Open) Open.Clear();
            Activities.Clear();
            if (Current == this) Current = null;
        }

        // ---- what the app did ----

        public IReadOnlyList<string> Toasts { get { lock (toasts) return toasts.ToList(); } }
        public IReadOnlyList<(string Title, string Text)> Notifications { get { lock (notes) return notes.ToList(); } }
        public IReadOnlyList<string> OpenedLinks { get { lock (links) return links.ToList(); } }
        public Activity CurrentActivity => Loop.Call(() => Activities.LastOrDefault(), Timeout);
        /// <summary>The open dialogs, the first shown first.</summary>
        public IReadOnlyList<Dialog> Dialogs { get { lock (Open) return Open.ToList(); } }

        internal void Toast(string text) { lock (toasts) toasts.Add(text); }
        internal void Notify(string title, string text) { lock (notes) notes.Add((title, text)); }
        internal void OpenLink(string link) { lock (links) links.Add(link); }

        // ---- acting ----

        /// <summary>Waits until the UI queue is empty and no async void operation runs; rethrows
        /// the first exception the app threw on the UI thread meanwhile.</summary>
        public void WaitIdle()
        {
            var clock = Stopwatch.StartNew();
            for (int calm = 0; calm < 3; Thread.Sleep(10))
            {
                calm = Loop.Idle ? calm + 1 : 0;
                if (clock.Elapsed > Timeout)
                {
                    Loop.ThrowErrors();
                    throw new TimeoutException($"The app is not idle after {Timeout.TotalSeconds} s ({Loop.State})");
                }
            }
            Loop.ThrowErrors();
        }

        /// <summary>Waits until the condition holds (checked on the caller's thread), then until idle:
        /// for work the app starts without awaiting it.</summary>
        public void WaitUntil(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed > Timeout) throw new TimeoutException($"The condition did not hold within {Timeout.TotalSeconds} s\n{Screen()}");
                Thread.Sleep(10);
            }
            WaitIdle();
        }

        /// <summary>Runs code on the UI thread, then waits until idle.</summary>
        public void Run(Action action)
        {
            Loop.Enqueue(action);
            WaitIdle();
        }

        /// <summary>Finds on the UI thread what to do (its errors go straight to the caller), then
        /// does it there and waits until idle.</summary>
        void Act(Func<Action> find) => Run(Loop.Call(find, Timeout));

        /// <summary>Taps a visible, enabled view by id name (in the top dialog when one is open).</summary>
        public void Tap(string id) => Act(() =>
        {
            var view = Usable(Find(id, v => v.IdName == id));
            return () => view.PerformClick();
        });

        /// <summary>Types text into an EditText found by id name or by tag (top dialog first).</summary>
        public void Type(string idOrTag, string text) => Act(() =>
        {
            var view = Usable(Find(idOrTag, v => v is EditText && (v.IdName == idOrTag || v.Tag?.ToString() == idOrTag)));
            return () => ((EditText)view).Text = text;
        });

        /// <summary>Clicks row n (from 0) of a list.</summary>
        public void Item(string listId, int n) => Act(() => { var l = Row(listId, n); return () => l.ClickRow(n, false); });

        /// <summary>Long-clicks row n (from 0) of a list.</summary>
        public void LongItem(string listId, int n) => Act(() => { var l = Row(listId, n); return () => l.ClickRow(n, true); });

        /// <summary>Sets the open date picker's date (no earlier than its MinDate) and confirms it.</summary>
        public void SetDate(DateTime date) => Act(() =>
        {
            var picker = Open.LastOrDefault() as DatePickerDialog
                ?? throw new InvalidOperationException("No date picker dialog is open on top");
            return () => picker.Confirm(date);
        });

        /// <summary>Back: cancels the top dialog if it is cancelable (false if it is not), else
        /// finishes the current activity.</summary>
        public bool Back()
        {
            bool done = Loop.Call(() => Open.Count == 0 ? Activities.Count > 0 : Open[^1].Cancelable, Timeout);
            if (done)
                Run(() =>
                {
                    if (Open.Count > 0) Open[^1].Cancel();
                    else Activities.LastOrDefault()?.OnBackPressed();
                });
            return done;
        }

        /// <summary>The text of a TextView (or EditText, Button) by id name or tag, top dialog first.</summary>
        public string Text(string id) => Loop.Call(() =>
        {
            var found = Roots().SelectMany(Tree).FirstOrDefault(v => v.IdName == id || v.Tag?.ToString() == id)
                ?? throw new InvalidOperationException($"No view '{id}' on the screen\n{Dump()}");
            return found is TextView t ? t.Text : throw new InvalidOperationException($"'{id}' is a {found.GetType().Name}, not a text view");
        }, Timeout);

        /// <summary>A text dump of the screen: the activity, each open dialog, their visible views
        /// with id name (or tag), kind and text or hint, and list rows.</summary>
        public string Screen() => Loop.Call(Dump, Timeout);

        // ---- finding views ----

        IEnumerable<View> Roots()
        {
            for (int i = Open.Count - 1; i >= 0; i--) if (Open[i].Content != null) yield return Open[i].Content;
            if (Activities.Count > 0 && Activities[^1].Content != null) yield return Activities[^1].Content;
        }

        static IEnumerable<View> Tree(View v) => new[] { v }.Concat(v is ViewGroup g ? g.Children.ToList().SelectMany(Tree) : Enumerable.Empty<View>());

        static bool Shown(View v)
        {
            for (; v != null; v = v.Parent as View) if (v.Visibility != ViewStates.Visible) return false;
            return true;
        }

        /// <summary>A user reaches only the top dialog while one is open (they are modal).</summary>
        View Find(string what, Func<View, bool> match)
        {
            string where = Open.Count > 0 ? $"the top dialog ({Open[^1].GetType().Name})" : Activities.Count > 0 ? Activities[^1].GetType().Name : "no activity";
            var root = Open.Count > 0 ? Open[^1].Content : Activities.LastOrDefault()?.Content;
            return (root == null ? null : Tree(root).FirstOrDefault(match))
                ?? throw new InvalidOperationException($"No view '{what}' in {where}\n{Dump()}");
        }

        static View Usable(View v)
        {
            if (!Shown(v)) throw new InvalidOperationException($"'{v.IdName ?? v.Tag?.ToString()}' is not visible");
            if (!v.Enabled) throw new InvalidOperationException($"'{v.IdName ?? v.Tag?.ToString()}' is disabled");
            return v;
        }

        ListView Row(string listId, int n)
        {
            var list = Usable(Find(listId, v => v.IdName == listId)) as ListView
                ?? throw new InvalidOperationException($"'{listId}' is not a list");
            int count = list.Adapter?.Count ?? 0;
            if (n < 0 || n >= count) throw new InvalidOperationException($"'{listId}' has {count} rows, no row {n}");
            return list;
        }

        // ---- the screen as text ----

        string Dump()
        {
            var s = new StringBuilder();
            var top = Activities.LastOrDefault();
            s.AppendLine(top == null ? "(no activity: the app is closed)" : $"== {top.GetType().Name} ==");
            if (top?.Content != null) Dump(s, top.Content);
            for (int i = 0; i < Open.Count; i++)
            {
                s.AppendLine($"== dialog {i + 1}: {Open[i].GetType().Name}{(Open[i].Cancelable ? "" : ", not cancelable")} ==");
                if (Open[i] is DatePickerDialog p) Line(s, p.DatePicker);
                else if (Open[i].Content != null) Dump(s, Open[i].Content);
            }
            return s.ToString();
        }

        static void Dump(StringBuilder s, View v)
        {
            if (!Shown(v)) return;
            Line(s, v);
            if (v is ListView list && list.Adapter is BaseAdapter adapter)
                for (int i = 0; i < adapter.Count; i++)
                {
                    var row = adapter.GetView(i, null, list);
                    var texts = row == null ? Enumerable.Empty<string>() : Tree(row).Where(Shown).OfType<TextView>().Select(t => t.Text).Where(t => !string.IsNullOrEmpty(t));
                    s.AppendLine($"  [{i}] {Clean(string.Join(" | ", texts))}");
                }
            if (v is ViewGroup g) foreach (var child in g.Children.ToList()) Dump(s, child);
        }

        static void Line(StringBuilder s, View v)
        {
            string name = v.IdName ?? (v.Tag == null ? null : $"[{v.Tag}]");
            string text = v is TextView t ? (!string.IsNullOrEmpty(t.Text) ? $"\"{Clean(t.Text)}\"" : t.Hint != null ? $"hint \"{Clean(t.Hint)}\"" : null)
                : v is DatePicker p ? $"{p.Date:yyyy-MM-dd} (min {p.Min:yyyy-MM-dd})" : null;
            if (name == null && text == null) return;
            s.AppendLine($"{v.GetType().Name}{(name == null ? "" : " " + name)}{(v.Enabled ? "" : " (disabled)")}{(text == null ? "" : ": " + text)}");
        }

        static string Clean(string text) => text.Replace("\r", "").Replace("\n", "\\n");

        // ---- activities ----

        internal void Start(Intent intent)
        {
            var activity = (Activity)Activator.CreateInstance(intent.Component, true);
            activity.Host = this;
            activity.Intent = intent;
            Activities.Add(activity);
            try
            {
                activity.OnCreate(null);
                activity.OnResume();
            }
            catch
            {
                Finish(activity); // the app would crash; here the error goes to WaitIdle
                throw;
            }
        }

        internal void Finish(Activity activity)
        {
            int at = Activities.IndexOf(activity);
            if (at < 0) return;
            Activities.RemoveAt(at);
            // its windows go with it
            lock (Open) Open.RemoveAll(d => d.Context == activity);
            if (at == Activities.Count && at > 0)
            {
                var below = Activities[at - 1];
                Loop.Enqueue(() => { if (Activities.LastOrDefault() == below) below.OnResume(); });
            }
        }

        // ---- resources ----

        internal string Name(string kind, int id)
        {
            lock (names)
            {
                if (!names.TryGetValue(kind, out var map))
                    names[kind] = map = (resource.GetNestedType(kind)?.GetFields(BindingFlags.Public | BindingFlags.Static) ?? new FieldInfo[0])
                        .Where(f => f.FieldType == typeof(int)).GroupBy(f => (int)f.GetValue(null)).ToDictionary(g => g.Key, g => g.First().Name);
                return map.TryGetValue(id, out var name) ? name : null;
            }
        }

        internal int IdOf(string name) => resource.GetNestedType("Id")?.GetField(name)?.GetValue(null) as int? ?? View.NoId;

        /// <summary>The file of a drawable or mipmap resource; throws when it is missing.</summary>
        internal string ImageFile(int id)
        {
            string name = Name("Drawable", id) ?? Name("Mipmap", id)
                ?? throw new Resources.NotFoundException($"Resource ID #0x{id:x} is not in Resource.Drawable or Resource.Mipmap");
            var res = new DirectoryInfo(Path.Combine(AppDir, "Resources"));
            return (res.Exists ? res.GetDirectories().Where(d => d.Name.StartsWith("drawable") || d.Name.StartsWith("mipmap"))
                    .SelectMany(d => d.GetFiles(name + ".*")).FirstOrDefault()?.FullName : null)
                ?? throw new Resources.NotFoundException($"No file for resource '{name}' in Resources/drawable*/ or mipmap*/");
        }

        internal string AssetFile(string name)
        {
            string path = Path.Combine(AppDir, "Assets", name);
            return File.Exists(path) ? path : throw new FileNotFoundException($"Asset not found: {name}", path);
        }

        internal string Manifest(XName attribute)
        {
            manifest ??= XDocument.Load(Path.Combine(AppDir, "Properties", "AndroidManifest.xml")).Root;
            return manifest.Attribute(attribute)?.Value;
        }

        internal string VersionName => Manifest(A + "versionName");

        // ---- layouts ----

        internal View Inflate(Context context, int layout)
        {
            string name = Name("Layout", layout) ?? throw new Resources.NotFoundException($"Resource ID #0x{layout:x} is not in Resource.Layout");
            return Build(context, XDocument.Load(Path.Combine(AppDir, "Resources", "layout", name + ".axml")).Root);
        }

        View Build(Context context, XElement e)
        {
            string kind = e.Name.LocalName.Substring(e.Name.LocalName.LastIndexOf('.') + 1);
            var type = new[] { "Android.Widget.", "Android.Views." }.Select(ns => typeof(View).Assembly.GetType(ns + kind))
                .FirstOrDefault(t => t != null && typeof(View).IsAssignableFrom(t)) ?? typeof(ViewGroup);
            var view = (View)Activator.CreateInstance(type, context);
            string Attr(string a) => (string)e.Attribute(A + a);
            if (Attr("id") is string id)
            {
                view.IdName = id.Substring(id.IndexOf('/') + 1);
                view.Id = IdOf(view.IdName);
            }
            if (view is TextView text)
            {
                text.Text = Attr("text");
                text.Hint = Attr("hint");
            }
            if (Attr("tag") is string tag) view.Tag = tag;
            view.Visibility = Attr("visibility") switch { "gone" => ViewStates.Gone, "invisible" => ViewStates.Invisible, _ => ViewStates.Visible };
            view.Enabled = Attr("enabled") != "false";
            if (view is ViewGroup group) foreach (var child in e.Elements()) group.AddView(Build(context, child));
            return view;
        }
    }
}
