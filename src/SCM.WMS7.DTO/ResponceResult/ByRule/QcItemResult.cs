namespace SCM.WMS7.DTO.ResponceResult.ByRule
{
    public class QcItemResult
    {
    }
}
