namespace SCM.WMS7.DTO.Query.SearchHelper
{
    public static class Yn
    {
    }
}
