namespace SCM.WMS7.DTO.Query.COConfig
{
    public class JALVOVIKSupplyTrayQuery
    {
    }
}
