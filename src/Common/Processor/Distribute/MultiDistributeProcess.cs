/*
 * Receives goods and hands them straight to shipping orders. The receipt lines loaded by
 * InitReceivingInfo are received, then each positive distribute quantity is allocated against its
 * shipping order line, and, when a shipping container is set, also picked and attached to that
 * container. Confirm drives the whole path: it builds one receipt history row per distribute line,
 * runs receiving, and then walks the same lines in the same order to turn each history row into a
 * manual pick line. Receiving, allocation, picking and container attachment share one database
 * transaction that is rolled back on any exception.
 */
using Dapper;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.HelpParam;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.DataPrepare;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Outbound;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework;
using Quantum.Framework.DataAccess;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SCM.WMS7.Service.Common.Cache;
using WMS7.LifeScope;

namespace SCM.WMS7.Service.Common.Processor.Distribute
{
    public class MultiDistributeProcess : IMultiDistributeProcess, DataStroage.IHasSysSetting
    {
        #region parent

        /// <summary>
        /// Receipt lines being distributed. Confirm, IsDistributeComplete and UpdateReceiptStatus
        /// all read this list, so InitReceivingInfo must run first; UpdateReceiptStatus changes
        /// their DISTRIBUTE_STATUS_SC in place.
        /// </summary>
        private List<receipt_detail> _details;
        private IWmsWorkContext _unity;
        private LotAttributeInfo _recevingLotInfo;
        private OutboundDataPrepare _dataPrepare;
        private ShippingOrderRelatedData _relatedDate;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private CrudRepositoryBase _crud;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public MultiDistributeProcess(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitofWork, CrudRepositoryBase crud)
        {
            this._unity = unity;
            this._unitofWork = unitofWork;
            this._crud = crud;
            // The owner and SKU cache and the container service come from the work context rather
            // than from constructor parameters.
            this._cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            this._containerService = unity.Resolve<ShippingContainerService>();
        }
        private CacheSysSetting _sysSetting;
        private CacheOwnerInfo _cacheOwnerInfo;
        /// <summary>
        /// 出库发货容器
        /// </summary>
        private ShippingContainerService _containerService;
        /// <summary>
        /// 容器内分解的拣货数据
        /// </summary>
        public List<shipping_pick_detail> PickDetails { get; private set; }
        #endregion

        #region AutoNumber
        private Common.NextNumGen.NextNumGenProvide _nextNumGenProvide;
        public Common.NextNumGen.NextNumGenProvide NextNumGenProvide
        {
            get { return _nextNumGenProvide; }
            set { _nextNumGenProvide = value; }
        }
        #endregion

        public bool IsDistributeComplete
        {
            // True only when every loaded receipt line is Complete, so an empty list counts as
            // complete. It needs InitReceivingInfo to have set the list.
            get { return !_details.Any(n => n.DISTRIBUTE_STATUS_SC != ProcessStatus.Complete); }
        }
        /// <summary>
        /// 发货容器
        /// </summary>
        private string _shippingContainerId;
        public string ShippingContainerId
        {
            get { return _shippingContainerId; }
            set
            {
                _shippingContainerId = value;
                // A non-empty id raises the target step to Picked so Confirm also picks. The
                // setter never lowers it, so clearing the id later keeps picking on.
                if (!string.IsNullOrEmpty(_shippingContainerId))
                {
                    _toShippingStep = OrderStatus.Picked;
                }
            }
        }

        /// <summary>
        /// 库存分配
        /// </summary>
        public InvKey InvKey { get; set; }
        /// <summary>
        /// 容器上架验证
        /// </summary>
        public IValidation ContainerValidation { get; set; }

