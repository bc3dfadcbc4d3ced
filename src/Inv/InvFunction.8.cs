/*
 * Turns inventory-document state into outbound event-log messages, compares source and target lot
 * attributes, and updates owner-transfer and sync status. Transfer and owner-transfer details and
 * picks are mapped into argument DTOs, joined with their target-lot attributes and owner/SKU
 * inventory totals, then serialized with JsonConvert into a positional string list that
 * MessageTool.SaveEventLog stores. UpdateInvOtransferStatus is the longest path: it computes the
 * new status, writes an operation log, updates and commits, reloads the order, and only then
 * builds the OMS message. For confirmed owner transfers that message also carries the
 * GetOTHistoryList result. Reflection is used to compare FROM_/TO_ property pairs, to copy the
 * thirty lot attributes and to set the sync flag on any supported header type.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Service.Interface;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvFunction : BaseService
    {
        /// <summary>
        /// Builds a seven-element payload from the transfer header, each detail line and its picks,
        /// then stores it as an OMS event keyed by group and OMS transfer id. Any exception is only
        /// logged at debug level, so the caller is never told that the event was not written.
        /// </summary>
        private void SyncUpdateOMSStatus(IWmsWorkContext unity, inv_transfer maindata,
            List<inv_transfer_detail> DetailList,
            List<inv_transfer_pick_detail> pickDetailList,
            List<InvSumByOwnerSku> invByOwnerSkuList,
            string group,
            Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO loginUser,
            string userssid)
        {
            try
            {
                // The second payload element is 30 when the header is Confirmed and 20 for every
                // other status.
                var tran_status = 20;
                if (maindata.TRANSFER_STATUS_SC == InvTransferStatus.Confirmed)
                {
                    tran_status = 30;
                }
                var argsDetailList = new List<TransferOrderDetailArgs>();
                var argsPickDetailList = new List<TransferOrderPickDetailArgs>();
                var repository = unity.Resolve<CrudRepositoryBase>();
                // The target lots of all picks are collected so that their attributes are fetched
                // in a single query instead of one query per pick.
                var lots = pickDetailList.Select(s => s.TO_LOT);
                // The lookups inside the loop run in memory against this list. A pick whose TO_LOT
                // has no row gets null attribute fields.
                var lotAttrList = repository.GetByQuery<lot_attribute>(x => lots.Contains(x.LOT), true, false);
                foreach (var detail in DetailList)
                {
                    // A null OMS line id or confirmed quantity is sent as 0.
                    var argsDetail = new TransferOrderDetailArgs()
                    {
                        LineId = detail.OMS_TRANSFER_LINE_ID.GetValueOrDefault(),
                        OwnerId = detail.OWNER_ID,
                        SkuId = detail.SKU_ID,
                        TransferQty = detail.TRANSFER_CONFIRM_QTY.GetValueOrDefault(),
                    };
                    // Inventory totals are matched on owner plus SKU, and the first match wins.
                    // When there is no match, the three quantity fields keep their defaults.
                    var invinfo = invByOwnerSkuList.FirstOrDefault(f => f.OWNER_ID == detail.OWNER_ID && f.SKU_ID == detail.SKU_ID);
                    if (invinfo != null)
                    {
                        argsDetail.InvQty = invinfo.INV_QTY;
                        argsDetail.AvailableQty = invinfo.AVAILABLE_QTY;
                        argsDetail.UnAvailableQty = invinfo.UNAVAILABLE_QTY;
                    }
                    argsDetailList.Add(argsDetail);

                    // Picks belong to a detail through the WMS LINE_ID. A detail with no picks
                    // still adds its detail entry but no pick entries.
                    var pickList = pickDetailList.Where(p => p.LINE_ID == detail.LINE_ID).ToList();
                    if (pickList != null && pickList.Any())
                    {
                        foreach (var pick in pickList)
                        {
                            // The first attribute row whose LOT equals the pick's target lot
                            // supplies the ToLotAttr fields, factory, storage location, external
                            // lot and dates.
                            var lotinfo = lotAttrList.FirstOrDefault(o => o.LOT == pick.TO_LOT);
                            // LineId reads OMS_TRANSFER_LINE_ID.Value, so a null line id throws
                            // here. The outer catch then drops the whole event. Missing lots or
                            // dates are sent as 1900-01-01.
                            var argsPickDetail = new TransferOrderPickDetailArgs()
                            {
                                WhId = pick.WH_ID,
                                Guid = pick.GUID,
                                TransferOrderId = detail.OMS_TRANSFER_ID,
                                LineId = detail.OMS_TRANSFER_LINE_ID.Value,
                                WmsId = pick.TRANSFER_ID,
                                WmsLineId = pick.LINE_ID,
                                TransferStatusSc = pick.TRANSFER_STATUS_SC,
                                OwnerId = pick.OWNER_ID,
                                SkuId = pick.SKU_ID,
                                SkuName = pick.SKU_NAME,
                                TransferQty = pick.TRANSFER_QTY,
                                PackId = pick.PACK_ID,
                                UomId = pick.UOM_ID,
                                EaUomId = pick.EA_UOM_ID,
                                PackQty = pick.PACK_QTY,
                                Lot = pick.LOT,
                                KeyLot = pick.KEY_LOT,
                                Loc = pick.LOC,
                                LpnId = pick.LPN_ID,
                                CaseId = pick.CASE_ID,
                                ToLot = pick.TO_LOT,
                                ToKeyLot = pick.TO_KEY_LOT,
                                ToLoc = pick.TO_LOC,
                                ToLpnId = pick.TO_LPN_ID,
                                ToCaseId = pick.TO_CASE_ID,
                                CreatedBy = pick.CREATED_BY,
                                CreatedDate = pick.CREATED_DATE,
                                UpdatedBy = pick.UPDATED_BY,
                                UpdatedDate = pick.UPDATED_DATE,
                                SkuOwnerId = pick.SKU_OWNER_ID,
                                ToLotAttr01 = lotinfo?.LOT_ATTR01,
                                ToLotAttr02 = lotinfo?.LOT_ATTR02,
                                ToLotAttr03 = lotinfo?.LOT_ATTR03,
                                ToLotAttr04 = lotinfo?.LOT_ATTR04,
                                ToLotAttr05 = lotinfo?.LOT_ATTR05,
                                ToLotAttr06 = lotinfo?.LOT_ATTR06,
                                ToLotAttr07 = lotinfo?.LOT_ATTR07,
                                ToLotAttr08 = lotinfo?.LOT_ATTR08,
                                ToLotAttr09 = lotinfo?.LOT_ATTR09,
                                ToLotAttr10 = lotinfo?.LOT_ATTR10,
                                ToLotAttr11 = lotinfo?.LOT_ATTR11,
                                ToLotAttr12 = lotinfo?.LOT_ATTR12,
                                ToLotAttr13 = lotinfo?.LOT_ATTR13,
                                ToLotAttr14 = lotinfo?.LOT_ATTR14,
                                ToLotAttr15 = lotinfo?.LOT_ATTR15,
                                ToLotAttr16 = lotinfo?.LOT_ATTR16,
                                ToLotAttr17 = lotinfo?.LOT_ATTR17,
                                ToLotAttr18 = lotinfo?.LOT_ATTR18,
                                ToLotAttr19 = lotinfo?.LOT_ATTR19,
                                ToLotAttr20 = lotinfo?.LOT_ATTR20,
                                ToLotAttr21 = lotinfo?.LOT_ATTR21,
                                ToLotAttr22 = lotinfo?.LOT_ATTR22,
                                ToLotAttr23 = lotinfo?.LOT_ATTR23,
                                ToLotAttr24 = lotinfo?.LOT_ATTR24,
                                ToLotAttr25 = lotinfo?.LOT_ATTR25,
                                ToLotAttr26 = lotinfo?.LOT_ATTR26,
                                ToLotAttr27 = lotinfo?.LOT_ATTR27,
                                ToLotAttr28 = lotinfo?.LOT_ATTR28,
                                ToLotAttr29 = lotinfo?.LOT_ATTR29,
                                ToLotAttr30 = lotinfo?.LOT_ATTR30,
                                ToFactoryCode = lotinfo?.FACTORY_CODE,
                                ToStorageLocation = lotinfo?.STORAGE_LOCATION,
                                ToExternalLot = lotinfo?.EXTERNAL_LOT,
                                ToSkuProperty = lotinfo?.SKU_PROPERTY,
                                ToProduceDate = lotinfo?.PRODUCE_DATE.HasValue == true ? lotinfo.PRODUCE_DATE.GetValueOrDefault() : new DateTime(1900, 1, 1),
                                ToExpireDate = lotinfo?.EXPIRE_DATE.HasValue == true ? lotinfo.EXPIRE_DATE.GetValueOrDefault() : new DateTime(1900, 1, 1),
                                ToSkuId= pick.TO_SKU_ID,
                                ToSkuName= pick.TO_SKU_NAME,
                            };
                            argsPickDetailList.Add(argsPickDetail);
                        }
                    }
                }

                // The payload is positional: type tag, status (20 or 30), OMS transfer id,
                // Confirmed code, user id, detail JSON, pick JSON. Inserting or reordering
                // elements shifts every later position.
                List<string> para = new List<string>();
                para.Add("INVENTORY_TRANSFER");
                para.Add(tran_status.ToString());
                para.Add(maindata.OMS_TRANSFER_ID);
                // The fourth element is always the Confirmed code, even when the second element is
                // 20.
                para.Add(InvTransferStatus.Confirmed.ToString());
                para.Add(loginUser.UserID);
                para.Add(JsonConvert.JsonSerializer(argsDetailList, false));
                para.Add(JsonConvert.JsonSerializer(argsPickDetailList, false));
                // The event title comes from the Inv_000119 resource. The whole list is serialized
                // once more, so the detail and pick JSON end up as strings nested inside a JSON
                // array.
                MessageTool.SaveEventLog("OMS", C.R("Inv_000119"), JsonConvert.JsonSerializer(para, false), loginUser, userssid, null, null, group, maindata.OMS_TRANSFER_ID);

            }
            catch (Exception ex)
            {
                // Only the message is logged; the stack trace and the failed payload are not kept.
                LogEx.LogDebug(ex.Message);
            }
        }

        /// <summary>
        /// Walks the property names of LotAttributeQueryDTO, skips identity and audit columns, and
        /// compares prefix+name on each model with object.Equals. For example, FROM_LOT_ATTR01 "A"
        /// against TO_LOT_ATTR01 null gives false. A name missing on either model is skipped, so
        /// two models that share no pairs return true.
        /// </summary>
        public bool CheckFromAndToValue<T1, T2>(T1 fromModel, T2 toModel, string fromprefixstr = "FROM_", string tofromprefixstr = "TO_")
        {
            List<PropertyInfo> al = typeof(LotAttributeQueryDTO).GetProperties().ToList();
            List<PropertyInfo> fromInfo = typeof(T1).GetProperties().ToList();
            List<PropertyInfo> toInfo = typeof(T2).GetProperties().ToList();
            // These names are never compared, even when both models carry the prefixed property.
            var _excludeInfo = new List<string>() { "WH_ID", "OWNER_ID", "SKU_ID", "LOT", "KEY_LOT", "PACK_ID", "VENDOR_ID", "CREATED_DATE", "CREATED_BY", "UPDATED_DATE", "UPDATED_BY" };
            foreach (var item in al.Where(p => !_excludeInfo.Contains(p.Name)))
            {
                PropertyInfo fromPropInfo = fromInfo.FirstOrDefault(p => p.Name == fromprefixstr + item.Name);
                PropertyInfo toPropInfo = toInfo.FirstOrDefault(p => p.Name == tofromprefixstr + item.Name);

                if (fromPropInfo != null && toPropInfo != null)
                {
                    var from_Value = fromPropInfo.GetValue(fromModel, null);
                    var to_Value = toPropInfo.GetValue(toModel, null);
                    // A pair where both values are null counts as matching.
                    if (from_Value != null || to_Value != null)
                    {
                        // object.Equals on boxed values also compares their types: an int 1
                        // against a long 1 is a mismatch.
                        if (!object.Equals(from_Value, to_Value))
                            return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns accumulated text rather than throwing. That text is whatever
        /// common.UpdateInvOtransferStatus returns, plus any exception message. execStep 0 means
        /// recompute the status without writing an operation log.
        /// </summary>
        public string UpdateInvOtransferStatus(string otransferid, int execStep = 0, bool IsForward = false, bool execSuceess = true, WHConfigQueryDTO wh = null)
        {

            string PrintReferStr = string.Empty;
            var loginUser = UserContext.GetLoginUser();
            // wh is passed by ref, so the value later given to SaveEventLog is whatever
            // GetUnityContainer leaves in it.
            IWmsWorkContext unity = UnityTool.GetUnityContainer(ref wh);
            CrudRepository<inv_otransfer> tmpDbOTransfer = unity.Resolve<CrudRepository<inv_otransfer>>();
            CrudRepository<inv_otransfer_detail> tmpdb_detail = unity.Resolve<CrudRepository<inv_otransfer_detail>>();
            InvCommonMethod common = unity.Resolve<InvCommonMethod>();
            InvFunction ifunc = unity.Resolve<InvFunction>();
            UnitOfWork<scmwmsContext> uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var user = UserContext.GetLoginUser();
            // The user and session are read here, on the calling thread, and captured by the
            // ScopedTask closures below.
            var userssid = UserContext.GetUserSessionID();
            try
            {
                int execResultStep = 0;
                inv_otransfer OtransferModel = tmpDbOTransfer.GetByID(otransferid);
                Dictionary<string, string> _inv_otransfer_status
                        = CommonMethod.GetSysCodeDictonary("OTransferStatus", unity);
                // For a close request, the result status is Closed outright and the order loaded
                // above is logged in the background as InvOtransferEditDTO. For any other step,
                // the status is derived by GetInvOtransferStatus from current data.
                if (execStep == InvOtransferStatus.Closed)
                {
                    execResultStep = InvOtransferStatus.Closed;
                    ScopedTask.Run(taskUnity =>
                    {
                        MessageTool.SaveEventLog("WMS", C.R("Inv_000120"), JsonConvert.JsonSerializer(
                                CommonMethod.MapData(OtransferModel, new InvOtransferEditDTO())
                            , false), user, userssid, null, null, null, null, wh);
                    });
                }
                else
                {
                    execResultStep = common.GetInvOtransferStatus(otransferid, unity);
                }

                // The log text is the status name wrapped in #. When the OTransferStatus
                // dictionary has no entry, the raw code is used instead, for example execStep 99
                // gives "#99#".
                if (execStep != 0)
                {

                    _operationLogProcessor.UdfLog(new UdfOperationInfo()
                    {
                        BussnessId = otransferid,
                        OperationModule = OperationModule.OTRANSFER,
                        OperationLog = $"#{(_inv_otransfer_status.ContainsKey(execStep.ToString()) ? _inv_otransfer_status[execStep.ToString()] : execStep.ToString())}#",
                    });

                }

                // Both the computed status and the requested step are passed, along with the
                // direction flag.
                PrintReferStr += common.UpdateInvOtransferStatus(otransferid, execResultStep, execStep, unity, IsForward);
                // Commit happens before the order is read again. The OMS branch therefore runs
                // only after the status change is saved, and it tests the reloaded
                // OTRANSFER_STATUS_SC.
                uow.Commit();
                inv_otransfer tmpmodel = tmpDbOTransfer.GetByID(otransferid);
                if (tmpmodel.ORDER_FROM_SC.Equals("FromOms"))
                {
                    //根据接口同步库存信息配置决定是否查询库存数量
                    var ifsync = CommonMethod.IsApiSyncTransData(unity, tmpmodel.OWNER_ID);
                    var userid = UserContext.GetLoginUser().UserID;
                    var argsDetailList = new List<OTransferDetailArgs>();
                    // Null OMS line ids and quantities become 0.
                    foreach (var detail in tmpmodel.inv_otransfer_detail)
                    {
                        var argsDetail = new OTransferDetailArgs()
                        {
                            LineId = detail.OMS_TRANSFER_LINE_ID.GetValueOrDefault(),
                            OwnerId = detail.OWNER_ID,
                            SkuOwnerId = detail.SKU_OWNER_ID,
                            SkuId = detail.SKU_ID,
                            OtransferQty = detail.OTRANSFER_QTY.GetValueOrDefault(),
                            ToOwnerId = detail.TO_OWNER_ID,
                            ToSkuOwnerId = detail.TO_SKU_OWNER_ID,
                            ToSkuId = detail.TO_SKU_ID,
                            ToOtransferQty = detail.TO_OTRANSFER_QTY.GetValueOrDefault()
                        };
                        // Inventory totals are fetched only when sync is off. Each line then makes
                        // two lookups, one for the from owner/SKU and one for the to owner/SKU. A
                        // null result leaves that side's quantities at their defaults.
                        if (!ifsync)
                        {
                            var fromInvSum = CommonMethod.GetInvSumByOwnerSku(unity, detail.OWNER_ID, detail.SKU_ID);
                            if (fromInvSum != null)
                            {
                                argsDetail.InvQty = fromInvSum.INV_QTY;
                                argsDetail.AvailableQty = fromInvSum.AVAILABLE_QTY;
                                argsDetail.UnAvailableQty = fromInvSum.UNAVAILABLE_QTY;
                            }
                            var toInvSum = CommonMethod.GetInvSumByOwnerSku(unity, detail.TO_OWNER_ID, detail.TO_SKU_ID);
                            if (toInvSum != null)
                            {
                                argsDetail.ToInvQty = toInvSum.INV_QTY;
                                argsDetail.ToAvailableQty = toInvSum.AVAILABLE_QTY;
                                argsDetail.ToUnAvailableQty = toInvSum.UNAVAILABLE_QTY;
                            }
                        }

                        argsDetailList.Add(argsDetail);
                    }

                    // Each block below appends six elements after "OTRANSFER". If no block's
                    // conditions hold, nothing is sent to OMS.
                    List<string> para = new List<string>();
                    para.Add("OTRANSFER");

                    // Backward allocation step where the reloaded order is still Allocated: the
                    // status sent is "30", the sixth element is empty, and ifsync is sent as
                    // "True" or "False".
                    if (execStep == InvOtransferStatus.Allocated && !IsForward && tmpmodel.OTRANSFER_STATUS_SC == InvOtransferStatus.Allocated)
                    {
                        para.Add("30");
                        para.Add(tmpmodel.OMS_TRANSFER_ID);
                        para.Add(InvOtransferStatus.Allocated.ToString());
                        para.Add(userid);
                        para.Add(JsonConvert.JsonSerializer(argsDetailList, false));
                        para.Add("");
                        para.Add(ifsync.ToString());
                        ScopedTask.Run(taskUnity =>
                        {
                            MessageTool.SaveEventLog("OMS", C.R("OMS订单状态更新"), JsonConvert.JsonSerializer(para, false), loginUser, userssid, null, null, tmpmodel.WH_ID, tmpmodel.OMS_TRANSFER_ID, wh);
                        });
                    }

                    // Here & evaluates both operands, which gives the same result as && because
                    // the operands are plain comparisons.
                    if (execStep == InvOtransferStatus.Allocated & IsForward && tmpmodel.OTRANSFER_STATUS_SC == InvOtransferStatus.New)
                    {
                        // Forward allocation where the reloaded order is still New sends status
                        // "10".
                        para.Add("10");
                        para.Add(tmpmodel.OMS_TRANSFER_ID);
                        para.Add(InvOtransferStatus.Allocated.ToString());
                        para.Add(userid);
                        para.Add(JsonConvert.JsonSerializer(argsDetailList, false));
                        para.Add("");
                        para.Add(ifsync.ToString());
                        ScopedTask.Run(taskUnity =>
                        {
                            MessageTool.SaveEventLog("OMS", C.R("OMS订单状态更新"), JsonConvert.JsonSerializer(para, false), loginUser, userssid, null, null, tmpmodel.WH_ID, tmpmodel.OMS_TRANSFER_ID, wh);
                        });
                    }
                    // A backward confirm step on a Confirmed order sends "30". Instead of an empty
                    // string, it includes the confirmed history records with lot attributes.
                    if (execStep == InvOtransferStatus.Confirmed && !IsForward && tmpmodel.OTRANSFER_STATUS_SC == InvOtransferStatus.Confirmed)
                    {
                        para.Add("30");
                        para.Add(tmpmodel.OMS_TRANSFER_ID);
                        para.Add(InvOtransferStatus.Confirmed.ToString());
                        para.Add(userid);
                        para.Add(JsonConvert.JsonSerializer(argsDetailList, false));
                        para.Add(JsonConvert.JsonSerializer(GetOTHistoryList(unity, tmpmodel), false));
                        para.Add(ifsync.ToString());
                        ScopedTask.Run(taskUnity =>
                        {
                            MessageTool.SaveEventLog("OMS", C.R("OMS订单状态更新"), JsonConvert.JsonSerializer(para, false), loginUser, userssid, null, null, tmpmodel.WH_ID, tmpmodel.OMS_TRANSFER_ID, wh);
                        });
                    }
                }
              }
            catch (Exception ex)
            {
                // If the failure happens after the commit, the status change stays saved while the
                // OMS message is missing, and only this text reports it.
                PrintReferStr += ex.Message;
            }

            return PrintReferStr;
        }

        /// <summary>
        /// 移动确认消息: one confirmed move pick as the INV_MOVE_CONFIRM event of its move order;
        /// isSync pushes it to the message centre at once (MessageTool.SaveEventLog).
        /// </summary>
        public void SendInvMoveConfirmMessage(inv_move_pick_detail pick, IWmsWorkContext unity, bool isSync = false)
        {
            // The whole pick entity is serialized as the message body, and MOVE_ID serves as the
            // bill id.
            MessageTool.SaveEventLog("WMS", C.R(StandardPostEventCode.INV_MOVE_CONFIRM.Description()), JsonConvert.JsonSerializer(pick, false),
                UserContext.GetLoginUser(), UserContext.GetUserSessionID(), billId: pick.MOVE_ID, wh: CommonMethod.GetWh(unity), isSync: isSync);
        }

        /// <summary>
        /// 转移确认消息: one confirmed transfer pick as the INV_TRANSFER_CONFIRM event of its
        /// transfer order; isSync pushes it to the message centre at once.
        /// </summary>
        public void SendInvTransferConfirmMessage(inv_transfer_pick_detail pick, IWmsWorkContext unity, bool isSync = false)
        {
            // The whole pick entity is serialized as the message body, and TRANSFER_ID serves as
            // the bill id.
            MessageTool.SaveEventLog("WMS", C.R(StandardPostEventCode.INV_TRANSFER_CONFIRM.Description()), JsonConvert.JsonSerializer(pick, false),
                UserContext.GetLoginUser(), UserContext.GetUserSessionID(), billId: pick.TRANSFER_ID, wh: CommonMethod.GetWh(unity), isSync: isSync);
        }

        /// <summary>
        /// The confirmed transfer records (OTRANSFER_STATUS_SC 30) of the order with the target lot's attributes, for the OMS status message - as InvOtransferService.GetOwnerTransferConfirmList builds its HistoryArgs.
        /// </summary>
        public List<SCM.WMS7.DTO.Edit.BillingEdits.OwnerTransferDetailHistoryDto> GetOTHistoryList(IWmsWorkContext unity, inv_otransfer order)
        {
            var repo = unity.Resolve<CrudRepositoryBase>();
            var picks = repo.GetByQuery<inv_otransfer_opick_detail>(q => q.OTRANSFER_ID == order.OTRANSFER_ID && q.OTRANSFER_STATUS_SC == 30);
            // Details are loaded once to translate each pick's WMS LINE_ID into the OMS line id. A
            // pick with no matching detail gets 0.
            var details = repo.GetByQuery<inv_otransfer_detail>(q => q.OTRANSFER_ID == order.OTRANSFER_ID);
            var lots = picks.Select(s => s.TO_LOT).ToList();
            // Attributes for all target lots are fetched in one query and matched per pick in
            // memory.
            var lotAttrs = repo.GetByQuery<lot_attribute>(x => lots.Contains(x.LOT));
            return picks.Select(x =>
            {
                // With no attribute row, receipt and vendor fields stay null, the dates become
                // 1900-01-01 and the attribute loop is skipped.
                var attr = lotAttrs.FirstOrDefault(o => o.LOT == x.TO_LOT);
                var dto = new SCM.WMS7.DTO.Edit.BillingEdits.OwnerTransferDetailHistoryDto
                {
                    ReceiptId = attr?.RECEIPT_ID, ReceiptLineId = attr?.RECEIPT_LINE_ID, Guid = x.GUID, WhId = x.WH_ID,
                    OtransferId = order.OMS_TRANSFER_ID, LineId = details.FirstOrDefault(o => o.LINE_ID == x.LINE_ID)?.OMS_TRANSFER_LINE_ID ?? 0,
                    WmsOtransferId = x.OTRANSFER_ID, WmsLineId = x.LINE_ID, OtransferStatusSc = x.OTRANSFER_STATUS_SC,
                    OwnerId = x.OWNER_ID, SkuOwnerId = x.SKU_OWNER_ID, SkuId = x.SKU_ID, SkuName = x.SKU_NAME,
                    ToOwnerId = x.TO_OWNER_ID, ToSkuOwnerId = x.TO_SKU_OWNER_ID, ToSkuId = x.TO_SKU_ID, ToSkuName = x.TO_SKU_NAME,
                    OtransferQty = x.OTRANSFER_QTY ?? 0, ToOtransferQty = x.TO_OTRANSFER_QTY ?? 0,
                    KeyLot = x.KEY_LOT, Loc = x.LOC, Lot = x.LOT, LpnId = x.LPN_ID, CaseId = x.CASE_ID, UomId = x.UOM_ID, EaUomId = x.EA_UOM_ID, PackId = x.PACK_ID,
                    ToLot = x.TO_LOT, ToKeyLot = x.TO_KEY_LOT, ToLoc = x.TO_LOC, ToLpnId = x.TO_LPN_ID, ToCaseId = x.TO_CASE_ID, PackQty = x.PACK_QTY ?? 0,
                    ToFactoryCode = attr?.FACTORY_CODE, ToStorageLocation = attr?.STORAGE_LOCATION, ToExternalLot = attr?.EXTERNAL_LOT, ToSkuProperty = attr?.SKU_PROPERTY,
                    ToProduceDate = attr?.PRODUCE_DATE ?? new DateTime(1900, 1, 1), ToExpireDate = attr?.EXPIRE_DATE ?? new DateTime(1900, 1, 1), ToVendorId = attr?.VENDOR_ID,
                    CreatedBy = x.CREATED_BY, CreatedDate = x.CREATED_DATE ?? new DateTime(1900, 1, 1), UpdatedBy = x.UPDATED_BY, UpdatedDate = x.UPDATED_DATE ?? new DateTime(1900, 1, 1)
                };
                // ToLotAttr01..30 take LOT_ATTR01..30 of the target lot.
                for (var i = 1; attr != null && i <= 30; i++)
                {
                    // The index is formatted to two digits: i = 7 sets ToLotAttr07 from
                    // LOT_ATTR07. Both types must define all thirty properties, or GetProperty
                    // returns null and the call throws.
                    typeof(SCM.WMS7.DTO.Edit.BillingEdits.OwnerTransferDetailHistoryDto).GetProperty($"ToLotAttr{i:00}").SetValue(dto, typeof(lot_attribute).GetProperty($"LOT_ATTR{i:00}").GetValue(attr));
                }
                return dto;
            }).ToList();
        }

        /// <summary>
        /// 更新同步状态: the inventory document of that type ("TRANSFER" inv_transfer, "OTRANSFER" inv_otransfer, "MOVE"
        /// inv_move, "ADJ" inv_adj) is flagged as synced (IS_EDI_SYNC_FLG "Y", as InboundFunction.UpdateSyncStatus flags a
        /// receipt); the caller commits.
        /// </summary>
        public void UpdateSyncStatus(IWmsWorkContext unity, string type, string id)
        {
            var repo = unity.Resolve<CrudRepositoryBase>();
            // An unrecognised type resolves to no header.
            object header = type switch
            {
                "TRANSFER" => repo.GetByID<inv_transfer>(id),
                "OTRANSFER" => repo.GetByID<inv_otransfer>(id),
                "MOVE" => repo.GetByID<inv_move>(id),
                "ADJ" => repo.GetByID<inv_adj>(id),
                _ => null
            };
            // A null header, or a type without IS_EDI_SYNC_FLG, returns without changing anything.
            var flag = header?.GetType().GetProperty("IS_EDI_SYNC_FLG");
            if (flag == null)
            {
                return;
            }
            // The property is set by reflection, so it must accept a string or SetValue throws.
            flag.SetValue(header, "Y");
            // The header is only marked for update in the shared unit of work; nothing is written
            // until that unit of work commits.
            unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.Update(header);
        }

        /// <summary>
        /// 库存转移取消分配 (one allocated pick of a transfer): the pick's allocation is given back through
        /// InvTransferServiceNew.CancelAllocate on its order, with only that pick (its whole TRANSFER_QTY) assigned.
        /// The unit of work and user are the caller's (the caller commits and runs under that user's session).
        /// </summary>
        public void ExecuteTransferCancelAllocate(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, inv_transfer_pick_detail pick, string userId)
        {
            var transferService = unity.Resolve<InvTransferServiceNew>();
            // Init must run first so that the order is loaded before the pick assignment and the
            // cancel act on it.
            transferService.Init(pick.TRANSFER_ID);
            // Only this pick is assigned, with its full TRANSFER_QTY, and a null quantity becomes
            // 0.
            transferService.SetAssignPickDetails(new Dictionary<inv_transfer_pick_detail, decimal> { { pick, pick.TRANSFER_QTY.GetValueOrDefault() } });
            transferService.CancelAllocate();
        }
    }
}
