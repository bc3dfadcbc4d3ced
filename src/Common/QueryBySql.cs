using System;
using System.Collections.Generic;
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
/// query type. _querySqlEntity must be assigned before Init is called, or Init throws on the first
/// line.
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
