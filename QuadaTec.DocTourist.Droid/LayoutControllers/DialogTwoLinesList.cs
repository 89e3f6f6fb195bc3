using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;
using Android.OS;
using QuadaTec.DocTourist.Backend;
using static QuadaTec.DocTourist.Backend.DataAccess.Engine;
using System.Linq;
using QuadaTec.DocTourist.Backend.DataAccess;
using QuadaTec.DocTourist.Droid;

namespace QuadaTec.Andro.DocTourist.LayoutControllers
{
    /// <summary>
    /// creates and manages view and model of dialog containing 2-lines list
    /// </summary>
    class DialogTwoLinesList
    {
        /// <summary>
        /// controllers
        /// </summary>
        readonly ListView lstTwoLineItems;
        readonly Button btnOk;
        readonly AlertDialog dlg;
        readonly TextView txtTitle;
        readonly LinearLayout rootLayout;
        readonly Action fieldPopultor;

        /// <summary>
        /// holds drop index; used to tell backend which drop is the one performing delete operation
        /// </summary>
        readonly int dropIndex;

        /// <summary>
        /// holds the context passed to the constructor; used to make toasts
        /// </summary>
        readonly Context context;

        /// <summary>
        /// Holds data to show in the list; a budget detailsName-cost adjunct
        /// </summary>
        readonly Dictionary<string, double> data;

        /// <summary>
        /// default constructor
        /// </summary>
        /// <param name="data"></param>
        DialogTwoLinesList(Context cntxt, Dictionary<string, double> data, int dropIndex, Action fieldPopultor)
        {
            // The list shows this dictionary directly, so deletions below change the caller's
            // dictionary too.
            context = cntxt;
            this.data = data;
            this.dropIndex = dropIndex;
            this.fieldPopultor = fieldPopultor;

            View view = LayoutInflater.FromContext(cntxt)
                .Inflate(Resource.Layout.dialog_list_two_lines, null, false);
            btnOk = view.FindViewById<Button>(Resource.Id.btnOkDialogListTwlns);
            lstTwoLineItems = view.FindViewById<ListView>(Resource.Id.lstTwoLinesList);
            txtTitle = view.FindViewById<TextView>(Resource.Id.txtTitle);
            rootLayout = view.FindViewById<LinearLayout>(Resource.Id.pnlSuperRootLayout);
            // The list dialog's own root is given to DialogAbout and used by the delete
            // confirmation, so the blur covers this dialog rather than the screen behind it.
            DialogAbout.RootLayout = rootLayout;
            dlg = new AlertDialog.Builder(cntxt)
               .SetView(view).Create();

            btnOk.Click += delegate
            {
                dlg.Dismiss();
            };
        }

        public static void Show(Context context, string title, Dictionary<string, double> data, int dropIndex, Action fieldPopultor)
        {
            DialogTwoLinesList d = new DialogTwoLinesList(context, data, dropIndex, fieldPopultor);

            d.txtTitle.Text = title;
            // Entries are matched to positions through dictionary key order, so data must not
            // change between showing and long-clicking.
            d.lstTwoLineItems.Adapter = new CntrlCardTwoLinesList(context, data);
            d.lstTwoLineItems.ItemLongClick += d.ShowDeleteDialog;
            d.dlg.Show();
        }

        /// <summary>
        /// plays when deleting an element frmo the two lines list
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void ShowDeleteDialog(object sender, AdapterView.ItemLongClickEventArgs e)
        {
            // Deleting is only allowed while the drop is active; otherwise the long click does
            // nothing.
            if(!Worker.Data.Drops[dropIndex].Active)
            {
                return;
            }

            new QuadatecAlertDialog.Builder(context, rootLayout)
               .SetTitle("Delete")
               .SetMessage($"Are you sure you want to delete this?")
               .SetCancelable(false)
               .SetNegativeButtonText("Cancel")
               .SetPositiveButton("Delete", async () =>
               {
                   try
                   {
                       // The key is resolved by position before removal, since removing first
                       // would shift every later position.
                       await Worker.Connector.DeleteDropFinancial(dropIndex, data.Keys.ElementAt(e.Position));
                       //remove data if online
                       if (Worker.Connector is OnlineConnector)
                       {
                           // Only the online connector needs the local entry removed here; other
                           // connectors are left to update the shared data themselves.
                           data.Remove(data.Keys.ElementAt(e.Position));
                       }
                       ((CntrlCardTwoLinesList)lstTwoLineItems.Adapter).NotifyDataSetChanged();
                       // Lets the caller refresh fields that depend on these totals.
                       fieldPopultor();
                       // Closing the list when the last entry goes avoids showing an empty dialog.
                       if (data.Count < 1)
                       {
                           //dismising the list; no need for it now
                           dlg.Dismiss();
                       }
                   }
                   catch (Exception ex)
                   {
                       ((Activity)context).RunOnUiThread(() =>
                       {
                           Toast.MakeText(context, ex.Message,
                          ToastLength.Short).Show();
                       });
                   }
               }).SetRootAutoSize(false)
               .Create().Show();
        }
    }
}
