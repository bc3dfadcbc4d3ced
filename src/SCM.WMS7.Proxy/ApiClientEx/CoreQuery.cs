namespace SCM.WMS7.Proxy.ApiClientEx
{
    public class CoreQuery
    {
        public object ParmsObj { get; set; }
        public bool IgnoreEnvelope { get; set; }

        /// <summary>The query string of the call (without "?"): the parameters ParmsObj renders.</summary>
        public override string ToString()
        {
            return ParmsObj?.ToString() ?? string.Empty;
        }
    }
}
