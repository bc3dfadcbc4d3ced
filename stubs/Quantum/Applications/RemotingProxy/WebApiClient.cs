// Stand-in for the maker's framework (Quantum.Applications.RemotingProxy), which can't be had: a JSON web API
// client. CreateHttpClient sets the action (relative to the base address), the HTTP method (the name of the
// caller's method enum value: Get, Post, Put, Delete), the time allowed and the headers; Invoke sends the
// request (as JSON in the body, or nothing for GET) and reads the JSON answer.
namespace Quantum.Applications.RemotingProxy
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Net.Http;
    using global::System.Text;

    public class WebApiClient
    {
        private static readonly HttpClient client = new HttpClient { Timeout = global::System.Threading.Timeout.InfiniteTimeSpan };

        private readonly string baseUrl;
        private string action;
        private HttpMethod method = HttpMethod.Post;
        private TimeSpan timeout = TimeSpan.FromSeconds(100);
        private Dictionary<string, string> headers = new Dictionary<string, string>();

        public WebApiClient(string baseUrl)
        {
            this.baseUrl = baseUrl ?? string.Empty;
        }

        /// <summary>Sets what the next Invoke calls; <paramref name="timeoutSeconds"/> of 0 or less keeps 100 s.</summary>
        public void CreateHttpClient<TMethod>(string action, TMethod method, int timeoutSeconds = 100, Dictionary<string, string> headers = null) where TMethod : struct, Enum
        {
            this.action = action ?? string.Empty;
            this.method = new HttpMethod(method.ToString().ToUpperInvariant());
            this.timeout = TimeSpan.FromSeconds(timeoutSeconds > 0 ? timeoutSeconds : 100);
            this.headers = headers ?? new Dictionary<string, string>();
        }

        /// <summary>Sends <paramref name="request"/> and reads the answer as TResponse; throws when the answer is not a success.</summary>
        public TResponse Invoke<TRequest, TResponse>(TRequest request)
        {
            var url = Combine(baseUrl, action);
            using (var message = new HttpRequestMessage(method, url))
            using (var cancel = new global::System.Threading.CancellationTokenSource(timeout))
            {
                foreach (var h in headers)
                {
                    if (!message.Headers.TryAddWithoutValidation(h.Key, h.Value))
                        throw new ArgumentException($"Header {h.Key} can't be sent.");
                }
                if (method != HttpMethod.Get && request != null)
                    message.Content = new StringContent(global::Newtonsoft.Json.JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
                using (var response = client.SendAsync(message, cancel.Token).GetAwaiter().GetResult())
                {
                    var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (!response.IsSuccessStatusCode)
                        throw new HttpRequestException($"{url} answered {(int)response.StatusCode} {response.ReasonPhrase}: {text}");
                    if (typeof(TResponse) == typeof(string))
                        return (TResponse)(object)text;
                    return string.IsNullOrWhiteSpace(text) ? default(TResponse) : global::Newtonsoft.Json.JsonConvert.DeserializeObject<TResponse>(text);
                }
            }
        }

        private static string Combine(string root, string relative)
        {
            if (string.IsNullOrEmpty(relative))
                return root;
            if (relative.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || relative.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return relative;
            return root.TrimEnd('/') + "/" + relative.TrimStart('/');
        }
    }
}
