// Stand-in for the maker's framework (Quantum.FrameWorkCore.BaseClass), which can't be had: reading the caller's
// browser or client from the request (Request.GetUserAgent()).
namespace Quantum.FrameWorkCore.BaseClass
{
    using global::Microsoft.AspNetCore.Http;

    public static class HttpRequestExtensions
    {
        /// <summary>The User-Agent header of the request; null when there is no request or no header.</summary>
        public static string GetUserAgent(this HttpRequest request)
        {
            if (request == null)
                return null;
            var value = request.Headers["User-Agent"].ToString();
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }
}
