namespace SCM.WMS7.DTO.Common.Calvinix
{
    public class OrderTransferMessageDTO
    {
    }
}
