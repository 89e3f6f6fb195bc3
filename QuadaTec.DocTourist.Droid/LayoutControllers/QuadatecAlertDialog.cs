using Android.Support.V7.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Renderscripts;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using QuadaTec.DocTourist.Droid;
using Java.Lang;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Object = Java.Lang.Object;

namespace QuadaTec.Andro.DocTourist.LayoutControllers
{
    /// <summary>
    /// implements an ios style alertDialog
    /// it shows at the bottom of the screen and blurs the underlying layout
    /// </summary>
    public class QuadatecAlertDialog
    {
        /// <summary>
        /// creates and manages the view and model of QuadatecAlertDialog
        /// </summary>
        public class Builder
        {
            /// <summary>
            /// required for renderscript
            /// </summary>
            static RenderScript renderer;

            /// <summary>
            /// stores the padding of the root layout, then sets a 0 padding to it
            /// </summary>
            static int padTop, padBottom, padRight, padLeft;

            /// <summary>
            /// tells the showDiaog to either remove or not remove old bluer
            /// </summary>
            static bool removeBlurer;

            /// <summary>
            /// should the root layout SetHeight to WRAP_CONTENT and SetWidth to MATCH_PARENT
            /// </summary>
            bool rootAutoSize = true;

            /// <summary>
            /// indicates whether the negative button should not be shown
            /// </summary>
            bool removeNegativeButton;

            /// <summary>
            /// implements the alertDialog but with minor adjustments
            /// </summary>
            readonly QuadatecAlertDialog appleDialog;

            /// <summary>
            /// the negative button
            /// </summary>
            readonly Button btnNgtv;

            /// <summary>
            /// the positive button
            /// </summary>
            readonly Button btnPstv;

            /// <summary>
            /// the nutral button
            /// </summary>
            readonly Button btnNutral;

            /// <summary>
            /// thext view for message
            /// </summary>
            readonly TextView txtMsg;

            /// <summary>
            /// the title
            /// </summary>
            readonly TextView txtTitl;

            /// <summary>
            /// the root layout of fields
            /// </summary>
            readonly LinearLayout pnlInpts;

            /// <summary>
            /// the line between buttons
            /// </summary>
            readonly View btnsSeparator, btnSeparator2;

            /// <summary>
            /// context passed to the constructor
            /// </summary>
            readonly Context cntxt;

            /// <summary>
            /// the android allertDialogBuilder
            /// </summary>
            readonly AlertDialog.Builder theDialogBuilder;

            /// <summary>
            /// refernce to where the dialog is told to go
            /// </summary>
            readonly View rootLayout;

            /// <summary>
            /// the actions of the buttons
            /// </summary>
            Action negativeAction, postiveAction, nutralAction;

            /// <summary>
            /// invoked and awaited after retireving user inputs
            /// </summary>
            Func<Dictionary<string, string>, Task<bool>> postInputAction;

            /// <summary>
            /// input fields
            /// </summary>
            List<EditText> inputs = new List<EditText>();

            /// <summary>
            /// the blur removers of the last show, taken off before the next show adds its own
            /// </summary>
            EventHandler dismissBlurRemover, cancelBlurRemover;

            /// <summary>
            /// default constructor
            /// </summary>
            /// <param name="context"></param>
            /// <param name="rootLayout"></param>
            public Builder(Context context, View rootLayout)
            {
                cntxt = context;
                this.rootLayout = rootLayout;
                // This flag is static, so every new builder resets it.
                removeBlurer = true;
                appleDialog = new QuadatecAlertDialog();
                // One RenderScript context is created lazily and shared by all builders.
                if (renderer == null)
                {
                    renderer = RenderScript.Create(cntxt);
                }

                //views
                View view = LayoutInflater.FromContext(context).Inflate(Resource.Layout.dialog_message, null, false);

                btnNgtv = view.FindViewById<Button>(Resource.Id.btnNgtv);
                btnPstv = view.FindViewById<Button>(Resource.Id.btnPstv);
                btnNutral = view.FindViewById<Button>(Resource.Id.btnNutral);
                txtMsg = view.FindViewById<TextView>(Resource.Id.txtMsg);
                txtTitl = view.FindViewById<TextView>(Resource.Id.txtTitle);
                pnlInpts = view.FindViewById<LinearLayout>(Resource.Id.pnlInput);
                btnsSeparator = view.FindViewById<View>(Resource.Id.btnsSeparator);
                btnSeparator2 = view.FindViewById<View>(Resource.Id.btnSeparator2);

                btnNgtv.Click += BtnNgtv_Click;
                btnPstv.Click += BtnPstv_Click;
                btnNutral.Click += BtnNutral_Click;

                //placing the dialogue at the bottom and setting window background after window loads
                txtTitl.Post(() =>
                {
                    // Posted because the dialog window exists only after Create, and this runs
                    // once the view is laid out.
                    appleDialog._theDialog.Window.SetGravity(GravityFlags.Bottom);
                    // The 20-pixel bottom inset lifts the dialog slightly above the screen edge.
                    appleDialog._theDialog.Window.SetBackgroundDrawable(new InsetDrawable(new ColorDrawable(Color.Transparent), 0, 0, 0, 20));
                });

                theDialogBuilder
                    = new AlertDialog
                    .Builder(context)
                    .SetView(view);
            }

