namespace SCM.WMS7.Service.ThreeCarrierInterface.Sign
{
    public class JDTokenReponse
    {
    }
}
