/*
 * Drives the app through Android.Host.Driver, tapping buttons, filling dialog fields and reading
 * view texts, to check how drops, their cases and financial entries are added, listed, deleted,
 * finished and totalled. Most tests start from OpenDrop, a logged-in local account with drop A
 * open in CntrlDropViewer, and then compare the screen figures with sums worked out by hand. Tests
 * that pass the same dir back to Launch restart the app on the stored data, which checks that
 * changes persist. One test builds a DropUnit directly to check the day count and percentage
 * arithmetic without the UI.
 */
using QuadaTec.DocTourist.Backend.CommonCode;
using QuadaTec.DocTourist.Backend.DataAccess;
using Xunit;
using static QuadaTec.DocTourist.Tests.TestState;

namespace QuadaTec.DocTourist.Tests
{
    /// <summary>
    /// The drops, their cases and financial entries on a local account, through the home page and
    /// CntrlDropViewer.
    /// </summary>
    public class DropJobTests
    {
        /// <summary>
        /// Two days before today, so a drop started here and still running spans three calendar
        /// days including today; at a fixed 100 a day that gives the 300 many tests expect.
        /// </summary>
        static readonly DateTime Start = DateTime.Today.AddDays(-2);

        /// <summary>
        /// A logged-in local account with drop A (from Start, fixed 100) open in the viewer.
        /// </summary>
        static Android.Host.Driver OpenDrop(ref string dir)
        {
            var d = Launch(ref dir, LocalMeta + "True");
            d.AddDrop("A", Start);
            d.Item("lstDrops", 0);
            return d;
        }

        /// <summary>
        /// For tests that never relaunch, so the data folder Launch picks is not needed afterwards.
        /// </summary>
        static Android.Host.Driver OpenDrop()
        {
            string dir = null;
            return OpenDrop(ref dir);
        }

        /// <summary>
        /// Fills the add-case dialog, then confirms the date picker with today, so each call adds
        /// exactly one case dated today.
        /// </summary>
        static void AddCase(Android.Host.Driver d, string diagnosis, string payment, string rate)
        {
            d.Tap("btnAdCase");
            d.Submit("DIAG", diagnosis, "MNG", "rest", "PAY", payment, "RATE", rate);
            d.SetDate(DateTime.Today);
        }

        [Fact]
        public void HomeListOpensADropAndIsFreshOnReturn()
        {
            var d = Launch(LocalMeta + "True");
            d.AddDrop("A", Start);
            d.AddDrop("B", DateTime.Today);
            // Rows list newest first, so B (today, 1 day × 100) comes before A (three days, 300).
            Assert.Equal(new[] { $"B | {DateTime.Today:dd/MM/yyyy}  Remaining: 100", $"A | {Start:dd/MM/yyyy}  Remaining: 300" }, d.Rows());

            d.Item("lstDrops", 1);
            Assert.Equal("CntrlDropViewer", d.Activity());
            Assert.Equal("A", d.Text("txtFacilty"));
            d.Tap("btnFnshDrp");
            // Finishing on the start day leaves one day, so A's remaining drops from 300 to 100
            // when the home list is read again after Back.
            d.SetDate(Start);
            d.Back();
            Assert.Equal($"A (Finished) | {Start:dd/MM/yyyy}  Remaining: 100", d.Rows()[1]);
        }

        [Fact]
        public void AddDropRefusesEmptyAndNonNumericFields()
        {
            var d = Launch(LocalMeta + "True");
            d.Tap("btnAddDrop");
            // The rates field is left out, so the form is refused as incomplete before any number
            // is checked.
            d.Submit("FAC", "A", "FXD", "100");
            Assert.Equal("Please enter all data", d.Toasts[^1]);
            d.Submit("RTS", "10 x");
            Assert.Equal("Please enter the amount and the rates in numbers", d.Toasts[^1]);
            // "1e2" is refused even though it is a number in exponent form; only plain digits
            // count.
            d.Submit("FXD", "1e2", "RTS", "10 20");
            Assert.Equal("Please enter the amount and the rates in numbers", d.Toasts[^1]);
            d.Submit("FXD", "100");
            d.SetDate(Start);
            Assert.Single(d.Rows());
        }

