/*
 * Holds service operations for a customs-declaration flow. They update an open receipt's carrier
 * and transport fields and record a receipt operation, and recompute gross weight and volume
 * totals on inventory history, receipts and shipping orders from SKU master data. They also
 * recalculate or reverse-confirm payables with one result per item, and cancel shipping orders in
 * bulk by external order number. Most methods read and write through the shared _repo and commit
 * _unitofWork. CalculateInventoryData and RecalculatePayable instead resolve their own
 * repositories and unit of work from a container. The batch methods return one SyncResult per
 * input id; BatchCancelShippingOrder holds every commit until its loop has finished.
 */
using System.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Qt.Platform.Service;
using System.Linq.Expressions;

using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using Qt.Platform.Domain;
using Qt.Platform.Contract;
using Qt.Platform.Persistence;
using Qt.Platform.Service.UserSetting;
using SCM.WMS7.Contract.Enum;

using Qt.Frameworks.BussinessAssembly.ValueAdded;
using SCM.Contract.Common;
using SCM.WMS7.DTO.Enum;

using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Interceptors;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit.Inbound;
using Qt.Frameworks.BussinessAssembly;
using SCM.WMS7.Service.Tools;
using Quantum.Framework;
using SCM.WMS7.Contract.Configration;
using SCM.WMS7.Model;
using SCM.WMS7.Service.Common.Processor.BillingVoucher;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.CustomsDeclaration;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.WebApiProxy.CustomsDeclaration;
using Newtonsoft.Json;
using SCM.WMS7.Service.WebApiProxy;
using SCM.WMS7.DTO.CustomsDeclaration.Sony;
using SCM.WMS7.Service.Common.Workflow;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Billing;
using SCM.RoleManage.DTO;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.Common.Processor;
namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SonyService : BaseService, ISonyService, ICustomizedImport
    {
        /// <summary>
        /// Set by SetSonyWebapiOptions.
        /// </summary>
        SonyWebapiOptions _option { get; set; }
        /// <summary>
        /// Finds the receipt by its external id and refuses it when it is missing or past New
        /// status. It then overwrites carrier and transport fields with values chosen by
        /// UpdateSelectValue from the DTO and the stored row, commits, records a receipt operation
        /// and commits again.
        /// </summary>
        public void UpdateReceiptForCarrier(ReceiptEditDTO receiptEditDto)
        {

       
            #region logic 3.判断入库单是否状态=揽件完成，不能=直接返回，或者状态=取消和完成直接返回
            // The match is on EXTERNAL_RECEIPT_ID; every lookup after this uses the internal
            // RECEIPT_ID of the row found here.
            var receipt = _repo.Get<receipt>(n => n.EXTERNAL_RECEIPT_ID == receiptEditDto.EXTERNAL_RECEIPT_ID);
            if (receipt == null)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
            // Only receipts whose status is at or below New pass this check; any later status
            // stops the update before anything is changed.
            if (receipt.RECEIPT_STATUS_SC > ReceiptStatus.New)
            {
                throw new BusinessException("入库订单" + receiptEditDto.EXTERNAL_RECEIPT_ID + ",不是开放状态");
            }
            #endregion

            #region logic 4.更新入库单承运商和船运信息；
            // The trade-partner and transport rows share the receipt's RECEIPT_ID as key. When
            // either row is absent its fields are skipped without an error, and the rest of the
            // method still runs.
            var tradeParter = _repo.GetByID<receipt_trade_partner>(receipt.RECEIPT_ID);
            if (tradeParter != null)
            {
                //更新承运商
                tradeParter.CARRIER_ID = UpdateSelectValue(receiptEditDto.CARRIER_ID, tradeParter.CARRIER_ID);
                tradeParter.CARRIER_NAME = UpdateSelectValue(receiptEditDto.CARRIER_NAME, tradeParter.CARRIER_NAME);
            }
            #region refresh
            var transport = _repo.GetByID<receipt_transport>(receipt.RECEIPT_ID);
            if (transport != null)
            {
                //。更新船运信息 RCV_TRANSPORT 
                transport.DEST_PORT = UpdateSelectValue(receiptEditDto.DEST_PORT, transport.DEST_PORT);
                transport.SRC_PORT = UpdateSelectValue(receiptEditDto.SRC_PORT, transport.SRC_PORT);
                transport.TRANSPORT_MODE_GID = UpdateSelectValue(receiptEditDto.TRANSPORT_MODE_GID, transport.TRANSPORT_MODE_GID);
                transport.TRANSPORT_MODE_ID = UpdateSelectValue(receiptEditDto.TRANSPORT_MODE_ID, transport.TRANSPORT_MODE_ID);
                transport.VEHICLE_NUMBER = UpdateSelectValue(receiptEditDto.VEHICLE_NUMBER, transport.VEHICLE_NUMBER);

            }
            #endregion
            #endregion

            # region logic 5.调用入库单验证和抛业务能力创建业务对象
            // The resolved helper is handed both _unity and this service's _unitofWork, so the
            // operation it records goes into the same unit of work as the field changes.
            InboundCommonMethod inboundCommonMethod = _unity.Resolve<InboundCommonMethod>();
            // The first commit saves the carrier and transport changes before ReceiptOperationNew
            // runs. The second commit saves what that call adds.
            _unitofWork.Commit(true);
            inboundCommonMethod.ReceiptOperationNew(receipt.RECEIPT_ID, string.Empty, "InboundInfoService_000333", string.Empty,
                                        "InboundInfoService_000015", _unity, this._unitofWork);
            _unitofWork.Commit(true);
            #endregion
        }

        public void SetSonyWebapiOptions(SonyWebapiOptions option)
        {
            _option = option;
        }

        /// <summary>
        /// Recomputes TOTAL_GROSS_WEIGHT and TOTAL_VOLUME on inventory history rows selected by a
        /// provider-specific SQL template. Each total is the SKU's GROSS_WGT or VOLUME times
        /// INV_QTY, and the change is committed through a unit of work resolved for the session's
        /// warehouse.
        /// </summary>
        public void CalculateInventoryData(SearchParameters hissearchParameters,  bool isFilterBySearchCondition)
        {
            StringBuilder sb = new StringBuilder();

            var cacheService = CacheManager.GetCache();
            var warehouse = SCM.Contract.Common.CommonHelper.GetWarehouseFromSession();
            var user = UserContext.GetLoginUser();
            // The container is chosen by the session warehouse's WH_GID, or by an empty key when
            // no warehouse is in session. Every repository below comes from it, so this method
            // commits through uow and not through _unitofWork.
            var uc = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer(warehouse != null ? warehouse.WH_GID : string.Empty);

            var hisrepository = uc.Resolve<CrudRepository<inventory_history>>();
            var crudRepository = uc.Resolve<CrudRepositoryBase>();
            var uow = uc.Resolve<UnitOfWork<scmwmsContext>>();
            var querydto = uc.Resolve<WHConfigQueryDTO>();
            //保存库存历史
            var saveHisDay = -1;
            // The day count from setting SYS-10206 falls back to 7 when the setting is missing,
            // empty, non-numeric, zero or negative. For example, "abc" fails TryParse, which
            // leaves 0, so 7 is used; "30" gives 30.
            var saveSetting = CacheMethod.GetSetting("SYS-10206", string.Empty, uc);//保存库存历史
            if (saveSetting != null && !string.IsNullOrEmpty(saveSetting.VALUE))
            {
                int.TryParse(saveSetting.VALUE, out saveHisDay);
            }
            if (saveHisDay <= 0)
            {
                saveHisDay = 7;
            }
            // The Oracle or non-Oracle template is picked by the context's provider, and the day
            // count is passed to string.Format as its first argument.
            var sql = string.Format(uow.DataContext.Database.IsOracle()?DBSql.inv_InvHistoryIsBillingNOracle: DBSql.inv_InvHistoryIsBillingN, saveHisDay);
            var searchWhere = string.Empty;
            // The search filter is appended with AND only when filtering is requested and the
            // query model has items. Otherwise every row the template selects is processed.
            if (isFilterBySearchCondition && hissearchParameters.QueryModel.Items.Any())
            {
                searchWhere = hissearchParameters.GetSqlWhereEnhanceGroup();
                sql += $" AND {searchWhere}";
            }
            if (!isFilterBySearchCondition)
            {
                searchWhere = string.Empty;
            }
            var details = hisrepository.SqlQuery(sql,null).ToList();

            // SKUs for all distinct owners and SKU ids come back in one query and are then matched
            // in memory on the owner and SKU pair, because GetSkus filters the two lists
            // independently.
            var skus = GetSkus(
                details.Select(a => a.OWNER_ID).Distinct().ToList(),
                details.Select(a => a.SKU_ID).Distinct().ToList()
            );


            foreach (var detail in details)
            {
                var sku = skus.FirstOrDefault(a => a.OWNER_ID == detail.OWNER_ID && a.SKU_ID == detail.SKU_ID);
                // GROSS_WGT is nullable, so a null weight or volume makes the total null rather
                // than 0. For example, GROSS_WGT 1.5 and INV_QTY 4 give 6.
                detail.TOTAL_GROSS_WEIGHT = sku.GROSS_WGT * detail.INV_QTY;
                detail.TOTAL_VOLUME = sku.VOLUME * detail.INV_QTY;
            }
            uow.Commit(true);
        }

        /// <summary>
        /// Sets each receipt's TOTAL_GROSS_WGT and TOTAL_VOLUME to the sum, over its detail lines,
        /// of EXPECTED_QTY times the SKU's GROSS_WGT or VOLUME. Null quantities and SKU values
        /// count as 0. For example, lines of 10 × 0.5 and 4 × 2 give a weight of 13. One commit
        /// covers all receipts.
        /// </summary>
        void CalculateReceipt(List<string> ids)
        {
            var receipts = _repo.GetByQuery<receipt>(a => ids.Contains(a.RECEIPT_ID));
            var details = _repo.GetByQuery<receipt_detail>(a => ids.Contains(a.RECEIPT_ID));
            var skus = GetSkus(
                details.Select(a => a.OWNER_ID).Distinct().ToList(),
                details.Select(a => a.SKU_ID).Distinct().ToList()
            );
            foreach (var id in ids)
            {
                // First throws when an id has no receipt, so every id passed in must exist. A
                // receipt with no detail lines gets totals of 0.
                var receipt = receipts.First(a => a.RECEIPT_ID == id);
                var items = details.Where(a => a.RECEIPT_ID == id).ToList();
                decimal totalWeight = 0, totalVolume = 0;
                foreach (var detail in items)
                {
                    var sku = skus.FirstOrDefault(a => a.OWNER_ID == detail.OWNER_ID && a.SKU_ID == detail.SKU_ID);
                    totalWeight += detail.EXPECTED_QTY.GetValueOrDefault() * sku.GROSS_WGT.GetValueOrDefault();
                    totalVolume += detail.EXPECTED_QTY.GetValueOrDefault() * sku.VOLUME.GetValueOrDefault();

                }
                receipt.TOTAL_GROSS_WGT = totalWeight;
                receipt.TOTAL_VOLUME = totalVolume;
            }
            _unitofWork.Commit(true);
        }
        /// <summary>
        /// Performs the same summation as CalculateReceipt over shipping order details, using
        /// ORDER_QTY in place of EXPECTED_QTY. An id with no shipping order makes First throw.
        /// </summary>
        void CalculateShippingOrder(List<string> ids)
        {
            var shipOrders = _repo.GetByQuery<shipping_order>(a => ids.Contains(a.SHIPPING_ORDER_ID));
            var details = _repo.GetByQuery<shipping_order_detail>(a => ids.Contains(a.SHIPPING_ORDER_ID));
            var skus = GetSkus(
                details.Select(a => a.OWNER_ID).Distinct().ToList(),
                details.Select(a => a.SKU_ID).Distinct().ToList()
            );
            foreach (var id in ids)
            {
                var shipOrder = shipOrders.First(a => a.SHIPPING_ORDER_ID == id);
                var items = details.Where(a => a.SHIPPING_ORDER_ID == id).ToList();
                decimal totalWeight = 0, totalVolume = 0;
                foreach (var detail in items)
                {
                    var sku = skus.FirstOrDefault(a => a.OWNER_ID == detail.OWNER_ID && a.SKU_ID == detail.SKU_ID);
                    totalWeight += detail.ORDER_QTY.GetValueOrDefault() * sku.GROSS_WGT.GetValueOrDefault();
                    totalVolume += detail.ORDER_QTY.GetValueOrDefault() * sku.VOLUME.GetValueOrDefault();

                }
                shipOrder.TOTAL_GROSS_WGT = totalWeight;
                shipOrder.TOTAL_VOLUME = totalVolume;
            }
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// Owner and SKU ids are filtered independently, so the result can include SKUs whose pair
        /// is not among the inputs; callers match both fields again. Two empty lists give an empty
        /// result.
        /// </summary>
        List<sku> GetSkus(List<string> ownerIds, List<string> skuIds)
        {
            var skus = _repo.GetByQuery<sku>(a => ownerIds.Contains(a.OWNER_ID) && skuIds.Contains(a.SKU_ID));
            return skus;
        }

        /// <summary>
        /// For each payable found among the ids, calls CalculateData with its billing order id and
        /// business type, then recalculates it through BillingPayableDetailRefresh. Each payable
        /// gets Y, or N with the exception message. Ids with no payable row get no result entry at
        /// all.
        /// </summary>
        public List<SyncResult> RecalculatePayable(List<string> payableIds)
        {
            var uc = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer();
            var returns = new List<SyncResult>();
            var uow = uc.Resolve<UnitOfWork<scmwmsContext>>();
            var calc = new BillingPayableDetailRefresh(uc);
            // AsNoTracking loads read-only copies; only the id, billing order id and business type
            // are read from them here.
            var payables = uow.DataContext.billing_payable.AsNoTracking().Where(w=>payableIds.Contains(w.PAYABLE_ID)).ToList();
            foreach (var p in payables)
            {
                // Failures are caught per payable, so one bad payable does not stop the others
                // from being processed.
                try
                {
                    CalculateData(new List<string>() { p.BILLING_ORDER_ID }, p.BILLING_BUSINESS_TYPE_SC);
                    calc.Init(p);
                    calc.Recalculate2();
                    returns.Add(new SyncResult { IS_OK = "Y", DATA_ID = p.PAYABLE_ID });
                }
                catch (Exception ex)
                {
                    returns.Add(new SyncResult { IS_OK = "N", DATA_ID = p.PAYABLE_ID, ERROR_MSG = ex.Message });
                }
            }
            return returns;
        }


        /// <summary>
        /// Reverse-confirms each payable. The payable must exist with STATUS 20, and any apportion
        /// records returned for it by the remote client must all have status "10"; those records
        /// are deleted remotely. Then PAYABLE_UDF10 is cleared and PayableService.ReverseConfirm
        /// runs. Each id yields Y, or N with the message.
        /// </summary>
        public List<SyncResult> ReverseConfirm(List<string> payableIds)
        {
            var client = WelsalinClient.GetInstance(CacheSysSetting.GetSettingValue(_unity, "SYS-Sony-10012"));

            var returns = new List<SyncResult>();
            LogEx.LogInfo("查询分摊");
            var payableService = _unity.Resolve<PayableService>();
            // All apportion records for the whole id list come back in one remote call before the
            // loop and are filtered per id in memory by APPORTION_ID.
            var apportionManagementQueryDTOs = client.SearchApportionManagement(BuildApportionManagementSearch(payableIds));
            LogEx.LogInfo("查询结束");
            LogEx.LogInfo("查询结果:"+Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(apportionManagementQueryDTOs, false));
            foreach (var id in payableIds)
            {
                try
                {
                    LogEx.LogInfo("凭证ID" + id);
                    // Get may return null; CheckPayable then throws, and the catch records N for
                    // this id.
                    var payable = payableService.Get(id);
                    CheckPayable(payable, id);
                    var apportions = apportionManagementQueryDTOs.Where(a => a.APPORTION_ID == id).ToList();
                    LogEx.LogInfo(string.Format("{0}分摊信息数:{1}",id,apportions.Count()));
                    if (apportions.Any())
                    {
                        CheckApportionManagement(apportions, id);
                        // Remote deletion happens before the local reverse confirm, and only for
                        // ids that have apportion records.
                        client.DeleteApportionManagement(new List<string>() { id });
                    }
                    LogEx.LogInfo(id+"反审核");
                    // The field is cleared on the entity returned by Get before Init and
                    // ReverseConfirm run for the same id.
                    payable.PAYABLE_UDF10 = string.Empty;
                    payableService.Init(id);
                    payableService.ReverseConfirm();
                    returns.Add(new SyncResult { IS_OK = "Y", DATA_ID = id });
                }
                catch (Exception ex)
                {
                    returns.Add(new SyncResult { IS_OK = "N", DATA_ID = id, ERROR_MSG = ex.Message });
                }
            }
            return returns;
        }

        /// <summary>
        /// A single EqualTo condition carries the whole id list as its value. The page size of 9999
        /// caps how many records one search returns.
        /// </summary>
        public SearchParameters BuildApportionManagementSearch(List<string> payableIds)
        {
            var searchParameters = new SearchParameters();
            searchParameters.PageInfo.PageSize = 9999;
            searchParameters.QueryModel.Items.Add(new ConditionItem { Field = "APPORTION_ID", Method = QueryMethod.EqualTo,  Value = payableIds });
            return searchParameters;
        }

        void CheckApportionManagement(List<ApportionManagementQueryDTO> apportions,string payableId)
        {
            // Any record whose status is not "10" blocks the reverse confirm for this payable. An
            // empty list would pass, but the caller only calls this when records exist.
            if (apportions.Any(a=>a.APPORTION_STATUS!="10"))
            {
                throw new BusinessException("凭证" + payableId + "分摊数据非开放状态，无法撤销审核");
            }
        }

        void CheckPayable(billing_payable payable, string payableId)
        {
            if (payable == null)
            {
                throw new BusinessException("凭证" + payableId + "不存在");
            }

            // Only status 20 is accepted; the error message names it as the audited state.
            if (payable.STATUS != 20)
            {
                throw new BusinessException("凭证" + payableId + "状态必须是[审核]");
            }

        }

        /// <summary>
        /// 批量取消出库单 只支持出库单状态为新建的情况下取消
        /// </summary>
        /// <param name="externalOrderIds">外部订单</param>
        /// <param name="isCheckOrderStatus">是否检查订单状态</param>
        public List<SCM.WMS7.DTO.Other.SyncResult> BatchCancelShippingOrder(List<string> externalOrderIds, bool isCheckOrderStatus)
        {
            // Orders, UDF rows, process rows and process list rows for all the given external
            // numbers are loaded up front. The loop below only changes these in-memory entities.
            List<shipping_order> shippingOrders = _repo.GetQueryableByQuery<shipping_order>(n => externalOrderIds.Contains(n.EXTERNAL_ORDER_ID)).ToList();

            List<string> orderIds = shippingOrders.Select(n => n.SHIPPING_ORDER_ID).ToList();

            List<shipping_udf> shippingUDFs = _repo.GetQueryableByQuery<shipping_udf>(n => orderIds.Contains(n.SHIPPING_ORDER_ID)).ToList();

            List<shipping_process> shippingProcesses = _repo.GetQueryableByQuery<shipping_process>(n => orderIds.Contains(n.ORDER_ID)).ToList();

            List<shipping_process_list> shippingProcessLists = _repo.GetQueryableByQuery<shipping_process_list>(n => orderIds.Contains(n.ORDER_ID)).ToList();

            List<SCM.WMS7.DTO.Other.SyncResult> results = new List<DTO.Other.SyncResult>();

            // Reused in each iteration to hold the orders that share the current external number.
            List<shipping_order> shoppingOrders = null;

            Dictionary<string, bool> isHandedOrder = null;

            bool isAvailable = true;

            // The handled flags are built in one pass over all matched orders, so the per-order
            // check below is a dictionary lookup and not a query. An order counts as handled if it
            // is part-shipped or shipped, or if its pick lines have any ASYNC_QTY or SHIPPED_QTY.
            // For example, a new order with a pick line showing SHIPPED_QTY 2 is refused.
            if (isCheckOrderStatus)
            {

                isHandedOrder = new Dictionary<string, bool>();
                //检查是否扫描了出库单对应的物料
                List<shipping_pick_detail> pickDetails = _repo.GetQueryableByQuery<shipping_pick_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID)).ToList();

                int[] checkShippedStatus = { OrderStatus.PartShipped, OrderStatus.Shipped };
                foreach (var order in shippingOrders)
                {
                    string shippingOrderId = order.SHIPPING_ORDER_ID;

                    if (checkShippedStatus.Contains(order.ORDER_STATUS_SC))
                    {
                        isHandedOrder.Add(shippingOrderId, true);
                    }
                    else
                    {
                        List<shipping_pick_detail> innerPickDetails = pickDetails.Where(n => n.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID).ToList();

                        if (innerPickDetails.Sum(n => n.ASYNC_QTY) > 0 || innerPickDetails.Sum(n => n.SHIPPED_QTY) > 0)
                        {
                            isHandedOrder.Add(shippingOrderId, true);
                        }
                        else
                        {
                            isHandedOrder.Add(shippingOrderId, false);
                        }
                    }
                }
            }

            // Orders in either invalid status are skipped. processStatus selects which process
            // list rows are completed.
            List<int> invalidStatus = new List<int>() { OrderStatus.Cancelled, OrderStatus.Closed };
            List<int> processStatus = new List<int>() { OrderStatus.Cancelled };

            //禁止提交数据 
            this._unitofWorkWrap.ProhibitCommit();
            // Nothing is saved until ResetCommit and Commit after this loop. An exception inside
            // the loop therefore stops every order in the call from being persisted, not just the
            // failing one.
            foreach (string externalOrderId in externalOrderIds)
            {
                isAvailable = true;
                // Several shipping orders can share one external number, so every step below works
                // on that whole group.
                shoppingOrders = shippingOrders.Where(n => n.EXTERNAL_ORDER_ID == externalOrderId).ToList();
                // An unknown external number is reported with IS_OK = "Y" and a message, not as a
                // failure. The same is true of already cancelled or closed orders below, so
                // repeating a cancel call does not produce errors.
                if (shoppingOrders == null || !shoppingOrders.Any())
                {
                    results.Add(new DTO.Other.SyncResult() { IS_OK = "Y", DATA_ID = externalOrderId, ERROR_MSG = "数据不存在" });
                    continue;
                }

                // If even one order sharing this external number is cancelled or closed, the whole
                // external number is skipped and reported as success. Its other orders are left
                // untouched.
                if (shoppingOrders.Any(n => invalidStatus.Contains(n.ORDER_STATUS_SC)))
                {
                    results.Add(new DTO.Other.SyncResult() { IS_OK = "Y", DATA_ID = externalOrderId, ERROR_MSG = "数据已取消或关闭" });
                    continue;
                }

                if (isCheckOrderStatus)
                {
                    foreach (shipping_order order in shoppingOrders)
                    {
                        // A single handled order makes every order under this external number
                        // unavailable. Cancellation is all or nothing per external number.
                        if (isHandedOrder.ContainsKey(order.SHIPPING_ORDER_ID) && isHandedOrder[order.SHIPPING_ORDER_ID] == true)
                        {
                            isAvailable = false;
                            break;
                        }
                    }

                    if (isAvailable == false)
                    {
                        results.Add(new DTO.Other.SyncResult() { IS_OK = "N", DATA_ID = externalOrderId, ERROR_MSG = "DO已发货" });
                        continue;
                    }
                }

                // This marks SO_UDF34 = Y on the UDF rows of this external number's orders only,
                // after they have passed the shipped check.
                shippingUDFs.Where(n => shoppingOrders.Any(o => o.SHIPPING_ORDER_ID == n.SHIPPING_ORDER_ID))?.ToList().ForEach(n => { n.SO_UDF34 = IsYOrN.Y.ToString(); });

                foreach (shipping_order order in shoppingOrders)
                {

                    // Only orders in New status have their status changed to Cancelled and their
                    // process rows updated. Orders in any other allowed status still get IS_CANCEL
                    // = Y and an operation log entry, but they keep their status.
                    if (order.ORDER_STATUS_SC == OrderStatus.New)
                    {
                        order.ORDER_STATUS_SC = OrderStatus.Cancelled;

                        List<shipping_process_list> innerProcessList = shippingProcessLists.Where(n => n.ORDER_ID == order.SHIPPING_ORDER_ID).ToList();

                        // Only process list rows whose EXECUTE_OPSTEP_SC is Cancelled are marked
                        // Complete. The full list for the order, innerProcessList, is still what
                        // the operation-flow status is recomputed from.
                        foreach (shipping_process_list innerList in shippingProcessLists.Where(n => n.ORDER_ID == order.SHIPPING_ORDER_ID && processStatus.Contains(n.EXECUTE_OPSTEP_SC)).ToList())
                        {
                            innerList.PROCESS_STATUS = ProcessStatus.Complete;

                            innerList.EXECUTE_B_DATE = DateTime.Now;
                            innerList.EXECUTE_E_DATE = DateTime.Now;
                        }

                        // This assumes every New order has a shipping_process row. If none is
                        // loaded, FirstOrDefault returns null and the next line throws.
                        shipping_process process = shippingProcesses.FirstOrDefault(n => n.ORDER_ID == order.SHIPPING_ORDER_ID);

                        process.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(order.SHIPPING_ORDER_ID, process.ORDER_OPERATION_FLOW, innerProcessList, DataConstants.OT, false);
                    }

                    order.IS_CANCEL = IsYOrN.Y.ToString();
                    // The cancellation is logged for each order under the external number,
                    // including orders that were not in New status.
                    this._outboundCommonMethod.ShippingOrderOperationNew(order.SHIPPING_ORDER_ID,
                                string.Empty,
                                OutboundOperationType.Outbound_000112.ToString(),
                                "{1}{2}",
                                $"{ResouseKeyConstant.BaseInfoService_000066},{OutboundOperationType.Outbound_000112}",
                                _unity, this._unitofWork, null, null,
                                "SHIPPING_ORDER", this._unitofWorkWrap);
                }
                // One Y entry is added per external number, not per shipping order.
                results.Add(new DTO.Other.SyncResult() { IS_OK = "Y", DATA_ID = externalOrderId });
            }
            //允许提交数据 
            this._unitofWorkWrap.ResetCommit();
            this._unitofWorkWrap.Commit();
            return results;
        }

        /// <summary>
        /// 处理器信息对象
        /// </summary>
        private class ProcessorInfo
        {
            /// <summary>
            /// 与工单工序状态比较的工序状态标志
            /// </summary>
            public int Step { get; set; }

            /// <summary>
            /// 处理器的工序状态列表
            /// </summary>
            public List<int> Status { get; set; }

            /// <summary>
            /// 处理器对象
            /// </summary>
            public OutboundProcessor Processor { get; set; }

            /// <summary>
            /// 是否需要执行处理器
            /// </summary>
            public bool IsExec { get; set; }
        }

        /// <summary>
        /// 工序异常工单描述
        /// </summary>
        class SonyOrderOperationDesc
        {
            /// <summary>
            /// 截单
            /// </summary>
            [Description("截单")]
            public const string CuttingOrder = nameof(CuttingOrder);

            /// <summary>
            /// 抽单
            /// </summary>
            [Description("抽单")]
            public const string WaveRecallOrder = nameof(WaveRecallOrder);
        }

        /// <summary>
        /// inv_transfer的核对
        /// </summary>
        /// <param name="n">inv_transfer类型</param>
        /// <returns>布尔值</returns>
        private bool IsCurrentTransfer(inv_transfer n)
        {
            // Compares against this instance's _transactionId, so the result depends on that
            // field's value at the moment the predicate runs.
            return n.TRANSFER_ID == this._transactionId;
        }

        /// <summary>
        /// receipt_detail的核对
        /// </summary>
        /// <param name="n">receipt_detail类型</param>
        /// <returns>布尔值</returns>
        private bool IsCurrentReceiptDetail(v_receipt_detail_list n)
        {
            // _receipt must be set before this predicate is used, since every call reads its
            // RECEIPT_ID.
            return n.RECEIPT_ID == this._receipt.RECEIPT_ID;
        }

        /// <summary>
        /// Builds the charges of the unbilled documents the query selects (CreateInvoiceService).
        /// </summary>
        public void CreateInvoice(string execType, int takeCount, int threadCount, Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel queryModel)
        {
            // Creates a new CreateInvoiceService on the current container for each call and writes
            // whatever CreateInvoice returns to the info log.
            LogEx.LogInfo(new SCM.WMS7.Service.CustomsDeclaration.Sony.CreateInvoiceService(_unity).CreateInvoice(execType, takeCount, threadCount, queryModel));
        }
    }
    
}
