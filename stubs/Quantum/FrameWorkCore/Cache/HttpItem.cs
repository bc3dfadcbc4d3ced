// Stand-in for the maker's framework (Quantum.FrameWorkCore.Cache), which can't be had: an HTTP request for HttpHelper.
namespace Quantum.FrameWorkCore.Cache
{
    public class HttpItem
    {
        public string URL { get; set; }
        /// <summary>GET (default) or POST, PUT, ...</summary>
        public string Method { get; set; } = "GET";
        public string ContentType { get; set; } = "text/html";
        /// <summary>The body sent with a POST/PUT.</summary>
        public string Postdata { get; set; }
        /// <summary>How the answer is read (default: the charset the server names, else UTF-8).</summary>
        public global::System.Text.Encoding Encoding { get; set; }
        /// <summary>How the body is written (default UTF-8).</summary>
        public global::System.Text.Encoding PostEncoding { get; set; }
        /// <summary>Time allowed for the whole call, in milliseconds (default 100 s).</summary>
        public int Timeout { get; set; } = 100000;
    }
}
