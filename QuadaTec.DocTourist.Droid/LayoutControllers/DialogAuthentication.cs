using System;
using Android.Content;
using Android.Widget;
using QuadaTec.DocTourist.Backend.CommonCode;
using QuadaTec.DocTourist.Backend.DataAccess;
using static QuadaTec.DocTourist.Backend.DataAccess.Engine;

namespace QuadaTec.Andro.DocTourist.LayoutControllers
{
    /// <summary>
    /// asks the account's password and hands it on once it is checked
    /// </summary>
    class DialogAuthentication
    {
        /// <summary>
        /// fields map tags
        /// </summary>
        const string PASS_TAG = "P", CONF_PASS_TAG = "CP", SEC_ANS_TAG = "SEAN";

        /// <summary>
        /// the context needed by toast maker
        /// </summary>
        readonly Context context;

        /// <summary>
        /// refernce to where the dialog is told to go
        /// </summary>
        readonly LinearLayout rootLayout;

        /// <summary>
        /// the account of the connector in use; the online user holds the ID and question that
        /// ForgetOnlinePassword stored
        /// </summary>
        static User Account => Worker.Connector is OnlineConnector ? Worker.Metadata.OnlineUser : Worker.Metadata.OfflineUser;

        /// <summary>
        /// default constructor
        /// </summary>
        /// <param name="context"></param>
        /// <param name="rootLayout"></param>
        public DialogAuthentication(Context context, LinearLayout rootLayout)
        {
            this.context = context;
            this.rootLayout = rootLayout;
        }

        /// <summary>
        /// shows the password dialog; the checked password is handed to authenticated
        /// </summary>
        /// <param name="title"></param>
        /// <param name="authenticated"></param>
        public void Show(string title, Action<string> authenticated)
        {
            var builder = new QuadatecAlertDialog.Builder(context, rootLayout);
            // The reset from here is the local one; an online account resets from its login dialog.
            if (!(Worker.Connector is OnlineConnector))
            {
                builder.SetNutralButton("Forget Password ?", () => ForgetPassword(context, rootLayout));
            }
            builder
                .SetTitle(title)
                .SetMessage("Please enter your password")
                .AddInputField(PASS_TAG, "Password", true)
                .SetCancelable(false)
                .SetNegativeButtonText("Cancel")
                .SetPositiveButton("Confirm", null)
                .SetPostInputAction(async data =>
                {
                    var ldngDlg = LoadingDialog.Show(context, "Checking password...");
                    try
                    {
                        if (await Worker.Connector.Authinticate(Account?.Username, data[PASS_TAG]))
                        {
                            ldngDlg.Dismiss();
                            authenticated(data[PASS_TAG]);
                            return true;
                        }
                        ldngDlg.Dismiss();
                        Toast.MakeText(context, "Wrong password", ToastLength.Long).Show();
                        return false;
                    }
                    catch (Exception exp)
                    {
                        ldngDlg.Dismiss();
                        Toast.MakeText(context, exp.Message, ToastLength.Long).Show();
                        return false;
                    }
                })
                .Create()
                .Show();
        }

        /// <summary>
        /// asks the answer of the stored security question and a new password
        /// </summary>
        /// <param name="context"></param>
        /// <param name="rootLayout"></param>
        public static void ForgetPassword(Context context, LinearLayout rootLayout)
        {
            var user = Account;
            new QuadatecAlertDialog.Builder(context, rootLayout)
                .SetTitle("Forget password")
                .SetMessage(user.SecurityQuestion)
                .AddInputField(SEC_ANS_TAG, "Secret answer", false)
                .AddInputField(PASS_TAG, "New password", true)
                .AddInputField(CONF_PASS_TAG, "Repeat password", true)
                .SetCancelable(false)
                .SetNegativeButtonText("Cancel")
                .SetPositiveButton("Reset", null)
                .SetPostInputAction(async data =>
                {
                    var ldngDlg = LoadingDialog.Show(context, "Resetting password...");
                    try
                    {
                        await Worker.Connector.ResetPassword(user.ID, data[SEC_ANS_TAG], data[PASS_TAG], data[CONF_PASS_TAG]);
                        ldngDlg.Dismiss();
                        Toast.MakeText(context, "Password changed successfully", ToastLength.Long).Show();
                        return true;
                    }
                    catch (Exception exp)
                    {
                        ldngDlg.Dismiss();
                        Toast.MakeText(context, exp.Message, ToastLength.Long).Show();
                        return false;
                    }
                })
                .Create()
                .Show();
        }
    }
}
