/*
 * Reads receipt, pallet and move rows for a sync feed and writes sync flags back, each method
 * resolving its own unit of work from the work context it is given. The query methods share one
 * pattern: take stored SQL from DBSql, split comma-separated filters into lists, pass them with
 * any single values to the repository's SqlFormat, turn its arguments into parameters with
 * GetDbParameters, and run the query through CommonMethod.GetDataDt2. The dynamic result is cast
 * to DataTable. The update methods build their statements in place and execute them directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Dapper;
using MySqlConnector;
using SCM.WMS7.Model.DTO;
using SCM.WMS7.Model.DTO.BaseInfo;
using SCM.WMS7.Model.DTO.Receipt;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Model.DTO.Communal;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 有关基础信息的一切操作
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        public DataTable ZalnolorGetFeeBackReceipt(string orderType, IWmsWorkContext tmpUntity)
        {
            var unitOfWork = tmpUntity.Resolve<UnitOfWork<scmwmsContext>>();
            var dbSql = tmpUntity.Resolve<WMSCrudRepository>();
            // RemoveEmptyEntries drops blank items, so "A,,B," gives ["A","B"] and an empty
            // orderType gives an empty list.
            var sql = DBSql.GetZalnolorFeeBackReceiptSql;
            (var sqlStr, dynamic args) = dbSql.SqlFormat(sql, orderType.Split(",",StringSplitOptions.RemoveEmptyEntries).ToList());
            dynamic data = CommonMethod.GetDataDt2(unitOfWork.DataContext, sqlStr, paramVals: dbSql.GetDbParameters(args));
            return (DataTable)data;
        }
		
        public bool ZalnolorUpdateReceiptFlag(List<string> listIds, IWmsWorkContext tmpUntity)
        {
            // Each id is passed through ReplaceSQLInject before it is bound, so the stored flag
            // matches the cleaned value, not the raw input.
            listIds = listIds.Select(r => StringUtil.ReplaceSQLInject(r)).ToList();
            var unitOfWork = tmpUntity.Resolve<UnitOfWork<scmwmsContext>>();
            // Builds one numbered parameter per id; for ["g1","g2"] the names are @id0 and @id1. A
            // null id is bound as DBNull.
            var parameters = listIds.Select((r, i) => new MySqlParameter("@id" + i, (object)r ?? DBNull.Value)).ToArray();
            // With no ids the clause becomes IN (''), which keeps the statement valid SQL instead
            // of an empty IN ().
            var inList = parameters.Length > 0 ? string.Join(",", parameters.Select(p => p.ParameterName)) : "''";
            var strSql = string.Format(@"UPDATE receipt_detail_history SET IS_EDI_SYNC_FLG='Y' WHERE guid  IN ({0})", inList);
            CommonMethod.ExecSql(unitOfWork.DataContext, strSql, parameters);
            // Returns true whatever the number of rows updated.
            return true;
        }

        public DataTable ZalnolorGetInPalletInfoReceipt(string whid, string orderType, IWmsWorkContext tmpUntity)
        {
            var unitOfWork = tmpUntity.Resolve<UnitOfWork<scmwmsContext>>();
            var dbSql = tmpUntity.Resolve<WMSCrudRepository>();
            // The values go to SqlFormat in the order whid, then the order-type list, which must
            // match the placeholders in the stored SQL.
            var sql = DBSql.ZalnolorGetInPalletInfoReceiptSql;
            (var sqlStr, dynamic args) = dbSql.SqlFormat(sql, whid, orderType.Split(",",StringSplitOptions.RemoveEmptyEntries).ToList());
            dynamic data = CommonMethod.GetDataDt2(unitOfWork.DataContext, sqlStr, paramVals: dbSql.GetDbParameters(args));
            return (DataTable)data;
        }

        public DataTable ZalnolorGetInPalletInfoReceipts(string orderType, string owerid, IWmsWorkContext tmpUntity)
        {
            var unitOfWork = tmpUntity.Resolve<UnitOfWork<scmwmsContext>>();
            var dbSql = tmpUntity.Resolve<WMSCrudRepository>();
            // owerid comes second in the signature but is passed first to SqlFormat, following the
            // placeholder order of this SQL.
            var sql = DBSql.ZalnolorGetInPalletInfoReceiptSqls;
            (var sqlStr, dynamic args) = dbSql.SqlFormat(sql, owerid, orderType.Split(",",StringSplitOptions.RemoveEmptyEntries).ToList());
            dynamic data = CommonMethod.GetDataDt2(unitOfWork.DataContext, sqlStr, paramVals: dbSql.GetDbParameters(args));
            return (DataTable)data;
        }

        public DataTable ZalnolorGetInPalletInfoReceiptHistory(string whid, string orderType, IWmsWorkContext tmpUntity)
        {
            var unitOfWork = tmpUntity.Resolve<UnitOfWork<scmwmsContext>>();
            var dbSql = tmpUntity.Resolve<WMSCrudRepository>();
            var sql = DBSql.ZalnolorGetInPalletInfoReceiptHistorySql;
            (var sqlStr, dynamic args) = dbSql.SqlFormat(sql, whid, orderType.Split(",",StringSplitOptions.RemoveEmptyEntries).ToList());
            dynamic data = CommonMethod.GetDataDt2(unitOfWork.DataContext, sqlStr, paramVals: dbSql.GetDbParameters(args));
            return (DataTable)data;
        }

        public DataTable ZalnolorGetMovePalletInfo(string moveMode, string moveType, IWmsWorkContext tmpUntity)
        {
            var unitOfWork = tmpUntity.Resolve<UnitOfWork<scmwmsContext>>();
            var dbSql = tmpUntity.Resolve<WMSCrudRepository>();
            // Both filters become lists, moveMode first and moveType second.
            var sql = DBSql.ZalnolorGetMovePalletInfoSql;
            (var sqlStr, dynamic args) = dbSql.SqlFormat(sql, moveMode.Split(",",StringSplitOptions.RemoveEmptyEntries).ToList(), moveType.Split(",",StringSplitOptions.RemoveEmptyEntries).ToList());
            dynamic data = CommonMethod.GetDataDt2(unitOfWork.DataContext, sqlStr, paramVals: dbSql.GetDbParameters(args));
            return (DataTable)data;
        }

        /// <summary>
        /// 通用方法，实现各业务表的数据同步
        /// </summary>
        /// <returns>受影响的行数；参数为空时返回0</returns>
        public int UpdateSyncFlag(string tableName, List<string> filterField, string FilterWhere, IWmsWorkContext tmpUntity)
        {
            var unitOfWork = tmpUntity.Resolve<UnitOfWork<scmwmsContext>>();
            string errorInfo = string.Empty;
            // The checks only collect messages; the text is never returned or thrown, and any
            // failure just makes the method return 0.
            if (string.IsNullOrEmpty(tableName))
            {
                errorInfo += C.R("BaseInfoService_000299 .");
            }
            if (filterField == null || filterField.Count < 1)
            {
                errorInfo += C.R("BaseInfoService_000300 .");
            }
            if (string.IsNullOrEmpty(FilterWhere))
            {
                errorInfo += C.R("BaseInfoService_000301 .");
            }
            if (!string.IsNullOrEmpty(errorInfo))
            {
                return 0;
            }
            string filter = string.Empty;
            // Joins the set-clause fragments with commas; ["A='Y'","B=1"] becomes "A='Y',B=1"
            // after the trailing comma is trimmed.
            for (int i = 0; i < filterField.Count; i++)
            {
                filter += filterField[i] + ",";
            }
            filter = filter.TrimEnd(',');
            // All three inputs are inserted as raw SQL text, so the example above with table t and
            // where "id=5" gives " UPDATE t SET A='Y',B=1 WHERE id=5".
            string sqlstring = string.Format(" UPDATE {0} SET {1} WHERE {2}", tableName, filter, FilterWhere);
            // The count of affected rows from ExecuteSqlRaw is the return value.
            return unitOfWork.DataContext.Database.ExecuteSqlRaw(sqlstring);
        }
    }
}
