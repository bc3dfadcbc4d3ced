/*
 * Builds sample shipping orders (取样出库订单) from received, put-away goods, and also answers receiving
 * totals, serial-number picking and putaway lookups. CreateSimpleShippingOrder filters receipts
 * and drops those already covered by a shipping order. It then loads putaway task details, SKUs,
 * SKU UDF rows, case-level pack details and SKU classes into instance fields. BuildShippingOrder
 * walks each receipt and groups its task details by SKU, and BuildOrderDetail sends each group to
 * one of seven sampling rules chosen by SKU_CLASS_ID2. ExecuteAllocated then saves the orders and
 * allocates them. The rule methods read the cached lists directly, so InitRelatedData and the
 * loads must run before BuildShippingOrder.
 */
using System;
using Quantum.Applications;
using Quantum.Applications.Unity;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.IService.Other;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.TaskAllocated;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.TaskAllocated.ResolveAllocatedData;
using SCM.WMS7.Service.Common.TakePackingPickingTask;
using SCM.WMS7.DTO.CustomsDeclaration.Altetix;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using System.Collections.Concurrent;
using System.Web;
using SCM.Contract.Common.Serialization;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.TaskAllocated.Entry.EntryWorkLoad;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.TaskAllocated.Entry;
using SCM.WMS7.Service.IService.Common;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.WebWork;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class AltetixService : AppServiceBase,IAltetixService
    {
        /// <summary>
        /// Work context that the constructor and ExecuteAllocated use to resolve the repository,
        /// caches and the outbound and allocation services.
        /// </summary>
        Quantum.Framework.IWmsWorkContext _unity;
        /// <summary>
        /// Repository behind every query and raw SQL call in this class.
        /// </summary>
        CrudRepositoryBase _repo;
        private CacheReceiptRelatedData _relatedData;
        private Common.CacheOwnerInfo _ownerInfo;

        /// <summary>
        /// Hands the context and units of work to the base class, then resolves the repository and
        /// the two caches from the same context.
        /// </summary>
        public AltetixService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this._unity = unity;
            this._repo = unity.Resolve<CrudRepositoryBase>();
            this._relatedData = unity.Resolve<CacheReceiptRelatedData>();
            this._ownerInfo = unity.Resolve<Common.CacheOwnerInfo>();
        }
        /// <summary>
        /// The lists from here down are per-run caches. CreateSimpleShippingOrder fills them, and
        /// the rule methods and Check helpers read them without querying again.
        /// </summary>
        private List<sku> skuList;
        private List<sku_udf> skuUdfList;
        private List<pack_detail> packDetailList;
        private List<sku_class> skuClassList;
        private List<putaway_task_detail> taskDetailList;
        private List<receipt> receiptList;
        /// <summary>
        /// Orders that BuildShippingOrder builds and ExecuteAllocated saves. It is rebuilt on every
        /// run.
        /// </summary>
        private List<ShippingOrderEditDTO> shippingOrderList;
        /// <summary>
        /// Copied into ORDER_TYPE_SC of every built order. CreateSimpleShippingOrder sets it after
        /// InitRelatedData, because InitRelatedData clears it.
        /// </summary>
        private string orderTypeSc;
        /// <summary>
        /// 获取收货数量统计
        /// </summary>
        /// <param name="search"></param>
       public ReceivingDataSum GetReceivingDataSum(SearchParameters search)
        {
            // A null search or one with no condition items is rejected, so the raw SQL below
            // always has a WHERE clause with at least one condition.
            if(search ==null ||search.QueryModel.Items.Any() ==false)
            {
                throw new BusinessException("查询条件不能为空");
            }
            // Sums RECEIVED_QTY and counts distinct LPN and case IDs. The IF(... != 'N/A', 1,
            // NULL) term is NULL for placeholder rows, and COUNT(DISTINCT ...) skips rows with a
            // NULL, so 'N/A' is never counted. Rows with LPNs A, A and N/A give LPN_COUNT 1. The
            // condition text from GetSqlWhere is appended as is.
            var orderSql = $"SELECT SUM(RECEIVED_QTY) RECEIVED_QTY,COUNT(DISTINCT LPN_ID,IF(LPN_ID != 'N/A',1,NULL)) AS LPN_COUNT,COUNT(DISTINCT CASE_ID ,IF(CASE_ID != 'N/A',1,NULL)) AS CASE_COUNT FROM receipt_detail_history WHERE " + search.GetSqlWhere();
            // The aggregate returns a single row, which is mapped onto ReceivingDataSum.
            var sum = _repo.SqlQuery<ReceivingDataSum>(orderSql).FirstOrDefault();
            return sum;

        }

        /// <summary>
        /// Resets the caches so that no data from a previous call on this instance is carried into
        /// the next one. receiptList is left alone here and is assigned after the loads.
        /// </summary>
        private void InitRelatedData()
        {
            // 初始化 出库明细数据
            skuList = new List<sku>();
            skuUdfList = new List<sku_udf>();
            packDetailList = new List<pack_detail>();
            skuClassList = new List<sku_class>();
            taskDetailList = new List<putaway_task_detail>();
            shippingOrderList = new List<ShippingOrderEditDTO>();
            orderTypeSc = string.Empty;
        }

        /// <summary>
        /// 生成取样出库订单
        /// </summary>
        /// <param name="receiptTypeSc"></param>
        /// <param name="ownerId"></param>
        /// <param name="receiptStatusSc"></param>
        /// <param name="shippingTypeSc"></param>
        /// <param name="sqlWhere"></param>
        public void CreateSimpleShippingOrder(string receiptTypeSc, string ownerId, string receiptStatusSc, string shippingTypeSc, string sqlWhere)
        {
// Starts from receipt list rows whose R_UDF7 is not "Y". Each filter below only narrows this
// queryable, and the database is not hit until the receipt IDs are listed.
var whereCondition = _repo.GetQueryableByQuery<v_receipt_list>(c => c.R_UDF7 != "Y",false);

            // 如果 receiptTypeSc 有内容的话
            if(!string.IsNullOrEmpty(receiptTypeSc))
            {
                // Comma-separated values with empty entries dropped, so "A,,B" filters on A and B.
                var typeList = receiptTypeSc.Split(',',StringSplitOptions.RemoveEmptyEntries).ToList();
                whereCondition = whereCondition.Where(c => typeList.Contains(c.RECEIPT_TYPE_SC));
            }

            if(!string.IsNullOrEmpty(ownerId))
            {
                // Owner IDs are split and filtered the same way as the receipt types.
                var _ownerIds = ownerId.Split(',',StringSplitOptions.RemoveEmptyEntries).ToList();
                whereCondition = whereCondition.Where(c => _ownerIds.Contains(c.OWNER_ID));
            }
            // 如果是空的话，就只要第二种与第九种
            List<int> statusList = null;
            // With no status passed, only receipts with status 40 or 150 are taken.
            if(string.IsNullOrEmpty(receiptStatusSc)) { statusList = new List<int>() { 40,150};
                whereCondition = whereCondition.Where(c => statusList.Contains(c.RECEIPT_STATUS_SC));
            }
            else
            {
                // Each status must be an integer. int.Parse throws on an entry like "x" in "40,x",
                // and this method does not catch it.
                statusList = receiptStatusSc.Split(',',StringSplitOptions.RemoveEmptyEntries).Select(c=> int.Parse(c)).ToList();
                whereCondition = whereCondition.Where(c=> statusList.Contains(c.RECEIPT_STATUS_SC));
            }

            // sqlWhere is a URL-encoded key=value string. It becomes dynamic query conditions that
            // are added on top of the fixed filters.
            if(!string.IsNullOrEmpty(sqlWhere)) 
            {
                // 增加动态条件的 模型查询
                SearchParameters serachPara = new SearchParameters();
                // Fills serachPara.QueryModel from the decoded pairs. See GetQueryUrlToSearchPara
                // for the BEGIN_ and END_ prefixes.
                GetQueryUrlToSearchPara(serachPara, sqlWhere);
                // Applies the collected conditions through the dynamic-search Where extension.
                whereCondition = whereCondition.AsQueryable().Where(serachPara.QueryModel);
            }
            // 入库单号列表
            var receiptIds = whereCondition.Select(c => c.RECEIPT_ID).Distinct().ToList();

            // No receipt matched, so the method logs and stops before any cache is loaded.
            if(receiptIds.Count == 0) {
                LogEx.LogInfo("未匹配到入库单");
                return;
            }

            // 如果这些入库订单id有已存在的取样出库，那么将入库订单id提出来
            var existsShippingOrderList = _repo.GetQueryableByQuery<shipping_order>(c => receiptIds.Contains(c.EXTERNAL_ORDER_ID), false);
            // Receipts count as already sampled when a shipping order has one of them as
            // EXTERNAL_ORDER_ID. With shippingTypeSc given, only orders of those types count; with
            // it empty, any shipping order excludes the receipt.
            if (!string.IsNullOrEmpty(shippingTypeSc))
            {
                var shippingTypeList = shippingTypeSc.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
                existsShippingOrderList = existsShippingOrderList.Where(c => shippingTypeList.Contains(c.ORDER_TYPE_SC));
            }
            if(existsShippingOrderList.Any())
            {
                // This local list hides the field of the same name, and only the local one is used
                // inside this block.
                var shippingOrderList = existsShippingOrderList.ToList();
                var shippingOrderIdList = shippingOrderList.Select(c => c.SHIPPING_ORDER_ID).Distinct().ToList();
                LogEx.LogInfo("请先删除已经生成的取样出库订单，订单号是 " + string.Join(',',shippingOrderIdList));
                var existReceiptIds = shippingOrderList.Select(c => c.EXTERNAL_ORDER_ID).Distinct().ToList();
                // Drops receipts that already have an order. Receipts [R1, R2, R3] with an
                // existing order for R2 leave [R1, R3].
                receiptIds = receiptIds.Where(c => existReceiptIds.Contains(c) == false).ToList();
            }

            if (receiptIds.Count == 0)
            {
                LogEx.LogInfo("没有匹配到入库订单,webwork执行结束 ");
                return;
            }

            // Must run before the loads below, and before orderTypeSc is set, because it clears
            // both the lists and orderTypeSc.
            InitRelatedData();
            // The whole shippingTypeSc string is used as the order type, without splitting it on
            // commas.
            orderTypeSc = shippingTypeSc;
            // 找出上架任务明细
            var taskQuery = _repo.GetByQuery<putaway_task_detail>(c => c.PT_STATUS_SC == 30 && receiptIds.Contains(c.RECEIPT_ID));
            // Only task details with PT_STATUS_SC 30 on the remaining receipts drive sampling, and
            // every later load is keyed on them.
            taskDetailList = taskQuery.ToList();
            // 在上架任务中找到SKUid
            var skuIds = taskDetailList.Select(c => c.SKU_ID).Distinct().ToList();
            // SKU and owner IDs are collected separately, so the next two loads match any SKU
            // against any owner. BuildShippingOrder and the Check helpers narrow this again by
            // pairing SKU with owner.
            var ownerIds = taskDetailList.Select(c => c.OWNER_ID).Distinct().ToList();
            // 查询找出货品的属性信息
            var skuQuery = _repo.GetByQuery<sku>( c=> skuIds.Contains(c.SKU_ID) && ownerIds.Contains(c.OWNER_ID));
            // SKU rows give each SKU's PACK_ID, SKU_CLASS_ID2 and owner for rule selection.
            skuList = skuQuery.ToList();

            // 找出货品自定义表
            var skuUdfQuery = _repo.GetByQuery<sku_udf>(c => skuIds.Contains(c.SKU_ID) && ownerIds.Contains(c.OWNER_ID));
            // sku_udf rows hold the SKU_UDF1..3 text values that CheckSkuUdf and FiveSimple parse.
            skuUdfList = skuUdfQuery.ToList();

            // 获取包装ID
            var packIds = skuList.Select(c => c.PACK_ID).ToList();
            // Only PACK_LEVEL "3" pack rows are cached, so CheckSkuPack finds a PACK_QTY only at
            // that level.
            var packDetailQuery = _repo.GetByQuery<pack_detail>(c => packIds.Contains(c.PACK_ID) && c.PACK_LEVEL == "3");
            packDetailList = packDetailQuery.ToList();

            // 获取产品类型代码2
            var classId2 = skuList.Select(c => c.SKU_CLASS_ID2).Distinct().ToList();
            // Class rows whose SC_UDF1 and SC_UDF2 give the min and max thresholds in
            // CheckSkuClass.
            var classQuery = _repo.GetByQuery<sku_class>( c=> classId2.Contains(c.SKU_CLASS_ID));
            skuClassList = classQuery.ToList();

            // 主action，生成订单出库明细
            receiptIds = taskDetailList.Select(c => c.RECEIPT_ID).Distinct().ToList();
            // receiptIds has just been reduced to receipts that have at least one task detail.
            // Only those receipts are loaded and turned into orders.
            receiptList = _repo.GetByIDs<Model.Models.receipt>(c => c.RECEIPT_ID, receiptIds);
            // 生成出库订单
            BuildShippingOrder();
            // Logs the built orders as JSON before anything is saved.
            LogEx.LogInfo("生成出库明细成功:" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(shippingOrderList));
            //下发手持：开始
            ExecuteAllocated(receiptIds);
        }

        /// <summary>
        /// Saves the sample shipping orders built for these receipts (nothing else saves them) and
        /// allocates each, so their picks can go out to the handhelds.
        /// </summary>
        private void ExecuteAllocated(List<string> receiptIds)
        {
            // Nothing is saved or allocated when no receipt produced a detail line.
            if (shippingOrderList.Count == 0) return;
            // All built orders are passed as objects to OutboundInfoService in a single save call.
            _unity.Resolve<OutboundInfoService>().SaveShippingOrder(string.Empty, shippingOrderList.ToList<object>(), _unity, null, true);
            // Order IDs are read back by EXTERNAL_ORDER_ID, so every shipping order whose external
            // ID is one of these receipts is allocated, not only the ones just saved.
            var orderIds = _repo.GetQueryableByQuery<shipping_order>(c => receiptIds.Contains(c.EXTERNAL_ORDER_ID)).Select(c => c.SHIPPING_ORDER_ID).ToList();
            var allocationAppService = _unity.Resolve<AllocationAppService>();
            // Each order is auto-allocated on its own, in the order the IDs were returned.
            orderIds.ForEach(id => allocationAppService.AutoAllocateAsPossible(id));
        }

        /// <summary>
        /// 生成出库订单
        /// </summary>
        private void BuildShippingOrder()
        {
            // 订单列表
            shippingOrderList = new List<ShippingOrderEditDTO>();
            // With no receipts the list stays empty, and ExecuteAllocated then returns at once.
            if (receiptList.Count == 0)
            {
                LogEx.LogInfo("未匹配到对应的入库单");
                return;
            }
            // 一张入库单的取样出库订单就一张 （预定义外部订单ID唯一的索引）
            foreach (var item in this.receiptList)
            {
                // The try block covers a single receipt. A BusinessException from any rule or
                // check is logged, that receipt gets no order, and the loop moves on to the next
                // receipt.
                try {
                    // One order per receipt, linked back by EXTERNAL_ORDER_ID = RECEIPT_ID.
                    var shippingOrder = new ShippingOrderEditDTO()
                    {
                        EXTERNAL_ORDER_ID = item.RECEIPT_ID,
                        OWNER_ID = item.OWNER_ID,
                        ORDER_TYPE_SC = orderTypeSc
                    };
                    // 同一个入库单按货品分组，维护了产品类型代码2的货品生成出库明细
                    foreach (var _item in taskDetailList.Where(c => c.RECEIPT_ID == item.RECEIPT_ID).GroupBy(x => x.SKU_ID).ToList())
                    {
                        // The SKU is matched by ID and by the receipt's owner. SKUs without
                        // SKU_CLASS_ID2 are skipped without an error.
                        var _sku = skuList.FirstOrDefault(c => c.SKU_ID == _item.Key && c.OWNER_ID == item.OWNER_ID);
                        if (_sku != null && !string.IsNullOrEmpty(_sku.SKU_CLASS_ID2))
                        {
                            // Detail lines from every SKU group of the receipt are appended to the
                            // same order.
                            shippingOrder.ShippingOrderDetailList.AddRange(BuildOrderDetail(item.RECEIPT_ID, _sku, _item.ToList()));
                        }
                    }
                    // An order only goes into the list if at least one SKU group produced lines.
                    if (shippingOrder.ShippingOrderDetailList.Count > 0)
                        shippingOrderList.Add(shippingOrder);
                }
                catch(Exception ex) { LogEx.LogInfo(ex.Message); }
            }
        }

        /// <summary>
        /// 构建出库明细
        /// </summary>
        /// <param name="receiptId">入库单ID</param>
        /// <param name="_sku">货</param>
        /// <param name="detailList">上架任务明细列表</param>
        /// <returns></returns>
        private List<ShippingOrderDetailEditDTO> BuildOrderDetail(string receiptId, sku _sku, List<putaway_task_detail> detailList)
        {
            // An empty group throws, which BuildShippingOrder catches and logs.
            if (detailList.Count == 0)
            {
                throw new BusinessException($"入库单{receiptId}货品代码{_sku.SKU_ID}上架任务明细为空");
            }
            if (string.IsNullOrEmpty(_sku.SKU_CLASS_ID2))
            {
                new BusinessException($"货品{_sku.SKU_ID} 产品类型代码2维护有误");
            }
            // packQty stays 0 except for the first and third rules. Those rules divide by it, and
            // CheckSkuPack guarantees it is not zero.
            decimal packQty = 0;
            // 计算出箱包装数量
            if (_sku.SKU_CLASS_ID2 == "第一种取样规则" || _sku.SKU_CLASS_ID2 == "第三种取样规则")
            {
                packQty = CheckSkuPack(_sku.SKU_ID, _sku.PACK_ID);
            }

            // udf1, the quantity to sample, is parsed from SKU_UDF1 for every rule except the
            // second and fifth.
            double udf1 = 0;
            // 第二种与第五种以外获取货品UDF1
            if (_sku.SKU_CLASS_ID2 != "第二种取样规则" && _sku.SKU_CLASS_ID2 != "第五种取样规则")
            {
                udf1 = CheckSkuUdf(_sku.SKU_ID, _sku.OWNER_ID);
            }
            // The min and max thresholds come from the SKU class. They stay 0 for the second,
            // fourth and seventh rules, which do not use them.
            double minValue = 0, maxValue = 0;
            // 第二种、第四种与第七种以外获取产品类型的最小值与最大值
            if (_sku.SKU_CLASS_ID2 != "第二种取样规则" && _sku.SKU_CLASS_ID2 != "第四种取样规则" && _sku.SKU_CLASS_ID2 != "第七种取样规则")
            {
                // CheckSkuClass always returns two values: min at index 0 and max at index 1.
                var skuUdfList = CheckSkuClass(_sku.SKU_ID, _sku.SKU_CLASS_ID2);
                minValue = skuUdfList[0];
                maxValue = skuUdfList[1];
            }
            // Distinct case IDs in ascending order. FirstSimple slices this order into consecutive
            // shares, and the other rules draw from it.
            var caseIds = detailList.Select(c => c.CASE_ID).Distinct().OrderBy(c => c).ToList();
            LogEx.LogInfo("_sku.SKU_CLASS_ID2 = " + _sku.SKU_CLASS_ID2);
            LogEx.LogInfo("packQty = " + packQty.ToString());
            LogEx.LogInfo("udf1 = " + udf1.ToString());
            LogEx.LogInfo("minValue = " + minValue.ToString() + "; maxValue=" + maxValue.ToString());
            // The rule is chosen by the exact SKU_CLASS_ID2 text, and each branch gets only the
            // inputs computed above for it.
            switch (_sku.SKU_CLASS_ID2)
            {
                case "第一种取样规则":
                    return FirstSimple(_sku, caseIds, packQty, minValue, maxValue, udf1);
                case "第二种取样规则":
                    return SecondSimple(detailList);
                case "第三种取样规则":
                    return ThreeSimple(_sku, caseIds, packQty, minValue, maxValue, udf1);
                case "第四种取样规则":
                    return FourSimple(detailList, _sku, udf1);
                case "第五种取样规则":
                    return FiveSimple(detailList, _sku, caseIds, minValue, maxValue);
                case "第六种取样规则":
                    return SixSimple(detailList, _sku, caseIds, minValue, maxValue, udf1);
                case "第七种取样规则":
                    // The seventh rule draws two different task detail rows, so it needs at least
                    // two rows.
                    if (detailList.Count < 2)
                    {
                        throw new BusinessException($"入库单{receiptId}货品代码{_sku.SKU_ID}上架任务明细小于2条");
                    }
                    return SevenSimple(detailList, _sku, udf1);
                // Any other class value throws, and the receipt is skipped by the catch in
                // BuildShippingOrder.
                default: throw new BusinessException($"货品{_sku.SKU_ID} 产品类型代码2{_sku.SKU_CLASS_ID2}维护有误");
            }
        }

        /// <summary>
        /// 第一类取样规则分配
        /// </summary>
        /// <param name="skuModel">货品对象</param>
        /// <param name="caseIds">入库单明细上架的箱码</param>
        /// <param name="packQty">大包装箱与中包装箱数量计算，默认为1</param>
        /// <returns></returns>
        private List<ShippingOrderDetailEditDTO> FirstSimple(sku skuModel, List<string> caseIds, decimal packQty, double minValue, double maxValue, double udf1, decimal orderQty = 0)
        {
            // 步骤1，计算箱数量
            var caseQty = Convert.ToDouble(Math.Ceiling(caseIds.Count / packQty));
            // 计算待取样的箱数/中包装箱数
            int novalanCount = 0;
            // 当小于minValue时，2、计算待取样的箱数/中包装箱数；当箱数大于或等于minValue 且小于 maxValue 时，待取样的箱数/中包装箱数=取整（sqr（入库数量/箱装数））+1
            if (caseQty <= minValue)
            {
                // caseQty is the number of case-size shares, ceiling(cases / packQty). Take 20
                // cases with packQty 4: caseQty = 5. With min 3 and max 10, 5 falls in the middle
                // band, so novalanCount = (int)(√5 + 1) = 3 shares are sampled. If caseQty is at
                // or below min, every share is used.
                novalanCount = (int)caseQty;
            }
            // 当箱数大于 maxValue 时，待取样的箱数/中包装箱数=取整（sqr（总箱数/大包装箱））/2+1
            else if (caseQty > maxValue)
            {
                // Above max, the square root is halved before adding 1. A caseQty of 25 gives
                // (int)(5 / 2 + 1) = 3.
                novalanCount = (int)(Math.Sqrt(caseQty) / 2 + 1);
            }
            // 当箱数大于或等于minValue 且小于 maxValue 时，待取样的箱数/中包装箱数=取整（sqr（箱数/箱装数））+1
            else
            {
                novalanCount = (int)(Math.Sqrt(caseQty) + 1);

            }

            // 另一个值，当箱数<=predefineValue时 == 箱数，当箱数>predefineValue 取 取整（sqr（箱数））+1
            int revalanCount = 0;
            // The number of cases to pick uses the same bands, applied to the raw case count. With
            // 20 cases and max 10, 20 is above max, so revalanCount = (int)(√20 / 2 + 1) =
            // (int)3.24 = 3.
            if (caseIds.Count <= minValue)
                revalanCount = caseIds.Count;
            else if (caseIds.Count > maxValue)
                revalanCount = (int)(Math.Sqrt((double)caseIds.Count) / 2 + 1);
            else
                revalanCount = (int)(Math.Sqrt(caseIds.Count) + 1);
            // 至少会取一个中包装箱
            if (revalanCount == 0 || novalanCount == 0)
            {
                // A count of 0 happens when there are no cases, or when min is negative and the
                // count is 0. Nothing can be sampled in either case.
                throw new BusinessException("取件数量或者取件物理箱数不能为0");
            }
            // 每份的箱数按箱包装数量计算
            var getNumber = (int)packQty;

            // 步骤3，从入库上架任务明细caseIds（去重的箱码列表）获取每一个箱 （取间隔）
            // 将箱均匀分配在各个箱子里面
            List<string> caseToBeShipping = new List<string>();
            // 从入库箱里匀出来
            Dictionary<int, List<string>> tempCaseIds = new Dictionary<int, List<string>>();
            // Share i holds cases i·getNumber to i·getNumber + getNumber − 1. With getNumber 4 and
            // three shares, that is cases 0–3, 4–7 and 8–11. A (int) cast truncates a fractional
            // packQty, for example 2.5 becomes 2. Shares beyond the end of the list are empty.
            for (int i = 0; i < novalanCount; i++)
            {
               
                var val= caseIds.Skip(i * getNumber).Take(getNumber).ToList(); //按单箱数量，分配每份数量
                tempCaseIds.Add(i, val);
            }
            // 循环从每份里随机取箱码
            while (caseToBeShipping.Count < revalanCount)
            {
                // When every share is empty before enough cases are picked, the method throws
                // instead of looping forever.
                if (tempCaseIds.All(c => c.Value.Count == 0))
                {
                    throw new BusinessException("可取样的箱数不足");
                }
                foreach (var item in tempCaseIds)
                {
                    if (item.Value.Count > 0)
                    {
                        // One case per non-empty share per pass, removed from its share so it
                        // cannot be picked twice. A pass can add more cases than revalanCount
                        // needs, and only the first revalanCount cases are used below.
                        var id = new Random().Next(0, item.Value.Count - 1);
                        caseToBeShipping.Add(item.Value[id]);
                        item.Value.RemoveAt(id);
                    }
                }
            }
            // ThreeSimple passes 1 here. Otherwise the quantity is udf1 split across the picked
            // cases and rounded up, so udf1 = 10 over 3 cases gives 4 per case.
            if (orderQty == 0)
            {
                orderQty = Convert.ToDecimal(Math.Ceiling(udf1 / revalanCount));
            }
            List<ShippingOrderDetailEditDTO> result = new List<ShippingOrderDetailEditDTO>();
            // 按照货品UDF1的值进行向上取整，除以随机cout,每个都有数量嘛。
            for (int i = 0; i < revalanCount; i++)
            {
                // One order line per picked case, all with the same quantity.
                var orderDetail = new ShippingOrderDetailEditDTO()
                {
                    ORDER_QTY = orderQty,
                    SKU_ID = skuModel.SKU_ID,
                    OWNER_ID = skuModel.OWNER_ID,
                    CASE_ID = caseToBeShipping[i]
                };
                result.Add(orderDetail);
            }
            return result;
        }

        /// <summary>
        /// 第二类取样分配
        /// </summary>
        /// <param name="detailList">上架任务明细列表</param>
        /// <returns></returns>
        private List<ShippingOrderDetailEditDTO> SecondSimple(List<putaway_task_detail> detailList)
        {
            // 随机取ARRY中的一个数
            var rand = new Random().Next(0, detailList.Count - 1);
            // A task detail row is picked at random, and its case becomes the sampled case.
            var firstModel = detailList[rand];
            // 以入库单，货品，属主，包装为一组进行分组，获取包装数量
            var qty = detailList.Where(c => c.CASE_ID == firstModel.CASE_ID).Sum(x => x.PUTAWAY_QTY);
            // The quantity is the summed PUTAWAY_QTY of all rows with the same case. Rows (C1, 5),
            // (C1, 3), (C2, 4) with C1 picked give 8.
            var orderDetail = new ShippingOrderDetailEditDTO()
            {
                ORDER_QTY = qty,
                SKU_ID = firstModel.SKU_ID,
                OWNER_ID = firstModel.OWNER_ID,
                CASE_ID = firstModel.CASE_ID
            };
            return new List<ShippingOrderDetailEditDTO>() { orderDetail };

        }

        /// <summary>
        /// 第三类取样规则分配
        /// </summary>
        /// <param name="skuModel">货品对象</param>
        /// <param name="caseIds">入库单明细上架的箱码</param>
        /// <param name="packQty">大包装箱与中包装箱数量计算</param>
        /// <returns></returns>
        private List<ShippingOrderDetailEditDTO> ThreeSimple(sku skuModel, List<string> caseIds, decimal packQty, double minValue, double maxValue, double udf1)
        {
            // Same share-and-pick logic as the first rule, but every picked case gets ORDER_QTY 1
            // instead of a share of udf1.
            return FirstSimple(skuModel, caseIds, packQty, minValue, maxValue, udf1, 1);

        }

        /// <summary>
        /// 第四类取样分配
        /// </summary>
        /// <param name="detailList">上架任务明细列表</param>
        /// <param name="skuModel">货品对象</param>
        /// <returns></returns>
        private List<ShippingOrderDetailEditDTO> FourSimple(List<putaway_task_detail> detailList, sku skuModel, double udf1)
        {
            // 随机取ARRY中的一个数
            var rand = new Random().Next(0, detailList.Count - 1);
            // One randomly chosen row's case is sampled, for the full udf1 quantity.
            var firstModel = detailList[rand];
            var orderDetail = new ShippingOrderDetailEditDTO()
            {
                ORDER_QTY = Convert.ToDecimal(udf1),
                SKU_ID = skuModel.SKU_ID,
                OWNER_ID = skuModel.OWNER_ID,
                CASE_ID = firstModel.CASE_ID
            };
            return new List<ShippingOrderDetailEditDTO>() { orderDetail };
        }

        /// <summary>
        /// 第五类取样分配
        /// </summary>
        /// <param name="skuModel">货品对象</param>
        /// <param name="caseIds">入库单明细上架的箱码</param>
        /// <returns></returns>
        private List<ShippingOrderDetailEditDTO> FiveSimple(List<putaway_task_detail> detailList, sku skuModel, List<string> caseIds, double minValue, double maxValue)
        {
            decimal value = 0;
            // Reads the cached sku_udf row directly, without going through CheckSkuUdf. The fifth
            // rule needs SKU_UDF1, 2 and 3 to all parse as decimals.
            var ud1 = skuUdfList.FirstOrDefault(c => c.SKU_ID == skuModel.SKU_ID && c.OWNER_ID == skuModel.OWNER_ID);
            if(ud1 == null)
            {
                throw new BusinessException("货品自定义1值维护有误");
            }
            decimal val1 = 0;
            decimal val2 = 0;
            decimal val3 = 0;
            // 获取AU1
            if(!decimal.TryParse(ud1.SKU_UDF1,out val1))
            {
                throw new BusinessException($"货品{skuModel.SKU_ID} 自定义1值维护有误");
            }
            // 获取M1
            if (!decimal.TryParse(ud1.SKU_UDF2, out val2))
            {
                throw new BusinessException($"货品{skuModel.SKU_ID} 自定义2值维护有误");
            }
            // 获取N1
            if (!decimal.TryParse(ud1.SKU_UDF3, out val3))
            {
                throw new BusinessException($"货品{skuModel.SKU_ID} 自定义3值维护有误");
            }
            // Total received quantity for the SKU on this receipt. Rows with no PUTAWAY_QTY are
            // ignored.
            var totalQty = detailList.Where(c => c.PUTAWAY_QTY.HasValue).Sum(x => x.PUTAWAY_QTY.Value);
            // Selects the sample quantity by band. At or below min it takes SKU_UDF1, above max
            // SKU_UDF3, and in between SKU_UDF2.
            if (totalQty <= Convert.ToDecimal(minValue))
            {
                value = val1; 
            }
            else if(totalQty > Convert.ToDecimal(maxValue))
            {
                value = val3;
            }
            else
            {
                value = val2;
            }
            // The largest positive putaway quantity among the rows is treated as one case's
            // quantity, and every line gets this quantity.
            var singlePackQty = detailList.Where(c => c.PUTAWAY_QTY > 0).OrderByDescending(c => c.PUTAWAY_QTY).FirstOrDefault().PUTAWAY_QTY.Value;
            // Number of cases = ceiling(value / singlePackQty + 0.5). With value 30 and 12 per
            // case, 2.5 + 0.5 rounds up to 3. With value 25, 2.08 + 0.5 also becomes 3.
            var novalanCount = Math.Ceiling(Convert.ToDouble(value / singlePackQty) + 0.5);
            List<ShippingOrderDetailEditDTO> result = new List<ShippingOrderDetailEditDTO>();
            for (int i = 0; i < novalanCount; i++)
            {
                // A random case is taken from the list.
                var id = new Random().Next(0, caseIds.Count - 1);
                var orderDetail = new ShippingOrderDetailEditDTO()
                {
                    ORDER_QTY = singlePackQty,
                    SKU_ID = skuModel.SKU_ID,
                    OWNER_ID = skuModel.OWNER_ID,
                    CASE_ID = caseIds[id]
                };
                result.Add(orderDetail);
                // The chosen case is removed so it is not sampled twice. The list is the one
                // BuildOrderDetail built for this SKU alone.
                caseIds.RemoveAt(id);
            }
            return result;
        }

        /// <summary>
        /// 第六类取样分配
        /// </summary>
        /// <param name="skuModel">货品对象</param>
        /// <param name="caseIds">入库单明细上架的箱码</param>
        /// <returns></returns>
        private List<ShippingOrderDetailEditDTO> SixSimple(List<putaway_task_detail> detailList, sku skuModel, List<string> caseIds, double minValue, double maxValue, double udf1)
        {
            // Pallets ordered by how many task rows they hold, largest first, so the pallets with
            // the most rows are the ones sampled.
            var lpnIdList = detailList.GroupBy(c => c.LPN_ID).OrderByDescending(x => x.Count()).Select(n => n.Key).ToList();
            int lpnCount = lpnIdList.Count();
            int novalanCount = 0, revalanCount = 0;
            // 步骤1，计算大包装箱与中包装箱数量
            if (lpnCount <= minValue)
            {
                // Pallet count uses the same min/max bands as the case counts. With 5 pallets, min
                // 3 and max 10, (int)(√5 + 1) gives 3 pallets.
                novalanCount = lpnCount;
            }
            else if (lpnCount > maxValue)
            {
                novalanCount = (int)(Math.Sqrt(lpnCount) / 2 + 1);
            }
            else
            {
                novalanCount = (int)(Math.Sqrt(lpnCount) + 1);
            }



            // 步骤3，计算待取样的箱数/中包装箱数
            if (caseIds.Count <= minValue)
                revalanCount = caseIds.Count;
            else if (caseIds.Count > maxValue)
                revalanCount = (int)(Math.Sqrt(caseIds.Count) / 2 + 1);
            else
                revalanCount = (int)(Math.Sqrt(caseIds.Count) + 1);

            // 步骤4，从入库上架任务明细LPNIds里面获取 pallet_code,每一个箱子里抽几个三级码
            Dictionary<string, List<string>> tempBigCaseIds = new Dictionary<string, List<string>>();
            int caseQty = 0;
            // Collects the case IDs of each selected pallet from its task rows. A case with
            // several rows appears more than once.
            foreach (var item in lpnIdList.Take(novalanCount))
            {
                var val = detailList.Where(c => c.LPN_ID == item).Select(x => x.CASE_ID).ToList();
                caseQty = caseQty + val.Count;
                tempBigCaseIds.Add(item, val);
            }
            List<string> caseIdList = new List<string>();
            // Picks one random case from each non-empty pallet per pass until enough are picked.
            // This loop has no check for every pallet running out.
            while (caseIdList.Count < revalanCount)
            {
                foreach (var item in tempBigCaseIds)
                {
                    if (item.Value.Count > 0)
                    {
                        var id = new Random().Next(0, item.Value.Count - 1);
                        caseIdList.Add(item.Value[id]);
                        item.Value.RemoveAt(id);
                    }
                }
            }

            // udf1 is split across the picked cases and rounded up, as in the first rule.
            Decimal orderQty = Convert.ToDecimal(Math.Ceiling(udf1 / revalanCount));
            List<ShippingOrderDetailEditDTO> result = new List<ShippingOrderDetailEditDTO>();
            for (int i = 0; i < revalanCount; i++)
            {
                var orderDetail = new ShippingOrderDetailEditDTO()
                {
                    ORDER_QTY = orderQty,
                    SKU_ID = skuModel.SKU_ID,
                    OWNER_ID = skuModel.OWNER_ID,
                    CASE_ID = caseIdList[i]
                };
                result.Add(orderDetail);
            }
            return result;
        }

        /// <summary>
        /// 第七类取样分配
        /// </summary>
        /// <param name="detailList">上架任务明细列表</param>
        /// <param name="skuModel">货品对象</param>
        /// <returns></returns>
        private List<ShippingOrderDetailEditDTO> SevenSimple(List<putaway_task_detail> detailList, sku skuModel, double udf1)
        {
            var result = new List<ShippingOrderDetailEditDTO>();
            // 获取上架数量大于0的任务明细列表
            detailList = detailList.Where(c => c.PUTAWAY_QTY > 0).ToList();
            // 取随机数
            var id = new Random().Next(0, detailList.Count - 1);
            // 取出随机的任务明细对象
            var orderDetail = new ShippingOrderDetailEditDTO()
            {
                ORDER_QTY = Convert.ToDecimal( udf1),
                SKU_ID = skuModel.SKU_ID,
                OWNER_ID = skuModel.OWNER_ID,
                CASE_ID = detailList[id].CASE_ID
            };
            // Both lines get the full udf1 quantity.
            result.Add(orderDetail);
            // 删除已经添加到出库订单的记录
            detailList.RemoveAt(id);
            // 再索引中随机获得第二个记录
            id = new Random().Next(0, detailList.Count - 1);
            var orderDetail2 = new ShippingOrderDetailEditDTO()
            {
                ORDER_QTY = Convert.ToDecimal( udf1),
                SKU_ID = skuModel.SKU_ID,
                OWNER_ID = skuModel.OWNER_ID,
                CASE_ID = detailList[id].CASE_ID
            };
            result.Add(orderDetail2);
            return result;
        }

        #region 公共方法

        /// <summary>
        /// 校验货品包装信息
        /// </summary>
        /// <param name="skuId"></param>
        /// <param name="packId"></param>
        /// <returns>箱包装数量</returns>
        private decimal CheckSkuPack(string skuId, string packId)
        {
            // Matches on PACK_ID alone. The cache only holds level "3" rows, so a pack without
            // that level fails here.
            var PackModel = packDetailList.FirstOrDefault(c => c.PACK_ID == packId);
            if (PackModel == null)
            {
                throw new BusinessException($"货品{skuId} 包装{packId} 未找到箱包装层级");
            }
            // A missing or zero PACK_QTY is rejected, which keeps the case-share division in
            // FirstSimple away from zero.
            if (!PackModel.PACK_QTY.HasValue || PackModel.PACK_QTY.Value == 0)
            {
                throw new BusinessException($"货品{skuId} 箱包装数量维护有误");
            }
            return PackModel.PACK_QTY.Value;
        }

        /// <summary>
        /// 检验货品自定义
        /// </summary>
        /// <param name="skuId"></param>
        /// <param name="ownerId"></param>
        /// <returns></returns>
        private double CheckSkuUdf(string skuId, string ownerId)
        {
            // Takes the first sku_udf row for this SKU and owner pair.
            var skuUdfModel = skuUdfList.FirstOrDefault(c => c.SKU_ID == skuId && c.OWNER_ID == ownerId);
            if (skuUdfModel == null)
            {
                throw new BusinessException("货品自定义1值维护有误");
            }
            double value = 0;
            // SKU_UDF1 must parse as a double, read with the current culture. Otherwise the SKU is
            // rejected.
            if (!double.TryParse(skuUdfModel.SKU_UDF1, out value))
            {
                throw new BusinessException($"产品类型{skuUdfModel.SKU_UDF1} 自定义1值维护有误");
            }
            return value;
        }

        /// <summary>
        /// 获取货品分类信息
        /// </summary>
        /// <param name="skuId"></param>
        /// <param name="classId"></param>
        /// <returns></returns>
        private List<double> CheckSkuClass(string skuId, string classId)
        {
            // The class is looked up by the SKU's SKU_CLASS_ID2 value.
            var skuClass = skuClassList.FirstOrDefault(c => c.SKU_CLASS_ID == classId);
            if (skuClass == null || string.IsNullOrEmpty(skuClass.SKU_CLASS_ID))
            {
                throw new BusinessException($"货品{skuId} 产品类型代码2未维护");
            }
            double minValue = 0, maxValue = 0;
            // SC_UDF1 and SC_UDF2 must both parse, and they become the min and max thresholds.
            if (!double.TryParse(skuClass.SC_UDF1, out minValue))
            {
                throw new BusinessException($"产品类型{skuClass.SKU_CLASS_ID} 自定义1值维护有误");
            }
            if (!double.TryParse(skuClass.SC_UDF2, out maxValue))
            {
                throw new BusinessException($"产品类型{skuClass.SKU_CLASS_ID} 自定义2值维护有误");
            }
            return new List<double>() { minValue, maxValue };
        }

        /// <summary>
        /// dy条件 查询条件列表
        /// </summary>
        /// <param name="serachpara"></param>
        /// <param name="sqlWhere"></param>
        /// <returns></returns>
        private SearchParameters GetQueryUrlToSearchPara(SearchParameters serachpara, string sqlWhere)
        {
            if (!string.IsNullOrEmpty(sqlWhere))
            {
                // The string is decoded before it is split. An encoded & or = inside a value
                // therefore acts as a separator, and pairs with more than one = are dropped.
                string queryUrl = HttpUtility.UrlDecode(sqlWhere, System.Text.Encoding.UTF8);
                string[] gsqlwhere = queryUrl.Split('&', StringSplitOptions.RemoveEmptyEntries);
                foreach (string conditem in gsqlwhere.ToList())
                {
                    var keyvalue = conditem.Split("=").ToList();
                    // SEARCH_TYPE pairs never become conditions. Pairs with empty values are
                    // skipped.
                    if (keyvalue.Count > 1 && keyvalue[0] == "SEARCH_TYPE") continue;
                    if (keyvalue.Count == 2 && !string.IsNullOrEmpty(keyvalue[1]))
                    {
                        // "BEGIN_QTY=5&END_QTY=9&OWNER_ID=A" becomes QTY ≥ 5, QTY ≤ 9 and OWNER_ID
                        // = A.
                        if (keyvalue[0].StartsWith("BEGIN_"))
                        {
                            serachpara.QueryModel.Items.Add(new ConditionItem { Field = keyvalue[0].Replace("BEGIN_", ""), Method = QueryMethod.GreaterThanOrEqual, Value = keyvalue[1] });
                        }
                        else if (keyvalue[0].StartsWith("END_"))
                        {
                            serachpara.QueryModel.Items.Add(new ConditionItem { Field = keyvalue[0].Replace("END_", ""), Method = QueryMethod.LessThanOrEqual, Value = keyvalue[1] });
                        }
                        else
                            serachpara.QueryModel.Items.Add(new ConditionItem { Field = keyvalue[0].Trim(), Method = QueryMethod.Equal, Value = keyvalue[1] });
                    }
                }
                // Returns the same instance it was given, now holding the added items.
                return serachpara;
            }
            return serachpara;

        }


        #endregion


        #region 序列化收货

        private List<receipt_serial_detail> GetReceiptSerialDetailList(InvKeyDTO invKey)
        {
            // Serial rows for the case that are not yet received. LOC and LPN_ID are appended as
            // extra equality conditions, by property name, only when they are non-empty.
            var query = new DefaultLambdaExpression<receipt_serial_detail>(c => c.CASE_ID == invKey.CASE_ID && c.SERIAL_STATUS != DTO.Enum.ReceiptSerialStatus.Received);
            if (!StringHelper.IsEmpty(invKey.LOC))
            {
                query.Append(nameof(invKey.LOC), invKey.LOC);
            }
            if (!StringHelper.IsEmpty(invKey.LPN_ID))
            {
                query.Append(nameof(invKey.LPN_ID), invKey.LPN_ID);
            }
            // Read without change tracking, so edits to these rows are not picked up by the
            // context.
            return _repo.GetQueryableByQuery(query.GetExpression(), false).AsNoTracking().ToList();
        } 
        private List<LotTemplateDetailQueryDTO> GetLotTemplateDetails(sku sku)
        {
            // A SKU without a lot template is rejected before any query runs.
            if (sku.LOT_TEMPLATE_ID.IsNullOrEmpty())
            {
                throw new BusinessException(("SKU" + sku.SKU_ID + "未维护批次模版").R());
            }

            // Loads the template's detail rows, and an empty result throws.
            var templateDetails = _repo.GetByQuery<lot_template_detail>(x => x.LOT_TEMPLATE_ID == sku.LOT_TEMPLATE_ID, true, true);

            if (StringHelper.IsEmpty(templateDetails))
            {
                throw new BusinessException(("批次模版ID" + sku.LOT_TEMPLATE_ID + "未获取到批次模版明细").R());
            }

            // Returns the rows mapped to query DTOs.
            return WmsAutoMapper.Mapper.Map<List<lot_template_detail>, List<LotTemplateDetailQueryDTO>>(templateDetails);
        }
        private void CheckReceiptSerialDetail(List<receipt_serial_detail> ReceiptSerialDetails)
        {
            // The serial rows must be non-empty and belong to exactly one receipt, one SKU and one
            // receipt line, with no serial number repeated.
            if (StringHelper.IsEmpty(ReceiptSerialDetails))
            {
                throw new BusinessException("未获取到待收货的序列号明细".R());
            }
            if (ReceiptSerialDetails.Select(x => x.RECEIPT_ID).Distinct().Count() > 1)
            {
                throw new BusinessException("序列号明细对应多个入库单".R());
            }
            if (ReceiptSerialDetails.Select(x => x.SKU_ID).Distinct().Count() > 1)
            {
                throw new BusinessException("序列号明细对应多个物料".R());
            }
            if (ReceiptSerialDetails.Select(x => x.RECEIPT_LINE_ID).Distinct().Count() > 1)
            {
                throw new BusinessException("序列号明细匹配到多条入库明细".R());
            }
            if (ReceiptSerialDetails.Select(x => x.SERIAL_NO).Count() != ReceiptSerialDetails.Select(x => x.SERIAL_NO).Distinct().Count())
            {
                throw new BusinessException("存在重复序列号".R());
            }

        }
        private void CheckReceiptDetail(List<receipt_detail> receiptDatails,List<receipt_serial_detail> ReceiptSerialDetails)
        {
            if (StringHelper.IsEmpty(receiptDatails))
            {
                throw new BusinessException("根据序列号明细未匹配到入库明细".R());
            }
            // Outstanding quantity is the sum of EXPECTED_QTY − RECEIVED_QTY. With expected 10 and
            // received 7, 3 remain, so 4 serials are rejected.
            if (receiptDatails.Sum(x => x.EXPECTED_QTY - x.RECEIVED_QTY).Value.ToIntNum()  < ReceiptSerialDetails.Count)
            {
                throw new BusinessException("入库明细未收货量小于序列号未收货量".R());
            }
         }

        #endregion

        #region 取件时序列号取件

        /// <summary>
        /// 序列号取件 当前数量
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="serialNo"></param>
        /// <returns></returns>
        private List<inv_serial> GetInvSerialList(string shippingOrderId, string serialNo)
        {
            // Only serials in status New are candidates. A scanned code may be a serial number, a
            // carton number or a case ID.
            var invserailQueryable = _repo.GetQueryableByQuery<inv_serial>(c => c.SERIAL_STATUS == DTO.Enum.InvSerialStatus.New, false);
            if (!invserailQueryable.Any(c => c.SERIAL_NO == serialNo || c.CARTON_NUMBER == serialNo || c.CASE_ID == serialNo))
            {
                throw new BusinessException("未匹配到序列号库存");
            }
            var conditionWhere = invserailQueryable.Where(c => c.SERIAL_NO == serialNo);
            var conditionWhere2 = invserailQueryable.Where(c => c.CARTON_NUMBER == serialNo);
            var conditionWhere3 = invserailQueryable.Where(c => c.CASE_ID == serialNo);
            // Matches are tried in priority order: serial number, then carton, then case. A code
            // that matches both a carton and a case returns the carton's serials.
            if (conditionWhere.Any())
            {
                return conditionWhere.ToList();

            }
            else if (conditionWhere2.Any())
            {
                return conditionWhere2.ToList();

            }
            return conditionWhere3.ToList();
        }



        public SerialPickInfo GetSerialPickInfo(string shippingOrderId, string serialNo)
        {
            var result = new SerialPickInfo();
            // The first matching serial fixes the SKU and case shown to the picker.
            var invserialQueryable = GetInvSerialList(shippingOrderId, serialNo);
            if (invserialQueryable.FirstOrDefault() == null)
            {
                throw new BusinessException("未匹配到序列号库存");
            }
            var invserialModel = invserialQueryable.First();
            result.SKU_ID = invserialModel.SKU_ID;
            // The SKU is looked up by the serial's owner and SKU.
            var skuModel = _repo.GetByID<sku>(invserialModel.OWNER_ID,invserialModel.SKU_ID);
            result.SKU_NAME = skuModel.SKU_NAME;
            result.CASE_ID = invserialModel.CASE_ID;
            var shippingOrderDetail = _repo.GetByQuery<shipping_order_detail>(c => c.SHIPPING_ORDER_ID == shippingOrderId && c.SKU_ID == result.SKU_ID);
            // The scanned SKU must be on the order, otherwise the scan is rejected.
            if (shippingOrderDetail.Count == 0)
            {
                throw new BusinessException("订单" + shippingOrderId + "的出库明细不包含货品" + invserialModel.SKU_ID);
            }
            var shippingPickDetail = _repo.GetByQuery<shipping_pick_detail>(c => c.SHIPPING_ORDER_ID == shippingOrderId && c.SKU_ID == result.SKU_ID);

            // Quantities are summed over every order line and pick line for that SKU on the order.
            result.ORDER_QTY = shippingOrderDetail.Sum(c => c.ORDER_QTY);
            result.ALLOCATED_QTY = shippingPickDetail.Sum(c => c.ALLOCATED_QTY);
            result.PICKED_QTY = shippingPickDetail.Sum(c => c.PICKED_QTY);
            result.SHIPPED_QTY = shippingPickDetail.Sum(c => c.SHIPPED_QTY);
            return result;
        }

        public SerialPickedInfo LoadPickedSerialNo(string shippingOrderId, string serialNo)
        {
            var result = new SerialPickedInfo();
            var invSerialList = new List<inv_serial>();
            // Picked serials come from the order's serial history, limited to serials that are
            // still WaitingShipping. With no history, an empty result is returned.
            var shippingSerialHistoryList = _repo.GetByQuery<shipping_serial_detail_history>(c => c.SHIPPING_ORDER_ID == shippingOrderId);
            if (shippingSerialHistoryList.Count == 0)
            {
                return result;
            }

            var serialNos = shippingSerialHistoryList.Select(c => c.SERIAL_NO).ToList();
            var invserailQueryable = _repo.GetQueryableByQuery<inv_serial>(c => serialNos.Contains(c.SERIAL_NO) && c.SERIAL_STATUS == DTO.Enum.InvSerialStatus.WaitingShipping, false);

            // With a scanned code, the same serial, carton, case priority narrows the list. A code
            // that matches nothing returns an empty result instead of throwing.
            if (!string.IsNullOrEmpty(serialNo))
            {
                if (!invserailQueryable.Any(c => c.SERIAL_NO == serialNo || c.CARTON_NUMBER == serialNo || c.CASE_ID == serialNo))
                {
                    return result;
                }
                var conditionWhere = invserailQueryable.Where(c => c.SERIAL_NO == serialNo);
                var conditionWhere2 = invserailQueryable.Where(c => c.CARTON_NUMBER == serialNo);
                var conditionWhere3 = invserailQueryable.Where(c => c.CASE_ID == serialNo);
                if (conditionWhere.Any())
                {
                    invSerialList = conditionWhere.ToList();

                }
                else if (conditionWhere2.Any())
                {
                    invSerialList = conditionWhere2.ToList();

                }
                else
                {
                    invSerialList = conditionWhere3.ToList();
                }
            }
            else
            {
                // Without a code, every picked serial of the order is listed.
                invSerialList = invserailQueryable.ToList();
            }

            result.SERIAL_PICKED_DETAIL = invSerialList.Select(c =>
                 new SerialPickedDetailInfo() { SERIAL_NO = c.SERIAL_NO, CARTON_NUMBER = c.CARTON_NUMBER , CASE_ID = c.CASE_ID }).ToList();
            // Case and carton counts are distinct counts, and the serial count counts every row.
            result.CASE_QTY = result.SERIAL_PICKED_DETAIL.Select(c => c.CASE_ID).Distinct().Count();
            result.CART_NUMBER_QTY = result.SERIAL_PICKED_DETAIL.Select(c => c.CARTON_NUMBER).Distinct().Count();
            result.SERIAL_QTY = result.SERIAL_PICKED_DETAIL.Count;
            return result;
        }


        #endregion

        #region 动态分配存储位上架

        /// <summary>
        /// 获取上架明细
        /// </summary>
        /// <param name="lpnId"></param>
        public List<putaway_task_detail> GetPutAwayTaskDetail(string lpnId)
        {
            // lpnId：容器号或者箱号
            string actualLpn = lpnId;

            // The scanned code may be a pallet or a case. Only status 20 rows are read.
            var puTaskList = _repo.GetByQuery<putaway_task_detail>(d => (d.LPN_ID == lpnId || d.CASE_ID == lpnId) && d.PT_STATUS_SC == 20);

            // If any row matches as a pallet, all rows found are returned, including rows that
            // only matched on CASE_ID.
            if (puTaskList.FindAll(d => d.LPN_ID == lpnId).Count > 0)
            {
                return puTaskList;
            }
            else
            {
                List<putaway_task_detail> firstPickingTaskDetailList = puTaskList.FindAll(d => d.CASE_ID == lpnId);
                if (firstPickingTaskDetailList == null || firstPickingTaskDetailList.Count == 0)
                {
                    throw new Exception("托盘" + lpnId + "未找到对应的记录!");
                }

                // A scanned case is resolved to its pallet, and all status 20 rows of that pallet
                // are returned. Case C5 on pallet P1 returns every P1 row.
                actualLpn = firstPickingTaskDetailList.FirstOrDefault()?.LPN_ID;
                puTaskList = _repo.GetByQuery<putaway_task_detail>(d => d.LPN_ID == actualLpn && d.PT_STATUS_SC == 20);
                return puTaskList;
            }
        }
        #endregion




    }
}