        [Fact]
        public void ViewerShowsTheDropsFigures()
        {
            var d = OpenDrop();
            // Three days at the fixed 100 give 300; with no cases, dues equal that fixed total and
            // nothing is cut, so remaining and profit are also 300.
            Assert.Equal(("3", "300", "0"), (d.Text("txtDays"), d.Text("txtTtlFxd"), d.Text("txtCssNum")));
            Assert.Equal(("Total Dues = 300", "Total Cuts = 0"), (d.Text("txtTtlDues"), d.Text("txtTtlCuts")));
            Assert.Equal(("300", "300"), (d.Text("txtRmnng"), d.Text("txtPrft")));
        }

        [Fact]
        public void AddedCasesAreCredited()
        {
            var d = OpenDrop();
            d.Tap("btnAdCase");
            // The rate hint lists 10 and 20, the rates this drop was created with.
            Assert.Contains("hint \"Rate % (10, 20)\"", d.Screen());
            d.Submit("DIAG", "flu", "MNG", "rest", "PAY", "150", "RATE", "x");
            Assert.Equal("Please enter payment and rate in numbers", d.Toasts[^1]);
            d.Submit("RATE", "50");
            d.SetDate(DateTime.Today);
            AddCase(d, "cold", "99", "10");
            // Income is 150 + 99 = 249; credited shares are 75 (50% of 150) plus 9.9 (10% of 99) =
            // 84.9, shown as 85, and dues are 300 + 84.9, shown as 385.
            Assert.Equal(("2", "249", "85"), (d.Text("txtCssNum"), d.Text("txtCssIncome"), d.Text("txtCssRate")));
            Assert.Equal("Total Dues = 385", d.Text("txtTtlDues"));
        }

        [Fact]
        public void CasesAreListedEditedAndDeleted()
        {
            string dir = null;
            var d = OpenDrop(ref dir);
            AddCase(d, "flu", "150", "50");
            AddCase(d, "cold", "99", "10");
            d = Launch(ref dir);
            // Read straight from the reloaded data: both cases survived the restart, and the newer
            // case (ID 2) is listed first.
            Assert.Equal(new[] { 2, 1 }, Engine.Worker.Data.Drops[0].Cases.Select(c => c.ID));
            d.Item("lstDrops", 0);
            d.Tap("btnCasesDtls");
            Assert.Equal($"flu | {DateTime.Today:dd/MM/yyyy}  150 at 50%", d.Rows()[1]);
            d.Item("lstTwoLinesList", 1);
            d.Submit("PAY", "300");
            d.SetDate(DateTime.Today);
            // Editing flu's payment to 300 makes its share 150; with cold's 9.9 the total is
            // 159.9, shown as 160.
            Assert.Equal("160", d.Text("txtCssRate"));

            d.Tap("btnCasesDtls");
            d.LongItem("lstTwoLinesList", 0);
            d.Tap("btnPstv");
            // Row 0 is cold, the newest; after deleting it only flu is left, among rows that do
            // not start with the drop's own "A" row.
            Assert.Equal($"flu | {DateTime.Today:dd/MM/yyyy}  300 at 50%", Assert.Single(d.Rows(), r => !r.StartsWith("A")));

            d = Launch(ref dir);
            d.Item("lstDrops", 0);
            // After the restart only flu remains: one case, 300 income and 150 credited.
            Assert.Equal(("1", "300", "150"), (d.Text("txtCssNum"), d.Text("txtCssIncome"), d.Text("txtCssRate")));
            d.Tap("btnCasesDtls");
            d.LongItem("lstTwoLinesList", 0);
            d.Tap("btnPstv");
            Assert.Equal("0", d.Text("txtCssRate"));
        }

