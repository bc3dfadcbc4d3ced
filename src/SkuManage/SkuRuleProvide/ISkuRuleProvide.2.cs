/*
 * Declares lookup of the allocation rule id and rotation rule id for one owner and SKU.
 */
namespace SCM.WMS7.Service.SkuManage.SkuRuleProvide
{
    public interface ISkuRuleProvide
    {
        void Init(string ownerId,string skuId);
        string AllocateRuleId { get; }
        string RotationRuleId { get; }
    }
}
