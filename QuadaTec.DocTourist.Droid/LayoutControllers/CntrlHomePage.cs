/*
 * The home screen shown after login: it greets the current user, lists the stored drops and wires
 * buttons for adding a drop, changing the password, clearing data, backing up, importing, moving
 * local data online and logging out. OnCreate inflates the layout and MakeTheScene binds the views
 * and handlers once. OnResume installs a fresh list adapter each time the screen comes back to the
 * top. Most actions collect input through QuadatecAlertDialog builders or DialogAuthentication,
 * then pass an async Engine.Worker.Connector call to RunTheTask. RunTheTask shows a loading
 * dialog, awaits the call, and either refreshes the list or shows the error as a toast.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V7.App;
using Android.Views;
using Android.Widget;
using QuadaTec.DocTourist.Backend.CommonCode;
using QuadaTec.DocTourist.Backend.DataAccess;

namespace QuadaTec.Andro.DocTourist.LayoutControllers
{
    /// <summary>
    /// The attribute registers the class as an Android activity with no MainLauncher flag, so it
    /// opens only through an explicit intent.
    /// </summary>
    [Activity]
    class CntrlHomePage : AppCompatActivity
    {
        #region Properties

        /// <summary>
        /// fields map tags
        /// </summary>
        const string FACILITY_TAG = "FAC", FIXED_TAG = "FXD", RATES_TAG = "RTS", PATH_TAG = "PTH", USERNAME_TAG = "U", PASS_TAG = "P";

        /// <summary>
        /// Parent view that every custom dialog on this screen is attached to; OnResume also hands
        /// it to DialogAbout.RootLayout.
        /// </summary>
        LinearLayout rootLayout;
        TextView txtName;
        /// <summary>
        /// Its adapter is replaced in every OnResume, and RunTheTask casts it back to
        /// CntrlCardTwoLinesList, so it must always hold that adapter type.
        /// </summary>
        ListView lstDrops;
        Button btnAddDrop, btnChangePass, btnClearData, btnBackup, btnImport, btnMoveOnline, btnAbout, btnLogout;

        #endregion

        #region Overrides

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // MakeTheScene has to run after this call, because FindViewById only searches the
            // layout that has already been inflated.
            SetContentView(Resource.Layout.home_page);

            MakeTheScene();
        }

        protected override void OnResume()
        {
            base.OnResume();

            // Back from a drop, this screen is on top again: its dialogs go over it and the list
            // is read anew.
            DialogAbout.RootLayout = rootLayout;
            // The adapter gets a function over Engine.Worker.Data.Drops rather than a fixed list.
            // Remaining is counted up to now for an active drop and up to its EndDate for a
            // finished one, whose name also gets " (Finished)".
            lstDrops.Adapter = new CntrlCardTwoLinesList(this, () => Engine.Worker.Data.Drops
                .Select(d => new[] { d.Facility + (d.Active ? "" : " (Finished)"),
                    $"{d.StartDate:dd/MM/yyyy}  Remaining: {d.TotalRemainingUntil(d.Active ? DateTime.Now : d.EndDate)}" }).ToList());
        }

        #endregion

        #region UI

        private void MakeTheScene()
        {
            rootLayout = FindViewById<LinearLayout>(Resource.Id.rootLayout);
            txtName = FindViewById<TextView>(Resource.Id.txtName);
            lstDrops = FindViewById<ListView>(Resource.Id.lstDrops);
            btnAddDrop = FindViewById<Button>(Resource.Id.btnAddDrop);
            btnChangePass = FindViewById<Button>(Resource.Id.btnChangePass);
            btnClearData = FindViewById<Button>(Resource.Id.btnClearData);
            btnBackup = FindViewById<Button>(Resource.Id.btnBackup);
            btnImport = FindViewById<Button>(Resource.Id.btnImport);
            btnMoveOnline = FindViewById<Button>(Resource.Id.btnMoveOnline);
            btnAbout = FindViewById<Button>(Resource.Id.btnAbout);
            btnLogout = FindViewById<Button>(Resource.Id.btnLogout);

            // Decides which stored user record the welcome name is taken from.
            var online = Engine.Worker.Metadata.Platform == Platform.ONLINE;
            txtName.Text = "Welcome " + (online ? Engine.Worker.Metadata.OnlineUser : Engine.Worker.Metadata.OfflineUser).DisplayName;
            // Only a local account's data can be moved to an online account.
            btnMoveOnline.Visibility = online ? ViewStates.Gone : ViewStates.Visible;

            // The row position is sent as "index"; rows are built from Drops in order, so it
            // equals the drop's index in Engine.Worker.Data.Drops.
            lstDrops.ItemClick += (s, e) => StartActivity(new Intent(this, typeof(CntrlDropViewer)).PutExtra("index", e.Position));
            btnAddDrop.Click += BtnAddDrop_Click;
            // The current password is asked first, and only then is DialogSignUp opened with that
            // password and true.
            btnChangePass.Click += (s, e) => new DialogAuthentication(this, rootLayout).Show("Change password", password =>
                new DialogSignUp(this, rootLayout).Show(() => Toast.MakeText(this, "Password changed successfully", ToastLength.Long).Show(), true, password));
            // The password entered is passed straight to ClearData; RunTheTask refreshes the list
            // afterwards.
            btnClearData.Click += (s, e) => new DialogAuthentication(this, rootLayout).Show("Clear all data", password =>
                RunTheTask("Clearing data...", "Data cleared", () => Engine.Worker.Connector.ClearData(password)));
            btnBackup.Click += BtnBackup_Click;
            btnImport.Click += (s, e) => AskThePath("Import", ImportData);
            btnMoveOnline.Click += BtnMoveOnline_Click;
            btnAbout.Click += (s, e) => LoginScreenScene.DialogAbout.Show();
            btnLogout.Click += BtnLogout_Click;
        }

        private void BtnAddDrop_Click(object sender, EventArgs e)
        {
            new QuadatecAlertDialog.Builder(this, rootLayout)
                .SetTitle("Add Drop")
                .SetMessage("Please enter the drop's details, then choose its start date")
                .AddInputField(FACILITY_TAG, "Facility", false)
                .AddInputField(FIXED_TAG, "Daily fixed amount", false)
                .AddInputField(RATES_TAG, "Case rates % (separated by spaces)", false)
                .SetCancelable(false)
                .SetNegativeButtonText("Cancel")
                .SetPositiveButton("Next", null)
                .SetPostInputAction(async data =>
                {
                    // A field that is null or empty rejects the whole input; the date picker is
                    // reached only when every check passes.
                    if (data.Values.Any(string.IsNullOrEmpty))
                    {
                        Toast.MakeText(this, "Please enter all data", ToastLength.Short).Show();
                        return false;
                    }
                    // Spaces separate the rates and empty entries are dropped, so "10  15 20"
                    // gives three rates. The fixed amount must parse as an int, so "100.5" is
                    // rejected, while every rate only needs to parse as a float.
                    var rates = data[RATES_TAG].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (!int.TryParse(data[FIXED_TAG], out int fixedAmount) || !rates.All(r => float.TryParse(r, out _)))
                    {
                        Toast.MakeText(this, "Please enter the amount and the rates in numbers", ToastLength.Short).Show();
                        return false;
                    }
                    // The DropUnit is built only after a start date is picked. float.Parse cannot
                    // fail here, because each rate already passed float.TryParse above. The done
                    // message is null, so no toast follows.
                    new DialogDatePicker(this, DateTime.MinValue).Show(startDate => RunTheTask("Adding drop...", null, () =>
                        Engine.Worker.Connector.AddDrop(new DropUnit { Facility = data[FACILITY_TAG], Fixed = fixedAmount, Rates = rates.Select(float.Parse).ToList(), StartDate = startDate })));
                    return true;
                })
                .Create()
                .Show();
        }

        private void BtnBackup_Click(object sender, EventArgs e)
        {
            if (Engine.Worker.Connector is OnlineConnector onlnCnctr)
            {
                // Online, the full export is written, then the server's drops are loaded back.
                new DialogAuthentication(this, rootLayout).Show("Backup", password => AskThePath("Backup", path => RunTheTask("Backing up...", "Backup saved", async () =>
                {
                    // The three calls run in this order; if one throws, the later ones are skipped
                    // and RunTheTask shows the exception's message.
                    await onlnCnctr.LoadDataForExport(password);
                    await onlnCnctr.BackupData(path);
                    await onlnCnctr.LoadData(Engine.Worker.Metadata.OnlineUser.Token);
                })));
            }
            else
            {
                // Offline, no password is asked and the connector writes the backup straight to
                // the path.
                AskThePath("Backup", path => RunTheTask("Backing up...", "Backup saved", () => Engine.Worker.Connector.BackupData(path)));
            }
        }

        private void ImportData(string path)
        {
            RunTheTask("Importing...", "Data imported", async () =>
            {
                // The file is checked with JsonConnector whatever connector is in use; the thrown
                // message reaches the user through RunTheTask's catch.
                if (!await JsonConnector.CheckBackupValidity(path))
                {
                    throw new Exception("This file is not a valid backup");
                }
                await Engine.Worker.Connector.ImportData(path);
                // Online, the list is loaded back so the drops carry the server's IDs.
                if (Engine.Worker.Connector is JsonConnector)
                    await Engine.Worker.Connector.UpdateDataModel();
                else
                    await Engine.Worker.Connector.LoadData(Engine.Worker.Metadata.OnlineUser.Token);
            });
        }

        private void BtnMoveOnline_Click(object sender, EventArgs e)
        {
            new QuadatecAlertDialog.Builder(this, rootLayout)
                .SetTitle("Move data online")
                .SetMessage("Please enter the online account's username and password")
                .AddInputField(USERNAME_TAG, "username", false)
                .AddInputField(PASS_TAG, "password", true)
                .SetCancelable(false)
                .SetNegativeButtonText("Cancel")
                .SetPositiveButton("Move", null)
                .SetPostInputAction(async data =>
                {
                    // RunTheTask is async void and is not awaited, so the dialog reports success
                    // at once while the move is still running.
                    RunTheTask("Moving data...", "Data moved to the online account", async () =>
                    {
                        // The username and password give a token, and a second OnlineConnector
                        // instance moves the data with that token.
                        var token = await new OnlineConnector().GetUserDetails(data[USERNAME_TAG], data[PASS_TAG]);
                        await new OnlineConnector().MoveDataToOnline(token);
                    });
                    return true;
                })
                .Create()
                .Show();
        }

        private async void BtnLogout_Click(object sender, EventArgs e)
        {
            // The logged-out flag is saved before the login screen starts. Finish then removes
            // this screen, so Back cannot return to it.
            Engine.Worker.Metadata.LoggedIn = false;
            await Engine.Worker.Metadata.SaveMetadata();
            StartActivity(typeof(LoginScreenScene));
            Finish();
        }

        /// <summary>
        /// asks a file's path and hands it on
        /// </summary>
        private void AskThePath(string title, Action<string> pathChosen)
        {
            // The title is used both as the dialog title and as the positive button text, for
            // example "Backup".
            new QuadatecAlertDialog.Builder(this, rootLayout)
                .SetTitle(title)
                .SetMessage("Please enter the file's path")
                .AddInputField(PATH_TAG, "File path", false)
                .SetCancelable(false)
                .SetNegativeButtonText("Cancel")
                .SetPositiveButton(title, null)
                .SetPostInputAction(async data =>
                {
                    // Only an empty path is refused here; whether the file exists is not checked.
                    if (string.IsNullOrEmpty(data[PATH_TAG]))
                    {
                        Toast.MakeText(this, "Please enter the file's path", ToastLength.Short).Show();
                        return false;
                    }
                    // The callback runs inside the post-input action, before it returns true.
                    pathChosen(data[PATH_TAG]);
                    return true;
                })
                .Create()
                .Show();
        }

        /// <summary>
        /// runs an awaited call behind a loading dialog, then refreshes the list
        /// </summary>
        private async void RunTheTask(string loadingMessage, string doneMessage, Func<Task> task)
        {
            var ldngDlg = LoadingDialog.Show(this, loadingMessage);
            try
            {
                await task();
                // The loading dialog is closed before the list is told to redraw.
                ldngDlg.Dismiss();
                ((CntrlCardTwoLinesList)lstDrops.Adapter).NotifyDataSetChanged();
                // A null doneMessage skips the toast, as the add-drop flow does.
                if (doneMessage != null)
                    Toast.MakeText(this, doneMessage, ToastLength.Long).Show();
            }
            catch (Exception exp)
            {
                // On failure the list is not refreshed; only the exception's message is shown.
                ldngDlg.Dismiss();
                Toast.MakeText(this, exp.Message, ToastLength.Long).Show();
            }
        }

        #endregion
    }
}
