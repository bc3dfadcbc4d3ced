// Stand-in for the maker's framework (Quantum.Applications.RemotingProxy), which can't be had: declared from its uses in src/.
namespace Quantum.Applications.RemotingProxy
{
    public class WebApiClient
    {
    }
}
