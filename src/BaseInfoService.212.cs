/*
 * Assigns replenishment orders to the logged-in user and returns them as location-enriched DTOs,
 * optionally merging some into combined rows. AssignReplenishmentList builds the query, loads the
 * user's matching orders and, when a task count and a target location are given, claims a capped
 * number of unassigned orders too. ReplenishmentMapLocation fills in source and target location
 * data, and RepMergeList folds order-mode rows with the same source, owner, SKU, LPN and target
 * into one row. CheckToLoc and CheckReplenishment are separate static checks: one validates a
 * target location and the other finds pending orders similar to a given set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.CommonModels;
using System.Data;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Repository;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Model.Models;
using SCM.Contract.Log;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using W7 = SCM.WMS7.Service.Common;
using Quantum.Framework;
using Quantum.Applications;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Utilities;
using System.Data.Common;
using System.Text;
using System.Linq.Expressions;
using FluentFTP;
using System.Collections.Concurrent;

using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Message;
using SCM.RoleManage.DTO;
using SCM.Contract.Cloud;
using SCM.Contract.Configration;
using SCM.Contract.Contract.ERP;
using SCM.Contract.Message;
using SCM.Contract.Mobile;
using SCM.Contract.RoleManage;
using SCM.Contract.TMS7;
using SCM.Contract.WebWork;

using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Model;
using SCM.Contract.WMS7;
using System.Web;
namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IService.IBaseInfoService, IService.IInternalBaseInfoService
    {
        #region 分配补货单

        /// <summary>
        /// 分配补货是取仓库的参数，有且只有一个
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        /// <exception cref="BusinessException"></exception>
        public List<ReplenishmentQueryWithLocaltionDTO> AssignReplenishmentList(SearchParameters queryparameters,WHConfigQueryDTO wh,int _taskqty = 0, SCM.WMS7.Model.Models.sys_setting systemSetting = null)
        {
            var cmd=string.Empty;
            DTO_LOGIN_USER_INFO userInfo = UserContext.GetLoginUser();
            var replist = new List<ReplenishmentQueryDTO>();
            var workContext = UnityTool.GetUnityContainer(ref wh);
            var _replenishmentCrud = workContext.Resolve<CrudRepository<replenishment>>();
            var _replenishmentTempCrud = workContext.Resolve<CrudRepository<replenishment_template>>();
            var repCrudBase = workContext.Resolve<CrudRepositoryBase>();
            var _unitOfWork = workContext.Resolve<UnitOfWork<scmwmsContext>>();            //虚拟UOW

            // With automatic change detection off, edits to tracked entities are not picked up on
            // their own, which is why each changed order below is passed to Update before the
            // commit.
            _unitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            List<replenishment> replist_noempty = null;
            List<ReplenishmentQueryWithLocaltionDTO> RepQueryList = new List<ReplenishmentQueryWithLocaltionDTO>();
            var SysSetting89 = CacheMethod.GetSysSetting("SYS-10089", workContext);

            //排序获取补货按优先级排序的Pager
            PageInfo[] NewPageInfos = new PageInfo[] { new PageInfo() { SortField = "PRIPRITY" } };
            // Parses the sort setting as comma-separated "FIELD [direction]" pairs, e.g. "PRIPRITY
            // desc, TO_LOC" gives two PageInfo entries (PRIPRITY/desc, TO_LOC/null); without the
            // setting, rows are sorted by PRIPRITY alone.
            if (systemSetting != null && !string.IsNullOrEmpty(systemSetting.VALUE))
            {
                var pageInfos = new List<PageInfo>();
                foreach (var item in systemSetting.VALUE.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] sortColumnStrArry = item.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    string sortColumnStr = sortColumnStrArry[0];
                    // A direction is read only when the entry has exactly two tokens; one token or
                    // three or more leave it null.
                    string sortType = sortColumnStrArry.Length == 2 ? sortColumnStrArry[1] : null;
                    // Every sort field must be a property of ReplenishmentQueryWithLocaltionDTO,
                    // because the same PageInfos later sort DTO lists in memory; an unknown name
                    // aborts the whole call.
                    if (ReflectionTool.GetPropertyInfoFromCache(typeof(ReplenishmentQueryWithLocaltionDTO), sortColumnStr) == null)
                    {
                        throw new BusinessException(C.R("WebApiService_000303"));//补货单分配排序字段错误
                    }
                    pageInfos.Add(new PageInfo() { SortField = sortColumnStr, SortDirection = sortType });
                }
                NewPageInfos = pageInfos.ToArray();
            }

            // Keeps a copy of the caller's original conditions, because the next branch may
            // replace them, and the unassigned-order query further down needs them intact.
            var saveQueryPage = new List<ConditionItem>();
            saveQueryPage.AddRange(queryparameters.QueryModel.Items);
            // With no task count, every caller condition except REPLENISHMENT_EXECUTE_MODE is
            // dropped; with a task count, all caller conditions stay. Both branches then restrict
            // to orders assigned to the current user with status "20" or "30".
            if (_taskqty == 0)
            {
                //所有并且是反选
                queryparameters.QueryModel.Items = queryparameters.QueryModel.Items.Where(w => w.Field
                == "REPLENISHMENT_EXECUTE_MODE").ToList();
                queryparameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "ASSIGN_BY",
                    Method = QueryMethod.Equal,
                    Value = userInfo.UserID

                });
                List<string> repStatuses = new List<string>() { "20", "30" };
                queryparameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "REPLENISHMENT_STATUS_SC",
                    Method = QueryMethod.In,
                    Value = repStatuses.ToArray()
                });
            }
            else
            {
                //非所有但是选择
                queryparameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "ASSIGN_BY",
                    Method = QueryMethod.Equal,
                    Value = userInfo.UserID
                });
                List<string> repStatuses = new List<string>() { "20", "30" };
                queryparameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "REPLENISHMENT_STATUS_SC",
                    Method = QueryMethod.In,
                    Value = repStatuses.ToArray()
                });
            }
            //添加用户权限设置
            AddLoggerUserSearchParameter(queryparameters, workContext,true);
            // A page size this large makes GetByPage return every match in one page rather than a
            // screen-sized slice.
            queryparameters.PageInfo.PageSize = 99999;
            var replist_cur = _replenishmentCrud.GetByPage(queryparameters).ToList().Map<replenishment, ReplenishmentQueryWithLocaltionDTO>();
            RepQueryList.AddRange(replist_cur);
            ReplenishmentMapLocation(repCrudBase, RepQueryList);
            // Extra unassigned orders are claimed only when a positive task count is given and the
            // caller filtered on a non-empty TO_LOC.
            if (_taskqty > 0)//非所有直接获取
            {
                var toLocQuery = queryparameters.QueryModel.Items.Where(w => w.Field == "TO_LOC").FirstOrDefault();
                if (toLocQuery != null && toLocQuery.Value != null && !string.IsNullOrEmpty(toLocQuery.Value.ToString()))
                {
                    //加载没有分配有而正好右以直接分配的有指定目标货位
                    var queryIds = new SearchParameters();
                    // This query starts from the saved original conditions, including TO_LOC, adds
                    // only status "10", and omits the current-user and permission conditions added
                    // above.
                    queryIds.PageInfo.PageSize = 99999;
                    queryIds.QueryModel.Items.AddRange(saveQueryPage);
                    List<string> repStatuses1 = new List<string>() { "10" };
                    queryIds.QueryModel.Items.Add(new ConditionItem()
                    {
                        Field = "REPLENISHMENT_STATUS_SC",
                        Method = QueryMethod.In,
                        Value = repStatuses1.ToArray()
                    });
                    //加载没有分配的补货单
                    var repQuery = _replenishmentCrud.GetByPage(queryIds).ToList();
                    var newList = repQuery.Map<replenishment, ReplenishmentQueryWithLocaltionDTO>().ToList();
                    ReplenishmentMapLocation(repCrudBase, newList);
                    //截取要判断是否超过欲分配任务数，否则补货任务会超格
                    newList = newList.OrderByType(NewPageInfos.ToList()).Take(_taskqty).ToList();

                    // Picks the tracked entities behind the kept DTOs by ID, so only those orders
                    // are updated; the rest stay unassigned.
                    replist_noempty = repQuery.Where(n => newList.Any(m => m.REPLENISHMENT_ID == n.REPLENISHMENT_ID)).ToList();
                    RepQueryList.AddRange(newList);
                }
            }
            // RepQueryList is created non-null, so the effective test is emptiness; an empty
            // result throws instead of returning an empty list.
            if (RepQueryList != null && RepQueryList.Count > 0)
            {
                //更新分配状态
                if (replist_noempty != null)
                {
                    foreach (var item in replist_noempty)
                    {
                        // Marks each claimed order as assigned to the current user, with a single
                        // commit after the loop so all claims are saved together.
                        item.REPLENISHMENT_STATUS_SC = ReplenishmentStatus.Assign.ToString();
                        item.ASSIGN_BY = userInfo.UserID;
                        item.ASSIGN_DATE = DateTime.Now;
                        item.UPDATED_BY = userInfo.UserID;
                        item.UPDATED_DATE = DateTime.Now;
                        _replenishmentCrud.Update(item);
                    }
                    _unitOfWork.Commit(true);
                }
                // Sorting runs again on the combined list so newly claimed orders mix into the
                // configured order with those already assigned, before any merge.
                var qrylist = RepQueryList.OrderByType(NewPageInfos.ToList());
                qrylist = RepMergeList(_replenishmentTempCrud, SysSetting89, qrylist);
                return qrylist;
            }
            else
            {
                throw new BusinessException(C.R(""));//暂无可分配的补货单
            }
        }

        
        /// <summary>
        /// Returns the list unchanged unless setting SYS-10089 is "Y". Otherwise it rebuilds it,
        /// merging rows whose template is in order mode and not flagged for lot replenishment.
        /// Merged totals are added onto the first row of each group, so the DTOs passed in are
        /// changed in place.
        /// </summary>
        static private List<ReplenishmentQueryWithLocaltionDTO> RepMergeList(CrudRepository<replenishment_template> _replenishmentTempCrud, SCM.WMS7.Model.Models.sys_setting sysSetting89, List<ReplenishmentQueryWithLocaltionDTO> repQueryList)
        {
            //合格是否合并补货
            if (sysSetting89 != null && !string.IsNullOrEmpty(sysSetting89.VALUE) && sysSetting89.VALUE == "Y" && repQueryList.Count > 0)
            {
                //获取补货模板Id
                //获取需要合并的补货单，补货模板模式为订单模式
                var reptepid = repQueryList.Select(s => s.REPLENISHMENT_TEMPLATE_ID).Distinct().ToList();
                // One query gets the qualifying templates among those in the list; a template with
                // IS_REPLENISHMTN_BYLOT "Y" is never merged.
                var mergeTempIds = _replenishmentTempCrud.GetByQuery<replenishment_template>(s => reptepid.Contains(s.REPLENISHMENT_TEMPLATE_ID)
                 && s.REPLENISHMENT_MODE == "ORDER" && (string.IsNullOrEmpty(s.IS_REPLENISHMTN_BYLOT) || s.IS_REPLENISHMTN_BYLOT != "Y"))
                    .Select(s => s.REPLENISHMENT_TEMPLATE_ID).Distinct().ToList();
                //声明需要合并的补货单
                var mergeRep = new List<ReplenishmentQueryWithLocaltionDTO>();
                //需要合并模式根据下面的进行合并
                foreach (var item in repQueryList)
                {
                    // Rows from other templates pass through unmerged, in their original position.
                    if (mergeTempIds.Contains(item.REPLENISHMENT_TEMPLATE_ID))
                    {
                        //拼接合并特征字段
                        var mergeKeyBuilder = new StringBuilder();
                        // The key joins five trimmed, upper-cased fields with no separator, e.g.
                        // "a01 ", "o1", "s1", "L1", "b02" gives "A01O1S1L1B02".
                        mergeKeyBuilder.Append(item.FROM_LOC.Trim().ToUpper());
                        mergeKeyBuilder.Append(item.OWNER_ID.Trim().ToUpper());
                        mergeKeyBuilder.Append(item.SKU_ID.Trim().ToUpper());
                        mergeKeyBuilder.Append(item.FROM_LPN_ID.Trim().ToUpper());
                        mergeKeyBuilder.Append(item.TO_LOC.Trim().ToUpper());
                        var mergeKey = mergeKeyBuilder.ToString();
                        // Lookup is a linear scan of the rows kept so far, so each merge check
                        // grows with the output size.
                        var mergeSumRep = mergeRep.Where(s => s.MergeKeyId == mergeKey).FirstOrDefault();

                        if (mergeSumRep != null)
                        {
                            //合并补货数量
                            mergeSumRep.REP_QTY = mergeSumRep.REP_QTY + item.REP_QTY;
                            mergeSumRep.REP_TASK_QTY = mergeSumRep.REP_TASK_QTY + item.REP_TASK_QTY;
                            mergeSumRep.REP_CONFIRM_QTY = mergeSumRep.REP_CONFIRM_QTY + item.REP_CONFIRM_QTY;
                            // IDs of merged rows are joined with commas, e.g. "R1" then "R2" gives
                            // "R1,R2".
                            mergeSumRep.REPLENISHMENT_ID = mergeSumRep.REPLENISHMENT_ID + "," + item.REPLENISHMENT_ID;
                        }
                        else
                        {
                            // The first row of a group stores its key and stays in the output, at
                            // its position in the sorted input.
                            item.MergeKeyId = mergeKey;
                            mergeRep.Add(item);
                        }
                    }
                    else
                    {
                        mergeRep.Add(item);
                    }
                }
                repQueryList = mergeRep;
            }

            return repQueryList;

        }

        /// <summary>
        /// 获取目标库位和来源库位的信息
        /// </summary>
        /// <param name="crud"></param>
        /// <param name="newList"></param>
        private static void ReplenishmentMapLocation(CrudRepositoryBase crud, List<ReplenishmentQueryWithLocaltionDTO> newList)
        {
            var fromlocs = newList.Select(n => n.FROM_LOC).ToList();//拿到所有的FROMLOC
            var tolocs = newList.Select(n => n.TO_LOC).ToList();//拿到所有的TOLOC
            // Union removes duplicates, so a location that is both a source and a target is
            // fetched once.
            var locs = fromlocs.Union(tolocs).ToList();//拿到所有的LOC,为了脱离FROMLOC与TOLOC的直接关系
            // All needed locations come from one query, and the loop below matches them in memory
            // instead of querying per row.
            var alllocs = crud.GetByQuery<location>(n => locs.Contains(n.LOC));//只into一次数据库

            foreach (var item in newList)
            {
                var frLoc = alllocs.FirstOrDefault(n => n.LOC == item.FROM_LOC);
                var toLoc = alllocs.FirstOrDefault(n => n.LOC == item.TO_LOC);
                // When a location code is not found, that side of the DTO is left as it was and no
                // error is raised.
                if (frLoc != null)
                {
                    item.Extend(frLoc, "FROM_", false);
                }
                if (toLoc != null)
                {
                    item.Extend(toLoc, "TO_", false);
                }
            }
        }


        /// <summary>
        /// Throws a BusinessException when the location does not exist or its IS_ACTIVE is anything
        /// other than "Y".
        /// </summary>
        private static void CheckToLoc(string toloc, CrudRepository<location> _locCrud)
        {
            //检验目标库位
            location loc = _locCrud.GetByID(toloc);
            if (loc == null)
            {
                throw new BusinessException(string.Format(C.R("WebApiService_000311"), toloc));//目标库位{0}不存在
            }
            if (!"Y".Equals(loc.IS_ACTIVE))
            {
                throw new BusinessException(string.Format(C.R("补货目标货位:" + toloc + " 未启用!"), toloc));//目标库位未启用
            }
        }
        #endregion
        #region 分配补货单END
        #endregion

        /// <summary>
        /// Returns other orders in New or Assign status with an owner, SKU and source location in
        /// the given lists, excluding the orders passed in through replenishmentmode. The match is
        /// per field, not per combination: any owner can pair with any SKU and source location.
        /// </summary>
        private static List<replenishment> CheckReplenishment(List<replenishment> replenishmentmode, CrudRepository<replenishment> _replenishmentCrud, List<string> owerids, List<string> skuids, List<string> fromlocs, List<string> fromlpnids)
        {
            var repstatus = new List<string>() { ReplenishmentStatus.New.ToString(), ReplenishmentStatus.Assign.ToString() };
            var pendreps = _replenishmentCrud.GetByQuery<replenishment>(s => repstatus.Contains(s.REPLENISHMENT_STATUS_SC) 
             && owerids.Contains(s.OWNER_ID) 
             && skuids.Contains(s.SKU_ID) && fromlocs.Contains(s.FROM_LOC));
            // An empty LPN list means no LPN filter at all, not "match nothing".
            if(fromlpnids.Count> 0)
            {
                pendreps = pendreps.Where(s => fromlpnids.Contains(s.FROM_LPN_ID)).ToList();
            }

            // The case filter applies only when some given order has a case ID other than "N/A";
            // the results must then share one of those case IDs.
            if (replenishmentmode.Where(q => q.FROM_CASE_ID != "N/A").Select(s => s.FROM_CASE_ID).Distinct().ToList().Count > 0)
            {
                pendreps = pendreps.Where(s => replenishmentmode.Any(q => q.FROM_CASE_ID != "N/A" && q.FROM_CASE_ID == s.FROM_CASE_ID)).ToList(); 
            }
            var replentIds = replenishmentmode.Select(s => s.REPLENISHMENT_ID).Distinct().ToList();
            // Drops pending orders whose ID exactly matches one of the given orders.
            pendreps = pendreps.Where(s => !replentIds.Contains(s.REPLENISHMENT_ID)).ToList();
            //去掉本来是的而且Contains的
            for (int i = pendreps.Count; i > 0; i--)
            {
                foreach (var item in replentIds)
                {
                    if (pendreps[i - 1].REPLENISHMENT_ID.Contains(item))
                    {
                        pendreps.Remove(pendreps[i - 1]);
                        break;
                    }
                }
            }
            return pendreps;//通过以上条件对replenishment表做筛选，返回本身就同类的补货
        }
    }
}
