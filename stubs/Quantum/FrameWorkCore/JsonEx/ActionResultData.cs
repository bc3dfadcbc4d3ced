// Stand-in for the maker's framework (Quantum.FrameWorkCore.JsonEx), which can't be had: a value wrapped for
// serialisation as { "Data": ... }.
namespace Quantum.FrameWorkCore.JsonEx
{
    public class ActionResultData<T>
    {
        public ActionResultData(T data)
        {
            Data = data;
        }

        public T Data { get; }
    }
}
