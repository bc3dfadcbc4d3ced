namespace SCM.WMS7.DTO.Api.Telvovik
{
    public class ReceivingDZeroOutWarehouseApiDTO
    {
    }
}