        [Fact]
        public void FinancialEntriesOfEachKindAreAdded()
        {
            var d = OpenDrop();
            d.Tap("btnAdPaid");
            d.Submit("I", "cash", "D", "seventy");
            Assert.Equal("Please enter amount in numbers", d.Toasts[^1]);
            d.Submit("D", "70");
            d.Tap("btnAdCtOf");
            d.Submit("I", "rent", "D", "50");
            d.Tap("btnAdPymnt");
            d.Submit("I", "night", "D", "30");
            d.Tap("btnAdBrkDys");
            d.Submit("I", "sick", "D", "1");
            // Break days subtract from the days worked: 3 − 1 = 2 days, so the fixed total becomes
            // 200.
            Assert.Equal(("70", "50", "30", "1"), (d.Text("txtTtlPaid"), d.Text("txtTtlCtOfs"), d.Text("txtTtlPymnts"), d.Text("txtBrkDys")));
            // Dues are 200 fixed + 30 payment = 230; cuts are 70 paid + 50 cut-off = 120.
            Assert.Equal(("2", "200", "Total Dues = 230", "Total Cuts = 120"), (d.Text("txtDays"), d.Text("txtTtlFxd"), d.Text("txtTtlDues"), d.Text("txtTtlCuts")));
            // Remaining is dues minus cuts, 230 − 120 = 110; profit subtracts only the cut-off,
            // 230 − 50 = 180.
            Assert.Equal(("110", "180"), (d.Text("txtRmnng"), d.Text("txtPrft")));
        }

        [Fact]
        public void FinancialEntriesAreListedAndDeletedWhileActive()
        {
            var d = OpenDrop();
            d.Tap("btnAdPaid");
            d.Submit("I", "cash", "D", "70");
            d.Tap("btnAdPaid");
            d.Submit("I", "tip", "D", "20");
            d.Tap("btnPaidsDtls");
            // The newest entry is listed first, so the later "tip" is row 0.
            Assert.StartsWith("tip", d.Rows()[0]);
            Assert.EndsWith("| 20", d.Rows()[0]);
            d.LongItem("lstTwoLinesList", 0);
            d.Tap("btnPstv");
            Assert.StartsWith("cash", Assert.Single(d.Rows()));
            Assert.Equal("70", d.Text("txtTtlPaid"));

            d.Tap("btnOkDialogListTwlns");
            d.Tap("btnFnshDrp");
            d.SetDate(DateTime.Today);
            d.Tap("btnPaidsDtls");
            d.LongItem("lstTwoLinesList", 0);
            // Once the drop is finished, a long tap opens no delete prompt, so the list dialog is
            // the only one open.
            Assert.Single(d.Dialogs);
        }

        [Fact]
        public void DropIsFinishedNoEarlierThanItsStartAndReactivated()
        {
            var d = OpenDrop();
            d.Tap("btnFnshDrp");
            // The picker clamps a date before the drop's start up to Start, so the drop lasts
            // exactly one day.
            d.SetDate(Start.AddDays(-5));
            Assert.Equal(("A (Finished)", "1", "Reactivate Drop"), (d.Text("txtFacilty"), d.Text("txtDays"), d.Text("btnFnshDrp")));
            Assert.Equal(Start.ToString("dd/MM/yyyy\ndddd"), d.Text("txtEndDate"));
            // Adding a case is expected to fail while the drop is finished.
            Assert.Throws<InvalidOperationException>(() => d.Tap("btnAdCase"));

            d.Tap("btnFnshDrp");
            // Reactivating clears the end date, so the drop counts up to today again: three days.
            Assert.Equal(("A", "3", "Finish Drop"), (d.Text("txtFacilty"), d.Text("txtDays"), d.Text("btnFnshDrp")));
        }

        [Fact]
        public void DropIsDeleted()
        {
            var d = OpenDrop();
            d.Tap("btnDltDrp");
            // Confirming the prompt deletes the drop and returns to the home page, whose list is
            // now empty.
            d.Tap("btnPstv");
            Assert.Equal("CntrlHomePage", d.Activity());
            Assert.Empty(d.Rows());
        }

        [Fact]
        public void DaysAreCountedByDateAndSharesCreditedWithoutFloatNoise()
        {
            // Times are ignored when counting days: 23:00 on the 1st to 01:00 on the 3rd covers
            // three dates, although it is only 26 hours.
            var drop = new DropUnit { Fixed = 100, StartDate = new DateTime(2026, 1, 1, 23, 0, 0), EndDate = new DateTime(2026, 1, 3, 1, 0, 0), Active = false };
            drop.Cases.Add(new CaseReport { Payment = 100, Percent = 7 });
            // The share is 7% of 100 = 7 exactly, while 100 * 0.07 in double is not exactly 7;
            // dues are 3 × 100 + 7 = 307.
            Assert.Equal((7, 307d), (drop.TotalCases, drop.TotalDues));
        }
    }
}
