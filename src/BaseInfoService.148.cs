/*
 * Routes sync-status updates for warehouse documents, chosen by a type code, to the inbound,
 * outbound or inventory function, and starts the inventory-history job. Each public method builds
 * a per-warehouse Unity container from the config DTO. That container supplies both the unit of
 * work and the function object, so they work on the same data context. Each matched branch runs
 * the function and the unit-of-work commit inside one explicit database transaction, and unmatched
 * type codes do nothing.
 */
using System;




using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using Quantum.Framework;
using Quantum.Framework.CustomException;
using SCM.WMS7.Service.Inbound;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Inv;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Stoc;

using Microsoft.EntityFrameworkCore;

using SCM.WMS7.Service.Common.CommonService;

using SCM.WMS7.Service.Rcv;

using Quantum.FrameWorkCore.Log;
using Dapper;
using SCM.WMS7.Service.Rsv;


namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IBaseInfoService, IInternalBaseInfoService
    {

        /// <summary>
        /// IN, PUTAWAY_TASK and RECEIVING go to inbound, OT goes to outbound, and TRANSFER,
        /// OTRANSFER, MOVE and ADJ go to inventory. The codes are disjoint, so at most one branch
        /// runs. Comparison is case-sensitive, so "in" matches nothing and the call returns without
        /// effect.
        /// </summary>
        public void UpdateSyncStatus(WHConfigQueryDTO WhConfigDto, string type, string id, string lineids, bool isMain = true, bool isUpdateMain = false)
        {
            var unityContainer = UnityTool.GetUnityContainer(ref WhConfigDto);
            var unitOfWork = unityContainer.Resolve<UnitOfWork<scmwmsContext>>();
            // Turns off EF Core's automatic DetectChanges for the shared context, so SaveChanges
            // no longer scans tracked entities for edits on its own.
            unitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            if (type == "IN" || type == "PUTAWAY_TASK" || type == "RECEIVING") //入库
            {

                var inbound = unityContainer.Resolve<InboundFunction>();
                // unitOfWork.Commit runs inside this transaction, so its writes persist only once
                // trans.Commit succeeds. Any exception in the function or either commit rolls
                // everything back and is rethrown to the caller.
                var trans = unitOfWork.DataContext.Database.BeginTransaction();
                try
                {
                    inbound.UpdateSyncStatus(unityContainer, type, id, lineids, isMain, isUpdateMain);

                    unitOfWork.Commit(true);
                    trans.Commit();

                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    throw ex;
                 

                }
                finally
                {
                    // Runs on both success and failure, releasing the transaction before the next
                    // branch check.
                    trans.Dispose();
                }
            }

            if (type == "OT")//出库
            {
                var outbound = unityContainer.Resolve<OutboundFunction>();

                var trans = unitOfWork.DataContext.Database.BeginTransaction();
                try
                {
                    // The outbound call takes no type argument, since OT is its only code.
                    outbound.UpdateSyncStatus(unityContainer, id, lineids, isMain, isUpdateMain);
                    unitOfWork.Commit(true);
                    trans.Commit();

                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    throw ex;
                  
                }
                finally
                {
                    trans.Dispose();
                }
            }

            if (type == "TRANSFER" || type == "OTRANSFER" || type == "MOVE"|| type == "ADJ")//库存
            {
                var inv = unityContainer.Resolve<InvFunction>();

                var trans = unitOfWork.DataContext.Database.BeginTransaction();
                try
                {
                    // The inventory path passes only type and id, so lineids, isMain and
                    // isUpdateMain have no effect for these codes.
                    inv.UpdateSyncStatus(unityContainer, type, id);
                    unitOfWork.Commit(true);
                    trans.Commit();

                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    throw ex;
               
                }
                finally
                {
                    trans.Dispose();
                }
            }
        }
        /// <summary>
        /// Uses the same per-branch transaction pattern as UpdateSyncStatus and also forwards
        /// status. Only IN and OT are handled, so PUTAWAY_TASK, RECEIVING and the inventory codes
        /// fall through with no effect.
        /// </summary>
        public void UpdateSyncOrderStatus(WHConfigQueryDTO WhConfigDto, string type, string id, string lineids, string status, bool isMain = true, bool isUpdateMain = false)
        {
            var unityContainer = UnityTool.GetUnityContainer(ref WhConfigDto);
            var unitOfWork = unityContainer.Resolve<UnitOfWork<scmwmsContext>>();
            unitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            if (type == "IN") //入库
            {

                var inbound = unityContainer.Resolve<InboundFunction>();
                var trans = unitOfWork.DataContext.Database.BeginTransaction();
                try
                {
                    inbound.UpdateSyncOrderStatus(unityContainer, type, id, lineids,status, isMain, isUpdateMain);
                    unitOfWork.Commit(true);
                    trans.Commit();

                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    throw ex;
                }
                finally
                {
                    trans.Dispose();
                }
            }

            if (type == "OT")//出库
            {
                var outbound = unityContainer.Resolve<OutboundFunction>();

                var trans = unitOfWork.DataContext.Database.BeginTransaction();
                try
                {
                    outbound.UpdateSyncOrderStatus(unityContainer, id, lineids, status, isMain, isUpdateMain);
                    unitOfWork.Commit(true);
                    trans.Commit();

                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    throw ex;
                }
                finally
                {
                    trans.Dispose();
                }
            }
        }

        /// <summary>
        /// 自动添加库存历史数据
        /// </summary>
        public string AutoExecInsetInvHis(WHConfigQueryDTO wh ,string isExcuteCurrentDay="N")
        {
          
            // The start and end log lines bracket the job. If the service throws, the end line is
            // never written and the exception propagates.
            LogEx.LogInfo("开始" );

            var unityContainer = UnityTool.GetUnityContainer(ref wh);
            var service = unityContainer.Resolve<InvService>();
            // The current local time is the reference date, and isExcuteCurrentDay, which defaults
            // to "N", is passed through unchanged.
            service.AutoExecInsetInvHis(System.DateTime.Now, isExcuteCurrentDay);

            LogEx.LogInfo("结束" );



            // The method always returns an empty string, so failures surface only as exceptions.
            return string.Empty;


        }



    }
}
