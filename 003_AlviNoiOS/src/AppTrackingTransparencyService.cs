/*
 * Gives shared code App Tracking Transparency on iOS through DependencyService, mapping
 * ATTrackingManager statuses onto Xamarin.Essentials PermissionStatus values.
 */
using System;
using System.Threading.Tasks;
using AppTrackingTransparency;
using Xamarin.Essentials;
using Xamarin.Forms;

[assembly: Dependency(typeof(AlviNo.iOS.AppTrackingTransparencyService))]
namespace AlviNo.iOS
{
    public class AppTrackingTransparencyService : IAppTrackingTransparencyService
    {
        public Task<PermissionStatus> CheckStatusAsync()
        {
            return Task.FromResult(ToPermissionStatus(ATTrackingManager.TrackingAuthorizationStatus));
        }

        /// <summary>
        /// The returned task completes at once; the user's answer comes later through the callback,
        /// mapped the same way as CheckStatusAsync.
        /// </summary>
        public Task RequestAsync(Action<PermissionStatus> callback)
        {
            ATTrackingManager.RequestTrackingAuthorization(status => callback(ToPermissionStatus(status)));
            return Task.CompletedTask;
        }

        static PermissionStatus ToPermissionStatus(ATTrackingManagerAuthorizationStatus status)
        {
            switch (status)
            {
                case ATTrackingManagerAuthorizationStatus.Authorized:
                    return PermissionStatus.Granted;
                case ATTrackingManagerAuthorizationStatus.Denied:
                    return PermissionStatus.Denied;
                case ATTrackingManagerAuthorizationStatus.Restricted:
                    return PermissionStatus.Restricted;
                // NotDetermined, and any status not listed above, maps to Unknown.
                default:
                    return PermissionStatus.Unknown;
            }
        }
    }
}
