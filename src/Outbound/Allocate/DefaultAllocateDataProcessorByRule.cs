/*
 * Allocates an order detail's quantity by walking the allocation rule lines that apply to its SKU.
 * Allocate initialises the SKU rule provider with the SKU owner (falling back to the order owner)
 * and the SKU. It then has the rule inventory provider register the SKU's allocate rule and return
 * rule lines matched against the detail's lot attributes. For each rule line it fetches stock and
 * lets the shared AllocateInvProcessor take what it can, until the quantity is covered.
 * SetAllocateRuleInvProvide must be called before Allocate.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Outbound.Inv;
using SCM.WMS7.Service.Setting.AllocateRule;
using SCM.WMS7.Service.SkuManage.SkuRuleProvide;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.Outbound.Allocate
{
    public partial class DefaultAllocateDataProcessorByRule : AllocateDataProcessorBase, IAllocateDataProcessorByRule
    {
        private IWmsWorkContext workContext;
        private ISkuRuleProvide skuRuleProvide;
        private AllocateInvProcessor allocateInvProcessor;
        private IAllocationRuleInvProvide ruleInvProvide;
        private CacheShippingOrderRelatedData relatedData;

        public DefaultAllocateDataProcessorByRule(IWmsWorkContext workContext,ISkuRuleProvide skuRuleProvide
            , AllocateInvProcessor allocateInvProcessor, CacheShippingOrderRelatedData relatedData)
        {
            this.workContext = workContext;
            this.skuRuleProvide = skuRuleProvide;
            this.allocateInvProcessor = allocateInvProcessor;
            this.relatedData = relatedData;
        }

        public void SetAllocateRuleInvProvide(IAllocationRuleInvProvide ruleInvProvide)
        {
            this.ruleInvProvide = ruleInvProvide;
        }

        public override List<AllocateInvData> Allocate(shipping_order_detail detail, decimal? qty = null)
        {
            decimal allocateQty = CalcAllocateQty(detail, qty);
            if (allocateQty <= 0m)
            {
                return new List<AllocateInvData>();
            }
            // Must run before GetAllocateRuleDetails and GetAllocateInvProcess, which read its
            // AllocateRuleId and RotationRuleId.
            skuRuleProvide.Init(detail.SKU_OWNER_ID ?? detail.OWNER_ID, detail.SKU_ID);
            List<allocate_rule_detail> ruleDetails = GetAllocateRuleDetails(detail, allocateQty);
            
            List<AllocateInvData> datas = new List<AllocateInvData>();
            var allocateInvProcess = GetAllocateInvProcess();
            List<string> skuIds = new List<string>() { detail.SKU_ID };
            decimal restAllocateInvQty = allocateQty;
            foreach (var ruleDetail in ruleDetails)
            {
                // The provider must be set through SetAllocateRuleInvProvide before Allocate runs.
                List<vinventory> invs = this.ruleInvProvide.GetInvs(ruleDetail, skuIds);
                // Passes only the still-unallocated quantity, so a rule line covers only what
                // earlier lines left over.
                var invDatas = allocateInvProcess.AllocateInv(ruleDetail, invs, restAllocateInvQty, true);
                datas.AddRange(invDatas);
                // E.g. need 10 and the first line yields 7, so the second line is asked for 3; the
                // loop stops once the remainder reaches 0 or below.
                restAllocateInvQty -= invDatas.Sum(n => n.AllocatedQty);
                if (restAllocateInvQty <= 0)
                {
                    break;
                }
            }
            return datas;
        }

        private List<allocate_rule_detail> GetAllocateRuleDetails(shipping_order_detail detail, decimal allocateQty)
        {
            // Tells the provider which SKU and quantity are being allocated before the rule is
            // registered in Prepare mode.
            ruleInvProvide.SetAllocateQtyDatas(new List<AllocationRuleInvProvideQtyData>() {
                new AllocationRuleInvProvideQtyData { SkuId = detail.SKU_ID,Qty = allocateQty}});
            this.ruleInvProvide.Register(this.skuRuleProvide.AllocateRuleId, DTO.Enum.ExcuteMode.Prepare);
            shipping_detail_lot outboundOrderLot = relatedData.GetDetailLot(detail.LINE_ID);
            // Copies the detail's lot record into lot attributes; the vendor comes from the order
            // detail itself.
            LotAttributeDTO lotAttr = AutoMapperTool.Map<shipping_detail_lot, LotAttributeDTO>(outboundOrderLot);
            lotAttr.VENDOR_ID = detail.VENDOR_ID;
            return ruleInvProvide.GetRuleDetails(detail.OWNER_ID, lotAttr, null, this.skuRuleProvide.RotationRuleId);
        }

        /// <summary>
        /// 获取分派类
        /// </summary>
        /// <returns></returns>
        private AllocateInvProcessor GetAllocateInvProcess()
        {
            // Options are reset on the shared processor on every Allocate call, keeping inventory
            // available quantity and applying the SKU's rotation rule.
            allocateInvProcessor.SetOptions(new AllocateInvOptions()
            {
                IsKeepInvAvailableQty = true,
                RotationRuleId = skuRuleProvide.RotationRuleId
            });
            return allocateInvProcessor;
        }
    }
}
