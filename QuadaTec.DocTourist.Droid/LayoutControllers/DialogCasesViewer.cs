/*
 * Shows a drop's cases in a dialog, one two-line row per case. While the dialog is open,
 * DialogAbout.RootLayout points at the dialog's own layout so that nested dialogs attach to it,
 * and the screen's layout is put back on dismiss. Tapping a row opens DialogAddCase in edit mode
 * and a long tap asks to delete the case; both are ignored unless the drop is active. After an
 * edit the viewer closes and casesChanged is called. After a delete the list refreshes in place
 * and closes once it is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using QuadaTec.DocTourist.Backend.CommonCode;
using QuadaTec.DocTourist.Backend.DataAccess;
using static QuadaTec.DocTourist.Backend.DataAccess.Engine;

namespace QuadaTec.Andro.DocTourist.LayoutControllers
{
    /// <summary>
    /// lists a drop's cases; tap one to edit it, long tap to delete it (active drops only)
    /// </summary>
    class DialogCasesViewer
    {
        /// <summary>
        /// shows the cases
        /// </summary>
        /// <param name="context"></param>
        /// <param name="dropIndex"></param>
        /// <param name="cases"></param>
        /// <param name="casesChanged"></param>
        public static void Show(Context context, int dropIndex, List<CaseReport> cases, Action casesChanged)
        {
            View view = LayoutInflater.FromContext(context).Inflate(Resource.Layout.dialog_list_two_lines, null, false);
            var lstCases = view.FindViewById<ListView>(Resource.Id.lstTwoLinesList);
            var rootLayout = view.FindViewById<LinearLayout>(Resource.Id.pnlSuperRootLayout);
            var screenLayout = DialogAbout.RootLayout;
            // The edit and delete dialogs go over this list, and the screen's layout is given back when it closes.
            DialogAbout.RootLayout = rootLayout;
            var dlg = new AlertDialog.Builder(context).SetView(view).Create();
            dlg.DismissEvent += (s, e) => DialogAbout.RootLayout = screenLayout;
            view.FindViewById<TextView>(Resource.Id.txtTitle).Text = "Cases";
            view.FindViewById<Button>(Resource.Id.btnOkDialogListTwlns).Click += delegate { dlg.Dismiss(); };

            // Each row is the diagnosis over a line such as "dd/MM/yyyy  150 at 12.5%".
            lstCases.Adapter = new CntrlCardTwoLinesList(context, () => cases
                .Select(c => new[] { c.Diagnosis, $"{c.VisitDate:dd/MM/yyyy}  {c.Payment} at {c.Percent}%" }).ToList());
            lstCases.ItemClick += (s, e) =>
            {
                if (!Worker.Data.Drops[dropIndex].Active)
                {
                    return;
                }
                // After a successful edit the whole viewer is dismissed rather than refreshed, and
                // the caller reloads through casesChanged.
                new DialogAddCase(context, dropIndex).Show(() =>
                {
                    dlg.Dismiss();
                    casesChanged();
                }, cases[e.Position]);
            };
            lstCases.ItemLongClick += (s, e) =>
            {
                if (!Worker.Data.Drops[dropIndex].Active)
                {
                    return;
                }
                // The case is taken before the confirmation is shown, so the delete acts on the
                // row that was long-tapped.
                var theCase = cases[e.Position];
                new QuadatecAlertDialog.Builder(context, rootLayout)
                    .SetTitle("Delete")
                    .SetMessage($"Are you sure you want to delete this case?")
                    .SetCancelable(false)
                    .SetNegativeButtonText("Cancel")
                    .SetPositiveButton("Delete", async () =>
                    {
                        var ldngDlg = LoadingDialog.Show(context, "Deleting case...");
                        try
                        {
                            await Worker.Connector.DeleteCase(dropIndex, theCase.ID);
                            ldngDlg.Dismiss();
                            // The local store removes the case from this list itself.
                            if (Worker.Connector is OnlineConnector)
                            {
                                cases.Remove(theCase);
                            }
                            ((CntrlCardTwoLinesList)lstCases.Adapter).NotifyDataSetChanged();
                            // The caller is told about every delete; the viewer closes only when
                            // no cases remain.
                            casesChanged();
                            if (cases.Count < 1)
                            {
                                dlg.Dismiss();
                            }
                        }
                        catch (Exception ex)
                        {
                            ldngDlg.Dismiss();
                            Toast.MakeText(context, ex.Message, ToastLength.Long).Show();
                        }
                    }).SetRootAutoSize(false)
                    .Create().Show();
            };
            dlg.Show();
        }
    }
}
