/*
 * Resolves shipping-related rows for an outbound record. Order-level tables are keyed by
 * SHIPPING_ORDER_ID, detail tables by SHIPPING_ORDER_ID plus ORDER_LINE_ID, and the wave tables by
 * keys read from the shipping order itself. For "wave" and "wave_detail", the combination hooks
 * first load shipping_order through GetConditionProcessData and then read WAVE_ID (and
 * SHIPPING_ORDER_ID) from that row. Those lookups therefore make two repository reads and leave
 * tableId set to "shipping_order". The GetPrimaryKeyDic override also accepts the base sku and
 * container ids, which this class's own map does not contain.
 */
using Quantum.Framework;
using SCM.WMS7.DataDefaultController.Entity;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultProcessor
{
    public class OutBoundTableData : TableDataProvide
    {
        IWmsWorkContext unity;

        public OutBoundTableData(IWmsWorkContext unity) : base(unity)
        {
            this.unity = unity;
        }

        protected override Dictionary<string, TableParamter> Tables
        {
            get
            {
                return new Dictionary<string, TableParamter>()
                {
                    { "shipping_order",new TableParamter(){Table=typeof(shipping_order),ParamType=TableParamType.Primarykey }},
                    { "shipping_trade_partner",new TableParamter(){Table=typeof(shipping_trade_partner),ParamType=TableParamType.Primarykey }},
                    { "shipping_udf",new TableParamter(){Table=typeof(shipping_udf),ParamType=TableParamType.Primarykey }},
                    { "shipping_transport",new TableParamter(){Table=typeof(shipping_transport),ParamType=TableParamType.Primarykey }},
                    { "shipping_order_detail",new TableParamter(){Table=typeof(shipping_order_detail),ParamType=TableParamType.DetailMorePrimarykey}},
                    { "shipping_detail_udf",new TableParamter(){Table=typeof(shipping_detail_udf),ParamType=TableParamType.DetailMorePrimarykey }},
                    { "wave",new TableParamter(){Table=typeof(wave),ParamType=TableParamType.CombinationPrimarykey }},
                    { "wave_detail",new TableParamter(){Table=typeof(wave_detail),ParamType=TableParamType.CombinationDetailPrimarykey }},
                };
            }
        }

        /// <summary>
        /// 出库类型多个分支
        /// </summary>
        /// <param name="table"></param>
        /// <param name="field"></param>
        /// <returns></returns>
        protected override Tuple<Type, object[]> GetPrimaryKeyDic(string table, string field)
        {
            // 特殊的出库操作表
            if (!Tables.ContainsKey(table) && !base.Tables.ContainsKey(table)) { return null; }

            // An id present in this class's map wins over a base entry with the same id.
            TableParamter tableParam = Tables.ContainsKey(table) ? Tables[table] : base.Tables[table];
            var k1 = new object[] { };
            if (!string.IsNullOrEmpty(field))
            {
                // The type search stays within this class's map when it holds any table with the
                // same key strategy, and otherwise falls back to the base map. For example, for
                // "sku" no outbound table uses SkuMorePrimarykey, so the base sku tables are
                // searched for the field.
                var types = Tables.Any(w => w.Value.ParamType == tableParam.ParamType) ? Tables.Where(w => w.Value.ParamType == tableParam.ParamType).Select(s => s.Value.Table).ToList() : base.Tables.Where(w => w.Value.ParamType == tableParam.ParamType).Select(s => s.Value.Table).ToList();
                var t = CheckGetFieldType(types, field);
                if (t != null)
                {
                    tableParam.Table = t;
                }
            }

            k1 = PrimaryKeyAction[tableParam.ParamType].Invoke();
            // A null key means the record cannot identify the row yet. GetConditionProcessData
            // then returns null without querying the repository.
            return k1 == null ? null : new Tuple<Type, object[]>(tableParam.Table, k1);
        }

        protected override object[] GetCombinationPrimarykey()
        {
            // tableId was set by GetConditionProcessData just before key building, so this tells a
            // "wave" lookup apart from other combination-key tables, which get no key.
            if (this.tableId == "wave")
            {
                return GetWavePrimaryKey();
            }
            return null;
        }
        protected override object[] GetCombinationDetailPrimarykey()
        {
            if (this.tableId == "wave_detail")
            {
                return GetWaveDetailPrimaryKey();
            }
            return null;
        }

        private object[] GetWavePrimaryKey()
        {
            // This is a nested lookup. It reads the shipping order keyed by the record's
            // SHIPPING_ORDER_ID and overwrites tableId with "shipping_order". The field "WAVE_ID"
            // switches the type to the first primary-key table declaring that property.
            var data = GetConditionProcessData("shipping_order", "WAVE_ID");
            if (data == null) { return null; }
            return new object[] { data.GetType().GetProperty("WAVE_ID").GetValue(data) };
        }
        private object[] GetWaveDetailPrimaryKey()
        {
            var data = GetConditionProcessData("shipping_order", "WAVE_ID");
            if (data == null) { return null; }
            var type = data.GetType();

            // Key parts are WAVE_ID followed by SHIPPING_ORDER_ID, both taken from the loaded
            // shipping order rather than from the original record.
            return new object[] { type.GetProperty("WAVE_ID").GetValue(data), type.GetProperty("SHIPPING_ORDER_ID").GetValue(data) };
        }

        /// <summary>
        ///获取主键字段集
        ///默认就出库单数据类型
        /// </summary>
        protected override List<System.Reflection.PropertyInfo> GetDefaultOrderPrimaryFieldPropertyInfos()
        {
            // This is used only when InitPropertyInfo gave no PrimaryField. The stored record must
            // expose SHIPPING_ORDER_ID, otherwise an ArgumentException is thrown.
            var property = OrgData.GetType().GetProperty("SHIPPING_ORDER_ID");

            if (property == null)
                throw new ArgumentException("出库类型,没有找到SHIPPING_ORDER_ID字段");

            return new List<System.Reflection.PropertyInfo>() { property };
        }

        /// <summary>
        ///获取明细主键字段集
        ///默认就出库单数据类型
        ///重写和标识  ： 明细可重写此方法,以下情况可以不用重写此方法。具体方法逻辑：标识中获取propertyInfo。再到本方法里获取这些逻辑。
        ///也可以重写基类来节省性能
        /// </summary>
        protected override List<System.Reflection.PropertyInfo> GetDefaultDetailPrimaryFieldPropertyInfos()
        {
            // This is reached only when the configured property map has neither DetailPrimaryField
            // nor the PrimaryField and PrimaryDetailField pair.
            var spoproperty = OrgData.GetType().GetProperty("SHIPPING_ORDER_ID");
            if (spoproperty == null)
                throw new ArgumentException("出库类型,没有找到SHIPPING_ORDER_ID字段");
            var orderlineproperty = OrgData.GetType().GetProperty("ORDER_LINE_ID");
            if (orderlineproperty == null)
                throw new ArgumentException("出库类型,没有找到ORDER_LINE_ID字段");

            // The list order, SHIPPING_ORDER_ID then ORDER_LINE_ID, becomes the order of the key
            // values passed to GetByID.
            return new List<System.Reflection.PropertyInfo>() { spoproperty, orderlineproperty };
        }
    }
}
