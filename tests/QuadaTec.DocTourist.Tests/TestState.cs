using System.Reflection;
using Android.Host;
using QuadaTec.Andro.DocTourist.LayoutControllers;
using QuadaTec.DocTourist.Backend.CommonCode;
using QuadaTec.DocTourist.Backend.DataAccess;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuadaTec.DocTourist.Tests
{
    /// <summary>
    /// Engine.Worker is static: every test starts from a fresh files folder and a reset worker.
    /// </summary>
    public static class TestState
    {
        public const string LocalMeta = "ON_USE:\nOFF_ID:1\nOFF_USE:doctor\nOFF_PASS:password1\nOFF_QUES:My city?\nOFF_ANS:cairo\nOFF_DIS:Dr Who\nPLTFRM:OFFLINE\nLOGDIN:";

        public static async Task<string> Fresh(string dir = null)
        {
            dir ??= Directory.CreateTempSubdirectory("doctourist").FullName;
            Engine.Worker.Connector = null;
            Engine.Worker.Data = null;
            Engine.Worker.Metadata.OnlineUser = null;
            Engine.Worker.Metadata.OfflineUser = null;
            Engine.Worker.Metadata.Platform = Platform.NONE;
            Engine.Worker.Metadata.LoggedIn = false;
            await Engine.Worker.Initialize(dir);
            return dir;
        }

        /// <summary>
        /// Starts the app as a new process would, in dir (a fresh folder when null), with meta.dtt
        /// written first when meta is given.
        /// </summary>
        public static Driver Launch(ref string dir, string meta = null)
        {
            dir = Fresh(dir).GetAwaiter().GetResult();
            if (meta != null)
            {
                File.WriteAllText(Path.Combine(dir, "meta.dtt"), meta);
            }
            return Driver.Launch(typeof(QuadatecAlertDialog).Assembly, dir);
        }

        public static Driver Launch(string meta = null)
        {
            string dir = null;
            return Launch(ref dir, meta);
        }

        /// <summary>
        /// Types each tag's text into the top dialog, then taps its positive button.
        /// </summary>
        public static Driver Submit(this Driver d, params string[] tagsAndTexts)
        {
            for (var i = 0; i < tagsAndTexts.Length; i += 2)
            {
                d.Type(tagsAndTexts[i], tagsAndTexts[i + 1]);
            }
            d.Tap("btnPstv");
            return d;
        }

        /// <summary>
        /// The rows of the lists on the screen, their texts joined by " | ".
        /// </summary>
        public static List<string> Rows(this Driver d) => d.Screen().Split('\n')
            .Where(l => l.StartsWith("  [")).Select(l => l.Substring(l.IndexOf(']') + 2).TrimEnd()).ToList();

        public static string Activity(this Driver d) => d.CurrentActivity.GetType().Name;

        public static void AddDrop(this Driver d, string facility, DateTime start, string fixedAmount = "100", string rates = "10 20")
        {
            d.Tap("btnAddDrop");
            d.Submit("FAC", facility, "FXD", fixedAmount, "RTS", rates);
            d.SetDate(start);
        }
    }
}
