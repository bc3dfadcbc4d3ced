namespace SCM.WMS7.DTO.Customization.SOLRILIO
{
    public class TTTransferOrderEditDTO
    {
    }
}
