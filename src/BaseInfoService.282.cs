/*
 * Confirms distributions that move quantity from receipt detail lines onto customer shipping
 * orders, and can also pick the result into a shipping container. The public entry points resolve
 * one receipt line, build distribute rows through GenerateDistributes, and pass them to
 * DistributeConfirm. DistributeConfirm opens an explicit database transaction and runs a
 * DistributeService for each line. Instance fields carry state between the steps: _cartonNo and
 * _caseQty are set before confirmation, and _receiptDetailHistoies and _shippingOrderId are filled
 * during it. ProcessCartonNo reads all four afterwards to scan the carton on the receipt side and
 * then the shipping side, so it must run after the confirm and inside the same transaction.
 */
using Microsoft.AspNetCore.Http;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Base.Info.BaseInfo.WhLocation;  
using SCM.WMS7.DTO.Base.WorkTask;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Interface;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.CommonConstant;
using SCM.WMS7.Service.Common.DistributeOnlyFilterDetail;
using SCM.WMS7.Service.Common.GenerateCode;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.PrintService;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.Pick;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using Dapper;
using Microsoft.EntityFrameworkCore.Storage; 
using FunctionStatusProxyService;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Dto;
using Quantum.FrameWorkCore.BaseClass.Query;
using Quantum.FrameWorkCore.BaseClass.WebApp;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.TransactionManager;
using Quantum.FrameWorkCore.WebUI;
using SCM.Cloud.IService.Dto.User;
using SCM.WMS7.DTO.Base.Info.BaseInfo.BusinessEntity; 
using SCM.WMS7.DTO.Base.Info.BaseInfo.Print; 
using SCM.WMS7.DTO.Base.Info.BaseInfo.Sku; 
using SCM.WMS7.DTO.Base.Info.BaseInfo.Translog;
using SCM.WMS7.DTO.Base.Inventory;
using SCM.WMS7.DTO.Base.Inventory.Adjust;
using SCM.WMS7.DTO.Base.Inventory.Log;
using SCM.WMS7.DTO.Base.Print;
using SCM.WMS7.DTO.Base.StockTaking;
using SCM.WMS7.Model.Models.Data;
using SCM.WMS7.Service.Base.Common;
using SCM.WMS7.Service.Base.PrintAllot;
using SCM.WMS7.Service.Base.Slotting.Allocation.Allocator;  
using SCM.WMS7.Service.Common.ClearLot;
using SCM.WMS7.Service.Common.Processor.PrintService.Model;
using SCM.WMS7.Service.Common.Processor.PrintService.QuickPrint;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        //按 lot自动分配 数据后进行 confirm 的 confirm
        /// <summary>
        /// 按 lot自动分配 数据后进行 confirm 的 confirm
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="skuId"></param>
        /// <param name="customerId"></param>
        /// <param name="distributeQty"></param>
        /// <param name="shippingContainerId"></param>
        /// <returns></returns>
        public bool DistributeConfirmToCustomerByLot(string receiptId, string skuId, string customerId, decimal distributeQty
            , LotAttributeDTO lotInfo, string shippingContainerId, DistributeOnlyFilterDetailManager filter, string cartonNo = null)
        {
            // _cartonNo is read later by DistributeConfirm and ProcessCartonNo, and the history
            // list is reset so that ProcessCartonNo only sees rows recorded by this call. The
            // other entry points do not reset _cartonNo, so they use whatever value the instance
            // already holds.
            _cartonNo = cartonNo;
            _receiptDetailHistoies = new List<receipt_detail_history>();
            var repo = unity.Resolve<CrudRepositoryBase>();
            var details = repo.GetByQuery<receipt_detail>(n => n.RECEIPT_ID == receiptId && n.SKU_ID == skuId);
            var detailQuerys = WmsAutoMapper.Mapper.Map<List<receipt_detail>, List<ReceiptDetailQueryDTO>>(details);
            // The count check below depends on Filter narrowing detailQuerys to the lines that
            // match lotInfo. The lot must resolve to exactly one receipt line; zero matches and
            // several matches both throw.
            filter.Filter(repo, detailQuerys, lotInfo);
            if (detailQuerys.Count != 1)
            {
                throw new BusinessException(C.R("WebApiService_000186"));
            }

            var distributes = new List<DistributeDetailQueryDTO>();
            var lineId = detailQuerys.First().LINE_ID;
            // The match is on the DTO's LINE_ID, so the entity that is confirmed is the one the
            // lot filter selected, not simply the first detail.
            var receiptDetail = details.First(n => n.LINE_ID == lineId);
            // When a carton number is given, the whole carton must be distributed at once. For
            // example, with a case quantity of 12, a distributeQty of 10 throws, while 12 passes.
            if (!string.IsNullOrWhiteSpace(_cartonNo))
            {
                // The owner is taken from the first detail of the receipt rather than from the
                // matched line.
                var rd = details.First();
                //ownerId 默认和入库单一致
                var ownerId = rd.OWNER_ID;
                BuildCasePackQty(ownerId, skuId);
                if (_caseQty != distributeQty)
                {
                    throw new BusinessException(C.R("WebApiService_000187"));
                }
            }
            GenerateDistributes(receiptId, receiptDetail, customerId, distributeQty, repo, distributes);

            // isPLU is always passed as true on this path, and lotInfo is forwarded so the confirm
            // can apply it.
            return this.DistributeConfirm(receiptDetail.RECEIPT_ID, receiptDetail.LINE_ID, distributes, true, shippingContainerId, lotInfo);
        }

        /// <summary>
        /// Sets _caseQty, which is compared with the distributed quantity above and used by
        /// ProcessCartonNo as both PACK_QTY and the receiving quantity.
        /// </summary>
        private void BuildCasePackQty(string ownerId, string skuId)
        {
            var sku = unity.Resolve<CrudRepositoryBase>().GetByID<sku>(ownerId, skuId);
            if (sku == null)
            {
                throw new BusinessException(string.Format(C.R("WebApiService_000188"), ownerId, skuId));
            }

            var packRepo = unity.Resolve<CrudRepository<pack_detail>>();
            // The pack quantity is read at pack level "3" of the SKU's pack.
            _caseQty = CommonMethod.GetPackQtyByPackLevel(packRepo, sku.PACK_ID, "3");
        }

        //对 Lot 信息 无校验的 distribute confirm
        /// <summary>
        /// 对 Lot 信息 无校验的 distribute confirm
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="skuId"></param>
        /// <param name="customerId"></param>
        /// <param name="distributeQty"></param>
        /// <param name="isPLU"></param>
        /// <param name="shippingContainerId"></param>
        /// <returns></returns>
        public bool DistributeConfirmToCustomer(string receiptId, string skuId, string customerId, decimal distributeQty, bool isPLU,
            string shippingContainerId)
        {
            // The incoming skuId may be a barcode. It is resolved to the real SKU id in the
            // context of this inbound receipt before the detail lookup.
            skuId = CommonMethod.GetSkuIDBySkuBarcode("IN", receiptId, null, skuId, unity);

            var repo = unity.Resolve<CrudRepositoryBase>();
            // This takes a single detail for the receipt and SKU, with no lot filtering, unlike
            // the ByLot variant.
            var receiptDetail = repo.Get<receipt_detail>(n => n.RECEIPT_ID == receiptId && n.SKU_ID == skuId);
            var distributes = new List<DistributeDetailQueryDTO>();
            this.GenerateDistributes(receiptId, receiptDetail, customerId, distributeQty, repo, distributes);
            return this.DistributeConfirm(receiptDetail.RECEIPT_ID, receiptDetail.LINE_ID, distributes, isPLU, shippingContainerId);
        }

        public bool DistributeConfirmToCustomer(receipt_detail receiptDetail, string customerId, decimal distributeQty, bool isPLU,
            string shippingContainerId)
        {
            // A null detail returns false without touching the database.
            if (receiptDetail == null)
            {
                return false;
            }
            var repo = unity.Resolve<CrudRepositoryBase>();
            var distributes = new List<DistributeDetailQueryDTO>();
            this.GenerateDistributes(receiptDetail.RECEIPT_ID, receiptDetail, customerId, distributeQty, repo, distributes);
            return this.DistributeConfirm(receiptDetail.RECEIPT_ID, receiptDetail.LINE_ID, distributes, isPLU, shippingContainerId);
        }




        #region DistributeComfirm 简化

        /// <summary>
        /// distribute出货确认
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="lineId"></param>
        /// <param name="details">distribute的信息，该信息来源应该是基TidHeaders每次调用都会生成distribute数据，所以如果要实现
        /// 多方单据同时确认出货，则应该要之后一次性生成TidHeaders，避免各个方单提前自动分配</param>
        /// <param name="isPLU"></param>
        /// <returns></returns>
        public bool DistributeConfirm(string receiptId, decimal lineId, List<DistributeDetailQueryDTO> details, bool isPLU, string shippingContainerId,
            LotAttributeDTO partLotInfo = null)
        {
            var result = false;
            var repo = unity.Resolve<CrudRepositoryBase>();
            // ReloadAllDetails re-queries every line of the receipt when the service needs a fresh
            // full set of details.
            ReceiptOptions rOptions = new ReceiptOptions()
            {
                TrackDetail = true
            ,
                ReloadAllDetails = order => { return repo.GetByQuery<receipt_detail>(n => n.RECEIPT_ID == order.RECEIPT_ID); }
                ,
                SupportMulitThread = true
            };

            // The transaction opened next covers both the confirmation and the carton processing,
            // so a failure in either one undoes both.
            ShippingOrderOptions sOptions = new();
            // 升级人员经常会直接follow代码，此处将transation scope方式换成显式声明，避免出错
            using var tran = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                // The single line is wrapped in a one-entry map so that the multi-line overload
                // does all the work.
                result = DistributeConfirm(receiptId, new Dictionary<decimal, List<DistributeDetailQueryDTO>>
                    {
                        { lineId, details }
                    }, isPLU, shippingContainerId, partLotInfo, rOptions: rOptions, sOptions: sOptions);
                // Carton processing runs only after the confirm, because it needs the histories
                // and the shipping order id that the confirm records.
                if (!string.IsNullOrEmpty(_cartonNo))
                {
                    ProcessCartonNo(shippingContainerId);
                }
                //显式提交事务
                tran.Commit();
            }
            catch (Exception ex)
            {
                // On failure the transaction is rolled back and the exception is rethrown, so the
                // caller never receives a result.
                tran.Rollback();
                throw ex;
            }
            return result;
        }

        public void ProcessCartonNo(string shippingContainerId = null)
        {
            // Only the first recorded history row is used, for its receipt, owner, SKU, property
            // and GUID. If the confirm recorded none, this throws.
            var history = _receiptDetailHistoies.FirstOrDefault();
            if (history == null)
            {
                throw new BusinessException(C.R("WebApiService_000191"));
            }
            var ownerId = history.OWNER_ID;
            var skuId = history.SKU_ID;
            var skuProperty = history.SKU_PROPERTY;
            // 入库扫箱
            var receiptSerialService = unity.Resolve<ReceiptSerialService>();
            // Receipt side: the carton number is scanned as a serial against the receipt before it
            // is received.
            receiptSerialService.SetProcessData(history.RECEIPT_ID, ownerId, skuId);
            receiptSerialService.Options = new() { CartonNumber = _cartonNo };
            receiptSerialService.ScanSerial(new List<string>() { _cartonNo }, skuProperty);
            // Looks up the serial history row for this receipt, SKU, owner and carton number, and
            // loads it into the service.
            var detail = unity.Resolve<CrudRepositoryBase>().Get<receipt_serial_detail_history>(n => n.RECEIPT_ID == history.RECEIPT_ID
         && n.SKU_ID == history.SKU_ID && n.OWNER_ID == history.OWNER_ID && n.SERIAL_NO == _cartonNo);
            receiptSerialService.SetParam(detail);
            var rsdhEdit = WmsAutoMapper.Mapper.Map<receipt_serial_detail_history, ReceiptSerialDetailHistoryEditDTO>(detail, new ReceiptSerialDetailHistoryEditDTO());
            // The edit DTO is filled from the serial row and then from the receipt history. It is
            // linked to that history through RDH_GUID, and the carton is received at the case
            // quantity.
            rsdhEdit.Extend(history);
            rsdhEdit.RDH_GUID = history.GUID;
            rsdhEdit.PACK_QTY = this._caseQty;
            receiptSerialService.ReceivingSerial(rsdhEdit, this._caseQty);

            // 出库扫箱
            var shippingSerialSerivce = unity.Resolve<ShippingSerialService>();
            // Shipping side: _shippingOrderId comes from the last line confirmed. The quantity
            // check is skipped because the carton quantity was already checked against _caseQty.
            shippingSerialSerivce.SetProcessData(this._shippingOrderId, ownerId, skuId);
            shippingSerialSerivce.ScanSerial(new List<string>() { _cartonNo }, shippingContainerId, skuProperty, ignoreQtyCheck: true);
        }


        /// <summary>
        /// distribute出货确认
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="detailMaps">key是单据的LineId，value是分配rd的出货信息</param>
        /// <param name="isPLU"></param>
        /// <param name="shippingContainerId"></param>
        /// <param name="partLotInfo">出货时要变更的LOT信息，如果要变更的LOT列表，部分LOT空着，则传某一个LOT,或者全部为null都行，lot列表可能大于等于distributeDetail的值</param>
        /// <returns></returns>
        public bool DistributeConfirm(string receiptId, Dictionary<decimal, List<DistributeDetailQueryDTO>> detailMaps, bool isPLU, string shippingContainerId,
            LotAttributeDTO partLotInfo = null, CacheOwnerInfo cacheOwnerInfo = null, List<ShippingOrderRelatedData> relatedDatas = null,
            CacheReceiptInfo cacheReceiptInfo = null, ReceiptOptions rOptions = null, ShippingOrderOptions sOptions = null)
        {
            // A null or empty map returns false and nothing is confirmed.
            if (detailMaps == null || detailMaps.Count < 1)
            {
                return false;
            }

            // The result is tri-state. The first line sets it, and later lines can only lower it
            // to false. For example, if line A is complete and line B is not, the result is false;
            // it is true only when every line is complete.
            bool? result = null;
            var handler = unity.Resolve<DistributeService>();
            var container = unity.Resolve<ShippingContainerService>();
            // One handler is reused across all lines. The cache data and options are set once
            // here, and Init rebinds the handler for each line.
            handler.SetUpdateShipping(false);
            handler.SetCacheData(cacheOwnerInfo, relatedDatas, cacheReceiptInfo);
            handler.SetOptions(rOptions, sOptions);

            foreach (var kv in detailMaps)
            {
                var lineId = kv.Key;
                var details = kv.Value;

                handler.Init(receiptId, lineId);
                // The update-shipping flag is set again after each Init.
                handler.SetUpdateShipping(false);
                if (string.IsNullOrEmpty(shippingContainerId))
                {
                    // Without a container, the shipping orders are moved to the Picked step
                    // directly.
                    handler.SetShippingStep(OrderStatus.Picked);
                }
                handler.SetCartonNo(_cartonNo);
                handler.Confirm(null, details, partLotInfo);
                // Guards against callers that reach this overload without first resetting the
                // history list.
                if (_receiptDetailHistoies == null)
                {
                    _receiptDetailHistoies = new List<receipt_detail_history>();
                }
                _receiptDetailHistoies.AddRange(handler.ReceiptHistoryData);
                // This is overwritten on every line, so after the loop it holds the last line's
                // shipping order. Each line's list must be non-empty, or First throws.
                _shippingOrderId = details.First().SHIPPING_ORDER_ID;
                if (!result.HasValue)
                {
                    result = handler.IsDistributeComplete;
                }
                else if (!handler.IsDistributeComplete)
                {
                    result = false;
                }
                if (!string.IsNullOrEmpty(shippingContainerId))
                {
                    // The review lock on the container is acquired with the warehouse id and a
                    // 10-second expiry before any container pick.
                    using (var quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("ShippingContainerAllReview", shippingContainerId))
                    {
                        try
                        {
                            quantumLockManager.SetWhId(CommonMethod.GetWhGid(this.unity));
                            quantumLockManager.SetExpireTime(10);
                            quantumLockManager.SetRelatedCondition(true);
                            quantumLockManager.Lock();
                        }
                        catch (Exception ex)
                        {
                            throw ex;
                        }

                    }
                    // Increments an atomic counter keyed by the container for the duration of the
                    // pick.
                    using (var quantumAtomicCacheManager = QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager("ShippingContainerPick", shippingContainerId, null, 10))
                    {
                        quantumAtomicCacheManager.Init(shippingContainerId);
                        quantumAtomicCacheManager.SetWhId(CommonMethod.GetWhGid(this.unity));
                        quantumAtomicCacheManager.Increment();
                        var detail = details.First();
                        // The container is bound to the customer of the first distribute row of
                        // this line.
                        container.SetData(shippingContainerId, details.First().CUSTOMER_ID);
                        container.SetPickData(handler.PickDetails);
                        container.PickDistributed();
                        container.SetOptions(sOptions);
                        // The picked quantity is the sum across the line's rows. For example, rows
                        // of 4 and 6 pick 10 into the container.
                        container.Pick(new()
                        {
                            SkuId = detail.SKU_ID,
                            OwnerID = detail.OWNER_ID,
                            SkuOwnerID = detail.SKU_OWNER_ID,
                            Qty = details.Sum(n => n.DISTRIBUTE_QTY),
                            IsPLU = isPLU
                        });
                    }

                }
            }

            // The map is non-empty at this point, so result has been set. The default of false
            // applies only in theory.
            return result.GetValueOrDefault();
        }

        /// <summary>
        /// distribute出货确认
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="lineId"></param>
        /// <param name="lotAttr"></param>
        /// <param name="details">distribute的信息，该信息来源应该是基TidHeaders每次调用都会生成distribute数据，所以如果要实现
        /// 多方单据同时确认出货，则应该要之后一次性生成TidHeaders，避免各个方单提前自动分配</param>
        /// <returns></returns>
        public void DistributeConfirm(string receiptId, decimal lineId, LotAttributeEditDTO lotAttr, List<DistributeDetailQueryDTO> details)
        {

            // A null or empty list returns without opening a transaction.
            if (details == null || details.Count < 1)
            {
                return;
            }

            var ds = unity.Resolve<DistributeService>();
            var container = unity.Resolve<ShippingContainerService>();
            ds.Init(receiptId, lineId);
            // Later checks and the confirm use the list returned here, not the caller's original
            // list.
            details = ds.DropUselessData(details);
            var isAttachContainer = false;
            // When the line is bound to containers, orders go straight to Picked and each row must
            // carry a container.
            if (ds.IS_BINDING_CONTAINER == "Y")
            {
                ds.SetShippingStep(OrderStatus.Picked);
                isAttachContainer = true;
            }
            // The validation below runs inside the transaction, so any rejection rolls it back
            // before anything is committed.
            using var tran = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                var containerDic = new Dictionary<string, List<DistributeDetailQueryDTO>>();
                if (isAttachContainer)
                {
                    if (details.Any(n => string.IsNullOrEmpty(n.SHIPPING_CONTAINER_ID)))
                    {
                        throw new BusinessException(C.R("WebApiService_000192"));
                    }
                    if (details.Any(n => string.IsNullOrEmpty(n.CUSTOMER_ID)))
                    {
                        throw new BusinessException(C.R("WebApiService_000193"));
                    }
                    // Rows are grouped by container. Each container must map to exactly one
                    // customer, because the customer comes from the order.
                    containerDic = details.GroupBy(n => n.SHIPPING_CONTAINER_ID).ToDictionary(n => n.Key, n => n.ToList());
                    //检查，同一个容器号，必须来自于同一个客户，客户信息是在订单上的
                    foreach (var kv in containerDic)
                    {
                        var customerIds = kv.Value.Select(n => n.CUSTOMER_ID).Distinct().ToList();
                        if (customerIds.Count > 1)
                        {
                            // The message names the container and lists every customer found in
                            // it.
                            throw new BusinessException(string.Format("{0},{1}:[{2}]", C.R("WebApiService_000194"), kv.Key, string.Join(",", customerIds)));
                        }
                    }
                }

                // Confirmation runs once for all rows. The container attachment below is done per
                // container from the resulting pick details.
                ds.Confirm(lotAttr, details);
                if (containerDic.Count > 0)
                {
                    foreach (var kv in containerDic)
                    {

                        var shippingOrderIds = kv.Value.Select(n => n.SHIPPING_ORDER_ID).ToArray();
                        // Only the pick details for this container's shipping orders are attached,
                        // so containers on the same line do not take each other's picks.
                        var pickDetails = ds.PickDetails.Where(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID)).ToList();
                        var detail = kv.Value.First();
                        var containerId = kv.Key;
                        // Attach-only mode is set before SetData and Pick for each container.
                        container.OnlyAttachContainer();
                        container.SetData(containerId, detail.CUSTOMER_ID);
                        container.SetPickData(pickDetails);
                        container.Pick(new()
                        {
                            SkuId = detail.SKU_ID,
                            OwnerID = detail.OWNER_ID,
                            SkuOwnerID = detail.SKU_OWNER_ID,
                            Qty = kv.Value.Sum(n => n.DISTRIBUTE_QTY)
                        });
                    }
                }

                // 显式提交事务
                tran.Commit();
            }
            catch (Exception ex)
            {
                // On failure everything, including the container attachments, is rolled back and
                // the exception is rethrown.
                tran.Rollback();
                throw ex;
            }
        }



        #endregion DistributeComfirm 简化
    }
}
