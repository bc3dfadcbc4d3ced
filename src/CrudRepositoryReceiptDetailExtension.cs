/*
 * Reads receipt_detail data for one receipt id by building raw SQL strings and running them
 * directly against the database, instead of using copies already held by the context. GetAllStatus
 * returns the distinct status codes through the context reached by reflection. Reload returns
 * whole rows through the repository's own SqlQuery.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System.Linq;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using AutoMapper;
using WmsAutoMapper;
using Dapper;
using System.Dynamic;
using Quantum.FrameWorkCore.Utility;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 收货明细单库方法扩展
    /// </summary>
    /// <remarks>
    /// 暂时建立了了一个单库的扩展，入ASN收货后，ASN收货后由触发器进行段数据更新，因此查询sql原子性无法实现
    /// 需要进行重新加载
    /// </remarks>
    public static class CrudRepositoryReceiptDetailExtension
    {
        /// <summary>
        /// 根据指定的预收货单号获取所有的收货明细的状态
        /// </summary>
        /// <param name="cr"></param>
        /// <param name="orderId"></param>
        /// <returns></returns>
        public static List<int> GetAllStatus(this CrudRepository<receipt_detail> cr, string orderId)
        {
            // orderId is passed through ReplaceSQLInject and then placed inside single quotes in
            // the SQL text.
            string sql = "SELECT DISTINCT RECEIPT_STATUS_SC FROM RECEIPT_DETAIL WHERE RECEIPT_ID = '" + orderId.ReplaceSQLInject() + "'";
            // A receipt with no detail rows gives an empty list.
            return GetContent(cr).Database.SqlQuery<int>(sql).ToList();
        }

        /// <summary>
        /// 指定的预收货单号获取预收货明细结果集
        /// </summary>
        /// <returns></returns>
        public static List<receipt_detail> Reload(this CrudRepository<receipt_detail> cr, string orderId)
        {
            string sql = "SELECT * FROM RECEIPT_DETAIL WHERE RECEIPT_ID = '" + orderId.ReplaceSQLInject() + "'";            
            // Rows come back as receipt_detail objects built by the repository's SqlQuery, not
            // through this file's GetContent.
            return cr.SqlQuery(sql);
        }

        static DbContext GetContent(CrudRepository<receipt_detail> cr)
        {
            return typeof(CrudRepository<receipt_detail>).GetField("Context", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(cr) as DbContext;
        }
    }
}
