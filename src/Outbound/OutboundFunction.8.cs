using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWork.CommonModels;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inv;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.RequestParam.Outbound;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System.Linq.Expressions;
using System.Transactions;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.ADO;
using Quantum.Framework.Common;
using Quantum.Framework.Core;
using Quantum.Framework.DAL;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.DDD;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.Contract.WebWork;
using SCM.Contract.WMS7.Event;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.TMS7.DTO.Base.ConstantDefine;
using SCM.WMS7.DTO.Basic;
using SCM.WMS7.DTO.RequestParam.Inbound;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.RequestParam.Sync.Outbound;
using SCM.WMS7.Model.Enums;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO;
using InvAdjMethod = SCM.WMS7.Service.Common.InvTransRecord;
using InvAdjMethodSave = SCM.WMS7.Service.Common.InvTransRecord;
using SCM.WMS7.Service.Common.Recored;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 出库运算服务类
    /// </summary>
    public partial class OutboundFunction : BaseService
    {

        /// <summary>
        /// Cancels the unreviewed picked quantity on one pick line, returns it to allocated on both
        /// the pick line and its order line, then updates stock-up, serials and inventory records.
        /// Any failed check throws a BusinessException before any update is written.
        /// </summary>
        public SyncResult ExecuteCancelPickinfo(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, shipping_pick_detail item, string userid)
        {
            List<SyncResult> syncResultList = new List<SyncResult>();
            var shippingOrderService = WorkContextCoreResloveExtensions.Resolve<CrudRepository<shipping_order>>(unity);
            var shippingOrderDetailService = WorkContextCoreResloveExtensions.Resolve<CrudRepository<shipping_order_detail>>(unity);
            var shippingPickDetailService = WorkContextCoreResloveExtensions.Resolve<CrudRepository<shipping_pick_detail>>(unity);
            var shippingStockupDetailService = WorkContextCoreResloveExtensions.Resolve<CrudRepository<shipping_stockup_detail>>(unity);
            var outboundCommonMethod = WorkContextCoreResloveExtensions.Resolve<OutboundCommonMethod>(unity);
            var outFunService = WorkContextCoreResloveExtensions.Resolve<OutboundFunction>(unity);
            var recordService = WorkContextCoreResloveExtensions.Resolve<InvAdjMethodSave>(unity);

            shipping_pick_detail shippingPickModel = shippingPickDetailService.GetByID(item.PICK_ID);
            if (shippingPickModel == null)
            {
                throw new BusinessException(C.R("Outbound_000210"));
            }

            // The caller's picked and reviewed quantities must match the stored row, so a line
            // changed since it was read is rejected rather than cancelled from stale figures.
            if (item.PICKED_QTY != shippingPickModel.PICKED_QTY || item.REVIEWED_QTY != shippingPickModel.REVIEWED_QTY)
            {
                throw new BusinessException(C.R("Outbound_000211"));
            }


            // Only the picked quantity not yet reviewed can be cancelled. For example, picked 10
            // and reviewed 4 gives 6 to cancel, and picked 4 with reviewed 4 gives 0, which is
            // rejected.
            decimal? CancelPickQty = CommonMethod.GetDecReduce(shippingPickModel.PICKED_QTY, shippingPickModel.REVIEWED_QTY);
            if (CancelPickQty == 0)
            {
                throw new BusinessException(C.R("Outbound_000212"));
            }
            CheckIsShipping(item);
            var shippingOrderDetail = shippingOrderDetailService.GetByID(shippingPickModel.SHIPPING_ORDER_ID, shippingPickModel.ORDER_LINE_ID);

            // Allocated goes up by the same amount picked goes down, so allocated plus picked on
            // the pick line stays the same. The status is computed after both quantities change so
            // it reflects the new figures.
            shippingPickModel.ALLOCATED_QTY = CommonMethod.GetDecPlus(shippingPickModel.ALLOCATED_QTY, CancelPickQty);
            shippingPickModel.PICKED_QTY = CommonMethod.GetDecReduce(shippingPickModel.PICKED_QTY, CancelPickQty);
            shippingPickModel.ORDER_STATUS_SC = outboundCommonMethod.GetShippingPickdetailStatus(item.PICK_ID, unity, shippingPickModel);
            // The pick line's quantity is scaled by its replace ratio before it is applied to the
            // order line. With a ratio of 2, cancelling 6 on the pick line moves 12 on the order
            // line.
            decimal? upShippingDetailQty = CancelPickQty * shippingPickModel.GetReplaceRatioQty();

            shippingOrderDetail.PICKED_QTY = CommonMethod.GetDecReduce(shippingOrderDetail.PICKED_QTY, upShippingDetailQty);
            shippingOrderDetail.ALLOCATED_QTY = CommonMethod.GetDecPlus(shippingOrderDetail.ALLOCATED_QTY, upShippingDetailQty);
            shippingOrderDetail.ORDER_STATUS_SC = outboundCommonMethod.GetShippingOrderDetailStatus(shippingOrderDetail.SHIPPING_ORDER_ID, shippingOrderDetail.LINE_ID, unity, shippingOrderDetail);

            IOutboundSql dao = null;

            CacheManager.GetCache();
            var warehouse = CommonHelper.GetWarehouseFromSession();
            if (warehouse == null)
            {
                WHConfigQueryDTO WaveDistributeByOrderWhCon = CommonMethod.GetWh(unity);
                dao = unity.Resolve<IOutboundSql>(WaveDistributeByOrderWhCon.WH_DATABASE_TYPE.ToUpper());
            }
            else
            {
                dao = unity.Resolve<IOutboundSql>(warehouse.WH_DATABASE_TYPE.ToUpper());
            }

            var deviceType = SessionEx.NewInstanceEachCall.GetSession<string>("OPERATION_DEVICE_TYPE");
            // This writes the pick line through the warehouse's database-specific SQL, which takes
            // the cancelled quantity. Exactly one row must be affected, otherwise the cancel is
            // refused. The device type defaults to "PC" when the session has none.
            var updateRelt = dao.CancelPickUpdateShippingPickDetail(shippingPickModel, CancelPickQty.Value, !string.IsNullOrEmpty(deviceType) ? deviceType : ("PC"));
            if (updateRelt != 1)
            {
                throw new BusinessException(C.R("Outbound_000213"));
            }
            shippingOrderDetailService.Update(shippingOrderDetail);

            // Only stock-up rows for this order line that still hold picked quantity are
            // candidates. When the pick line is tied to a stock-up line, only that one row is
            // used.
            var shippingStockupQuery = shippingStockupDetailService.GetQueryableByQuery(x => x.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && x.ORDER_LINE_ID == item.ORDER_LINE_ID && x.PICKED_QTY > 0, false);
            if (shippingPickModel.STOCKUP_LINE_ID > 0)
            {
                shippingStockupQuery = shippingStockupQuery.Where(n => n.LINE_ID == shippingPickModel.STOCKUP_LINE_ID);
            }
            var shippingStockupList = shippingStockupQuery.ToList();
            StockupProcessor stockup = unity.Resolve<StockupProcessor>();
            stockup.SetProcessData(item.SHIPPING_ORDER_ID, item.ORDER_LINE_ID.GetValueOrDefault(), true, true, null);
            stockup.SetStockuped(shippingStockupList);
            // Auto-commit is turned off so the stock-up changes are saved together with the rest
            // of this cancel.
            stockup.SetIsAutoCommit(false);
            stockup.CancelPickProcessStockupDetail(shippingPickModel, CancelPickQty.GetValueOrDefault());

            // The stock-up link is cleared only once nothing on the pick line is picked or
            // shipped.
            if (shippingPickModel.PICKED_QTY == 0 && shippingPickModel.SHIPPED_QTY == 0)
            {
                shippingPickModel.STOCKUP_LINE_ID = default;
            }
            #region 货品序列号
            string skuId = shippingPickModel.SKU_ID;
            string ownerId= shippingPickModel.OWNER_ID;
            var SerialResult = unity.Resolve<InvSerialService>();
            SerialResult.SetSerialsProcessData(null, ownerId, skuId);
            bool isSerialSku = SerialResult.IsSerialSku();
            if (isSerialSku)
            {
                var shippingSerialService = unity.Resolve<ShippingSerialService>();
                shippingSerialService.SetProcessData(shippingPickModel.SHIPPING_ORDER_ID, ownerId, skuId, false, false);
                // The serial number kept in PICK_UDF10 is released here only for serial-tracked
                // SKUs.
                if (!string.IsNullOrWhiteSpace(item.PICK_UDF10))//如果序列号不为空
                {
                    shippingSerialService.CancelScanSerial(new List<string>() { item.PICK_UDF10 }, "Y");
                }
            }
            #endregion

            CancelSerials(item);
            recordService.SaveCancelPickInvTrans(unity, _unitofWork, shippingPickModel, CommonMethod.GetDecValue(CancelPickQty));
            // The quantity is passed as negative, 0 minus the cancelled quantity, so the pick
            // inventory figure is reversed by the amount cancelled.
            recordService.ExecuteSpInventory(_unitofWork,
             obj: shippingPickModel
             , objtype: "shipping_pick_detail"
             , ischeckinv: "N"
             , operationtype: InvOperationType.Pick
             , pqty: CommonMethod.GetDecReduce(0, CancelPickQty));

            syncResultList.Add(new SyncResult()
            {
                WH_ID = item.WH_ID,
                DATA_ID = item.SHIPPING_ORDER_ID,
                DATA_LINE_ID = item.ORDER_LINE_ID.ToString(),
                IS_OK = "Y",
                ERROR_MSG = ""
            });
            // Only one result is ever added, so the first element is the whole outcome.
            return syncResultList[0];
        }

        /// <summary>
        /// 取消拣货串号 (as PickProcessor.CancelSerials): the serials scanned (still New) on the pick's order line and lot are
        /// released - their shipping serial history is deleted and the inventory serials go back to New.
        /// </summary>
        private void CancelSerials(shipping_pick_detail pick)
        {
            var repository = _unity.Resolve<CrudRepositoryBase>();
            var serialHistorys = repository.GetByQuery<shipping_serial_detail_history>(n => n.SHIPPING_ORDER_ID == pick.SHIPPING_ORDER_ID && n.ORDER_LINE_ID == pick.ORDER_LINE_ID
                && n.LOT == pick.LOT && n.SHIPPING_SERIAL_STATUS == ShippingOrderSerialStatus.New);
            if (serialHistorys.Count == 0)
            {
                return;
            }
            var serialNos = serialHistorys.Select(n => n.SERIAL_NO).ToList();
            serialHistorys.ForEach(f => repository.Delete(f));
            foreach (var serial in repository.GetByQuery<inv_serial>(n => n.OWNER_ID == pick.OWNER_ID && n.SKU_ID == pick.SKU_ID && serialNos.Contains(n.SERIAL_NO)))
            {
                serial.SERIAL_STATUS = ShippingOrderSerialStatus.New;
                repository.Update(serial);
            }
        }
    }
}
