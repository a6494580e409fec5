/*
 * Contract with one parameterless method that returns a bool for network connectivity.
 */
namespace AlviNo
{
    public interface INetworkConnectivity
    {
        bool networkConnectivity();
    }
}
