/*
 * Async contract that returns a PermissionStatus, or passes one to a callback after a request.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace AlviNo
{
    public interface IAppTrackingTransparencyService
    {
         Task<PermissionStatus> CheckStatusAsync();

         Task RequestAsync(Action<PermissionStatus> callback);
    }
}
