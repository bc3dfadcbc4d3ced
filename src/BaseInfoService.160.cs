/*
 * Merges shipping containers into one target container, and checks a tray or container number
 * against an owner's barcode rule. Both return a WebApiResult with EXEC_RESULT "Y" or "N" and a
 * localized message. The merge runs inside one database transaction: it finds or creates the
 * target, checks the source containers' statuses, copies their detail lines onto the target with
 * new line numbers, closes and empties the sources, then refreshes the target's totals. Validation
 * failures return "N" without committing the transaction, and exceptions roll it back and are
 * rethrown. The tray check only reads data and returns on the first failed check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.Framework.Infrastructure.SysDictAndLog;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IService.IBaseInfoService, IService.IInternalBaseInfoService
    {
        /// <summary>
        /// 貨櫃號合併
        /// </summary>
        /// <param name="ShippingContainerID"></param>
        /// <param name="ConBindType"></param>
        /// <param name="CustomerID"></param>
        /// <param name="editdata"></param>
        /// <returns></returns>
        public WebApiResult ShippingContainerMerge(string ShippingContainerID, string ConBindType, string CustomerID, List<ShippingContainerDetailDTO> editdata)
        {
            var repository = unity.Resolve<CrudRepositoryBase>();
            var user = UserContext.GetLoginUser();
            var shippingcontainerserivce = unity.Resolve<IShippingContainerService>();
            // Everything below, including the target creation saved through the unit of work, runs
            // inside this transaction; only the success path calls transcation.Commit, so every
            // early "N" return leaves it uncommitted.
            using (var transcation = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    decimal LineNum;
                    // The target decides where line numbering starts: 1 for a newly created
                    // target, otherwise one past its highest existing LINE_ID.
                    var _to_containermode = repository.Get<shipping_container>(s => s.SHIPPING_CONTAINER_ID == ShippingContainerID);
                    LineNum = 0;
                    if (_to_containermode == null)
                    {
                        // A new target takes its warehouse and customer name from the customer
                        // record, so an unknown CustomerID stops the merge here.
                        var customermodel = _customerCrud.GetByID(CustomerID);
                        if (customermodel == null)
                            return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000079"), CustomerID) };
                        var _fromadd = new shipping_container();
                        _fromadd.WH_ID = customermodel.WH_ID;
                        _fromadd.SHIPPING_CONTAINER_ID = ShippingContainerID;
                        _fromadd.CUSTOMER_ID = CustomerID;
                        _fromadd.CUSTOMER_NAME = customermodel.CUSTOMER_NAME;
                        _fromadd.CONTAINER_CREATION_MODE = "10";
                        _fromadd.CONTAINER_BINDING_TYPE = ConBindType;
                        _fromadd.STATUS = 10;
                        // AutoFillModelData runs before mapping so the filled fields reach the DTO
                        // passed to Create.
                        this.AutoFillModelData(_fromadd);
                        var editdto = WmsAutoMapper.Mapper.Map<ShippingContainerEditDTO>(_fromadd);
                        shippingcontainerserivce.Create(editdto, true, true); //產生到貨櫃號
                        // The new target is saved here, before any source container is checked, so
                        // a later "N" return depends on the surrounding uncommitted transaction.
                        _unitofWork.Commit(true);
                        _to_containermode = _fromadd;
                        LineNum = 1;
                    }
                    else
                    {
                        // A target at PartReview or any later status cannot receive lines; the
                        // message shows the status description looked up from the
                        // SHIPPING_CONTAINER_STATUS system codes.
                        if (_to_containermode.STATUS >= (int)DTO.Enum.ShippingContainerStatus.PartReview)
                        {
                            var statusinfo = new SysCodeSetting(SysCodeSetting.SHIPPING_CONTAINER_STATUS).Details
                                .Where(q => q.SYS_CODE == _to_containermode.STATUS.ToString()).FirstOrDefault();
                            var statustxt = statusinfo.SYS_CODE_DESCR_CH;
                            return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = String.Format(C.R("CustomizationWebApiService_000080"), ShippingContainerID, statustxt) };
                        }
                        // Customer IDs are compared after trimming, so padding differences pass,
                        // but a target owned by another customer is rejected.
                        if (_to_containermode.CUSTOMER_ID.Trim() != CustomerID.Trim())
                            return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = String.Format(C.R("CustomizationWebApiService_000081 "), CustomerID, _to_containermode.CUSTOMER_ID) };
                        LineNum = Convert.ToInt32(repository.GetByQuery<shipping_container_detail>(s => s.SHIPPING_CONTAINER_ID == _to_containermode.SHIPPING_CONTAINER_ID).Max(m => m.LINE_ID)) + 1;
                    }
                    var cstatus = new List<decimal>
                    {
                        (decimal)DTO.Enum.ShippingContainerStatus.New,(decimal)DTO.Enum.ShippingContainerStatus.PartPick,(decimal)DTO.Enum.ShippingContainerStatus.Pick,
                    }; //出貨貨櫃號允許的狀態

                    // Only SHIPPING_FROM_CONTAINER_ID is read from editdata; duplicates collapse,
                    // and the containers found for these IDs are reused by every later step.
                    var contIDs = editdata.Select(s => s.SHIPPING_FROM_CONTAINER_ID).Distinct().ToList();
                    var looks = repository.GetByQuery<shipping_container>(q => contIDs.Contains(q.SHIPPING_CONTAINER_ID));
                    // Any source not in New, PartPick or Pick fails the whole merge, and the
                    // message lists each offending container ID, joined by commas.
                    var chackcont = looks.Where(s => !cstatus.Contains(Convert.ToInt32(s.STATUS))).ToList();
                    if (chackcont != null && chackcont.Count > 0)
                    {
                        var chackconttxt = chackcont.Select(s => s.SHIPPING_CONTAINER_ID).ToList();
                        return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = String.Format(C.R("CustomizationWebApiService_000082 "), string.Join(",", chackconttxt.ToArray())) };
                    }
                    // All detail lines of every source container are moved, not only the lines
                    // named in editdata; if the sources have no lines, there is nothing to merge.
                    var containerdetail = repository.GetByQuery<shipping_container_detail>(s => contIDs.Contains(s.SHIPPING_CONTAINER_ID));
                    if (containerdetail == null || containerdetail.Count < 1)
                        return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("CustomizationWebApiService_000083") };
                    var toadd = new List<shipping_container_detail>();
                    foreach (var m in containerdetail)
                    {
                        // Each line is mapped onto a new object, so the copy can be inserted as a
                        // new row while the original is deleted further down.
                        var adm = WmsAutoMapper.Mapper.Map<shipping_container_detail, shipping_container_detail>(m);
                        adm.LINE_ID = LineNum;
                        adm.SHIPPING_FROM_CONTAINER_ID = m.SHIPPING_CONTAINER_ID;//保存原貨櫃號
                        toadd.Add(adm);
                        LineNum++;
                    }
                    // The container ID is switched to the target only on the copies, after the
                    // source ID has been kept in SHIPPING_FROM_CONTAINER_ID.
                    foreach (var k in toadd)
                    {
                        k.SHIPPING_CONTAINER_ID = _to_containermode.SHIPPING_CONTAINER_ID;
                        repository.Insert(k);
                    }
                    // Each source is marked with a localized note in SCONTAINER_UDF1 and the
                    // target ID in SCONTAINER_UDF2, recording where its lines went.
                    foreach (var ks in looks)
                    {
                        ks.SCONTAINER_UDF1 = C.R("CustomizationWebApiService_000084");
                        ks.SCONTAINER_UDF2 = _to_containermode.SHIPPING_CONTAINER_ID;
                        repository.Update(ks);
                    }

                    foreach (var fromsc in looks)
                    {
                        // Of the source's status history rows, ordered by SEQ_NO, the first one
                        // whose status is Closed gets the execution stamp.
                        var containerstatus = repository.GetQueryableByQuery<shipping_container_status>(n => n.ORDER_ID == fromsc.SHIPPING_CONTAINER_ID).OrderBy(n => n.SEQ_NO).ToList().FirstOrDefault(n => n.STATUS == DTO.Enum.CommonStatus.Closed);
                        // An existing executor and start time are kept; the end time is always set
                        // to now.
                        if (string.IsNullOrEmpty(containerstatus.EXECUTE_BY))
                            containerstatus.EXECUTE_BY = user.UserID;
                        if (!containerstatus.EXECUTE_B_DATE.HasValue)
                            containerstatus.EXECUTE_B_DATE = DateTime.Now;
                        containerstatus.EXECUTE_E_DATE = DateTime.Now;
                        // This is the same object that the totals loop below passes to Update, so
                        // the Closed status is written with the zeroed totals.
                        fromsc.STATUS = DTO.Enum.CommonStatus.Closed;
                    }
                    // The original lines are removed from the sources, since their copies now
                    // belong to the target.
                    foreach (var d in containerdetail)
                    {
                        repository.Delete(d);
                    }
                    // Sources keep no lines, so their quantity, weight and volume totals are reset
                    // to zero.
                    foreach (var cr in looks)
                    {
                        cr.TOTAL_QTY = 0;
                        cr.TOTAL_NET_WGT = 0;
                        cr.TOTAL_GROSS_WGT = 0;
                        cr.TOTAL_VOLUME = 0;
                        repository.Update(cr);
                    }
                    // Pending inserts, updates and deletes are saved first, and then the target's
                    // totals are refreshed by UpdateOrderTotalQty.
                    _unitofWork.Commit(true);
                    UpdateOrderTotalQty(new List<string> { _to_containermode.SHIPPING_CONTAINER_ID }, repository);
                    transcation.Commit();
                    return new WebApiResult { EXEC_RESULT = "Y" };
                }
                catch (Exception ex)
                {
                    // Any exception undoes the writes made in this transaction, including a newly
                    // created target, and is rethrown to the caller.
                    transcation.Rollback();
                    throw ex;
                }
            }
        }

        /// <summary>
        /// 檢查托盤號是否可以被使用
        /// </summary>
        /// <param name="ownerId">貨主</param>
        /// <param name="lpnId">檢查的托盤號</param>
        /// <param name="checkTrayType">check類型 1:LPN 2:出貨貨櫃號 3:LPN(含使用檢查)</param>
        /// <returns></returns>
        public WebApiResult VerifyTrayNumberForOwnId(string ownerId, string lpnId, string checkTrayType)
        {
            var repository = unity.Resolve<CrudRepositoryBase>();
            // Any type other than "1", "2" or "3" is rejected before any lookup.
            if (!new[] { "1", "2", "3" }.Contains(checkTrayType))
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000085"), ownerId, checkTrayType) };

            //取得貨主資訊
            var ownResult = repository.Get<owner>(n => n.OWNER_ID == ownerId && n.IS_ACTIVE == "Y");
            // Only an active owner (IS_ACTIVE "Y") passes; its barcode rule drives the format
            // checks below.
            if (ownResult == null)
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000086"), ownerId) };

            //托盤號已被使用檢查
            if (checkTrayType == "3")
            {
                // The use check fails if the tray is on a pick detail with order status 10 or 25,
                // on a replenishment whose status is neither 40 nor 150, or on a stockup detail
                // with status 10 or 20, checked in that order.
                var queryPlant = repository.GetQueryableByQuery<shipping_pick_detail>(n => n.LPN_ID == lpnId && (n.ORDER_STATUS_SC == 10 || n.ORDER_STATUS_SC == 25));
                if (queryPlant != null && queryPlant.Any())
                    return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000087"), ownerId, lpnId) };
                var queryReplenishment = repository.GetQueryableByQuery<replenishment>(n => n.FROM_LPN_ID == lpnId && (n.REPLENISHMENT_STATUS_SC != "40" && n.REPLENISHMENT_STATUS_SC != "150"));
                if (queryReplenishment != null && queryReplenishment.Any())
                    return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000088"), ownerId, lpnId) };
                var queryReplenishmentLPN = repository.GetQueryableByQuery<shipping_stockup_detail>(n => n.LPN_ID == lpnId && (n.STOCKUP_STATUS_SC == 10 || n.STOCKUP_STATUS_SC == 20));
                if (queryReplenishmentLPN != null && queryReplenishmentLPN.Any())
                    return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000089"), ownerId, lpnId) };
            }

            // The format checks need the owner's barcode rule ID and at least one active rule
            // detail.
            if (string.IsNullOrEmpty(ownResult.BARCODE_RULE_ID))
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000090"), ownerId) };
            var barcodes = repository.GetByQuery<barcode_rule_detail>(n => n.BARCODE_RULE_ID == ownResult.BARCODE_RULE_ID && n.IS_ACTIVE == "Y");
            if (barcodes == null || !barcodes.Any())
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000091"), ownerId, ownResult.BARCODE_RULE_ID) };

            //檢條碼規則
            var trayRuleType = new[] { "1", "3" }.Contains(checkTrayType) ? "LPN" : "SHIPPING_CONTAINER_ID";
            // Types 1 and 3 select the rule detail whose BARCODE_FIELD is "LPN", and type 2
            // selects "SHIPPING_CONTAINER_ID"; trayDesc only labels the messages.
            var trayDesc = new[] { "1", "3" }.Contains(checkTrayType) ? C.R("CustomizationWebApiService_000092") : C.R("CustomizationWebApiService_000093");
            // If several active details match the field, the first one returned is used.
            var barcode = barcodes.Where(o => o.BARCODE_FIELD == trayRuleType).FirstOrDefault();
            if (barcode == null)
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000094"), ownerId, ownResult.BARCODE_RULE_ID, trayDesc) };
            // A zero bound, or a minimum above the maximum, counts as a badly set rule and fails
            // the check whatever lpnId is.
            if (barcode.MIN_LENGTH == 0 || barcode.MAX_LENGTH == 0 || barcode.MIN_LENGTH > barcode.MAX_LENGTH)
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000095"), ownerId, lpnId, trayDesc) };
            // Bounds are inclusive: with MIN_LENGTH 8 and MAX_LENGTH 10, an 8-character ID passes
            // and a 6-character one fails.
            if (lpnId.Length < barcode.MIN_LENGTH || lpnId.Length > barcode.MAX_LENGTH)
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000096"), ownerId, lpnId, trayDesc) };
            // FIXED_CHAR may appear anywhere in the ID, since Contains is used rather than a
            // prefix test; an empty FIXED_CHAR skips this check.
            if (!string.IsNullOrEmpty(barcode.FIXED_CHAR) && !lpnId.Contains(barcode.FIXED_CHAR))
                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000097"), ownerId, lpnId, trayDesc) };
            // "Y" means every applicable check passed; the method writes nothing.
            return new WebApiResult { EXEC_RESULT = "Y" };
        }
    }
}
