/*
 * Reverses a shipment confirmation for one shipping history record and restores the serial numbers
 * of a cancelled order line. ExecuteCancelShippingInfo first rejects records that are in transit,
 * picks not in PartShipped or Shipped status, and orders that are Cancelled or Closed. It then
 * moves the quantity from shipped back to picked on the pick detail and on the order line. It
 * archives the history row into a cancel history row, deletes the original, and posts a reversing
 * inventory transaction. SaveCancelShippingSerialDetail marks the line's serial history rows and
 * re-creates any inventory serial rows that no longer exist, then commits.
 */
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.BaseClass.Service;
using System.Data;
using System.Linq;
using Quantum.Framework.Log;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Outbound.Messages;
using SCM.WMS7.Service.Outbound.OutboundBaseClass;
using SCM.WMS7.Service.Common;
using Newtonsoft.Json;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Outbound.Cache;
using Quantum.FrameWorkCore.WebUI;
using Quantum.JSONConvert;
using Quantum.Common;
using SCM.WMS7.Service.Outbound.Entites.OutTrans;
using Dapper;
using SCM.Common.SyncNetwork;
using SCM.WMS7.Service.Mobile;
using SCM.WMS7.Service.Outbound.DesignMethodClass;
using Quantum.Framework.Dapper;
using SCM.WMS7.Service.EDI;
using SCM.WMS7.Service.Outbound.AbnormalOrderMethodClass;
using SCM.WMS7.Service.Feedback;
using Quantum.Framework.Common;
using SCM.WMS7.Service.Common.Services;
using SCM.WMS7.Service.Outbound.Services;
using SCM.WMS7.Service.StockTask;
using SCM.WMS7.Service.Sign;
using SCM.WMS7.Service.Sign.Model;
using SCM.WMS7.Service.StockTask.StatisticsCalculationMethod;
using SCM.WMS7.Service.EquipmentBill;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Common;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 出库方法
    /// </summary>
    public partial class OutboundFunction : BaseService
    {

        public DTO.Other.SyncResult ExecuteCancelShippingInfo(Quantum.Framework.IWmsWorkContext unity, UnitOfWork<Model.Models.scmwmsContext> _unitofWork, shipping_detail_history item, string userID)
        {
            // The list only ever receives one entry, which is returned as syncRes[0].
            List<SCM.WMS7.DTO.Other.SyncResult> syncRes = new List<SCM.WMS7.DTO.Other.SyncResult>();
            var shippingOrderResp = unity.Resolve<CrudRepository<Model.Models.shipping_order>>();
            var shippingOrderDtlResp = unity.Resolve<CrudRepository<Model.Models.shipping_order_detail>>();
            var shippingPickDtlResp = unity.Resolve<CrudRepository<Model.Models.shipping_pick_detail>>();
            var shippingDtlHistoryResp = unity.Resolve<CrudRepository<Model.Models.shipping_detail_history>>();
            var lotAttributeResp = unity.Resolve<CrudRepository<Model.Models.lot_attribute>>();

            var outboundCommon = unity.Resolve<OutboundCommonMethod>();
            var outboundFun = unity.Resolve<OutboundFunction>();
            var invTransRecord = unity.Resolve<SCM.WMS7.Service.Common.InvTransRecord>();
            var dac = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();

            var detailH = shippingDtlHistoryResp.GetByID(item.SHIPPING_HISTORY_ID);

            // In-transit history cannot be cancelled; the error message is filled with the order
            // line and SKU of that record.
            if (detailH != null && detailH.IS_SHIPPING_INTRANSIT.Equals("Y"))
            {
                throw new BusinessException(string.Format(C.R("Outbound_000220"), detailH.ORDER_LINE_ID, detailH.SKU_ID));
            }

            var pickHead = shippingPickDtlResp.GetByID(item.PICK_ID);

            if (pickHead == null)
            {
                throw new BusinessException(C.R("Outbound_000190"));
            }

            // The status is read before any quantity changes, so the check reflects the current
            // shipped state of the pick.
            var pickStatus = outboundCommon.GetShippingPickdetailStatus(item.PICK_ID, unity, pickHead);
            if (!pickStatus.Equals(DTO.Enum.OrderStatus.PartShipped) && !pickStatus.Equals(DTO.Enum.OrderStatus.Shipped))
            {
                throw new BusinessException(C.R("Outbound_000221"));
            }
            var headerData = shippingOrderResp.GetByID(item.SHIPPING_ORDER_ID);
            if (headerData.ORDER_STATUS_SC.Equals(DTO.Enum.CommonStatus.Cancelled) || headerData.ORDER_STATUS_SC.Equals(DTO.Enum.CommonStatus.Closed))
            {
                throw new BusinessException(C.R("Outbound_000222"));
            }

            // The order line is found through the pick's order and line ids, not through the
            // history item.
            var dataDtl = shippingOrderDtlResp.GetByID(pickHead.SHIPPING_ORDER_ID, pickHead.ORDER_LINE_ID);

            // Pick quantities stay in pick units: cancelling 5 shipped moves 5 from SHIPPED_QTY
            // back into PICKED_QTY.
            pickHead.PICKED_QTY = CommonMethod.GetDecPlus(pickHead.PICKED_QTY, item.SHIPPED_QTY);
            pickHead.SHIPPED_QTY = CommonMethod.GetDecReduce(pickHead.SHIPPED_QTY, item.SHIPPED_QTY);
            // The status is recomputed only after both quantities have moved, so it reflects the
            // reversed amounts.
            pickHead.ORDER_STATUS_SC = outboundCommon.GetShippingPickdetailStatus(item.PICK_ID, unity, pickHead);

            // Order line quantities are scaled by the pick's GetReplaceRatioQty result; for
            // example, 5 shipped with a ratio of 2 moves 10 on the line.
            var shippedRealQty = item.SHIPPED_QTY * pickHead.GetReplaceRatioQty();

            dataDtl.SHIPPED_QTY = CommonMethod.GetDecReduce(dataDtl.SHIPPED_QTY, shippedRealQty);
            dataDtl.PICKED_QTY = CommonMethod.GetDecPlus(dataDtl.PICKED_QTY, shippedRealQty);
            dataDtl.ORDER_STATUS_SC = outboundCommon.GetShippingOrderDetailStatus(dataDtl.SHIPPING_ORDER_ID, dataDtl.LINE_ID, unity, dataDtl);

            // The shipper is cleared and the ship date is reset to the default DateTime value.
            pickHead.SHIPPED_BY = "";
            pickHead.SHIPPED_DATE = new DateTime();

            shippingPickDtlResp.Update(pickHead);
            shippingOrderDtlResp.Update(dataDtl);

            // The cancel record is copied from the history row before that row is deleted below,
            // so it keeps the original values.
            var detailHCancel = new shipping_detail_cancel_history();
            WmsAutoMapper.Mapper.Map(detailH, detailHCancel);

            // The history's own EDI flag is kept in EDI_HISTORY_SYNC_FLG, while the cancel
            // record's EDI_SYNC_FLG starts at "N".
            detailHCancel.EDI_HISTORY_SYNC_FLG = detailH?.EDI_SYNC_FLG;
            detailHCancel.EDI_SYNC_FLG = "N";
            AutoFillModelData(detailHCancel);
            dac.Insert(detailHCancel);

            // The history row is deleted only after its copy has been inserted.
            shippingDtlHistoryResp.Delete(detailH);

            var lot = lotAttributeResp.GetByID(pickHead.LOT);
            // Writes a ShippingSub inventory transaction for the pick's lot, using the cancelled
            // quantity from the history item.
            invTransRecord.SaveShippingInvTrans(unity, _unitofWork, pickHead, lot, SCM.WMS7.DTO.Enum.SourceTransType.ShippingSub, detailH, CommonMethod.GetDecValue(item.SHIPPED_QTY));

            // pqty is 0 minus the shipped quantity, so cancelling 5 passes -5, and inventory
            // checking is turned off with "N".
            invTransRecord.ExecuteSpInventory(
                            _unitofWork: _unitofWork,
                            obj: pickHead,
                            objtype: nameof(shipping_pick_detail),
                            ischeckinv: "N",
                            operationtype: SCM.WMS7.DTO.Enum.InvOperationType.Shipping,
                            pqty: CommonMethod.GetDecReduce(0, item.SHIPPED_QTY)
                        );

            syncRes.Add(
                    new SCM.WMS7.DTO.Other.SyncResult()
                    {
                        WH_ID = item.WH_ID,
                        DATA_ID = item.SHIPPING_ORDER_ID,
                        DATA_LINE_ID = item.ORDER_LINE_ID.ToString(),
                        IS_OK = "Y",
                        ERROR_MSG = ""
                    }
                 );

            // No Commit is called in this method; the changes go through the repositories and the
            // passed unit of work.
            return syncRes[0];
        }

        public void SaveCancelShippingSerialDetail(Quantum.Framework.IWmsWorkContext unity, Model.Models.shipping_order_detail detail)
        {
            // A null detail returns at once without touching serial data.
            if (detail == null)
            {
                return;
            }
            var dac = unity.Resolve<CrudRepositoryBase>();
            var _unitofWork = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            // Collects every serial history row for this order and line.
            var serialCancelHistorys = dac.GetQueryableByQuery<SCM.WMS7.Model.Models.shipping_serial_detail_history>(q => q.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID && q.ORDER_LINE_ID == detail.LINE_ID).ToList();
            if (serialCancelHistorys.Any())
            {
                List<string> serialNos = serialCancelHistorys.Select(s => { return s.SERIAL_NO; }).ToList();
                // The serial list is narrowed to the numbers that already exist in inv_serial, so
                // only the missing ones are re-inserted.
                serialNos = dac.GetQueryableByQuery<inv_serial>(q => serialNos.Contains(q.SERIAL_NO)).Select(s => s.SERIAL_NO).ToList();
                List<inv_serial> serialModels = new List<inv_serial>();
                foreach (var item in serialCancelHistorys)
                {
                    // Every history row is set to status 10, whether or not its serial still
                    // exists.
                    item.SHIPPING_SERIAL_STATUS = 10;
                    dac.Update(item);
                    // A missing serial is rebuilt from its history row, with status
                    // WaitingShipping and source Shipping.
                    if (!serialNos.Contains(item.SERIAL_NO))
                    {
                        inv_serial serial = new inv_serial();
                        serial = WmsAutoMapper.Mapper.Map(item, serial);
                        serial.SERIAL_STATUS = SCM.WMS7.DTO.Enum.InvSerialStatus.WaitingShipping;
                        serial.SERIAL_FROM = SCM.WMS7.DTO.Enum.InvSerialFrom.Shipping;
                        serialModels.Add(serial);
                    }
                }
                if (serialModels.Any())
                {
                    // All rebuilt serials are inserted in one batch call.
                    dac.BatchInsert(serialModels.ToArray());
                }
                // Commit runs only when history rows were found; with none, the method makes no
                // changes.
                _unitofWork.Commit(true);
            }
        }
    }
}
