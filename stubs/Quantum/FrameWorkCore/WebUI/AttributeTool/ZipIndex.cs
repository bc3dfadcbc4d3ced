// Stand-in for the maker's framework (Quantum.FrameWorkCore.WebUI.AttributeTool), which can't be had: a value paired
// with its position (new ZipIndex<T1, T2>(mergeFlag, index)).
namespace Quantum.FrameWorkCore.WebUI.AttributeTool
{
    public class ZipIndex<T1, T2>
    {
        public ZipIndex(T1 mergeFlag, T2 index)
        {
            MergeFlag = mergeFlag;
            Index = index;
        }

        public T1 MergeFlag { get; set; }

        public T2 Index { get; set; }
    }
}
