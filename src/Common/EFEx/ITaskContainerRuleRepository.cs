namespace SCM.WMS7.Service.Common.EFEx
{
    public interface ITaskContainerRuleRepository
    {
    }
}
