/*
 * Init takes owner and sku ids; two read-only properties then give allocation and rotation rule
 * ids.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.SkuManage.SkuRuleProvide
{
    /// <summary>
    /// SKU 规则提供类
    /// </summary>
    public interface ISkuRuleProvide
    {
        void Init(string ownerId, string skuId);

        string AllocateRuleId { get; }

        string RotationRuleId { get; }
    }
}
