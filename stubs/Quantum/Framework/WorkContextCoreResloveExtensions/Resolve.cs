// Stand-in for the maker's framework (Quantum.Framework.WorkContextCoreResloveExtensions), which can't be had: declared from its uses in src/.
namespace Quantum.Framework.WorkContextCoreResloveExtensions
{
    public class Resolve<T>
    {
    }
}
