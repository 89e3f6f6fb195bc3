using Android.Content;
using Android.Widget;
using QuadaTec.DocTourist.Backend.CommonCode;
using System;

namespace QuadaTec.Andro.DocTourist.LayoutControllers
{
    /// <summary>
    /// creates and manages the view and model of dialog containing 2 input text fields
    /// </summary>
    class DialogTwoInputs
    {
        /// <summary>
        /// data tags
        /// </summary>
        const string DETAILS_TAG = "I", AMOUNT_TAG = "D";

        /// <summary>
        /// the context needed by the toast maker
        /// </summary>
        readonly Context context;
        /// <summary>
        /// default constructor
        /// </summary>
        /// <param name="context"></param>
        public DialogTwoInputs(Context context)
        {
            this.context = context;
        }
        /// <summary>
        /// shows the dialog
        /// </summary>
        /// <param name="title"></param>
        /// <param name="dtlsHint"></param>
        /// <param name="amountHint"></param>
        /// <param name="inputDone"></param>
        /// <param name="rootLayout"></param>
        public void Show(string title, string dtlsHint, string amountHint, Action<TwoInputsEventArgs> inputDone, LinearLayout rootLayout)
        {
            new QuadatecAlertDialog.Builder(context, rootLayout)
            .SetTitle(title).SetMessage($"Add {title}").SetCancelable(false)
            .SetNegativeButtonText("Cancel").SetPositiveButton("Add", null)
            .AddInputField(DETAILS_TAG, dtlsHint, false).AddInputField(AMOUNT_TAG, amountHint, false)
            .SetPostInputAction(async (data) =>
            {
                // Empty fields arrive as null from GetUserInputs, so both are checked for null or
                // empty.
                if (string.IsNullOrEmpty(data[DETAILS_TAG]) || string.IsNullOrEmpty(data[AMOUNT_TAG]))
                {
                    Toast.MakeText(context, "Please enter all data", ToastLength.Short).Show();
                    return false;
                }

                // Parsing uses the current culture, so "12,5" or "12.5" is accepted depending on
                // the device locale.
                double amnt;
                try
                {
                    amnt = double.Parse(data[AMOUNT_TAG]);
                }
                catch
                {
                    // Returning false leaves the dialog open for another try.
                    Toast.MakeText(context, "Please enter amount in numbers", ToastLength.Short).Show();
                    return false;
                }
                // The caller is only notified with a parsed amount; returning true then dismisses
                // the dialog.
                inputDone?.Invoke(new TwoInputsEventArgs()
                {
                    Details = data[DETAILS_TAG],
                    Amount = amnt
                });
                return true;
            })
            .Create()
            .Show();
        }
    }
}
