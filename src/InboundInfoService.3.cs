/*
 * Records quality-check results sent from the mobile app against stored qc lines, one submitted
 * line at a time. Both entry points build a child container from the warehouse config and resolve
 * repositories and a unit of work from it. Each stored qc_detail and its qc header is then looked
 * up, and the line is answered with an N SyncResult when checks fail. Otherwise the line is
 * updated, qc_detail_history rows are inserted and the change is committed.
 * SaveSingleRejectionInfo marks a whole line as damaged and completes it, while SaveQcInfo,
 * through SaveQcInfoNew, books increases in checked and skipped quantities as good stock.
 */
using System;
using System.Collections.Generic;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.Pages;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using Panda.DynamicWebApi;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 入库详情服务类
    /// </summary>
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        #region app推送残次信息

        /// <summary>
        /// 提交实时残次
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="loginUser"></param>
        /// <param name="userssid"></param>
        /// <returns></returns>
        public List<SyncResult> SaveSingleRejectionInfo(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO whconfig)
        {
            //获取登录人用户信息
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            // One SyncResult is added per submitted line, carrying Y or N and an error text, so
            // the caller can match outcomes to lines by QC_ID and LINE_ID.
            var result = new List<SyncResult>();
            // The repositories and the unit of work below are all resolved from this one
            // container, and the using block disposes it once every line is handled.
            using (var workContext = UnityTool.GetCreateChildContainer(whconfig))
            {
                var wc = workContext.WorkContext as IWmsWorkContext;
                var qcRepository = wc.Resolve<CrudRepository<qc>>();
                var qcDetailRepository = wc.Resolve<CrudRepository<qc_detail>>();
                var qcDetailHistoryRepository = wc.Resolve<CrudRepository<qc_detail_history>>();
                var inboundFunction = wc.Resolve<InboundFunction>();
                var inboundCommonMethod = wc.Resolve<InboundCommonMethod>();
                var uow = wc.Resolve<UnitOfWork<scmwmsContext>>();
                var list = obj as List<qc_detail>;
                foreach (var item in list)
                {
                    try
                    {
                        // The stored line is loaded by the submitted QC_ID and LINE_ID, and its
                        // own QC_ID is then used to fetch the header.
                        var up = qcDetailRepository.GetByID(item.QC_ID, item.LINE_ID); //用户传上来的数据
                        var qc = qcRepository.GetByID(up.QC_ID);
                        if (qc == null)
                        {
                            //质检单不存在
                            result.Add(new SyncResult { WH_ID = item.WH_ID, DATA_ID = item.QC_ID, DATA_LINE_ID = item.LINE_ID + "", IS_OK = "N", ERROR_MSG = string.Format("{0}," + C.R("InboundInfoService_000261"), item.QC_ID) });
                            continue;
                        }
                        // A closed header refuses every further line of that qc.
                        if (qc.QC_STATUS_SC.Equals(CommonStatus.Closed))
                        {
                            //质检单表头已完成
                            result.Add(new SyncResult { WH_ID = item.WH_ID, DATA_ID = item.QC_ID, DATA_LINE_ID = item.LINE_ID + "", IS_OK = "N", ERROR_MSG = string.Format("{0}," + C.R("InboundInfoService_000262"), item.QC_ID) });
                            continue;
                        }

                        // This check uses the status of the stored line, not the one sent by the device.
                        if (up.QC_STATUS_SC == QcStatus.Complete)
                        {
                            //质检单已完成
                            result.Add(new SyncResult { WH_ID = item.WH_ID, DATA_ID = item.QC_ID, DATA_LINE_ID = item.LINE_ID + "", IS_OK = "N", ERROR_MSG = string.Format("{0}-{1}," + C.R("InboundInfoService_000263"), item.QC_ID, item.LINE_ID) });
                            continue;
                        }

                        //记录明细表
                        up.DAMAGE_QTY = item.DAMAGE_QTY;//残次数量
                        // A reject turns the whole line into damaged stock. For example,
                        // DAMAGE_QTY 3 gives QC_QTY 3, QCD_QTY 3 and GOOD_QTY 0, and every skip
                        // quantity is reset to 0.
                        up.QC_QTY = item.DAMAGE_QTY;
                        up.QCD_QTY = item.DAMAGE_QTY;
                        up.GOOD_QTY = 0;

                        up.QC_SKIP_QTY = 0;
                        up.QCD_SKIP_QTY = 0;
                        up.GOOD_SKIP_QTY = 0;

                        // The history row is mapped from the submitted item, not the stored line.
                        // Its case, lot, location and LPN are therefore those sent by the device,
                        // and each TO_ field copies its source field, so no movement is recorded.
                        var qcDetailHis = WmsAutoMapper.Mapper.Map<qc_detail, qc_detail_history>(item);
                        qcDetailHis.QC_QTY = up.DAMAGE_QTY;
                        qcDetailHis.TO_CASE_ID = qcDetailHis.CASE_ID;
                        qcDetailHis.TO_KEY_LOT = qcDetailHis.KEY_LOT;
                        qcDetailHis.TO_LOC = qcDetailHis.LOC;
                        qcDetailHis.TO_LOT = qcDetailHis.LOT;
                        qcDetailHis.TO_LPN_ID = qcDetailHis.LPN_ID;

                        qcDetailHis.IS_SKIP_QC = "N";
                        qcDetailHis.QC_BY = loginUser.UserID;
                        qcDetailHis.QC_DATE = DateTime.Now;
                        qcDetailHis.STATUS_SC = QcStatus.Complete;
                        // The result is fixed to DAMAGE, and the reason comes from the item's
                        // QCD_UDF1 field.
                        qcDetailHis.QC_RESULT_SC = "DAMAGE";
                        qcDetailHis.DAMAGE_REASON_SC = item.QCD_UDF1;
                        qcDetailHis.EXTERNAL_RECEIPT_ID = qc.EXTERNAL_RECEIPT_ID;
                        qcDetailHis.REMARK = item.QCD_REMARK;

                        // Both helpers run after every history field is set and before the insert.
                        CommonMethod.ConvertNULL(qcDetailHis, true);
                        AutoFillModelData(qcDetailHis);
                        qcDetailHistoryRepository.Insert(qcDetailHis);

                        // The line becomes complete straight away; a later reject for the same
                        // line is refused because the stored status is checked above.
                        up.QC_STATUS_SC = QcStatus.Complete;
                        //update
                        qcDetailRepository.Update(up);

                        // Committing inside the loop gives each line its own commit, made after
                        // both the history insert and the line update are queued.
                        uow.Commit(true);

                        result.Add(new SyncResult { WH_ID = item.WH_ID, DATA_ID = up.QC_ID, DATA_LINE_ID = item.LINE_ID + "", IS_OK = "Y", ERROR_MSG = "" });

                    }
                    catch (Exception ex)
                    {
                        //质检单标记信息保存异常
                        result.Add(new SyncResult { WH_ID = item.WH_ID, DATA_ID = item.QC_ID, DATA_LINE_ID = item.LINE_ID + "", IS_OK = "N", ERROR_MSG = string.Format(C.R("InboundInfoService_000264"), item.QC_ID, item.LINE_ID.ToString(), ex.Message) });
                        // Any exception for this line, including one from a lookup or the commit,
                        // becomes an N result with the message text, and the loop moves on to the
                        // next line.
                        continue;
                    }
                }
            }

            return result;
        }
        #endregion

        #region 提交质检信息 app
        /// <summary>
        /// 保存质检信息
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="loginUser"></param>
        /// <param name="userssid"></param>
        /// <param name="whconfig"></param>
        /// <returns></returns>
        public List<SyncResult> SaveQcInfo(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO whconfig)
        {
            // Delegates with the default qcResult of OK, which is written to the history rows as
            // their QC_RESULT_SC.
            return SaveQcInfoNew(obj, loginUser, userssid, whconfig);
        }



        /// <summary>
        /// 保存质检信息
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="loginUser"></param>
        /// <param name="userssid"></param>
        /// <param name="whconfig"></param>
        /// <returns></returns>
        public List<SyncResult> SaveQcInfoNew(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO whconfig, string qcResult = "OK")
        {
            var result = new List<SyncResult>();
            // The submitted lines carry cumulative quantities. QC_QTY and QC_SKIP_QTY are the new
            // totals, and QCD_QTY and QCD_SKIP_QTY are the totals already recorded.
            var listDetail = obj as List<qc_detail>;
            //获取登录人用户信息
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            using (var workContext = UnityTool.GetCreateChildContainer(whconfig))
            {
                var wc = workContext.WorkContext as IWmsWorkContext;
                var qcRepository = wc.Resolve<CrudRepository<qc>>();
                var qcDetailRepository = wc.Resolve<CrudRepository<qc_detail>>();
                var qcDetailHistoryRepository = wc.Resolve<CrudRepository<qc_detail_history>>();
                var inboundFunction = wc.Resolve<InboundFunction>();
                var inboundCommonMethod = wc.Resolve<InboundCommonMethod>();
                var uow = wc.Resolve<UnitOfWork<scmwmsContext>>();
                foreach (var item in listDetail)
                {
                    try
                    {
                        var qcDetail = qcDetailRepository.GetByID(item.QC_ID, item.LINE_ID); //用户传上来的数据
                        var qc = qcRepository.GetByID(qcDetail.QC_ID);
                        if (qc == null)
                        {
                            //质检单不存在
                            result.Add(new SyncResult { WH_ID = item.WH_ID, DATA_ID = item.QC_ID, DATA_LINE_ID = item.LINE_ID + "", IS_OK = "N", ERROR_MSG = string.Format("{0}," + C.R("InboundInfoService_000261"), item.QC_ID) });
                            continue;
                        }
                        // A header with no QC flow is refused before any status check or write.
                        if (string.IsNullOrEmpty(qc.QC_FLOW_SC))
                        {
                            result.Add(new SyncResult { WH_ID = item.WH_ID, DATA_ID = item.QC_ID, DATA_LINE_ID = item.LINE_ID + "", IS_OK = "N", ERROR_MSG = string.Format("{0}," + C.R("质检流程为空"), item.QC_ID) });
                            continue;
                        }
                        // The flow name is compared in upper case, so "ptqc" and "PTQC" both map
                        // to the PtQC step. Any other name leaves step at 0, and the receipt
                        // status check is skipped.
                        int step = 0;
                        if (qc.QC_FLOW_SC.ToUpper() == "PREQC")
                        {
                            step = ReceiptStep.PreQc;
                        }
                        else if (qc.QC_FLOW_SC.ToUpper() == "QC")
                        {
                            step = ReceiptStep.Qc;
                        }
                        else if (qc.QC_FLOW_SC.ToUpper() == "PTQC")
                        {
                            step = ReceiptStep.PtQC;
                        }
                        if (step != 0)
                        {
                            // The receipt check runs before the closed-header test. Anything it
                            // throws lands in the catch below and is reported as a failed line.
                            inboundFunction.CheckReceiptStatus(wc, qc.RECEIPT_ID, step, false, null, null);
                        }
                        if (qc.QC_STATUS_SC.Equals(CommonStatus.Closed))
                        {
                            //质检单表头已完成
                            result.Add(new SyncResult { WH_ID = item.WH_ID, DATA_ID = item.QC_ID, DATA_LINE_ID = item.LINE_ID + "", IS_OK = "N", ERROR_MSG = string.Format("{0}," + C.R("InboundInfoService_000262"), item.QC_ID) });
                            continue;
                        }

                        // Only an increase is booked. For example, QC_QTY 10 against QCD_QTY 6
                        // sets QCD_QTY to 10 and adds 4 to GOOD_QTY. A submission equal to or
                        // below the recorded total writes no history row here.
                        if (item.QC_QTY - item.QCD_QTY > 0)
                        {
                            //记录明细表
                            qcDetail.QCD_QTY = item.QC_QTY; //质检数量
                            qcDetail.GOOD_QTY = (qcDetail.GOOD_QTY + (item.QC_QTY - item.QCD_QTY)); //良品数量
                            var qcDetailHis = WmsAutoMapper.Mapper.Map<qc_detail, qc_detail_history>(item);
                            // The history quantity comes from CommonMethod.GetDecReduce applied to
                            // the new and the recorded totals.
                            qcDetailHis.QC_QTY = CommonMethod.GetDecReduce(item.QC_QTY, item.QCD_QTY);
                            qcDetailHis.TO_CASE_ID = qcDetailHis.CASE_ID;
                            qcDetailHis.TO_KEY_LOT = qcDetailHis.KEY_LOT;
                            qcDetailHis.TO_LOC = qcDetailHis.LOC;
                            qcDetailHis.TO_LOT = qcDetailHis.LOT;
                            qcDetailHis.TO_LPN_ID = qcDetailHis.LPN_ID;

                            qcDetailHis.IS_SKIP_QC = "N";
                            qcDetailHis.QC_BY = loginUser.UserID;
                            qcDetailHis.QC_DATE = DateTime.Now;
                            // History rows from this path are marked Processing, not Complete; the
                            // line's own status is recomputed further down.
                            qcDetailHis.STATUS_SC = QcStatus.Processing;
                            qcDetailHis.QC_RESULT_SC = qcResult;
                            CommonMethod.ConvertNULL(qcDetailHis, true);
                            AutoFillModelData(qcDetailHis);
                            qcDetailHistoryRepository.Insert(qcDetailHis);
                        }

                        // Skipped stock follows the same increase test. Here GOOD_SKIP_QTY is set
                        // to the full submitted QC_SKIP_QTY rather than incremented, and the
                        // history row is flagged IS_SKIP_QC Y.
                        if (item.QC_SKIP_QTY - item.QCD_SKIP_QTY > 0)
                        {
                            //记录明细表                        
                            qcDetail.QCD_SKIP_QTY = item.QC_SKIP_QTY; //免检数量   
                            qcDetail.GOOD_SKIP_QTY = item.QC_SKIP_QTY; //良品数量

                            var qcDetailHis = WmsAutoMapper.Mapper.Map<qc_detail, qc_detail_history>(item);
                            qcDetailHis.QC_QTY = CommonMethod.GetDecReduce(item.QC_SKIP_QTY, item.QCD_SKIP_QTY);
                            qcDetailHis.TO_CASE_ID = qcDetailHis.CASE_ID;
                            qcDetailHis.TO_KEY_LOT = qcDetailHis.KEY_LOT;
                            qcDetailHis.TO_LOC = qcDetailHis.LOC;
                            qcDetailHis.TO_LOT = qcDetailHis.LOT;
                            qcDetailHis.TO_LPN_ID = qcDetailHis.LPN_ID;

                            qcDetailHis.IS_SKIP_QC = "Y";//免检
                            qcDetailHis.QC_BY = loginUser.UserID;
                            qcDetailHis.QC_DATE = DateTime.Now;
                            qcDetailHis.STATUS_SC = QcStatus.Processing;
                            qcDetailHis.QC_RESULT_SC = qcResult;
                            CommonMethod.ConvertNULL(qcDetailHis, true);
                            AutoFillModelData(qcDetailHis);
                            qcDetailHistoryRepository.Insert(qcDetailHis);
                        }

                        // The status is derived after both quantity updates, so GetQcDetailStatus
                        // receives the line with its new QCD_QTY and QCD_SKIP_QTY values.
                        qcDetail.QC_STATUS_SC = inboundCommonMethod.GetQcDetailStatus(item.QC_ID, item.LINE_ID, wc, qcDetail);
                        //update
                        qcDetailRepository.Update(qcDetail);
                        // The commit covers the history rows inserted above together with the line
                        // update.
                        uow.Commit(true);
                        result.Add(new SyncResult { WH_ID = item.WH_ID, DATA_ID = qcDetail.QC_ID, DATA_LINE_ID = item.LINE_ID + "", IS_OK = "Y", ERROR_MSG = "" });

                    }
                    catch (Exception ex)
                    {
                        //质检单标记信息保存异常
                        result.Add(new SyncResult { WH_ID = item.WH_ID, DATA_ID = item.QC_ID, DATA_LINE_ID = item.LINE_ID + "", IS_OK = "N", ERROR_MSG = string.Format(C.R("InboundInfoService_000264"), item.QC_ID, item.LINE_ID.ToString(), ex.Message) });
                        continue;
                    }
                }
                //记录操作记录
                if (listDetail.Count > 0)
                {
                    // One operation record is written per call, using the RECEIPT_ID of the first
                    // submitted line. It is written whenever the list is non-empty, even if every
                    // line failed.
                    ReceiptOperationNew(listDetail[0].RECEIPT_ID, "InboundInfoService_000210", string.Empty, "InboundInfoService_000265", null, null);
                }
            }

            return result;
        }
        #endregion
    }
}
