/*
 * Confirms and cancels inter-warehouse transfer-out steps, reporting each outcome as a SyncResult
 * with IS_OK "Y" or "N" and the exception message instead of throwing. OtransferSaveConfirm
 * handles every pick detail in its own child container scope, unit of work and database
 * transaction, so a failing line rolls back only its own changes. The two cancel methods share the
 * class-level pubunity container: they load the OTransferStatus system codes, call SetData with
 * the transfer id and a status, then run the cancel operation, and write an operation log only
 * when no result is "N". If a rollback fails in those methods, it is logged at debug level and the
 * original error is still reported.
 */
using AutoMapper.Configuration.Conventions;
using Quantum.ExceptionRule;
using Quantum.Framework.Configuration.Extensions;
using Quantum.Framework.Core.StandardLib.Converter;
using Quantum.Framework.Mapper;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.DTO;
using Quantum.Framework.Mapper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Serializer.Json;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using SCM.Contract.ConvertValue.IService;
using SCM.Contract.Mobile;
using SCM.Contract.Mobile.DTO;
using SCM.RoleManage.DTO;
using SCM.RoleManage.IService;
using SCM.RoleManage.Module.Manager.org;
using SCM.WMS7.DTO.Inv;
using SCM.WMS7.DTO.InvInfo;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.SendMail;
using Microsoft.EntityFrameworkCore.Storage;
using SCM.WMS7.DTO.Other;
using Quantum.Extensions;
using SCM.WMS7.DTO.Enum;
using ExchangeWebClient.Entity;
using Newtonsoft.Json;
using System.Net.Http;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Validators;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 主要控制出货操作，订单取消，操作的通知以及警告，其他模块的控制
    /// </summary>
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 仓库间调拨出库确认
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public List<SyncResult> OtransferSaveConfirm(object obj, WHConfigQueryDTO wh = null)
        {
            // Gets one entry per processed detail, in input order.
            var syncResults = new List<SyncResult>();

            // If obj is not a List<inv_otransfer_opick_detail>, this cast yields null and the
            // foreach below throws before any result is built.
            var datas = obj as List<inv_otransfer_opick_detail>;

            //获取当前登录用户
            var user = UserContext.GetLoginUser();

            // Each detail gets a fresh scope, so no unit of work or transaction is shared between
            // lines.
            foreach (var item in datas){
                // wh is passed by ref, so this call can change the value later passed to
                // ExecuteOtransferConfirm and to the next iteration.
                using (Quantum.Framework.IWorkContextScope scope = UnityTool.GetCreateChildContainer(ref wh))
                {
                    IWmsWorkContext unity = scope.WorkContext as IWmsWorkContext;
                    InvFunction invFunction = unity.Resolve<SCM.WMS7.Service.Inv.InvFunction>();

                    var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
                    // The transaction is opened on the same context the unit of work writes
                    // through, so the confirm logic runs inside it.
                    IDbContextTransaction transaction = unitOfWork.DataContext.Database.BeginTransaction();
                    try
                    {
                        //调拨出库逻辑处理
                        invFunction.ExecuteOtransferConfirm(unity, unitOfWork, item, user.UserID, wh);
                        // Pending unit-of-work changes are committed first, while the transaction
                        // is still open; transaction.Commit then makes them final.
                        unitOfWork.Commit(true);
                        transaction.Commit();

                        syncResults.Add(new SyncResult
                        {
                            WH_ID = item.WH_ID,
                            DATA_ID = item.OTRANSFER_ID,
                            DATA_LINE_ID = item.LINE_ID.ToString(),
                            IS_OK = "Y",
                            ERROR_MSG = "",
                        });
                    }
                    catch (Exception ex)
                    {
                        // Only this detail's work is undone and the loop moves on to the next
                        // item. A rollback exception is not caught here, so it would leave the
                        // method and skip the remaining details.
                        transaction.Rollback();
                        syncResults.Add(new SyncResult
                        {
                            WH_ID = item.WH_ID,
                            DATA_ID = item.OTRANSFER_ID,
                            DATA_LINE_ID = item.LINE_ID.ToString(),
                            IS_OK = "N",
                            ERROR_MSG = ex.Message,
                        });
                    }
                    finally
                    {
                        // Disposal runs on both paths, after the commit or the rollback.
                        transaction.Dispose();
                    }
                }
            }

            return syncResults;
        }

        /// <summary>
        /// 调拨出库取消确认
        /// </summary>
        /// <param name="otransferid"></param>
        /// <returns></returns>
        public List<SyncResult> OtransferCancelConfirm(string otransferid)
        {
            // Holds exactly one entry: either the "Y" added after commit or the "N" added in
            // catch.
            var syncResults = new List<SyncResult>();

            var invOtransferService = pubunity.Resolve<IIInvOtransferService>();
            var unitOfWork = pubunity.Resolve<UnitOfWork<scmwmsContext>>();
            var invFunction = pubunity.Resolve<InvFunction>();
            var invMet = pubunity.Resolve<InvCommonMethod>();
            IDbContextTransaction transaction = unitOfWork.DataContext.Database.BeginTransaction();
            CommonMethod.GetSysCodeDictonary("OTransferStatus", pubunity);
            try
            {
                // CancelConfirm takes no arguments, so it works on the transfer id and the
                // Confirmed status set here; SetData must come first.
                invOtransferService.SetData(otransferid, InvOtransferStatus.Confirmed);
                invOtransferService.CancelConfirm();

                // Unlike OtransferSaveConfirm, no unitOfWork.Commit is called before the
                // transaction commits.
                transaction.Commit();

                syncResults.Add(new SyncResult
                {
                    DATA_ID = otransferid,
                    IS_OK = "Y",
                    ERROR_MSG = "",
                });
            }
            catch (Exception ex)
            {
                // Rollback and Reset are wrapped separately so that their failure is only logged,
                // and the SyncResult still carries the original ex.Message.
                try {
                    transaction.Rollback();
                    unitOfWork.Reset();
                } catch (Exception totry) {
                    LogEx.LogDebug(totry.Message);
                }
                syncResults.Add(new SyncResult
                {
                    DATA_ID = otransferid,
                    IS_OK = "N",
                    ERROR_MSG = ex.Message,
                });
            }
            finally 
            {
                // Disposes the transaction whether it was committed or rolled back.
                transaction.Dispose();
            }

            // For this method a "N" result can only come from the catch block, so the operation
            // log is written only when the cancel succeeded.
            if (syncResults.FirstOrDefault(f => f.IS_OK == "N") == null)
            {
                // The shared pubunity field is replaced before logging, so later calls on this
                // service resolve from this container.
                pubunity = UnityTool.GetUnityContainer();
                _operationLogProcessor.Log(new OperationInfo
                {
                    BussnessId = otransferid,
                    OperationModule = OperationModule.OTRANSFER,
                    Operation = Operation.CancelConfirm,
                });
            }
            return syncResults;
        }

        /// <summary>
        /// 调拨取消复核
        /// </summary>
        /// <param name="otransferid"></param>
        /// <returns></returns>
        public List<SyncResult> CancelCostCheck(string otransferid)
        {
            // Can hold two entries: see the note at the commit below.
            var syncResults = new List<SyncResult>();

            var invOtransferService = pubunity.Resolve<IIInvOtransferService>();
            var unitOfWork = pubunity.Resolve<UnitOfWork<scmwmsContext>>();
            var invFunction = pubunity.Resolve<InvFunction>();
            var invMet = pubunity.Resolve<InvCommonMethod>();
            IDbContextTransaction transaction = unitOfWork.DataContext.Database.BeginTransaction();
            CommonMethod.GetSysCodeDictonary("OTransferStatus", pubunity);

            try
            {
                // Sets the CostCheck status that CancelCostCheck works from; the call order
                // mirrors OtransferCancelConfirm.
                invOtransferService.SetData(otransferid, InvOtransferStatus.CostCheck);
                // The returned result is added as it stands. The transaction still commits when
                // its IS_OK is "N", but then no operation log is written below.
                syncResults.Add(invOtransferService.CancelCostCheck());

                // The result was added before this commit. If Commit throws, catch adds a second
                // "N" entry, so the list then holds two results for one transfer.
                transaction.Commit();
            }
            catch (Exception ex)
            {
                try
                {
                    transaction.Rollback();
                    // Reset on the shared unit of work follows the rollback, and a failure in
                    // either one is only logged at debug level.
                    unitOfWork.Reset();
                }
                catch (Exception totry)
                {
                    LogEx.LogDebug(totry.Message);
                }
                syncResults.Add(new SyncResult
                {
                    DATA_ID = otransferid,
                    IS_OK = "N",
                    ERROR_MSG = ex.Message,
                });
            }
            finally
            {
                transaction.Dispose();
            }

            // Only when no result is "N", neither returned by CancelCostCheck nor built in catch,
            // is one log entry written for this transfer.
            if (syncResults.FirstOrDefault(f => f.IS_OK == "N") == null)
            {
                // pubunity is reset to the container from GetUnityContainer, the same way as in
                // OtransferCancelConfirm.
                pubunity = UnityTool.GetUnityContainer();
                _operationLogProcessor.Log(new OperationInfo
                {
                    BussnessId = otransferid,
                    OperationModule = OperationModule.OTRANSFER,
                    Operation = Operation.CancelCostCheck,
                });
            }
            // Callers should check every entry for "N", not just the first one.
            return syncResults;
        }
    }
}
