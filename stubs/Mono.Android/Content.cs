// Stand-in for Android's API (Android.Content, Android.Content.PM, Android.Content.Res,
// Android.Net, Android.OS, Android.Runtime): not Android, just the members this project calls,
// written from how its files call them.
using System;
using System.Collections.Generic;
using System.IO;
using Android.Content.PM;
using Android.Content.Res;
using Android.Host;

namespace Android.Content
{
    public class Context
    {
        internal Driver Host;

        /// <summary>The host's data folder for the app, created when asked for.</summary>
        public Java.IO.File FilesDir => new Java.IO.File(Directory.CreateDirectory(Host.DataDir).FullName);

        public string PackageName => Host.Manifest("package");
        public PackageManager PackageManager => new PackageManager(Host);
        public Resources Resources => new Resources(Host);
        public AssetManager Assets => new AssetManager(Host);

        public void StartActivity(Type activity) => StartActivity(new Intent(this, activity));

        /// <summary>Starts an activity on the UI queue, or records the link of an ActionView intent.</summary>
        public void StartActivity(Intent intent)
        {
            if (intent.Component != null) Host.Loop.Enqueue(() => Host.Start(intent));
            else if (intent.Action == Intent.ActionView && intent.Data != null) Host.OpenLink(intent.Data.ToString());
            else throw new InvalidOperationException("No activity found to handle the intent");
        }
    }

    public class Intent
    {
        public const string ActionView = "android.intent.action.VIEW";

        readonly Dictionary<string, object> extras = new Dictionary<string, object>();
        internal readonly Type Component;
        internal readonly string Action;
        internal readonly Android.Net.Uri Data;

        public Intent(Context context, Type type) { Component = type; }
        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }

        public Intent PutExtra(string name, int value) { extras[name] = value; return this; }
        public int GetIntExtra(string name, int defaultValue) => extras.TryGetValue(name, out var v) && v is int i ? i : defaultValue;
    }
}

namespace Android.Content.PM
{
    /// <summary>Reads the package and its version from Properties/AndroidManifest.xml.</summary>
    public class PackageManager
    {
        readonly Driver host;
        internal PackageManager(Driver host) { this.host = host; }

        /// <summary>
        /// Both arguments are ignored, so any package name gets the app's own version; Android
        /// throws NameNotFoundException for a package that is not installed.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, int flags) => new PackageInfo { VersionName = host.VersionName };
    }

    public class PackageInfo
    {
        public string VersionName { get; internal set; }
    }
}

namespace Android.Content.Res
{
    public class Resources
    {
        internal readonly Driver Host;
        internal Resources(Driver host) { Host = host; }

        public class NotFoundException : Exception
        {
            public NotFoundException(string message) : base(message) { }
        }
    }

    public class AssetManager
    {
        internal readonly Driver Host;
        internal AssetManager(Driver host) { Host = host; }
    }
}

namespace Android.Net
{
    public class Uri
    {
        string text;
        public static Uri Parse(string text) => new Uri { text = text };
        public override string ToString() => text;
    }
}

namespace Android.OS
{
    public class Bundle { }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Fixed at 28 in this stub; on Android it is the API level of the device running the
            /// app.
            /// </summary>
            public static BuildVersionCodes SdkInt => (BuildVersionCodes)28;
        }
    }

    public enum BuildVersionCodes { O = 26 }

    public static class StrictMode
    {
        /// <summary>
        /// An empty body, so no VM policy is applied, unlike Android.
        /// </summary>
        public static void SetVmPolicy(VmPolicy policy) { }

        public class VmPolicy
        {
            public class Builder
            {
                public VmPolicy Build() => new VmPolicy();
            }
        }
    }
}

namespace Android.Runtime
{
    /// <summary>Names the app's Resource class (Resources/Resource.designer.cs).</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class ResourceDesignerAttribute : Attribute
    {
        public ResourceDesignerAttribute(string fullName) { FullName = fullName; }
        public string FullName { get; }
        public bool IsApplication { get; set; }
    }
}
