/*
 * An Android screen that shows one drop, chosen by the int "index" extra of its Intent, from the
 * cached list Engine.Worker.Data.Drops. From it the user can add cases, deductions, other
 * payments, received payments and break days, open their detail lists, finish or reactivate the
 * drop, or delete it. OnCreate sets the layout and calls MakeTheScene, which binds the views,
 * wires the click handlers and then calls PopulateFields. Each add, finish and reactivate path
 * sends its change through Engine.Worker.Connector and then calls PopulateFields again to redraw;
 * delete closes the screen instead. The fields indx and theDrop are the shared state: indx keys
 * both the cache lookups and the connector calls, and theDrop holds whatever PopulateFields last
 * loaded.
 */
using Android.App;
using Android.OS;
using Android.Widget;
using Android.Support.V7.App;
using QuadaTec.DocTourist.Backend.DataAccess;
using System.Linq;
using QuadaTec.DocTourist.Backend.CommonCode;
using System;
using System.Threading.Tasks;

namespace QuadaTec.Andro.DocTourist.LayoutControllers
{
    /// <summary>
    /// The Activity attribute lets Android start this class; the caller must supply the "index"
    /// extra that MakeTheScene reads.
    /// </summary>
    [Activity]
    class CntrlDropViewer: AppCompatActivity
    {
        /// <summary>
        /// Views are looked up once in MakeTheScene and kept for the life of the activity; each is
        /// named after its resource ID.
        /// </summary>
        TextView txtFacilty;
        TextView txtStartDate;
        TextView txtEndDate;
        TextView txtFxd;
        TextView txtDays;
        TextView txtTtlFxd;
        TextView txtCssNum;
        TextView txtCssRate;
        TextView txtCssIncome;
        TextView txtTtlPymnts;
        TextView txtTtlDues;
        TextView txtTtlCtOfs;
        TextView txtTtlPaid;
        TextView txtTtlCuts;
        TextView txtRmnng;
        TextView txtBrkDys;
        TextView txtPrft;
        Button btnFnshDrp;
        Button btnDltDrp;
        ImageButton btnAdCase;
        ImageButton btnCasesDtls;
        ImageButton btnAdCtOf;
        ImageButton btnCtOfsDtls;
        ImageButton btnAdPymnt;
        ImageButton btnPymntDtls;
        ImageButton btnAdPaid;
        ImageButton btnPaidsDtls;
        ImageButton btnAdBrkDys;
        ImageButton btnBrkDysDtls;
        LinearLayout rootLayout;

        /// <summary>
        /// Position of the drop in Engine.Worker.Data.Drops, or -1 when the extra is absent; it is
        /// passed unchanged to every Drops lookup and connector call.
        /// </summary>
        int indx;
        /// <summary>
        /// Set by PopulateFields, first to the cached entry and, with an online connector, then to
        /// the object GetDropDetails returns, so it may not be the same instance as Drops[indx].
        /// </summary>
        DropUnit theDrop;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.DropViewer);

