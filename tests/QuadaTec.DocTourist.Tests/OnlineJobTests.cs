/*
 * Runs the online account jobs and the update check against the DocTouristServer process started
 * by ServerFixture.Shared. The app is pointed at that server through the DOCTOURIST_API and
 * REPOSITORY_URL environment variables before each launch. Start, SignUp and OnlineHome chain into
 * the usual path: skip the welcome dialog, sign up online with password1, then log in to reach the
 * home page. Usernames come from NewName, so tests sharing one server do not collide on a taken
 * name. Tests that keep a directory across Start calls check what a restart finds.
 */
using Android.Host;
using Android.Widget;
using Newtonsoft.Json.Linq;
using QuadaTec.Andro.DocTourist.LayoutControllers;
using QuadaTec.DocTourist.Droid;
using Quadatec.RepositoryConnector.UpdateChecker;
using Xunit;
using static QuadaTec.DocTourist.Tests.TestState;

namespace QuadaTec.DocTourist.Tests
{
    /// <summary>
    /// The online jobs and the update check, through the app against the web API replacement.
    /// </summary>
    public class OnlineJobTests
    {
        /// <summary>
        /// "doc" plus the first 8 hex digits of a new GUID gives an 11-character name that is
        /// unlikely to repeat.
        /// </summary>
        static string NewName() => "doc" + Guid.NewGuid().ToString("N")[..8];

        static Driver Start(ref string dir)
        {
            // These are process-wide settings, so every Start puts back the shared addresses,
            // including after a test has pointed REPOSITORY_URL elsewhere.
            Environment.SetEnvironmentVariable("DOCTOURIST_API", ServerFixture.Shared.ApiUrl);
            Environment.SetEnvironmentVariable("REPOSITORY_URL", ServerFixture.Shared.FeedUrl);
            var d = Launch(ref dir);
            // The welcome dialog appears only on a fresh directory; a relaunch on a stored
            // directory skips this step.
            if (d.Dialogs.Count > 0 && d.Text("txtTitle") == "Welcome to DocTourist")
            {
                d.Tap("btnNgtv");
            }
            return d;
        }

        static Driver SignUp(Driver d, string username)
        {
            d.Tap("btnOnline");
            d.Tap("btnNgtv");
            // Submit returns the driver, which lets OnlineHome chain its login onto the result.
            // Sign-up ends on the online login screen, whose fields are the lowercase u and p.
            return d.Submit("DINA", "Dr Net", "U", username, "P", "password1", "CP", "password1", "SEQU", "My city?", "SEAN", "cairo");
        }

        /// <summary>
        /// A new online account, logged in on its home page.
        /// </summary>
        static Driver OnlineHome(ref string dir, string username = null)
        {
            username ??= NewName();
            return SignUp(Start(ref dir), username).Submit("u", username, "p", "password1");
        }

        /// <summary>
        /// Used when the test never needs to restart on the account's directory.
        /// </summary>
        static Driver OnlineHome()
        {
            string dir = null;
            return OnlineHome(ref dir);
        }

        [Fact]
        public void StartValidatesTheStoredToken()
        {
            string dir = null;
            OnlineHome(ref dir);
            // Relaunching on the same directory checks the stored token and goes home without a
            // login.
            var d = Start(ref dir);
            Assert.Equal(("CntrlHomePage", "Welcome Dr Net"), (d.Activity(), d.Text("txtName")));

            dir = null;
            // Starting on a null directory creates one, so the meta file can be written into it
            // before the second Start.
            d = Start(ref dir);
            // An ONLINE, logged-in meta text whose ON_USE value the server rejects, so the start
            // shows the toast and the online login.
            File.WriteAllText(Path.Combine(dir, "meta.dtt"), "ON_USE:unknown\nOFF_ID:\nOFF_USE:\nOFF_PASS:\nOFF_QUES:\nOFF_ANS:\nOFF_DIS:\nPLTFRM:ONLINE\nLOGDIN:True");
            d = Start(ref dir);
            Assert.Equal(("Invalid token", "Login online"), (d.Toasts[^1], d.Text("txtTitle")));
        }

