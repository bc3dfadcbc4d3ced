namespace SCM.WMS7.DTO.Search.Sys
{
    public class SkuPackInfo
    {
    }
}
