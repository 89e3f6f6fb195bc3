/*
 * Serves as the app's launcher screen. It initializes the shared engine from the app's files
 * folder, then sends the user either to a local login backed by JsonConnector or to an online
 * login backed by OnlineConnector, and finally loads data and opens the home page. OnCreate must
 * run first: it creates the static about dialog, subscribes the update handlers, builds the scene
 * and then posts LoadMetadata, which leads to ProcessMetadata and the login paths. All of these
 * read and write the shared Engine.Worker.Metadata and Engine.Worker.Connector. The static update
 * handlers display their dialogs through the most recently created DialogAbout.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Android.Support.V7.App;
using Android.Widget;
using QuadaTec.DocTourist.Backend.CommonCode;
using QuadaTec.DocTourist.Backend.DataAccess;
using Quadatec.RepositoryConnector.UpdateChecker;

namespace QuadaTec.Andro.DocTourist.LayoutControllers
{
    /// <summary>
    /// MainLauncher = true makes this activity the entry point that Android starts from the
    /// launcher icon.
    /// </summary>
    [Activity(MainLauncher = true)]
    class LoginScreenScene : AppCompatActivity
    {
        #region Properties

        /// <summary>
        /// Static, so one dispatcher is built when the type is first used and lives across activity
        /// recreations; OnCreate refreshes its CurrentVersion and its handlers each time.
        /// </summary>
        public static RepositoryDispatcher Updater { get; } = new RepositoryDispatcher("doctourist");

        private LinearLayout rootLayout;
        /// <summary>
        /// Replaced on every OnCreate; the static update handlers read it through the DialogAbout
        /// property, so they always use the latest activity's context and root layout.
        /// </summary>
        private static DialogAbout dialogAbout;
        public static DialogAbout DialogAbout => dialogAbout;

        ImageButton btnOnline, btnOffline;

        #endregion

        #region Overrides

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.login_screen);

            // A builder with nothing enabled produces a policy with no VM checks, so applying it
            // replaces any VM policy set earlier in the process.
            StrictMode.VmPolicy.Builder builder = new StrictMode.VmPolicy.Builder();
            StrictMode.SetVmPolicy(builder.Build());

            // Must come before MakeTheScene, which assigns DialogAbout.RootLayout; reversing the
            // order would dereference null on first launch or update the previous activity's
            // dialog.
            dialogAbout = new DialogAbout(this);

            // The installed version name is what the dispatcher compares against when it checks
            // for a release.
            Updater.CurrentVersion = PackageManager.GetPackageInfo(PackageName, 0).VersionName;
            // The handlers are static, so a new instance replaces them rather than adding a second pair.
            Updater.UpdateCheckedFailed -= Updater_UpdateCheckedFailed;
            Updater.UpdateCheckedSuccessfull -= Updater_UpdateCheckedSuccessfull;
            Updater.UpdateCheckedFailed += Updater_UpdateCheckedFailed;
            Updater.UpdateCheckedSuccessfull += Updater_UpdateCheckedSuccessfull;

            MakeTheScene();
            // rootLayout only exists after MakeTheScene; posting to its queue delays LoadMetadata
            // until the view is attached, so dialogs built on the root layout have a live parent.
            rootLayout.Post(LoadMetadata);
        }

        #endregion

        #region Loading Functionality

        /// <summary>
        /// async void, so exceptions must be handled inside; on failure the non-cancelable dialog's
        /// "Try again" button calls this method again, repeating until Initialize succeeds.
        /// </summary>
        private async void LoadMetadata()
        {
            var ldngDlg = LoadingDialog.Show(this, "Preparing...");

            try
            {
                await Engine.Worker.Initialize(FilesDir.AbsolutePath);

                ldngDlg.Dismiss();
            }
            catch (Exception exp)
            {
                ldngDlg.Dismiss();

                new QuadatecAlertDialog.Builder(this, rootLayout)
                        .SetCancelable(false)
                        .SetTitle("Error initializing the app")
                        .SetMessage($"Please read the following log and try again:\n{exp.Message}")
                        .RemoveNegativeButton(true)
                        .SetPositiveButton("Try again", LoadMetadata)
                        .Create()
                        .Show();

                // Stops here so ProcessMetadata never runs against uninitialized metadata.
                return;
            }

            ProcessMetadata();
        }

        #endregion

        #region ProcessMetadata

        /// <summary>
        /// Chooses the login route from the saved metadata: first run, offline with or without a
        /// saved session, or online with a token check.
        /// </summary>
        private async void ProcessMetadata()
        {
            try
            {

                var ldngDlg = LoadingDialog.Show(this, "Processing data...");

                // With neither user stored this is treated as a first run; the welcome dialog only
                // explains the choice, and the user then picks through btnOnline or btnOffline.
                if (Engine.Worker.Metadata.OnlineUser == null && Engine.Worker.Metadata.OfflineUser == null)
                {
                    ldngDlg.Dismiss();

                    new QuadatecAlertDialog.Builder(this, rootLayout)
                            .SetTitle("Welcome to DocTourist")
                            .SetMessage("It appears that it's the first time we see you here\n" +
                                              "Choose whether you want a local account for just your device or an online account" +
                                              " to get access to your data on any other device")
                            .SetNegativeButton("Let's get into it", () => { })
                            .SetCancelable(false)
                            .Create()
                            .Show();
                    return;
                }

                ldngDlg.Dismiss();

                // Any platform value other than OFFLINE or ONLINE matches neither branch, so
                // nothing further happens.
                if (Engine.Worker.Metadata.Platform == Platform.OFFLINE)
                {
                    Engine.Worker.Connector = new JsonConnector();

                    if (!Engine.Worker.Metadata.LoggedIn)
                    {
                        // The method group fits the authentication callback because LogMeInLocally
                        // takes an optional password string.
                        new DialogAuthentication(this, rootLayout).Show("Login locally", LogMeInLocally);
                    }
                    else
                    {
                        LogMeInLocally();
                    }
                }
                else if (Engine.Worker.Metadata.Platform == Platform.ONLINE)
                {
                    Engine.Worker.Connector = new OnlineConnector();

                    // Short-circuit: the token is only checked when a session was saved; an
                    // invalid token, or no session, falls back to the online login dialog.
                    if (Engine.Worker.Metadata.LoggedIn && await ValidateToken())
                    {
                        LogMeInLocally();
                    }
                    else
                    {
                        LogMeInOnline();
                    }
                }

            }
            catch (Exception exp)
            {
                Toast.MakeText(this, exp.Message, ToastLength.Long).Show();
            }
        }

        /// <summary>
        /// Assumes the connector is an OnlineConnector, which ProcessMetadata sets just before
        /// calling this; any exception from the check is shown as a toast and turned into false.
        /// </summary>
        private async Task<bool> ValidateToken()
        {
            var ldngDlg = LoadingDialog.Show(this, "Signing you in...");
            try
            {
                await ((OnlineConnector)Engine.Worker.Connector).ValidateToken(Engine.Worker.Metadata.OnlineUser.Token);
                ldngDlg.Dismiss();
                return true;
            }
            catch (Exception ex)
            {
                ldngDlg.Dismiss();
                Toast.MakeText(this, ex.Message, ToastLength.Long).Show();
                return false;
            }
        }

        /// <summary>
        /// "Login" has no handler of its own; the typed values reach ValidateOnlineLogin through
        /// SetPostInputAction, keyed by the ids "u" and "p" given to AddInputField.
        /// </summary>
        private void LogMeInOnline()
        {
            try
            {
                new QuadatecAlertDialog.Builder(this, rootLayout)
                    .SetCancelable(true)
                    .SetTitle("Login online")
                    .SetMessage("Please enter your username and password below")
                    .AddInputField("u", "username", false)
                    .AddInputField("p", "password", true)
                    .SetNegativeButton("New user ?", () =>
                    {
                        new DialogSignUp(this, rootLayout).Show(() =>
                        {
                            Toast.MakeText(this, "Account created successfully", ToastLength.Long).Show();
                            // After sign-up succeeds the online login dialog opens again, so the
                            // new account logs in through the normal path.
                            LogMeInOnline();
                        }, false);
                    })
                    .SetNutralButton("Forget Password ?", () => ForgetOnlinePassword(this, rootLayout))
                    .SetPositiveButton("Login", null)
                    .SetPostInputAction(ValidateOnlineLogin)
                    .Create()
                    .Show();
            }
            catch (Exception exp)
            {
                Toast.MakeText(this, exp.Message, ToastLength.Long).Show();
            }
        }

        /// <summary>
        /// Static so other screens can start password recovery with their own context and root
        /// layout.
        /// </summary>
        public static void ForgetOnlinePassword(Android.Content.Context cntxt, LinearLayout rootLayout)
        {
            new QuadatecAlertDialog.Builder(cntxt, rootLayout)
                    .SetTitle("Forget password")
                    .SetMessage("Please enter your username")
                    .AddInputField("u", "Username", false)
                    .SetNegativeButtonText("Cancel")
                    .SetPositiveButton("Next", null)
                    .SetPostInputAction(async data =>
                    {
                        var lgnDlg = LoadingDialog.Show(cntxt, "Preparing...");
                        try
                        {
                            // The reply is read by position: element 0 is parsed as the user ID
                            // and element 1 is the security question; null means the username was
                            // not found.
                            string[] questAns = await Engine.Worker.Connector.GetSecurityDetails(data["u"]);
                            lgnDlg.Dismiss();

                            if (questAns == null)
                            {
                                Toast.MakeText(cntxt, "Username doesn't exist", ToastLength.Long).Show();
                                return false;
                            }
                            else
                            {
                                // Replaces any stored online user with one holding only the ID and
                                // question, which is the state DialogAuthentication.ForgetPassword
                                // then works from.
                                Engine.Worker.Metadata.OnlineUser = new User() { ID = int.Parse(questAns[0]), SecurityQuestion = questAns[1] };

                                DialogAuthentication.ForgetPassword(cntxt, rootLayout);
                                return true;
                            }
                        }
                        catch (Exception ex)
                        {
                            // This also catches a FormatException from int.Parse when element 0 is
                            // not numeric, so that case ends in a toast and false.
                            lgnDlg.Dismiss();

                            Toast.MakeText(cntxt, ex.Message, ToastLength.Long).Show();
                            return false;
                        }
                    })
                    .Create().Show();
        }

        /// <summary>
        /// Platform is set to ONLINE only after Login returns without throwing, so a failed attempt
        /// leaves the saved platform unchanged.
        /// </summary>
        private async Task<bool> ValidateOnlineLogin(Dictionary<string, string> data)
        {
            var ldngDlg = LoadingDialog.Show(this, "Signing you in...");
            try
            {
                await ((OnlineConnector)Engine.Worker.Connector).Login(data["u"], data["p"]);
                Engine.Worker.Metadata.Platform = Platform.ONLINE;
                ldngDlg.Dismiss();

                LogMeInLocally();
                return true;
            }
            catch (Exception ex)
            {
                ldngDlg.Dismiss();
                Toast.MakeText(this, ex.Message, ToastLength.Long).Show();
                return false;
            }
        }

        /// <summary>
        /// Finishes any login path. Each gate either passes or shows a dialog and returns false,
        /// and that dialog's post-input action calls this method again, so it runs until both gates
        /// pass. The &amp;&amp; short-circuits, so the name prompt never shows while the security
        /// question is still missing.
        /// </summary>
        private async void LogMeInLocally(string password = null)
        {
            if (IsSequrityQuestionAndAnswerAvailable() &&
                IsDisplayNameAvailable())
            {
                var ldngDlg = LoadingDialog.Show(this, "Loading data...");

                try
                {
                    // The token is null when there is no online user (the offline case), thanks to
                    // the null-conditional access.
                    await Engine.Worker.Connector.LoadData(Engine.Worker.Metadata.OnlineUser?.Token);
                    // Only the local JSON store has its data model updated after loading.
                    if (Engine.Worker.Connector is JsonConnector)
                        await Engine.Worker.Connector.UpdateDataModel();

                    // LoggedIn is saved before the home page starts, so the next launch skips the
                    // password prompt or goes straight to token validation.
                    Engine.Worker.Metadata.LoggedIn = true;
                    await Engine.Worker.Metadata.SaveMetadata();

                    StartActivity(typeof(CntrlHomePage));
                    // Finish removes the login screen from the back stack, so Back from the home
                    // page does not return here.
                    Finish();
                }
                catch (Exception exp)
                {
                    Toast.MakeText(this, exp.Message, ToastLength.Long).Show();
                }
                finally
                {
                    // Runs on success and failure alike, so the loading dialog never stays open.
                    ldngDlg.Dismiss();
                }
            }
        }

        /// <summary>
        /// Checks the display name of the user that matches the current platform. For example, with
        /// ONLINE and an empty OnlineUser.DisplayName it shows the name prompt and returns false;
        /// any other platform value returns true.
        /// </summary>
        private bool IsDisplayNameAvailable()
        {
            if ((Engine.Worker.Metadata.Platform == Platform.OFFLINE &&
                string.IsNullOrEmpty(Engine.Worker.Metadata.OfflineUser.DisplayName)) ||
                (Engine.Worker.Metadata.Platform == Platform.ONLINE &&
                string.IsNullOrEmpty(Engine.Worker.Metadata.OnlineUser.DisplayName)))
            {
                new QuadatecAlertDialog.Builder(this, rootLayout)
                        .SetCancelable(false)
                        .RemoveNegativeButton(true)
                        .SetTitle("Attention !!!")
                        .SetMessage("Please enter your name below")
                        .AddInputField("dina", "Your name", false)
                        .SetPositiveButton("Confirm", null)
                        .SetPostInputAction(async data =>
                        {
                            var ldngDlg = LoadingDialog.Show(this, "Submitting ...");
                            try
                            {
                                // A false result from AddDisplayName leaves the prompt's action
                                // returning false without retrying the login.
                                if (await Engine.Worker.Connector.AddDisplayName(data["dina"]))
                                {
                                    ldngDlg.Dismiss();
                                    LogMeInLocally();
                                    return true;
                                }
                                ldngDlg.Dismiss();
                                return false;
                            }
                            catch (Exception exp)
                            {
                                ldngDlg.Dismiss();
                                Toast.MakeText(this, exp.Message, ToastLength.Long).Show();
                                return false;
                            }
                        })
                        .Create().Show();

                // Returning false stops LogMeInLocally now; the prompt's action restarts it once a
                // name is stored.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only offline accounts need a local question and answer; ONLINE, or an offline user whose
        /// question is already set, returns true at once.
        /// </summary>
        private bool IsSequrityQuestionAndAnswerAvailable()
        {
            if (Engine.Worker.Metadata.Platform == Platform.OFFLINE &&
                string.IsNullOrEmpty(Engine.Worker.Metadata.OfflineUser.SecurityQuestion))
            {
                new QuadatecAlertDialog.Builder(this, rootLayout)
                        .SetCancelable(false)
                        .RemoveNegativeButton(true)
                        .SetTitle("Attention !!!")
                        .SetMessage("Please enter below a security question and a secret answer, " +
                                          "they will be your only way to recover your password if you forgot it")
                        .AddInputField("SEC_QUES", "Security question", false)
                        .AddInputField("SEC_ANS", "Secret answer", false)
                        .SetPositiveButton("Confirm", null)
                        .SetPostInputAction(async data =>
                        {
                            var ldngDlg = LoadingDialog.Show(this, "Submitting ...");
                            try
                            {
                                // Both answers are read from the dictionary by the ids SEC_QUES
                                // and SEC_ANS given to AddInputField above.
                                if (await Engine.Worker.Connector.AddSecQuesAndAnswer(data["SEC_QUES"], data["SEC_ANS"]))
                                {
                                    ldngDlg.Dismiss();
                                    LogMeInLocally();
                                    return true;
                                }
                                ldngDlg.Dismiss();
                                return false;
                            }
                            catch (Exception exp)
                            {
                                ldngDlg.Dismiss();
                                Toast.MakeText(this, exp.Message, ToastLength.Long).Show();
                                return false;
                            }
                        })
                        .Create().Show();

                return false;
            }
            return true;
        }

        #endregion

        #region Update Checker

        /// <summary>
        /// Static because the dispatcher outlives any one activity; the context comes from the
        /// latest DialogAbout. Nothing is shown unless a new release was reported.
        /// </summary>
        private static void Updater_UpdateCheckedSuccessfull(RepositoryDispatcher sender, UpdateCheckedEventArgs args)
        {
            if (args.NewRelease)
            {
                DialogAbout.PrepareTheSceneForANewRelease();

                NotificationManager notificationManager = NotificationManager.FromContext(DialogAbout.Context);
                // Notification channels exist only from Android O, so older versions post on the
                // "DTNC" id with no channel created.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                    notificationManager.CreateNotificationChannel(new NotificationChannel("DTNC", "Doctor Tourist", NotificationImportance.Default));

                var builder = new Android.Support.V4.App.NotificationCompat.Builder(DialogAbout.Context, "DTNC")
                .SetAutoCancel(false)
                .SetStyle(new Android.Support.V4.App.NotificationCompat.BigTextStyle().BigText(args.UpdateMessage).SetSummaryText("New Release Detected"))
                .SetContentTitle($"Version {Updater.NewRelease} is now available for download (Expand for details)")
                .SetSmallIcon(Resource.Drawable.icon)
                .SetLargeIcon(Android.Graphics.BitmapFactory.DecodeResource(DialogAbout.Context.Resources, Resource.Drawable.icon));
                // The fixed id 0 makes a later release notification replace this one instead of
                // adding another.
                notificationManager.Notify(0, builder.Build());

                // The download prompt appears only when the event grants permission; otherwise the
                // user gets just the notification.
                if (args.StartUpdatePermission)
                {
                    new QuadatecAlertDialog.Builder(DialogAbout.Context, DialogAbout.RootLayout)
                            .SetTitle($"Download new release {Updater.NewRelease} now? ")
                            .SetCancelable(false)
                            .SetRootAutoSize(false)
                            .SetMessage(args.UpdateMessage)
                            .SetNegativeButton("Later", () => { })
                            .SetPositiveButton("Update Now", () => DialogAbout.DownloadTheApplication())
                            .Create()
                            .Show();
                }
            }
        }

        private static void Updater_UpdateCheckedFailed(RepositoryDispatcher sender, UpdateCheckedEventArgs args)
        {
            new QuadatecAlertDialog.Builder(DialogAbout.Context, DialogAbout.RootLayout)
                    .SetTitle("Error while checking for the update")
                    .SetCancelable(false)
                    .SetRootAutoSize(false)
                    .SetMessage($"Log:\n{args.Error}")
                    .SetNegativeButton("Close", () => { })
                    .SetPositiveButton("Try Again", () => Updater.CheckUpdate(false, DialogAbout.DownloadTheApplication))
                    .Create()
                    .Show();
        }

        #endregion

        #region UI

        /// <summary>
        /// Binds the views and button handlers; OnCreate calls it before posting LoadMetadata,
        /// which needs rootLayout set.
        /// </summary>
        private void MakeTheScene()
        {
            rootLayout = FindViewById<LinearLayout>(Resource.Id.RootLayout);

            DialogAbout.RootLayout = rootLayout;

            btnOnline = FindViewById<ImageButton>(Resource.Id.btnOnline);
            btnOffline = FindViewById<ImageButton>(Resource.Id.btnOffline);

            btnOnline.Click += BtnOnline_Click;
            btnOffline.Click += BtnOffline_Click;
        }

        /// <summary>
        /// Switches to the local JSON connector if needed. A device with no offline user goes
        /// through sign-up first, then authentication; otherwise it goes straight to
        /// authentication.
        /// </summary>
        private void BtnOffline_Click(object sender, EventArgs e)
        {
            if (!(Engine.Worker.Connector is JsonConnector))
                Engine.Worker.Connector = new JsonConnector();

            if (Engine.Worker.Metadata.OfflineUser == null)
            {
                new DialogSignUp(this, rootLayout).Show(() =>
                {
                    Toast.MakeText(this, "Account created successfully", ToastLength.Long).Show();
                    // The platform is set to OFFLINE before logging in, so the checks in
                    // LogMeInLocally inspect OfflineUser instead of the online user.
                    Engine.Worker.Metadata.Platform = Platform.OFFLINE;
                    new DialogAuthentication(this, rootLayout).Show("Login locally", password => LogMeInLocally());
                });
            }
            else
            {
                new DialogAuthentication(this, rootLayout).Show("Login locally", password =>
                {
                    Engine.Worker.Metadata.Platform = Platform.OFFLINE;
                    LogMeInLocally();
                });
            }
        }

        /// <summary>
        /// Makes sure an OnlineConnector is in place, since ValidateOnlineLogin casts the connector
        /// to that type.
        /// </summary>
        private void BtnOnline_Click(object sender, EventArgs e)
        {
            if (!(Engine.Worker.Connector is OnlineConnector))
                Engine.Worker.Connector = new OnlineConnector();

            LogMeInOnline();
        }

        #endregion

    }
}
