namespace SCM.WMS7.DTO.Api.SonyApiDTO
{
    public class ReceiptDetailReceiveDto
    {
    }
}
