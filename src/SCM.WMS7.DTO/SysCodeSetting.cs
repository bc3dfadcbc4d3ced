namespace SCM.WMS7.DTO
{
    public class SysCodeSetting
    {
    }
}