        /// <summary>
        /// Starts at the int default. Only the ShippingContainerId setter assigns
        /// OrderStatus.Picked, which is the step Confirm compares against before picking.
        /// </summary>
        private int _toShippingStep;
        public void InitReceivingInfo(List<receipt_detail> details, LotAttributeInfo lotInfo)
        {
            _details = details;
            _recevingLotInfo = lotInfo;
        }
        public void InitReceivingInfo(string receiptId, List<decimal> lineIds, LotAttributeInfo lotInfo)
        {
            // Loads only the given line ids of one receipt. Ids with no matching row are simply
            // absent from the list.
            InitReceivingInfo(_crud.GetByQuery<receipt_detail>(n => n.RECEIPT_ID == receiptId && lineIds.Contains(n.LINE_ID), true, false), lotInfo);
        }
        public void SetSysSetting(CacheSysSetting sysSetting)
        {
            _sysSetting = sysSetting;
        }

        public void Confirm(List<DistributeDetailQueryDTO> details)
        {
            // With no receipt lines loaded, Confirm returns without error, and the check below is
            // not reached for that case.
            if (_details == null || _details.Count == 0) return;
            // Lines with zero or negative quantity are dropped before any check, so the container
            // customer check and all later steps see only positive lines.
            var detailReceives = DropUselessData(details);
            CheckCanConfirm();
            CheckCanDistribute(detailReceives);
            CheckShippingContainerCustomer(detailReceives);

            var receivingProcessor = _unity.Resolve<OrderProcessor.ReceivingProcessor>();
            var allocationProcessor = _unity.Resolve<AllocationProcessor>();
            var pickProcessor = _unity.Resolve<PickProcessor>();
            // One options object is shared by allocation and picking for every line, so any change
            // to it affects both.
            var orderOption = new ShippingOrderOptions
            {
                IsNotReloadDetail = true,
            };

            var receiptHistoryDetails = new List<ReceiptDetailHistoryEditDTO>();
            // Grouped by receipt line. The second loop in the transaction iterates this same
            // grouping.
            var groupDetails = detailReceives.GroupBy(n => n.RECEIPT_LINE_ID);
            foreach (var lines in groupDetails)
            {
                var receiptLineId = lines.Key;
                // Distribute lines whose receipt line is not loaded get no history row. The second
                // loop skips them the same way, so the indexes stay aligned.
                var detail = _details.FirstOrDefault(n => n.LINE_ID == receiptLineId);
                if (detail != null)
                {
                    // Rows are added sorted by shipping order then order line. Volume and weights
                    // are per-unit values times the expected quantity, not the distributed
                    // quantity: VOLUME 0.5 with EXPECTED_QTY 10 gives 5, and a null expected
                    // quantity gives 0. A non-empty InvKey case or LPN overrides the receipt
                    // line's own.
                    receiptHistoryDetails.AddRange(lines.OrderBy(n => n.SHIPPING_ORDER_ID).ThenBy(n => n.LINE_ID).Select(n => new ReceiptDetailHistoryEditDTO
                    {
                        RECEIPT_ID = detail.RECEIPT_ID,
                        RECEIPT_LINE_ID = detail.LINE_ID,
                        RECEIVED_QTY = n.DISTRIBUTE_QTY,
                        PACK_ID = detail.PACK_ID,
                        PACK_QTY = detail.PACK_QTY,
                        UOM_ID = detail.UOM_ID,
                        EA_UOM_ID = detail.EA_UOM_ID,
                        LENGTH = detail.LENGTH,
                        WIDTH = detail.WIDTH,
                        HEIGHT = detail.HEIGHT,
                        VOLUME = detail.VOLUME * detail.EXPECTED_QTY.GetValueOrDefault(),
                        GROSS_WGT = detail.GROSS_WGT * detail.EXPECTED_QTY.GetValueOrDefault(),
                        NET_WGT = detail.NET_WGT * detail.EXPECTED_QTY.GetValueOrDefault(),
                        CASE_ID = InvKey != null && !string.IsNullOrEmpty(InvKey.CASE_ID) ? InvKey.CASE_ID : detail.CASE_ID,
                        LPN_ID = InvKey != null && !string.IsNullOrEmpty(InvKey.LPN_ID) ? InvKey.LPN_ID : detail.LPN_ID,
                    }));
                }
            }

            receivingProcessor.SetOptions(new ReceiptOptions { Operate = C.R("Processor_Distribute_000001") });
            receivingProcessor.SetSysSetting(_sysSetting);
            // The same system setting goes to all three processors. It is whatever SetSysSetting
            // last stored.
            allocationProcessor.SetSysSetting(_sysSetting);
            pickProcessor.SetSysSetting(_sysSetting);

            var shippingOrderIds = detailReceives.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            var firstDetail = _details.First();
            // The SKU owner falls back to the line owner and is taken from the first receipt line
            // only. It is used for the cache preload and for every SKU lookup below.
            var skuOwnerId = !string.IsNullOrEmpty(firstDetail.SKU_OWNER_ID) ? firstDetail.SKU_OWNER_ID : firstDetail.OWNER_ID;
            var skuIds = detailReceives.Select(n => n.SKU_ID).Distinct().ToArray();

            var order = new List<shipping_order>();
            var process = new List<shipping_process>();
            var processList = new List<shipping_process_list>();
            var trade = new List<shipping_trade_partner>();
            var transport = new List<shipping_transport>();
            var udf = new List<shipping_udf>();
            var relatedData = _unity.Resolve<ShippingOrderRelatedData>();
            var dataPrepare = _unity.Resolve<OutboundDataPrepare>();
            // Sized at three per history row, so 4 rows give 12.
            dataPrepare.PrepareInvTranCount = receiptHistoryDetails.Count * 3;
            // These lists are passed to Init for the distinct shipping orders. The loop then
            // searches them by shipping order id for each item.
            dataPrepare.Init(shippingOrderIds, order, process, processList, trade, transport, udf, null, null, null, null, null, null, null);
            //拉取绑定关系->写到缓存中
            _cacheOwnerInfo.CacheDistributeConfirmSetting(skuOwnerId, skuIds);

            // Everything from receiving to container attachment commits or rolls back together.
            using (var trans = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    receivingProcessor.SetProcessData(receiptHistoryDetails);
                    // During receiving, the processor runs this callback to refresh the distribute
                    // status of the loaded receipt lines.
                    receivingProcessor.CustomUpdateOtherInfo = () =>
                    {
                        UpdateReceiptStatus(false);
                    };
                    // All loaded lines are received under the first line's receipt id.
                    receivingProcessor.Exceute(_details.First().RECEIPT_ID);
                    PickDetails = new List<shipping_pick_detail>();

                    var receipts = receivingProcessor.ProcessDataDic; 
                    foreach (var receiveLine in groupDetails)
                    {
                        // The history index restarts for each receipt line because the history
                        // rows are filtered per receipt line just below.
                        int hisIndex = 0;
                        var receiptLineId = receiveLine.Key;
                        var detail = _details.FirstOrDefault(n => n.LINE_ID == receiptLineId);
                        if (detail != null)
                        {
                            var histories = receiptHistoryDetails.Where(n => n.RECEIPT_LINE_ID == receiptLineId).ToList();
                            // Items are walked in shipping order then order line sequence; history
                            // rows for this receipt line were added in the same sorted order,
                            // so both orders must agree for hisIndex to line
                            // up.
                            foreach (var item in receiveLine.OrderBy(n => n.SHIPPING_ORDER_ID).ThenBy(n => n.LINE_ID))
                            {
                                // After receiving has run, the history row supplies the location,
                                // lot, key lot, LPN, case and GUID for this pick line.
                                var receiptDetails = histories[hisIndex++];
                                var shippingOrderId = item.SHIPPING_ORDER_ID;
                                // The related data is registered and refilled for each item, so
                                // allocation always sees the current shipping order's header,
                                // process and partner data.
                                relatedData.Register(shippingOrderId);
                                relatedData.SetData(
                                order.FirstOrDefault(n => n.SHIPPING_ORDER_ID == shippingOrderId),
                                process.FirstOrDefault(n => n.ORDER_ID == shippingOrderId),
                                processList.Where(n => n.ORDER_ID == shippingOrderId).ToList(),
                                null,
                                null,
                                null,
                                null,
                                trade.FirstOrDefault(n => n.SHIPPING_ORDER_ID == shippingOrderId),
                                transport.FirstOrDefault(n => n.SHIPPING_ORDER_ID == shippingOrderId),
                                udf.FirstOrDefault(n => n.SHIPPING_ORDER_ID == shippingOrderId));
                                // This picks the shipping order line matching the distribute line.
                                // If none matches, Detail stays empty and the check below throws.
                                allocationProcessor.SetProcessData(relatedData.GetDetails().FirstOrDefault(n => n.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && n.LINE_ID == item.LINE_ID)
                                    , true, true, null, true);

                                // The owner is looked up by the receipt line's owner, but the SKU
                                // and SKU rule are looked up under skuOwnerId.
                                var owner = _cacheOwnerInfo.GetOwner(detail.OWNER_ID, false);
                                var sku = _cacheOwnerInfo.GetSku(skuOwnerId, detail.SKU_ID, false);
                                var skuRule = _cacheOwnerInfo.GetSkuRule(skuOwnerId, detail.SKU_ID);
                                allocationProcessor.SetProcessRelatedData(null, null, null, null, owner, sku, skuRule,
                                    relatedData.GetDetails(), relatedData.GetOrderProcess(), relatedData.GetAllProcess());
                                allocationProcessor.SetOptions(orderOption);
                                allocationProcessor.IgnoreStatus();

                                if (allocationProcessor.Detail == null)
                                {
                                    throw new BusinessException(C.R("AssetsManager_000018"));
                                }
                                // A single manual pick line allocates exactly the distributed
                                // quantity at the received location and lot. PICK_UDF1, PICK_UDF3
                                // and PICK_UDF4 carry the history GUID and the receipt id and
                                // line, which link the pick back to the receipt.
                                var pickLines = new List<ShippingPickDetailQueryDTO>
                                {
                                    new ShippingPickDetailQueryDTO
                                    {
                                        WH_ID = allocationProcessor.Detail.WH_ID,
                                        SHIPPING_ORDER_ID = allocationProcessor.Detail.SHIPPING_ORDER_ID,
                                        ORDER_LINE_ID = allocationProcessor.Detail.LINE_ID,
                                        ORDER_STATUS_SC = OrderStatus.New.ToString(),
                                        OWNER_ID = allocationProcessor.Detail.OWNER_ID,
                                        SKU_ID = allocationProcessor.Detail.SKU_ID,
                                        SKU_NAME = allocationProcessor.Detail.SKU_NAME,
                                        ALLOCATED_QTY = item.DISTRIBUTE_QTY,
                                        PACK_ID = allocationProcessor.Detail.PACK_ID,
                                        PACK_QTY = allocationProcessor.Detail.PACK_QTY.GetValueOrDefault(),
                                        UOM_ID = allocationProcessor.Detail.UOM_ID,
                                        EA_UOM_ID = allocationProcessor.Detail.EA_UOM_ID,
                                        LOC = receiptDetails.LOC,
                                        LOT = receiptDetails.LOT,
                                        KEY_LOT = receiptDetails.KEY_LOT,
                                        LPN_ID = receiptDetails.LPN_ID,
                                        CASE_ID = receiptDetails.CASE_ID,
                                        PICK_UDF1 = receiptDetails.GUID,
                                        PICK_UDF2 = C.R("Processor_Distribute_000002"),
                                        PICK_UDF3 = detail.RECEIPT_ID,
                                        PICK_UDF4 = detail.LINE_ID.ToString(),
                                    }
                                };
                                allocationProcessor.ManualExceute(pickLines);

                                // Allocation's pick details for every item are collected here for
                                // container validation and attachment.
                                PickDetails.AddRange(allocationProcessor.PickDetails);
                                if (_toShippingStep >= OrderStatus.Picked)
                                {
                                    // Picking reuses the allocated detail and exactly the pick
                                    // lines that allocation just produced.
                                    pickProcessor.SetProcessData(allocationProcessor.Detail, true, true, null, true);
                                    pickProcessor.SetOptions(orderOption);
                                    pickProcessor.IgnoreStatus();
                                    pickProcessor.ManualExceute(allocationProcessor.PickDetails);
                                }
                            }
                        }
                    }
                    // Container work runs only after all items are processed, so validation sees
                    // every collected pick detail.
                    if (!string.IsNullOrEmpty(ShippingContainerId))
                    {
                        if (ContainerValidation != null)
                        {
                            ContainerValidation.Valid(PickDetails);
                        }
                        // The customer is taken from the first filtered detail, the lines
                        // CheckShippingContainerCustomer checks.
                        _containerService.SetData(ShippingContainerId, detailReceives.First().CUSTOMER_ID);
                        _containerService.Attached(PickDetails, true);
                    }
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    // The exception is rethrown after rollback, so callers still see the failure.
                    throw ex;
                }
            }

        }

