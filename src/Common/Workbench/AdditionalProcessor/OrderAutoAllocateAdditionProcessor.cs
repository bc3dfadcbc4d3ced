/*
 * Allocates stock to the unallocated quantity of each given shipping order. It builds pick details
 * per order line and hands them to AllocationProcessor one order at a time. Stock comes from the
 * rule inventory provider wrapped by invUsedService. Each allocation is recorded there as soon as
 * it is made, so later lines and orders in the batch see the reduced stock. relatedData is a
 * shared cache that Register points at one order before GetOrder and GetDetails read it.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Inventory;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Workbench.CategoryAssignedMode;
using SCM.WMS7.Service.Inv.TempUsed;
using SCM.WMS7.Service.Outbound.Allocate;
using SCM.WMS7.Service.Setting.AllocateRule;
using System.Collections.Generic;
using System.Linq;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;

namespace SCM.WMS7.Service.Common.Workbench.AdditionalProcessor
{
    public partial class OrderAutoAllocateAdditionProcessor : IDataProcessor<string>
    {
        private IWmsWorkContext workContext;
        AllocationProcessor allocationProcessor;
        IAllocateDataProcessorByRule allocateDataProcessor;
        IGenerateSpdBuilder builder;
        CacheShippingOrderRelatedData relatedData;
        IInvUsedService invUsedService;
        public OrderAutoAllocateAdditionProcessor(AllocationProcessor allocationProcessor, IAllocateDataProcessorByRule allocateDataProcessor, IGenerateSpdBuilder builder, IInvUsedService invUsedService, CacheShippingOrderRelatedData relatedData,IWmsWorkContext workContext)
        {
            this.allocationProcessor = allocationProcessor;
            this.allocateDataProcessor = allocateDataProcessor;
            this.builder = builder;
            this.invUsedService = invUsedService;
            this.relatedData = relatedData;
            this.workContext = workContext;
        }
        public void Exceute(List<string> orderIds)
        {
            // The whole batch is skipped if the list is empty or any id has no order. Any stops at
            // the first missing order.
            if (orderIds.IsEmpty() || orderIds.Any(n =>
            {
                this.relatedData.Register(n, null);
                return this.relatedData.GetOrder() == null;
            })) return;


            // Set before any Allocate call so every line reads stock net of what this batch used.
            allocateDataProcessor.SetAllocateRuleInvProvide(this.GetAllocationRuleInvProvide());
            // Options are built and prepared once for the whole batch.
            var option = this.allocationProcessor.InitOptionNew();
            allocationProcessor.Prepare(option);
            foreach (var orderId in orderIds)
            {
                // Registered again because the check above left the cache on the last id.
                relatedData.Register(orderId, null);
                // 查询订单下行明细
                var order = relatedData.GetOrder();
                if (HasUnalloateDetail(order))
                {
                    var details = relatedData.GetDetails();
                    List<ShippingPickDetailQueryDTO> allocateDetails = new List<ShippingPickDetailQueryDTO>();
                    foreach (var detail in details)
                    {
                        var allocateData = allocateDataProcessor.Allocate(detail);
                        allocateDetails.AddRange(builder.Generate(detail, allocateData));
                        // Recorded per line, so a later line of the same item cannot take the same
                        // stock again.
                        ReduceInvAvailQty(allocateData);
                    }
                    // An order whose lines produced no pick details is not passed to Exceute.
                    if (allocateDetails.Count > 0)
                    {
                        allocationProcessor.SetProcessData(allocateDetails);
                        allocationProcessor.Exceute(orderId);
                    }
                }
            }
        }
        /// <summary>
        /// The rule stock provider, less what this batch has already recorded as used.
        /// </summary>
        private SCM.WMS7.Service.Outbound.Inv.IAllocationRuleInvProvide GetAllocationRuleInvProvide()
        {
            // Wraps the provider resolved from the work context so quantities recorded in
            // invUsedService are deducted.
            var provide = new SCM.WMS7.Service.Outbound.Inv.AllocationRuleInvProvideInvUsedDecorator(this.invUsedService);
            provide.SetProvide(this.workContext.Resolve<SCM.WMS7.Service.Outbound.Inv.IAllocationRuleInvProvide>());
            return provide;
        }

        private void ReduceInvAvailQty(List<AllocateInvData> allocateDatas)
        {
            foreach (var allocateData in allocateDatas)
            {
                this.invUsedService.Record(allocateData.Inv, allocateData.AllocatedQty);
            }
        }
        private bool HasUnalloateDetail(shipping_order order)
        {
            // For example, ordered 10 against 4 allocated, 3 picked and 2 shipped gives 10 > 9, so
            // the order is allocated. These totals are nullable, so one null total makes the sum
            // null and the comparison false.
            return order.TOTAL_ORDER_QTY > (order.TOTAL_ALLOCATED_QTY + order.TOTAL_PICKED_QTY + order.TOTAL_SHIPPED_QTY);
        }
    }
}
