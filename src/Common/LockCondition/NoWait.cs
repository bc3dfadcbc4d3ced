namespace SCM.WMS7.Service.Common.LockCondition
{
    public class NoWait
    {
    }
}