            // The layout must be set before MakeTheScene, because every FindViewById there
            // resolves against it.
            MakeTheScene();
        }

        private void MakeTheScene()
        {
            indx = Intent.GetIntExtra("index", -1);

            txtFacilty = FindViewById<TextView>(Resource.Id.txtFacilty);
            txtStartDate = FindViewById<TextView>(Resource.Id.txtStartDate);
            txtEndDate = FindViewById<TextView>(Resource.Id.txtEndDate);
            txtFxd = FindViewById<TextView>(Resource.Id.txtFxd);
            txtTtlFxd = FindViewById<TextView>(Resource.Id.txtTtlFxd);
            txtDays = FindViewById<TextView>(Resource.Id.txtDays);
            txtCssNum = FindViewById<TextView>(Resource.Id.txtCssNum);
            txtCssRate = FindViewById<TextView>(Resource.Id.txtCssRate);
            txtCssIncome = FindViewById<TextView>(Resource.Id.txtCssIncome);
            txtTtlPymnts = FindViewById<TextView>(Resource.Id.txtTtlPymnts);
            txtTtlCtOfs = FindViewById<TextView>(Resource.Id.txtTtlCtOfs);
            txtTtlDues = FindViewById<TextView>(Resource.Id.txtTtlDues);
            txtTtlPaid = FindViewById<TextView>(Resource.Id.txtTtlPaid);
            txtTtlCuts = FindViewById<TextView>(Resource.Id.txtTtlCuts);
            txtRmnng = FindViewById<TextView>(Resource.Id.txtRmnng);
            txtBrkDys = FindViewById<TextView>(Resource.Id.txtBrkDys);
            txtPrft = FindViewById<TextView>(Resource.Id.txtPrft);

            btnAdCase = FindViewById<ImageButton>(Resource.Id.btnAdCase);
            btnCasesDtls = FindViewById<ImageButton>(Resource.Id.btnCasesDtls);
            btnAdCtOf = FindViewById<ImageButton>(Resource.Id.btnAdCtOf);
            btnCtOfsDtls = FindViewById<ImageButton>(Resource.Id.btnCtOfsDtls);
            btnAdPymnt = FindViewById<ImageButton>(Resource.Id.btnAdPymnt);
            btnPymntDtls = FindViewById<ImageButton>(Resource.Id.btnPymntDtls);
            btnAdPaid = FindViewById<ImageButton>(Resource.Id.btnAdPaid);
            btnPaidsDtls = FindViewById<ImageButton>(Resource.Id.btnPaidsDtls);
            btnAdBrkDys = FindViewById<ImageButton>(Resource.Id.btnAdBrkDys);
            btnBrkDysDtls = FindViewById<ImageButton>(Resource.Id.btnBrkDysDtls);

            btnFnshDrp = FindViewById<Button>(Resource.Id.btnFnshDrp);
            btnDltDrp = FindViewById<Button>(Resource.Id.btnDltDrp);

            rootLayout = FindViewById<LinearLayout>(Resource.Id.rootLayout);
            // RootLayout is set on the DialogAbout class itself, so after this line it refers to
            // this activity's root view.
            DialogAbout.RootLayout = rootLayout;

            btnAdCase.Click += BtnAdCase_Click;
            btnAdPymnt.Click += BtnAdPymnt_Click;
            btnAdCtOf.Click += BtnAdCtOf_Click;
            btnAdPaid.Click += BtnAdPaid_Click;
            btnAdBrkDys.Click += BtnAdBrkDys_Click;
            btnCtOfsDtls.Click += BtnCtOfsDtls_Click;
            btnPaidsDtls.Click += BtnPaidsDtls_Click;
            btnPymntDtls.Click += BtnPymntDtls_Click;
            btnCasesDtls.Click += BtnCasesDtls_Click;
            btnBrkDysDtls.Click += BtnBrkDysDtls_Click;

            btnFnshDrp.Click += BtnFnshDrp_Click;
            btnDltDrp.Click += BtnDltDrp_Click;

            // Runs last because it writes to every view bound above and reads indx.
            PopulateFields();
        }

        /// <summary>
        /// Asks for confirmation in a dialog that cannot be dismissed by tapping outside it. On
        /// Delete it awaits DeleteDrop(indx) and calls Finish to close the screen. On failure it
        /// hides the loading dialog, shows the message as a toast, and leaves the screen open.
        /// </summary>
        private void BtnDltDrp_Click(object sender, EventArgs e)
        {
            new QuadatecAlertDialog
                .Builder(this, rootLayout)
                .SetTitle("Delete Drop")
                .SetMessage("Are you sure ?\nChanges cannot be undone!")
                .SetCancelable(false)
                .SetNegativeButtonText("Cancel")
                .SetPositiveButton("Delete", async () =>
                {
                    LoadingDialog ld = LoadingDialog.Show(this, "Deleting drop...");
                    try
                    {
                        await Engine.Worker.Connector.DeleteDrop(indx);
                        ld.Dismiss();
                        Finish();
                    }
                    catch (Exception x)
                    {
                        ld.Dismiss();
                        ShowError(x);
                    }
                })
                .Create()
                .Show();
        }

        /// <summary>
        /// Branches on the cached entry's Active flag rather than on theDrop. An active drop first
        /// asks for an end date in a picker seeded with the start date, and only the chosen date is
        /// sent to FinishDrop. An inactive drop is reactivated at once, with no picker or
        /// confirmation. Both branches redraw on success.
        /// </summary>
        private async void BtnFnshDrp_Click(object sender, EventArgs e)
        {
            if (Engine.Worker.Data.Drops[indx].Active)
            {
                new DialogDatePicker(this, Engine.Worker.Data.Drops[indx].StartDate)
                .Show(async (endDate) =>
                {
                    LoadingDialog ldngDlg = LoadingDialog.Show(this, "Deactivating drop...");
                    try
                    {
                        await Engine.Worker.Connector.FinishDrop(indx, endDate);
                        ldngDlg.Dismiss();
                        PopulateFields();
                    }
                    catch (Exception x)
                    {
                        ldngDlg.Dismiss();
                        ShowError(x);
                    }
                });
            }
            else
            {
                LoadingDialog ldngDlg = LoadingDialog.Show(this, "Reactivating drop...");
                try
                {
                    await Engine.Worker.Connector.ReactivateDrop(indx);
                    ldngDlg.Dismiss();
                    PopulateFields();
                }
                catch (Exception x)
                {
                    ldngDlg.Dismiss();
                    ShowError(x);
                }
            }
        }

        /// <summary>
        /// Only the add buttons for break days, other payments, deductions and cases follow Active.
        /// The received-payment add button and all detail buttons stay usable on a finished drop.
        /// </summary>
        private void CheckDropActivity()
        {
            btnAdBrkDys.Enabled = btnAdPymnt.Enabled = btnAdCtOf.Enabled = btnAdCase.Enabled = theDrop.Active;
            // The same button serves both actions; BtnFnshDrp_Click picks the action from the
            // Active flag, not from this text.
            btnFnshDrp.Text = theDrop.Active ? "Finish Drop" : "Reactivate Drop";
        }

        /// <summary>
        /// An empty case list gives a toast instead of an empty dialog. The callback redraws the
        /// screen after the cases dialog changes something.
        /// </summary>
        private void BtnCasesDtls_Click(object sender, EventArgs e)
        {
            if (theDrop.Cases.Count < 1)
            {
                Toast.MakeText(this, "There are no cases", ToastLength.Long).Show();
                return;
            }
            DialogCasesViewer.Show(this, indx, theDrop.Cases, () => PopulateFields());
        }

        private void BtnPymntDtls_Click(object sender, EventArgs e)
        {
            ShowSomeDetails("Payments", theDrop.OtherPayments);
        }

        private void BtnPaidsDtls_Click(object sender, EventArgs e)
        {
            ShowSomeDetails("Received Payments", theDrop.Paid);
        }

        private void BtnCtOfsDtls_Click(object sender, EventArgs e)
        {
            ShowSomeDetails("Deductions", theDrop.CutOffs);
        }

        private void BtnBrkDysDtls_Click(object sender, EventArgs e)
        {
            ShowSomeDetails("Break Days", theDrop.BreakDays);
        }

        /// <summary>
        /// The title is reused for the empty message, for example "Break Days" gives "There are no
        /// break days". The callback redraws after the list dialog reports a change.
        /// </summary>
        private void ShowSomeDetails(string title, System.Collections.Generic.Dictionary<string, double> data)
        {
            if (data.Count < 1)
            {
                Toast.MakeText(this, "There are no " + title.ToLower(), ToastLength.Long).Show();
                return;
            }
            DialogTwoLinesList.Show(this, title, data, indx, () => PopulateFields());
        }

        /// <summary>
        /// The entered amount is cast to int, so a fraction is dropped, for example 12.9 is sent as
        /// 12. The connector call runs inside Task.Run, so its continuation is not on the UI
        /// thread; PopulateFields and ShowError both marshal back through RunOnUiThread. The inner
        /// catch handles connector errors, and the outer catch only dismisses the loading dialog.
        /// </summary>
        private void BtnAdPaid_Click(object sender, EventArgs args)
        {
            new DialogTwoInputs(this)
                .Show("Recieved Payment", "Recieved payment details", "Recieved payment value", async (TwoInputsEventArgs e) =>
                {
                    LoadingDialog ldngDlg = LoadingDialog.Show(this, "Adding...");
                    try
                    {
                        await Task.Run(async () =>
                        {
                            try
                            {
                                await Engine.Worker.Connector.AddDropFinancial(indx, e.Details, (int)e.Amount, FinancialTypes.PAID);
                                ldngDlg.Dismiss();
                                PopulateFields();
                            } 
                            catch(Exception x)
                            {
                                ldngDlg.Dismiss();
                                ShowError(x);
                            }
                        });
                    }
                    catch
                    {
                        ldngDlg.Dismiss();
                    }
                }, rootLayout);
        }

        /// <summary>
        /// Same flow as BtnAdPaid_Click, but the entry is stored as FinancialTypes.CUT_OFFS, with
        /// the amount truncated to int.
        /// </summary>
        private void BtnAdCtOf_Click(object sender, EventArgs args)
        {
            new DialogTwoInputs(this)
                .Show("Deduction", "Deduction reason", "Deduction value", async (TwoInputsEventArgs e) =>
                {
                    LoadingDialog ldngDlg = LoadingDialog.Show(this, "Adding...");
                    try
                    {
                        await Task.Run(async () =>
                        {
                            try
                            {
                                await Engine.Worker.Connector.AddDropFinancial(indx, e.Details, (int)e.Amount, FinancialTypes.CUT_OFFS);
                                ldngDlg.Dismiss();
                                PopulateFields();
                            }
                            catch (Exception x)
                            {
                                ldngDlg.Dismiss();
                                ShowError(x);
                            }
                        });
                    }
                    catch
                    {
                        ldngDlg.Dismiss();
                    }
                }, rootLayout);
        }

        /// <summary>
        /// Same flow as BtnAdPaid_Click, but stored as FinancialTypes.OTHER_PAYMENTS, which the
        /// screen totals as other payments.
        /// </summary>
        private void BtnAdPymnt_Click(object sender, EventArgs args)
        {
            new DialogTwoInputs(this)
                .Show("Other Dues", "Payment Details", "Payment Value", async (TwoInputsEventArgs e) =>
                {
                    LoadingDialog ldngDlg = LoadingDialog.Show(this, "Adding...");
                    try
                    {
                        await Task.Run(async () =>
                        {
                            try
                            {
                                await Engine.Worker.Connector.AddDropFinancial(indx, e.Details, (int)e.Amount, FinancialTypes.OTHER_PAYMENTS);
                                ldngDlg.Dismiss();
                                PopulateFields();
                            }
                            catch (Exception x)
                            {
                                ldngDlg.Dismiss();
                                ShowError(x);
                            }
                        });
                    }
                    catch
                    {
                        ldngDlg.Dismiss();
                    }
                }, rootLayout);
        }

        /// <summary>
        /// Break days go through the same financial call; the "amount" here is a count of days,
        /// stored as FinancialTypes.BREAK_DAYS and truncated to int.
        /// </summary>
        private void BtnAdBrkDys_Click(object sender, EventArgs args)
        {
            new DialogTwoInputs(this)
                .Show("Break Days", "Description", "Days count", async (TwoInputsEventArgs e) =>
                {
                    LoadingDialog ldngDlg = LoadingDialog.Show(this, "Adding...");
                    try
                    {
                        await Task.Run(async () =>
                        {
                            try
                            {
                                await Engine.Worker.Connector.AddDropFinancial(indx, e.Details, (int)e.Amount, FinancialTypes.BREAK_DAYS);
                                ldngDlg.Dismiss();
                                PopulateFields();
                            }
                            catch (Exception x)
                            {
                                ldngDlg.Dismiss();
                                ShowError(x);
                            }
                        });
                    }
                    catch
                    {
                        ldngDlg.Dismiss();
                    }
                }, rootLayout);
        }

        /// <summary>
        /// DialogAddCase receives indx so it can attach the case to this drop; its callback redraws
        /// on the UI thread.
        /// </summary>
        private void BtnAdCase_Click(object sender, EventArgs e)
        {
            new DialogAddCase(this, indx)
                .Show(() =>
                {
                    RunOnUiThread(() =>
                    {
                        PopulateFields();
                    });
                });
        }

        /// <summary>
        /// Redraws the whole screen inside RunOnUiThread, so any thread can call it. Date fields
        /// and the active state come from the cache first. With an OnlineConnector, the drop is
        /// then replaced by fresh server details, and the remaining fields use those.
        /// </summary>
        private void PopulateFields()
        {
            RunOnUiThread(async () =>
            {
                theDrop = Engine.Worker.Data.Drops[indx];

                // A finished drop gets " (Finished)" after the facility name.
                txtFacilty.Text = theDrop.Facility + (theDrop.Active ? "" : " (Finished)");
                txtStartDate.Text = theDrop.StartDate.ToString("dd/MM/yyyy\ndddd");
                // While the drop is active, the end date shown is today.
                txtEndDate.Text = (theDrop.Active ? DateTime.Now : theDrop.EndDate).ToString("dd/MM/yyyy\ndddd");
                txtFxd.Text = theDrop.Fixed.ToString();
                CheckDropActivity();
                // Only an OnlineConnector fetches details; otherwise the cached drop is used as
                // is.
                if (Engine.Worker.Connector is OnlineConnector onlnCnctr)
                {
                    LoadingDialog ld = LoadingDialog.Show(this, "Fetching data...");
                    try
                    {
                        theDrop = await onlnCnctr.GetDropDetails(theDrop.ID);

                        // Only these five totals are copied back into the cache; the rest of the
                        // fetched object lives only in theDrop.
                        Engine.Worker.Data.Drops[indx].TotalBreakDays = theDrop.TotalBreakDays;
                        Engine.Worker.Data.Drops[indx].TotalCases = theDrop.TotalCases;
                        Engine.Worker.Data.Drops[indx].TotalFines = theDrop.TotalFines;
                        Engine.Worker.Data.Drops[indx].TotalOtherPayments = theDrop.TotalOtherPayments;
                        Engine.Worker.Data.Drops[indx].TotalPaid = theDrop.TotalPaid;
                        ld.Dismiss();
                    }
                    catch (Exception x)
                    {
                        ld.Dismiss();
                        ShowError(x);
                    }
                }
                // Counts the days inclusively from start to today, or to the end date, then
                // subtracts break days. For a start of 1 March and an end of 10 March: 9 days
                // apart, plus 1 is 10, minus 2 break days gives 8.
                txtDays.Text = (Math.Ceiling(((theDrop.Active? DateTime.Now.Date:theDrop.EndDate.Date) - theDrop.StartDate.Date).TotalDays + 1) - theDrop.TotalBreakDays).ToString();
                // The count of cases and the income from them come from the Cases list itself. The
                // next field shows the stored TotalCases.
                txtCssNum.Text = theDrop.Cases.Count.ToString();
                txtCssIncome.Text = theDrop.Cases.Sum(c => c.Payment).ToString();
                txtCssRate.Text = theDrop.TotalCases.ToString();
                // Other payments are summed from their dictionary values, while deductions and
                // received payments use the stored totals.
                txtTtlPymnts.Text = theDrop.OtherPayments.Sum(p => p.Value).ToString();
                txtTtlCtOfs.Text = theDrop.TotalFines.ToString();
                txtTtlPaid.Text = theDrop.TotalPaid.ToString();
                txtTtlCuts.Text = "Total Cuts = " + theDrop.TotalCuts;
                txtTtlDues.Text = "Total Dues = " + theDrop.TotalDues;
                // Remaining is computed up to today while active, otherwise up to the end date.
                txtRmnng.Text = theDrop.TotalRemainingUntil(theDrop.Active ? DateTime.Now : theDrop.EndDate).ToString();
                // Reads the day count back from txtDays, so it must run after that field is set. A
                // Fixed of 100 and 8 days gives 800.
                txtTtlFxd.Text = (theDrop.Fixed * Double.Parse(txtDays.Text)).ToString();
                txtBrkDys.Text = theDrop.TotalBreakDays.ToString();
                txtPrft.Text = theDrop.Profit.ToString();
            });
        }

        /// <summary>
        /// Marshals to the UI thread so the Task.Run bodies can call it directly.
        /// </summary>
        private void ShowError(Exception x)
        {
            RunOnUiThread(() => Toast.MakeText(this, x.Message, ToastLength.Long).Show());
        }
    }
}
