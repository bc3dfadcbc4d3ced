/*
 * Allocates inventory move detail lines one at a time and returns one SyncResult per line, marked
 * "Y" or "N". Each line runs in its own child container, unit of work and database transaction, so
 * a failing line does not stop the others. After a line commits, its target locations may be held
 * when the move options carry a putaway rule id and ask for it. A matching release path builds a
 * map from the successful results (move id to line ids) and then releases the target locations of
 * moves flagged IS_ALLOCATE_HOLD_TO_LOC. Gray box mode reads PHYSICS_ACTUAL_TO_LOC where the other
 * mode reads TO_LOC.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Quantum;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.App_Infrastucture;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.OutboundService;
using SCM.WMS7.Service.Inv;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.ExecObject.OutboundPlan;
using SCM.WMS7.DTO.APP;
using SCM.WMS7.DTO.APP.FastWaitingPick;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inv;
using SCM.WMS7.DTO.Inv.Query;
using SCM.WMS7.DTO.OutboundPlan;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.EFEx;

using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.OperationLog;
using SCM.BaseInterface.Log;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {


        /// <summary>
        /// Results come back in the same order as the input lines, with one entry per line whether
        /// it succeeded or failed.
        /// </summary>
        public List<SyncResult> SaveAllocate(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh = null)
        {
            List<SyncResult>  res = new List<SyncResult>();

            // obj must be a List<inv_move_detail>; any other type leaves data null, and the
            // foreach below then throws before any line is processed.
            var data = obj as List<SCM.WMS7.Model.Models.inv_move_detail>;

            // The logical login user is set once, from loginUser and userssid, before any line is
            // allocated.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            foreach ( var m in data )
            {
                // Each line gets a fresh log dictionary, so its business log entries are sent in
                // their own call after its scope closes.
                var dicLogBusinessList = new Dictionary<string, List<string>>();

                // wh is passed by ref, so a value set inside this call is reused by the later
                // lines.
                using (var scope = UnityTool.GetCreateChildContainer(ref wh))
                {
                    var unity = scope.WorkContext as Quantum.Framework.IWmsWorkContext;

                    //不同的方法中占用，如果传入事务id不用创建
                    var transactionId = string.IsNullOrEmpty(m.TRANSACTION_ID)? $"{LogEx.GetTransactionId()}-{m.LINE_ID}": m.TRANSACTION_ID;

                    var invFunction = unity.Resolve<InvFunction>();
                    var uow = unity.Resolve<SCM.WMS7.Service.Common.EFEx.WMSUnitOfWork>();
                    // The explicit transaction spans ExecuteMoveAllocate and uow.Commit, so a
                    // failure before transaction.Commit can be rolled back as a whole.
                    var transaction = uow.DataContext.Database.BeginTransaction();

                    try
                    {
                        invFunction.ExecuteMoveAllocate(unity, uow, m, loginUser.UserID, wh, dicLogBusinessList, transactionId, moveOptions?.PutawayRuleId, moveOptions);

                        // The id used is written back onto the detail, so the caller's object
                        // keeps the transaction id for this allocation.
                        m.TRANSACTION_ID = transactionId;

                        // uow.Commit saves the pending changes inside the open transaction, and
                        // transaction.Commit then makes them durable; the order matters.
                        uow.Commit();
                        transaction.Commit();

                        res.Add(new SyncResult()
                        {
                            WH_ID = m.WH_ID,
                            DATA_ID = m.MOVE_ID,
                            DATA_LINE_ID = m.LINE_ID.ToString(),
                            IS_OK = "Y",
                            ERROR_MSG = ""
                        });

                        // If the allocation logged nothing under this transaction id, a default
                        // message is recorded so the line still produces a business log entry.
                        if(!dicLogBusinessList[transactionId].Any())
                        {
                            dicLogBusinessList[transactionId].Add(C.R("没有备货明细占用库存"));
                        }
                        // Holding runs after the commit and outside the transaction. HoldToLoc
                        // catches its own exceptions, so a failed hold never turns this line into
                        // "N".
                        if (!string.IsNullOrEmpty(moveOptions?.PutawayRuleId) && moveOptions.IsHoldToLoc)
                        {
                            HoldToLoc(unity, new List<inv_move_detail>() { m});
                        }
                    }
                    catch (Exception e)
                    {
                        //取消占用库存
                        try
                        {
                            // This inner try means a failure while logging, resetting or rolling
                            // back is only written at debug level, and the "N" result is still
                            // added.
                            LogEx.LogError(C.R($"移动单明细{m.MOVE_ID}-{m.LINE_ID.ToString()}分配失败,{e.JsonSerializer(false)}"));
                            // Reset discards the unit of work's pending changes before the
                            // database transaction is rolled back.
                            uow.Reset();
                            transaction.Rollback();
                        }
                        catch (Exception ex)
                        {
                            LogEx.LogDebug(ex.Message);
                        }

                        // Only the outer exception's Message reaches the caller; the full
                        // serialized exception goes to the error log above.
                        res.Add(new SyncResult()
                        {
                            WH_ID = m.WH_ID,
                            DATA_ID = m.MOVE_ID,
                            DATA_LINE_ID = m.LINE_ID.ToString(),
                            IS_OK = "N",
                            ERROR_MSG = e.Message
                        });
                    }
                    finally
                    {
                        // Dispose runs on both the success and the failure path, so no line leaves
                        // its transaction open.
                        transaction.Dispose();
                    }
                }

                //统计日志外放
                MultiTaskFactory.RunTask(()=>CommonMethod.LogBusiness(dicLogBusinessList, UserContext.GetLoginUser(), UserContext.GetUserSessionID()));
            }

            return res;
        }

        /// <summary>
        /// Holds only target locations that differ from the source, each one once, and commits
        /// through its own unit of work. Errors are logged under the first detail's MOVE_ID and
        /// swallowed.
        /// </summary>
        void HoldToLoc(Quantum.Framework.IWmsWorkContext unity, List<inv_move_detail> details)
        {
            try
            {
                List<string> locs;
                if (CommonMethod.IsGrayBoxMode(unity))
                {
                    // For example, with moves A→A, C→B and D→B, locs becomes [B].
                    locs = details.Where(x => x.PHYSICS_ACTUAL_TO_LOC != x.PHYSICS_ACTUAL_LOC).Select(x => x.PHYSICS_ACTUAL_TO_LOC).Distinct().ToList();
                }
                else
                {
                    locs = details.Where(x => x.TO_LOC != x.LOC).Select(x => x.TO_LOC).Distinct().ToList();
                }

                // When nothing is left to hold, no services are resolved and nothing is committed.
                if (locs.Any())
                {
                    var uow = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                    var locationService = unity.Resolve<ILocationService>();
                    locationService.HoldLoc(locs);
                    uow.Commit();
                }
            }
            catch (Exception e)
            {
                (details.First().MOVE_ID + "库存移动占用至货位失败:").LogFullException(e);
            }
        }

        /// <summary>
        /// 释放预占用(未提交)
        /// </summary>
        /// <param name="res"></param>
        private void ReleaseToLoc(List<SyncResult> res)
        {
            // Only results marked "Y" feed the map, so a call in which every line failed returns
            // here without starting any work.
            var moveLineIdMap = GetMoveLineIdMap(res);

            if (!moveLineIdMap.Any())
            {
                return;
            }

            var unity = UnityTool.GetUnityContainer();
            // The callback receives taskUnity from RunTask and does not use the container of the
            // calling method.
            MultiTaskFactory.RunTask(unity, taskUnity => ReleaseToLoc(taskUnity, moveLineIdMap));
        }

        /// <summary>
        /// Mirrors HoldToLoc for release. Errors are logged with the comma-joined move ids and are
        /// not rethrown.
        /// </summary>
        private void ReleaseToLoc(Quantum.Framework.IWmsWorkContext unity, Dictionary<string, List<decimal>> moveLineIdMap)
        {          
            try
            {
                var locs = GetMoveIsHoldToLocs(unity, moveLineIdMap);
                if (locs.Any())
                {
                    var uow = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                    var locationService = unity.Resolve<ILocationService>();
                    locationService.ReleaseLoc(locs);
                    uow.Commit();
                }
            }
            catch (Exception e)
            {
                (string.Join(",", moveLineIdMap.Keys.ToList())+ "库存移动释放至货位失败:").LogFullException(e);
            }
        }

        /// <summary>
        /// 获取移动单分配成功的单据id及明细id
        /// </summary>
        /// <param name="res"></param>
        /// <returns></returns>
        private Dictionary<string, List<decimal>> GetMoveLineIdMap(List<SyncResult> res)
        {
            // For example, (M1,"1",Y), (M1,"2",Y) and (M2,"5",N) give {M1:[1,2]}. Grouping
            // guarantees unique keys, and DATA_LINE_ID is parsed back to a decimal line id.
            return res.Where(x => x.IS_OK == "Y").GroupBy(x => (string)x.DATA_ID).ToDictionary(x => x.Key, x => x.Select(n => n.DATA_LINE_ID.ToDecimal()).ToList());
        }

        /// <summary>
        /// 获取单据配置的预占用货位(含明细)
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="moveLineIdMap"></param>
        /// <returns></returns>
        private List<string> GetMoveIsHoldToLocs(Quantum.Framework.IWmsWorkContext unity, Dictionary<string, List<decimal>> moveLineIdMap)
        {
            var locs = new List<string>();
            var crud = unity.Resolve<CrudRepositoryBase>();
            // Only moves whose IS_ALLOCATE_HOLD_TO_LOC is "Y" take part; moves in the map without
            // that flag add no locations.
            var holdMoveIds = crud.GetQueryableByQuery<inv_move>(x => moveLineIdMap.Keys.Contains(x.MOVE_ID) && x.IS_ALLOCATE_HOLD_TO_LOC == "Y").Select(x => x.MOVE_ID).ToList();
            if (!holdMoveIds.Any())
            {
                return locs;
            }

            // All lines of the flagged moves are loaded, projected to four columns, and narrowed
            // to the requested line ids in memory below.
            var details = crud.GetQueryableByQuery<inv_move_detail>(x => holdMoveIds.Contains(x.MOVE_ID)).Select(x => new
            {
                x.MOVE_ID,
                x.LINE_ID,
                x.TO_LOC,
                x.PHYSICS_ACTUAL_TO_LOC
            }).ToList();

            var isGrayBox = CommonMethod.IsGrayBoxMode(unity);
            foreach (var item in holdMoveIds)
            {
                var lineIds = moveLineIdMap[item];
                var moveDetails = details.Where(x => x.MOVE_ID == item && lineIds.Contains(x.LINE_ID)).ToList();
                // A line id of 0 stands for the whole move. For example, {M1:[0]} selects every
                // line of M1, not just one line.
                if (lineIds.Contains(0))
                {
                    moveDetails = details.Where(x => x.MOVE_ID == item).ToList();
                }
                // Every selected line's target is included here, even when it equals its source
                // location.
                if(isGrayBox)
                {
                    locs.AddRange(moveDetails.Select(x => x.PHYSICS_ACTUAL_TO_LOC)); 
                }
                else
                {
                    locs.AddRange(moveDetails.Select(x => x.TO_LOC));
                }
            }

            // Distinct makes each location appear once, even when several lines or moves share it.
            return locs.Distinct().ToList();
        }

    }
}
