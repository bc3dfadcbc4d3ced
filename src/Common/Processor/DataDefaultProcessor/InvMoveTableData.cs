/*
 * Resolves which model Type and key values apply to the current OrgData for the inventory move
 * tables. The header is keyed by MOVE_ID, and detail rows by MOVE_ID plus LINE_ID, both found by
 * reflection. GetPrimaryKeyDic picks the table entry, may swap its Type by a field, and runs the
 * base's key routine for the entry's ParamType.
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
    public class InvMoveTableData : TableDataProvide
    {
        private readonly IWmsWorkContext unity;

        public InvMoveTableData(IWmsWorkContext unity) : base(unity)
        {
            this.unity = unity;
        }

        /// <summary>
        /// A new dictionary on every read, so entry edits do not persist between calls.
        /// </summary>
        protected override Dictionary<string, TableParamter> Tables => new Dictionary<string, TableParamter>
        {
            { "inv_move", new TableParamter{ Table = typeof(inv_move), ParamType = TableParamType.Primarykey } },
            { "inv_move_detail", new TableParamter{ Table = typeof(inv_move_detail), ParamType = TableParamType.DetailMorePrimarykey } },
        };

        protected override Tuple<Type, object[]> GetPrimaryKeyDic(string table, string field)
        {
            // Unknown in both this class and the base means null; a same-named entry here takes
            // priority.
            if (!Tables.ContainsKey(table) && !base.Tables.ContainsKey(table))
            {
                return null;
            }
            var tableParam = Tables.ContainsKey(table) ? Tables[table] : base.Tables[table];
            if (!string.IsNullOrEmpty(field))
            {
                // For a field, candidates are all tables of the entry's ParamType, e.g. only
                // inv_move for a header entry; base tables are searched only when none here match.
                var tables = Tables.Any(w => w.Value.ParamType == tableParam.ParamType)
                    ? Tables.Where(w => w.Value.ParamType == tableParam.ParamType).Select(s => s.Value.Table).ToList()
                    : base.Tables.Where(w => w.Value.ParamType == tableParam.ParamType).Select(s => s.Value.Table).ToList();
                var fieldtype = CheckGetFieldType(tables, field);
                if (fieldtype != null)
                {
                    tableParam.Table = fieldtype;
                }
            }
            object[] primarykey;
            primarykey = PrimaryKeyAction[tableParam.ParamType]();
            // A null key array also yields null, so callers get either both parts or nothing.
            if (primarykey == null)
            {
                return null;
            }
            return new Tuple<Type, object[]>(tableParam.Table, primarykey);
        }

        /// <summary>
        /// Throws ArgumentException rather than returning an empty list when OrgData lacks MOVE_ID.
        /// </summary>
        protected override List<PropertyInfo> GetDefaultOrderPrimaryFieldPropertyInfos()
        {
            var moveID = OrgData.GetType().GetProperty("MOVE_ID");
            if (moveID == null)
            {
                throw new ArgumentException("移动类型,没有找到MOVE_ID字段");
            }
            return new List<PropertyInfo> { moveID };
        }

        /// <summary>
        /// Key fields are returned in the order MOVE_ID, LINE_ID; a missing one throws
        /// ArgumentException.
        /// </summary>
        protected override List<PropertyInfo> GetDefaultDetailPrimaryFieldPropertyInfos()
        {
            var moveID = OrgData.GetType().GetProperty("MOVE_ID");
            if (moveID == null)
            {
                throw new ArgumentException("移动类型,没有找到MOVE_ID字段");
            }
            var lineID = OrgData.GetType().GetProperty("LINE_ID");
            if (lineID == null)
            {
                throw new ArgumentException("移动类型,没有找到LINE_ID字段");
            }
            return new List<PropertyInfo> { moveID, lineID };
        }
    }
}