        [Fact]
        public void OnlineAccountIsCreatedAndATakenUsernameRefused()
        {
            string dir = null;
            var name = NewName();
            var d = SignUp(Start(ref dir), name);
            Assert.Equal(("Account created successfully", "Login online"), (d.Toasts[^1], d.Text("txtTitle")));
            // btnNgtv on the online login screen reopens sign-up, this time with a name that is
            // already taken.
            d.Tap("btnNgtv");
            d.Submit("DINA", "Dr Two", "U", name, "P", "password2", "CP", "password2", "SEQU", "My city?", "SEAN", "cairo");
            Assert.Equal("Username already exists", d.Toasts[^1]);
        }

        [Fact]
        public void OnlineLoginLoadsTheDropsAndRefusesAWrongPassword()
        {
            string dir = null;
            var name = NewName();
            var d = OnlineHome(ref dir, name);
            d.AddDrop("A", DateTime.Today);
            d.Tap("btnLogout");
            Assert.Equal("Login online", d.Text("txtTitle"));
            d.Submit("u", name, "p", "password2");
            Assert.Equal("Wrong username or password", d.Toasts[^1]);
            d.Submit("p", "password1");
            // After logging in again, the drop is reloaded as one row: facility, start date as
            // dd/MM/yyyy, and the remaining amount.
            Assert.Equal($"A | {DateTime.Today:dd/MM/yyyy}  Remaining: 100", Assert.Single(d.Rows()));
        }

        [Fact]
        public void ForgottenOnlinePasswordIsReset()
        {
            string dir = null;
            var name = NewName();
            var d = SignUp(Start(ref dir), name);
            d.Tap("btnNutral");
            // The online reset asks for the username before it shows the question.
            d.Submit("u", name);
            Assert.Equal("My city?", d.Text("txtMsg"));
            d.Submit("SEAN", "paris", "P", "password2", "CP", "password2");
            Assert.Equal("Wrong secret answer", d.Toasts[^1]);
            // Only SEAN is sent again; the new password fields from the failed attempt are kept.
            d.Submit("SEAN", "cairo");
            Assert.Equal("Password changed successfully", d.Toasts[^1]);
            d.Tap("btnOnline");
            d.Submit("u", name, "p", "password2");
            Assert.Equal("CntrlHomePage", d.Activity());
        }

        [Fact]
        public void OnlineDropIsViewedFromTheServer()
        {
            var d = OnlineHome();
            d.AddDrop("A", DateTime.Today.AddDays(-2));
            d.Item("lstDrops", 0);
            d.Tap("btnAdCase");
            d.Submit("DIAG", "flu", "MNG", "rest", "PAY", "150", "RATE", "50");
            d.SetDate(DateTime.Today);
            d.Tap("btnAdCase");
            d.Submit("DIAG", "cold", "MNG", "rest", "PAY", "99", "RATE", "10");
            d.SetDate(DateTime.Today);
            // Each button opens the same item-and-amount form, and the button's name is used as
            // the item text.
            foreach (var (button, amount) in new[] { ("btnAdPaid", "70"), ("btnAdCtOf", "50"), ("btnAdPymnt", "30"), ("btnAdBrkDys", "1") })
            {
                d.Tap(button);
                d.Submit("I", button, "D", amount);
            }
            // 249 is 150 + 99, and the rate is 75 + 9.9 = 84.9, shown as 85.
            Assert.Equal(("2", "249", "85", "2"), (d.Text("txtCssNum"), d.Text("txtCssIncome"), d.Text("txtCssRate"), d.Text("txtDays")));
            // Remaining is dues minus cuts: 315 - 120 = 195.
            Assert.Equal(("Total Dues = 315", "Total Cuts = 120", "195", "265"), (d.Text("txtTtlDues"), d.Text("txtTtlCuts"), d.Text("txtRmnng"), d.Text("txtPrft")));

            // Finishing asks for a date. Going back shows the row marked Finished, still with 195
            // remaining.
            d.Tap("btnFnshDrp");
            d.SetDate(DateTime.Today);
            d.Back();
            Assert.Equal($"A (Finished) | {DateTime.Today.AddDays(-2):dd/MM/yyyy}  Remaining: 195", Assert.Single(d.Rows()));
            d.Item("lstDrops", 0);
            d.Tap("btnFnshDrp");
            Assert.Equal("A", d.Text("txtFacilty"));
            // Deleting needs confirmation through btnPstv and leaves no rows.
            d.Tap("btnDltDrp");
            d.Tap("btnPstv");
            Assert.Empty(d.Rows());
        }