            /// <summary>
            /// plays when nutral button clicked
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="e"></param>
            private void BtnNutral_Click(object sender, System.EventArgs e)
            {
                nutralAction?.Invoke();
                appleDialog?._theDialog.Dismiss();
            }

            /// <summary>
            /// plays when positive button clicked
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="e"></param>
            private async void BtnPstv_Click(object sender, System.EventArgs e)
            {
                // With a post-input action, the dialog closes only when it returns true; without
                // one it always closes.
                if (postInputAction != null)
                {
                    if (await postInputAction(GetUserInputs()))
                    {
                        appleDialog?._theDialog.Dismiss();
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    appleDialog?._theDialog.Dismiss();
                }
                // The positive action runs only once the dialog closes.
                postiveAction?.Invoke();
            }

            /// <summary>
            /// plays when negative button clicked
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="e"></param>
            private void BtnNgtv_Click(object sender, System.EventArgs e)
            {
                negativeAction?.Invoke();
                appleDialog?._theDialog.Dismiss();
            }

            /// <summary>
            /// clears window background of allertDialog
            /// </summary>
            /// <param name="dialog"></param>
            void ClearWindowBackground(AlertDialog dialog)
            {
                dialog.Window.SetBackgroundDrawable(new ColorDrawable(Color.Transparent));
            }

            /// <summary>
            /// sets the autoSizing of the rootLayout
            /// </summary>
            /// <param name="rootAutoSize"></param>
            /// <returns></returns>
            public Builder SetRootAutoSize(bool rootAutoSize)
            {
                this.rootAutoSize = rootAutoSize;
                return this;
            }

            /// <summary>
            /// sets title
            /// </summary>
            /// <param name="title"></param>
            /// <returns></returns>
            public Builder SetTitle(string title)
            {
                txtTitl.Text = title;
                return this;
            }

            /// <summary>
            /// sets cancelable
            /// </summary>
            /// <param name="cancelable"></param>
            /// <returns></returns>
            public Builder SetCancelable(bool cancelable)
            {
                theDialogBuilder.SetCancelable(cancelable);
                return this;
            }

            /// <summary>
            /// sets negative button
            /// </summary>
            /// <param name="text"></param>
            /// <param name="action"></param>
            /// <returns></returns>
            public Builder SetNegativeButton(string text, Action action)
            {
                btnNgtv.Text = text;
                negativeAction = action;
                return this;
            }

            /// <summary>
            /// sets positive button
            /// </summary>
            /// <param name="text"></param>
            /// <param name="action"></param>
            /// <returns></returns>
            public Builder SetPositiveButton(string text, Action action)
            {
                btnPstv.Text = text;
                postiveAction = action;
                return this;
            }

            /// <summary>
            /// sets message
            /// </summary>
            /// <param name="message"></param>
            /// <returns></returns>
            public Builder SetMessage(string message)
            {
                txtMsg.Text = message;
                return this;
            }

            /// <summary>
            /// sets negativeButton to text only
            /// </summary>
            /// <param name="text"></param>
            /// <returns></returns>
            public Builder SetNegativeButtonText(string text)
            {
                btnNgtv.Text = text;
                return this;
            }

            /// <summary>
            /// sets nutral button
            /// </summary>
            /// <param name="text"></param>
            /// <param name="toDo"></param>
            /// <returns></returns>
            public Builder SetNutralButton(string text, Action toDo)
            {
                btnNutral.Text = text;
                nutralAction = toDo;
                btnNutral.Visibility = btnSeparator2.Visibility = ViewStates.Visible;
                return this;
            }

            /// <summary>
            /// indicates that the negative button should not be shown
            /// </summary>
            /// <param name="removeNegativeButton"></param>
            /// <returns></returns>
            public Builder RemoveNegativeButton(bool removeNegativeButton)
            {
                this.removeNegativeButton = removeNegativeButton;
                return this;
            }

            /// <summary>
            /// adds input field to pnlinputs
            /// </summary>
            /// <param name="tag"></param>
            /// <param name="hint"></param>
            /// <param name="password"></param>
            /// <returns></returns>
            public Builder AddInputField(string tag, string hint, bool password)
            {
                // Tag is the key under which GetUserInputs returns this field's text, so tags must
                // be unique per dialog or Dictionary.Add throws.
                EditText editText = new EditText(cntxt) { LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent), Tag = tag, Hint = hint, Typeface = Typeface.CreateFromAsset(cntxt.Assets, "regular.ttf") };
                editText.SetBackgroundResource(Resource.Drawable.gradient_border);
                if (password)
                {
                    // Password fields mask input; other fields allow multiple lines.
                    editText.InputType = InputTypes.ClassText | InputTypes.TextVariationPassword;
                }
                else
                {
                    editText.InputType = InputTypes.ClassText | InputTypes.TextFlagImeMultiLine;
                }
                pnlInpts.AddView(editText);
                inputs.Add(editText);
                return this;
            }

