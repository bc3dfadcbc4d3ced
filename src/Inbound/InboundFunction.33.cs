/*
 * Cancels and confirms putaway task lines, and keeps putaway details and inventory in step inside
 * database transactions. There are two kinds of entry point. The batch ones, CancelPutaway and
 * ExecutePutawayListConfirm, put the whole list in one transaction, so it all succeeds or all
 * rolls back. The per-line ones, the list overload of CancelPutawayLines and
 * ExecutePutawayLineConfirm, give each line its own transaction and return one SyncResult per
 * line. Cancellation goes through the worker CancelPutawayLines overload, which lowers the detail
 * quantity, posts a negative inventory movement and deletes the task row. Confirmation ends in
 * Decorator, which builds inventory transfers for the receipt.
 */
using SCM.WMS7.DTO;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Applications;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Contract.Common;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.TaskData;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;


namespace SCM.WMS7.Service.Inbound
{
    /// <summary>
    /// 库存变动功能实现类
    /// </summary>
    public partial class InboundFunction : BaseService
    {
        #region 上架


        #endregion

        #region 取消上架
        /// <summary>
        /// 取消上架
        /// </summary>
        /// <param name="ptdmodellist">上架集合</param>
        /// <returns></returns>
        public string CancelPutaway(List<putaway_task_detail> ptdmodellist)
        {
            // An empty string means success; on failure it holds the exception message, and
            // nothing is thrown to the caller.
            string isok = string.Empty;

            IWmsWorkContext unity = UnityTool.GetUnityContainer();
            var taskControlService = unity.Resolve<TaskControlService>();

            UnitOfWork<scmwmsContext> _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();

            UnitOfWorkWrap<scmwmsContext> uowwrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();

            // One transaction covers every line, so a failure on any line rolls back all of them.
            IDbContextTransaction dbtrans = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                // Task data for the whole list is cancelled before the per-line status checks run;
                // if a check then throws, the rollback undoes this call as well.
                taskControlService.CancelTaskData(ptdmodellist.ToArray(), false, true);

                foreach (putaway_task_detail ptdmodel in ptdmodellist)
                {
                    // A completed or closed task line cannot be cancelled, and throwing here
                    // aborts the entire batch.
                    if (ptdmodel.PT_STATUS_SC == PutawayStatus.Complete || ptdmodel.PT_STATUS_SC == PutawayStatus.Closed)
                    {
                        throw new BusinessException(C.R("Inbound_000014"));
                    }
                    CancelPutawayLines(unity, _unitofWork, ptdmodel);

                }

                // The inventory change message is sent once for the batch, with the distinct SKU
                // IDs and every task line, before the commits.
                CommonMethod.SendInvChangeMessage(ptdmodellist.Select(d => d.SKU_ID).Distinct().ToList(), "PutawayCancel", ptdmodellist.Select(d => (object)d).ToList());

                uowwrap.Commit(); dbtrans.Commit();

            }
            catch (Exception e)
            {
                // Reset drops pending changes from the unit of work before the database rollback,
                // so stale tracked entities are not saved later.
                _unitofWork.Reset();
                //数据被改变
                dbtrans.Rollback();

                isok += e.Message;
            }
            finally
            {
                dbtrans.Dispose();
            }

            return isok;
        }

