namespace SCM.WMS7.DTO.ShippingState
{
    public class SplitOrderArgs
    {
    }
}
