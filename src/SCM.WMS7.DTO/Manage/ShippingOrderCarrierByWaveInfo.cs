namespace SCM.WMS7.DTO.Manage
{
    public class ShippingOrderCarrierByWaveInfo
    {
    }
}
