/*
 * Holds inbound receipt logic for one service: an over-receipt check driven by the SKU's inbound
 * validation rule, appointment handling, a batch edit of receipts, and small setters and a delete
 * entry point. Appointment handling has two steps. TrySetIsAppointment sets IS_APPOINTMENT to "Y"
 * on the receipt's trade partner row and on the DTO when the constraint named by setting SYS-10111
 * is met. SendReceiptAppointmentMessage queues an event log entry only for receipts carrying that
 * flag, so the flag must be set before the message is sent. SaveUpdateReceipt maps many receipts
 * and their detail rows, then commits once through a unit of work.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Provider;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Report;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Excel;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.DTO.Sync;
using SCM.WMS7.Mobile.Service;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using static SCM.WMS7.Service.Common.CommonMethod;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common;
using Quantum.Framework;
using SCM.WMS7.DTO.Bus;
using System;
using Quantum.FrameWorkCore;
using SCM.Contract.WebWork.IService;
using Dapper;
using Nest;
using SCM.WMS7.Service.Report.Data;
using SCM.WMS7.Service.Common.DeleteCheck;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Interface.IMelnenor.SH;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        #region 超收验证
        /// <summary>
        /// Follows the SKU (matched by SKU_ID and OWNER_ID) to its rule's VALIDATION_IN_RULE_ID,
        /// then looks for an active validation rule with that id in the logged-in user's warehouse;
        /// without such a rule the answer is false.
        /// </summary>
        public bool CheckOverReceipt(VReceiptDetailListQueryDTO model)
        {
            DTO_LOGIN_USER_INFO loginUser = UserContext.GetLoginUser();
            var _skuObj = _crud.GetByQuery<sku>(p => p.SKU_ID == model.SKU_ID && p.OWNER_ID == model.OWNER_ID).FirstOrDefault()?.sku_rule.VALIDATION_IN_RULE_ID;
            validation_in_rule _rule = _crud.GetByQuery<validation_in_rule>(p => p.VALIDATION_IN_RULE_ID == _skuObj && loginUser.WHID == p.WH_ID && p.IS_ACTIVE == "Y").FirstOrDefault();
            if (_rule != null)
            {
                // Reads the matched rule again by its id alone, without the warehouse and
                // IS_ACTIVE filters; the overage percentage comes from this second read.
                validation_in_rule _itemNew = _crud.GetByQuery<validation_in_rule>(p => p.VALIDATION_IN_RULE_ID == _rule.VALIDATION_IN_RULE_ID).FirstOrDefault();
                if (_itemNew != null)
                {
                    // Any positive overage allows over-receipt: PERCENT_OVERAGE_ASN 10 returns
                    // true, while 0 or a negative value falls through to false.
                    if (_itemNew.PERCENT_OVERAGE_ASN > 0)
                        return true;
                }
            }
            return false;
        }
        #endregion
        /// <summary>
        /// 异步推送入库预约消息: only a receipt flagged IS_APPOINTMENT "Y" is sent; isCreate picks
        /// the event name, the payload is the receipt either way.
        /// </summary>
        private void SendReceiptAppointmentMessage(ReceiptEditDTO receiptEditDto, SCM.RoleManage.DTO.WHConfigQueryDTO wh, DTO_LOGIN_USER_INFO user, string userssid, bool isCreate)
        {
            if ("Y" != receiptEditDto.IS_APPOINTMENT)
            {
                return;
            }
            // The receipt is serialized here, before the task is queued, so the payload holds the
            // DTO as it is at this call.
            var dataStr = Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(receiptEditDto, false);
            // The event name depends on isCreate, and the receipt id is passed along with the
            // payload so the log entry can be tied to the receipt.
            ScopedTask.Run(taskUnity => MessageTool.SaveEventLog("WMS", C.R(isCreate ? "AMS预约推单" : "AMS预约推单入库更新"), dataStr, user, userssid, user.TTID, string.Empty, string.Empty, receiptEditDto.RECEIPT_ID, wh));
        }

        /// <summary>
        /// Only receipts whose RECEIPT_FROM_SC is not "OMS" are checked. Every early return leaves
        /// the flag unchanged, so the flag is set only when the setting, an active constraint, its
        /// detail rows and every table group's conditions all succeed.
        /// </summary>
        private void TrySetIsAppointment(ReceiptEditDTO receiptEditDto, DTO_LOGIN_USER_INFO user, IWmsWorkContext unity,
            UnitOfWork<scmwmsContext> _unitofWork,
            bool isCommit = true)
        {
            if (receiptEditDto.RECEIPT_FROM_SC != "OMS")
            {
                var csyssetting = unity.Resolve<CacheSysSetting>();
                // The setting is registered with the cache before it is read, so GetSetting can
                // return it on the next line.
                csyssetting.Register(null, "SYS-10111");

                // SYS-10111 holds a constraint id; a missing or blank value means no appointment
                // rule is configured.
                var setting = csyssetting.GetSetting("SYS-10111");
                if (setting == null || string.IsNullOrWhiteSpace(setting.VALUE))
                {
                    return;
                }
                var constrain = unity.Resolve<CrudRepository<constraints>>().Get(x => x.CONSTRAINT_ID == setting.VALUE && x.IS_ACTIVE == "Y");
                if (constrain == null)
                {
                    return;
                }
                //验证预约
                var tables = new string[] {nameof(BaseData.DtoEnum.receip.RECEIPT),
                nameof(BaseData.DtoEnum.receip.VENDOR)};
                // Only constraint lines for the RECEIPT and VENDOR tables are used; lines for
                // other tables are ignored.
                var detail = unity.Resolve<CrudRepository<constraints_detail>>().GetByQuery(x => x.CONSTRAINT_ID == setting.VALUE && tables.Contains(x.TABLE_NAME_SC));
                if (detail.Count == 0)
                {
                    return;
                }

                // Lines are grouped per table. A group's conditions must pass for the receipt to
                // qualify, so a receipt that passes its RECEIPT group still fails if the VENDOR
                // group fails.
                foreach (var item in detail.ToLookup(x => x.TABLE_NAME_SC).ToDictionary(x => x.Key, x => x.ToList()))
                {
                    // Both Group and Logic are filled from CONDITIONS. LINE_ID becomes the sort
                    // order and must convert to an integer.
                    List<ConditionSetting> list = item.Value.Select(n => new ConditionSetting()
                    {
                        SortId = Convert.ToInt32(n.LINE_ID),
                        Table = n.TABLE_NAME_SC,
                        Field = n.TABLE_FIELD,
                        Op = n.OPERATOR,

                        Val = n.VALUE,
                        Group = n.CONDITIONS,
                        Logic = n.CONDITIONS
                    }).ToList();
                    //执行判断
                    if (item.Key == nameof(BaseData.DtoEnum.receip.RECEIPT))
                    {
                        ConditionProcessor<ReceiptEditDTO> conditionProcessor = new ConditionProcessor<ReceiptEditDTO>(unity);
                        conditionProcessor.Init(list);
                        conditionProcessor.SetData(new List<ReceiptEditDTO>() { receiptEditDto });
                        if (!conditionProcessor.IsSatisfyCondition())
                        {
                            return;
                        }
                    }
                    if (item.Key == nameof(BaseData.DtoEnum.receip.VENDOR))
                    {
                        //完全匹配
                        var vendorEditDto = unity.Resolve<BaseDataServiceEx>().GetEditModel<vendor, VendorEditDTO>(x => x.VENDOR_ID == receiptEditDto.VENDOR_ID);
                        if (vendorEditDto == null)
                        {
                            return;
                        }
                        ConditionProcessor<VendorEditDTO> conditionProcessor = new ConditionProcessor<VendorEditDTO>(unity);
                        conditionProcessor.Init(list);
                        conditionProcessor.SetData(new List<VendorEditDTO>() { vendorEditDto });
                        if (!conditionProcessor.IsSatisfyCondition())
                        {
                            return;
                        }
                    }
                }
                //满足条件

                var crudTradePartner = unity.Resolve<CrudRepository<receipt_trade_partner>>();
                // The trade partner row for the receipt is the one that stores the persisted flag.
                var receipt_trade_partner = crudTradePartner.Get(x => x.RECEIPT_ID == receiptEditDto.RECEIPT_ID);
                receipt_trade_partner.IS_APPOINTMENT = "Y";
                receipt_trade_partner.UPDATED_DATE = DateTime.Now;
                receipt_trade_partner.UPDATED_BY = user.UserID;


                crudTradePartner.Update(receipt_trade_partner);
                // With isCommit false, the caller commits this update as part of its own unit of
                // work.
                if (isCommit)
                    _unitofWork.Commit();
                // The DTO is flagged too, so a later SendReceiptAppointmentMessage call with this
                // DTO passes its IS_APPOINTMENT check.
                receiptEditDto.IS_APPOINTMENT = "Y";
            }
        }
        #region 编辑收货记录
        /// <summary>
        /// 批量编辑收货单信息
        /// </summary>
        public List<WebApiResult> SaveUpdateReceipt(List<ReceiptEditDTO> receipts)
        {
            // Each receipt is processed in its own try block, so one failing receipt does not stop
            // the rest. All changes are committed together at the end.
            List<WebApiResult> resList = new List<WebApiResult>();
            CrudRepositoryBase db = unity.Resolve<CrudRepositoryBase>();
            UnitOfWork<scmwmsContext> _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // Maps status codes to display names for the error message when a receipt is not in
            // New status.
            var receiptStatus = CommonMethod.GetSysCodeDictonary("ReceiptStatus", unity);
            foreach (var receiptDto in receipts)
            {
                try
                {
                    if (string.IsNullOrEmpty(receiptDto.RECEIPT_ID))
                        throw new BusinessException(C.R("VAS_000248"));
                    var receipt = db.GetByID<receipt>(receiptDto.RECEIPT_ID);
                    if (receipt == null)
                        throw new BusinessException(C.R("InboundInfoService_000022"));
                    // Only receipts in New status can be edited. The message shows the status name
                    // when the dictionary has it, and otherwise the raw code.
                    if (receipt.RECEIPT_STATUS_SC != ReceiptStatus.New)
                        throw new BusinessException(string.Format(C.R("InboundInfoService_000023"), (receiptStatus.ContainsKey(receipt.RECEIPT_STATUS_SC.ToString()) ? receiptStatus[receipt.RECEIPT_STATUS_SC.ToString()] : receipt.RECEIPT_STATUS_SC.ToString())));
                    //收货单主表
                    MapData(receiptDto, receipt);
                    //收货单到达表
                    var receiptArrival = receipt.receipt_arrival;
                    if (receiptArrival != null)
                    {
                        MapData(receiptDto, receiptArrival);
                    }
                    //收货单运输表
                    var receiptTransport = receipt.receipt_transport;
                    if (receiptTransport != null)
                    {
                        MapData(receiptDto, receiptTransport);
                    }
                    //收货单对应方表
                    var receiptTradePartner = receipt.receipt_trade_partner;
                    if (receiptTradePartner != null)
                    {
                        MapData(receiptDto, receiptTradePartner);
                    }
                    //收货单UDF表
                    var receiptUdf = receipt.receipt_udf;
                    if (receiptUdf != null)
                    {
                        MapData(receiptDto, receiptUdf);
                    }
                    //收货明细条件
                    if (receiptDto.ReceiptDetailList != null && receiptDto.ReceiptDetailList.Any())
                    {
                        // Each detail DTO is stamped with the header's RECEIPT_ID, so lines sent
                        // without it still belong to this receipt.
                        receiptDto.ReceiptDetailList.ForEach(item =>
                        {
                            item.RECEIPT_ID = receiptDto.RECEIPT_ID;
                        });
                        var lineids = receiptDto.ReceiptDetailList.Select(p => p.LINE_ID).ToList();
                        //收货单明细
                        var receiptDetailList = db.GetByQuery<receipt_detail>(q => q.RECEIPT_ID == receiptDto.RECEIPT_ID);
                        //table receipt_detail_lot
                        var receiptDetailLots = db.GetByQuery<receipt_detail_lot>(q => q.RECEIPT_ID == receiptDto.RECEIPT_ID && lineids.Contains(q.LINE_ID));
                        //收货单UDF明细表
                        var receiptDetailUdfs = db.GetByQuery<receipt_detail_udf>(q => q.RECEIPT_ID == receiptDto.RECEIPT_ID && lineids.Contains(q.LINE_ID));

                        if (receiptDetailList.Any())
                        {
                            // Only stored lines whose LINE_ID appears in the DTO are updated. DTO
                            // lines with no stored match are skipped, and if two DTO lines share a
                            // LINE_ID the first one wins.
                            foreach (var item in receiptDetailList.Where(p => lineids.Contains(p.LINE_ID)))
                            {
                                var newItem = receiptDto.ReceiptDetailList.First(p => p.LINE_ID == item.LINE_ID);
                                MapData(newItem, item);
                                var lotPO = receiptDetailLots.FirstOrDefault(p => p.RECEIPT_ID == item.RECEIPT_ID && p.LINE_ID == item.LINE_ID);
                                if (lotPO != null)
                                {
                                    MapData(newItem, lotPO);
                                }
                                var udfPO = receiptDetailUdfs.FirstOrDefault(p => p.RECEIPT_ID == item.RECEIPT_ID && p.LINE_ID == item.LINE_ID);
                                if (udfPO != null)
                                {
                                    MapData(newItem, udfPO);
                                }
                            }
                            receipt.TOTAL_EXPECTED_QTY = receiptDetailList.Sum(p => p.EXPECTED_QTY);
                        }
                    }
                    // A success entry is added only when every step for this receipt completed.
                    resList.Add(new WebApiResult() { EXEC_RESULT = "Y", ERROR_MSG = string.Format(C.R("InboundInfoService_000024"), receiptDto.RECEIPT_ID) });
                }
                catch (Exception ex)
                {
                    // When the receipt came with detail lines, the failure is written onto each
                    // line as SUCCESS_FLAG Fail plus the message, and no result entry is added.
                    // Without lines, an "N" result with the message and receipt id is returned
                    // instead.
                    if (receiptDto.ReceiptDetailList != null && receiptDto.ReceiptDetailList.Any())
                    {
                        receiptDto.ReceiptDetailList.ForEach(item =>
                        {
                            item.SUCCESS_FLAG = SuccessFlag.Fail;
                            item.ERRMSG = string.Format(C.R("InboundInfoService_000025"), ex.Message);
                        });
                    }
                    else
                    {
                        resList.Add(new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("InboundInfoService_000026"), ex.Message, receiptDto.RECEIPT_ID) });
                    }
                }
            }

            // A single commit covers every receipt that was processed in the loop.
            _unitofWork.Commit();
            return resList;
        }
        #endregion

        public void SetReceivingInfo(InvKey receivingInfo)
        {
            // Replaces any previously stored receiving key on this service instance.
            this.receivingInfo = receivingInfo;
        }

        public void SetLotAttributeInfo(LotAttributeEditDTO lotAttributeInfo)
        {
            // Replaces any previously stored lot attribute data on this service instance.
            this._lotAttributeInfo = lotAttributeInfo;
        }

        public void DeleteReceipt(List<object[]> keyValues)
        {
            // Resolves a container here and passes it to the overload that takes one.
            IWmsWorkContext unity = UnityTool.GetUnityContainer();
            DeleteReceipt(keyValues, unity);
        }
    }
}
