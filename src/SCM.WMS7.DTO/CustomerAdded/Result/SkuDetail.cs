namespace SCM.WMS7.DTO.CustomerAdded.Result
{
    public class SkuDetail
    {
    }
}
