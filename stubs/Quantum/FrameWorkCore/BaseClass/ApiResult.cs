// Stand-in for the maker's framework (Quantum.FrameWorkCore.BaseClass), which can't be had: the answer of
// a web API call with typed data: flag (success), result code (0 = success), message, data and token.
namespace Quantum.FrameWorkCore.BaseClass
{
    public class ApiResult<T>
    {
        public bool flag { get; set; }
        public int resultCode { get; set; }
        public string msg { get; set; }
        public T data { get; set; }
        public string token { get; set; }
    }
}
