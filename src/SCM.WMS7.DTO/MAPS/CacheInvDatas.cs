namespace SCM.WMS7.DTO.MAPS
{
    public static class CacheInvDatas
    {
    }
}
