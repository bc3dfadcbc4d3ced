// Stand-in for the maker's framework (Quantum.Applications.Infrastructure.DataValue), which can't be had: declared from its uses in src/.
namespace Quantum.Applications.Infrastructure.DataValue
{
    public class RestAPIDataValue
    {
    }
}
