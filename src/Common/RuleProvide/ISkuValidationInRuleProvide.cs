/*
 * InitSku takes the owner and SKU ids plus an optional SKU owner id that defaults to null,
 * InitOrder takes a receipt id, and both lookups take a list of receipt details.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.RuleProvide
{
    public interface ISkuValidationInRuleProvide
    {
        void InitSku(string ownerId, string skuId,string skuOwnerId =null);
        void InitOrder(string receiptId);

        validation_in_rule_detail GetRule(List<receipt_detail> details);

        decimal GetExcessQty(List<receipt_detail> details);
    }
}
