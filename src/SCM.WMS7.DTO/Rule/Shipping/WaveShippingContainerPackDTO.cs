namespace SCM.WMS7.DTO.Rule.Shipping
{
    public class WaveShippingContainerPackDTO
    {
    }
}
