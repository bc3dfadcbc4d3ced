namespace SCM.WMS7.DTO.Config
{
    public class ReceiptLoadingTypeDTO
    {
    }
}
