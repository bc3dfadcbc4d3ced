// Stand-in for the maker's framework (Quantum.Applications.Infrastructure.MatchConstraint), which can't be had: declared from its uses in src/.
namespace Quantum.Applications.Infrastructure.MatchConstraint
{
    public interface IMatchConstraint
    {
    }
}
