// Stand-in for the maker's framework (Quantum.FrameWorkCore.ExceptionEx), which can't be had: the string
// checks that guard clauses use ("x".IsNotNullOrEmpty()).
namespace Quantum.FrameWorkCore.ExceptionEx
{
    public static class StringCheckExtensions
    {
        public static bool IsNotNullOrEmpty(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }
    }
}
