using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using QuadaTec.DocTourist.Droid;
using AlertDialog = Android.Support.V7.App.AlertDialog;

namespace QuadaTec.Andro.DocTourist.LayoutControllers
{
    /// <summary>
    /// manages on screen medium with a loader
    /// </summary>
    class LoadingDialog
    {
        /// <summary>
        /// The views and dialog are assigned in a UI-thread callback from the constructor, so they
        /// are set only once that callback has run; cntxt is set at once.
        /// </summary>
        TextView txtLdngMsg;
        AlertDialog dialog;
        Context cntxt;
        LinearLayout pnlCntnr;

        /// <summary>
        /// shows a dialog with a loader
        /// </summary>
        /// <param name="context"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static LoadingDialog Show(Context context, string msg)
        {
            // Called from the UI thread, the constructor's callback runs at once, so the fields
            // are ready for the callback below.
            LoadingDialog ldngDlg = new LoadingDialog(context);

            ((Activity)context).RunOnUiThread(() =>
            {
                ldngDlg.txtLdngMsg.Text = msg;
                ldngDlg.pnlCntnr.Post(() =>
                {
                    // Posted so the container width is measured before the window is sized to it.
                    ldngDlg.dialog.Window.SetLayout(ldngDlg.pnlCntnr.Width, ActionBar.LayoutParams.WrapContent);
                });

                // Show runs on the UI thread, so this may be called from background code.
                ldngDlg.dialog.Show();
            });
            //returning it so that it can be updatedor dismissed by its instance
            return ldngDlg;
        }

        /// <summary>
        /// updates message
        /// </summary>
        /// <param name="newMsg"></param>
        public void UpdateMessage(string newMsg)
        {
            ((Activity)cntxt).RunOnUiThread(() =>
            {
                // The window is resized again because the new message may change the container
                // width.
                txtLdngMsg.Text = newMsg;
                pnlCntnr.Post(() =>
                {
                    dialog.Window.SetLayout(pnlCntnr.Width, ActionBar.LayoutParams.WrapContent);
                });
            });
        }

        /// <summary>
        /// dialog Dismiss
        /// </summary>
        public void Dismiss()
        {
            ((Activity)cntxt).RunOnUiThread(() =>
            {
                try
                {
                    // Dismissing after the activity's window is gone throws, and that error is
                    // ignored.
                    dialog.Dismiss();
                }
                catch
                {
                    //invalid window given
                }
            });
        }

        /// <summary>
        /// constructor forced private to force use of Show static method
        /// cntxt is the context passed, but passed althrough the Show method
        /// </summary>
        /// <param name="context"></param>
        private LoadingDialog(Context context)
        {
            //assingn to cntxt the context not the instance
            cntxt = context;
            ((Activity)context).RunOnUiThread(() =>
            {
                //false for the load views' root
                View view = LayoutInflater.FromContext(context).Inflate(Resource.Layout.dialog_loading, null, false);
                txtLdngMsg = view.FindViewById<TextView>(Resource.Id.txtMsg);
                pnlCntnr = view.FindViewById<LinearLayout>(Resource.Id.pnlCntnr);
                // Not cancelable, so only Dismiss closes the indicator.
                dialog = new AlertDialog.Builder(context).SetCancelable(false).SetView(view).Create();
                //remove window background
                dialog.Window.SetBackgroundDrawableResource(Resource.Drawable.transparemt_background);
            });
        }
    }
}
