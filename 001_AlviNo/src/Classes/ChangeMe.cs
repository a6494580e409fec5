/*
 * Holds two compile-time constants: a title string and a refresh flag set to false.
 */
namespace AlviNo.Classes
{
    public static class ChangeMe
    {
        public const string DFN_TITLE = "Northwind Play";
        public const bool HasRefresh = false;
    }
}
