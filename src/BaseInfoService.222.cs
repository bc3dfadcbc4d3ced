/*
 * Distributes a receipt line's received quantity over shipped order lines in a set of waves, and
 * completes, ships and summarizes load orders. ShippingWavePlanDistribute checks the receipt line,
 * the waves, their owner and the shipped lines. It then gives each line its earlier distributed
 * quantity and its customer priority, lets DistributeService do the split, and writes running
 * totals into UDF5 fields in a single commit. The load methods resolve exactly one load order by
 * id or vin number and pass the work to LoadOrderService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Contract;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;

using Quantum.Framework;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Splits what is left of one receipt line's received quantity across shipped lines of the
        /// same SKU in the given waves. When isReCalc is true, quantities already recorded in
        /// RD_UDF5 and SOD_UDF5 are treated as zero, so the whole received quantity is split again
        /// and those totals are overwritten.
        /// </summary>
        public void ShippingWavePlanDistribute(List<String> waveIds, String receiptId, String skuId, Boolean isReCalc = false)
        {
            IShippingWaveService waveService = unity.Resolve<IShippingWaveService>();
            IReceiptService receiptService = unity.Resolve<IReceiptService>();
            IShippingService shippingService = unity.Resolve<IShippingService>();
            UnitOfWork<scmwmsContext> uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            CrudRepositoryBase BaseRepos = unity.Resolve<CrudRepositoryBase>();

            // A page size of 2 is enough to tell "none" from "more than one" in the two checks
            // below.
            List<ReceiptDetailQueryDTO> receiptDetailQueryDTO = receiptService.SearchReceiptDetail(CommonMethod.BuildSearchParameters(2,
                new ConditionItem { Field = "RECEIPT_ID", Value = receiptId },
                new ConditionItem { Field = "SKU_ID", Value = skuId }
                ));
            string distributeRule = string.Empty;
            // The distribute rule comes from the templates of the given waves. Empty or null rule
            // ids are ignored. More than one distinct rule throws, and none leaves distributeRule
            // empty.
            List<string> waveTempids = BaseRepos.GetByQuery<wave>(s => waveIds.Contains(s.WAVE_ID), true).Select(q => q.WAVE_TEMPLATE_ID).Distinct().ToList();
            var waveDRIdList = BaseRepos.GetByQuery<wave_template>(s => waveTempids.Contains(s.WAVE_TEMPLATE_ID), true).
                Where(w => w.DISTRIBUTE_RULE_ID != String.Empty && w.DISTRIBUTE_RULE_ID != null)
                .Select(q => q.DISTRIBUTE_RULE_ID).Distinct().ToList();
            if (waveDRIdList != null && waveDRIdList.Count > 0)
            {
                if (waveDRIdList.Count() != 1)
                {
                    throw new BusinessException(C.R("WebApiService_000207"));
                }
                distributeRule = waveDRIdList[0];
            }
            if (receiptDetailQueryDTO.Count == 0)
            {
                throw new BusinessException(C.R("WebApiService_000196") + receiptId + C.R("BillingService_000015") + C.R("VAS_000027") + skuId);
            }
            if (receiptDetailQueryDTO.Count > 1)
            {
                throw new BusinessException(C.R("WebApiService_000196") + receiptId + C.R("VAS_000027") + skuId + C.R("WebApiService_000197"));
            }
            var receiptDetail = receiptDetailQueryDTO.First();
            // The model is taken from the same receiptService instance that ran the search above,
            // so that search must run first.
            var receiptDetailModel = receiptService.ReceiptDetailData.First();
            var receiptDetailUDFModel = BaseRepos.Get<receipt_detail_udf>(n => n.RECEIPT_ID == receiptDetailModel.RECEIPT_ID && n.LINE_ID == receiptDetailModel.LINE_ID);

            // RD_UDF5 holds the quantity of this receipt line already distributed. If it can't be
            // parsed, TryParse leaves the value at 0.
            decimal rdUdfDistQty = 0;
            if (!isReCalc && !string.IsNullOrEmpty(receiptDetailUDFModel.RD_UDF5))
            {
                decimal.TryParse(receiptDetailUDFModel.RD_UDF5, out rdUdfDistQty);
            }

            // Example: RECEIVED_QTY 100 and RD_UDF5 "30" give cRecQty 70. If nothing is left, the
            // method throws.
            var cRecQty = receiptDetail.RECEIVED_QTY - rdUdfDistQty;
            if (cRecQty <= 0)
            {
                throw new BusinessException(C.R("WebApiService_000203") + "," + C.R("WebApiService_000204") + ":" + receiptDetail.RECEIVED_QTY.ToString()
                                                                            + "," + C.R("WebApiService_000206") + ":" + rdUdfDistQty.ToString());
            }
            var waveDetailList = waveService.GetAllDetails(waveIds);
            if (waveDetailList.Count == 0)
            {
                throw new BusinessException(C.R("WebApiService_000198"));
            }
            List<string> shippingOrderIds = waveDetailList.Select(n => n.SHIPPING_ORDER_ID).ToList();
            var waveList = waveService.Search(CommonMethod.BuildSearchParameters(9999,
               new ConditionItem { Field = "WAVE_ID", Method = QueryMethod.Contains, Value = waveIds }
               ));
            // Every wave must belong to the same owner, and that owner must be the receipt line's
            // owner.
            if (waveList.Select(n => n.OWNER_ID).Distinct().Count() != 1)
            {
                throw new BusinessException(C.R("WebApiService_000199"));
            }
            if (waveList.First().OWNER_ID != receiptDetail.OWNER_ID)
            {
                throw new BusinessException(C.R("WebApiService_000200"));
            }
            // Takes only lines for this SKU, on orders in the waves, whose order status is
            // Shipped.
            var parameters = CommonMethod.BuildSearchParameters(9999,
               new ConditionItem { Field = "SHIPPING_ORDER_ID", Method = QueryMethod.Contains, Value = shippingOrderIds },
               new ConditionItem { Field = "SKU_ID", Value = skuId },
               new ConditionItem { Field = "ORDER_STATUS_SC", Method = QueryMethod.Equals, Value = OrderStatus.Shipped }
               );
            var shippingDetailList = shippingService.SearchDetail(parameters);
            if (shippingDetailList.Count == 0)
            {
                throw new BusinessException(C.R("WebApiService_000201") + skuId);
            }
            var customerIds = waveDetailList.Select(n => n.CUSTOMER_ID).ToArray();
            var customerList = BaseRepos.GetByQuery<customer>(n => customerIds.Contains(n.CUSTOMER_ID), true);
            // Each mapped detail is matched back to its shipping line by order id and line id in
            // the loop below.
            var distributeDetailList = WmsAutoMapper.Mapper.Map<List<ShippingOrderDetailQueryDTO>, List<DistributeDetailQueryDTO>>(shippingDetailList);
            #region 增加用户优先级
            foreach (var detail in distributeDetailList)
            {
                var sDetail = shippingDetailList.First(n => n.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID && n.LINE_ID == detail.LINE_ID);
                // The line's earlier distributed quantity comes from SOD_UDF5, and its priority
                // from its customer. A customer that isn't found throws.
                decimal sodUdfDistQty = 0;
                if (!isReCalc && !string.IsNullOrEmpty(sDetail.SOD_UDF5))
                {
                    decimal.TryParse(sDetail.SOD_UDF5, out sodUdfDistQty);
                }
                detail.DISTRIBUTED_QTY = sodUdfDistQty;
                var customer = customerList.FirstOrDefault(n => n.CUSTOMER_ID == detail.CUSTOMER_ID);
                if (customer == null)
                {
                    throw new BusinessException(C.R("WebApiService_000208:") + detail.CUSTOMER_ID);
                }
                detail.ORDER_PRIOR = customer.ORDER_PRIOR;
            }
            #endregion
            var distributeService = unity.Resolve<DistributeService>();
            // cRecQty is the quantity to split, and distributeRule may be empty.
            distributeService.Init(receiptDetailModel, cRecQty, null, false, distributeRule);

            // The returned total goes into RD_UDF5 below. Each line's share is read from its
            // DISTRIBUTE_QTY when SOD_UDF5 is written.
            var distributeQty = distributeService.CalcDistributeQty(distributeDetailList);
            // A single query loads UDF rows for every order in the line range from min to max.
            // This may return extra rows, and the exact match inside the loop filters them out.
            var minLineId = shippingDetailList.OrderBy(n => n.LINE_ID).First().LINE_ID;
            var maxLineId = shippingDetailList.OrderBy(n => n.LINE_ID).Last().LINE_ID;
            var sodUdfList = BaseRepos.GetByQuery<shipping_detail_udf>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID) && n.LINE_ID >= minLineId && n.LINE_ID <= maxLineId);
            // Automatic change detection is switched off while the updates run. The finally block
            // restores the earlier setting even when an exception is thrown.
            var autoDetectChanges = uow.DataContext.ChangeTracker.AutoDetectChangesEnabled;
            uow.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            try
            {
            #region 更新
            // Example: prior 30, cRecQty 70 and distributeQty 50 give RD_UDF5 "50".
            receiptDetailUDFModel.RD_UDF5 = (rdUdfDistQty + cRecQty - distributeQty).ToString();
            BaseRepos.Update<receipt_detail_udf>(receiptDetailUDFModel);
            foreach (var detail in distributeDetailList)
            {
                var sodUdf = sodUdfList.FirstOrDefault(n => n.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID && n.LINE_ID == detail.LINE_ID);
                // A missing UDF row throws before the commit, so the commit never runs.
                if (sodUdf == null)
                {
                    throw new BusinessException(C.R("ReviewService_000002") + ":" + detail.SHIPPING_ORDER_ID + C.R("WebApiService_000202"));
                }
                // Adds the new share to the earlier total, for example 10 + 5, and passes the sum
                // through CommonMethod.Cutout before storing it.
                sodUdf.SOD_UDF5 = CommonMethod.Cutout(detail.DISTRIBUTED_QTY + detail.DISTRIBUTE_QTY).ToString();
                BaseRepos.Update<shipping_detail_udf>(sodUdf);
            }
            #endregion
            uow.Commit(true);
            }
            finally
            {
                uow.DataContext.ChangeTracker.AutoDetectChangesEnabled = autoDetectChanges;
            }
        }

        /// <summary>
        /// 装车完成/发车完成
        /// </summary>
        /// <param name="loadId">LOAD单编号</param>
        /// <param name="vinNumber">SHIPMENT发货单Key</param>
        /// <param name="loadStatus">装车状态（COMPLETE）或发车状态（SHIPPED）</param>
        /// <param name="loadOrderCompletedRequest">已上/已发的SO_KEY</param>
        /// <returns>LOAD</returns>
        public string LoadOrderCompleted(string loadId, string vinNumber, string loadStatus, LoadOrderCompletedRequest loadOrderCompletedRequest = null)
        {
            // loadId is used when present. Otherwise the load order is looked up by vin number,
            // and exactly one match is required.
            LoadOrderService loadOrderService = new LoadOrderService(unity);
            List<LoadOrderQueryDTO> loadOrder = null;
            if (!string.IsNullOrEmpty(loadId))
            {
                loadOrder = loadOrderService.SearchLoadOrder(CommonMethod.BuildSearchParameters(1,
                    new ConditionItem { Field = "LOAD_ID", Value = loadId }), "");
            }
            else
            {
                loadOrder = loadOrderService.SearchLoadOrder(GenerateLoadOrderSearchParam(vinNumber), "");
            }
            if (loadOrder.Count != 1)
            {
                throw new BusinessException(C.R("WebApiService_000257"));
            }
            // The resolved id replaces the argument, so a call by vin number returns the real load
            // id.
            loadId = loadOrder.First().LOAD_ID;
            // If the status is already Load, completion is skipped and the id is still returned.
            if (loadOrderService.GetLoadOrderEditDTOById(loadId).LOAD_STATUS != LoadOrderStatus.Load.ToString())
            {
                // Passes this service's udf to the load order service before the completion runs.
                loadOrderService.SetUdf(udf);
                var result = loadOrderService.LoadCompleteById(new List<string> { loadId }, loadStatus, loadOrderCompletedRequest);
                // Only the first result is checked. An "N" there is rethrown with its message.
                if (result.Count > 0 && result[0].IS_OK == "N")
                {
                    throw new BusinessException(result[0].ERROR_MSG);
                }
            }
            return loadId;
        }

        /// <summary>
        /// 装车发运完成
        /// </summary>
        /// <param name="vinNumber">SHIPMENT发货单Key</param>
        /// <returns>LOAD</returns>
        public List<SyncResult> LoadOrderShipped(string vinNumber)
        {
            LoadOrderService loadOrderService = new LoadOrderService(unity);
            // Needs exactly one load order for the vin number, then ships it by its load id and
            // returns the results as they come.
            List<LoadOrderQueryDTO> loadOrder = loadOrderService.SearchLoadOrder(GenerateLoadOrderSearchParam(vinNumber), "");
            if (loadOrder.Count != 1)
            {
                throw new BusinessException(C.R("WebApiService_000257"));
            }
            var result = loadOrderService.ShippingByPickId(loadOrder.Select(n => n.LOAD_ID).ToList(), null);
            return result;
        }
        public List<LoadOrderDetailQueryDTO> GetLoadOrderDetailsSummary(string loadId, string vinNumber, PageInfo pageInfo)
        {
            // Groups detail rows by shipping container and sums LOAD_QTY, taking LOAD_ID from the
            // first row. For example, rows for container C1 with 3 and 4 become one row with 7.
            var loadOrderDetails = (from n in GetLoadOrderDetails(loadId, vinNumber)
                                    group n by n.SHIPPING_CONTAINER_ID into g
                                    select new LoadOrderDetailQueryDTO
                                    {
                                        LOAD_ID = g.First().LOAD_ID,
                                        SHIPPING_CONTAINER_ID = g.Key,
                                        LOAD_QTY = g.Sum(m => m.LOAD_QTY)
                                    }).ToList();
            // Sorting is applied only when paging info is given. Otherwise the grouped order is
            // kept.
            if (pageInfo != null)
            {
                loadOrderDetails = CommonMethod.OrderByType<LoadOrderDetailQueryDTO>(loadOrderDetails, pageInfo);
            }
            return loadOrderDetails;
        }
    }
}
