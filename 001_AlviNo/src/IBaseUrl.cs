/*
 * Contract for a type that returns a base URL as a string.
 */
namespace AlviNo
{
    public interface IBaseUrl
    {
        string GetBaseUrl();
    }
}
