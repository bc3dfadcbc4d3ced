/*
 * Holds a token request's grant_type and code, both plain strings.
 */
namespace SCM.WMS7.Service.ThreeCarrierInterface.Sign
{
    public class JDTokenRequest
    {
        public string grant_type { get; set; }
        public string code { get; set; }
    }
}
