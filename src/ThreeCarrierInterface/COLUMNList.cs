namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    public class COLUMNList
    {
    }
}
