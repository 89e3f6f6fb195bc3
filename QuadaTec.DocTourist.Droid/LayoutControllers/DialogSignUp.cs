/*
 * Builds a sign-up or password-change dialog on the QuadatecAlertDialog builder and checks its
 * inputs before calling the backend connector. Show stores the callback, and ShowTheDialog records
 * the mode and old password in fields, adds tagged input fields and registers ValidateData as the
 * post-input action. When the positive button is clicked, the builder collects each field's text
 * by tag, with empty text becoming null, and awaits ValidateData. A false result, returned after a
 * toast, keeps the dialog open; a true result lets the builder dismiss it.
 */
using System;
using Android.Content;
using Android.Widget;
using QuadaTec.DocTourist.Backend;
using static QuadaTec.DocTourist.Backend.DataAccess.Engine;
using System.Collections.Generic;
using QuadaTec.DocTourist.Droid;
using System.Threading.Tasks;

namespace QuadaTec.Andro.DocTourist.LayoutControllers
{
    /// <summary>
    /// this class creates and manages view and model of sign up dialog
    /// </summary>
    class DialogSignUp
    {
        /// <summary>
        /// fields map tags
        /// </summary>
        const string USERNAME_TAG = "U", PASS_TAG = "P", CONF_PASS_TAG = "CP", DISP_NAME_TAG = "DINA", SEC_QUES_TAG = "SEQU", SEC_ANS_TAG = "SEAN";

        /// <summary>
        /// the context needed by toast maker
        /// </summary>
        readonly Context context;

        /// <summary>
        /// validates data in the dialog
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        async Task<bool> ValidateData(Dictionary<string, string> arg)
        {
            // Edit mode adds no username field, so that key is absent from the dictionary; the
            // !edit check short-circuits before the lookup and so avoids a missing-key exception.
            if ((!edit && string.IsNullOrEmpty(arg[USERNAME_TAG]))
                || string.IsNullOrEmpty(arg[PASS_TAG]))
            {
                Toast.MakeText(context, "Please fill all data fields", ToastLength.Short).Show();
                return false;
            }

            // For example, a password of "abc12345" (8 characters) passes this check and "abc1234"
            // (7) fails. In sign-up mode a username of "alice" (5 characters) passes.
            if (arg[PASS_TAG].Length <8
                || (!edit && arg[USERNAME_TAG]?.Length < 5))
            {
                Toast.MakeText(context, "Username and password must be at least 8 characters each", ToastLength.Short).Show();
                return false;
            }

            // A null confirmation never equals the non-null password checked above, so an empty
            // repeat field ends up here.
            if (arg[PASS_TAG] != arg[CONF_PASS_TAG])
            {
                Toast.MakeText(context, "Passwords don't match", ToastLength.Short).Show();
                return false;
            }

            // The security question, secret answer and name fields exist only in sign-up mode, so
            // each of these checks is guarded by !edit to avoid reading absent keys.
            if(!edit)
            {
                if(string.IsNullOrEmpty(arg[SEC_QUES_TAG]) || arg[SEC_QUES_TAG].Length<5)
                {
                    Toast.MakeText(context, "Please enter valid security question", ToastLength.Short).Show();
                    return false;
                }
            }

            if (!edit)
            {
                if (string.IsNullOrEmpty(arg[SEC_ANS_TAG]) || arg[SEC_ANS_TAG].Length < 3)
                {
                    Toast.MakeText(context, "Please enter valid secret answer", ToastLength.Short).Show();
                    return false;
                }
            }

            if (!edit)
            {
                if (string.IsNullOrEmpty(arg[DISP_NAME_TAG]) || arg[DISP_NAME_TAG].Length < 3)
                {
                    Toast.MakeText(context, "Please enter your name", ToastLength.Short).Show();
                    return false;
                }
            }

            LoadingDialog ldngDlg = null;

            // The backend call happens inside the validator, so a failure returns false and leaves
            // the dialog open with its inputs, letting the user retry.
            if (edit)
            {
                try
                {
                    // The loading dialog is shown before the awaited call and dismissed on both
                    // the success and the failure path.
                    ldngDlg = LoadingDialog.Show(context, "Saving changes...");
                    //changing password
                    await Worker.Connector.ChangePassword(oldPass, arg[PASS_TAG], arg[CONF_PASS_TAG]);
                    ldngDlg?.Dismiss();
                    // This callback runs before true is returned, that is, before the builder
                    // dismisses this dialog. The builder's own positive action is null here, so
                    // this is the only follow-up.
                    signUpAction.Invoke();
                    return true;
                }
                catch (Exception e)
                {
                    // The toast is posted through RunOnUiThread, which assumes the context is an
                    // Activity.
                    ldngDlg?.Dismiss();
                    ((Android.App.Activity)context).RunOnUiThread(() =>
                    {
                        Toast.MakeText(context, e.Message, ToastLength.Short).Show();
                    });
                    return false;
                }
            }
            else
            {
                try
                {
                    ldngDlg = LoadingDialog.Show(context, "Creating account...");

                    // The confirmation password is passed alongside the User object as a separate
                    // argument.
                    await Worker.Connector.AddUser(new QuadaTec.DocTourist.Backend.CommonCode.User()
                    {
                        Username = arg[USERNAME_TAG],
                        Password = arg[PASS_TAG],
                        SecurityQuestion = arg[SEC_QUES_TAG],
                        SecretAnswer = arg[SEC_ANS_TAG],
                        DisplayName = arg[DISP_NAME_TAG]
                    }, arg[CONF_PASS_TAG]);

                    ldngDlg?.Dismiss();
                    signUpAction.Invoke();
                    return true;
                }
                catch (Exception e)
                {
                    ldngDlg?.Dismiss();
                    ((Android.App.Activity)context).RunOnUiThread(() =>
                    {
                        Toast.MakeText(context, e.Message, ToastLength.Short).Show();
                    });
                    return false;
                }
            }
        }