        /// <summary>
        /// 部分取消上架
        /// </summary>
        /// <param name="ptdmodellist"></param>
        /// <returns></returns>
        public List<SyncResult> CancelPutawayLines(List<putaway_task_detail> ptdmodellist)
        {
            // Results are added in input order with empty IDs, so a caller can match them to lines
            // only by position.
            List<SyncResult> syncResults = new List<SyncResult>();
            foreach (putaway_task_detail ptdmodel in ptdmodellist)
            {
                IWmsWorkContext unity = UnityTool.GetUnityContainer();

                UnitOfWork<scmwmsContext> _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
                UnitOfWorkWrap<scmwmsContext> uowwrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                var taskControlService = unity.Resolve<TaskControlService>();
                IDbContextTransaction dbtrans = null;
                // The method opens its own transaction only when none is active. Inside an outer
                // transaction it neither commits nor rolls back, and leaves that to the owner.
                if (_unitofWork.DataContext.Database.CurrentTransaction == null)
                {
                    dbtrans = _unitofWork.DataContext.Database.BeginTransaction();
                }
                try
                {
                    // Unlike the batch version, the status is checked here before the task data is
                    // cancelled.
                    if (ptdmodel.PT_STATUS_SC == PutawayStatus.Complete || ptdmodel.PT_STATUS_SC == PutawayStatus.Closed)
                    {
                        throw new BusinessException(C.R("Inbound_000014"));
                    }

                    taskControlService.CancelTaskData(ptdmodel);

                    CancelPutawayLines(unity, _unitofWork, ptdmodel);

                    uowwrap.Commit();
                    if (dbtrans != null)
                    {
                        dbtrans.Commit();
                    }

                    syncResults.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = "",
                        DATA_LINE_ID = "",
                        IS_OK = "Y",
                        ERROR_MSG = ""
                    });

                }
                catch (Exception e)
                {
                    // A failed line is recorded and the loop goes on; lines that already committed
                    // stay committed.
                    _unitofWork.Reset();
                    if (dbtrans != null)
                    {
                        dbtrans.Rollback();
                    }
                    syncResults.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = "",
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = e.Message
                    });
                }
                finally
                {
                    if (dbtrans != null)
                    {
                        dbtrans.Dispose();
                    }
                }
            }
            return syncResults;
        }

        /// <summary>
        /// 部分取消上架
        /// </summary>
        /// <param name="putawaydetailmodel"></param>
        /// <param name="ptdmodel"></param>
        /// <param name="_unitofWork"></param>
        public void CancelPutawayLines(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork,
            putaway_task_detail ptdmodel, putaway_detail putawaydetailmodel = null)
        {
            // This worker only stages changes. The caller owns the transaction and the save.
            CrudRepository<putaway_detail> _repository = unity.Resolve<CrudRepository<putaway_detail>>();
            CrudRepository<putaway_task_detail> _ptdrepository = unity.Resolve<CrudRepository<putaway_task_detail>>();
            var invTransRecord = unity.Resolve<InvTransRecord>();
            if (putawaydetailmodel == null)
            {
                // The detail is looked up by receipt ID and task line number when the caller does
                // not pass one.
                putawaydetailmodel = _repository.GetByID(ptdmodel.RECEIPT_ID, ptdmodel.PT_LINE_ID);
            }

            // The parent detail's status is checked as well as the task line's.
            if (putawaydetailmodel.PT_STATUS_SC == PutawayStatus.Complete || putawaydetailmodel.PT_STATUS_SC == PutawayStatus.Closed)
            {
                throw new BusinessException(C.R("Inbound_000014"));
            }

            // Worked example: detail quantity 10 and task quantity 4 give 6, so the status becomes
            // Processing. Task quantity 10 gives 0, so the status becomes New. Task quantity 12
            // gives -2, and the method throws.
            putawaydetailmodel.PUTAWAY_QTY = putawaydetailmodel.PUTAWAY_QTY - ptdmodel.PUTAWAY_QTY;
            putawaydetailmodel.TRANSACTION_ID = "";
            if (putawaydetailmodel.PUTAWAY_QTY > 0)
            {
                putawaydetailmodel.PT_STATUS_SC = ProcessStatus.Processing;
            }
            else if (putawaydetailmodel.PUTAWAY_QTY == 0)
            {
                putawaydetailmodel.PT_STATUS_SC = ProcessStatus.New;
            }
            else
            {
                throw new BusinessException(C.R("ShippingOrderStatusUpdateProcessor_Executor_000006"));
            }

            _repository.Update(putawaydetailmodel);

            //SYS-10189 开启后，取消上架需要改为写入虚拟库位。
            if (CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10189"))
            {
                string virtualLoc = GetVirtualLoc(ptdmodel.TO_LOC);
                //目标虚拟库位不为空，则认为需要写入虚拟库位。
                if (!string.IsNullOrWhiteSpace(virtualLoc))
                {
                    // TO_LOC is overwritten on the task object itself. The reversal below is then
                    // booked against the virtual location, and the caller's object keeps the new
                    // value.
                    ptdmodel.TO_LOC = virtualLoc;
                }
            }

            // The task quantity is negated so the inventory procedure reverses the putaway; for
            // example, a quantity of 4 posts -4.
            invTransRecord.ExecuteSpInventory(_unitofWork,
                ptdmodel, "putaway_task_detail", "N", InvOperationType.PutawayTask,
                -1 * CommonMethod.GetDecValue(ptdmodel.PUTAWAY_QTY));


            // The task row is deleted by GUID only after the inventory reversal has been staged.
            _ptdrepository.Delete(ptdmodel.GUID);

            return;

        }


        #endregion

        #region PDA上架确认
        /// <summary>
        /// PDA上架确认
        /// </summary>
        /// <param name="ptdlistmodel"></param>
        public void ExecutePutawayListConfirm(List<putaway_task_detail> ptdlistmodel, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            // The container is resolved with wh passed by reference. The same wh is then passed to
            // every confirm call.
            IWmsWorkContext unity = UnityTool.GetUnityContainer(ref wh);
            UnitOfWork<scmwmsContext> _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();

            // One transaction spans all lines and the decoration step. Any failure rolls
            // everything back and is rethrown as a plain Exception that keeps only the message.
            IDbContextTransaction dbtrans = _unitofWork.DataContext.Database.BeginTransaction();

            try
            {
                foreach (putaway_task_detail ptdmodel in ptdlistmodel)
                {

                    ExecutePutawayConfirm(unity, _unitofWork, ptdmodel, wh);

                }

                // Confirm changes are saved inside the open transaction, so they still roll back
                // if Decorator fails.
                _unitofWork.Commit(true);

                // With an empty list no confirm runs, but First() inside Decorator throws, which
                // leads to the rollback and rethrow below.
                Decorator(ptdlistmodel, unity);

                dbtrans.Commit();
            }
            catch (Exception e)
            {
                unity.Resolve<UnitOfWorkWrap<scmwmsContext>>().Reset();
                dbtrans.Rollback();
                throw new Exception(e.Message);
            }
            finally
            {
                dbtrans.Dispose();
            }
        }

        /// <summary>
        /// 库存 装饰 PUTAWAY UPDATE INVTRANSFER
        /// </summary>
        /// <param name="tasks">上架任务列表</param>
        /// <param name="unity">上下文</param>
        private void Decorator(List<putaway_task_detail> tasks, IWmsWorkContext unity)
        {
            var uowrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();

            var invApp = unity.Resolve<InvTransferAppService>();
            // Every task is passed under the first task's RECEIPT_ID, so the list is expected to
            // belong to a single receipt.
            invApp.CreatInvTrasferByPutawayTaskOneKeyConfirm(tasks.First().RECEIPT_ID, tasks, false);

            uowrap.ResetCommit();  // 调用装饰转移数据，释放UOW绑定锁, 下一次 save 的时候从仓储中获取 context 绑定

            uowrap.Commit();  // SAVE 
        }


        /// <summary>
        /// 上架确认
        /// </summary>
        /// <param name="ptdlistmodel"></param>
        public List<SyncResult> ExecutePutawayLineConfirm(List<putaway_task_detail> ptdlistmodel,
            SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            List<SyncResult> syncResults = new List<SyncResult>();
            // The login user and session ID are read once before the loop and handed to the
            // logging task, rather than read inside it.
            DTO_LOGIN_USER_INFO logingUser = UserContext.GetLoginUser();
            string ssId = UserContext.GetUserSessionID();
            foreach (putaway_task_detail ptdmodel in ptdlistmodel)
            {
                IWmsWorkContext unity = UnityTool.GetUnityContainer(ref wh);
                UnitOfWork<scmwmsContext> _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
                unity.Resolve<IPutawayService>();
                IDbContextTransaction dbtrans = null;
                if (_unitofWork.DataContext.Database.CurrentTransaction == null)
                {
                    // A transaction opened here uses ReadCommitted isolation and is owned by this
                    // iteration only.
                    dbtrans = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                }
                try
                {
                    ExecutePutawayConfirm(unity, _unitofWork, ptdmodel, wh);

                    // Saving happens in three steps: confirm, then the QC reverse update, then
                    // Decorator. All three sit in the same transaction when this method opened it.
                    _unitofWork.Commit(true);

                    PutawayConfirmUpdateQcReverse(unity, _unitofWork, new List<putaway_task_detail> { ptdmodel }, null, null);

                    _unitofWork.Commit(true);

                    Decorator(new List<putaway_task_detail> { ptdmodel }, unity);  // 订单装饰

                    if (dbtrans != null)
                    {
                        dbtrans.Commit();
                    }

                    //Task异步：上架确认记录日志
                    ScopedTask.Run((taskUnity) =>
                    {
                        // The event log is written only after the commit succeeds, and it does not
                        // change this line's SyncResult.
                        MessageTool.SaveEventLog("WMS", "上架确认",
                            JsonConvert.JsonSerializer(WmsAutoMapper.Mapper.Map<putaway_task_detail, PutawayTaskDetailEditDTO>(ptdmodel)),
                            logingUser, ssId, wh: wh);
                    });

                    syncResults.Add(new SyncResult()
                    {
                        WH_ID = ptdmodel.WH_ID,
                        DATA_ID = ptdmodel.RECEIPT_ID,
                        DATA_LINE_ID = ptdmodel.PT_LINE_ID.ToString(),
                        IS_OK = "Y",
                        ERROR_MSG = ""
                    });

                }
                catch (Exception e)
                {
                    // Cleanup has its own try, so a failing reset or rollback is only logged at
                    // debug level. The line's original error is still the one recorded.
                    try
                    {
                        unity.Resolve<UnitOfWorkWrap<scmwmsContext>>().Reset();

                        if (dbtrans != null)
                        {
                            dbtrans.Rollback();
                        }
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogDebug(ex.Message);
                    }
                    syncResults.Add(new SyncResult()
                    {
                        WH_ID = ptdmodel.WH_ID,
                        DATA_ID = ptdmodel.RECEIPT_ID,
                        DATA_LINE_ID = ptdmodel.PT_LINE_ID.ToString(),
                        IS_OK = "N",
                        ERROR_MSG = e.Message
                    });
                }
                finally
                {
                    if (dbtrans != null)
                    {
                        dbtrans.Dispose();
                    }
                }

            }
            // The list holds one entry per input line, in input order, each carrying its
            // warehouse, receipt and line IDs.
            return syncResults;
        }

        #endregion

        /// <summary>
        /// The location marked LpnLoc in the area of loc (loc's zone gives the area); null when there is none.
        /// </summary>
        private string GetVirtualLoc(string loc)
        {
            // The subquery finds the areas that contain the zone of @loc. The outer query returns
            // every location marked LpnLoc in any zone of those areas. There is no ORDER BY, so
            // when several match, which one comes first is not fixed.
            string sql = @"SELECT location.LOC FROM location 
JOIN area_detail
ON location.ZONE_ID = area_detail.ZONE_ID
JOIN (SELECT area_detail.AREA_ID FROM location 
JOIN area_detail
ON location.ZONE_ID = area_detail.ZONE_ID
WHERE  location.LOC = @loc) a
ON area_detail.AREA_ID = a.AREA_ID
WHERE location.LOC_USAGE_SC = 'LpnLoc'";
            // The location is passed as a parameter rather than built into the SQL text.
            // FirstOrDefault returns null when no location matches.
            return _unity.Resolve<CrudRepositoryBase>().SqlQuery(sql, new MySqlConnector.MySqlParameter("@loc", loc)).FirstOrDefault();
        }
    }
}
