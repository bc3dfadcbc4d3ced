/*
 * Records quality-check results for inbound QC lines and updates receipt rows with the lot chosen
 * during QC. The list overload of SaveQcConfirmInfo confirms QC history lines one at a time and
 * reports each line's outcome. BRATARENQcDetailHistorySave records a passed quantity and a remark
 * for a single QC line, then recalculates the QC status. UpdateRDH and SetRDHLot share the
 * qcHistory field, and the optional confirm hook is stored by SetQcConfirmAdditionalProcess.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using System.Linq.Expressions;
using System.Xml.Serialization;
using AutoMapper;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.Enum;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Language;
using SCM.WMS7.Model.Models;

using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.Repository;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;


using Quantum.Framework;
using SCM.WMS7.DTO.Wh;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Handerlers;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Tools;


namespace SCM.WMS7.Service
{ 
    /// <summary>
    /// 质检
    /// </summary>
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        #region 质检

        /// <summary>
        /// 保存质检信息     
        /// </summary>
        /// <returns></returns>
        public List<SyncResult> SaveQcConfirmInfo(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null, bool isOneKeyQc = false)
            => SaveQcConfirmInfo(obj as List<qc_detail_history>, loginUser, wh, isOneKeyQc);

        /// <summary>
        /// Each line gets its own SyncResult: IS_OK "Y" on success, or "N" with the QC id, line id
        /// and exception message. A failing line does not stop the lines after it.
        /// </summary>
        public List<SyncResult> SaveQcConfirmInfo(List<qc_detail_history> qcDetailHistoryList, DTO_LOGIN_USER_INFO loginUser, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null, bool isOneKeyQc = false)
        {
            var result = new List<SyncResult>();
            
            // The first line acts as a representative for the whole list. Only its QC_ID is
            // checked for a lock, and only once.
            var model = qcDetailHistoryList.FirstOrDefault();

            if (model != null)
            {
                //检查是否锁定
                CheckPrecQcLock(model.QC_ID,unity);
            }
            else
            {
                // An empty list, or one whose first element is null, throws here instead of
                // returning an empty result.
                throw new BusinessException(C.R("InboundInfoService_000266"));
            }

            foreach (var qcDetailHistory in qcDetailHistoryList)
            {
                try
                {
                    // This calls the overload that takes the login user first, passing the shared
                    // unity context and the one-key flag.
                    SaveQcConfirmInfo(loginUser, qcDetailHistory, unity, isOneKeyQc);
                    //质检完成额外流程
                    qcConfirmAdditionalProcess?.Exceute(qcDetailHistory);
                    // The hook is called only after the line is saved without error, and it is
                    // skipped when no hook has been set. An exception in the hook still marks the
                    // line as failed.
                    result.Add(new SyncResult()
                    {
                        WH_ID=qcDetailHistory.WH_ID,
                        DATA_ID = qcDetailHistory.QC_ID,
                        DATA_LINE_ID = qcDetailHistory.QC_LINE_ID.ToString(),
                        IS_OK = "Y",
                        ERROR_MSG = "",
                    });
                }
                catch (Exception ex)
                {
                    // Any exception from saving this line or from its hook ends up here and is
                    // reported in the result.
                    result.Add(new SyncResult()
                    {
                        WH_ID = qcDetailHistory.WH_ID,
                        DATA_ID = qcDetailHistory.QC_ID,
                        DATA_LINE_ID = qcDetailHistory.QC_LINE_ID.ToString(),
                        IS_OK = "N",
                        ERROR_MSG = string.Format("{0},{1},"+C.R("InboundInfoService_000021")+":{2}"
                            , qcDetailHistory.QC_ID, qcDetailHistory.QC_LINE_ID.ToString(), ex.Message),
                    });
                }

            }
            return result;
        }

        /// <summary>
        /// 替换质检后LOT信息
        /// </summary>
        /// <param name="rdh"></param>
        private void SetRDHLot(receipt_detail_history rdh)
        {
            // With no stored QC history, the receipt row's QC_LOT stays as it was.
            if (qcHistory != null)
            {
                rdh.QC_LOT = qcHistory.TO_LOT;
            }
        }

        /// <summary>
        /// 可以收货: after the QC transfer the receipt history row takes the QC line's target lot
        /// (SetRDHLot) and is updated; the caller commits.
        /// </summary>
        private void UpdateRDH(IWmsWorkContext unity, qc qcModel, qc_detail_history detailHistoryModel, receipt_detail_history rdh)
        {
            // This must be assigned before SetRDHLot runs, because SetRDHLot reads qcHistory
            // rather than taking a parameter. The field keeps this value after the call returns.
            qcHistory = detailHistoryModel;
            SetRDHLot(rdh);
            // Only the update is queued here; nothing is committed in this method.
            unity.Resolve<CrudRepository<receipt_detail_history>>().Update(rdh);
        }
        #endregion 质检


        /// <summary>
        /// 保存质检通过数量及备注
        /// </summary>
        /// <param name="id">入库ID</param>
        /// <param name="lineid">入库行号</param>
        /// <param name="mjqty">质检通过数量</param>
        /// <returns></returns>
        public string BRATARENQcDetailHistorySave(string id, string lineid, string mjqty, string remark)
        {
            var result = string.Empty;
            var qcheadermodel = new qc();
            var qcdetailmodel = new qc_detail();
            var qchmodel = new qc_detail_history();
            var unity = UnityTool.GetUnityContainer();
            CrudRepository<qc> qcRepository = unity.Resolve<CrudRepository<qc>>();
            CrudRepository<qc_detail> qcdetailRepository = unity.Resolve<CrudRepository<qc_detail>>();
            CrudRepository<owner> ownerRepository = unity.Resolve<CrudRepository<owner>>();
            CrudRepository<sku_rule> skuruleRepository = unity.Resolve<CrudRepository<sku_rule>>();
            CrudRepository<qc_rule_detail> qcruleRepository = unity.Resolve<CrudRepository<qc_rule_detail>>();
            CrudRepository<receipt_detail> receiptdetailRepository = unity.Resolve<CrudRepository<receipt_detail>>();
            CrudRepository<qc_detail_history> qcdetailhistoryRepository = unity.Resolve<CrudRepository<qc_detail_history>>();
            CrudRepository<receipt_process> receiptprocessRepository = unity.Resolve<CrudRepository<receipt_process>>();
            InboundCommonMethod inboundCommonMethod = unity.Resolve<InboundCommonMethod>();
            InboundFunction iFunction = unity.Resolve<InboundFunction>();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();

            var context = UserContext.GetUserSessionID();
            var loginUserInfo = UserContext.GetLoginUser();
            // This lookup sits outside the try, so an exception here goes to the caller instead of
            // into the result string.
            qcheadermodel = qcRepository.GetByID(id);

            try
            {
                //检查是否锁定
                CheckPrecQcLock(id, unity);
                var userID = string.Empty;

                // The line id arrives as a string and is converted to decimal for the composite
                // key lookup. A value that cannot be converted throws and is caught below.
                qcdetailmodel = qcdetailRepository.GetByID(id, Convert.ToDecimal(lineid));
                var recemodel = receiptdetailRepository.Get(d => d.RECEIPT_ID == qcdetailmodel.RECEIPT_ID &&
                                d.LINE_ID == qcdetailmodel.RECEIPT_LINE_ID, false);
                // The early returns below leave the method before UpdateQcStatus runs, so the QC
                // status is not recalculated in these cases.
                if (recemodel == null)
                {
                    return string.Format("{0}-{1}," + C.R("入库单信息不存在"), qcdetailmodel.RECEIPT_ID, qcdetailmodel.RECEIPT_LINE_ID);
                }
                // A receipt status code of 40 or more blocks QC on this line.
                if (recemodel.RECEIPT_STATUS_SC >= 40)
                {
                    return string.Format("{0}-{1}," + C.R("入库单已经收货完成不能进行质检"), id, lineid);
                }

                if (qcdetailmodel.QC_STATUS_SC == QcStatus.Complete)
                {
                    return string.Format("{0}-{1}," + C.R("InboundInfoService_000263"), id, lineid);
                }

                //检查sku是否冻结
                CheckSkuStatesEnabel(new List<string>() { qcdetailmodel.SKU_ID }, qcdetailmodel.OWNER_ID);

                //质检通过
                if (Convert.ToDecimal(mjqty) > 0)
                {
                    var qcdetailhistorymodel = qcdetailhistoryRepository.Get(d => d.QC_ID == qcdetailmodel.QC_ID &&
                        d.QC_LINE_ID == qcdetailmodel.LINE_ID, false);

                    // If this QC line already has a history row, only UDF1 and the remark are
                    // rewritten and committed.
                    if (qcdetailhistorymodel != null)
                    {
                        qcdetailhistorymodel.UDF1 = mjqty;
                        qcdetailhistorymodel.REMARK = remark;
                        qcdetailmodel.QC_STATUS_SC = QcStatus.Processing;
                        qcdetailhistoryRepository.Update(qcdetailhistorymodel);
                        unitOfWork.Commit();
                    }
                    else
                    {
                        //添加合格的质检历史
                        qchmodel = new qc_detail_history();
                        // The new row is mapped from the QC detail. Each TO_ field is copied from
                        // its source field, so the history records no move of location, lot, LPN
                        // or case.
                        qchmodel = WmsAutoMapper.Mapper.Map<qc_detail, qc_detail_history>(qcdetailmodel);
                        qchmodel.GUID = Guid.NewGuid().ToString("N");
                        qchmodel.STATUS_SC = QcStatus.Processing;
                        qchmodel.TO_CASE_ID = qchmodel.CASE_ID;
                        qchmodel.TO_KEY_LOT = qchmodel.KEY_LOT;
                        qchmodel.TO_LOC = qchmodel.LOC;
                        qchmodel.TO_LOT = qchmodel.LOT;
                        qchmodel.TO_LPN_ID = qchmodel.LPN_ID;
                        qchmodel.IS_SKIP_QC = "N";
                        qchmodel.QC_BY = loginUserInfo.UserID;
                        qchmodel.QC_DATE = DateTime.Now;
                        qchmodel.QC_RESULT_SC = "OK";
                        qchmodel.UDF1 = mjqty;
                        qchmodel.REMARK = remark;
                        qchmodel.EXTERNAL_RECEIPT_ID = qcheadermodel.EXTERNAL_RECEIPT_ID;
                        qchmodel.QC_HISTORY_FROM = "10";
                        qchmodel.QC_QTY = qcdetailmodel.QC_QTY;


                        CommonMethod.ConvertNULL(qchmodel, true);

                        this.AutoFillModelData(qchmodel);

                        // ConvertNULL, AutoFillModelData and CheckQty all run before the insert,
                        // so the quantity check sees the row with its filled values.
                        CommonMethod.CheckQty(qchmodel);

                        qcdetailhistoryRepository.Insert(qchmodel);

                        //更新QC详细信息

                        qcdetailmodel.GOOD_QTY += qchmodel.QC_QTY;


                    }
                    // GOOD_QTY is set to QC_QTY here whichever branch ran, so it ends up equal to
                    // QC_QTY.
                    qcdetailmodel.QCD_QTY = qcdetailmodel.QC_QTY;
                    qcdetailmodel.GOOD_QTY = qcdetailmodel.QC_QTY;

                    // The part that was not inspected counts as skipped. For example, EXPECTED_QTY
                    // 100 with QC_QTY 30 gives 70 for QCD_SKIP_QTY, QC_SKIP_QTY and GOOD_SKIP_QTY.
                    qcdetailmodel.QCD_SKIP_QTY = qcdetailmodel.EXPECTED_QTY - qcdetailmodel.QC_QTY;
                    qcdetailmodel.QC_SKIP_QTY = qcdetailmodel.QCD_SKIP_QTY;
                    qcdetailmodel.GOOD_SKIP_QTY = qcdetailmodel.QCD_SKIP_QTY;


                    qcdetailmodel.QC_STATUS_SC = QcStatus.Processing;

                    // This commit saves the inserted history row and the detail quantities
                    // together. In the update branch it is the second commit.
                    unitOfWork.Commit();


                }



            }
            catch (Exception ex)
            {
                // The error message goes into the returned string and does not propagate, so
                // execution continues to the status recalculation.
                result += ex.Message;
            }



            // This runs after either a successful save or a caught error, and its returned text is
            // appended to the result.
            result += iFunction.UpdateQcStatus(id, null, false, true);
            return result;

        }


        public void SetQcHistorySaveProcess(IRequestProcessor<qc_detail_history> qcHistorySaveAdditionalProcess)
        {
            this.qcHistorySaveAdditionalProcess = qcHistorySaveAdditionalProcess;
        }

        /// <summary>
        /// The stored processor is invoked after each successfully saved line in SaveQcConfirmInfo.
        /// Setting null turns that step off.
        /// </summary>
        public void SetQcConfirmAdditionalProcess(IRequestProcessor<qc_detail_history> qcConfirmAdditionalProcess)
        {
            this.qcConfirmAdditionalProcess = qcConfirmAdditionalProcess;
        }
    }
}
