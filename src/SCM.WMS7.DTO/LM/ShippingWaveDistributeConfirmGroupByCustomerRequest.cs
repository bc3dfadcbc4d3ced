namespace SCM.WMS7.DTO.LM
{
    public class ShippingWaveDistributeConfirmGroupByCustomerRequest
    {
    }
}
