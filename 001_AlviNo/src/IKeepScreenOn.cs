/*
 * Contract with one method whose bool flag turns keeping the screen on on or off.
 */
namespace AlviNo
{
    public interface IKeepScreenOn
    {
        void keepScreenOn(bool bflag);
    }
}
