/*
 * Two helpers for a feedback job on orders, each working through the unit of work resolved from a
 * caller-supplied work context. One runs a prepared query for order rows, filtered by a
 * comma-separated list of order types. The other marks the given shipping pick rows with
 * EDI_SYNC_FLG='Y' using one bound parameter per id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.Contract.WebWork.IService;
using Quantum.FrameWorkCore.Domain.Model;
using Quantum.Framework;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Mobile;
using SCM.WMS7.Service.Tools;
using System.Security.Cryptography;
using System.Linq.Expressions;

using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.CommandEx.Common;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.Model.Models;
using MySqlConnector;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// BaseService服务接口实现
    /// </summary>

    public partial class BaseInfoService
    {
        /// <summary>
        /// 异常回传-单据明细
        /// </summary>
        /// <param name="orderType"></param>
        /// <param name="tmpUntity"></param>
        /// <returns></returns>
        public DataTable ZalnolorGetFeeBackOrder(string orderType, IWmsWorkContext tmpUntity)
        {
            var _unitOfWork = tmpUntity.Resolve<UnitOfWork<scmwmsContext>>();

            var _crudrepPository = tmpUntity.Resolve<WMSCrudRepository>();

            string sql = DBSql.GetZalnolorFeeBackOrderSql;

            // The order types are split on commas with empty entries dropped, so "A,B," becomes
            // ["A","B"]. The list is passed as one argument for SqlFormat to expand, and it
            // returns the SQL text in Item1 and the values in Item2.
            var sqlBuild = _crudrepPository.SqlFormat(sql, new object[] { orderType.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList<string>() });

            return CommonMethod.GetDataDt2(_unitOfWork.DataContext, sqlBuild.Item1, _crudrepPository.GetDbParameters(sqlBuild.Item2));
        }

        /// <summary>
        /// 异常回传-更新单据状态
        /// </summary>
        /// <param name="listIds"></param>
        /// <param name="tmpUntity"></param>
        /// <returns></returns>
        public bool ZalnolorUpdateOrderFlag(List<string> listIds, IWmsWorkContext tmpUntity)
        {
            // Each id is passed through ReplaceSQLInject before being bound as a parameter below.
            listIds = listIds.Select(r => r.ReplaceSQLInject()).ToList();//sql防注入

            var _unitOfWork = tmpUntity.Resolve<UnitOfWork<scmwmsContext>>();

            // An empty list returns true without touching the database, which also avoids building
            // an empty IN () clause.
            if (listIds.Count == 0)
            {
                return true;
            }
            // Three ids produce @pickId0, @pickId1 and @pickId2, giving WHERE pick_id IN
            // (@pickId0,@pickId1,@pickId2).
            DbParameter[] parameters = listIds.Select((id, index) => (DbParameter)new MySqlParameter("@pickId" + index, id)).ToArray();
            string strSql = string.Format(@"UPDATE shipping_pick_detail SET EDI_SYNC_FLG='Y' WHERE pick_id IN ({0})", string.Join(",", parameters.Select(p => p.ParameterName)));
            CommonMethod.ExecSql(_unitOfWork.DataContext, strSql, parameters);
            // Returns true whenever ExecSql returns; the number of rows updated is not checked.
            return true;
        }
    }
}
