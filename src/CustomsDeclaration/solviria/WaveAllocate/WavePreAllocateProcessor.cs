/*
 * Runs wave pre-allocation on top of the wave distribution base processor. ValidateOther first
 * checks the wave template, customer lot limits and rules: the allocated level must be
 * ByBottomHeightLevelBatch, the pre-allocate rule must be active, and the rotation rule must be
 * active and sort only by produce date. For each distributed chunk, GenerateDetails splits the
 * allocated inventory across the order lines and collects shipping_preallocate_detail rows in the
 * shared details list, which Reset clears. GetOrderAllocateResult compares those rows with the
 * order lines to flag fully covered orders. Process adds the quantities to each order line's
 * PREALLOCATED_QTY and inserts the rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using System.Collections.Concurrent;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.WaveProcessor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound.Wave;
using SCM.WMS7.Service.Setting.AllocateRule;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.WaveDataProcessor;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.BuiltInSetting;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate
{
    /// <summary>
    /// 波次预分配处理器
    /// </summary>
    public partial class WavePreAllocateProcessor : WaveDistributeAbstratorProcessor, IWavePreAllocateProcessor
    {
        private NextNumGenService nextNumberGenService;
        private SysCodeSetting sysCodeSetting;
        /// <summary>
        /// Rows built during the current run; Reset replaces the list, GenerateDetails appends to
        /// it, and GetOrderAllocateResult and Process read it.
        /// </summary>
        private List<shipping_preallocate_detail> details = new List<shipping_preallocate_detail>();
        /// <summary>
        /// Resolved once here and installed as the data processor by each Reset.
        /// </summary>
        private WavePreAllocatePrepareDataProcess prepareDataProcess;

        /// <summary>
        /// Resolves the services from the work context; SysCodeSetting is built directly so its
        /// SetType state belongs to this processor.
        /// </summary>
        public WavePreAllocateProcessor(IWmsWorkContext unity) : base(unity)
        {
            nextNumberGenService = unity.Resolve<NextNumGenService>();
            sysCodeSetting = new SysCodeSetting(unity);
            ruleInfo = unity.Resolve<CacheRuleInfo>();
            locationData = unity.Resolve<CacheLocationData>();
            prepareDataProcess = unity.Resolve<WavePreAllocatePrepareDataProcess>();
        }
        private ISkuPackService skuPackService;
        private CacheRuleInfo ruleInfo;
        private CacheParterData parterData;
        private CacheLocationData locationData;
        private List<v_shipping_detail_list> allDetails;
        private SettingProvider setting;

        protected override string EventCode => "波次单预分配";
        // 默认不校验按产品是否设置分配规则
        // 只需要校验关联的规则是否存在
        protected override bool IsIgnoreSetAllocatedRule => true;

        /// <summary>
        /// The rotation rule id is resolved once up front because both rotation checks need it;
        /// when the template has none it comes from the pre-allocate rule.
        /// </summary>
        protected override void ValidateOther(List<v_shipping_detail_list> details)
        {
            CheckTemplateAllocatedLevel();
            CheckCustomerLotLimit();
            var rotationRuleId = GetRotationRuleId();
            CheckPreAllocateRuleExist();
            CheckRotationRuleExist(rotationRuleId);
            CheckRotationRuleProduceDate(rotationRuleId);
        }

        private void CheckTemplateAllocatedLevel()
        {
            // Any allocated level other than ByBottomHeightLevelBatch is rejected;
            // CreateGenerateProcess derives the generate type from this same field.
            if (waveTemplateData.GetWaveTemplate().ALLOCATED_LEVEL != AllocatedLevel.ByBottomHeightLevelBatch.OrdinalCode())
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}仅支持{3}"), C.R("WAVE_TEMPLATE_ID"), waveTemplateData.GetWaveTemplate().WAVE_TEMPLATE_ID, C.R("ALLOCATED_LEVEL"), AllocatedLevel.ByBottomHeightLevelBatch.GetDescription()));
            }
        }

        private void CheckCustomerLotLimit()
        {
            // Register switches orderRelatedData to each order before its partner is read; ToList
            // forces every registration to run, and Distinct checks each customer only once.
            var customerIds =
                ShippingOrderIds
                .Select(n =>
                {
                    orderRelatedData.Register(n, null);
                    return orderRelatedData.GetParter().CUSTOMER_ID;
                })
                .Distinct()
                .ToList();

            foreach (var customerId in customerIds)
            {
                // Only 0 or 1 passes; a customer with no SHIPPING_LOT_KINDS_QTY counts as 0 and so
                // passes, while 2 throws.
                if (GetCustomerLotLimit(customerId).IsNotIn(0m, 1m))
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}]{2}仅支持0,1"), C.R("CUSTOMER_ID"), customerId, C.R("SHIPPING_LOT_KINDS_QTY")));
                }
            }
        }

        /// <summary>
        /// Leaves orderRelatedData registered on the given order as a side effect.
        /// </summary>
        private decimal GetCustomerLotLimitByOrder(string shippingOrderId) // 获取客户的批次设置
        {
            orderRelatedData.Register(shippingOrderId, null);
            return GetCustomerLotLimit(orderRelatedData.GetParter().CUSTOMER_ID);
        }
        private decimal GetCustomerLotLimit(string customerId) // 获取客户的批次设置
        {
            return partnerInfo.GetCustomer(customerId).SHIPPING_LOT_KINDS_QTY ?? 0;
        }

        /// <summary>
        /// Stops at the first inventory record whose location resolves to no area.
        /// </summary>
        private void CheckHasArea(List<vinventory> invs)
        {
            foreach (var hasInv in invs)
            {
                locationData.Register(hasInv.LOC);
                if (locationData.GetArea() == null)
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}]没有设置区域"), C.R("LOC"), hasInv.LOC));
                }
            }
        }

        private string GetRotationRuleId()
        {
            // The template's own rotation rule takes precedence; an empty one falls back to the
            // rotation rule of the template's pre-allocate rule, which may itself be empty and is
            // then reported by CheckRotationRuleExist.
            var rotationRuleId = waveTemplateData.GetWaveTemplate().ROTATION_RULE;
            if (string.IsNullOrEmpty(rotationRuleId))
            {
                var preAllocateRuleId = waveTemplateData.GetWaveTemplate().PRE_ALLOCATE_RULE_ID;
                rotationRuleId = ruleInfo.GetPreAllocateRule(preAllocateRuleId).ROTATION_RULE_ID; // 获取预分配规则的轮转属性
            }
            return rotationRuleId;
        }

        private void CheckPreAllocateRuleExist()
        {
            var preAllocateRuleId = waveTemplateData.GetWaveTemplate().PRE_ALLOCATE_RULE_ID;
            var preAllocateRule = ruleInfo.GetPreAllocateRule(preAllocateRuleId);
            if (preAllocateRule == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("PRE_ALLOCATE_RULE_ID"), preAllocateRuleId));
            }
            // Only the exact value "Y" counts as active; null or "y" are rejected.
            if (preAllocateRule.IS_ACTIVE != "Y")
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]未启用"), C.R("PRE_ALLOCATE_RULE_ID"), preAllocateRuleId));
            }
        }

        private void CheckRotationRuleExist(string rotationRuleId)
        {
            if (string.IsNullOrEmpty(rotationRuleId))
            {
                throw new BusinessException(string.Format(C.R("{0}未设置"), C.R("ROTATION_RULE_ID")));
            }
            var rotationRule = ruleInfo.GetRatationRule(rotationRuleId);
            if (rotationRule == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("ROTATION_RULE_ID"), rotationRuleId));
            }
            if (rotationRule.IS_ACTIVE != "Y")
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]未启用"), C.R("ROTATION_RULE_ID"), rotationRuleId));
            }
        }

        private void CheckRotationRuleProduceDate(string rotationRuleId)
        {
            var rotationField = "PRODUCE_DATE";
            var rotationRuleDetails = ruleInfo.GetRatationRuleDetails(rotationRuleId);
            // The rule must have exactly one detail row, and its field must be PRODUCE_DATE; a
            // rule sorting by PRODUCE_DATE and then by another field has two rows and fails.
            if (rotationRuleDetails.Count != 1 || rotationRuleDetails.First().ROTATION_FIELD != "PRODUCE_DATE")
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]只支持维护{2}"), C.R("ROTATION_RULE_ID"), rotationRuleId, C.R(rotationField)));
            }

            // 同时校验排序方式，强制正序
            var rotationOrder = rotationRuleDetails.First().SORT_MODE_SC;
            // An empty sort mode is accepted as ascending, and "asc" passes because the comparison
            // ignores case; "DESC" throws.
            if (!string.IsNullOrEmpty(rotationOrder) && !rotationOrder.Equals("ASC", StringComparison.OrdinalIgnoreCase))
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}只支持正序"), C.R("ROTATION_RULE_ID"), rotationRuleId, C.R(rotationField)));
            }
        }

        /// <summary>
        /// Each order's SO_UDF10 must be an integer from 0 to 365, and all orders of one customer
        /// must share it. For example, orders of customer C1 with 30 and 60 give C1 the list [30,
        /// 60], so C1 is reported, and every customer with more than one value is named in a single
        /// error.
        /// </summary>
        private void CheckSetInvInterval(List<GroupLotVOrderDetailList> datas) // 检查客户这个字段是否一样
        {
            var shippingOrderIds = datas
               .SelectMany(s => s.Items.Select(a => a.SHIPPING_ORDER_ID))
               .Distinct()
               .ToList();
            var dict = new Dictionary<string, List<int>>();
            foreach (var shippingOrderId in shippingOrderIds)
            {
                orderRelatedData.Register(shippingOrderId, null);
                var customerId = orderRelatedData.GetParter()?.CUSTOMER_ID;

                var udf10 = orderRelatedData.GetUdf().SO_UDF10;
                var interval = 0;
                if (string.IsNullOrEmpty(udf10))
                {
                    throw new BusinessException($"{C.R("SHIPPING_ORDER_ID")}[{shippingOrderId}],{C.R("SO_UDF10")},不能为空");
                }
                if (!int.TryParse(udf10, out interval) || interval < 0 || interval > 365)
                {
                    throw new BusinessException($"{C.R("SHIPPING_ORDER_ID")}[{shippingOrderId}],{C.R("SO_UDF10")},只能维护365天范围");
                }

                if (!dict.ContainsKey(customerId))
                {
                    dict.Add(customerId, new List<int>());
                }
                if (!dict[customerId].Contains(interval))
                {
                    dict[customerId].Add(interval);
                }
            }

            var result = dict.Where(n => n.Value.Count > 1).Select(n => n.Key).ToList();
            if (result.Count > 0)
            {
                throw new BusinessException($"相同客户[{result.Plain()}]{C.R("SO_UDF10")}必须相同");
            }
        }

        /// <summary>
        /// Acts only when the result carries no allocate data, passing CheckHasVDetails an empty
        /// line list.
        /// </summary>
        private void CheckHasValidVDetails(WaveDistributeAbstratorProcessor.ProcessResult result)
        {
            if (!result.IsAllocateData)
            {
                CheckHasVDetails(new List<v_shipping_detail_list>());
            }
        }

        private void CheckSkuABCExist(string ownerId, List<string> allSkuIds)
        {
            foreach (var n in allSkuIds)
            {
                // A SKU with no rule and a rule with an empty ABC both fail, since the
                // null-conditional yields null for a missing rule.
                var skuABC = ownerInfo.GetSkuRule(ownerId, n)?.ABC; // 获取当前产品的ABC
                if (string.IsNullOrEmpty(skuABC))
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}]{2}未设置"), C.R("SKU_ID"), n, C.R("ABC")));
                }
            }
        }

        private void CheckSkuABCIsNumber(string ownerId, List<string> allSkuIds)
        {
            // SetType must come before the loop so that every GetDetail looks up codes of the
            // SkuABC type.
            sysCodeSetting.SetType("SkuABC"); // 查询系统代码，要求是整数
            foreach (var n in allSkuIds) // 遍历每个产品的详情
            {
                var skuABC = ownerInfo.GetSkuRule(ownerId, n)?.ABC; // 获取当前产品的ABC
                var value = sysCodeSetting.GetDetail(skuABC).SCD_UDF1;

                int interval = 0;
                // An empty SCD_UDF1 passes; only a non-empty value that does not parse as an
                // integer throws.
                if (!string.IsNullOrEmpty(value) && !int.TryParse(value, out interval))
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}]{2}系统代码[{3}]只能设置整数"), C.R("SKU_ID"), n, C.R("ABC"), skuABC));
                }
            }
        }

        private void CheckSkuCount(List<string> allSkuIds)
        {
            // Up to 300 SKUs pass; the 301st throws.
            if (allSkuIds.Count > 300)
            {
                throw new BusinessException(string.Format(C.R("{0}种数目前最大支持300"), C.R("SKU_ID")));
            }
        }

        protected override IWaveGenerateProcessData CreateGenerateProcess(IWaveGenerateProcessDataFactory generateProcessFactory)
        {
            // The stored level is cast to AllocatedLevel, and its name with every "By" removed is
            // parsed, ignoring case, as the generate type. For example, ByBottomHeightLevelBatch
            // becomes BottomHeightLevelBatch, and Enum.Parse throws if no type has that name.
            var content = (AllocatedLevel)Convert.ToInt32(waveTemplateData.GetWaveTemplate().ALLOCATED_LEVEL);
            var distributeType = (WaveGenerateProcessDataType)Enum.Parse(typeof(WaveGenerateProcessDataType), content.ToString().Replace("By",""), true);

            var processType = OrderDetailCalcDistributedQty.OrderDetailDistributedQtyType.PreAllocate; // 预分配数量

            return generateProcessFactory.Create(distributeType, processType);
        }

        /// <summary>
        /// Fills the order entries in list order, giving each up to ORDER_QTY minus
        /// DISTRIBUTED_QTY, while the last entry takes whatever remains. For example, with L1
        /// needing 5, last entry L2 needing 3, and inventory X of 4 and Y of 6, the rows are L1/X
        /// 4, L1/Y 1 and L2/Y 5. DISTRIBUTED_QTY is updated on the shared entries, so later calls
        /// continue where this one stopped.
        /// </summary>
        public List<shipping_preallocate_detail> GeneratePreDetails(WaveOrderDistributeInfo data, List<AllocateInvData> allocationDatas, bool isExceedAllocate = false)
        {
            // If every entry already reports completion, FindIndex returns -1, and the last entry
            // then takes all the quantity.
            int orderIndex = data.ORDER_ASSIGN_INFO_LIST.FindIndex(n => !n.IsDistributedCompleted()); // 找到需要预分配的订单
            if (orderIndex < 0)
            { // 异常情况，当将所有订单的数量都指派了，在需求上不应出现容器不够的情况
                orderIndex = data.ORDER_ASSIGN_INFO_LIST.Count - 1;
            }
            var lastOrderInfo = data.ORDER_ASSIGN_INFO_LIST.Last();

            var details = new List<shipping_preallocate_detail>();
            foreach (var item in allocationDatas)
            {
                decimal rest = item.AllocatedQty;
                while (rest > 0)
                {
                    var currentOrderInfo = data.ORDER_ASSIGN_INFO_LIST[orderIndex];
                    decimal allocatedQty = 0;
                    // The last entry always takes the whole rest, so the loop ends there at the
                    // latest and the index never runs past the list.
                    if (currentOrderInfo == lastOrderInfo)
                    { // 订单的总数量不足， 最后一个订单记录实际预分配数量，不受数量限制
                        allocatedQty = rest;
                    }
                    else
                    {
                        allocatedQty = Math.Min(rest, currentOrderInfo.ORDER_QTY - currentOrderInfo.DISTRIBUTED_QTY);
                    }
                    // A non-last entry with nothing left, zero or less, emits no row, and the loop
                    // moves to the next entry with the same rest.
                    if (allocatedQty <= 0)
                    {
                        orderIndex++;
                        continue;
                    }

                    currentOrderInfo.DISTRIBUTED_QTY += allocatedQty;
                    rest -= allocatedQty;
                    // The index never leaves the last entry, so later allocation items keep
                    // landing on it.
                    if (currentOrderInfo.IsDistributedCompleted() && currentOrderInfo != lastOrderInfo)
                    { // 当订单需求数量指派完毕，则移动到下一个订单指派
                        orderIndex++;
                    }
                    // Registering the order first lets GetDetail find the line whose fields are
                    // copied into the row.
                    orderRelatedData.Register(currentOrderInfo.SHIPPING_ORDER_ID, null);
                    var shippOrderDetail = orderRelatedData.GetDetail(currentOrderInfo.LINE_ID);
                    var preDetails = GenerateDetails(shippOrderDetail, new List<vinventory> { item.Inv }, allocatedQty, item.PackDetail, item.UDF); // 每个库存生成一个预分配的明细
                    details.AddRange(preDetails);
                }
            }
            return details;
        }

        /// <summary>
        /// One pre-allocation row of the order line for each inventory record, with the quantity given, filled as
        /// OutboundFunction fills its pre-allocation rows (the line's owner, SKU, pack and units; the record's key
        /// lot), under a new pre-allocation id.
        /// </summary>
        private List<shipping_preallocate_detail> GenerateDetails(shipping_order_detail detail, List<vinventory> invs, decimal qty, pack_detail packDetail, UDFSettingDTO udf)
        {
            // Every record gets the same qty and its own id, so n records would carry n times qty
            // in total; GeneratePreDetails passes exactly one.
            return invs.Select(inv => new shipping_preallocate_detail
            {
                PREALLOCATE_ID = GeneratId(),
                SHIPPING_ORDER_ID = detail.SHIPPING_ORDER_ID,
                ORDER_LINE_ID = detail.LINE_ID,
                OWNER_ID = detail.OWNER_ID,
                SKU_ID = detail.SKU_ID,
                SKU_NAME = detail.SKU_NAME,
                SKU_PROPERTY = detail.SKU_PROPERTY,
                EA_UOM_ID = detail.EA_UOM_ID,
                UOM_ID = detail.UOM_ID,
                PACK_ID = detail.PACK_ID,
                PACK_QTY = detail.PACK_QTY,
                WH_ID = detail.WH_ID,
                KEY_LOT = inv.KEY_LOT,
                PREALLOCATED_QTY = qty,
                PREALLOCATED_STATUS_SC = PreallocateStatus.Complete,
            }).ToList();
        }

        /// <summary>
        /// The rows go into the details field rather than allocateResult. The local list inside
        /// GeneratePreDetails is a separate list that shadows this field.
        /// </summary>
        protected override void GenerateDetails(WaveOrderDistributeInfo data, List<AllocateInvData> allocationDatas, IList allocateResult, bool isExceedAllocate = false)
        {
            var preDetails = GeneratePreDetails(data, allocationDatas, isExceedAllocate);
            this.details.AddRange(preDetails);
        }

        protected override IList InitGenerateDetailData()
        {
            // No list is supplied because the rows are kept in the details field.
            return null;
        }

        private string GeneratId()
        {
            // Draws one number per row from the SHIPPING_PREALLOCATE_DETAIL sequence of the
            // current warehouse.
            return nextNumberGenService.GenNextNumStr("SHIPPING_PREALLOCATE_DETAIL", CommonMethod.GetWh(unity));
        }

        protected override void Reset()
        {
            // The base reset runs first. A fresh list then keeps rows from an earlier run out of
            // GetOrderAllocateResult and Process, and the pre-allocate data processor is installed
            // again.
            base.Reset();
            details = new List<shipping_preallocate_detail>();
            SetDataProcessor(prepareDataProcess);
        }

        protected override List<OrderAllocateResult> GetOrderAllocateResult(List<string> orderIds, List<v_shipping_detail_list> vdetails)
        {
            if (details == null)
            {
                return new List<OrderAllocateResult>();
            }
            var detailGroups = vdetails.GroupBy(n => n.SHIPPING_ORDER_ID).ToDictionary(n => n.Key, n => n.ToList());
            var preDetailGroups = this.details.GroupBy(n => n.SHIPPING_ORDER_ID).ToDictionary(n => n.Key, n => n.ToList());

            return orderIds.Select(n =>
            {
                var isDetailAllAllocated = false;
                // An order with no detail lines is marked fully allocated, while an order with
                // lines but no pre-allocation rows stays false.
                if (!detailGroups.ContainsKey(n))
                { // 首次预分配成功，虚拟仓仓库外(WXHJOB)预分配不足时，ERP不预生成波次明细
                    isDetailAllAllocated = true;
                }
                else if (preDetailGroups.ContainsKey(n))
                {
                    // 与上次预分配数量对比
                    var detailGroup = detailGroups[n];
                    // Pre-allocated quantities are summed per order line, and rows with no line id
                    // are grouped under 0.
                    var preDetailGroupData = preDetailGroups[n].GroupBy(p => p.ORDER_LINE_ID).ToDictionary(q => q.Key.GetValueOrDefault(), r => r.Sum(m => m.PREALLOCATED_QTY.GetValueOrDefault()));
                    // The order counts as covered only when the number of its lines equals the
                    // number of pre-allocated lines.
                    if (detailGroup.Count == preDetailGroupData.Count)
                    {
                        var hasModify = true;
                        foreach (var detail in detailGroup)
                        {
                            // A line is covered when it has pre-allocation rows and its ORDER_QTY
                            // is at most the larger of pre plus STOCKUP and pre plus allocated,
                            // picked and shipped. For example, with order 10, pre 6, stockup 4 and
                            // the other sum 2, max(10, 8) = 10, so the line is covered. If any of
                            // the three summed fields is null, the whole sum counts as 0.
                            if (preDetailGroupData.ContainsKey(detail.LINE_ID) && !(detail.ORDER_QTY > Math.Max(preDetailGroupData[detail.LINE_ID] + detail.STOCKUP_QTY.GetValueOrDefault(), preDetailGroupData[detail.LINE_ID] + (detail.ALLOCATED_QTY + detail.PICKED_QTY + detail.SHIPPED_QTY).GetValueOrDefault())))
                            {
                                continue;
                            }
                            hasModify = false;
                            break;
                        }
                        if (hasModify)
                        {
                            isDetailAllAllocated = true;
                        }
                    }
                }

                return new OrderAllocateResult
                {
                    ShippingOrderId = n,
                    IsDetailAllAllocated = isDetailAllAllocated
                };
            }).ToList();
        }

        protected override void Process()
        {
            // Sorting by order, then line, keeps the orderRelatedData registrations grouped order
            // by order.
            foreach (var pre in details.OrderBy(n => n.SHIPPING_ORDER_ID).ThenBy(n => n.ORDER_LINE_ID))
            {
                orderRelatedData.Register(pre.SHIPPING_ORDER_ID, null);
                var shippOrderDetail = orderRelatedData.GetDetail(pre.ORDER_LINE_ID.Value);
                // A null PREALLOCATED_QTY is set to 0 first, because adding to null would leave it
                // null.
                if (shippOrderDetail.PREALLOCATED_QTY == null)
                {
                    shippOrderDetail.PREALLOCATED_QTY = 0;
                }
                shippOrderDetail.PREALLOCATED_QTY += pre.PREALLOCATED_QTY.Value;
            }
            // All rows are inserted together after every order line has been updated.
            unitOfWork.Insert(details);
        }
    }
}
