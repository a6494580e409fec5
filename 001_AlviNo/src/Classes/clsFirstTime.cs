/*
 * Holds one process-wide flag that NoInternetPage reads and clears.
 */
namespace AlviNo.Classes
{
    public static class clsFirstTime
    {
        public static bool isFirstTime { get; set; }
    }
}
