/*
 * Suggests storage locations for putting away one item and key lot. It uses only locations whose
 * code begins with V, narrowed by the rule condition from the base class. SuggestLocs loads three
 * snapshots into fields: positive double-slot stock, all double slots grouped by location group,
 * and all empty single or double slots. It then builds an ordered list of columns and walks it,
 * collecting single slots, then outer double slots whose inner partner holds the same owner, item
 * and key lot, then inner double slots whose outer partner has no stock. The result is capped at
 * MAX_SUGGEST_LOC_COUNT and kept in locIds for GetLocs, and each call overwrites all of these
 * fields.
 */
using Microsoft.AspNetCore.Http;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.ModelLoader;
using Quantum.FrameWorkCore.ModelLoader.DataModel;
using Quantum.FrameWorkCore.QueryWhere;
using Quantum.FrameWorkCore.SysException;
using Quantum.FrameWorkCore.Threading;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebApi;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.XCache;
using Quantum.FrameWorkCore.XSerialize;
using SCM.Contract.Cloud;
using SCM.Contract.Cloud.IService;
using SCM.Contract.Configration;
using SCM.Contract.Configration.IService;
using SCM.Contract.ConvertValue;
using SCM.Contract.Log;
using SCM.Contract.Log.IService;
using SCM.Contract.Mobile;
using SCM.Contract.Mobile.IService;
using SCM.Contract.Mobile.ViewObject.Request;
using SCM.Contract.RoleManage;
using SCM.Contract.RoleManage.IService;
using SCM.Contract.TMS7;
using SCM.Contract.WebApi;
using SCM.Contract.WebApi.Response;
using SCM.Contract.WebApi.Response.ReExcelET;
using SCM.Contract.WebWork;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.ViewModel;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Allocation;
using SCM.WMS7.Service.Common.CommonBill;
using SCM.WMS7.Service.Common.Container;
using SCM.WMS7.Service.Common.Container.SupplierProviders;
using SCM.WMS7.Service.Common.Inventory;
using SCM.WMS7.Service.Common.InventoryChange;
using SCM.WMS7.Service.Common.InventoryChange.SubscribeEvents;
using SCM.WMS7.Service.Common.ReceivingLoc;
using SCM.WMS7.Service.Common.ReceivingLoc.CustomizedFunction;
using SCM.WMS7.Service.Common.ReceivingLoc.NormalFunction;
using SCM.WMS7.Service.Common.SuggestLoc.PutawayStrategy;
using SCM.WMS7.Service.Common.SupplierReceiptCommon;
using SCM.WMS7.Service.WarehouseML.OrganizeML;
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Transactions;
using IsolationLevel = System.Data.IsolationLevel;

namespace SCM.WMS7.Service.Common.PutawayLoc.CustomizedFunction
{
    /// <summary>
    /// Standlibrary库位策略重载类
    /// </summary>
    public partial class StandlibraryPutawayStrategyFunction : PutawayStrategyBase, ICustomizedFunction
    {
        /// <summary>
        /// Every raw SQL query in this class runs through this repository.
        /// </summary>
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase _brepo => aini;

        #region 私有变量
        /// <summary>
        /// 排除有库存库位的SQL条件
        /// </summary>
        private const string EMPTY_INV_SQL = "  AND LOCATION.`LOC` NOT IN( " +
                                             " SELECT DISTINCT isl.loc" +
                                             " FROM inv_sku_loc isl FORCE INDEX(inx_INV_QTY_LOC)" +
                                             " WHERE isl.`LOC` LIKE 'V%'" +
                                             " GROUP BY isl.LOC" +
                                             " HAVING SUM(isl.INV_QTY) > 0) ";

        /// <summary>
        /// 当前上架明细
        /// </summary>
        private putaway_detail detail;

        /// <summary>
        /// 所有空货位
        /// </summary>
        private List<LocationEditDTO> allEmptyLocs;

        /// <summary>
        /// 所有非空双货位库存
        /// </summary>
        private List<inv_lot_loc_lpn_case> invs;

        /// <summary>
        /// 所有双货位，按货位组分组
        /// </summary>
        private Dictionary<string, List<LocationEditDTO>> allDoubleLocs;

        /// <summary>
        /// 推荐的库位
        /// </summary>
        protected List<string> locIds;
        #endregion

