/*
 * Lists stock per SKU and location from vinventory as raw SQL. The data query sums INV_QTY and
 * AVAILABLE_QTY and counts distinct pallets for each SKU and location. The count query counts the
 * same groups. Both queries keep only positive INV_QTY, and both are limited to one SKU when
 * SetSearchInfo has set one.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Constant;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.QueryEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.CustomsDeclaration.TELTETEC.Search;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.TELTETEC
{
    public class SearchInventoryByWarehouse : SearchInventory<InventoryQueryByWarehouseDTO>
    {
        private string _skuId;

        public SearchInventoryByWarehouse(IWmsWorkContext unity)
            : base(unity)
        {
            // SQL mode is switched on here; GetData returns null and supplies no query.
            SetIsUseSql(true);
        }

        /// <summary>
        /// Call before the SQL is built; a null or empty skuId keeps all SKUs.
        /// </summary>
        public void SetSearchInfo(string skuId)
        {
            _skuId = skuId;
        }

        protected override string GetDataSql()
        {
            // #WHERE# is filled below; #LIMIT# is not replaced by this class.
            string sql = @"SELECT SKU_ID,LOC ,SUM(INV_QTY) AS INV_QTY,SUM(AVAILABLE_QTY) AS AVAILABLE_QTY,COUNT(DISTINCT LPN_ID) AS LPN_COUNT FROM vinventory  WHERE INV_QTY > 0 #WHERE# GROUP BY SKU_ID,LOC #LIMIT#";
            if (_skuId.IsNotNullOrEmpty())
            {
                sql = sql.Replace("#WHERE#", $"AND SKU_ID = '{EscapeSqlValue(_skuId)}'");
            }
            else
            {
                sql = sql.Replace("#WHERE#", "");
            }

            return sql;
        }

        protected override string GetTotalCountSql()
        {
            // Counts SKU and location groups under the same filter, so the total matches the rows
            // of the data query.
            string sql = @"SELECT COUNT(1) FROM (SELECT SKU_ID FROM vinventory  WHERE INV_QTY > 0 #WHERE# GROUP BY SKU_ID,LOC) a";
            if (_skuId.IsNotNullOrEmpty())
            {
                sql = sql.Replace("#WHERE#", $"AND SKU_ID = '{EscapeSqlValue(_skuId)}'");
            }
            else
            {
                sql = sql.Replace("#WHERE#", "");
            }

            return sql;
        }

        protected override IQueryable<InventoryQueryByWarehouseDTO> GetData()
        {
            return null;
        }

        private static string EscapeSqlValue(string value)
        {
            // Doubles backslashes and single quotes, e.g. O'B becomes O''B; it is only called with
            // a non-empty value.
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }
    }
}
