namespace SCM.WMS7.DTO.BasicQuery
{
    public class PutawayLocSkuValid
    {
    }
}
