/*
 * SKU validation rule provider: InitSku sets owner and SKU, with skuOwnerId optional, InitOrder
 * sets a receipt ID, and GetRule and GetExcessQty work from a receipt detail list.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.RuleProvide
{
    /// <summary>
    /// 商品验收规则提供类接口
    /// </summary>
    public interface ISkuValidationInRuleProvide
    {
        void InitSku(string ownerId, string skuId, string skuOwnerId = null);
        void InitOrder(string receiptId);
        /// <summary>
        /// 根据条件获取验收规则
        /// </summary>
        validation_in_rule_detail GetRule(List<receipt_detail> details);

        decimal GetExcessQty(List<receipt_detail> details);
    }
}
