/*
 * Pairs TTID with DomainName; both are plain strings, null until set.
 */
namespace SCM.WMS7.Proxy.RFModel
{
    public class DTOEditDomain
    {
        public string TTID { get; set; }
        public string DomainName { get; set; }
    }
}
