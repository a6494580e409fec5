// Stand-in of the Android runtime's start of an app: compiled into the Android head so that
// `dotnet run` starts its MainLauncher activity on the stand-in device (StandIn.Phone).
namespace AlviNo.Droid
{
    static class Launch
    {
        static void Main(string[] args)
        {
            Android.App.Activity.Launch(typeof(Launch).Assembly);
        }
    }
}
