namespace SCM.WMS7.Proxy.ApiClientEx
{
    public class CoreQuery
    {
        public object ParmsObj { get; set; }
        public bool IgnoreEnvelope { get; set; }
    }
}