        #region 属性

        /// <summary>
        /// GetEmptyLocs stops collecting once its list reaches this count and then trims the list
        /// to it. SetMaxSuggestLocCount overwrites it for this instance only.
        /// </summary>
        private int MAX_SUGGEST_LOC_COUNT = 5;

        #endregion

        #region 构造函数

        public StandlibraryPutawayStrategyFunction(IWmsWorkContext unity) : base(unity)
        {
        }

        public StandlibraryPutawayStrategyFunction()
        {
        }

        #endregion

        #region 私有方法
        /// <summary>
        /// 当前上架策略查询库位最大SQL数量，使用方法中重载
        /// </summary>
        /// <param name="count"></param>
        public void SetMaxSuggestLocCount(int count)
        {
            // With 0 or a negative count, GetEmptyLocs breaks after the first column's single
            // slots, and Take then returns an empty list.
            MAX_SUGGEST_LOC_COUNT = count;
        }

        /// <summary>
        /// 检查是否有空货位
        /// </summary>
        private void CheckEmptyLosExists()
        {
            // Runs right after GetAllEmptyLocs, so a business error stops the suggestion before
            // any column query when no empty V slot matches.
            if (allEmptyLocs == null || !allEmptyLocs.Any())
            {
                throw new BusinessException(C.R("推荐货位失败,没有符合条件的空货位,请检查!"));
            }
        }

        #region 基础数据查询
        /// <summary>
        /// 去查当前所有非空双车位库存，用于同货品,同批次的双车位查询库位
        /// </summary>
        /// <returns></returns>
        private List<inv_lot_loc_lpn_case> GetAllInvs()
        {
            // The join keeps only Double-category slots with positive INV_QTY.
            // GetDoubleOutsideLocs matches these rows on LOC, KEY_LOT, OWNER_ID and SKU_ID, while
            // GetDoubleEmptyLocs checks only LOC.
            var sql = " SELECT isl.* FROM inv_lot_loc_lpn_case isl INNER JOIN LOCATION LOCATION ON isl.`LOC` = LOCATION.`LOC` " +
                      " WHERE isl.`LOC` LIKE 'V%' AND isl.INV_QTY > 0 AND LOCATION.`LOC_CATEGORY_SC` = 'Double'  " + GetRuleCondition() + " ";
            LogEx.LogInfo(C.R("GetAllInvs:" + sql));

            return _brepo.SqlQuery<inv_lot_loc_lpn_case>(sql);
        }

        /// <summary>
        /// 取所有双货位，按货位组分组
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, List<LocationEditDTO>> GetAllLocs()
        {
            // Reads only storage-use V slots of category Double whose LOC_GROUP is neither null
            // nor blank, so every key in the resulting dictionary is a real group.
            var sql = " SELECT * FROM location LOCATION  " +
                      " WHERE LOCATION.loc LIKE 'V%' " +
                      "  AND LOCATION.Loc_usage_sc = 'StorageLoc' AND LOCATION.LOC_GROUP IS NOT NULL AND LOCATION.LOC_GROUP != '' " +
                      "  AND LOCATION.`LOC_CATEGORY_SC` IN('Double') " + GetRuleCondition();
            LogEx.LogInfo(C.R("GetAllLocs:" + sql));
            var locs = _brepo.SqlQuery<LocationEditDTO>(sql);
            if (locs == null || !locs.Any())
            {
                // Returning an empty dictionary lets the ContainsKey checks in the double-slot
                // methods simply find nothing.
                return new Dictionary<string, List<LocationEditDTO>>();
            }

            // The pair checks later use a group only when it holds exactly two slots; for example,
            // a group with three members is never offered from.
            return locs.GroupBy(g => g.LOC_GROUP).ToDictionary(k => k.Key, v => v.ToList());
        }

        /// <summary>
        /// 取空货位
        /// </summary>
        /// <returns></returns>
        private List<LocationEditDTO> GetAllEmptyLocs()
        {
            //查询空货位
            var sql = " SELECT * FROM location LOCATION  " +
                      " WHERE LOCATION.loc LIKE 'V%' " +
                      "  AND LOCATION.Loc_usage_sc = 'StorageLoc' " +
                      "   AND LOCATION.`LOC_CATEGORY_SC` IN('Single','Double')   " +
                      EMPTY_INV_SQL +
                      " " + GetRuleCondition();
            LogEx.LogInfo(C.R("GetAllEmptyLocs:" + sql));
            // Reads Single and Double slots in one query, so the three pickers filter this list in
            // memory by category, PT_LOGICAL_LOC and COLUMN instead of querying per column.
            return _brepo.SqlQuery<LocationEditDTO>(sql);
        }
        #endregion

