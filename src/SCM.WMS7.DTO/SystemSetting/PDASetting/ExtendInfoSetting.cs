namespace SCM.WMS7.DTO.SystemSetting.PDASetting
{
    public class ExtendInfoSetting<T>
    {
    }
}
