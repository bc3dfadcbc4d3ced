namespace SCM.WMS7.DTO.Trans
{
    public class CancelReceiptAndShippingOrderResult
    {
    }
}
