/*
 * Resolves which model Type and which key values apply to the current OrgData, given a
 * receipt-related table name and an optional field. GetPrimaryKeyDic chooses the table entry and
 * may swap its Type by field. It then runs the base's key routine for the entry's ParamType. Key
 * fields are RECEIPT_ID, plus RECEIPT_LINE_ID for details, and history rows use DETAIL_ID.
 */
using Quantum.Framework;
using Quantum.Framework.Core.NetCore.Utils;
using SCM.Contract.WMS7;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultProcessor
{
    public class InBoundTableData : TableDataProvide
    {
        private readonly IWmsWorkContext unity;

        public InBoundTableData(IWmsWorkContext unity) : base(unity)
        {
            this.unity = unity;
        }

        /// <summary>
        /// Rebuilt on every read, so changes to an entry taken from it never carry over to later
        /// calls.
        /// </summary>
        protected override Dictionary<string, TableParamter> Tables => new Dictionary<string, TableParamter>
        {
            { "receipt", new TableParamter{ Table = typeof(receipt), ParamType = TableParamType.Primarykey } },
            { "receipt_arrival", new TableParamter{ Table = typeof(receipt_arrival), ParamType = TableParamType.Primarykey } },
            { "receipt_trade_partner", new TableParamter{ Table = typeof(receipt_trade_partner), ParamType = TableParamType.Primarykey } },
            { "receipt_udf", new TableParamter{ Table = typeof(receipt_udf), ParamType = TableParamType.Primarykey } },
            { "receipt_transport", new TableParamter{ Table = typeof(receipt_transport), ParamType = TableParamType.Primarykey } },
            { "receipt_detail", new TableParamter{ Table = typeof(receipt_detail), ParamType = TableParamType.DetailMorePrimarykey } },
            { "receipt_detail_lot", new TableParamter{ Table = typeof(receipt_detail_lot), ParamType = TableParamType.DetailMorePrimarykey } },
            { "receipt_detail_udf", new TableParamter{ Table = typeof(receipt_detail_udf), ParamType = TableParamType.DetailMorePrimarykey } },
            { "receipt_detail_history", new TableParamter{ Table = typeof(receipt_detail_history), ParamType = TableParamType.CombinationDetailPrimarykey } },
        };

        /// <summary>
        /// Returns null when neither this class nor the base knows the table; entries here win over
        /// base entries of the same name.
        /// </summary>
        protected override Tuple<Type, object[]> GetPrimaryKeyDic(string table, string field)
        {
            if (!Tables.ContainsKey(table) && !base.Tables.ContainsKey(table))
            {
                return null;
            }
            var tableParam = Tables.ContainsKey(table) ? Tables[table] : base.Tables[table];
            // With a field, all tables sharing the entry's ParamType are candidates, e.g.
            // receipt_detail_lot gives receipt_detail, receipt_detail_lot and receipt_detail_udf;
            // base tables are used only if this class has none of that kind.
            if (!string.IsNullOrEmpty(field))
            {
                var tables = Tables.Any(w => w.Value.ParamType == tableParam.ParamType)
                    ? Tables.Where(w => w.Value.ParamType == tableParam.ParamType).Select(s => s.Value.Table).ToList()
                    : base.Tables.Where(w => w.Value.ParamType == tableParam.ParamType).Select(s => s.Value.Table).ToList();
                var fieldtype = CheckGetFieldType(tables, field);
                // A non-null match replaces the entry's Type in the returned tuple.
                if (fieldtype != null)
                {
                    tableParam.Table = fieldtype;
                }
            }
            object[] primarykey;
            primarykey = PrimaryKeyAction[tableParam.ParamType]();
            return new Tuple<Type, object[]>(tableParam.Table, primarykey);
        }

        protected override object[] GetCombinationDetailPrimarykey()
        {
            // Matched on the base's current tableId; every other table gets no combination key.
            if (tableId == "receipt_detail_history")
            {
                return GetReceiptHistoryPrimaryKey();
            }
            return null;
        }

        private object[] GetReceiptHistoryPrimaryKey()
        {
            // If OrgData has no DETAIL_ID property, the array still holds one element, a null.
            return new object[] { OrgData.GetType().GetProperty("DETAIL_ID")?.GetValue(OrgData) };
        }

        /// <summary>
        /// Throws ArgumentException instead of returning an empty list when OrgData lacks
        /// RECEIPT_ID.
        /// </summary>
        protected override List<PropertyInfo> GetDefaultOrderPrimaryFieldPropertyInfos()
        {
            var receiptID = OrgData.GetType().GetProperty("RECEIPT_ID");
            if (receiptID == null)
            {
                throw new ArgumentException("入库类型,没有找到RECEIPT_ID字段");
            }
            return new List<PropertyInfo> { receiptID };
        }

        /// <summary>
        /// Returns RECEIPT_ID then RECEIPT_LINE_ID, checking each so the exception names the first
        /// one missing.
        /// </summary>
        protected override List<PropertyInfo> GetDefaultDetailPrimaryFieldPropertyInfos()
        {
            var receiptID = OrgData.GetType().GetProperty("RECEIPT_ID");
            if (receiptID == null)
            {
                throw new ArgumentException("入库类型,没有找到RECEIPT_ID字段");
            }
            var lineID = OrgData.GetType().GetProperty("RECEIPT_LINE_ID");
            if (lineID == null)
            {
                throw new ArgumentException("入库类型,没有找到RECEIPT_LINE_ID字段");
            }
            return new List<PropertyInfo> { receiptID, lineID };
        }
    }
}
