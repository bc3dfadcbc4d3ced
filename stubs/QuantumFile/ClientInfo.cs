// Stand-in for the maker's framework (QuantumFile), which can't be had: declared from its uses in src/.
namespace QuantumFile
{
    public class ClientInfo
    {
    }
}