        [Fact]
        public void OnlineCasesAndEntriesAreEditedAndDeleted()
        {
            var d = OnlineHome();
            d.AddDrop("A", DateTime.Today);
            d.Item("lstDrops", 0);
            foreach (var diagnosis in new[] { "flu", "cold" })
            {
                d.Tap("btnAdCase");
                d.Submit("DIAG", diagnosis, "MNG", "rest", "PAY", "100", "RATE", "50");
                d.SetDate(DateTime.Today);
            }
            d.Tap("btnCasesDtls");
            // The two cases may be listed in either order, so flu's index is looked up and cold
            // sits at 1 - flu.
            var flu = d.Rows().FindIndex(r => r.StartsWith("flu"));
            d.Item("lstTwoLinesList", flu);
            d.Submit("PAY", "300");
            d.SetDate(DateTime.Today);
            // 300 at 50 percent is 150, plus cold's 100 at 50 percent, 50, for a rate of 200.
            Assert.Equal("200", d.Text("txtCssRate"));
            d.Tap("btnCasesDtls");
            d.LongItem("lstTwoLinesList", 1 - flu);
            d.Tap("btnPstv");
            // Rows other than the drop's own line starting with A must now be flu alone.
            Assert.StartsWith("flu", Assert.Single(d.Rows(), r => !r.StartsWith("A")));

            // The case list is closed before a cut-off is added from the drop screen.
            d.Tap("btnOkDialogListTwlns");
            d.Tap("btnAdCtOf");
            d.Submit("I", "rent", "D", "50");
            d.Tap("btnCtOfsDtls");
            Assert.Equal("rent | 50", Assert.Single(d.Rows()));
            d.LongItem("lstTwoLinesList", 0);
            d.Tap("btnPstv");
            Assert.Equal("0", d.Text("txtTtlCtOfs"));
        }

        [Fact]
        public void OnlinePasswordIsChangedAndDataClearedThenLoggedOut()
        {
            string dir = null;
            var name = NewName();
            var d = OnlineHome(ref dir, name);
            d.AddDrop("A", DateTime.Today);
            d.Tap("btnChangePass");
            // The online change-password screen offers no btnNutral.
            Assert.DoesNotContain("btnNutral", d.Screen());
            d.Submit("P", "password1");
            d.Submit("P", "password2", "CP", "password2");
            Assert.Equal("Password changed successfully", d.Toasts[^1]);
            d.Tap("btnClearData");
            // The old password is now refused for clearing, which shows the change reached the
            // server.
            d.Submit("P", "password1");
            Assert.Equal("Wrong password", d.Toasts[^1]);
            d.Submit("P", "password2");
            Assert.Empty(d.Rows());

            d.Tap("btnLogout");
            // After logout a restart shows the online login, not the home page.
            d = Start(ref dir);
            Assert.Equal("Login online", d.Text("txtTitle"));
            d.Submit("u", name, "p", "password2");
            Assert.Equal("CntrlHomePage", d.Activity());
        }

        [Fact]
        public void OnlineBackupHoldsTheExportAndIsImportedBack()
        {
            string dir = null;
            var d = OnlineHome(ref dir);
            d.AddDrop("A", DateTime.Today);
            d.AddDrop("B", DateTime.Today);
            d.Item("lstDrops", d.Rows().FindIndex(r => r.StartsWith("B")));
            d.Tap("btnAdCase");
            d.Submit("DIAG", "flu", "MNG", "rest", "PAY", "100", "RATE", "50");
            d.SetDate(DateTime.Today);
            d.Tap("btnAdCtOf");
            d.Submit("I", "rent", "D", "50");
            d.Back();
            var backup = Path.Combine(dir, "backup.json");
            d.Tap("btnBackup");
            // The online backup asks for the password before the path.
            d.Submit("P", "password1");
            d.Submit("PTH", backup);
            var drops = (JArray)JObject.Parse(File.ReadAllText(backup))["Drops"];
            // Order() sorts the facilities, so the check does not depend on the order of the Drops
            // array.
            Assert.Equal(new[] { "A", "B" }, drops.Select(x => (string)x["Facility"]).Order());
            Assert.Equal("flu", (string)drops.Single(x => (string)x["Facility"] == "B")["Cases"][0]["Diagnosis"]);

            d.Tap("btnImport");
            d.Submit("PTH", backup);
            // The import adds to the existing drops, so A and B each appear twice: four rows.
            Assert.Equal(4, d.Rows().Count);
            d.Item("lstDrops", d.Rows().FindLastIndex(r => r.StartsWith("B")));
            Assert.Equal(("B", "1"), (d.Text("txtFacilty"), d.Text("txtCssNum")));
            d.Tap("btnCtOfsDtls");
            Assert.Equal("rent | 50", Assert.Single(d.Rows()));
        }

