/*
 * Resolves replenishment rows. The id "replenishment" loads a replenishment entity by its key, and
 * the GetPrimaryKeyDic override also reaches the base sku and container ids. The default key field
 * is REPLENISHMENT_ID. PreLoadDataBiz, which runs at the end of PreLoadData, queries the
 * repository once for all replenishment ids in a batch.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Common.Helper;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DataDefaultController.Entity;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultProcessor
{
    /// <summary>
    /// 补货
    /// </summary>
    public class ReplenishmentTableData : TableDataProvide
    {
        public ReplenishmentTableData(IWmsWorkContext unity) : base(unity)
        {
            // This class keeps its own repository reference, because the one held by
            // TableDataProvide is private.
            this.repo = unity.Resolve<CrudRepositoryBase>();
        }

        private CrudRepositoryBase repo;
        /// <summary>
        /// 配置模块key:原始表id value:数据配置
        /// </summary>
        protected override Dictionary<string, TableParamter> Tables
        {
            get
            {
                return new Dictionary<string, TableParamter>()
                {
                    { "replenishment",new TableParamter(){Table=typeof(replenishment),ParamType=TableParamType.Primarykey}},
                };
            }
        }
        /// <summary>
        /// 补货类型
        /// </summary>
        /// <param name="table"></param>
        /// <param name="field"></param>
        /// <returns></returns>
        protected override Tuple<Type, object[]> GetPrimaryKeyDic(string table, string field)
        {
            // 特殊的出库操作表
            if (!Tables.ContainsKey(table) && !base.Tables.ContainsKey(table)) { return null; }

            // An id in this class's map wins over a base entry with the same id.
            TableParamter tableParam = Tables.ContainsKey(table) ? Tables[table] : base.Tables[table];
            var k1 = new object[] { };
            if (!string.IsNullOrEmpty(field))
            {
                // The field-based type search uses this map when it has a table with the same
                // strategy, and otherwise uses the base map. For example, "sku_udf" with a field
                // searches the base sku tables.
                var types = Tables.Any(w => w.Value.ParamType == tableParam.ParamType) ? Tables.Where(w => w.Value.ParamType == tableParam.ParamType).Select(s => s.Value.Table).ToList() : base.Tables.Where(w => w.Value.ParamType == tableParam.ParamType).Select(s => s.Value.Table).ToList();
                var t = CheckGetFieldType(types, field);
                if (t != null)
                {
                    tableParam.Table = t;
                }
            }

            k1 = PrimaryKeyAction[tableParam.ParamType].Invoke();
            // A null key returns null, so GetConditionProcessData skips the repository read.
            return k1 == null ? null : new Tuple<Type, object[]>(tableParam.Table, k1);
        }

        /// <summary>
        ///获取主键字段集
        ///默认就补货单数据类型
        /// </summary>
        protected override List<PropertyInfo> GetDefaultOrderPrimaryFieldPropertyInfos()
        {
            // This is used only without a configured PrimaryField. The stored record must expose
            // REPLENISHMENT_ID, or an ArgumentException is thrown.
            var property = OrgData.GetType().GetProperty("REPLENISHMENT_ID");

            if (property == null)
                throw new ArgumentException("补货,没有找到REPLENISHMENT_ID字段");

            return new List<System.Reflection.PropertyInfo>() { property };
        }

        public override void PreLoadDataBiz(IList list)
        {
            if (StringHelper.IsEmpty(list)) { return; }
            List<string> ids = null;
            // Only the first element's base type is checked. For any other batch, ids stays null
            // and nothing is queried.
            if (list[0].GetType().BaseType == typeof(replenishment))
            {
                ids = list.ToList<replenishment>(",").Select(s => s.REPLENISHMENT_ID).ToList();
            }

            // ToList forces the query for every collected id to run here, in a single round trip.
            if (!StringHelper.IsEmpty(ids))
            {
                //缓存的方法，先缓存一次联合索引。。。。但是，如果用的接口的方法，批量存数据在数据库里已经处理优化，不用设置集合的值
                var lls = repo.GetByQuery<replenishment>(a => ids.Contains(a.REPLENISHMENT_ID), true, false).ToList();
            }
        }
    }
}
