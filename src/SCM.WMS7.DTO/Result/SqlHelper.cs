namespace SCM.WMS7.DTO.Result
{
    public static class SqlHelper
    {
    }
}
