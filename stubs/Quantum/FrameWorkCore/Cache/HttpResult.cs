// Stand-in for the maker's framework (Quantum.FrameWorkCore.Cache), which can't be had: the answer HttpHelper gives.
namespace Quantum.FrameWorkCore.Cache
{
    public class HttpResult
    {
        public global::System.Net.HttpStatusCode StatusCode { get; set; }
        public string StatusDescription { get; set; }
        /// <summary>The body of the answer as text.</summary>
        public string Html { get; set; }
    }
}
