/*
 * Deletes custom step settings of two kinds, the RP kind and the inventory kind, from a
 * comma-separated list of GUIDs, one GUID at a time. For each GUID, the custom record and its
 * matching step-list row are deleted and committed. The parent setting's operation-flow text is
 * then rebuilt from the remaining step-list rows and committed in a second unit of work. Every
 * GUID gets its own success or failure result, so one failure does not stop the others.
 */
using AutoMapper;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Service.CommonServices;
using Quantum.FrameWorkCore.BaseClass.Service.CommonServices.InterFaceProtocol;
using Quantum.FrameWorkCore.BaseClass.Service.CommonServices.InterFaceProtocol.OrderInterfaceProtocol;
using Quantum.FrameWorkCore.BaseClass.Service.CommonServices.InterFaceProtocol.WMSModuleInterface;
using Quantum.FrameWorkCore.BaseClass.Service.CommonServices.RFMenuModel;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Configuration;
using Quantum.FrameWorkCore.DataAccess.DataCollect.Classes;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Environment.IO;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Mapping;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.Model.Models;
using SCM.WMS7.ProcessScript.Receipt;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.SET.BaseInfo;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using System.Security;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 业务操作备份
		/// <summary>
        /// 批量删除配置
        /// </summary>
        /// <param name="guids"></param>
        /// <returns></returns>
		public List<SyncResult> DeleteRpSettingUdf(string guids)
        {
            // Empty entries are dropped, so "a,,b," yields two GUIDs and an empty string yields no
            // results. A null argument throws here, before the loop and its per-GUID error
            // handling.
            var gList = guids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            var results = new List<SyncResult>();
            foreach (var g in gList)
            {
                try
                {
                    // A container and unit of work are resolved per GUID, so each GUID's changes
                    // are committed on their own.
                    var unity = UnityTool.GetUnityContainer();
                    var rpsettingudfRepo = unity.Resolve<CrudRepository<owner_rp_setting_udf>>();
                    var rpsettingctrRepo = unity.Resolve<CrudRepository<owner_rp_setting_list>>();
                    var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
                    var udfModel = rpsettingudfRepo.GetByID(g);
                    if (udfModel != null)
                    {
                        // The RP setting is checked before anything is deleted; a non-empty answer
                        // aborts only this GUID, and the returned text becomes part of its failure
                        // message.
                        var hasContainer = CheckOwnereFlowDelete("RP", new List<string> { udfModel.ORPS_GUID });
                        if (!string.IsNullOrEmpty(hasContainer))
                        {
                            throw new Exception(hasContainer + C.R(" TradePartner_000011"));
                        }
                        // The step-list row is matched by parent GUID and by the enum step
                        // converted to a string, compared with the custom record's step code. Only
                        // the first match is deleted, and a missing row is skipped.
                        var rpctrModel = rpsettingctrRepo.GetByQuery(q => q.ORPS_GUID == udfModel.ORPS_GUID && q.EXECUTE_STEP_SC.ToString() == udfModel.EXECUTE_STEP_CODE).FirstOrDefault();
                        if (rpctrModel != null)
                        {
                            rpsettingctrRepo.Delete(rpctrModel);
                        }
                        rpsettingudfRepo.Delete(udfModel);
                    }
                    // The deletion is committed before the flow is rebuilt, so the rebuild reads
                    // the step list after the deletion has been committed.
                    uow.Commit();
                    var unity1 = UnityTool.GetUnityContainer();
                    var rpsettingctrRepo1 = unity1.Resolve<CrudRepository<owner_rp_setting_list>>();
                    var rpsettingRepo = unity1.Resolve<CrudRepository<owner_rp_setting>>();
                    var uow1 = unity1.Resolve<UnitOfWork<scmwmsContext>>();
                    // A second container and unit of work carry the flow update. If it fails, the
                    // deletion above stays committed but the GUID is still reported as a failure.
                    var rpsettingModel = rpsettingRepo.GetByID(udfModel.ORPS_GUID);
                    if (rpsettingModel != null)
                    {
                        // New, Closed and Cancelled steps are left out, and the rest are ordered
                        // by SEQ_NO, so the flow lists only the working steps in their run order.
                        var rpctrlist = rpsettingctrRepo1.GetByQuery(q => q.ORPS_GUID == udfModel.ORPS_GUID && q.EXECUTE_STEP_SC != ReceiptStep.New && q.EXECUTE_STEP_SC != CommonStatus.Closed && q.EXECUTE_STEP_SC != CommonStatus.Cancelled).OrderBy(o => o.SEQ_NO).ToList();
                        // Step descriptions are joined with "-->". For example, remaining steps A,
                        // B and C with SEQ_NO 1, 2 and 3 give "A-->B-->C", and no remaining steps
                        // give an empty string.
                        rpsettingModel.RECEIPT_OPERATION_FLOW = string.Join("-->", rpctrlist.Select(s => s.EXECUTE_STEP_DESCR).ToArray());
                        rpsettingRepo.Update(rpsettingModel);
                    }
                    uow1.Commit();
                    results.Add(new SyncResult { IS_OK = "Y", ERROR_MSG = C.R("TradePartner_000012") });
                }
                catch (Exception ex)
                {
                    // Any exception for this GUID becomes an "N" result with the exception message
                    // formatted into the text, and the loop continues with the next GUID.
                    results.Add(new SyncResult { IS_OK = "N", ERROR_MSG = string.Format(C.R("TradePartner_000013"), ex.Message) });
                }
            }
            // Results follow the input order, with one entry per non-empty GUID.
            return results;
        }
		
                #region 修改
                #endregion
                #region 新增
                #endregion
            #region 更新流程描述
            #endregion
		
		/// <summary>
        /// 批量删除配置
        /// </summary>
        /// <param name="guids"></param>
        /// <returns></returns>
        public List<SyncResult> DeleteInvSettingUdf(string guids)
        {
            // Empty entries are dropped, as in the RP deletion above.
            var gList = guids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            var results = new List<SyncResult>();
            foreach (var g in gList)
            {
                try
                {
                    var unity = UnityTool.GetUnityContainer();
                    var invudfRepo = unity.Resolve<CrudRepository<owner_inv_setting_udf>>();
                    var invlistRepo = unity.Resolve<CrudRepository<owner_inv_setting_list>>();
                    var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
                    var udfModel = invudfRepo.GetByID(g);
                    if (udfModel != null)
                    {
                        // The inventory deletion has no pre-delete check, so the only thing that
                        // turns a GUID into a failure is an exception. The step-list row is
                        // matched by parent GUID and step-code string, and only the first match is
                        // deleted.
                        var invlistModel = invlistRepo.GetByQuery(q => q.INV_PS_GUID == udfModel.INV_PS_GUID && q.EXECUTE_STEP_SC.ToString() == udfModel.EXECUTE_STEP_CODE).FirstOrDefault();
                        if (invlistModel != null)
                        {
                            invlistRepo.Delete(invlistModel);
                        }
                        invudfRepo.Delete(udfModel);
                    }
                    // Committing first means the flow rebuilt below reads the inventory step list
                    // after the deletion has been committed.
                    uow.Commit();
                    var unity1 = UnityTool.GetUnityContainer();
                    var invlistRepo1 = unity1.Resolve<CrudRepository<owner_inv_setting_list>>();
                    var invRepo1 = unity1.Resolve<CrudRepository<owner_inv_setting>>();
                    var uow1 = unity1.Resolve<UnitOfWork<scmwmsContext>>();
                    var invModel = invRepo1.GetByID(udfModel.INV_PS_GUID);
                    if (invModel != null)
                    {
                        // This filter excludes CommonStatus.New, while the RP rebuild above
                        // excludes ReceiptStep.New. The remaining rows are ordered by SEQ_NO
                        // before their descriptions are joined with "-->".
                        var invlist = invlistRepo1.GetByQuery(q => q.INV_PS_GUID == udfModel.INV_PS_GUID && q.EXECUTE_STEP_SC != CommonStatus.New && q.EXECUTE_STEP_SC != CommonStatus.Cancelled && q.EXECUTE_STEP_SC != CommonStatus.Closed).OrderBy(o => o.SEQ_NO).ToList();
                        invModel.INV_OPERATION_FLOW = string.Join("-->", invlist.Select(s => s.EXECUTE_STEP_DESCR).ToArray());
                        invRepo1.Update(invModel);
                    }
                    uow1.Commit();
                    results.Add(new SyncResult { IS_OK = "Y", ERROR_MSG = C.R("TradePartner_000012") });
                }
                catch (Exception ex)
                {
                    // A failure in either commit is reported as "N" for this GUID only. A failure
                    // in the second commit leaves the first commit's deletion in place.
                    results.Add(new SyncResult { IS_OK = "N", ERROR_MSG = string.Format(C.R("TradePartner_000013"), ex.Message) });
                }
            }
            return results;
        }
        #endregion
    }
}
