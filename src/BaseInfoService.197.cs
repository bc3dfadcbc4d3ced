using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Collections.Generic;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Tools;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 功能：基础信息Service服务
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 批量质检确认
        /// </summary>
        /// <param name="qcid">质检编号</param>
        /// <param name="qcresult">质检结果</param>
        /// <param name="wh">仓别</param>
        /// <returns></returns>
        public string BatchQcConfirmAll(string qcid,string qcresult,WHConfigQueryDTO wh)
        {
            var results = new WebApiResult();
            var unity = UnityTool.GetUnityContainer(ref wh);//获取生命周期
            var _qcDetailRepository = unity.Resolve<CrudRepository<qc_detail>>();
            var inboundFunction = unity.Resolve<InboundFunction>();
            var _uowWms = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // The qcid argument is matched against QC_ID here, and lines already marked
            // Complete are skipped, so calling this again only picks up lines still open.
            var sharyinfo = _qcDetailRepository.GetByQuery(s => s.QC_ID == qcid && s.QC_STATUS_SC !=  QcStatus.Complete, true, false);
            if (!sharyinfo.Any())
            {
                throw new BusinessException("没有质检信息");
            }

            var user = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();
            var whgid = CommonMethod.GetWhGid(unity);
            var sku_idlist = sharyinfo.Select(s => s.SKU_ID).Distinct().ToList();
            // The SKU check uses the owner of the first line for every SKU, so all lines of the
            // QC order are treated as one owner.
            CheckSkuStatesEnabel(sku_idlist, sharyinfo.FirstOrDefault()?.OWNER_ID);
            // 收货暂存做上架处理
            var moveQcRules = new Dictionary<string, object[]>();
            // 数据集
            var putawayPlan = new List<qc_detail_history>();
            var results_Result = new List<SyncResult>();
            string receiptId = sharyinfo.FirstOrDefault().RECEIPT_ID;
            // From here on qcid holds the QC_ID of the first line, the same QC order as the
            // argument. The event log, the status update and the final completeness check use it.
            qcid = sharyinfo.FirstOrDefault().QC_ID;
            var transaction = _uowWms.DataContext.Database.BeginTransaction();
            try
            {
                foreach (var info in sharyinfo)
                {
                    var updateModel = CommonMethod.MapData(info, new qc_detail());
                    // "N" fails every line and any other value passes every line. For example,
                    // with expected 10 and skipped 2, a fail gives good 0 and damage 8. A pass
                    // with damage 3 already recorded gives good 5 and keeps damage 3.
                    if (qcresult == "N")
                    {
                        updateModel.GOOD_QTY = 0;
                        updateModel.DAMAGE_QTY =
                            updateModel.EXPECTED_QTY - updateModel.QC_SKIP_QTY - updateModel.GOOD_QTY;
                    }
                    else
                    {
                        // The recorded damage is kept; the rest of the line passes as good.
                        updateModel.GOOD_QTY = updateModel.EXPECTED_QTY - updateModel.QC_SKIP_QTY - updateModel.DAMAGE_QTY;
                    }
                    
                    List<qc_detail_history> moveQcPutAway = null;
                    var backQcTo = string.Empty;
                    var backPutawayTo = string.Empty;
                    if (moveQcRules.ContainsKey($"{updateModel?.QC_ID}-{updateModel?.LINE_ID}"))
                    {
                        backQcTo = moveQcRules[$"{updateModel?.QC_ID}-{updateModel?.LINE_ID}"][0].ToString();
                        backPutawayTo = moveQcRules[$"{updateModel?.QC_ID}-{updateModel?.LINE_ID}"][1].ToString();
                    }
                    //质检信息处理
                    var qcResults = inboundFunction.ExecuteQcInputAndConfirm(unity, _uowWms, updateModel, wh, backQcTo,
                        backPutawayTo,
                        ref moveQcPutAway);
                    // The first failing line throws, so the catch rolls back every line of the
                    // batch, including lines already saved.
                    if (qcResults.FirstOrDefault(f => f.IS_OK == "N") != null)
                    {
                        throw new BusinessException(qcResults?.FirstOrDefault(f => f.IS_OK == "N")?.ERROR_MSG);
                    }

                    // 收集上架信息
                    putawayPlan.AddRange(moveQcPutAway);
                    // The save happens inside the open transaction, so later lines see earlier
                    // changes, but nothing is permanent until transaction.Commit.
                    _uowWms.Commit(true);
                    // 保存eventlog日志
                   ScopedTask.Run(taskUnity =>
                    {
                        MessageTool.SaveEventLog("WMS", C.R("质检结果确认"),
                            new { qcid, whgid }.ToJson(),user, userssid,null,null,null, qcid, CommonMethod.GetWh(taskUnity), false, false);
                    });
                }

                _uowWms.Commit(true);
                transaction.Commit();
            }
            catch (Exception ex)
            {
                // 回滚  
                transaction.Rollback();
                // Only the message is kept, and the original exception type and stack are lost.
                throw new BusinessException(ex.Message??"");
            }
            
            // 更新头档资料
            inboundFunction.UpdateQcStatus(qcid, wh, false, true);
            // 收货暂存单据 自动产生质检单或上架
            if (putawayPlan != null && putawayPlan.Count > 0)
            {
                try
                {
                    // Put-away planning errors are only logged. The confirmation still reports
                    // success.
                    inboundFunction.AutoAddQcOrPutaway(receiptId, qcid, "", null, putawayPlan, "QC", wh);
                }
                catch (Exception ex)
                {
                    LogEx.LogInfo(ex.Message);
                }
            }
            
            if (results_Result?.FirstOrDefault(f => f.IS_OK == "N") != null)
            {
                results.EXEC_RESULT = "N";
                results.ERROR_MSG = results_Result?.FirstOrDefault(f => f.IS_OK == "N")?.ERROR_MSG;
                return results.ToJson();
            }
            
            results.STATUS = "N";
            // STATUS is "Y" only when no open line remains for this QC_ID, read through a freshly
            // resolved repository.
            if (unity.Resolve<CrudRepository<qc_detail>>().GetByQuery(q => q.QC_ID == qcid&&q.QC_STATUS_SC !=QcStatus.Complete, true, false).ToList().Count == 0)
            {
                results.STATUS = "Y";
            }
            results.EXEC_RESULT = "Y";
            results.ERROR_MSG = C.R("WebApiService_000067");
            return results.ToJson();
        }
    }
}
