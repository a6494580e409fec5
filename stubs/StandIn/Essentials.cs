// Stand-in of Xamarin.Essentials' device classes (the served package throws on plain .NET), with only the
// members that AlviNo calls, answering from the stand-in device's state, settings and prompts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using StandIn;

namespace Xamarin.Essentials
{
    public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }
    public enum ConnectionProfile { Unknown, Bluetooth, Cellular, Ethernet, WiFi }
    public enum PermissionStatus { Unknown, Denied, Disabled, Granted, Restricted }
    public enum BrowserLaunchMode { SystemPreferred, External }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        public NetworkAccess NetworkAccess => Connectivity.NetworkAccess;
        public IEnumerable<ConnectionProfile> ConnectionProfiles => Connectivity.ConnectionProfiles;
    }

    public static class Connectivity
    {
        static Connectivity()
        {
            Phone.Booting += () => ConnectivityChanged = null;
        }

        public static NetworkAccess NetworkAccess => Phone.Online ? NetworkAccess.Internet : Phone.Local ? NetworkAccess.Local : NetworkAccess.None;
        public static IEnumerable<ConnectionProfile> ConnectionProfiles => Phone.Online || Phone.Local ? new[] { ConnectionProfile.WiFi } : new ConnectionProfile[0];
        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

        internal static void Changed() => ConnectivityChanged?.Invoke(null, new ConnectivityChangedEventArgs());
    }

    public struct DevicePlatform
    {
        readonly string name;
        DevicePlatform(string name) { this.name = name; }
        public static DevicePlatform Android { get; } = new DevicePlatform("Android");
        public static DevicePlatform iOS { get; } = new DevicePlatform("iOS");
        public static bool operator ==(DevicePlatform a, DevicePlatform b) => a.name == b.name;
        public static bool operator !=(DevicePlatform a, DevicePlatform b) => a.name != b.name;
        public override bool Equals(object obj) => obj is DevicePlatform p && p == this;
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
        public override string ToString() => name;
    }

    public struct DeviceIdiom
    {
        public static DeviceIdiom Phone { get; } = new DeviceIdiom();
        public override string ToString() => "Phone";
    }

    public enum DeviceType { Unknown, Physical, Virtual }

    public struct DisplayInfo
    {
        public double Width, Height, Density;
    }

    public static class DeviceDisplay
    {
        /// <summary>
        /// Fixed values in this stub, unlike Xamarin.Essentials, which reads the real display.
        /// </summary>
        public static DisplayInfo MainDisplayInfo => new DisplayInfo { Width = 1080, Height = 2400, Density = 2.625 };
    }

    public static class DeviceInfo
    {
        static bool Android => Phone.Platform == "Android";
        public static DevicePlatform Platform => Android ? DevicePlatform.Android : DevicePlatform.iOS;
        public static string Model => Android ? global::Android.OS.Build.Model : "iPhone15,2";
        public static string Manufacturer => Android ? global::Android.OS.Build.Manufacturer : "Apple";
        public static string Name => Android ? "Pixel" : "iPhone";
        public static string VersionString => Android ? global::Android.OS.Build.VERSION.Release : "17.0";
        public static DeviceIdiom Idiom => DeviceIdiom.Phone;
        /// <summary>
        /// Always Virtual in this stub, unlike Xamarin.Essentials, which reports Physical on real
        /// hardware.
        /// </summary>
        public static DeviceType DeviceType => DeviceType.Virtual;
    }

    public static class AppInfo
    {
        public static string PackageName => Phone.Manifest("package");
        public static string VersionString => Phone.Manifest("version");
    }

    public static class VersionTracking
    {
        public static string CurrentVersion => AppInfo.VersionString;
    }

    /// <summary>Kept in the device's storage (DEVICE_HOME), so it lasts across runs of the app.</summary>
    public static class SecureStorage
    {
        /// <summary>
        /// A plain JSON file in this stub, unlike Xamarin.Essentials, which encrypts values with
        /// the platform keystore or keychain.
        /// </summary>
        static string File => Phone.Storage("securestorage.json");

        static Dictionary<string, string> Read() => System.IO.File.Exists(File)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(File))
            : new Dictionary<string, string>();

        public static Task<string> GetAsync(string key) => Task.FromResult(Read().TryGetValue(key, out var value) ? value : null);

        public static Task SetAsync(string key, string value)
        {
            var values = Read();
            values[key] = value;
            System.IO.File.WriteAllText(File, JsonSerializer.Serialize(values));
            return Task.CompletedTask;
        }
    }

    public static class Launcher
    {
        public static Task<bool> CanOpenAsync(string uri) => Task.FromResult(Phone.Resolve(uri) != null);

        public static Task OpenAsync(string uri)
        {
            Phone.Open(uri);
            return Task.CompletedTask;
        }

        public static Task OpenAsync(Uri uri) => OpenAsync(uri.OriginalString);
    }

    public static class Browser
    {
        /// <summary>
        /// Ignores the launch mode in this stub, unlike Xamarin.Essentials, which picks an in-app
        /// or external browser by it.
        /// </summary>
        public static Task OpenAsync(string uri, BrowserLaunchMode launchMode)
        {
            Phone.Out("browser " + uri);
            return Task.CompletedTask;
        }
    }

    public class ShareTextRequest
    {
        public string Title { get; set; }
        public string Text { get; set; }
        public string Uri { get; set; }
    }

    public static class Share
    {
        public static Task RequestAsync(ShareTextRequest request)
        {
            Phone.Out("share " + request.Title + " " + (request.Text ?? request.Uri));
            return Task.CompletedTask;
        }
    }

    /// <summary>Runtime permissions: a grant is kept for the run; a request asks the user.</summary>
    public static class Permissions
    {
        static readonly HashSet<string> granted = new HashSet<string>();

        static Permissions()
        {
            Phone.Booting += granted.Clear;
        }

        public abstract class BasePermission
        {
        }

        public class Camera : BasePermission { }
        public class StorageWrite : BasePermission { }

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new()
        {
            return Task.FromResult(granted.Contains(typeof(TPermission).Name) ? PermissionStatus.Granted : PermissionStatus.Denied);
        }

        public static async Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new()
        {
            string name = typeof(TPermission).Name;
            if (!granted.Contains(name) && await Phone.AskYes("Allow the app the " + name + " permission?"))
                granted.Add(name);
            return await CheckStatusAsync<TPermission>();
        }
    }

    public static class MainThread
    {
        public static bool IsMainThread => Phone.IsMainThread;
        public static void BeginInvokeOnMainThread(Action action) => Phone.Post(action);
    }

    public class Location
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    /// <summary>The stand-in device has no location provider, so no location is known.</summary>
    public static class Geolocation
    {
        public static Task<Location> GetLastKnownLocationAsync() => Task.FromResult<Location>(null);
    }

    public static class Platform
    {
        /// <summary>
        /// Does nothing in this stub, unlike Xamarin.Essentials, which keeps the activity for its
        /// Android APIs.
        /// </summary>
        public static void Init(global::Android.App.Activity activity, global::Android.OS.Bundle bundle) { }
    }
}