        /// <summary>
        /// default constructor
        /// </summary>
        /// <param name="context"></param>
        /// <param name="rootLayout"></param>
        public DialogSignUp(Context context, LinearLayout rootLayout)
        {
            this.context = context;
            this.rootLayout = rootLayout;
        }

        /// <summary>
        /// refernce to where the dialog is told to go
        /// </summary>
        readonly LinearLayout rootLayout;

        /// <summary>
        /// indicates edit or signup operation
        /// </summary>
        bool edit;

        /// <summary>
        /// stores the old password when edit is true
        /// </summary>
        string oldPass;

        /// <summary>
        /// the action to perform after signing up or editing
        /// </summary>
        Action signUpAction;

        /// <summary>
        /// shows the whole dialog
        /// </summary>
        /// <param name="signUpAction"></param>
        /// <param name="edit"></param>
        /// <param name="oldPass"></param>
        public void Show(Action signUpAction, bool edit = false, string oldPass = null)
        {
            // This must be set before the dialog shows, because ValidateData invokes it after a
            // successful backend call.
            this.signUpAction = signUpAction;
            ShowTheDialog(edit, oldPass);
        }

        void ShowTheDialog(bool edit, string oldPass)
        {
            // ValidateData reads these fields later, when the positive button is clicked, so they
            // must be set before the dialog is created.
            this.edit = edit;
            this.oldPass = oldPass;
            // The builder awaits ValidateData on a positive click and dismisses the dialog only if
            // it returns true.
            QuadatecAlertDialog.Builder diagBuilder = new QuadatecAlertDialog.Builder(context, rootLayout)
                .SetPostInputAction(ValidateData);
            // Edit mode adds only the new-password and repeat fields, so no username or security
            // keys appear in the input dictionary.
            if (edit)
            {
                diagBuilder
                .SetTitle("Change password")
                .SetMessage("Please enter the new password below").AddInputField(PASS_TAG, "new password", true)
                .AddInputField(CONF_PASS_TAG, "Repeat password", true)
                .SetMessage("Please enter a username and password below")
                .SetCancelable(false)
                .SetPositiveButton("Confirm Edit", null)
                .SetNegativeButtonText("Cancel");
            }
            else
            {
                diagBuilder
                .SetTitle("Create a new user")
                .AddInputField(DISP_NAME_TAG, "Your name", false)
                .AddInputField(USERNAME_TAG, "Username (Case sensitive)", false)
                .AddInputField(PASS_TAG, "Password", true).AddInputField(CONF_PASS_TAG, "Repeat password", true)
                .AddInputField(SEC_QUES_TAG, "Security question (for forgotten password)", false)
                .AddInputField(SEC_ANS_TAG, "Secret answer to the question above", false)
                .SetMessage("Please fill all fields below to register a new user")
                .SetCancelable(false)
                .SetPositiveButton("Register", null)
                .SetNegativeButtonText("cancel");
            }
            // QuadatecAlertDialog.Show blurs the root layout before showing the Android dialog, so
            // rootLayout must already be laid out with a nonzero size.
            diagBuilder.Create().Show();

        }
    }
}
