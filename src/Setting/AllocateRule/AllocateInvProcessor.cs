namespace SCM.WMS7.Service.Setting.AllocateRule
{
    public class AllocateInvProcessor
    {
    }
}
