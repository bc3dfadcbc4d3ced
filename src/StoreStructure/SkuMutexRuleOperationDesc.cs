namespace SCM.WMS7.Service.StoreStructure
{
    /// <summary>Operations of the SKU mutex rules, named for their locks.</summary>
    public class SkuMutexRuleOperationDesc
    {
        public const string SkuMutexRuleAddDetail = "SkuMutexRuleAddDetail";
    }
}