        /// <summary>
        /// 查询空货位
        /// </summary>
        /// <param name="columns"></param>
        /// <returns></returns>
        private List<string> GetEmptyLocs(List<string> columns)
        {
            //按列依次取单货位、双货位外侧、双货位里侧
            List<string> locIds = new List<string>();
            // Columns are visited in the order GetColumns produced. Within a column, single slots
            // come before outer double slots, and those come before inner double slots, so earlier
            // kinds fill the cap first.
            foreach (string column in columns)
            {
                locIds.AddRange(GetSingleLocs(column));
                // The checks between kinds end the walk once the cap is met, but each kind adds
                // its whole batch first, so the list can exceed the cap.
                if (locIds.Count >= MAX_SUGGEST_LOC_COUNT)
                {
                    break;
                }

                locIds.AddRange(GetDoubleOutsideLocs(column));
                if (locIds.Count >= MAX_SUGGEST_LOC_COUNT)
                {
                    break;
                }

                locIds.AddRange(GetDoubleEmptyLocs(column));
                if (locIds.Count >= MAX_SUGGEST_LOC_COUNT)
                {
                    break;
                }
            }

            // Take trims any excess. With a cap of 5, and 3 singles plus 4 outer slots in the
            // first column, 7 are gathered and the first 5 are returned: all 3 singles and 2 outer
            // slots.
            return locIds.Take(MAX_SUGGEST_LOC_COUNT).ToList();
        }

        /// <summary>
        /// 查询出单个可用货位
        /// </summary>
        /// <param name="column"></param>
        /// <returns></returns>
        private List<string> GetSingleLocs(string column)
        {
            // Filters the in-memory snapshot, so no query runs for each column.
            var locIds = allEmptyLocs.Where(p => p.LOC_CATEGORY_SC == "Single" && p.COLUMN == column).ToList();
            LogEx.LogInfo(C.R($"GetSingleLocs:column:{column}:count:{locIds.Count}"));

            if (locIds == null || !locIds.Any())
            {
                return new List<string>();
            }

            return locIds.Select(p => p.LOC).ToList();
        }

        /// <summary>
        /// 查询出双货位外侧可用的货位
        /// </summary>
        /// <param name="column"></param>
        /// <returns></returns>
        private List<string> GetDoubleOutsideLocs(string column)
        {
            List<string> locIds = new List<string>();
            // PT_LOGICAL_LOC "2" is treated as the outer side here. An empty outer slot qualifies
            // only when its group has exactly two slots and the other slot already holds stock of
            // this detail's lot, so the pair keeps a single lot.
            var locs = allEmptyLocs.Where(p => p.LOC_CATEGORY_SC == "Double" && p.PT_LOGICAL_LOC == "2" && p.COLUMN == column).ToList();
            if (locs == null || !locs.Any())
            {
                return new List<string>();
            }

            foreach (var loc in locs)
            {
                //判断外侧库位所对应的里侧库位是否有库存
                if (allDoubleLocs.ContainsKey(loc.LOC_GROUP) && allDoubleLocs[loc.LOC_GROUP].Count == 2)
                {
                    // The pair is sorted by PT_LOGICAL_LOC, and the first slot, the lower value
                    // such as "1" before "2", is taken as the inner slot.
                    var inLoc = allDoubleLocs[loc.LOC_GROUP].OrderBy(o => o.PT_LOGICAL_LOC).FirstOrDefault()?.LOC;
                    // Needs a positive stock row at the inner LOC whose KEY_LOT, OWNER_ID and
                    // SKU_ID all equal the current detail's. Inner stock of any other item or lot
                    // leaves this outer slot out.
                    if (invs.Any(p => p.LOC == inLoc) && invs.FirstOrDefault(p => p.LOC == inLoc && p.KEY_LOT == detail.KEY_LOT && p.OWNER_ID == detail.OWNER_ID && p.SKU_ID == detail.SKU_ID) != null)
                    {
                        locIds.Add(loc.LOC);
                    }
                }
            }

            return locIds;
        }

