using Android.Content;
using Android.Widget;

namespace QuadaTec.Andro.DocTourist.LayoutControllers
{
    /// <summary>
    /// shows the app's version and checks for updates
    /// </summary>
    class DialogAbout
    {
        /// <summary>
        /// the layout of the screen on top; every screen sets it, so the dialogs go over it
        /// </summary>
        public static LinearLayout RootLayout { get; set; }

        /// <summary>
        /// the context passed to the constructor
        /// </summary>
        readonly Context context;

        /// <summary>
        /// the context of the screen on top, where the About and update dialogs show
        /// </summary>
        public Context Context => RootLayout?.Context ?? context;

        /// <summary>
        /// set when the update check finds a newer release
        /// </summary>
        bool newRelease;

        /// <summary>
        /// default constructor
        /// </summary>
        /// <param name="context"></param>
        public DialogAbout(Context context)
        {
            this.context = context;
        }

        /// <summary>
        /// shows the About dialog; after a newer release is found it offers the download
        /// </summary>
        public void Show()
        {
            var updater = LoginScreenScene.Updater;
            new QuadatecAlertDialog.Builder(Context, RootLayout)
                .SetTitle("About DocTourist")
                .SetMessage($"DocTourist\nVersion {updater.CurrentVersion}" + (newRelease ? $"\nVersion {updater.NewRelease} is available" : ""))
                .SetCancelable(true)
                .SetNegativeButton("Close", () => { })
                .SetPositiveButton(newRelease ? "Download" : "Check for updates", () =>
                {
                    if (newRelease)
                        DownloadTheApplication();
                    else
                        updater.CheckUpdate(true, DownloadTheApplication);
                })
                .Create()
                .Show();
        }

        /// <summary>
        /// shows the About dialog with the new release
        /// </summary>
        public void PrepareTheSceneForANewRelease()
        {
            newRelease = true;
            Show();
        }

        /// <summary>
        /// opens the new release's link
        /// </summary>
        public void DownloadTheApplication()
        {
            Context.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(LoginScreenScene.Updater.DownloadLink)));
        }
    }
}
