// Stand-in for the maker's framework (Quantum.FrameWorkCore.ExceptionEx), which can't be had: thrown
// when a row changed under an optimistic (timestamp) update.
namespace Quantum.FrameWorkCore.ExceptionEx
{
    public class EFConcurrencyException : global::System.Exception
    {
        public EFConcurrencyException(string message)
            : base(message)
        {
        }
    }
}