        /// <summary>
        /// 查询出双货位里侧可用的货位
        /// </summary>
        /// <param name="column"></param>
        /// <returns></returns>
        private List<string> GetDoubleEmptyLocs(string column)
        {
            List<string> locIds = new List<string>();
            // PT_LOGICAL_LOC "1" is the inner side. An empty inner slot is offered only when its
            // partner has no positive stock row, whatever the item.
            var locs = allEmptyLocs.Where(p => p.LOC_CATEGORY_SC == "Double" && p.PT_LOGICAL_LOC == "1" && p.COLUMN == column).ToList();
            if (locs == null || !locs.Any())
            {
                return new List<string>();
            }

            foreach (var loc in locs)
            {
                //判断里侧库位所对应的外侧库位是否有库存
                if (allDoubleLocs.ContainsKey(loc.LOC_GROUP) && allDoubleLocs[loc.LOC_GROUP].Count == 2)
                {
                    // After sorting the two-slot group, the last slot is the outer partner.
                    var outLoc = allDoubleLocs[loc.LOC_GROUP].OrderBy(o => o.PT_LOGICAL_LOC).LastOrDefault()?.LOC;
                    // invs holds only rows with INV_QTY above zero, so an outer slot whose rows
                    // all have zero quantity still counts as free.
                    if (!invs.Any(p => p.LOC == outLoc))
                    {
                        locIds.Add(loc.LOC);
                    }
                }
            }

            return locIds;
        }

        /// <summary>
        /// 检查
        /// </summary>
        /// <param name="columns"></param>
        private void CheckColumnsExists(List<string> columns)
        {
            // Stops with a business error when no column was found, so GetEmptyLocs is never
            // walked over an empty list.
            if (columns == null || !columns.Any())
            {
                throw new BusinessException(C.R("推荐货位失败,没有符合条件的巷道或者列,请检查!"));
            }
        }

        /// <summary>
        /// 查询列号，优先查询跟最近上架商品同列的列号
        /// </summary>
        /// <returns></returns>
        private List<string> GetColumns()
        {
            // Builds the column visiting order. When a recent task exists, its column is the
            // pivot: higher columns come first in ascending order, then the pivot and lower
            // columns, also ascending. For example, pivot 05 with columns 03 to 07 gives 06, 07,
            // 03, 04, 05.
            List<string> locIds = new List<string>();
            //先根据任务表所推荐的库位中取出最近几天有做过任务，并且单据为完成或关闭状态的库位所在列，从该列开始推荐
            var existsColumnSql = string.Format(@"SELECT LOCATION.`COLUMN` FROM putaway_task_detail ptd INNER JOIN location LOCATION ON ptd.TO_LOC = LOCATION.LOC WHERE ptd.PT_STATUS_SC in(20, 30) {0} AND ptd.CREATED_DATE >= DATE_SUB(NOW(), INTERVAL {1} DAY)  AND LOCATION.`COLUMN` IS NOT NULL AND location.loc LIKE 'V%' ORDER BY ptd.CREATED_DATE DESC LIMIT 1", GetRuleCondition(), CommonMethod.GetSubModuleThreadsCount(unity, "PutawayInDays", 2));
            LogEx.LogInfo(C.R($"existsColumnSql:{existsColumnSql}"));
            var existsColumns = _brepo.SqlQuery<LocationEditDTO>(existsColumnSql);
            if (existsColumns != null && existsColumns.Any())
            {
                var existsColumn = existsColumns.FirstOrDefault()?.COLUMN;
                // The pivot column itself falls into the <= query, so it is visited after every
                // higher column.
                locIds.AddRange(GetColumns(">", existsColumn));
                locIds.AddRange(GetColumns("<=", existsColumn));
            }
            else
            {
                //查询货品所有可用的列
                var columnSql = " SELECT DISTINCT LOCATION.`COLUMN` FROM location LOCATION " +
                                " WHERE 1 = 1 " + EMPTY_INV_SQL + " " + GetRuleCondition() +
                                " ORDER BY LOCATION.`COLUMN` ASC";
                LogEx.LogInfo(C.R($"columnSql:{columnSql}"));
                var columns = _brepo.SqlQuery<LocationEditDTO>(columnSql);
                if (columns != null && columns.Any())
                {
                    locIds.AddRange(columns.Select(p => p.COLUMN).ToList());
                }
            }
            return locIds.RemoveNull().ToList();
        }

