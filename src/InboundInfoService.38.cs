using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using System.Linq.Expressions;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using Quantum.FrameWorkCore.UserSession;
using Quantum.Applications;
using Quantum.BaseClass.Queue;
using SCM.WMS7.Service.Tools;
using Microsoft.Extensions.Logging;
using System.Data;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO;
using Microsoft.AspNetCore.Http;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using AutoMapper;
using MySqlConnector;
using Quantum.FrameWorkCore.Dapper;
using Panda.DynamicWebApi.Attributes;
using SCM.CommonCore.Cache;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        /// <summary>
        /// 预约到货-保存预约明细
        /// </summary>
        /// <param name="objectList"></param>
        /// <param name="unity"></param>
        /// <param name="_unitofWork"></param>
        /// <param name="unitOfWorkWrap"></param>
        /// <returns></returns>
        public List<object> SaveAppointmentDetail(List<ReceiptAppointmentDetailEditDTO> objectList, IWmsWorkContext unity,
            UnitOfWork<scmwmsContext> _unitofWork = null, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap = null)
        {
            CrudRepository<receipt> _receiptCrud = unity.Resolve<CrudRepository<receipt>>();
            CrudRepository<receipt_trade_partner> _receiptTradePartnerCrud = unity.Resolve<CrudRepository<receipt_trade_partner>>();
            CrudRepository<receipt_appointment_detail> _receiptAppointmentDetail = unity.Resolve<CrudRepository<receipt_appointment_detail>>();
            if (_unitofWork == null)
            {
                _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            }
            UserBranch loginUser = UserContext.GetLoginUser();
            var ObjectResultList = new List<object>();

            decimal max_seq = 0;
            List<receipt> receiptList = new List<receipt>();

            List<string> receiptids = objectList.Select(s => s.RECEIPT_ID).Distinct().ToList();
            // A null first id means the DTOs carry no receipt id, so the lookup by receipt id is
            // skipped; the same check guards the inbound id lookup below.
            if (receiptids.Count > 0 && receiptids.FirstOrDefault() != null)
            {
                receiptids.ForEach(s =>
                {
                    var receipt = _receiptCrud.GetByID(s);
                    receiptList.Add(receipt);
                });
            }

            List<string> omsids = objectList.Select(s => s.INBOUND_ID).Distinct().ToList();
            if (omsids.Count > 0 && omsids.FirstOrDefault() != null)
            {
                foreach (var item in _receiptCrud.GetByQuery(q => omsids.Contains(q.INBOUND_ID) || omsids.Contains(q.RECEIPT_ID)))
                {
                    // Receipts found by inbound id are added only once per INBOUND_ID, even when
                    // also matched through RECEIPT_ID.
                    if (receiptList.FirstOrDefault(f => f.INBOUND_ID == item.INBOUND_ID) == null)
                    {
                        receiptList.Add(item);
                    }
                    // Only the first DTO matching this receipt gets its RECEIPT_ID filled in;
                    // later DTOs with the same inbound id keep their own value.
                    var at = objectList.FirstOrDefault(w => w.INBOUND_ID == item.INBOUND_ID || w.INBOUND_ID == item.RECEIPT_ID);
                    if (at != null)
                    {
                        at.RECEIPT_ID = item.RECEIPT_ID;
                    }
                }
            }

            // With no receipt found, a single error entry paired with an empty DTO is returned and
            // nothing is saved.
            if (receiptList.Count == 0)
            {
                ObjectResultList.Add(new List<object> { new ReceiptAppointmentDetailEditDTO(), (C.R("InboundInfoService_000085")) });
                return ObjectResultList;
            }

            List<string> receiptidslist = receiptList.Select(s => s.RECEIPT_ID).ToList();
            var appointmentDetail = _receiptAppointmentDetail.GetByQuery(x => receiptidslist.Contains(x.RECEIPT_ID));
            List<receipt_trade_partner> tradepartnerList = new List<receipt_trade_partner>();
            // GetByID may yield null for a receipt without a trade partner row; that null entry
            // stays in the list and leads to a new row below.
            receiptidslist.ForEach(s =>
            {
                var tradepartner = _receiptTradePartnerCrud.GetByID(s);
                tradepartnerList.Add(tradepartner);
            });
            List<receipt_appointment_detail> addAppointmentDetail = new List<receipt_appointment_detail>();
            foreach (var item in objectList)
            {
                // The status is forced to New before the existing-row check, so the rejection
                // branch below compares the value just assigned.
                item.APPOINTMENT_STATUS = ReceiptStatus.New.ToString();

                // Line numbers come from the appointment rows read before this loop; rows added
                // earlier in the same call are not in this list, so the next item resets max_seq
                // to the stored maximum.
                var maxLineid = appointmentDetail.Where(w => w.RECEIPT_ID == item.RECEIPT_ID).ToList();
                if (maxLineid.Count > 0)
                {
                    // max_seq is declared outside the loop, so a receipt with no existing
                    // appointment lines continues numbering from the previous item's value rather
                    // than restarting at zero.
                    max_seq = maxLineid.Max(m => m.LINE_ID);
                }

                var model = maxLineid.FirstOrDefault(f => f.APPOINTMENT_ID == item.APPOINTMENT_ID);
                if (model == null)
                {
                    // max_seq grows for each new line in this batch, so two new lines for one
                    // receipt with stored maximum 3 get 4 and 5, unless the caller supplied a
                    // nonzero LINE_ID.
                    max_seq = max_seq + 1;
                    item.LINE_ID = item.LINE_ID != 0 ? item.LINE_ID : max_seq;
                    model = new receipt_appointment_detail();
                    WmsAutoMapper.Mapper.Map<ReceiptAppointmentDetailEditDTO, receipt_appointment_detail>(item, model);
                    AutoFillModelData(model, null);
                    CommonMethod.ConvertNULL(model);

                    addAppointmentDetail.Add(model);
                }
                else
                {
                    if (item.APPOINTMENT_STATUS != ReceiptStatus.New.ToString())
                    {
                        ObjectResultList.Add(new List<object> { item, (C.R("InboundInfoService_000086")) });
                        continue;
                    }

                    model = CommonMethod.MapData(item, model);
                    AutoFillModelData(model, null);
                    CommonMethod.ConvertNULL(model);
                    _receiptAppointmentDetail.Update(model);
                }
            }

            List<receipt_trade_partner> addReceiptTradePartner = new List<receipt_trade_partner>();
            foreach (var item in receiptidslist)
            {
                var tradepartner = tradepartnerList.FirstOrDefault(f => f.RECEIPT_ID == item);
                if (tradepartner == null)
                {
                    tradepartner = new receipt_trade_partner();
                    tradepartner.RECEIPT_ID = item;
                    // Every receipt touched here is flagged as appointed, whether its trade
                    // partner row is created or updated.
                    tradepartner.IS_APPOINTMENT = "Y";
                    AutoFillModelData(tradepartner, null);
                    addReceiptTradePartner.Add(tradepartner);
                }
                else
                {
                    tradepartner.IS_APPOINTMENT = "Y";
                    AutoFillModelData(tradepartner, null);
                    _receiptTradePartnerCrud.Update(tradepartner);
                }
            }

            // New rows are added to the context only after all items are checked, so a rejected
            // item does not stop the others from being saved.
            if (addAppointmentDetail.Count > 0)
            {
                _unitofWork.DataContext.receipt_appointment_detail.AddRange(addAppointmentDetail);
            }
            if (addReceiptTradePartner.Count > 0)
            {
                _unitofWork.DataContext.receipt_trade_partner.AddRange(addReceiptTradePartner);
            }
            // When the caller passes a wrapping unit of work, committing is left to the caller so
            // this save joins its transaction.
            if (unitOfWorkWrap == null)
            {
                _unitofWork.Commit();
            }
            return ObjectResultList;
        }

        /// <summary>
        /// 计算总预计数量
        /// </summary>
        public void UpdateReceiptTotalQTY(receipt receiptmodel, receipt_detail old_receipt_detailmodel, receipt_detail receipt_detailmodel, string operation, CacheSysSetting sysSetting = null)
        {
            // Setting SYS-10015 per owner decides whether gross weight, net weight and volume
            // totals are kept; only the exact value "Y" turns it on.
            owner_work_setting setting = null;
            // A cached settings object can be passed in so bulk callers avoid one lookup per line.
            if (sysSetting == null)
            {
                setting = CacheMethod.GetSetting("SYS-10015", receiptmodel.OWNER_ID);
            }
            else
            {
                setting = sysSetting.Get(receiptmodel.OWNER_ID, "SYS-10015");
            }

            // Operation must be "insert", "update" or "delete"; any other value leaves the totals
            // unchanged and only refreshes the audit fields.
            switch (operation)
            {
                case "insert":
                    receiptmodel.TOTAL_EXPECTED_QTY = receiptmodel.TOTAL_EXPECTED_QTY + receipt_detailmodel.EXPECTED_QTY;
                    receiptmodel.TOTAL_RECEIVED_QTY = receiptmodel.TOTAL_RECEIVED_QTY + receipt_detailmodel.RECEIVED_QTY;
                    receiptmodel.TOTAL_REJECTED_QTY = receiptmodel.TOTAL_REJECTED_QTY + receipt_detailmodel.REJECTED_QTY;
                    receiptmodel.TOTAL_AMOUNT = receiptmodel.TOTAL_AMOUNT + receipt_detailmodel.TOTAL_AMOUNT;

                    if (setting != null && !string.IsNullOrEmpty(setting.VALUE) && setting.VALUE == "Y")
                    {
                        receiptmodel.TOTAL_GROSS_WGT = receiptmodel.TOTAL_GROSS_WGT + receipt_detailmodel.TOTAL_GROSS_WGT;
                        receiptmodel.TOTAL_NET_WGT = receiptmodel.TOTAL_NET_WGT + receipt_detailmodel.TOTAL_NET_WGT;
                        receiptmodel.TOTAL_VOLUME = receiptmodel.TOTAL_VOLUME + receipt_detailmodel.TOTAL_VOLUME;
                    }
                    break;
                case "update":
                    // Only the expected quantity has this guard; received, rejected and amount are
                    // always adjusted.
                    if (receiptmodel.TOTAL_EXPECTED_QTY > 0)
                        receiptmodel.TOTAL_EXPECTED_QTY = receiptmodel.TOTAL_EXPECTED_QTY - old_receipt_detailmodel.EXPECTED_QTY;
                    receiptmodel.TOTAL_RECEIVED_QTY = receiptmodel.TOTAL_RECEIVED_QTY - old_receipt_detailmodel.RECEIVED_QTY;
                    receiptmodel.TOTAL_REJECTED_QTY = receiptmodel.TOTAL_REJECTED_QTY - old_receipt_detailmodel.REJECTED_QTY;
                    receiptmodel.TOTAL_AMOUNT = receiptmodel.TOTAL_AMOUNT - old_receipt_detailmodel.TOTAL_AMOUNT;

                    // 实际
                    receiptmodel.TOTAL_EXPECTED_QTY = receiptmodel.TOTAL_EXPECTED_QTY + receipt_detailmodel.EXPECTED_QTY;
                    receiptmodel.TOTAL_RECEIVED_QTY = receiptmodel.TOTAL_RECEIVED_QTY + receipt_detailmodel.RECEIVED_QTY;
                    receiptmodel.TOTAL_REJECTED_QTY = receiptmodel.TOTAL_REJECTED_QTY + receipt_detailmodel.REJECTED_QTY;
                    receiptmodel.TOTAL_AMOUNT = receiptmodel.TOTAL_AMOUNT + receipt_detailmodel.TOTAL_AMOUNT;

                    if (setting != null && !string.IsNullOrEmpty(setting.VALUE) && setting.VALUE == "Y")
                    {
                        receiptmodel.TOTAL_GROSS_WGT = receiptmodel.TOTAL_GROSS_WGT - old_receipt_detailmodel.TOTAL_GROSS_WGT;
                        receiptmodel.TOTAL_NET_WGT = receiptmodel.TOTAL_NET_WGT - old_receipt_detailmodel.TOTAL_NET_WGT;
                        receiptmodel.TOTAL_VOLUME = receiptmodel.TOTAL_VOLUME - old_receipt_detailmodel.TOTAL_VOLUME;

                        receiptmodel.TOTAL_GROSS_WGT = receiptmodel.TOTAL_GROSS_WGT + receipt_detailmodel.TOTAL_GROSS_WGT;
                        receiptmodel.TOTAL_NET_WGT = receiptmodel.TOTAL_NET_WGT + receipt_detailmodel.TOTAL_NET_WGT;
                        receiptmodel.TOTAL_VOLUME = receiptmodel.TOTAL_VOLUME + receipt_detailmodel.TOTAL_VOLUME;
                    }
                    break;
                // Delete subtracts the line given as the new model; the old model is not read here
                // and may be null.
                case "delete":
                    receiptmodel.TOTAL_EXPECTED_QTY = receiptmodel.TOTAL_EXPECTED_QTY - receipt_detailmodel.EXPECTED_QTY;
                    receiptmodel.TOTAL_RECEIVED_QTY = receiptmodel.TOTAL_RECEIVED_QTY - receipt_detailmodel.RECEIVED_QTY;
                    receiptmodel.TOTAL_REJECTED_QTY = receiptmodel.TOTAL_REJECTED_QTY - receipt_detailmodel.REJECTED_QTY;
                    receiptmodel.TOTAL_AMOUNT = receiptmodel.TOTAL_AMOUNT - receipt_detailmodel.TOTAL_AMOUNT;

                    if (setting != null && !string.IsNullOrEmpty(setting.VALUE) && setting.VALUE == "Y")
                    {
                        receiptmodel.TOTAL_GROSS_WGT = receiptmodel.TOTAL_GROSS_WGT - receipt_detailmodel.TOTAL_GROSS_WGT;
                        receiptmodel.TOTAL_NET_WGT = receiptmodel.TOTAL_NET_WGT - receipt_detailmodel.TOTAL_NET_WGT;
                        receiptmodel.TOTAL_VOLUME = receiptmodel.TOTAL_VOLUME - receipt_detailmodel.TOTAL_VOLUME;
                    }

                    break;
            }
            // Audit fields are refilled even when no total changed.
            AutoFillModelData(receiptmodel, null);
        }
    
        /// <summary>
        /// The remark travels in a UDF edit DTO; the overload is called with false as its third
        /// argument.
        /// </summary>
        public string CancelReceipt(List<object[]> keyValues, string reason = null, string remark = null)
        {
            var loginUser = UserContext.GetLoginUser();
            var unity = UnityTool.GetUnityContainer();
            var uDF = new ReceiptUdfEditDTO();
            uDF.R_REMARK = remark;
            return CancelReceipt(keyValues, unity, false, uDF, reason);
        }

        public void SetCancelBy(string cancelBy)
        {
            this._cancelBy = cancelBy;
        }
    }
}
