// Stand-in for the Android platform: the package manager (package info and permissions from the app's AndroidManifest.xml).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Content.PM;

namespace StandIn
{
    // The app's Properties/AndroidManifest.xml, shipped next to its dll.
    public static class AppManifest
    {
        static readonly XNamespace A = "http://schemas.android.com/apk/res/android";
        static XElement root;

        static XElement Root => root ??= Load();

        static XElement Load()
        {
            var file = Path.Combine(Device.Current.AppDir, "Properties", "AndroidManifest.xml");
            return File.Exists(file) ? XElement.Load(file) : new XElement("manifest");
        }

        public static string Package => Device.Current.PackageName;
        public static string VersionName => (string)Root.Attribute(A + "versionName") ?? "1.0";
        public static bool HasPermission(string name) => Root.Elements("uses-permission").Any(e => (string)e.Attribute(A + "name") == name);
    }
}

namespace Android
{
    public sealed partial class Manifest : Java.Lang.Object
    {
        public static partial class Permission
        {
            public const string UseBiometric = "android.permission.USE_BIOMETRIC";
        }
    }
}

namespace AndroidX.Core.Content
{
    public partial class ContextCompat : Java.Lang.Object
    {
        /// <summary>
        /// Any permission declared in the manifest counts as granted here, while on Android
        /// dangerous permissions declared there also need a runtime grant from the user.
        /// </summary>
        public static Permission CheckSelfPermission(Context context, string permission) => StandIn.AppManifest.HasPermission(permission) ? Permission.Granted : Permission.Denied;
    }
}

namespace Android.Content.PM
{
    public enum Permission { Denied = -1, Granted = 0 }
    [Flags] public enum PackageInfoFlags { MatchDefaultOnly = 0x10000, MatchAll = 0x20000 }
    public enum ComponentEnabledState { Default = 0, Enabled = 1, Disabled = 2, DisabledUser = 3, DisabledUntilUsed = 4 }
    [Flags] public enum ComponentEnableOption { DontKillApp = 1 }

    public partial class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; internal set; }
        public string VersionName { get; internal set; }
    }

    public partial class ActivityInfo : Java.Lang.Object
    {
        public string PackageName { get; internal set; }
        public string Name { get; internal set; }
    }

    public partial class ResolveInfo : Java.Lang.Object
    {
        internal readonly string[] Actions;
        public ResolveInfo(string package, string activity, params string[] actions) { ActivityInfo = new ActivityInfo { PackageName = package, Name = activity }; Actions = actions; }
        public ActivityInfo ActivityInfo { get; }
    }

    public partial class PackageManager : Java.Lang.Object
    {
        public const string FeatureFingerprint = "android.hardware.fingerprint";
        internal static readonly PackageManager Instance = new PackageManager();

        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            if (packageName == StandIn.AppManifest.Package) return new PackageInfo { PackageName = packageName, VersionName = StandIn.AppManifest.VersionName };
            var other = StandIn.Device.Current.OtherApps.FirstOrDefault(a => a.ActivityInfo.PackageName == packageName);
            if (other == null) throw new NameNotFoundException(packageName);
            return new PackageInfo { PackageName = packageName, VersionName = "1.0" };
        }

        public IList<PackageInfo> GetInstalledPackages(PackageInfoFlags flags) =>
            new[] { StandIn.AppManifest.Package }.Concat(StandIn.Device.Current.OtherApps.Select(a => a.ActivityInfo.PackageName)).Distinct()
                .Select(p => GetPackageInfo(p, 0)).ToList();

        /// <summary>
        /// Only the fingerprint feature can be reported here, and every other feature gives false,
        /// while Android answers for every feature the device has.
        /// </summary>
        public bool HasSystemFeature(string featureName) => featureName == FeatureFingerprint && StandIn.Device.Current.FingerprintHardware;

        public void SetComponentEnabledSetting(ComponentName componentName, ComponentEnabledState newState, ComponentEnableOption flags)
        {
            lock (StandIn.Device.Current.ComponentStates) StandIn.Device.Current.ComponentStates[componentName.ClassName] = newState;
        }

        // Activities of other apps that take the intent (by explicit package/component, else by action).
        public IList<ResolveInfo> QueryIntentActivities(Intent intent, PackageInfoFlags flags)
        {
            string pkg = intent.Component?.PackageName ?? intent.Package;
            return StandIn.Device.Current.OtherApps.Where(a => pkg != null
                ? a.ActivityInfo.PackageName == pkg && (intent.Component == null || intent.Component.ClassName == a.ActivityInfo.Name)
                : a.Actions.Contains(intent.Action)).ToList();
        }

        public ResolveInfo ResolveActivity(Intent intent, PackageInfoFlags flags)
        {
            var own = StandIn.Device.Current.ResolveActivity(intent);
            return own?.PackageName == StandIn.AppManifest.Package ? new ResolveInfo(own.PackageName, own.ClassName) : QueryIntentActivities(intent, flags).FirstOrDefault();
        }

        /// <summary>
        /// The app's own package gives null here, and the intent carries only the action and
        /// package, while Android also sets the launcher category and the activity's component.
        /// </summary>
        public Intent GetLaunchIntentForPackage(string packageName) =>
            StandIn.Device.Current.OtherApps.Any(a => a.ActivityInfo.PackageName == packageName) ? new Intent("android.intent.action.MAIN").SetPackage(packageName) : null;

        public partial class NameNotFoundException : Exception
        {
            public NameNotFoundException(string name) : base(name) { }
        }
    }
}