        private List<string> GetColumns(string compare, string columnVal)
        {
            //查询货品所有可用的列
            var columnSql = "SELECT DISTINCT LOCATION.`COLUMN` FROM location LOCATION FORCE INDEX(inx_COLUMN) " +
                            " WHERE LOCATION.`COLUMN` " + compare + " @columnVal " +
                            EMPTY_INV_SQL +
                            " " + GetRuleCondition() +
                            " ORDER BY LOCATION.`COLUMN` ASC";
            LogEx.LogInfo(C.R($"GetColumns:columnSql:{columnSql}"));
            var columns = _brepo.SqlQuery<LocationEditDTO>(columnSql, new { columnVal });
            if (columns == null || !columns.Any())
            {
                return new List<string>();
            }

            return columns.Select(p => p.COLUMN).ToList();
        }
        #endregion

        #region ICustomizedFunction

        /// <summary>
        /// Suggests, column by column, single slots, qualifying outer double slots and free inner
        /// double slots for the current detail (owner, item, key lot), at most MAX_SUGGEST_LOC_COUNT.
        /// </summary>
        private List<string> SuggestLocs(putaway_detail putawayDetail)
        {
            // The fields are filled in this order because GetEmptyLocs and its helpers read
            // detail, invs, allDoubleLocs and allEmptyLocs, and each call replaces all of them.
            detail = putawayDetail;
            // Gives Rule an empty rule detail when none is set, so Rule is non-null before the
            // queries below are built.
            Rule ??= new putaway_rule_detail();
            invs = GetAllInvs();
            allDoubleLocs = GetAllLocs();
            allEmptyLocs = GetAllEmptyLocs();
            CheckEmptyLosExists();
            var columns = GetColumns();
            CheckColumnsExists(columns);
            // The result is also kept in locIds, which is how the void entry points hand it back
            // through GetLocs.
            locIds = GetEmptyLocs(columns);
            return locIds;
        }

        /// <summary>
        /// Builds a detail holding only owner, item and key lot, the three fields the suggestion
        /// matches on, and returns the list directly.
        /// </summary>
        public override List<string> BuildLoc(SCM.WMS7.DTO.Api.SuggestLocRequestDTO request)
        {
            return SuggestLocs(new putaway_detail { OWNER_ID = request.OwnerId, SKU_ID = request.SkuId, KEY_LOT = request.KeyLot });
        }

        public void ReceiptPutawayFunction(IWmsWorkContext unity, sku sku, putaway_detail putawatyDetail, receipt_detail_history rdhModel, decimal putawayQty, putaway_rule_detail ruleDetail = null)
        {
            // A passed rule detail replaces Rule for this call and for later ones; when none is
            // passed, the current Rule stays.
            Rule = ruleDetail ?? Rule;
            // Returns nothing, so callers read the suggestion back with GetLocs.
            SuggestLocs(putawatyDetail);
        }

        public void MovePutawayFunction(IWmsWorkContext unity, sku sku, inv_move_detail putawatyDetail, decimal putawayQty)
        {
            // Copies the move line's owner, item and key lot onto a new detail for matching.
            SuggestLocs(new putaway_detail { OWNER_ID = putawatyDetail.OWNER_ID, SKU_ID = putawatyDetail.SKU_ID, KEY_LOT = putawatyDetail.KEY_LOT });
        }

        public void RepPutawayFunction(IWmsWorkContext unity, sku sku, replenishment putawatyDetail, decimal putawayQty)
        {
            // The replenishment's FROM_KEY_LOT is the key lot matched against inner-slot stock.
            SuggestLocs(new putaway_detail { OWNER_ID = putawatyDetail.OWNER_ID, SKU_ID = putawatyDetail.SKU_ID, KEY_LOT = putawatyDetail.FROM_KEY_LOT });
        }

        /// <summary>
        /// 取推荐的库位
        /// </summary>
        /// <returns></returns>
        public List<string> GetLocs()
        {
            // Null until the first suggestion runs. A run that stops with a business error leaves
            // the previous result in place.
            return locIds;
        }
        #endregion
    }
}
