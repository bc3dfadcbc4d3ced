namespace SCM.WMS7.DTO.Other.Base
{
    public class ShippingOrderDaiBanArgsDTO
    {
    }
}
