/*
 * Registers the Android base URL service, which points at the app's bundled asset folder.
 */
using Xamarin.Forms;

[assembly: Dependency(typeof(AlviNo.Droid.BaseUrl))]
namespace AlviNo.Droid
{
    public class BaseUrl : IBaseUrl
    {
        public string GetBaseUrl()
        {
            return "file:///android_asset/";
        }
    }
}
