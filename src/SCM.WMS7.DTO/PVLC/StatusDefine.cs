namespace SCM.WMS7.DTO.PVLC
{
    public static class StatusDefine
    {
    }
}
