// Stand-in for the maker's framework (Quantum.FrameWorkCore.Cache), which can't be had: sends an HttpItem
// with HttpClient and returns status and body (a failure to connect gives no status and the error text).
namespace Quantum.FrameWorkCore.Cache
{
    using global::System;
    using global::System.Net.Http;
    using global::System.Net.Http.Headers;
    using global::System.Text;

    public class HttpHelper
    {
        private static readonly HttpClient client = new HttpClient { Timeout = global::System.Threading.Timeout.InfiniteTimeSpan };

        public HttpResult GetHtml(HttpItem item)
        {
            if (item == null)
                throw new ArgumentNullException(nameof(item));
            using (var request = new HttpRequestMessage(new HttpMethod(string.IsNullOrEmpty(item.Method) ? "GET" : item.Method.ToUpperInvariant()), item.URL))
            using (var cancel = new global::System.Threading.CancellationTokenSource(item.Timeout > 0 ? item.Timeout : 100000))
            {
                if (item.Postdata != null && request.Method != HttpMethod.Get)
                {
                    var content = new ByteArrayContent((item.PostEncoding ?? Encoding.UTF8).GetBytes(item.Postdata));
                    content.Headers.ContentType = MediaTypeHeaderValue.Parse(string.IsNullOrEmpty(item.ContentType) ? "text/plain" : item.ContentType);
                    request.Content = content;
                }
                try
                {
                    using (var response = client.SendAsync(request, cancel.Token).GetAwaiter().GetResult())
                    {
                        var bytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                        var encoding = item.Encoding;
                        if (encoding == null)
                        {
                            var charset = response.Content.Headers.ContentType?.CharSet;
                            try { encoding = string.IsNullOrEmpty(charset) ? Encoding.UTF8 : Encoding.GetEncoding(charset.Trim('"')); }
                            catch (ArgumentException) { encoding = Encoding.UTF8; }
                        }
                        return new HttpResult
                        {
                            StatusCode = response.StatusCode,
                            StatusDescription = response.ReasonPhrase,
                            Html = encoding.GetString(bytes)
                        };
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException)
                {
                    return new HttpResult { StatusCode = 0, StatusDescription = ex.Message, Html = ex.Message };
                }
            }
        }
    }
}