            /// <summary>
            /// sets post input action
            /// </summary>
            /// <param name="postInputAction"></param>
            /// <returns></returns>
            public Builder SetPostInputAction(Func<Dictionary<string, string>, Task<bool>> postInputAction)
            {
                this.postInputAction = postInputAction;
                return this;
            }

            /// <summary>
            /// returns user inputs
            /// </summary>
            /// <returns></returns>
            Dictionary<string, string> GetUserInputs()
            {
                Dictionary<string, string> data = new Dictionary<string, string>();
                foreach (var input in inputs)
                {
                    // Empty text is stored as null so callers test with IsNullOrEmpty.
                    data.Add(input.Tag.ToString(), string.IsNullOrEmpty(input.Text) ? null : input.Text);
                }
                return data;
            }

            /// <summary>
            /// creates, empties and positioned the allertDialog
            /// </summary>
            /// <returns></returns>
            public QuadatecAlertDialog Create()
            {

                //if postiveAction!=null then the dialog requires a preparation
                if (postiveAction != null || postInputAction != null)
                {
                    //if removeNegativeButton=true, then add the two new properties, the rest is defult
                    //no negative button
                    if (removeNegativeButton)
                    {
                        // Without a negative button the positive button takes the full width with
                        // top-corner styling.
                        btnPstv.Visibility = ViewStates.Visible;
                        btnNgtv.Visibility = btnsSeparator.Visibility = ViewStates.Gone;

                        btnPstv.SetBackgroundResource(Resource.Drawable.top_border_corners);
                    }
                    else
                    {
                        // Both buttons shown, each with the matching bottom corner background.
                        btnPstv.Visibility = btnsSeparator.Visibility = ViewStates.Visible;
                        btnPstv.SetBackgroundResource(Resource.Drawable.bottom_right_corner);
                        btnNgtv.SetBackgroundResource(Resource.Drawable.bottom_left_corner);
                    }
                    if (removeNegativeButton)
                    {
                        btnNgtv.SetBackgroundResource(Resource.Drawable.bottom_left_corner);
                    }
                }

                // The Android dialog exists only after this, so the Post callback in the
                // constructor relies on Create being called before layout.
                appleDialog._theDialog = theDialogBuilder.Create();
                // Transparent window so only the custom layout's rounded shape is visible.
                ClearWindowBackground(appleDialog._theDialog);
                appleDialog.blurAction = BlurTheUnderlying;
                return appleDialog;
            }

