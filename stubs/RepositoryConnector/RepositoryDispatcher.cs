// Replacement for the maker's update-check library: reads the release feed at REPOSITORY_URL + app name.
using System.Text.Json.Nodes;

namespace Quadatec.RepositoryConnector.UpdateChecker
{
    public delegate void UpdateCheckedEventHandler(RepositoryDispatcher sender, UpdateCheckedEventArgs args);

    public class UpdateCheckedEventArgs : EventArgs
    {
        public bool NewRelease { get; set; }
        public string UpdateMessage { get; set; }
        public bool StartUpdatePermission { get; set; }
        public string Error { get; set; }
    }

    public class RepositoryDispatcher
    {
        public RepositoryDispatcher(string appName)
        {
            AppName = appName;
        }

        public string AppName { get; }
        public string CurrentVersion { get; set; }
        /// <summary>
        /// The newest release's version when it is newer than CurrentVersion, else null.
        /// </summary>
        public string NewRelease { get; private set; }
        /// <summary>
        /// The newest release's link, as last read from the feed.
        /// </summary>
        public string DownloadLink { get; private set; }
        /// <summary>
        /// Kept for the caller; the dispatcher does not run it.
        /// </summary>
        public Action DownloadAction { get; set; }

        public event UpdateCheckedEventHandler UpdateCheckedSuccessfull;
        public event UpdateCheckedEventHandler UpdateCheckedFailed;

        /// <summary>
        /// Missing parts count as 0, so "1.0" and "1.0.0" are the same version.
        /// </summary>
        static Version Normalized(string version)
        {
            var v = Version.Parse(version);
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }

        /// <summary>
        /// Reads the feed in the background and raises one of the events on the caller's thread:
        /// as an async void method, its end comes back through the caller's SynchronizationContext.
        /// </summary>
        public async void CheckUpdate(bool startUpdatePermission, Action downloadAction)
        {
            DownloadAction = downloadAction;
            var args = new UpdateCheckedEventArgs { StartUpdatePermission = startUpdatePermission };
            try
            {
                var baseUrl = Environment.GetEnvironmentVariable("REPOSITORY_URL");
                if (string.IsNullOrEmpty(baseUrl))
                {
                    throw new Exception("REPOSITORY_URL is not set");
                }
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) })
                {
                    var release = JsonNode.Parse(await client.GetStringAsync(baseUrl.TrimEnd('/') + "/" + Uri.EscapeDataString(AppName)));
                    var version = (string)release["version"] ?? throw new Exception("The release feed has no version");
                    args.NewRelease = Normalized(version) > Normalized(CurrentVersion ?? "0.0");
                    args.UpdateMessage = (string)release["notes"];
                    NewRelease = args.NewRelease ? version : null;
                    DownloadLink = (string)release["link"];
                }
            }
            catch (Exception ex)
            {
                args.Error = ex.Message;
                UpdateCheckedFailed?.Invoke(this, args);
                return;
            }
            UpdateCheckedSuccessfull?.Invoke(this, args);
        }
    }
}
