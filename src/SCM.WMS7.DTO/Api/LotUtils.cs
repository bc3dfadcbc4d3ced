namespace SCM.WMS7.DTO.Api
{
    public static class LotUtils
    {
    }
}
