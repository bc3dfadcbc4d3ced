namespace SCM.WMS7.DTO.SystemSetting.PDASetting
{
    public static class WorkContextCommon
    {
    }
}
