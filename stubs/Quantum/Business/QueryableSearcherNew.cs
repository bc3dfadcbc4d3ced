// Stand-in for the maker's framework (Quantum.Business), which can't be had: declared from its uses in src/.
namespace Quantum.Business
{
    public class QueryableSearcherNew<T>
    {
    }
}
