namespace SCM.WMS7.DTO.CommonEntity.SysDataEntity
{
    public static class UtilityService
    {
    }
}
