namespace SCM.WMS7.DTO.Api.TMS7
{
    public static class KVConstant
    {
    }
}
