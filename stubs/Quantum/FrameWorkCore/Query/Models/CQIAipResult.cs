// Stand-in for the maker's framework (Quantum.FrameWorkCore.Query.Models), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.Query.Models
{
    public class CQIAipResult
    {
    }
}
