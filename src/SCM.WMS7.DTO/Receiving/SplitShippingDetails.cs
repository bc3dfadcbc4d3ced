namespace SCM.WMS7.DTO.Receiving
{
    public class SplitShippingDetails
    {
    }
}