            /// <summary>
            /// blurs the underlying
            /// </summary>
            void BlurTheUnderlying()
            {
                // A tagged image already present means another dialog has blurred this root; a
                // second blur is not stacked.
                var img = rootLayout.FindViewWithTag("blurer") as ImageView;
                if (img == null)
                {
                    //do not put this before checking if img==null
                    if (!rootAutoSize)
                    {
                        //turn auto resize off
                        rootLayout.LayoutParameters.Height = rootLayout.Height;
                        // Freezing the size before drawing keeps the layout from resizing when the
                        // padding is removed and the image is added.
                        rootLayout.LayoutParameters.Width = rootLayout.Width;
                    }

                    // Throws if the root has zero width or height, since a bitmap needs positive
                    // size.
                    Bitmap originalView = Bitmap.CreateBitmap(rootLayout.Width, rootLayout.Height, Bitmap.Config.Argb8888);
                    rootLayout.Draw(new Canvas(originalView));
                    //renderer for blurring
                    Allocation input = Allocation.CreateFromBitmap(renderer, originalView);
                    Allocation output = Allocation.CreateTyped(renderer, input.Type);
                    ScriptIntrinsicBlur scriptIntrinsic = ScriptIntrinsicBlur.Create(renderer, Element.U8_4(renderer));
                    // 25 is the largest radius ScriptIntrinsicBlur accepts.
                    scriptIntrinsic.SetRadius(25);
                    scriptIntrinsic.SetInput(input);
                    scriptIntrinsic.ForEach(output);
                    output.CopyTo(originalView);
                    input.Destroy();
                    output.Destroy();
                    scriptIntrinsic.Destroy();

                    //edit originalView style
                    img = new ImageView(cntxt) { LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent), Tag = "blurer" };
                    img.SetScaleType(ImageView.ScaleType.Matrix);
                    img.SetImageBitmap(originalView);

                    // Padding is saved into static fields so the dismiss handler can restore it;
                    // the image then fills the whole root.
                    padTop = rootLayout.PaddingTop;
                    padRight = rootLayout.PaddingRight;
                    padBottom = rootLayout.PaddingBottom;
                    padLeft = rootLayout.PaddingLeft;
                    rootLayout.SetPadding(0, 0, 0, 0);

                    //add as a child of rootview
                    (rootLayout as ViewGroup).AddView(img, 0);
                }
                else
                {
                    // The nested dialog must not remove the outer dialog's blur, so the next
                    // dismiss or cancel only resets the flag.
                    removeBlurer = false;
                }

                //remove the underlyer blur
                appleDialog._theDialog.DismissEvent -= dismissBlurRemover;
                appleDialog._theDialog.DismissEvent += dismissBlurRemover = (c, d) =>
                {
                // Dismiss and cancel both run this cleanup; the first to run with the flag set
                // removes the image and restores padding.
                if (removeBlurer)
                    {
                        (rootLayout as ViewGroup).RemoveView(img);
                        rootLayout.SetPadding(padLeft, padTop, padRight, padBottom);
                        // Restores wrap-content height and match-parent width, not the size the
                        // layout had before.
                        if (!rootAutoSize)
                        {
                            //return auto size on
                            rootLayout.LayoutParameters.Height = ViewGroup.LayoutParams.WrapContent;
                            rootLayout.LayoutParameters.Width = ViewGroup.LayoutParams.MatchParent;
                        }
                    }
                    else
                    {
                        //one shot
                        removeBlurer = true;
                    }
                };

                //remove the underlyer blur
                appleDialog._theDialog.CancelEvent -= cancelBlurRemover;
                appleDialog._theDialog.CancelEvent += cancelBlurRemover = (c, d) =>
                {
                    // Same cleanup as on dismiss, for when the dialog is cancelled; the dismiss that
                    // follows a cancel resets the one-shot flag.
                    if (removeBlurer)
                    {
                        (rootLayout as ViewGroup).RemoveView(img);
                        rootLayout.SetPadding(padLeft, padTop, padRight, padBottom);
                        if (!rootAutoSize)
                        {
                            //return auto size on
                            rootLayout.LayoutParameters.Height = ViewGroup.LayoutParams.WrapContent;
                            rootLayout.LayoutParameters.Width = ViewGroup.LayoutParams.MatchParent;
                        }
                    }
                };
            }
        }

        /// <summary>
        /// runs the inner blur function in the builder instance
        /// </summary>
        Action blurAction;

        /// <summary>
        /// shows underluing
        /// </summary>
        public void Show()
        {
            // The blur must be drawn before showing so the snapshot does not include the dialog.
            blurAction();
            _theDialog.Show();
        }

        /// <summary>
        /// reference to the android alertDialog
        /// </summary>
        AlertDialog _theDialog;

        /// <summary>
        /// forces the constructor to be private
        /// </summary>
        private QuadatecAlertDialog() { }
    }
}
