// Stand-in for the maker's framework (Quantum.FrameWorkCore.Utility), which can't be had: a pair of values.
namespace Quantum.FrameWorkCore.Utility
{
    public class ComboxClass<T1, T2>
    {
        public T1 v1 { get; set; }
        public T2 v2 { get; set; }
    }
}
