namespace SCM.WMS7.Service.Common.SysSetting
{
    public class Register
    {
    }
}
