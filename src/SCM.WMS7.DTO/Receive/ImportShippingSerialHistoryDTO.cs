namespace SCM.WMS7.DTO.Receive
{
    public class ImportShippingSerialHistoryDTO
    {
    }
}
