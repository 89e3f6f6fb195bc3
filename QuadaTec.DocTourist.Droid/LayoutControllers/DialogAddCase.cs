/*
 * Builds the add and edit dialog for a case of one drop, chosen by its index in Worker.Data.Drops.
 * The dialog has four text fields and checks them, then opens a date picker that starts at the
 * drop's start date. It then calls Worker.Connector.AddCase or EditCase behind a loading dialog
 * and finally calls caseSaved. In edit mode the case's current values are shown as the field
 * hints, and a null field value falls back to the old one.
 */
using System;
using Android.Content;
using Android.Widget;
using QuadaTec.DocTourist.Backend.CommonCode;
using static QuadaTec.DocTourist.Backend.DataAccess.Engine;

namespace QuadaTec.Andro.DocTourist.LayoutControllers
{
    /// <summary>
    /// asks a case's details then its visit date, and adds the case or edits a given one
    /// </summary>
    class DialogAddCase
    {
        /// <summary>
        /// fields map tags
        /// </summary>
        const string DIAGNOSIS_TAG = "DIAG", MANAGEMENT_TAG = "MNG", PAYMENT_TAG = "PAY", RATE_TAG = "RATE";

        /// <summary>
        /// the context needed by toast maker
        /// </summary>
        readonly Context context;

        /// <summary>
        /// the drop's index in Engine.Worker.Data.Drops
        /// </summary>
        readonly int dropIndex;

        /// <summary>
        /// default constructor
        /// </summary>
        /// <param name="context"></param>
        /// <param name="dropIndex"></param>
        public DialogAddCase(Context context, int dropIndex)
        {
            this.context = context;
            this.dropIndex = dropIndex;
        }

        /// <summary>
        /// shows the dialog; with theCase it edits that case, and an empty field keeps its value
        /// </summary>
        /// <param name="caseSaved"></param>
        /// <param name="theCase"></param>
        public void Show(Action caseSaved, CaseReport theCase = null)
        {
            // The drop is read once, when Show is called; dropIndex must be a valid index into
            // Drops.
            var drop = Worker.Data.Drops[dropIndex];
            new QuadatecAlertDialog.Builder(context, DialogAbout.RootLayout)
                .SetTitle(theCase == null ? "Add Case" : "Edit Case")
                .SetMessage(theCase == null ? "Please enter the case's details" : "Leave a field empty to keep it")
                .AddInputField(DIAGNOSIS_TAG, theCase?.Diagnosis ?? "Diagnosis", false)
                .AddInputField(MANAGEMENT_TAG, theCase?.Management ?? "Management", false)
                .AddInputField(PAYMENT_TAG, theCase?.Payment.ToString() ?? "Payment", false)
                .AddInputField(RATE_TAG, theCase?.Percent.ToString() ?? $"Rate % ({string.Join(", ", drop.Rates)})", false)
                .SetCancelable(false)
                .SetNegativeButtonText("Cancel")
                .SetPositiveButton("Next", null)
                .SetPostInputAction(async data =>
                {
                    // Only a null field value falls back to the case's old value; an empty string
                    // is kept and then fails the checks below.
                    var diagnosis = data[DIAGNOSIS_TAG] ?? theCase?.Diagnosis;
                    var management = data[MANAGEMENT_TAG] ?? theCase?.Management;
                    var payment = data[PAYMENT_TAG] ?? theCase?.Payment.ToString();
                    var rate = data[RATE_TAG] ?? theCase?.Percent.ToString();
                    // Diagnosis and management are rejected when empty, but payment and rate only
                    // when null. An empty payment or rate is left to fail the number check that
                    // follows.
                    if (string.IsNullOrEmpty(diagnosis) || string.IsNullOrEmpty(management) || payment == null || rate == null)
                    {
                        Toast.MakeText(context, "Please enter all data", ToastLength.Short).Show();
                        return false;
                    }
                    // Payment must be an int and rate a float, so "150" with "12.5" passes and
                    // "150.0" fails.
                    if (!int.TryParse(payment, out int paid) || !float.TryParse(rate, out float percent))
                    {
                        Toast.MakeText(context, "Please enter payment and rate in numbers", ToastLength.Short).Show();
                        return false;
                    }
                    // The save runs in the date callback. On failure the loading dialog closes,
                    // the message is shown as a toast and caseSaved is not called.
                    new DialogDatePicker(context, drop.StartDate).Show(async visitDate =>
                    {
                        var ldngDlg = LoadingDialog.Show(context, "Saving case...");
                        try
                        {
                            if (theCase == null)
                                await Worker.Connector.AddCase(dropIndex, new CaseReport { Diagnosis = diagnosis, Management = management, Payment = paid, Percent = percent, VisitDate = visitDate });
                            else
                                await Worker.Connector.EditCase(dropIndex, theCase.ID, diagnosis, management, paid, percent, visitDate);
                            ldngDlg.Dismiss();
                            caseSaved();
                        }
                        catch (Exception exp)
                        {
                            ldngDlg.Dismiss();
                            Toast.MakeText(context, exp.Message, ToastLength.Long).Show();
                        }
                    });
                    return true;
                })
                .Create()
                .Show();
        }
    }
}
