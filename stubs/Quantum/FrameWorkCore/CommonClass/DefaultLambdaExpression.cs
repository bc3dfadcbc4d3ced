// Stand-in for the maker's framework (Quantum.FrameWorkCore.CommonClass), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.CommonClass
{
    public class DefaultLambdaExpression<T>
    {
    }
}
