namespace SCM.WMS7.DTO.Api.TriggerSetting
{
    public class TriggerSettingDTO
    {
    }
}
