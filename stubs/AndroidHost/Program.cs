// AndroidHost: the host's part, not Android. Launches DocTourist's MainLauncher activity on the
// Android stand-in and relays a user's commands, one a line, from standard input:
//   screen | tap ID | type ID|TAG TEXT | item ID N | long ID N | date YYYY-MM-DD | back | quit
// After each it waits until the app is idle, prints the new toasts, notifications and opened
// links, then the screen. Usage: dotnet run --project stubs/AndroidHost -- [--files DIR]
// (DIR defaults to $DOCTOURIST_FILES or ./appdata).
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Android.Host;

string files = Environment.GetEnvironmentVariable("DOCTOURIST_FILES") ?? "appdata";
int at = Array.IndexOf(args, "--files");
if (at >= 0 && at + 1 < args.Length) files = args[at + 1];

Driver app = null;
int toasts = 0, notes = 0, links = 0;

void Report()
{
    foreach (var t in app.Toasts.Skip(toasts)) Console.WriteLine($"toast: {t}");
    foreach (var n in app.Notifications.Skip(notes)) Console.WriteLine($"notification: {n.Title} | {n.Text}");
    foreach (var l in app.OpenedLinks.Skip(links)) Console.WriteLine($"opened link: {l}");
    (toasts, notes, links) = (app.Toasts.Count, app.Notifications.Count, app.OpenedLinks.Count);
    Console.WriteLine(app.Screen());
}

string Prompt()
{
    if (!Console.IsInputRedirected) Console.Write("> ");
    return Console.ReadLine();
}

try
{
    Driver.Launch(Assembly.Load("QuadaTec.DocTourist.Droid"), files);
}
catch (Exception e)
{
    // the app failed while starting; its screen is shown when there is one
    Console.WriteLine($"error: {e}");
}
app = Driver.Current;
if (app == null) return 1;
Report();

for (string line; (line = Prompt()) != null;)
{
    var words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    string arg(int i) => words.Length > i ? words[i] : throw new ArgumentException($"'{words[0]}' needs more arguments");
    try
    {
        switch (words[0])
        {
            case "quit": return 0;
            case "screen": app.WaitIdle(); break;
            case "tap": app.Tap(arg(1)); break;
            case "type": app.Type(arg(1), words.Length > 2 ? words[2] : ""); break;
            case "item": app.Item(arg(1), int.Parse(arg(2))); break;
            case "long": app.LongItem(arg(1), int.Parse(arg(2))); break;
            case "date": app.SetDate(DateTime.ParseExact(arg(1), "yyyy-MM-dd", CultureInfo.InvariantCulture)); break;
            case "back": if (!app.Back()) Console.WriteLine("(back does nothing here: the top dialog is not cancelable, or the app is closed)"); break;
            default: Console.WriteLine("commands: screen, tap ID, type ID|TAG TEXT, item ID N, long ID N, date YYYY-MM-DD, back, quit"); continue;
        }
    }
    catch (Exception e)
    {
        // the driver's messages end with the screen, which follows anyway
        Console.WriteLine($"error: {e.GetType().Name}: {e.Message.Split('\n')[0]}");
    }
    Report();
}
return 0;
