/*
 * Drives a local account's home-page buttons through the driver that Launch returns, then checks
 * the toasts, screen texts and drop rows that follow. Tests that restart the app pass a null
 * directory to Launch(ref dir, ...), which fills it in; they hand it back later so the second
 * launch reads what the first one stored. Tests that never restart use the overload without a
 * directory. Every test starts from LocalMeta plus "True", the state that opens the home page
 * directly.
 */
using QuadaTec.DocTourist.Backend.DataAccess;
using Xunit;
using static QuadaTec.DocTourist.Tests.TestState;

namespace QuadaTec.DocTourist.Tests
{
    /// <summary>
    /// Logout, password change, clearing, backup, import and About on a local account, from the home
    /// page's buttons.
    /// </summary>
    public class HomeActionJobTests
    {
        [Fact]
        public void LogoutAsksThePasswordAtTheNextStart()
        {
            string dir = null;
            var d = Launch(ref dir, LocalMeta + "True");
            d.Tap("btnLogout");
            Assert.Equal(("LoginScreenScene", "Login locally"), (d.Activity(), d.Text("txtTitle")));
            // Relaunching on the same directory shows that the logout was stored, not only shown
            // on screen.
            d = Launch(ref dir);
            Assert.Equal("Login locally", d.Text("txtTitle"));
        }

        [Fact]
        public void PasswordIsChanged()
        {
            string dir = null;
            var d = Launch(ref dir, LocalMeta + "True");
            d.Tap("btnChangePass");
            // The first Submit answers the current-password prompt. The second sets a new password
            // containing a colon, the same character that separates keys from values in the meta
            // texts these tests write.
            d.Submit("P", "password1");
            d.Submit("P", "pass:word2", "CP", "pass:word2");
            Assert.Equal("Password changed successfully", d.Toasts[^1]);
            // The store itself refuses a wrong current password and a new pair that differs.
            Assert.Throws<Exception>(() => Engine.Worker.Connector.ChangePassword("password1", "password3", "password3").GetAwaiter().GetResult());
            Assert.Throws<Exception>(() => Engine.Worker.Connector.ChangePassword("pass:word2", "password3", "password4").GetAwaiter().GetResult());
            d.Tap("btnLogout");

            // After a restart the old password must fail and the new one, colon included, must
            // reach the home page.
            d = Launch(ref dir);
            d.Submit("P", "password1");
            Assert.Equal("Wrong password", d.Toasts[^1]);
            d.Submit("P", "pass:word2");
            Assert.Equal("CntrlHomePage", d.Activity());
        }

        [Fact]
        public void DataIsClearedWithThePassword()
        {
            // No directory is kept because this test never restarts.
            var d = Launch(LocalMeta + "True");
            d.AddDrop("A", DateTime.Today);
            d.Tap("btnClearData");
            // A wrong password leaves the single drop in place; only the right password empties
            // the list.
            d.Submit("P", "password2");
            Assert.Equal("Wrong password", d.Toasts[^1]);
            Assert.Single(d.Rows());
            d.Submit("P", "password1");
            Assert.Equal("Data cleared", d.Toasts[^1]);
            Assert.Empty(d.Rows());
        }

        [Fact]
        public void BackupIsImportedAndAnotherFileRefused()
        {
            string dir = null;
            var d = Launch(ref dir, LocalMeta + "True");
            d.AddDrop("A", DateTime.Today);
            // Adding one case with payment 150 at rate 50 gives the drop figures that the restored
            // copy must reproduce.
            d.Item("lstDrops", 0);
            d.Tap("btnAdCase");
            d.Submit("DIAG", "flu", "MNG", "rest", "PAY", "150", "RATE", "50");
            d.SetDate(DateTime.Today);
            d.Back();
            d.Tap("btnBackup");
            d.Submit("PTH", Path.Combine(dir, "backup.json"));
            Assert.Equal("Backup saved", d.Toasts[^1]);
            // Clearing before the import means the one row seen afterwards can only come from the
            // backup.
            d.Tap("btnClearData");
            d.Submit("P", "password1");

            // Plain text and the JSON literal null get the same refusal, so a file that parses to
            // nothing is also not a valid backup.
            foreach (var notABackup in new[] { "not a backup", "null" })
            {
                File.WriteAllText(Path.Combine(dir, "notes.txt"), notABackup);
                d.Tap("btnImport");
                d.Submit("PTH", Path.Combine(dir, "notes.txt"));
                Assert.Equal("This file is not a valid backup", d.Toasts[^1]);
            }
            d.Tap("btnImport");
            d.Submit("PTH", Path.Combine(dir, "backup.json"));
            Assert.Equal("Data imported", d.Toasts[^1]);
            d.Item("lstDrops", 0);
            // A rate of 75 is 150 at 50 percent, so the case's amounts survive the round trip, not
            // just the case count.
            Assert.Equal(("A", "1", "75"), (d.Text("txtFacilty"), d.Text("txtCssNum"), d.Text("txtCssRate")));
        }

        [Fact]
        public void OldBackupIsBroughtToTheCurrentModel()
        {
            string dir = null;
            var d = Launch(ref dir, LocalMeta + "True");
            var old = Path.Combine(dir, "old.json");
            // The earlier app wrote ModelVersion 2 but left every case's ID at 0.
            File.WriteAllText(old, "{\"ModelVersion\":2,\"Drops\":[{\"Facility\":\"Old\",\"Fixed\":100,\"StartDate\":\"" + DateTime.Today.ToString("s") +
                "\",\"Cases\":[{\"Diagnosis\":\"a\",\"Management\":\"rest\",\"Payment\":10,\"Percent\":50,\"ID\":0},{\"Diagnosis\":\"b\",\"Management\":\"rest\",\"Payment\":20,\"Percent\":50,\"ID\":0}," +
                "{\"Diagnosis\":\"c\",\"Management\":\"rest\",\"Payment\":0,\"Percent\":50,\"ID\":0}]}]}");
            d.Tap("btnImport");
            d.Submit("PTH", old);
            d.Item("lstDrops", 0);
            d.Tap("btnCasesDtls");
            // Setting case b's payment to 40 gives income 50, that is 10 + 40 + 0. This holds only
            // if the edit changed just b and not every case imported with ID 0.
            d.Item("lstTwoLinesList", 1);
            d.Submit("PAY", "40");
            d.SetDate(DateTime.Today);
            Assert.Equal("50", d.Text("txtCssIncome"));
            d.Tap("btnCasesDtls");
            // Long-pressing item 1 and confirming deletes b. The rows other than the drop's own
            // "Old" line must then be a and c, in that order.
            d.LongItem("lstTwoLinesList", 1);
            d.Tap("btnPstv");
            Assert.Equal(new[] { "a", "c" }, d.Rows().Where(r => !r.StartsWith("Old")).Select(r => r.Split(" |")[0]));
        }

        [Fact]
        public void AboutShowsTheManifestsVersion()
        {
            var d = Launch(LocalMeta + "True");
            d.Tap("btnAbout");
            // The expected text ends in the version that About takes from the manifest.
            Assert.Equal("DocTourist\nVersion 1.0", d.Text("txtMsg"));
        }
    }
}
