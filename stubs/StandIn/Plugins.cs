// Stand-in of the device plugins that no registry here serves: Plugin.Media (camera and gallery),
// Plugin.Fingerprint and ZXing.Net.Mobile.Forms' scanner page. They answer from the stand-in device's
// settings (DEVICE_CAMERA, DEVICE_FINGERPRINT) and its `?` prompts; ZXing.Result is the served ZXing.Net's.
using System;
using System.IO;
using System.Threading.Tasks;
using StandIn;

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize { Small, Medium, Large, Full, Custom, MaxWidthHeight }
    public enum CameraDevice { Rear, Front }

    public class PickMediaOptions
    {
        public PhotoSize PhotoSize { get; set; }
    }

    public class StoreCameraMediaOptions
    {
        public string Directory { get; set; }
        public bool SaveToAlbum { get; set; }
        public int CompressionQuality { get; set; }
        public int CustomPhotoSize { get; set; }
        public PhotoSize PhotoSize { get; set; }
        public int? MaxWidthHeight { get; set; }
        public CameraDevice DefaultCamera { get; set; }
    }

    public class MediaFile : IDisposable
    {
        public MediaFile(string path) { Path = path; }
        public string Path { get; }
        public Stream GetStream() => File.OpenRead(Path);
        public void Dispose() { }
    }
}

namespace Plugin.Media
{
    using Plugin.Media.Abstractions;

    public class CrossMedia
    {
        public static CrossMedia Current { get; } = new CrossMedia();

        public Task<bool> Initialize() => Task.FromResult(true);
        public bool IsCameraAvailable => Phone.HasCamera;
        public bool IsTakePhotoSupported => true;
        public bool IsPickPhotoSupported => true;

        /// <summary>The camera: the user answers with the picture's file path (empty cancels); it is stored in the app's pictures.</summary>
        public async Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            string source = (await Phone.Ask("Take a picture (its file path, empty to cancel)")).Trim();
            if (source == "")
                return null;
            string path = Phone.Storage("Pictures", options.Directory ?? "", "IMG_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".jpg");
            File.Copy(source, path, true);
            return new MediaFile(path);
        }

        /// <summary>The gallery: the user answers with the picked picture's file path (empty cancels).</summary>
        public async Task<MediaFile> PickPhotoAsync(PickMediaOptions options)
        {
            string path = (await Phone.Ask("Pick a picture from the gallery (its file path, empty to cancel)")).Trim();
            return path == "" ? null : new MediaFile(path);
        }
    }
}

namespace Plugin.Fingerprint.Abstractions
{
    public enum FingerprintAuthenticationResultStatus { Unknown, Succeeded, FallbackRequested, Failed, Canceled, TooManyAttempts, UnknownError, NotAvailable, Denied }

    public class AuthenticationRequestConfiguration
    {
        public AuthenticationRequestConfiguration(string title, string reason) { Title = title; Reason = reason; }
        public string Title { get; }
        public string Reason { get; }
    }

    public class FingerprintAuthenticationResult
    {
        public bool Authenticated => Status == FingerprintAuthenticationResultStatus.Succeeded;
        public FingerprintAuthenticationResultStatus Status { get; set; }
    }
}

namespace Plugin.Fingerprint
{
    using Plugin.Fingerprint.Abstractions;

    public class CrossFingerprint
    {
        public static CrossFingerprint Current { get; } = new CrossFingerprint();

        public Task<bool> IsAvailableAsync(bool allowAlternativeAuthentication = false) => Task.FromResult(Phone.HasFingerprint);

        /// <summary>The fingerprint sheet: the user touches the sensor with an enrolled finger (y) or not (n).</summary>
        public async Task<FingerprintAuthenticationResult> AuthenticateAsync(AuthenticationRequestConfiguration config)
        {
            bool accepted = await Phone.AskYes(config.Title + ": " + config.Reason + " (fingerprint accepted?)");
            return new FingerprintAuthenticationResult { Status = accepted ? FingerprintAuthenticationResultStatus.Succeeded : FingerprintAuthenticationResultStatus.Failed };
        }
    }
}

namespace ZXing.Net.Mobile.Forms
{
    public delegate void ScanResultDelegate(ZXing.Result result);

    /// <summary>The scanner page: while it shows, the camera sees what the user answers, and each read is a result.</summary>
    public class ZXingScannerPage : Xamarin.Forms.ContentPage
    {
        public event ScanResultDelegate OnScanResult;
        public bool IsScanning { get; set; }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            IsScanning = true;
            Phone.Ask("What does the camera see? (the barcode's text)").ContinueWith(text =>
            {
                if (IsScanning)
                    OnScanResult?.Invoke(new ZXing.Result(text.Result, System.Text.Encoding.UTF8.GetBytes(text.Result), null, ZXing.BarcodeFormat.QR_CODE));
            }, TaskScheduler.Default);
        }

        protected override void OnDisappearing()
        {
            IsScanning = false;
            base.OnDisappearing();
        }
    }
}
