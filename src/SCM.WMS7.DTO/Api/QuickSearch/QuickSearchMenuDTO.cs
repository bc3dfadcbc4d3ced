namespace SCM.WMS7.DTO.Api.QuickSearch
{
    public class QuickSearchMenuDTO
    {
    }
}
