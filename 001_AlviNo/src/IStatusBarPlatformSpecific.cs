/*
 * Contract with one parameterless void method that sets the status bar colour.
 */
namespace AlviNo
{
    public interface IStatusBarPlatformSpecific
    {
        void SetStatusBarColor();
    }
}
