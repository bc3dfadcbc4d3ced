/*
 * Works out total row counts for inventory queries by lot, location, LPN and case. IsCanGetCount
 * allows a count only when one is requested and every condition field is a property of
 * inv_lot_loc_lpn_case, location or lot_attribute. SetVInvLotLocLpnCaseCount builds the count SQL
 * from a base statement. It adds the grouped conditions with AVAILABLE_QTY expanded, an optional
 * caller clause, and the user-identity filter with bare column names qualified by type name. It
 * then stores the result in PageInfo.TotalCount.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Misc;
using Quantum.FrameWorkCore.Exceptions;
using Quantum.FrameWorkCore.Log;
using SCM.Contract.Configration;
using SCM.RoleManage.DTO;
using SCM.RoleManage.Service;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Configration;
using SCM.WMS7.DTO.CustomException;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.QueryDBSql;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.RegularExpressions;

namespace SCM.WMS7.Service.Inv
{
    public class InventoryQueryService : IInventoryQueryService
    {
        

        IWmsWorkContext _unity;
        CrudRepositoryBase _repo;
        UnitOfWork<scmwmsContext> _unitofWork;
        public bool IsCanGetCount(SearchParameters searchParam)
        {
            // A null search, or one that did not ask for a total, never gets a count.
            if(searchParam==null || !searchParam.PageInfo.IsGetTotalCount)
            {
              return false;
            }
            // With no conditions, no field can fall outside the three types, so counting is
            // allowed.
            if (!searchParam.QueryModel.Items.Any())
            {
                return true;
            }
            List<string> lstLotLocLpnCaseProperties = typeof(inv_lot_loc_lpn_case)
                .GetProperties().Select(s=>s.Name).ToList();
            List<string> lstLocProperties = typeof(Model.Models.location)
                .GetProperties().Select(s => s.Name).ToList();
            List<string> lstLotProperties = typeof(lot_attribute)
                .GetProperties().Select(s => s.Name).ToList();
          
            // Matching is exact and case-sensitive; a single condition field such as "Foo" that is
            // on none of the three types makes the result false.
            foreach (ConditionItem item in searchParam.QueryModel.Items)
            {
                if (!lstLotLocLpnCaseProperties.Contains(item.Field)
                    && !lstLocProperties.Contains(item.Field)
                    && !lstLotProperties.Contains(item.Field))
                {
                    return false;
                }
            }
            return true;
        }
        public void  SetVInvLotLocLpnCaseCount(SearchParameters searchParam, string sqlWhere = null)
        {
            // These three types are reused below to qualify bare column names in the user filter.
            List<Type> lstExcludes = new List<Type>() { typeof(inv_lot_loc_lpn_case), typeof(Model.Models.location), typeof(lot_attribute) };
            CommonMethod.FullSearchParameter(searchParam, lstExcludes); 

            string sqlWhereEnhanceGroup = searchParam.GetSqlWhereEnhanceGroup();
            string sql = InvQueryDBSql.QueryInvLotLocLpnCaseCountSql;
            if (!string.IsNullOrWhiteSpace(sqlWhereEnhanceGroup))
            {
                // Plain substring replacement turns AVAILABLE_QTY into inventory less allocated,
                // picked, putaway, takeup and hold quantities; e.g. 100 − 20 − 10 − 0 − 0 − 0 =
                // 70.
                sqlWhereEnhanceGroup = sqlWhereEnhanceGroup.Replace("AVAILABLE_QTY", "(INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY)");
                // Each fragment is joined with AND, so the base SQL must already end in a WHERE
                // clause it can extend.
                sql = string.Format("{0} AND {1} ", sql, sqlWhereEnhanceGroup);
            }
            if (!string.IsNullOrWhiteSpace(sqlWhere))
            {
                sql = string.Format("{0} AND {1} ", sql, sqlWhere);
            }
            var sb = CommonMethod
                .FilterDataByUserIdentity<VInvLotLocLpnCaseQueryDTO, vinv_lot_loc_lpn_case>(searchParam, DTO.Enum.MercyType.InvQueryByLot_LOC_LPN_CASE, "PC",true);
            if (!string.IsNullOrWhiteSpace(sb.ToString()))
            {
                // Double quotes become single quotes so the fragment's literals read as SQL string
                // literals.
                string sql_ = sb.ToString().Replace("\"", "'");
                var propertiesDic = lstExcludes.ToDictionary(k=>k.Name,v=>
                    v.GetProperties().Select(s => s.Name).ToList());
                foreach (KeyValuePair<string,List<string>> kvp in propertiesDic)
                {
                    foreach (string field in kvp.Value)
                    {
                        if (sql_.Contains(field))
                        {
                            // The lookarounds skip names already preceded by a dot or touching
                            // other word characters, so only bare names get prefixed; a field on
                            // several types takes the first type's name, because once prefixed it
                            // is preceded by a dot.
                            sql_ = Regex.Replace(sql_, @"(?<![\w.])" + Regex.Escape(field) + @"(?![\w.])", string.Format("{0}.{1}", kvp.Key, field));
                        }
                    }
                }
                sql = string.Format("{0} AND {1} ", sql, sql_);
            }

            // The method returns nothing; its only output is this count written back onto the
            // search's page info.
            searchParam.PageInfo.TotalCount = _repo.SqlCount(sql);
        }
    }
}
