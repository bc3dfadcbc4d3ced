namespace SCM.WMS7.DTO.BillDto
{
    public class ShippingDetailHistoryMessageDTO
    {
    }
}
