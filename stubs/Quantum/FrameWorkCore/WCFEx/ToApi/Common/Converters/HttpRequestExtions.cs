// Stand-in for the maker's framework (Quantum.FrameWorkCore.WCFEx.ToApi.Common.Converters), which can't be
// had: reading a named value of a request the way ASP.NET's Request[key] did (query, then form, cookie, header).
namespace Quantum.FrameWorkCore.WCFEx.ToApi.Common.Converters
{
    using global::Microsoft.AspNetCore.Http;

    public static class HttpRequestExtions
    {
        /// <summary>The value named <paramref name="key"/>: query string, else form, else cookie, else header; null when absent.</summary>
        public static string Item(this HttpRequest request, string key)
        {
            if (request == null || string.IsNullOrEmpty(key))
                return null;
            if (request.Query.TryGetValue(key, out var q))
                return q.ToString();
            if (request.HasFormContentType && request.Form.TryGetValue(key, out var f))
                return f.ToString();
            if (request.Cookies.TryGetValue(key, out var c))
                return c;
            if (request.Headers.TryGetValue(key, out var h))
                return h.ToString();
            return null;
        }
    }
}