        /// <summary>
        /// Sets the distribute status of each loaded line. Without cancel, a line becomes Complete
        /// when isComplated is true or its receipt status is Received, and otherwise Processing;
        /// with cancel, it becomes New.
        /// </summary>
        private void UpdateReceiptStatus(bool isCancel, bool? isComplated = null)
        {
            foreach (var line in _details)
            {
                // The first locked line stops the whole pass. Lines before it keep their new
                // status and lines after it are left unchanged.
                if (line.DISTRIBUTE_STATUS_SC == ProcessStatus.Lock)
                    return;
                int status = 0;
                if (!isCancel)
                {
                    // With isComplated left null, a line received in full becomes Complete, and a
                    // partially received line becomes Processing.
                    status = isComplated.GetValueOrDefault() || line.RECEIPT_STATUS_SC == ReceiptStatus.Received ? ProcessStatus.Complete
                    : ProcessStatus.Processing;
                }
                else
                {
                    status = ProcessStatus.New;
                }

                // The status is written only on change, which leaves unchanged lines untouched.
                if (line.DISTRIBUTE_STATUS_SC != status)
                {
                    line.DISTRIBUTE_STATUS_SC = status;
                }
            }
        }

        /// <summary>
        /// 去掉0库存记录
        /// </summary>
        /// <param name="details"></param>
        /// <returns></returns>
        private List<DistributeDetailQueryDTO> DropUselessData(List<DistributeDetailQueryDTO> details)
        {
            // Only strictly positive quantities pass, and the order of the input is kept.
            return details.Where(n => n.DISTRIBUTE_QTY > 0).ToList();
        }

        #region check

        /// <summary>
        /// Throws when no receipt lines are loaded.
        /// </summary>
        private void CheckCanConfirm()
        {
            if (_details == null || _details.Count == 0)
            {
                throw new BusinessException(C.R("Processor_Distribute_000004"));
            }
        }

        private void CheckCanDistribute(List<DistributeDetailQueryDTO> details)
        {

            // Throws when every distribute line had a zero or negative quantity.
            if (details.Count == 0)
            {
                throw new BusinessException(C.R("Processor_Distribute_000005"));
            }
        }

        /// <summary>
        /// 检查发货容器的客户是否唯一
        /// </summary>
        /// <param name="detailReceives"></param>
        private void CheckShippingContainerCustomer(List<DistributeDetailQueryDTO> detailReceives)
        {
            if (!string.IsNullOrEmpty(ShippingContainerId))
            {
                // Applies only when a container is set. Null counts as its own customer value, so
                // a mix of null and one customer id also throws.
                if (detailReceives.Select(n => n.CUSTOMER_ID).Distinct().Count() > 1)
                {
                    throw new BusinessException(C.R("Processor_Distribute_000006"));
                }
            }
        }

        #endregion
    }
}
