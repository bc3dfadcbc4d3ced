/*
 * Counts and pages inventory rows keyed by lot, location and LPN. On Oracle,
 * SearchVInvLotLocLpnQuery hands the whole search to a shared query-mode service. Otherwise it
 * fills fixed SQL templates with MySQL-style paging, keeping quantity conditions apart from plain
 * ones, and rewrites searchParam.QueryModel.Items during the call before giving the caller its
 * list back. IsCanGetCount reports whether every condition lies on the three tables that
 * SetVInvLotLocLpnCaseCount counts over. That method builds a count with AVAILABLE_QTY expanded
 * and with table-qualified permission filters.
 */
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Base;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.QueryDBSql;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// 实时数据库查询
    /// </summary>
    public class InventoryQueryService : IInventoryQueryService
    {
        /// <summary>
        /// Context that the constructor resolves services from; the Oracle path also uses it to
        /// fetch IBaseDataServiceEx.
        /// </summary>
        IWmsWorkContext _unity;
        /// <summary>
        /// Repository that answers IsOracle and runs the raw row and count statements.
        /// </summary>
        CrudRepositoryBase _repo;
        UnitOfWork<scmwmsContext> _unitofWork;

        /// <summary>
        /// Resolves the repository and unit of work once, so every call on this instance uses the
        /// same two objects.
        /// </summary>
        public InventoryQueryService(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
        }

        #region 库存查询(按:LOT/LOC/LPN)


        /// <summary>
        /// Returns one page of rows and writes the full match count to
        /// searchParam.PageInfo.TotalCount. Items is replaced during the call and put back only at
        /// the end, so no other call may use the same searchParam meanwhile.
        /// </summary>
        public List<VInvLotLocLpnQueryDTO> SearchVInvLotLocLpnQuery(SearchParameters searchParam)
        {
            //判断数据库类型为orcle使用原来方法查询
            if (_repo.IsOracle())
            {
                // Returns at once, so none of the Items rewriting or TotalCount handling below
                // applies on Oracle.
                return _unity.Resolve<IBaseDataServiceEx>().GetQueryModeList<vinv_lot_loc_lpn, VInvLotLocLpnQueryDTO>(searchParam, MercyType.InvQueryByLot_LOC_LPN, null, "PC");
            }
            List<VInvLotLocLpnQueryDTO> list = new List<VInvLotLocLpnQueryDTO>();
            #region MySql使用SQL查询
            // Quantity columns: conditions on these are kept out of the plain where text and
            // applied through the group-search template instead.
            List<string> groupFields = new List<string> { "INV_QTY", "AVAILABLE_QTY", "ALLOCATED_QTY", "PICKED_QTY", "PUTAWAY_QTY", "HOLD_QTY" };
            ConditionItem searchInvQty = searchParam.QueryModel.Items.FirstOrDefault(n => "INV_QTY" == n.Field);//查询条件中是否包含数量信息
            // New list holding the same ConditionItem objects; restoring it at the end gives the
            // caller back its own conditions, without the INV_QTY not-equal-0 one added below.
            List<ConditionItem> invq = searchParam.QueryModel.Items.ToList();//记录原始查询参数
            List<ConditionItem> search = searchParam.QueryModel.Items.Where(n => groupFields.Contains(n.Field)).ToList();//包含汇总查询字段

            // From here until the restore, Items holds only non-quantity conditions, and that is
            // what the first GetSqlWhere reads.
            searchParam.QueryModel.Items = searchParam.QueryModel.Items.Where(n => !groupFields.Contains(n.Field)).ToList();//搜索查询字段


            if (searchInvQty != null)
            {
                // An INV_QTY condition also adds a plain INV_QTY not-equal-0 filter, while the
                // condition itself goes to the group part; a search on INV_QTY greater than 5
                // yields both.
                searchParam.QueryModel.Items.Add(new ConditionItem("INV_QTY", QueryMethod.NotEqual, 0));//排除数量为0查询
            }
            string sortField = searchParam.PageInfo.SortField;
            string sortDirection = searchParam.PageInfo.SortDirection;
            // Only asc or desc survive, in any letter case and tested after trimming; anything
            // else becomes empty, which leaves ascending, the SQL default. A value that passes is
            // inserted untrimmed.
            if (string.IsNullOrEmpty(sortDirection) || !Regex.IsMatch(sortDirection.Trim(), "^(?i:asc|desc)$"))
            {
                sortDirection = "";
            }
            // An ORDER BY is emitted only when the field holds just letters, digits, underscores
            // and dots. For example, L.LOC with desc gives order by L.LOC desc, while a field
            // containing a space yields a lone space and no sorting.
            string sortFile = !string.IsNullOrEmpty(sortField) && Regex.IsMatch(sortField, @"^[A-Za-z0-9_.]+$")
                ? " order by  " + sortField + " " + sortDirection + " "
                : " ";
            // The offset is (CurrentPage - 1) * PageSize, so page 3 of size 20 gives limit 40, 20
            // and pages count from 1.
            string limint = string.Format(" limit  {0}, {1} ", (searchParam.PageInfo.CurrentPage - 1) * searchParam.PageInfo.PageSize, searchParam.PageInfo.PageSize);

            CommonMethod.FullSearchParameter(searchParam, new List<Type>() { typeof(inv_lot_loc_lpn_case), typeof(location), typeof(lot_attribute), typeof(sku), typeof(sku_rule), typeof(owner), typeof(pack_detail), typeof(uom) });
            string sql = DBSql.vinvLotLocLpnSql;
            // Built from the unformatted template; formatting it with empty sort and limit
            // arguments later counts every match, not one page.
            string countSql = "select count(*) from(" + sql + ") testA ";
            // Stays empty unless there are quantity conditions, so placeholder {3} drops out of
            // the plain template.
            string cow = string.Empty;
            // User-identity filter joined to the plain where text; it is built while Items still
            // lacks the quantity conditions.
            StringBuilder authorityWhere = CommonMethod.FilterDataByUserIdentity<vinv_lot_loc_lpn, VInvLotLocLpnQueryDTO>(searchParam, MercyType.InvQueryByLot_LOC_LPN, "PC", false);
            string sqlWhere = searchParam.GetSqlWhere() + " " + authorityWhere.ToString();
            if (!string.IsNullOrEmpty(sqlWhere.Trim()))
            {
                // A non-blank fragment is joined to the template with a leading And; a blank one
                // is left as is, so {0} inserts only spaces.
                sqlWhere = " And " + sqlWhere;
            }
            // With quantity conditions, both the row and the count statement switch to the group
            // templates. sqlWhere, already built, keeps the plain and permission filters for {0},
            // and cow receives only the quantity conditions for {3}.
            if (search.Any())//如果查询条件中包含汇总字段把内连接的语句改成group by
            {

                sql = DBSql.vinvLotLocLpnSqlGroupSearch;
                // Setting Items to the quantity conditions is what makes the next GetSqlWhere
                // return only them.
                searchParam.QueryModel.Items = search;
                cow = " And " + searchParam.GetSqlWhere();
                countSql = DBSql.vinvLotLocLpnSqlGroupSearchCount;

            }
            // Placeholders: {0} plain and permission filters, {1} ORDER BY, {2} LIMIT, {3}
            // quantity filters.
            sql = string.Format(sql, sqlWhere, sortFile, limint, cow);////防止含中英文，如果用FormatWidth时，EF底层自动把的替换成@
            // Sort and limit are blanked so the total covers all pages.
            countSql = string.Format(countSql, sqlWhere, "", "", cow);
            list = _repo.SqlQuery<VInvLotLocLpnQueryDTO>(sql, null);

            searchParam.PageInfo.TotalCount = _repo.SqlCount(countSql);
            // Reached only when both queries return; if either throws, Items keeps the reduced
            // list.
            searchParam.QueryModel.Items = invq;
            #endregion
            return list;
        }

        /// <summary>
        /// 判断能否直接获取Count
        /// </summary>
        /// <param name="searchParam"></param>
        /// <returns></returns>
        public bool IsCanGetCount(SearchParameters searchParam)
        {
            // Answers true when every condition names a property of inv_lot_loc_lpn_case, location
            // or lot_attribute, the three tables SetVInvLotLocLpnCaseCount counts over. A null
            // search, or one that did not ask for a total, gives false.
            if (searchParam == null || !searchParam.PageInfo.IsGetTotalCount)
            {
                return false;
            }
            if (!searchParam.QueryModel.Items.Any())
            {
                // With no conditions there is nothing to check against the tables.
                return true;
            }
            List<string> inv_lot_loc_lpn_case = typeof(inv_lot_loc_lpn_case).GetProperties().Select(s => s.Name).ToList();
            List<string> location = typeof(location).GetProperties().Select(s => s.Name).ToList();
            List<string> lot_attribute = typeof(lot_attribute).GetProperties().Select(s => s.Name).ToList();

            foreach (var condition in searchParam.QueryModel.Items)
            {
                // Exact, case-sensitive name match; a single Field found on none of the three
                // types, such as a column of another table, ends the loop with false.
                if (!inv_lot_loc_lpn_case.Contains(condition.Field) && !location.Contains(condition.Field) && !lot_attribute.Contains(condition.Field))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 设置vinv_lot_loc_lpn_case的总数     
        /// </summary>
        public void SetVInvLotLocLpnCaseCount(SearchParameters searchParam, string sqlWhere = null)
        {
            // The same three tables that IsCanGetCount checks against; this list also drives the
            // column qualification below.
            var searchtypes = new List<Type>() { typeof(inv_lot_loc_lpn_case), typeof(location), typeof(lot_attribute) };
            CommonMethod.FullSearchParameter(searchParam, searchtypes);

            var newSql = searchParam.GetSqlWhereEnhanceGroup();
            var sql = InvQueryDBSql.QueryInvLotLocLpnCaseCountSql;
            //如果可用字段不直接映射为数据库值,特殊字段处理一下
            if (!string.IsNullOrWhiteSpace(newSql))
            {
                // AVAILABLE_QTY is swapped as plain text for the case table's INV_QTY minus its
                // ALLOCATED, PICKED, PUTAWAY, TAKEUP and HOLD quantities; 100, 20, 10, 5, 0 and 15
                // give 50.
                newSql = newSql.Replace("AVAILABLE_QTY", "(INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY)");
                sql = $"{sql} AND {newSql} ";
            }
            //添加附加的sql条件
            if (!string.IsNullOrWhiteSpace(sqlWhere))
            {
                // Caller text is appended unchanged, after the search filters.
                sql = $"{sql} AND {sqlWhere} ";
            }
            //追加仓库权限
            //工作仓库管理
            StringBuilder authorityWhere = CommonMethod.FilterDataByUserIdentity<VInvLotLocLpnCaseQueryDTO, vinv_lot_loc_lpn_case>(searchParam, MercyType.InvQueryByLot_LOC_LPN_CASE, "PC", true);
            if (!string.IsNullOrWhiteSpace(authorityWhere.ToString()))
            {
                // Double quotes become single quotes, the quote SQL uses for string literals.
                var authorityWhereSql = authorityWhere.ToString().Replace("\"", "'");
                //【防止出现同名字段无法编译 使用 XX.XX的格式】
                var checkDict = searchtypes.ToDictionary(k => k.Name, v => v.GetProperties().Select(s => s.Name).ToList());
                foreach (var item in checkDict)
                {
                    foreach (var check in item.Value)
                    {
                        // The substring test only avoids running the regex for names that cannot
                        // match.
                        if (authorityWhereSql.Contains(check))
                        {
                            // Qualifies whole-word occurrences not already preceded by a dot. For
                            // example, a bare X owned by both inv_lot_loc_lpn_case and location
                            // becomes inv_lot_loc_lpn_case.X on the first pass; the location pass
                            // then skips it because a dot precedes it, so the type met first wins.
                            authorityWhereSql = Regex.Replace(authorityWhereSql, $@"(?<![\w.]){Regex.Escape(check)}(?![\w.])", $"{item.Key}.{check}");
                        }
                    }
                }
                sql = $"{sql} AND {authorityWhereSql} ";
            }

            // The count is the only result; no rows are read.
            searchParam.PageInfo.TotalCount = _repo.SqlCount(sql);
        }


        #endregion


    }
}
