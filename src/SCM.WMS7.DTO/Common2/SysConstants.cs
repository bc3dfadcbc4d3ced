namespace SCM.WMS7.DTO.Common2
{
    public static class SysConstants
    {
    }
}
