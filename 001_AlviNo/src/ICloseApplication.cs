/*
 * Contract with a single parameterless void method for closing the application.
 */
namespace AlviNo
{
    public interface ICloseApplication
    {
        void closeApplication();
    }
}
