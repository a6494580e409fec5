/*
 * Contract to check whether Viber is installed and to open or launch it, with or without a phone
 * number.
 */
namespace AlviNo
{
    public interface IViberService
    {
        bool IsViberInstalled();
        void OpenViber();
        void LaunchViber();
        void OpenViber(string phoneNumber);
    }
}
