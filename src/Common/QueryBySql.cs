using System;
using System.Collections.Generic;
using System.Text;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Dapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.Setting;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.DB;
namespace SCM.WMS7.Service.Common{
/// <summary>
/// Fills a QueryBySql entity with the search SQL, count SQL and result entity types for a named
/// query type, and runs that SQL (GetQueryModeList).
/// </summary>
public class QueryBySql
    {
        #region 属性
        /// <summary>
        /// 查询实体
        /// </summary>
        public DTO.Other.QueryBySqlEntity _querySqlEntity;
        private IWmsWorkContext _unity;
        /// <summary>
        /// CrudRepositoryBase对象
        /// </summary>
        private CrudRepositoryBase _repo;

        private UdfMethod _udfmethod;
        private UnitOfWork<scmwmsContext> _unitofWork;
        #endregion
        #region 方法
        /// <summary>
        /// The work context, its repository and an empty query entity.
        /// </summary>
        public QueryBySql(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _querySqlEntity = new DTO.Other.QueryBySqlEntity();
        }

        /// <summary>
        /// Runs the search SQL Init chose: the search's conditions (each field qualified by the
        /// first of the query's entity types that has it), the user's data rights for mercyType on
        /// the equipment type (PC when none), the extra where fragment, the search's sort and page;
        /// the rows come back as TDto.
        /// </summary>
        public IEnumerable<TDto> GetQueryModeList<TModel, TDto>(SearchParameters searchParameters, string mercyType, string equipmentType, string extraWhere) where TModel : class
        {
            var where = new StringBuilder();
            var searchWhere = CommonMethod.GetSearchSqlWhere(_querySqlEntity.EntityTypes, searchParameters);
            if (!string.IsNullOrWhiteSpace(searchWhere))
            {
                where.Append(" AND ").Append(searchWhere);
            }
            var authWhere = CommonMethod.FilterDataByUserIdentity<TDto, TModel>(searchParameters, mercyType, string.IsNullOrEmpty(equipmentType) ? "PC" : equipmentType).ToString();
            if (!string.IsNullOrWhiteSpace(authWhere))
            {
                where.Append(" AND ").Append(authWhere);
            }
            if (!string.IsNullOrWhiteSpace(extraWhere))
            {
                where.Append(" AND ").Append(extraWhere);
            }
            var page = searchParameters.PageInfo;
            var orderBy = string.IsNullOrEmpty(page.SortField) ? string.Empty : " ORDER BY " + page.SortField;
            var limit = page.IsPaging && page.PageSize > 0 && page.PageSize < int.MaxValue
                ? $" LIMIT {Math.Max(page.CurrentPage - 1, 0) * page.PageSize},{page.PageSize}"
                : string.Empty;
            var rows = _repo.SqlQuery<TModel>(string.Format(_querySqlEntity.SearchSql, where, orderBy, limit), null);
            return WmsAutoMapper.Mapper.Map<List<TModel>, List<TDto>>(rows.ToList());
        }

        public void Init(string queryType)
        {
            // The query type is stored before Full runs because Full selects its SQL by reading it
            // back from the entity.
            _querySqlEntity.queryType = queryType;
            Full();
        }
        /// <summary>
        /// 全部
        /// </summary>
        private void Full()
        {
            switch (_querySqlEntity.queryType)
            {
                case "OutboundDetail":
                    _querySqlEntity.SearchSql = QueryDBSql.OutboundDBSql.out_OrderDetailSql;
                    _querySqlEntity.SearchCountSql = QueryDBSql.OutboundDBSql.out_OrderDetailCountSql;
                    // These types are the entities the search SQL's rows are mapped into, so the
                    // list has to match the tables that SQL selects.
                    _querySqlEntity.EntityTypes = new List<Type>() {
                        typeof(shipping_order_detail),
                        typeof(shipping_detail_lot),
                        typeof(shipping_detail_udf),
                        typeof(sku),
                        typeof(shipping_trade_partner),
                        typeof(shipping_udf),
                        typeof(shipping_order),
                        typeof(shipping_transport),
                        typeof(uom)};
                    break;
                case "LOT_LOC_LPN_CASE":
                    _querySqlEntity.SearchSql = QueryDBSql.InvQueryDBSql.QueryInvLotLocLpnCase;
                    _querySqlEntity.SearchCountSql = QueryDBSql.InvQueryDBSql.QueryInvLotLocLpnCaseCountSql;
                    // When the inventory SQL changes its joined tables, this list needs the same
                    // change.
                    _querySqlEntity.EntityTypes = new List<Type>() {
                        typeof(inv_lot_loc_lpn_case),
                        typeof(lot_attribute),
                        typeof(location),
                        typeof(zone),
                        typeof(lpn),
                        typeof(owner),
                        typeof(sku),
                        typeof(sku_rule),
                        typeof(receipt),
                        typeof(vendor),
                        typeof(pack_detail),
                        typeof(sku_barcode),
                        typeof(uom)};
                    break;
                // An unknown query type leaves SearchSql, SearchCountSql and EntityTypes exactly
                // as they were, with no error raised.
                default:
                    return;
            }
        }
        #endregion
    }
}
