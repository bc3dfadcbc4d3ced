/*
 * Base for wrappers around another IAllocationRuleInvProvide. SetProvide must receive the inner
 * provider before any call. Register, SetAllocateQtyDatas and GetRuleDetails pass straight through
 * to it; GetRuleDetails may also be overridden. Each subclass supplies its own GetInvs, so
 * wrappers can be stacked, each working on the rows returned by the one inside.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv.TempUsed;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.Inv
{
    public abstract class AllocationRuleInvProvideDecorator : IAllocationRuleInvProvide
    {
        /// <summary>
        /// Null until SetProvide is called; every forwarded call fails without it.
        /// </summary>
        protected IAllocationRuleInvProvide provide;
        public void SetProvide(IAllocationRuleInvProvide provide)
        {
            this.provide = provide;
        }
        public abstract List<vinventory> GetInvs(allocate_rule_detail detail, List<string> skuIds);
        public virtual List<allocate_rule_detail> GetRuleDetails(string ownerId, LotAttributeDTO lot = null, string[] trackingLotFields = null,string rotationRuleId= null)
        {
            return provide.GetRuleDetails(ownerId, lot, trackingLotFields, rotationRuleId);
        }
        public void Register(string ruleId, ExcuteMode ExcuteMode = ExcuteMode.Allocate)
        {
            provide.Register(ruleId, ExcuteMode);
        }

        public void SetAllocateQtyDatas(List<AllocationRuleInvProvideQtyData> allocateQtyDatas)
        {
            provide.SetAllocateQtyDatas(allocateQtyDatas);
        }
    }
}
