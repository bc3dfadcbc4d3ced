/*
 * Splits a marketing-SKU shipping order line into lines for the ERP SKUs it maps to, then
 * allocates inventory to those lines. Allocate drives the whole path. It registers the order in
 * the shared order cache and checks that the line is a marketing SKU with open quantity. It then
 * walks the inventories supplied through Init to build pick details per ERP SKU, splits or grows
 * order lines to hold them, and moves the pick details onto those lines. Finally it hands them to
 * the allocation processor with auto-commit off, and shrinks or deletes the marketing line. Init
 * must be called before Allocate, ManualExec and SetOptions change every later call, and
 * PickDetails and NewDetails expose the results of the last run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.Data;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.OOEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Inv.Processor;
using SCM.WMS7.Service.Outbound;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration.Beldebex.OrderAllocate
{
    /// <summary>
    /// Keeps state between calls: newDetailLines is replaced on each Allocate, while isManualExec
    /// and options persist once set.
    /// </summary>
    public class OrderAllocateProcessor
    {
        private IWmsWorkContext _unity;
        private IAssignInv assignInv;
        private SkuConvertProcessor skuConvertProcessor;
        private AllocationProcessor allocationProcessor;
        private CacheShippingOrderRelatedData orderRelatedData;
        private IShippingOrderService shippingOrderService;
        /// <summary>
        /// Line ids of order details created by splitting in the last Allocate; null until an
        /// Allocate call reaches the split step.
        /// </summary>
        private List<decimal> newDetailLines;
        private CrudRepositoryBase repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public OrderAllocateProcessor(IWmsWorkContext unity, CrudRepositoryBase repo)
        {
            // The order cache held here is the same one later handed to the allocation processor
            // in AllocateErpSkuOrderDetails.
            this._unity = unity;
            this.repo = repo;
            this.skuConvertProcessor = unity.Resolve<SkuConvertProcessor>();
            this.allocationProcessor = unity.Resolve<AllocationProcessor>();
            this.orderRelatedData = unity.Resolve<CacheShippingOrderRelatedData>();
            this.shippingOrderService = unity.Resolve<IShippingOrderService>();
            this.commonMethod = unity.Resolve<OutboundCommonMethod>();
            this.cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
        }
        /// <summary>
        /// Set only through SetOptions; when null, AllocateErpSkuOrderDetails falls back to options
        /// with IsNotReloadDetail set.
        /// </summary>
        private ShippingOrderOptions options;
        private OutboundCommonMethod commonMethod;
        private CacheOwnerInfo cacheOwnerInfo;
        /// <summary>
        /// Set by ManualExec and never cleared; when true, GenerateData skips the outbound rule
        /// checks and gives each matching inventory its own new ERP detail object.
        /// </summary>
        private bool isManualExec;
        /// <summary>
        /// Pick details held by the allocation processor after Allocate has run.
        /// </summary>
        public List<shipping_pick_detail> PickDetails
        {
            get
            {
                return allocationProcessor.PickDetails;
            }
        }

        public List<ShippingOrderDetailObjs> NewDetails
        {
            get
            {
                // Reads the new lines back from the order cache, which RefreshDetails reloaded
                // after the split; while no Allocate has reached the split step the list is still
                // null and this throws.
                if (newDetailLines.Count > 0)
                {
                    return newDetailLines
                        .Select(n => new ShippingOrderDetailObjs
                        {
                            Detail = orderRelatedData.GetDetail(n),
                            Lot = orderRelatedData.GetDetailLot(n),

                            Udf = orderRelatedData.GetDetailUdf(n),
                        })
                        .ToList();
                }
                return new List<ShippingOrderDetailObjs>();
            }
        }

        /// <summary>
        /// One order line with its lot and user-defined field rows, looked up from the order cache
        /// by line id.
        /// </summary>
        public class ShippingOrderDetailObjs
        {
            public shipping_order_detail Detail { get; set; }

            public shipping_detail_lot Lot { get; set; }
            
            public shipping_detail_udf Udf { get; set; }
        }

        /// <summary>
        /// Must run before Allocate: the assigner supplies the candidate inventories read in
        /// CheckHasInvs and GenerateData.
        /// </summary>
        public void Init(IAssignInv assignInv)
        {
            this.assignInv = assignInv;
        }

        public void ManualExec()
        {
            this.isManualExec = true;
        }

        /// <summary>
        /// Allocates the line's whole open quantity as reported by GetOrderAvailableQty.
        /// </summary>
        public void Allocate(shipping_order_detail detail)
        {
            Allocate(detail, detail.GetOrderAvailableQty());
        }

        public void Allocate(shipping_order_detail detail, decimal allocatedQty)
        {
            if (assignInv == null)
            {
                throw new ArgumentNullException("assignInv");
            }
            // An order id the cache cannot find ends the call quietly, with nothing changed.
            orderRelatedData.Register(detail.SHIPPING_ORDER_ID);
            if (orderRelatedData.GetOrder() == null)
            {
                return;
            }
            shippingOrderService.Init(detail.SHIPPING_ORDER_ID);
            // Order-flow and status checks are turned off so the Split and DeleteDetail calls made
            // later on this order are not refused by them.
            shippingOrderService.SetOrderDetailOperation(new OrderDetailCreateOperation()
            {
                IsCheckOrderFlow = false,
                IsNoCheckOrderStatus = true,
            });
            // Market-to-ERP SKU mappings are looked up under the SKU owner, falling back to the
            // order owner when SKU_OWNER_ID is null.
            skuConvertProcessor.Init(detail.SKU_OWNER_ID ?? detail.OWNER_ID);
            CheckSkuIsMarketSku(detail);
            CheckOrderDetailAlloateIncomplete(detail);
            var sku2s = skuConvertProcessor.GetERPSkuIds(detail.SKU_ID);
            CheckHasInvs(detail, sku2s);
            // The order of the steps below matters. Picks are generated against the marketing
            // line, and the ERP lines are then created or grown. The cache is reloaded so those
            // lines are visible, and the picks are moved onto them and allocated. Only then is the
            // marketing line reduced, because its open quantity must still be intact while
            // GenerateData sizes the allocation.
            var data = GenerateData(detail, sku2s, allocatedQty);
            CheckDetail(data);
            UpdateErpSkuOrderDetails(detail, data);
            // Checked again after the split has swapped new-line keys into the map.
            CheckDetail(data);
            orderRelatedData.RefreshDetails();
            ResetGenerateDataToErpSku(data);
            AllocateErpSkuOrderDetails(detail, data);
            UpdateMarketSkuOrderDetail(detail, data);
        }

        /// <summary>
        /// Throws when no inventory yielded a usable pick, so nothing is split or allocated.
        /// </summary>
        private void CheckDetail(Dictionary<shipping_order_detail, List<ShippingPickDetailQueryDTO>> data)
        {
            if (data == null || data.Count == 0)
            {
                throw new BusinessException("Processor_000042".R());
            }
        }

        /// <summary>
        /// Runs after allocation: removes the allocated amount from the marketing line, then
        /// deletes the line once its open quantity is zero or less.
        /// </summary>
        private void UpdateMarketSkuOrderDetail(shipping_order_detail detail, Dictionary<shipping_order_detail, List<ShippingPickDetailQueryDTO>> data)
        {
            //减少营销货品的订单明细数量（按照ERP货品数量重新分配的数量）
            ReduceMarketSkuOrderDetailQty(detail, data);
            if (IsAlloateAll(detail))
            {
                //删除营销货品订单明细
                DeleteMarketSkuOrderDetail(detail);
            }
        }

        /// <summary>
        /// Walks the assigned inventories in order, keeping those with nonzero available quantity
        /// whose SKU is in the ERP mapping, and groups the generated picks under one ERP detail per
        /// SKU. Each inventory is offered min(remaining requested, line open quantity). For
        /// example, asking 10 on a line with 8 open offers 8 first, and if that inventory yields 5,
        /// then 3 is offered to the next.
        /// </summary>
        private Dictionary<shipping_order_detail, List<ShippingPickDetailQueryDTO>> GenerateData(shipping_order_detail detail, List<string> erpSkuIds, decimal allocatedQty)
        {
            Dictionary<string, shipping_order_detail> skuLineDetails = new Dictionary<string, shipping_order_detail>();
            Dictionary<shipping_order_detail, List<ShippingPickDetailQueryDTO>> outputs = new Dictionary<shipping_order_detail, List<ShippingPickDetailQueryDTO>>();
            var remainingAllocatecQty = allocatedQty;
            var details = new List<shipping_order_detail>(){detail};
            var availableQty = detail.GetOrderAvailableQty();
            allocationProcessor.AllowGenerateInsufficientInv();
            var newInvs = this.assignInv.GetVinventories();
            for (int i = 0; i < newInvs.Count; i++)
            {
                if (newInvs[i].AVAILABLE_QTY != decimal.Zero
                    && erpSkuIds.Contains(newInvs[i].SKU_ID))
                {
                    var skuId = newInvs[i].SKU_ID;
                    shipping_order_detail tempDetail = null;
                    // The key pairs the ERP SKU with the marketing line id truncated to an int;
                    // since the line id is the same on every pass, in automatic mode all
                    // inventories of one ERP SKU share one detail object.
                    var skuidLineKey = string.Format("{0}|^|{1}", skuId, Convert.ToInt32(detail.LINE_ID));
                    if (!isManualExec && skuLineDetails.ContainsKey(skuidLineKey))
                    {
                        tempDetail = skuLineDetails[skuidLineKey];
                    }
                    if (tempDetail == null)
                    {
                        // New details carry only the SKU and owners and are given no LINE_ID,
                        // which decides how UpdateErpSkuOrderDetails turns them into order lines.
                        tempDetail = new shipping_order_detail()
                        {
                            SKU_ID = skuId,
                            OWNER_ID = newInvs[i].OWNER_ID,
                            SKU_OWNER_ID = newInvs[i].SKU_OWNER_ID,
                        };
                    }
                    var allocateQty = Math.Min(remainingAllocatecQty, availableQty);
                    // Picks are generated for the marketing line itself against this single
                    // inventory; ResetGenerateDataToErpSku later moves them onto the ERP line.
                    var data = allocationProcessor.GenerateShippingPickDetails(details, new List<vinventory>() { newInvs[i] }, allocateQty, true);

                    // Both rule checks run only in automatic mode; an inventory failing either the
                    // rule-built filter or the rule check is logged and skipped rather than
                    // failing the whole call.
                    if (!isManualExec)
                    {
                        //通过数据库执行分配时(smp和三方执行分配时),需要根据明细和库存对单据再次进行出库的验证规则的校验
                        var queryModel = commonMethod.GetShippingRuleCheckAllocateQueryModel(tempDetail, "Allocate", _unity, cacheOwnerInfo, orderRelatedData);
                        if (queryModel != null) //根据出库验证规则产生的拼接表达式 筛选,满足的再提交校验
                        {
                            if (!new List<vinventory> { newInvs[i] }.AsQueryable().Where(queryModel).Any())
                            {
                                LogEx.LogInfo("出库验证规则,校验库存不满足，继续循环下一个库存");
                                LogEx.LogInfo("当前出库明细：" + JsonConvert.JsonSerializer(WmsAutoMapper.Mapper.Map<shipping_order_detail, ShippingOrderDetailQueryDTO>(tempDetail), false));
                                LogEx.LogInfo("当前库存：" + JsonConvert.JsonSerializer(newInvs[i], false));
                                continue;
                            }
                        }
                    }
                    if (!isManualExec)
                    {
                        try
                        {
                            //满足召回的再去执行 业务规则 校验
                            commonMethod.ShippingRuleOnlyCheck(tempDetail, "Allocate", _unity, cacheOwnerInfo, orderRelatedData,
                                WmsAutoMapper.Mapper.Map<List<ShippingPickDetailQueryDTO>, List<shipping_pick_detail>>(data));
                        }
                        catch (Exception e)
                        {
                            LogEx.LogError("出库验证规则不满足，继续循环下一个库存");
                            LogEx.LogError(e);
                            continue;
                        }
                    }

                    // The quantity counted is the smaller of the offered amount and what the
                    // generated picks actually allocated, with a null ALLOCATED_QTY counted as
                    // zero; a zero result skips the inventory without recording its detail.
                    allocateQty = Math.Min(allocateQty, data.Sum(n=>n.ALLOCATED_QTY ?? 0));
                    if (allocateQty == decimal.Zero)
                    {
                        continue;
                    }
                    // A detail enters outputs and the key map only once it has a nonzero
                    // allocation.
                    if (!outputs.ContainsKey(tempDetail))
                    {
                        outputs.Add(tempDetail, new List<ShippingPickDetailQueryDTO>());
                        skuLineDetails[skuidLineKey] = tempDetail;
                    }
                    outputs[tempDetail].AddRange(data);
                    remainingAllocatecQty -= allocateQty;
                    availableQty -= allocateQty;
                    // Stops as soon as either the requested amount or the line's open quantity is
                    // used up.
                    if (availableQty == decimal.Zero
                        || remainingAllocatecQty == decimal.Zero)
                    {
                        break;
                    }
                }
            }
            return outputs;
        }

        private bool IsAlloateAll(shipping_order_detail detail)
        {
            return detail.GetOrderAvailableQty() <= decimal.Zero;
        }

        /// <summary>
        /// Picks were generated against the marketing line, so each is rewritten to carry its ERP
        /// detail's line, SKU, name, pack and units; after the split these values come from the
        /// detail returned by Split.
        /// </summary>
        private void ResetGenerateDataToErpSku(Dictionary<shipping_order_detail, List<ShippingPickDetailQueryDTO>> data)
        {
            foreach (var detail in data)
            {
                foreach (var lot in detail.Value)
                {
                    lot.ORDER_LINE_ID = detail.Key.LINE_ID;
                    lot.SKU_ID = detail.Key.SKU_ID;
                    lot.SKU_NAME = detail.Key.SKU_NAME;
                    lot.PACK_ID = detail.Key.PACK_ID;
                    lot.UOM_ID = detail.Key.UOM_ID;
                    lot.EA_UOM_ID = detail.Key.EA_UOM_ID;
                }
            }
        }
        
        /// <summary>
        /// Hands the flattened picks to the allocation processor along with the shared cache.
        /// Auto-commit is off, and re-registering the same order is barred from refreshing the
        /// cached data.
        /// </summary>
        private void AllocateErpSkuOrderDetails(shipping_order_detail detail, Dictionary<shipping_order_detail, List<ShippingPickDetailQueryDTO>> data)
        {
            orderRelatedData.IsRegisterSameOrderRrohibitRefreshData = true;
            allocationProcessor.SetRelatedData(orderRelatedData);
            allocationProcessor.IsUsedNewUpdateOrder = true;
            allocationProcessor.DisabledAutoCommit();
            allocationProcessor.SetOptions(options ?? new ShippingOrderOptions()
            {
                IsNotReloadDetail = true,
            });
            allocationProcessor.SetProcessData(
                data
                .SelectMany(n => n.Value)
                .ToList());
            allocationProcessor.Exceute(detail.SHIPPING_ORDER_ID);

        }

        /// <summary>
        /// Turns each generated ERP detail into an order line. Keys with a zero line id are split
        /// off the marketing line with their allocated quantity, with UDF5 and UDF6 tagged with the
        /// marketing SKU id and name, and the marketing line's ORDER_QTY is raised by the same
        /// amount. Other keys have their ORDER_QTY and ORIGINAL_QTY raised, along with the header
        /// TOTAL_ORIGINAL_QTY.
        /// </summary>
        private void UpdateErpSkuOrderDetails(shipping_order_detail detail, Dictionary<shipping_order_detail, List<ShippingPickDetailQueryDTO>> data)
        {
            this.newDetailLines = new List<decimal>();
            data.Keys.Where(n => n.LINE_ID == 0).ToList();
            var newDatas = new Dictionary<shipping_order_detail, List<ShippingPickDetailQueryDTO>>();
            var clearDatas = new List<shipping_order_detail>();
            foreach (var item in data)
            {
                var allocatedQty = item.Value.Sum(n => n.ALLOCATED_QTY ?? 0);
                if (item.Key.LINE_ID == decimal.Zero)
                {
                    //新建单据明细
                    var newDetail = shippingOrderService.Split(detail, allocatedQty, item.Key.SKU_ID, new UDFSettingDTO()
                    {
                        UDF5 = detail.SKU_ID,
                        UDF6 = detail.SKU_NAME,
                    });
                    detail.ORDER_QTY = detail.ORDER_QTY + allocatedQty;
                    this.newDetailLines.Add(newDetail.LINE_ID);
                    clearDatas.Add(item.Key);
                    newDatas.Add(newDetail, item.Value);
                }
                else
                {
                    //赋值给当前新建单据明细
                    item.Key.ORDER_QTY = item.Key.ORDER_QTY + allocatedQty;
                    //ERP货品分配量可能会不一样，需要实际分配量重新计算头表的总值
                    item.Key.ORIGINAL_QTY = item.Key.ORIGINAL_QTY + allocatedQty;
                    orderRelatedData.GetOrder().TOTAL_ORIGINAL_QTY = orderRelatedData.GetOrder().TOTAL_ORIGINAL_QTY + allocatedQty;
                }
            }
            // Keys are swapped only after the loop, because changing a Dictionary while
            // enumerating it throws InvalidOperationException.
            foreach (var clearData in clearDatas)
            {
                data.Remove(clearData);
            }
            foreach (var newData in newDatas)
            {
                data.Add(newData.Key, newData.Value);
            }
        }

        /// <summary>
        /// Subtracts the sum of all generated ALLOCATED_QTY values; with 3 and 5 allocated to two
        /// ERP lines, ORDER_QTY drops by 8.
        /// </summary>
        private void ReduceMarketSkuOrderDetailQty(shipping_order_detail detail,Dictionary<shipping_order_detail, List<ShippingPickDetailQueryDTO>> data)
        {
            detail.ORDER_QTY = detail.ORDER_QTY - data.SelectMany(n => n.Value).Sum(n => n.ALLOCATED_QTY);
        }

        private void DeleteMarketSkuOrderDetail(shipping_order_detail detail)
        {
            shippingOrderService.DeleteDetail(detail);
        }


        /// <summary>
        /// Throws when the marketing line has no open quantity left to allocate.
        /// </summary>
        private void CheckOrderDetailAlloateIncomplete(shipping_order_detail detail)
        {
            if (detail.GetOrderAvailableQty() <= 0)
            {
                throw new BusinessException(string.Format("{0}[{1}]营销货品没有可分配数量".R(), "SKU_ID".R(), detail.SKU_ID));
            }
        }

        private void CheckSkuIsMarketSku(shipping_order_detail detail)
        {
            if (!skuConvertProcessor.IsMarketSku(detail.SKU_ID))
            {
                throw new BusinessException(string.Format("{0}[{1}]不是营销货品".R(), "SKU_ID".R(), detail.SKU_ID));
            }
        }

        /// <summary>
        /// Checks only that the assigner returned some inventories, not that any belong to the
        /// mapped ERP SKUs; a set with no matching SKU leaves GenerateData empty, and CheckDetail
        /// then throws.
        /// </summary>
        private void CheckHasInvs(shipping_order_detail detail, List<string> erpSkuIds)
        {
            if (assignInv.GetVinventories().Count == 0)
            {
                throw new BusinessException(string.Format("{0}[{1}]营销货品的没有ERP货品[{1}]可用库存".R(), "SKU_ID".R(), detail.SKU_ID, erpSkuIds.Plain()));
            }
        }

        /// <summary>
        /// Builds four equality conditions for each distinct LOT, LOC, LPN_ID and CASE_ID
        /// combination among the picks, tagged with that combination's own OrGroup label, such as
        /// Key,0 and Key,1. It then reads the matching inventory rows without change tracking.
        /// </summary>
        public List<vinventory> GetInvs(List<ShippingPickDetailQueryDTO> detailLots)
        {
            QueryModel queryModel = new QueryModel();
            int i = 0;
            foreach (var item in detailLots.GroupBy(g => new { g.LOT, g.LOC, g.LPN_ID, g.CASE_ID }))
            {
                queryModel.Items.Add(new ConditionItem() { Field = "LOT", Method = QueryMethod.Equal, Value = item.Key.LOT, OrGroup = "Key," + i });
                queryModel.Items.Add(new ConditionItem() { Field = "LOC", Method = QueryMethod.Equal, Value = item.Key.LOC, OrGroup = "Key," + i });
                queryModel.Items.Add(new ConditionItem() { Field = "LPN_ID", Method = QueryMethod.Equal, Value = item.Key.LPN_ID, OrGroup = "Key," + i });
                queryModel.Items.Add(new ConditionItem() { Field = "CASE_ID", Method = QueryMethod.Equal, Value = item.Key.CASE_ID, OrGroup = "Key," + i });
                i++;
            }
            return repo.GetQueryableByQuery<vinventory>().AsNoTracking().Where(queryModel).ToList();
        }

        public void SetOptions(ShippingOrderOptions options)
        {
            this.options = options;
        }
    }
}
