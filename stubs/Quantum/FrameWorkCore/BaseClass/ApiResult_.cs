// Stand-in for the maker's framework (Quantum.FrameWorkCore.BaseClass), which can't be had: the answer of
// a web API call: flag (success), result code (0 = success), message, data and, for log-in calls, a token.
namespace Quantum.FrameWorkCore.BaseClass
{
    public class ApiResult
    {
        public bool flag { get; set; }
        public int resultCode { get; set; }
        public string msg { get; set; }
        public object data { get; set; }
        public string token { get; set; }
    }
}
