namespace SCM.WMS7.DTO.ExpandAttribute
{
    public class ShippingWaveStockPickQueryResponeDTO
    {
    }
}
