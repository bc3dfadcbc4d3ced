namespace SCM.WMS7.DTO.Criteria
{
    public class SkuCache
    {
    }
}
