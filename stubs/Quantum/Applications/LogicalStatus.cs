// Stand-in for the maker's framework (Quantum.Applications), which can't be had: declared from its uses in src/.
namespace Quantum.Applications
{
    public enum LogicalStatus
    {
        Sure,
        NotSure,
    }
}
