// Stand-in for the maker's framework (Quantum.Applications.Infrastructure.DataValue), which can't be had: a
// value that a customer's web API gives. The request object is POSTed as JSON to the address; the answer is
// read into the response type, and the parser (IParse) picks the value out.
namespace Quantum.Applications.Infrastructure.DataValue
{
    using global::System;
    using global::System.Net.Http;
    using global::System.Text;

    public class RestAPIDataValue
    {
        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(100) };

        private string address;
        private object request;
        private Type responseType;
        private IParse parser;

        public void Init(string apiAddress)
        {
            if (string.IsNullOrWhiteSpace(apiAddress))
                throw new ArgumentException("No API address.", nameof(apiAddress));
            address = apiAddress.Trim();
        }

        public void SetRequest<T>(T request)
        {
            this.request = request;
        }

        /// <summary>The type the answer is read into (null: the answer stays text).</summary>
        public void SetResponse(Type responseType)
        {
            this.responseType = responseType;
        }

        /// <summary>The parser that turns the answer into the value (null: the answer is the value).</summary>
        public void SetResponseParse(IParse parser)
        {
            this.parser = parser;
        }

        /// <summary>Calls the API; throws when it does not answer with success.</summary>
        public object GetValue()
        {
            if (address == null)
                throw new InvalidOperationException("Init was not called.");
            var body = global::Newtonsoft.Json.JsonConvert.SerializeObject(request);
            using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
            using (var response = client.PostAsync(address, content).GetAwaiter().GetResult())
            {
                var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"{address} answered {(int)response.StatusCode} {response.ReasonPhrase}: {text}");
                object answer = responseType == null || responseType == typeof(string)
                    ? text
                    : global::Newtonsoft.Json.JsonConvert.DeserializeObject(text, responseType);
                return parser == null ? answer : parser.Parse(answer);
            }
        }
    }
}
