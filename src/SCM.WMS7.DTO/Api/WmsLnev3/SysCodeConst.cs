namespace SCM.WMS7.DTO.Api.WmsLnev3
{
    public static class SysCodeConst
    {
    }
}
