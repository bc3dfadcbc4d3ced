/*
 * Reconciles putaway results with post-receipt QC records, and builds receipt-detail history DTOs.
 * PutawayConfirmUpdateQcReverse groups its input by receipt and only acts on receipts whose
 * process row has both putaway and putaway-QC flags set to "Y". Given putaway task details, it
 * moves or splits matching qc_detail rows so that QC lines follow the putaway destination. Given
 * QC history rows instead, it splits matching putaway_detail rows so that QC-checked quantities
 * get their own lines, relotted when the result is DAMAGE. GenerateReceiptDetailHistory only
 * builds a DTO from a receipt detail and its optional lot record; it saves nothing.
 */
#pragma warning disable CS0169, CS0168

namespace SCM.WMS7.Service.Inbound
{
    using Autofac;
    using AutoMapper;
    using MySqlConnector;
    using Nest;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Newtonsoft.Json.Serialization;
    using Quantum.Common;
    using Quantum.Common.OmniaDataService;
    using Quantum.Framework;
    using Quantum.FrameWorkCore.BaseClass.Service;
    using Quantum.FrameWorkCore.BaseClass.WebForm;
    using Quantum.FrameWorkCore.ChannelExecution;
    using Quantum.FrameWorkCore.Common;
    using Quantum.FrameWorkCore.ContractEx;
    using Quantum.FrameWorkCore.Data;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.NHibernateEx;
    using Quantum.FrameWorkCore.NHibernateEx.SimpleExpressionQueryEx;
    using Quantum.FrameWorkCore.WebUI;
    using SCM.Contract.Common;
    using SCM.Contract.Common.IService;
    using SCM.Contract.Common.IService.DataDictionaryEntryIService;
    using SCM.Contract.Common.IService.ExceptionInfoIService;
    using SCM.Contract.Common.IService.SyncRecordIService;
    using SCM.Contract.Configration;
    using SCM.Contract.Log;
    using SCM.Contract.Log.IService;
    using SCM.Contract.Log.IService.BusExecutionLogIService;
    using SCM.Contract.Log.IService.BusinessEventLogIService;
    using SCM.Contract.Message;
    using SCM.Contract.Message.IService;
    using SCM.Contract.Message.IService.EmailNoticeMessagesIService;
    using SCM.Contract.Mobile.MobileRequest;
    using SCM.Contract.Mobile.mWMS.Request;
    using SCM.Contract.RoleManage;
    using SCM.Contract.RoleManage.IService;
    using SCM.Contract.TMS7.IService;
    using SCM.Contract.WebWork;
    using SCM.Contract.WebWork.IService.Context;
    using SCM.Contract.WMS7;
    using SCM.Contract.WMS7.IService;
    using SCM.Contract.WMS7.IService.AsnIService;
    using SCM.Contract.WMS7.IService.CaseInfoIService;
    using SCM.Contract.WMS7.IService.CasePackDetailIService;
    using SCM.Contract.WMS7.IService.CodeLookupIService;
    using SCM.Contract.WMS7.IService.InventoryBalanceIService;
    using SCM.Contract.WMS7.IService.LocBalanceIService;
    using SCM.Contract.WMS7.IService.LocationIService;
    using SCM.Contract.WMS7.IService.LotBalanceIService;
    using SCM.Contract.WMS7.IService.LpnBalanceIService;
    using SCM.Contract.WMS7.IService.LpnHeaderIService;
    using SCM.Contract.WMS7.IService.MessageLogIService;
    using SCM.Contract.WMS7.IService.OtherInboundIService;
    using SCM.Contract.WMS7.IService.OtherInboundLineIService;
    using SCM.Contract.WMS7.IService.OtherInboundLotIService;
    using SCM.Contract.WMS7.IService.OutboundOrderIService;
    using SCM.Contract.WMS7.IService.OwnerIService;
    using SCM.Contract.WMS7.IService.PoDetailIService;
    using SCM.Contract.WMS7.IService.PoIService;
    using SCM.Contract.WMS7.IService.PutawayTaskDetailIService;
    using SCM.Contract.WMS7.IService.QcDetailHistoryIService;
    using SCM.Contract.WMS7.IService.QcDetailIService;
    using SCM.Contract.WMS7.IService.ReceiptDetailIService;
    using SCM.Contract.WMS7.IService.ReceiptIService;
    using SCM.Contract.WMS7.IService.ReceiptProcessIService;
    using SCM.Contract.WMS7.IService.ReleaseIService;
    using SCM.Contract.WMS7.IService.SkuIService;
    using SCM.Contract.WMS7.Request;
    using SCM.Contract.WMS7.Response;
    using SCM.CoreFramework;
    using SCM.WMS7.DTO.Edit;
    using SCM.WMS7.DTO.Search;
    using SCM.WMS7.DTO.WebUI;
    using SCM.WMS7.EntityBase;
    using SCM.WMS7.Model;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Annotations;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.Common.ApiDataSync;
    using SCM.WMS7.Service.Common.BaseData;
    using SCM.WMS7.Service.Common.Cache;
    using SCM.WMS7.Service.Common.CommonFacilities;
    using SCM.WMS7.Service.Common.EFEx;
    using SCM.WMS7.Service.Common.Extension;
    using SCM.WMS7.Service.Common.Logger;
    using SCM.WMS7.Service.Common.WmsConfig;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public partial class InboundFunction : BaseService
    {
        #region PutawayConfirmUpdateQcReverse
        /// <summary>
        /// 驗證上架數量是否小於上架配對的QC數量，如果不是，則把QC的異常數量轉移到正常數量裏。
        /// 返回值: void
        /// 參數: IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, List<putaway_task_detail> ptds = null, List<qc_detail_history> qdhs = null, UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> unitOfWorkWrap = null
        /// </summary>
        public void PutawayConfirmUpdateQcReverse(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, List<putaway_task_detail> ptds = null, List<qc_detail_history> qdhs = null, UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> unitOfWorkWrap = null)
        {
            // The receipt IDs come from ptds when it is passed and from qdhs otherwise, so a
            // caller must supply at least one of the two lists. The same choice later decides
            // which reconciliation branch runs for every receipt.
            List<string> recites = ptds == null ? qdhs.Select(x => x.RECEIPT_ID).Distinct().ToList() : ptds.Select(x => x.RECEIPT_ID).Distinct().ToList();

            // Every repository is resolved from the same work context. Without a unitOfWorkWrap,
            // changes made through them are committed through _unitofWork.
            var receiptrepository = unity.Resolve<CrudRepository<Model.Models.receipt>>();
            var putawaydetailrepository = unity.Resolve<CrudRepository<Model.Models.putaway_detail>>();
            var ptdRepository = unity.Resolve<CrudRepository<Model.Models.putaway_task_detail>>();
            var qcDetailRepo = unity.Resolve<CrudRepository<Model.Models.qc_detail>>();
            var qdhRepository = unity.Resolve<CrudRepository<Model.Models.qc_detail_history>>();
            var receiptprocessrepository = unity.Resolve<CrudRepository<Model.Models.receipt_process>>();
            #region Fill necessary data
            List<Model.Models.receipt> orders = null;
            List<Model.Models.receipt_process> processes = null;
            // When receiptRelatedData is set, its single order and process are used instead of
            // loading by the collected IDs. In that case only that one receipt is processed, even
            // if the input lists name several.
            if (receiptRelatedData != null)
            {
                orders = new List<Model.Models.receipt> { receiptRelatedData.GetOrder() };
                processes = new List<Model.Models.receipt_process> { receiptRelatedData.GetOrderProcess() };
            }
            else
            {
                // Orders and processes are loaded in bulk by the distinct receipt IDs, and each
                // order is then paired with its process in memory.
                orders = receiptrepository.GetByIDs(r => r.RECEIPT_ID, recites);
                processes = receiptprocessrepository.GetByIDs(r => r.RECEIPT_ID, recites);
            }
            #endregion

            // Each order is handled on its own. Line-number counters and matching candidates are
            // scoped to one receipt.
            foreach (var receiptmodel in orders)
            {
                string receiptid = receiptmodel.RECEIPT_ID;
                // Each order is expected to have a matching process row, because its flags are
                // read right away without a null check.
                var receiptprocessmodel = processes.FirstOrDefault(x => x.RECEIPT_ID == receiptid);
                // Both gates must hold. Putaway must be enabled for the receipt and putaway QC
                // must be exactly "Y". A null or empty PTQC flag skips the receipt.
                if (receiptprocessmodel.IS_RECEIPT_PUTAWAY.Equals("Y") && !string.IsNullOrEmpty(receiptprocessmodel.IS_RECEIPT_PTQC)
                    && receiptprocessmodel.IS_RECEIPT_PTQC.Equals("Y"))
                {
                    // The task-detail branch moves QC lines to where the stock was put away. The
                    // else branch instead splits putaway lines by QC outcome.
                    if (ptds != null)
                    {
                        var ptdlist = ptds.Where(x => x.RECEIPT_ID == receiptid).ToList();
                        // If the receipt has no qc_detail rows at all, nothing in this branch
                        // changes, not even the IS_GENERATE_QC flag.
                        var qcdetaillist = qcDetailRepo.GetQueryableByQuery(x => x.RECEIPT_ID == receiptid);
                        if (qcdetaillist != null && qcdetaillist.Any())
                        {
                            // The highest existing QC line number is read once per receipt and
                            // then incremented for every split. Several splits in one call
                            // therefore get distinct, increasing LINE_IDs, for example 5, then 6
                            // and 7.
                            decimal maxlineId = qcdetaillist.Max(x => x.LINE_ID);
                            foreach (var ptd in ptdlist)
                            {
                                // The task detail links to its putaway line through RECEIPT_ID
                                // plus PT_LINE_ID. The location, lot, LPN and case of that line
                                // are what identify the QC record.
                                var putawaydetail = putawaydetailrepository.GetByID(ptd.RECEIPT_ID, ptd.PT_LINE_ID);
                                // The match is an exact one on location, lot, LPN, case and
                                // receipt. When several QC lines match, the lowest LINE_ID is
                                // taken.
                                var qcdetailmodel = qcDetailRepo.GetByQuery(x => x.LOC == putawaydetail.LOC && x.LOT == putawaydetail.LOT
                                                                            && x.LPN_ID == putawaydetail.LPN_ID && x.CASE_ID == putawaydetail.CASE_ID
                                                                            && x.RECEIPT_ID == receiptid, true).OrderBy(x => x.LINE_ID).FirstOrDefault();
                                // The fallback is for a QC line whose stock was relotted. Its
                                // history row carries the new lot in TO_LOT, so the putaway lot is
                                // matched against TO_LOT, and the QC line is then fetched by the
                                // history row's QC_ID and QC_LINE_ID.
                                if (qcdetailmodel == null)
                                {
                                    var qdhmodel = qdhRepository.GetByQuery(x => x.LOC == putawaydetail.LOC && x.TO_LOT == putawaydetail.LOT
                                                                            && x.LPN_ID == putawaydetail.LPN_ID && x.CASE_ID == putawaydetail.CASE_ID
                                                                            && x.RECEIPT_ID == receiptid, true).FirstOrDefault();
                                    if (qdhmodel != null)
                                    {
                                        qcdetailmodel = qcDetailRepo.GetByID(qdhmodel.QC_ID, qdhmodel.QC_LINE_ID);
                                    }
                                }
                                // A task detail with no QC line found either directly or through
                                // history is skipped silently.
                                if (qcdetailmodel != null)
                                {
                                    // The task detail is first looked up in the repository. When a
                                    // wrap is present, it is then looked up among the wrap's
                                    // pending entities, which covers a row inserted in the same
                                    // unit of work and not yet committed.
                                    var ptdmodel = ptdRepository.GetByID(ptd.GUID);
                                    if (ptdmodel == null && unitOfWorkWrap != null)
                                    {
                                        ptdmodel = unitOfWorkWrap.Get<putaway_task_detail>(x => x.GUID == ptd.GUID);
                                    }
                                    // The flag is set before the status check. It is therefore
                                    // committed even when a Processing status throws later, if no
                                    // wrap is in use.
                                    ptdmodel.IS_GENERATE_QC = "Y";
                                    // Without a wrap, each change is committed immediately. With a
                                    // wrap, the caller's unit of work decides when everything is
                                    // saved.
                                    if (unitOfWorkWrap == null)
                                    {
                                        _unitofWork.Commit();
                                    }

                                    // The total QC quantity counts both inspected and skipped
                                    // units, and it is compared with the quantity put away.
                                    decimal? totalqty = qcdetailmodel.QC_QTY + qcdetailmodel.QC_SKIP_QTY;
                                    // Only the Complete, Open and Processing statuses are handled.
                                    // Any other status code falls through with no change.
                                    switch (qcdetailmodel.QC_STATUS_SC)
                                    {
                                        // A completed QC line is left where it was, and no split
                                        // or move happens.
                                        case ((int)QcDetailStatusCode.Complete): break;
                                        case ((int)QcDetailStatusCode.Open):
                                            // The whole QC line matches the putaway, so the line
                                            // simply moves to the putaway destination location.
                                            if (totalqty == ptd.PUTAWAY_QTY)
                                            {
                                                qcdetailmodel.LOC = ptd.TO_LOC;
                                            }
                                            else if (totalqty > ptd.PUTAWAY_QTY)    // 拆分
                                            {
                                                // This is a split. The new QC line is a copy of the
                                                // original that takes the put-away part at TO_LOC,
                                                // and the original keeps the remainder at its old
                                                // location.
                                                var qcdm = new qc_detail();
                                                CommonMethod.MapData(qcdetailmodel, qcdm);
                                                // The inspect quantity is used up first. For
                                                // example, with QC 10, skip 5 and putaway 8, the new
                                                // line gets QC 8 and skip 0, and the original keeps
                                                // QC 2 and skip 5.
                                                if (qcdetailmodel.QC_QTY >= ptd.PUTAWAY_QTY)
                                                {
                                                    qcdetailmodel.QC_QTY -= ptd.PUTAWAY_QTY;
                                                    qcdm.QC_QTY = ptd.PUTAWAY_QTY;
                                                    qcdm.QC_SKIP_QTY = decimal.Zero;
                                                }
                                                else
                                                {
                                                    // If inspect quantity alone is not enough, the new
                                                    // line takes all of it plus some skip quantity. For
                                                    // example, with QC 3, skip 7 and putaway 8, the new
                                                    // line gets QC 3 and skip 5, and the original keeps
                                                    // QC 0 and skip 10 − 8 = 2.
                                                    qcdm.QC_QTY = qcdetailmodel.QC_QTY;
                                                    qcdm.QC_SKIP_QTY = ptd.PUTAWAY_QTY - qcdetailmodel.QC_QTY;
                                                    qcdetailmodel.QC_QTY = decimal.Zero;
                                                    qcdetailmodel.QC_SKIP_QTY = totalqty - ptd.PUTAWAY_QTY;
                                                }
                                                qcdm.LOC = ptd.TO_LOC;
                                                // Taking the next number from the shared counter
                                                // keeps the new line's key unique among this
                                                // receipt's QC lines.
                                                qcdm.LINE_ID = maxlineId + 1; maxlineId++;
                                                this.AutoFillModelData(qcdm);
                                                // With a wrap, the insert is queued in the caller's
                                                // unit of work. Otherwise it goes straight to the
                                                // repository and is committed just below.
                                                if (unitOfWorkWrap != null)
                                                {
                                                    unitOfWorkWrap.Insert<Model.Models.qc_detail>(qcdm);
                                                }
                                                else
                                                {
                                                    qcDetailRepo.Insert(qcdm);
                                                }
                                            }
                                            else
                                            {
                                                // A putaway larger than the total QC quantity of the
                                                // matched line is rejected, since no QC line could
                                                // cover the surplus.
                                                throw new BusinessException(C.R("InboundReceivingFunction_Check4"));
                                            }
                                            // The original line is updated through the repository
                                            // in both modes. Only the inserted split line is
                                            // routed through the wrap.
                                            this.AutoFillModelData(qcdetailmodel);
                                            qcDetailRepo.Update(qcdetailmodel);
                                            if (unitOfWorkWrap == null)
                                            {
                                                _unitofWork.Commit();
                                            }
                                            break;
                                        // A QC line already being processed cannot be moved or
                                        // split, so the whole call is aborted. Earlier commits
                                        // made without a wrap stay saved.
                                        case ((int)QcDetailStatusCode.Processing): throw new BusinessException(C.R("InboundReceivingFunction_Check5"));
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // The history branch works from QC history rows of this receipt and splits
                        // the receipt's putaway_detail lines to match them.
                        var qdhs_current = qdhs.Where(x => x.RECEIPT_ID == receiptid).ToList();
                        // If the receipt has no putaway lines, its history rows are ignored.
                        var putawaydetaillist = putawaydetailrepository.GetQueryableByQuery(x => x.RECEIPT_ID == receiptid);
                        if (putawaydetaillist != null && putawaydetaillist.Any())
                        {
                            // The highest putaway line number is read once and then incremented
                            // for each inserted split line, so new lines never reuse an existing
                            // LINE_ID within the receipt.
                            decimal maxlineId = putawaydetaillist.Max(x => x.LINE_ID);
                            foreach (var qdh in qdhs_current)
                            {
                                // A history row matches a putaway line on location, lot, LPN and
                                // case, taking the lowest LINE_ID. Unlike the QC fallback above,
                                // the history's LOT is compared here, not its TO_LOT.
                                var putawaydetailmodel = putawaydetaillist.Where(x => x.LOC == qdh.LOC && x.LOT == qdh.LOT
                                                                            && x.LPN_ID == qdh.LPN_ID && x.CASE_ID == qdh.CASE_ID
                                                                            && x.RECEIPT_ID == receiptid).OrderBy(x => x.LINE_ID).FirstOrDefault();
                                if (putawaydetailmodel != null)
                                {
                                    // Only Complete, Open and Processing are handled. Other
                                    // statuses leave the line untouched.
                                    switch (putawaydetailmodel.PT_STATUS_SC)
                                    {
                                        case ((int)PutawayDetailStatusCode.Complete): break;
                                        case ((int)PutawayDetailStatusCode.Open):
                                            // When the QC quantity covers the whole putaway line,
                                            // no split is needed. Only a DAMAGE result changes the
                                            // line's lot to the history's TO_LOT.
                                            if (putawaydetailmodel.RECEIVED_QTY == qdh.QC_QTY)
                                            {
                                                if (qdh.QC_RESULT_SC.Equals("DAMAGE"))
                                                {
                                                    putawaydetailmodel.LOT = qdh.TO_LOT;
                                                }
                                            }
                                            else if (putawaydetailmodel.RECEIVED_QTY > qdh.QC_QTY)    // 拆分
                                            {
                                                // This is a split. For example, with 10 received and
                                                // 4 checked as DAMAGE, the original line keeps 6 on
                                                // its lot, and a new line holds 4 on the TO_LOT.
                                                putawaydetailmodel.RECEIVED_QTY -= qdh.QC_QTY;
                                                // The copy is taken after the original's quantity is
                                                // reduced. Its RECEIVED_QTY is then overwritten with
                                                // the QC quantity, so the reduced value never
                                                // carries over.
                                                var newputawaydetailmodel = CommonMethod.MapData(putawaydetailmodel, new putaway_detail()) as putaway_detail;
                                                newputawaydetailmodel.RECEIVED_QTY = qdh.QC_QTY;
                                                newputawaydetailmodel.LINE_ID = maxlineId + 1; maxlineId++;
                                                // Only the split-off part is relotted. The remaining
                                                // quantity on the original line keeps its lot.
                                                if (qdh.QC_RESULT_SC.Equals("DAMAGE"))
                                                {
                                                    newputawaydetailmodel.LOT = qdh.TO_LOT;
                                                }
                                                this.AutoFillModelData(newputawaydetailmodel);
                                                // As with the QC insert, the new putaway line is
                                                // queued in the wrap when one is given, and
                                                // otherwise inserted directly and committed below.
                                                if (unitOfWorkWrap != null)
                                                {
                                                    unitOfWorkWrap.Insert<Model.Models.putaway_detail>(newputawaydetailmodel);
                                                }
                                                else
                                                {
                                                    putawaydetailrepository.Insert(newputawaydetailmodel);
                                                }
                                            }
                                            else
                                            {
                                                // A QC quantity larger than the matched putaway line
                                                // cannot be split from it, so the call is aborted.
                                                throw new BusinessException(C.R("InboundReceivingFunction_Check6"));
                                            }
                                            // The original putaway line is always updated through
                                            // the repository. Its reduced quantity or changed lot
                                            // is saved even when the new line goes through the
                                            // wrap.
                                            this.AutoFillModelData(putawaydetailmodel);
                                            putawaydetailrepository.Update(putawaydetailmodel);
                                            if (unitOfWorkWrap == null)
                                            {
                                                _unitofWork.Commit();
                                            }
                                            break;
                                        // A putaway line already being processed blocks
                                        // reconciliation and aborts the call.
                                        case ((int)PutawayDetailStatusCode.Processing): throw new BusinessException(C.R("InboundReceivingFunction_Check7"));
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region 通過收貨明細生成明細歷史
        /// <summary>
        /// 通過收貨明細生成明細歷史
        /// 返回值: ReceiptDetailHistoryEditDTO
        /// 參數: receipt_detail detailmodel, receipt_detail_lot detaillotmodel
        /// </summary>
        public ReceiptDetailHistoryEditDTO GenerateReceiptDetailHistory(receipt_detail detailmodel, receipt_detail_lot detaillotmodel)
        {
            // The DTO is built at receipt-detail level: RDL_LINE_ID is null and LOT and KEY_LOT
            // are empty strings. RECEIVED_QTY depends on ASYNC_QTY. When it is null or zero,
            // EXPECTED_QTY is combined with RECEIVED_QTY and REJECTED_QTY through GetDecReduce;
            // otherwise EXPECTED_QTY is combined with REJECTED_QTY and ASYNC_QTY. With no lot
            // record, every lot attribute, vendor and SKU property is null, both dates are
            // DateTime.MinValue, and the EDI sync flag always starts as "N".
            return new ReceiptDetailHistoryEditDTO
            {
                RECEIPT_ID = detailmodel.RECEIPT_ID,
                RECEIPT_LINE_ID = detailmodel.LINE_ID,
                RDL_LINE_ID = null,
                OWNER_ID = detailmodel.OWNER_ID,
                SKU_OWNER_ID = detailmodel.SKU_OWNER_ID,
                SKU_ID = detailmodel.SKU_ID,
                SKU_NAME = detailmodel.SKU_NAME,
                LOT = "",
                KEY_LOT = "",
                LOC = detailmodel.LOC,
                LPN_ID = detailmodel.LPN_ID,
                CASE_ID = detailmodel.CASE_ID,
                RECEIVED_QTY = detailmodel.ASYNC_QTY.GetValueOrDefault() == decimal.Zero ? CommonMethod.GetDecReduce(detailmodel.EXPECTED_QTY, detailmodel.RECEIVED_QTY, detailmodel.REJECTED_QTY)
                                                                     : CommonMethod.GetDecReduce(detailmodel.EXPECTED_QTY, detailmodel.REJECTED_QTY, detailmodel.ASYNC_QTY),
                PACK_ID = detailmodel.PACK_ID,
                UOM_ID = detailmodel.UOM_ID,
                EA_UOM_ID = detailmodel.EA_UOM_ID,
                PACK_QTY = detailmodel.PACK_QTY,
                LENGTH = detailmodel.LENGTH,
                WIDTH = detailmodel.WIDTH,
                HEIGHT = detailmodel.HEIGHT,
                VOLUME = detailmodel.VOLUME,
                GROSS_WGT = detailmodel.GROSS_WGT,
                NET_WGT = detailmodel.NET_WGT,
                UNIT_PRICE = detailmodel.UNIT_PRICE,
                LOT_ATTR01 = detaillotmodel?.LOT_ATTR01,
                LOT_ATTR02 = detaillotmodel?.LOT_ATTR02,
                LOT_ATTR03 = detaillotmodel?.LOT_ATTR03,
                LOT_ATTR04 = detaillotmodel?.LOT_ATTR04,
                LOT_ATTR05 = detaillotmodel?.LOT_ATTR05,
                LOT_ATTR06 = detaillotmodel?.LOT_ATTR06,
                LOT_ATTR07 = detaillotmodel?.LOT_ATTR07,
                LOT_ATTR08 = detaillotmodel?.LOT_ATTR08,
                LOT_ATTR09 = detaillotmodel?.LOT_ATTR09,
                LOT_ATTR10 = detaillotmodel?.LOT_ATTR10,
                LOT_ATTR11 = detaillotmodel?.LOT_ATTR11,
                LOT_ATTR12 = detaillotmodel?.LOT_ATTR12,
                LOT_ATTR13 = detaillotmodel?.LOT_ATTR13,
                LOT_ATTR14 = detaillotmodel?.LOT_ATTR14,
                LOT_ATTR15 = detaillotmodel?.LOT_ATTR15,
                LOT_ATTR16 = detaillotmodel?.LOT_ATTR16,
                LOT_ATTR17 = detaillotmodel?.LOT_ATTR17,
                LOT_ATTR18 = detaillotmodel?.LOT_ATTR18,
                LOT_ATTR19 = detaillotmodel?.LOT_ATTR19,
                LOT_ATTR20 = detaillotmodel?.LOT_ATTR20,
                LOT_ATTR21 = detaillotmodel?.LOT_ATTR21,
                LOT_ATTR22 = detaillotmodel?.LOT_ATTR22,
                LOT_ATTR23 = detaillotmodel?.LOT_ATTR23,
                LOT_ATTR24 = detaillotmodel?.LOT_ATTR24,
                LOT_ATTR25 = detaillotmodel?.LOT_ATTR25,
                LOT_ATTR26 = detaillotmodel?.LOT_ATTR26,
                LOT_ATTR27 = detaillotmodel?.LOT_ATTR27,
                LOT_ATTR28 = detaillotmodel?.LOT_ATTR28,
                LOT_ATTR29 = detaillotmodel?.LOT_ATTR29,
                LOT_ATTR30 = detaillotmodel?.LOT_ATTR30,
                FACTORY_CODE = detaillotmodel?.FACTORY_CODE,
                STORAGE_LOCATION = detaillotmodel?.STORAGE_LOCATION,
                EXTERNAL_LOT = detaillotmodel?.EXTERNAL_LOT,
                PRODUCE_DATE = detaillotmodel == null ? DateTime.MinValue : detaillotmodel.PRODUCE_DATE,
                EXPIRE_DATE = detaillotmodel == null ? DateTime.MinValue : detaillotmodel.EXPIRE_DATE,
                SKU_PROPERTY = detaillotmodel?.SKU_PROPERTY,
                VENDOR_ID = detaillotmodel?.VENDOR_ID,
                IS_EDI_SYNC_FLG = "N"
            };
        }
        #endregion
    }
}
