/*
 * Picks inventory through the SKU's allocation and rotation rules, or the owner's rules when the
 * SKU has none. Generate resolves both rule ids and asks the allocation-rule provider for the rule
 * detail lines. It then walks those lines in order, allocating against each line's inventory until
 * the wanted quantity is covered. The rule ids and the optional lot condition are instance state
 * that is read when the provider is queried. SetLotCondition must come before Generate to take
 * effect.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv.AllocationInvProvide;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.Inv;
using SCM.WMS7.Service.Outbound.Wave;
using SCM.WMS7.Service.Setting.AllocateRule;
using SCM.WMS7.Service.VAS.Wave;
using Panda.DynamicWebApi.Attributes;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Query;
using Quantum.Framework;

namespace SCM.WMS7.Service.VAS.OrderStockupProcessor.Strategy
{
    public partial class OrderStockupByRule : OrderStockupBaseStrategy
    {
        private string allocateRuleId;
        private string rotationRuleId;

        //临时属性，用于从外部传批次
        private LotAttributeDTO lotCondition;

        public OrderStockupByRule(IWmsWorkContext workContext, CacheOwnerInfo ownerInfo, ISkuPackService skuPackService, BaseService fillService) : base(workContext, ownerInfo, skuPackService, fillService)
        {

        }

        public override List<production_stockup_detail> Generate(WaveOrderDistributeInfo processData)
        {
            var skuId = processData.SKU_ID;
            this.SetAllocateRuleId(processData);
            this.SetRotationRuleId(processData);

            var ruleInvProvide = GetAllocationRuleInvProvide(processData);
            var processor = GetAllocateInvProcess();
            var skuIds = new List<string>() { skuId };
            var allocationRuleDetails = GetAllocateRuleDetails(ruleInvProvide, processData);

            List<production_stockup_detail> details = new List<production_stockup_detail>();
            foreach (var ruleDetail in allocationRuleDetails)
            {
                var datas = ruleInvProvide.GetInvs(ruleDetail, skuIds);
                // Each rule line is offered the whole amount still wanted; ReduceAllocateData
                // lowers that amount after each line.
                var allocationResults = processor.AllocateInv(ruleDetail, datas, processData.WAIT_DISTRIBUTE_QTY, true);
                // A piece-level rule line hands no pack; the stock-up is then in the SKU's each pack (as OrderStockupByInv's).
                this.skuPackService.Init(processData.PACK_ID);
                allocationResults.Where(n => n.PackDetail == null).ToList().ForEach(n => n.PackDetail = this.skuPackService.EAPack);

                //生成备货信息
                var tmpDetails = this.GenerateDetails(processData, allocationResults);
                details.AddRange(tmpDetails);
                // Example: with 10 wanted, the first rule line allocates 6 and leaves 4, and the
                // second allocates 4 and ends the loop. This step lowers WAIT_DISTRIBUTE_QTY on
                // the caller's object. If the rule lines run out first, the details found so far
                // are returned with no error.
                ReduceAllocateData(allocationResults, processData);

                if (processData.WAIT_DISTRIBUTE_QTY <= 0)
                {
                    break;
                }
            }

            return details;
        }

        /// <summary>
        /// The registered allocation-rule stock provider (as the wave distributors take it).
        /// </summary>
        private IAllocationRuleInvProvide GetAllocationRuleInvProvide(WaveOrderDistributeInfo processData)
        {
            return workContext.Resolve<IAllocationRuleInvProvide>();
        }

        /// <summary>
        /// The allocation processor, keeping the stock rows' available quantities and ordering by the rotation rule set
        /// for the line (as DefaultAllocateDataProcessorByRule sets it up).
        /// </summary>
        private AllocateInvProcessor GetAllocateInvProcess()
        {
            var processor = workContext.Resolve<AllocateInvProcessor>();
            processor.SetOptions(new AllocateInvOptions()
            {
                IsKeepInvAvailableQty = true,
                RotationRuleId = rotationRuleId
            });
            return processor;
        }

        private void ReduceAllocateData(List<AllocateInvData> allocationData, WaveOrderDistributeInfo processData)
        {
            processData.WAIT_DISTRIBUTE_QTY -= allocationData.Sum(n => n.AllocatedQty);
        }

        private void SetAllocateRuleId(WaveOrderDistributeInfo processData)
        {
            var skuRule = ownerInfo.GetSkuRule(processData.SKU_OWNER_ID, processData.SKU_ID);
            allocateRuleId = skuRule.ALLOCATE_RULE_ID;
            // A SKU-level allocation rule wins; an empty one falls back to the owner's rule.
            // SetRotationRuleId below follows the same order.
            allocateRuleId = !string.IsNullOrEmpty(allocateRuleId) ? allocateRuleId : ownerInfo.GetOwner(processData.OWNER_ID).ALLOCATE_RULE_ID;
        }

        private void SetRotationRuleId(WaveOrderDistributeInfo processData)
        {
            var skuRule = ownerInfo.GetSkuRule(processData.SKU_OWNER_ID, processData.SKU_ID);
            rotationRuleId = skuRule.ROTATION_RULE_ID;
            rotationRuleId = !string.IsNullOrEmpty(rotationRuleId) ? rotationRuleId : ownerInfo.GetOwner(processData.OWNER_ID).ROTATION_RULE_ID;

        }

        private List<allocate_rule_detail> GetAllocateRuleDetails(IAllocationRuleInvProvide ruleInvProvide, WaveOrderDistributeInfo processData)
        {
            // The provider gets the SKU and the quantity wanted. It is then registered with the
            // allocation rule in process mode. Only after that are its rule details requested for
            // the owner, lot condition and rotation rule.
            var qtyDatas = new List<AllocationRuleInvProvideQtyData>() { new AllocationRuleInvProvideQtyData() { SkuId = processData.SKU_ID, Qty = processData.WAIT_DISTRIBUTE_QTY } };
            ruleInvProvide.SetAllocateQtyDatas(qtyDatas);

            ruleInvProvide.Register(allocateRuleId, ExcuteMode.Process);
            return ruleInvProvide.GetRuleDetails(processData.OWNER_ID, lot: lotCondition, rotationRuleId: rotationRuleId);
        }

        /// <summary>
        /// When this is never called, null is passed on as the lot to the rule lookup.
        /// </summary>
        public void SetLotCondition(LotAttributeDTO lotCondition)
        {
            this.lotCondition = lotCondition;
        }
    }
}
