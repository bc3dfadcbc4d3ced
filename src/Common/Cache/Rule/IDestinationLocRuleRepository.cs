namespace SCM.WMS7.Service.Common.Cache.Rule
{
    public interface IDestinationLocRuleRepository
    {
    }
}
