namespace SCM.WMS7.Service.StoreStructure
{
    public class SkuMutexRuleOperationDesc
    {
    }
}
