/*
 * Builds and runs raw SQL queries for count-sheet detail and inventory card data. It picks the SQL
 * template by the warehouse database type, turns search items into WHERE fragments, and fills the
 * template's slots with string.Format. Caller-supplied sort text is used only when it matches a
 * pattern of word characters, dots, commas and whitespace. Owner, SKU, location and count values
 * are passed as query arguments, not formatted into the text.
 */
using Microsoft.Extensions.DependencyInjection;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.Contract.ConvertValue;
using SCM.Contract.Log;
using SCM.Contract.WebWork;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 库存信息服务
    /// </summary>
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 获取盘点单明细
        /// </summary>
        /// <param name="invcountid"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public List<TorbezaInvCountQuery> ZCGetInvCountDetail(string invcountid, string type, string orderby)
        {
            var repository = pubunity.Resolve<WMSCrudRepository>();
            // If orderby is empty or has any character outside word characters, dot, comma and
            // whitespace, the default location order is used. For example, "QTY DESC" is kept, but
            // "QTY;DROP" falls back to "L.PK_LOGICAL_LOC".
            if (string.IsNullOrEmpty(orderby) || !Regex.IsMatch(orderby, @"^[\w.,\s]+$"))
            {
                orderby = "L.PK_LOGICAL_LOC";
            }
            //增加库位左右联动
            else
            {
                // The replacement runs only on text that passed the pattern check. It maps the
                // FST_/REC_ column names to the L1/L2 aliases, so "FST_PK_LOGICAL_LOC DESC"
                // becomes "L1.PK_LOGICAL_LOC DESC".
                orderby = orderby.Replace("FST_PK_LOGICAL_LOC", "L1.PK_LOGICAL_LOC").Replace("REC_PK_LOGICAL_LOC", "L2.PK_LOGICAL_LOC");
            }

            return repository.SetOrderBy(orderby).SqlQueryByParams<TorbezaInvCountQuery>(DBCustomizationSql.invcountdetailSql, invcountid, type);

        }

        #region 盘点管理
        /// <summary>
        /// 盘点卡
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <param name="ownerid"></param>
        /// <returns></returns>
        public List<VInvGrpCardOrLocQueryDTO> GetInvCardData(SearchParameters seachParameters, string ownerid)
        {
            var unity = UnityTool.GetUnityContainer();
            var repository = unity.Resolve<CrudRepositoryBase>();
            var whConfig = unity.Resolve<WHConfigQueryDTO>();
            // The upper-cased type is the name used to resolve the IInventorySql template set
            // below.
            string sqlType = whConfig.WH_DATABASE_TYPE.ToUpper();

            //LOT参数
            SearchParameters lotSearchModel = new SearchParameters();

            // The QTY items are copied before they are removed, so they build their own condition
            // in the template's {3} slot. The match is case-sensitive and catches any field name
            // containing "QTY".
            lotSearchModel.QueryModel.Items.AddRange(seachParameters.QueryModel.Items.Where(w => w.Field.Contains("QTY")));
            seachParameters.QueryModel.Items.RemoveAll(r => r.Field.Contains("QTY"));

            if (seachParameters.QueryModel.Items.Any())
            {
                seachParameters.QueryModel.Items.ForEach(f =>
                {
                    // Each remaining field is rewritten through GetDbField with this type-to-table
                    // map before the WHERE text is built.
                    f.Field = GetDbField(f.Field, new Dictionary<Type, string>
                    {
                        { typeof(inv_lot_loc_lpn_case),"INV_LOT_LOC_LPN_CASE"},
                        { typeof(lot_attribute),"LOT_ATTRIBUTE"},
                        { typeof(sku),"SKU"},
                        { typeof(lpn),"LPN"}
                    });
                });
            }

            string where = seachParameters.GetSqlWhere();

            // The " AND " prefix lets the fragment join the template's existing WHERE. An empty
            // condition adds nothing.
            if (!string.IsNullOrEmpty(where))
            {
                where = string.Format(" AND {0} ", where);
            }

            string QTYwhere = lotSearchModel.GetSqlWhere();

            if (!string.IsNullOrEmpty(QTYwhere))
            {
                QTYwhere = string.Format(" AND {0} ", QTYwhere);
            }

            var inventorySql = unity.ResolveByName<IInventorySql>(sqlType);
            // Passing "{0}" as an argument keeps a literal {0} in the result for ownerid in the
            // query call. Slot {1} gets the filters, {2} the optional ORDER BY and {3} the
            // quantity filters.
            string sql = string.Format(inventorySql.GetInvCardMain(), "{0}", where, string.IsNullOrEmpty(seachParameters.PageInfo.SortField) || !Regex.IsMatch(seachParameters.PageInfo.SortField, @"^[\w.,\s]+$") ? "" : $" ORDER BY {seachParameters.PageInfo.SortField}", QTYwhere);

            return repository.SqlQuery<VInvGrpCardOrLocQueryDTO>(sql, ownerid);
        }
        /// <summary>
        /// 获取明细库位数据
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <param name="ownerid"></param>
        /// <returns></returns>
        public List<VInvGrpCardOrLocDetailQueryDTO> GetInvCardDetailData(SearchParameters seachParameters, string ownerid, string skuid, string loc)
        {
            var unity = UnityTool.GetUnityContainer();
            var repository = unity.Resolve<CrudRepositoryBase>();
            var whConfig = unity.Resolve<WHConfigQueryDTO>();
            string sqlType = whConfig.WH_DATABASE_TYPE.ToUpper();
            string where = GetSearchSqlWhere(new List<Type>
            {
                typeof(inv_lot_loc_lpn_case),
                typeof(lot_attribute),
                typeof(sku),
                typeof(lpn)
            }, seachParameters);

            if (!string.IsNullOrEmpty(where))
            {
                where = string.Format(" AND {0} ", where);
            }

            var inventorySql = unity.ResolveByName<IInventorySql>(sqlType);
            // "{0}", "{1}" and "{2}" survive formatting for ownerid, skuid and loc. The filters
            // and the optional ORDER BY are joined into slot {3}.
            string sql = string.Format(inventorySql.GetInvCardDetail(), "{0}", "{1}", "{2}", where + (string.IsNullOrEmpty(seachParameters.PageInfo.SortField) || !Regex.IsMatch(seachParameters.PageInfo.SortField, @"^[\w.,\s]+$") ? "" : " ORDER BY " + seachParameters.PageInfo.SortField));

            return repository.SqlQuery<VInvGrpCardOrLocDetailQueryDTO>(sql, ownerid, skuid, loc);
        }

        /// <summary>
        /// Prefixes each search field with the upper-cased name of the first listed type that has a
        /// property of exactly that name. For example, a field matching a property of
        /// inv_lot_loc_lpn_case becomes "INV_LOT_LOC_LPN_CASE.&lt;field&gt;". Fields with no match
        /// are left as they are. The items are changed in place.
        /// </summary>
        string GetSearchSqlWhere(List<Type> types, SearchParameters seachParameters)
        {
            if (seachParameters.QueryModel.Items != null && seachParameters.QueryModel.Items.Count > 0)
            {
                var typeColumnDic = types.Select(s => new
                {
                    TYPE_NAME = s.Name.ToUpper(),
                    PROPS = s.GetProperties()
                }).ToList();

                foreach (var item in seachParameters.QueryModel.Items)
                {
                    // The list order sets priority: when several types share a property name, the
                    // earliest type wins.
                    var obj = typeColumnDic.FirstOrDefault(f => f.PROPS.FirstOrDefault(p => p.Name == item.Field) != null);

                    if (obj != null)
                    {
                        item.Field = string.Format("{0}.{1}", obj.TYPE_NAME, item.Field);
                    }
                }
            }

            // This also runs when there are no items, so the result is whatever GetSqlWhere gives
            // for an empty query.
            return seachParameters.GetSqlWhere();
        }

        #endregion
    }

}