        [Fact]
        public void LocalDataIsMovedOnline()
        {
            // Two directories: one holds the online account, the other a local account.
            string online = null, local = null;
            var name = NewName();
            OnlineHome(ref online, name);
            var d = Launch(ref local, LocalMeta + "True");
            d.AddDrop("Local", DateTime.Today);
            d.Tap("btnMoveOnline");
            // The move asks for the online username and password. The moved drop must then be the
            // only row after a restart on the online directory.
            d.Submit("U", name, "P", "password1");
            Assert.Equal("Data moved to the online account", d.Toasts[^1]);

            d = Start(ref online);
            Assert.StartsWith("Local |", Assert.Single(d.Rows()));
        }

        [Fact]
        public void UpdateCheckFindsANewReleaseOrFails()
        {
            string dir = null;
            var name = NewName();
            var d = OnlineHome(ref dir, name);
            d.Tap("btnLogout");
            d.Submit("u", name, "p", "password1");
            // The feed version 1.0 matches the app's own, so the check ends silently, with no
            // dialog and no notification.
            File.WriteAllText(ServerFixture.Shared.FeedFile, "{\"doctourist\":{\"version\":\"1.0\",\"notes\":\"Same\",\"link\":\"http://127.0.0.1/old.apk\"}}");
            d.Tap("btnAbout");
            d.Tap("btnPstv");
            Assert.Empty(d.Dialogs);
            Assert.Empty(d.Notifications);

            // Version 2.0 is newer, so the check posts a notification and stacks two dialogs. The
            // positive button opens the feed's link.
            File.WriteAllText(ServerFixture.Shared.FeedFile, "{\"doctourist\":{\"version\":\"2.0\",\"notes\":\"Faster\",\"link\":\"http://127.0.0.1/new.apk\"}}");
            d.Tap("btnAbout");
            d.Tap("btnPstv");
            Assert.StartsWith("Version 2.0 is now available", Assert.Single(d.Notifications).Title);
            Assert.Equal(2, d.Dialogs.Count);
            // The Replace turns the escaped \n sequences in Screen's text into real newlines
            // before the match.
            Assert.Contains("DocTourist\nVersion 1.0\nVersion 2.0 is available", d.Screen().Replace("\\n", "\n"));
            Assert.Equal("Download new release 2.0 now? ", d.Text("txtTitle"));
            d.Tap("btnPstv");
            Assert.Equal("http://127.0.0.1/new.apk", d.OpenedLinks[^1]);

            d = OnlineHome();
            // A fresh free port has nothing listening on it, so the check fails; tapping btnPstv
            // again fails the same way.
            Environment.SetEnvironmentVariable("REPOSITORY_URL", $"http://127.0.0.1:{ServerFixture.FreePort()}/releases/");
            d.Tap("btnAbout");
            d.Tap("btnPstv");
            Assert.Equal("Error while checking for the update", d.Text("txtTitle"));
            d.Tap("btnPstv");
            Assert.Equal("Error while checking for the update", d.Text("txtTitle"));

            // A release found while the error is open shows About over it: cancelling About keeps
            // the error's blur, and closing the error gives the frozen screen its size back.
            Environment.SetEnvironmentVariable("REPOSITORY_URL", ServerFixture.Shared.FeedUrl);
            // LoginScreenScene's static Updater property is read through reflection by the type's
            // name, and its check is run through d.Run.
            var updater = (RepositoryDispatcher)typeof(QuadatecAlertDialog).Assembly
                .GetType("QuadaTec.Andro.DocTourist.LayoutControllers.LoginScreenScene").GetProperty("Updater").GetValue(null);
            d.Run(() => updater.CheckUpdate(false, null));
            Assert.Equal("About DocTourist", d.Text("txtTitle"));
            d.Back();
            Assert.Equal("Error while checking for the update", d.Text("txtTitle"));
            Assert.Contains("[blurer]", d.Screen());
            d.Tap("btnNgtv");
            Assert.Equal(Android.Views.ViewGroup.LayoutParams.WrapContent, d.CurrentActivity.FindViewById<LinearLayout>(Resource.Id.rootLayout).LayoutParameters.Height);
        }
    }
}
