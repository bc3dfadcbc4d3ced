/*
 * Serves replenishment and stock-move requests: it lists and claims replenishment tasks for the
 * logged-in user, reads move details for a transit location, runs a replenishment and returns the
 * outcome as a JSON WebApiResult, and reports whether a set of replenishment tasks can still
 * proceed. Most methods resolve their repositories from the container that the warehouse argument
 * supplies. RepMovePutawayLocIsModify instead uses the class-level unity field.
 * ExecuteReplenishmentNew validates its input itself and then hands the work to the shared
 * _invInfoService, which first receives _lotAttribute.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.DBAdapter.Dapper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.UnitOfWorkMethod;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Repository;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.DependencyInjection.AutoDependency;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Cross;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.ManyMany;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.PreRelease;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.View;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Repository.Interface;
using SCM.WMS7.Service.BusinessService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础信息服务
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 获取补货任务
        /// </summary>
        /// <param name="queryparameters">分页信息</param>
        /// <param name="wh">当前仓库</param>
        /// <returns>补货任务集合</returns>    
        public List<ReplenishmentQueryDTO> GetReplenishmentTask(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            var strlogger = string.Empty;
            var loginUerInfo = UserContext.GetLoginUser();
            // Repositories and the unit of work all come from the container supplied by wh, so the
            // Update calls below are only persisted by the single unitwork.Commit at the end.
            var unity = wh.GetUnityContainer();
            var returnlist = new List<ReplenishmentQueryDTO>();
            var _replenishmentCrud = unity.Resolve<CrudRepository<replenishment>>();
            var unitwork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // Each changed entity is passed to Update explicitly, so turning off automatic change
            // detection does not stop the status changes from being saved.
            unitwork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;//大数据量查询,关闭自动变更检测

            //获取所有补货指派和补货中状态的补货记录
            List<string> allRepStatus = new List<string> { ReplenishmentStatus.Assign.ToString(), ReplenishmentStatus.Get.ToString() };
            // These conditions are appended to the caller's own QueryModel items, so the caller's
            // filters still apply and the passed SearchParameters object is changed for any later
            // use. The three items share the ASSIGN OrGroup under numbers 1 and 2: the pushed-task
            // flag, and the current user as assignee with status Assign or Get.
            queryparameters.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "IS_PUSH_REPTASK",
                Method = QueryMethod.Equal,
                Value = "Y",
                OrGroup = "ASSIGN,1"//组号作用 :这样做的好处大于并联
            });
            queryparameters.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "ASSIGN_BY",
                Method = QueryMethod.Equal,
                Value = loginUerInfo.UserID,
                OrGroup = "ASSIGN,2"
            });
            queryparameters.QueryModel.Items.Add(new ConditionItem()
            {

                Field = "REPLENISHMENT_STATUS_SC",
                Method = QueryMethod.In,
                Value = allRepStatus.ToArray(),
                OrGroup = "ASSIGN,2"
            });
            // SortField carries a full ORDER BY fragment with its own directions, so SortDirection
            // is blanked rather than given a second direction.
            queryparameters.PageInfo.SortField = " PRIPRITY ASC , ASSIGN_BY DESC";
            queryparameters.PageInfo.SortDirection = "";
            //增加用户查询条件
            AddLoggerUserSearchParameter(queryparameters, unity);
            // Only the single page described by PageInfo is fetched and claimed; tasks on later
            // pages are left untouched.
            List<replenishment> readyrepentity = _replenishmentCrud.GetByPage(queryparameters).ToList();
            if (readyrepentity != null && readyrepentity.Count > 0)
            {
                foreach (replenishment entity in readyrepentity)
                {
                    // Reading a task claims it: every returned task is set to Get, whether it was
                    // pushed, assigned or already in progress.
                    entity.REPLENISHMENT_STATUS_SC = ReplenishmentStatus.Get.ToString();
                    // An existing assignee and assign date are kept; only unassigned tasks are
                    // given to the current user, with the current time.
                    if (string.IsNullOrEmpty(entity.ASSIGN_BY))
                    {
                        entity.ASSIGN_BY = loginUerInfo.UserID;
                        entity.ASSIGN_DATE = DateTime.Now;
                    }
                    entity.UPDATED_BY = loginUerInfo.UserID;
                    entity.UPDATED_DATE = DateTime.Now;
                    _replenishmentCrud.Update(entity);

                    // Mapping happens after the updates, so the returned DTO shows the new status
                    // and assignee.
                    var outboundqueryDTO = WmsAutoMapper.Mapper.Map<replenishment, ReplenishmentQueryDTO>(entity);
                    outboundqueryDTO = outboundqueryDTO.ToConvertValue<ReplenishmentQueryDTO>();
                    returnlist.Add(outboundqueryDTO);

                }
                // Commit runs only when at least one task was found, and it saves all the claimed
                // tasks together.
                unitwork.Commit();
                return returnlist;
            }
            else
            {
                return returnlist;
            }
        }

        /// <summary>
        /// 根据过渡货位获取移位明细
        /// </summary>
        /// <returns></returns>
        public List<InvMoveDetailQueryDTO> GetMoveDetailByTransitLoc(string TransitLoc, WHConfigQueryDTO wh)
        {
            var strlogger = string.Empty;
            var loginUerInfo = UserContext.GetLoginUser();
            var unity = wh.GetUnityContainer();
            var returnlist = new List<InvMoveDetailQueryDTO>();
            var _invmovelCrud = unity.Resolve<CrudRepository<inv_move>>();
            var _invmovedetailCrud = unity.Resolve<CrudRepository<inv_move_detail>>();
            var _locCrud = unity.Resolve<CrudRepository<location>>();


            #region 获取移位信息（）
            // MOVE_UDF1 is matched with Contains on the trimmed input, so a partial value can
            // match several moves. Only moves in status 10, 20 or 25 count, and only the first one
            // returned is used.
            var invmovelst = _invmovelCrud.GetByQuery(m => m.MOVE_UDF1.Contains(TransitLoc.Trim()) && (m.MOVE_STATUS_SC == 10 || m.MOVE_STATUS_SC == 20 || m.MOVE_STATUS_SC == 25)).ToList();
            inv_move invmove = new inv_move();
            List<inv_move_detail> invmovedetaillst = new List<inv_move_detail>();
            if (invmovelst != null && invmovelst.Count > 0)
            {
                invmove = invmovelst[0];
            }
            if (invmove != null)
            {
                invmovedetaillst = _invmovedetailCrud.GetByQuery(m => m.MOVE_ID == invmove.MOVE_ID);
            }
            // No detail rows, including the case where no move matched, ends in a
            // BusinessException instead of an empty list.
            if (invmovedetaillst != null && invmovedetaillst.Count > 0)
            {

                foreach (inv_move_detail entity in invmovedetaillst)
                {

                    var outboundqueryDTO = WmsAutoMapper.Mapper.Map<inv_move_detail, InvMoveDetailQueryDTO>(entity);
                    outboundqueryDTO = outboundqueryDTO.ToConvertValue<InvMoveDetailQueryDTO>();
                    returnlist.Add(outboundqueryDTO);

                }

                return returnlist;
            }
            else
            {
                throw new BusinessException(C.R("WebApiService_000306"));
            }
            #endregion
        }

        /// <summary>
        /// 执行补货 先拆盘 在执行补货
        /// </summary>
        /// <param name="replenishmentid">补货任务Id</param>
        /// <param name="toloc">补货目标货位</param>
        /// <param name="tolpnid">补货目标LPN，如果目标LPN为空自动创建新的库存</param>
        /// <param name="tocaseid">补货目标箱号</param>
        /// <param name="repqty">补货数量</param>
        /// <param name="uomid">补货箱单位</param>
        /// <param name="wh">工作上下文</param>
        /// <param name="isSplit">是否执行拆盘操作</param>
        public string ExecuteReplenishmentNew(string replenishmentid, string toloc, string tolpnid, string tocaseid, decimal repqty, string uomid, WHConfigQueryDTO wh, string isSplit = "Y", string IsAvaInv = null, bool isAllRep = false, ReplenishmentOptions options = null)
        {
            string retStr = string.Empty;
            var _loginUer = UserContext.GetLoginUser();
            var unity = wh.GetUnityContainer();

            var _locCrud = unity.Resolve<CrudRepository<location>>();


            try
            {
                // Validation messages are concatenated rather than thrown, so one response can
                // report several problems.
                string checkErrorMessage = string.Empty;
                //检查补货任务ID
                if (replenishmentid == null || string.IsNullOrWhiteSpace(replenishmentid))
                {
                    checkErrorMessage += C.R("WebApiService_000307 ");
                }
                //补货数量为空

                if (repqty <= 0 && !isAllRep)
                {
                    checkErrorMessage += C.R("WebApiService_000308");
                }
                //检查补货箱单位
                if (uomid != null && !string.IsNullOrWhiteSpace(uomid))
                {
                    var um = CacheMethod.GetUom(uomid, unity);
                    if (um == null)
                    {
                        checkErrorMessage += string.Format(C.R("WebApiService_000309 "), uomid);
                    }
                }

                if (toloc == null || string.IsNullOrWhiteSpace(toloc))
                {
                    checkErrorMessage += C.R("WebApiService_000310");
                }
                // CheckToLoc runs even when toloc failed the check above; any exception it raises
                // is turned into an "N" result by the catch below.
                CheckToLoc(toloc, _locCrud);


                if (string.IsNullOrWhiteSpace(checkErrorMessage))
                {
                    // The ID argument may hold several task IDs separated by commas, with empty
                    // entries dropped; for example "R1,,R2" gives ["R1", "R2"].
                    List<string> replenishmentIdlst = replenishmentid.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

                    // The lot attribute is set on the shared inventory service immediately before
                    // confirmation so that ReplenishmentConfirm uses it.
                    _invInfoService.SetLotAttribute(_lotAttribute);
                    var syncResults = _invInfoService.ReplenishmentConfirm(replenishmentIdlst, repqty, toloc, tolpnid, tocaseid, uomid, wh, isSplit, IsAvaInv, options);

                    // Success requires at least one result and no result with IS_OK "N". The
                    // returned ID is then the distinct DATA_ID values joined by commas, and QTY
                    // echoes the requested repqty.
                    if (syncResults.Count > 0)
                    {
                        if (syncResults.FirstOrDefault(s => s.IS_OK == "N") == null)
                        {
                            replenishmentid = string.Join(",", syncResults.Select(s => s.DATA_ID).Distinct().ToList());
                            retStr = new WebApiResult()
                            {
                                EXEC_RESULT = "Y",
                                ID = replenishmentid,
                                STATUS = ReplenishmentStatus.Conmplete.ToString(),
                                CHN_STATUS = C.R("WebApiService_000183"),
                                QTY = repqty.ToString()
                            }.JsonSerializer(false);
                            return retStr;
                        }
                    }
                    // If the result list is empty, neither branch applies and the method returns
                    // an empty string.
                    if (syncResults.FirstOrDefault(s => s.IS_OK == "N") != null)
                    {

                        // Only the first failing result's message is reported, even when several
                        // results failed.
                        retStr = new WebApiResult()
                        {
                            EXEC_RESULT = "N",
                            ERROR_MSG = syncResults.FirstOrDefault(s => s.IS_OK == "N").ERROR_MSG
                        }.JsonSerializer(false);



                    }
                }
                else
                {
                    retStr = new WebApiResult()
                    {
                        EXEC_RESULT = "N",
                        ERROR_MSG = checkErrorMessage
                    }.JsonSerializer(false);
                }
            }
            catch (Exception wcfe)
            {
                // Any exception in validation or confirmation is returned as an "N" result with
                // its message, so callers never see the exception itself.
                retStr = new WebApiResult()
                {
                    EXEC_RESULT = "N",
                    ERROR_MSG = C.R("WebApiService_000312:") + wcfe.Message
                }.JsonSerializer(false);
            }
            return retStr;
        }


        /// <summary>
        /// 执行补货(旧，没有各种开关状态，不建议再用)
        /// </summary>
        /// <param name="replenishmentid">补货任务Id</param>
        /// <param name="toloc">补货目标货位</param>
        /// <param name="tolpnid">补货目标LPN，如果目标LPN为空自动创建新的库存</param>
        /// <param name="tocaseid">补货目标箱号</param>
        /// <param name="repqty">补货数量</param>
        /// <param name="uomid">补货箱单位</param>
        /// <param name="wh">工作上下文</param>
        public string ExecuteReplenishment(string replenishmentid, string toloc, string tolpnid, string tocaseid, decimal repqty, string uomid, WHConfigQueryDTO wh, string isSplit = "Y", string IsAvaInv = null)
        {
            // Delegates with isAllRep false and no options, so repqty must be positive on this
            // path.
            return ExecuteReplenishmentNew(replenishmentid, toloc, tolpnid, tocaseid, repqty, uomid, wh, isSplit, IsAvaInv);
        }

        /// <summary>
        ///  判断是否需要调整补货任务的上架货位（根据货位给出的状态与传入的补货任务集返回 true ，false）
        /// </summary>
        /// <param name="replenishmentmode">传入需要补货任务集</param>
        /// <returns></returns>
        public string RepMovePutawayLocIsModify(List<replenishment> replenishmentmode)
        {
            // The answer is returned as the strings "true" or "false", not as a bool.
            string retendflag = "true";
            // Uses the class-level unity field rather than a container from a warehouse argument,
            // so queries run against whatever container that field holds.
            var _replenishmentCrud = unity.Resolve<CrudRepository<replenishment>>();
            var _vinvCrud = unity.Resolve<CrudRepository<vinv_lot_loc_lpn_case>>();
            var _inf = unity.Resolve<InboundFunction>();

            try
            {
                #region 获取必要的查询参数
                //根据从补货任务集中提取出货主和商品以及执行源货位集合还有源lpn ls
                var owerids = replenishmentmode.Select(s => s.OWNER_ID).Distinct().ToList();
                var skuids = replenishmentmode.Select(s => s.SKU_ID).Distinct().ToList();
                var fromlocs = replenishmentmode.Select(s => s.FROM_LOC).Distinct().ToList();
                // Tasks whose FROM_LPN_ID is "N/A" add nothing to the LPN list, so the LPN filter
                // applies only when some task names a real LPN.
                var fromlpnids = replenishmentmode.Where(q => q.FROM_LPN_ID != "N/A").Select(s => s.FROM_LPN_ID)
                    .Distinct().ToList();

                #endregion

                #region 判断目标货位是否符合，如果补货任务集在执行的过程中有修改上架的轨迹，那么
                //获取修改过上架影响任务的补货集合
                var repmodevityflag = CheckReplenishment(replenishmentmode, _replenishmentCrud, owerids, skuids, fromlocs, fromlpnids);
                #endregion

                #region  如果不符合修改状态 判断源库存是否还有补货需要的数量

                if (repmodevityflag != null && repmodevityflag.Count > 0)
                {
                    retendflag = "false";
                }
                else
                {
                    //查找源库存
                    var sourceinv = _vinvCrud.GetByQuery(s => owerids.Contains(s.OWNER_ID) && skuids.Contains(s.SKU_ID)
                    && fromlocs.Contains(s.LOC) && s.INV_QTY > 0).ToList();
                    if (fromlpnids.Count > 0)
                    {
                        sourceinv = sourceinv.Where(s => fromlpnids.Contains(s.LPN_ID)).ToList();//如果有源lpn就需要加载lpn
                    }
                    // Stock with a positive INV_QTY but any ALLOCATED_QTY above zero at the source
                    // makes the answer "false"; rows with no allocation leave it "true".
                    if (sourceinv.Sum(s => s.ALLOCATED_QTY) > 0)
                    {
                        retendflag = "false";
                    }
                }
                #endregion
            }
            catch (Exception e)
            {
                // Errors are only logged at debug level, and the method returns the flag as it
                // stood, which is "true" if the failure came before any check set it.
                LogEx.LogDebug(e.Message);
            }
            return retendflag;
        }
    }
}
