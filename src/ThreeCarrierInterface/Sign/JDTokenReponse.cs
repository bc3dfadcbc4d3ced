/*
 * Holds a token reply: an integer code and the access_token string.
 */
namespace SCM.WMS7.Service.ThreeCarrierInterface.Sign
{
    public class JDTokenReponse
    {
        public int code { get; set; }
        public string access_token { get; set; }
    }
}
