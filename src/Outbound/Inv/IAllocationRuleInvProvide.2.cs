/*
 * Declares the inventory source for allocation rules. Register takes a rule id,
 * SetAllocateQtyDatas supplies quantity data, GetRuleDetails looks up details by owner with
 * optional lot filters, and GetInvs returns inventories for one detail and a set of SKUs.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.Inv
{
    /// <summary>
    /// 分配规则库存提供器
    /// </summary>
    public interface IAllocationRuleInvProvide
    {
        /// <summary>
        /// When omitted, ExcuteMode is the enum's default, which is its zero value.
        /// </summary>
        void Register(string ruleId, ExcuteMode ExcuteMode = default);

        void SetAllocateQtyDatas(List<AllocationRuleInvProvideQtyData> allocateQtyDatas);

        List<allocate_rule_detail> GetRuleDetails(string ownerId, LotAttributeDTO lot = null, string[] trackingLotFields = null, string rotationRuleId = null);

        List<vinventory> GetInvs(allocate_rule_detail detail, List<string> skuIds);
    }
}
