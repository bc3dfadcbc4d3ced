namespace SCM.WMS7.DTO.Enum.QuickSearch
{
    public class BusinessDataSearchType
    {
    }
}
