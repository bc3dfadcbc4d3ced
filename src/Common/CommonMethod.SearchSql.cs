/*
 * Builds the pieces of dynamic search SQL and provides two small helpers, one that reads a single
 * value from named SQL and one that appends formatted log lines. ReturnSql maps a DTO type name to
 * a SELECT template and refills a table-name-to-entity-type dictionary. The two field builders
 * read a dictionary of that shape together with import settings to produce the select-list text,
 * with null defaults written for MySQL, SQL Server or Oracle. CustomizationSearchParam takes the
 * AVAILABLE_QTY conditions out of the caller's search parameters and turns them into a separate
 * where fragment built on inventory quantity columns.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Quantum.FrameWorkCore.Core.ConsoleApp.CommandLine;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.OutBound.QueryDTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.QueryDBSql;
using Dapper;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Service.Common
{
    public partial class CommonMethod
    {

        /// <summary>
        /// Resolves the named statement through DBSql.GetOutBoundSql using the context's database
        /// facade and the parameters, runs it with GetDataDt, and returns the first cell as text.
        /// If the query returns no rows, the result is an empty string.
        /// </summary>
        public static string GetSqlValueByName(DbContext dbcon, string sqlName, params string[] Para)
        {
            var sql = DBSql.GetOutBoundSql(sqlName, dbcon.Database, Para);
            var list = CommonMethod.GetDataDt(dbcon, sql, false);
            if (list.Rows.Count > 0)
            {
                // Only row 0, column 0 is read, and any other rows or columns are ignored. A
                // database NULL in that cell becomes an empty string, because DBNull.ToString
                // returns String.Empty.
                return list.Rows[0][0].ToString();
            }

            return string.Empty;

        }
        /// <summary>
        /// 插入log
        /// </summary>
        /// <param name="loglist"></param>
        /// <param name="loginfo"></param>
        /// <param name="IsFirst"></param>
        /// <param name="infopara"></param>
        public static void InsertLog(List<string> loglist, string loginfo, bool IsFirst = false, params string[] infopara)
        {
            // A null list or an empty message adds nothing and raises no error. loginfo is used as
            // a composite format string, so it needs doubled braces for any literal brace, and
            // each placeholder index must have a matching infopara entry.
            if (loglist != null && !string.IsNullOrEmpty(loginfo))
            {
                if (IsFirst)
                {
                    // The first entry adds a comma, the text returned by C.R for "EXECUTE_DATE", a
                    // colon and the current local time. The time uses colons even between year,
                    // month and day, and shows four fractional-second digits. The text from C.R
                    // also goes into the format string, so any braces in it would be read as
                    // placeholders.
                    loglist.Add(string.Format("{0}," + C.R("EXECUTE_DATE") + ":{1}", string.Format(loginfo, infopara), DateTime.Now.ToString("yyyy:MM:dd HH:mm:ss:ffff")));
                }
                else
                {
                    // Later entries carry only the formatted message, with no timestamp.
                    loglist.Add(string.Format(loginfo, infopara));
                }

            }
        }


        /// <summary>
        /// 自定义查询条件组合
        /// </summary>
        /// <param name="typename"></param>
        /// <param name="searchParameters"></param>
        private static string CustomizationSearchParam(string typename, SearchParameters searchParameters)
        {
            // Any type name other than the one handled below returns an empty string and leaves
            // searchParameters unchanged.
            var strwhere = "";
            switch (typename)
            {
                case "VInvLotLocLpnCaseQueryDTO":
                    // Handles AVAILABLE_QTY on its own, because the value is computed from other
                    // columns rather than stored in one.
                    if (searchParameters.QueryModel.Items.Any(w => w.Field == "AVAILABLE_QTY"))
                    {
                        var item = new SearchParameters();
                        // The temporary QueryModel holds only the AVAILABLE_QTY items. ToList
                        // copies the list but shares the item objects with the caller.
                        item.QueryModel = new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel() { Items = searchParameters.QueryModel.Items.Where(w => w.Field == "AVAILABLE_QTY").ToList() };
                        // This changes the caller's QueryModel, so these items reach SQL only
                        // through the returned fragment. Running the method a second time on the
                        // same parameters finds nothing and returns "".
                        searchParameters.QueryModel.Items.RemoveAll(w => w.Field == "AVAILABLE_QTY");
                        // Builds the where fragment from the AVAILABLE_QTY conditions alone, using
                        // the same generic builder.
                        strwhere = item.GetSqlWhereEnhanceGroup();
                        // Replaces every occurrence of the text AVAILABLE_QTY with the quantity
                        // formula. For example, INV_QTY 100 minus ALLOCATED 20, PICKED 10, PUTAWAY
                        // 0, HOLD 5 and TAKEUP 0 gives 65.
                        strwhere = strwhere.Replace("AVAILABLE_QTY", "INV_LOT_LOC_LPN_CASE.INV_QTY - INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY - INV_LOT_LOC_LPN_CASE.PICKED_QTY - INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY - INV_LOT_LOC_LPN_CASE.HOLD_QTY - INV_LOT_LOC_LPN_CASE.TAKEUP_QTY");
                    }
                    break;
                default:
                    break;
            }
            return strwhere;
        }

        /// <summary>
        /// 返回sql语句
        /// </summary>
        /// <param name="typename"></param>
        /// <param name="tabledic"></param>
        /// <returns></returns>
        private static string ReturnSql(string typename, ref Dictionary<string, Type> tabledic)
        {
            // The passed-in dictionary is always replaced. Type names that add no entries leave it
            // empty, so RenturnSearchFields then returns an empty field list. In each template,
            // {0} is the select list and {1} comes after the last join.
            tabledic = new Dictionary<string, Type>();
            switch (typename)
            {

                case "LotAttributeCodeEditDTO":
                    return "SELECT {0} FROM LOT_ATTRIBUTE_CODE {1}";

                // The SKU joins match on both OWNER_ID and SKU_ID. SKU_CLASS is joined twice, and
                // the SKU_CLASS2 alias supplies SKU_CLASS_NAME2 after {0}, so {0} must be
                // non-empty for the SELECT to be valid. When a column name exists on more than one
                // registered table, the field builders keep whichever table they enumerate first.
                case "SkuEditDTO":
                    tabledic.Add("SKU", typeof(sku));
                    tabledic.Add("SKU_RULE", typeof(sku_rule));
                    tabledic.Add("SKU_UDF", typeof(sku_udf));
                    tabledic.Add("SKU_BARCODE", typeof(sku_barcode));
                    tabledic.Add("SKU_ALIAS", typeof(sku_alias));
                    tabledic.Add("SKU_CLASS", typeof(sku_class));
                    return "SELECT {0},SKU_CLASS2.SKU_CLASS_NAME SKU_CLASS_NAME2 FROM SKU SKU \r\nLEFT JOIN SKU_RULE SKU_RULE ON SKU.OWNER_ID = SKU_RULE.OWNER_ID AND SKU.SKU_ID = SKU_RULE.SKU_ID\r\nLEFT JOIN SKU_UDF SKU_UDF ON SKU.OWNER_ID = SKU_UDF.OWNER_ID AND SKU.SKU_ID = SKU_UDF.SKU_ID\r\nLEFT JOIN SKU_BARCODE SKU_BARCODE ON SKU.OWNER_ID = SKU_BARCODE.OWNER_ID AND SKU.SKU_ID = SKU_BARCODE.SKU_ID\r\nLEFT JOIN SKU_ALIAS SKU_ALIAS ON SKU.OWNER_ID = SKU_ALIAS.OWNER_ID AND SKU.SKU_ID = SKU_ALIAS.SKU_ID \r\nLEFT JOIN SKU_CLASS SKU_CLASS ON SKU.SKU_CLASS_ID = SKU_CLASS.SKU_CLASS_ID \r\nLEFT JOIN SKU_CLASS SKU_CLASS2 ON SKU.SKU_CLASS_ID2 = SKU_CLASS2.SKU_CLASS_ID {1}";

                case "OwnerEditDTO":
                    return "SELECT {0} FROM OWNER {1}";

                // Every receipt side table joins on RECEIPT_ID, and OWNER joins on
                // RECEIPT.OWNER_ID.
                case "ReceiptEditDTO":
                    tabledic.Add("RECEIPT", typeof(receipt));
                    tabledic.Add("RECEIPT_PROCESS", typeof(receipt_process));
                    tabledic.Add("RECEIPT_ARRIVAL", typeof(receipt_arrival));
                    tabledic.Add("RECEIPT_TRADE_PARTNER", typeof(receipt_trade_partner));
                    tabledic.Add("RECEIPT_UDF", typeof(receipt_udf));
                    tabledic.Add("RECEIPT_TRANSPORT", typeof(receipt_transport));
                    tabledic.Add("OWNER", typeof(owner));
                    return "SELECT {0} FROM RECEIPT RECEIPT\r\nLEFT JOIN RECEIPT_PROCESS RECEIPT_PROCESS ON RECEIPT.RECEIPT_ID = RECEIPT_PROCESS.RECEIPT_ID\r\nLEFT JOIN RECEIPT_ARRIVAL RECEIPT_ARRIVAL ON RECEIPT.RECEIPT_ID = RECEIPT_ARRIVAL.RECEIPT_ID\r\nLEFT JOIN RECEIPT_TRADE_PARTNER RECEIPT_TRADE_PARTNER ON RECEIPT.RECEIPT_ID = RECEIPT_TRADE_PARTNER.RECEIPT_ID\r\nLEFT JOIN RECEIPT_UDF RECEIPT_UDF ON RECEIPT.RECEIPT_ID = RECEIPT_UDF.RECEIPT_ID\r\nLEFT JOIN RECEIPT_TRANSPORT RECEIPT_TRANSPORT ON RECEIPT.RECEIPT_ID = RECEIPT_TRANSPORT.RECEIPT_ID \r\nLEFT JOIN OWNER OWNER ON OWNER.OWNER_ID = RECEIPT.OWNER_ID {1}";

                // SHIPPING_PROCESS joins on its ORDER_ID column, while the other shipping side
                // tables join on SHIPPING_ORDER_ID.
                case "ShippingOrderEditDTO":
                    tabledic.Add("SHIPPING_ORDER", typeof(shipping_order));
                    tabledic.Add("SHIPPING_TRADE_PARTNER", typeof(shipping_trade_partner));
                    tabledic.Add("SHIPPING_UDF", typeof(shipping_udf));
                    tabledic.Add("SHIPPING_PROCESS", typeof(shipping_process));
                    tabledic.Add("SHIPPING_TRANSPORT", typeof(shipping_transport));
                    tabledic.Add("OWNER", typeof(owner));
                    return "SELECT {0} FROM SHIPPING_ORDER SHIPPING_ORDER\r\nLEFT JOIN SHIPPING_TRADE_PARTNER SHIPPING_TRADE_PARTNER ON SHIPPING_ORDER.SHIPPING_ORDER_ID = SHIPPING_TRADE_PARTNER.SHIPPING_ORDER_ID\r\nLEFT JOIN SHIPPING_UDF SHIPPING_UDF ON SHIPPING_ORDER.SHIPPING_ORDER_ID = SHIPPING_UDF.SHIPPING_ORDER_ID\r\nLEFT JOIN SHIPPING_PROCESS SHIPPING_PROCESS ON SHIPPING_ORDER.SHIPPING_ORDER_ID = SHIPPING_PROCESS.ORDER_ID\r\nLEFT JOIN SHIPPING_TRANSPORT SHIPPING_TRANSPORT ON SHIPPING_ORDER.SHIPPING_ORDER_ID = SHIPPING_TRANSPORT.SHIPPING_ORDER_ID\r\nLEFT JOIN OWNER OWNER ON OWNER.OWNER_ID = SHIPPING_ORDER.OWNER_ID {1}";

                // Uses the same joins and tables as ShippingOrderEditDTO, but without the OWNER
                // join or its dictionary entry.
                case "ShippingOrderPickQueryDTO":
                    tabledic.Add("SHIPPING_ORDER", typeof(shipping_order));
                    tabledic.Add("SHIPPING_TRADE_PARTNER", typeof(shipping_trade_partner));
                    tabledic.Add("SHIPPING_UDF", typeof(shipping_udf));
                    tabledic.Add("SHIPPING_PROCESS", typeof(shipping_process));
                    tabledic.Add("SHIPPING_TRANSPORT", typeof(shipping_transport));
                    return "SELECT {0} FROM SHIPPING_ORDER SHIPPING_ORDER\r\nLEFT JOIN SHIPPING_TRADE_PARTNER SHIPPING_TRADE_PARTNER ON SHIPPING_ORDER.SHIPPING_ORDER_ID = SHIPPING_TRADE_PARTNER.SHIPPING_ORDER_ID\r\nLEFT JOIN SHIPPING_UDF SHIPPING_UDF ON SHIPPING_ORDER.SHIPPING_ORDER_ID = SHIPPING_UDF.SHIPPING_ORDER_ID\r\nLEFT JOIN SHIPPING_PROCESS SHIPPING_PROCESS ON SHIPPING_ORDER.SHIPPING_ORDER_ID = SHIPPING_PROCESS.ORDER_ID\r\nLEFT JOIN SHIPPING_TRANSPORT SHIPPING_TRANSPORT ON SHIPPING_ORDER.SHIPPING_ORDER_ID = SHIPPING_TRANSPORT.SHIPPING_ORDER_ID {1}";


                // Single-table templates like this one add no dictionary entries.
                case "InvMoveQueryDTO":
                    return "SELECT {0} FROM INV_MOVE {1}";


                case "VInvSkuQueryDTO":
                    return "SELECT {0} FROM VINV_SKU {1}";

                case "VInvSkuLocQueryDTO":
                    return "SELECT {0} FROM VINV_SKU_LOC {1}";

                // Thirteen tables are registered, and the template is the
                // InvQueryDBSql.QueryInvLotLocLpnCaseCusField constant. CustomizationSearchParam
                // handles the AVAILABLE_QTY conditions for this same type name.
                case "VInvLotLocLpnCaseQueryDTO":
                    tabledic.Add("INV_LOT_LOC_LPN_CASE", typeof(inv_lot_loc_lpn_case));
                    tabledic.Add("LOT_ATTRIBUTE", typeof(lot_attribute));
                    tabledic.Add("SKU", typeof(sku));
                    tabledic.Add("SKU_RULE", typeof(sku_rule));
                    tabledic.Add("LOCATION", typeof(location));
                    tabledic.Add("VENDOR", typeof(vendor));
                    tabledic.Add("PACK_DETAIL", typeof(pack_detail));
                    tabledic.Add("SKU_BARCODE", typeof(sku_barcode));
                    tabledic.Add("UOM", typeof(uom));
                    tabledic.Add("LPN", typeof(lpn));
                    tabledic.Add("OWNER", typeof(owner));
                    tabledic.Add("RECEIPT", typeof(receipt));
                    tabledic.Add("ZONE", typeof(zone));
                    return InvQueryDBSql.QueryInvLotLocLpnCaseCusField;

                case "VInvLotQueryDTO":
                    return "SELECT {0} FROM VINV_LOT {1}";

                case "VInvKeyLotQueryDTO":
                    return "SELECT {0} FROM VINV_KEY_LOT {1}";

                case "InvTransQueryDTO":
                    return "SELECT {0} FROM INV_TRANS {1}";

                case "InvTransferQueryDTO":
                    return "SELECT {0} FROM INV_TRANSFER {1}";

                case "InvHoldQueryDTO":
                    return "SELECT {0} FROM INV_HOLD {1}";

                case "LocationEditDTO":
                    return "SELECT {0} FROM LOCATION {1}";

                // Single-table templates from here on register their entity type, so fields can be
                // built for them.
                case "InventoryHistoryQueryDTO":
                    tabledic.Add("INVENTORY_HISTORY", typeof(inventory_history));
                    return "SELECT {0} FROM INVENTORY_HISTORY {1}";

                case "VasChargeQueryDTO":
                    return "SELECT {0} FROM VAS_CHARGE {1}";

                // The RECEIPT_DETAIL_LPN key uses the receipt_detail_lpn_view entity type for
                // property lookup, and LPN joins on LPN_ID.
                case "ReceiptDetailLpnEditDTO":
                    tabledic.Add("RECEIPT_DETAIL_LPN", typeof(receipt_detail_lpn_view));
                    tabledic.Add("LPN", typeof(lpn));
                    return "SELECT {0} FROM RECEIPT_DETAIL_LPN RECEIPT_DETAIL_LPN LEFT JOIN LPN LPN ON RECEIPT_DETAIL_LPN.LPN_ID = LPN.LPN_ID {1}";

                case "VPackingDetailListQueryDTO":
                    return "SELECT {0} FROM V_PACKING_DETAIL_LIST {1}";

                case "ShippingSerialDetailHistoryEditDTO":
                    tabledic.Add("SHIPPING_SERIAL_DETAIL_HISTORY", typeof(shipping_serial_detail_history));
                    return "SELECT {0} FROM SHIPPING_SERIAL_DETAIL_HISTORY {1}";

                case "ShippingContainerEditDTO":
                    tabledic.Add("SHIPPING_CONTAINER", typeof(shipping_container));
                    return "SELECT {0} FROM SHIPPING_CONTAINER {1}";

                case "ImportInvSerialDTO":
                    tabledic.Add("INV_SERIAL", typeof(inv_serial));
                    return "SELECT {0} FROM INV_SERIAL {1}";

                case "InventoryTransferSerialQueryDTO":
                    tabledic.Add("INVENTORY_TRANSFER_SERIAL", typeof(inventory_transfer_serial));
                    return "SELECT {0} FROM INVENTORY_TRANSFER_SERIAL {1}";

                case "VasOrderQueryDTO":
                    tabledic.Add("VAS_ORDER", typeof(vas_order));
                    return "SELECT {0} FROM VAS_ORDER {1}";

                case "SealEditDTO":
                    tabledic.Add("SEAL", typeof(seal));
                    return "SELECT {0} FROM SEAL {1}";

                // The key and the FROM target are both V_RECEIPT_DETAIL_LIST, so the key matches
                // the table name.
                case "ReceiptDetailEditDTO":
                    tabledic.Add("V_RECEIPT_DETAIL_LIST", typeof(v_receipt_detail_list));
                    return "SELECT {0} FROM V_RECEIPT_DETAIL_LIST {1}";

                case "QcDetailResultQueryDTO":
                    tabledic.Add("QC_DETAIL_HISTORY", typeof(qc_detail_history));
                    return "SELECT {0} FROM QC_DETAIL_HISTORY {1}";

                // An unknown type name returns an empty template and leaves the dictionary empty.
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// For each table entry, reflects the entity type's public properties and scans every
        /// import setting. A setting marked "Y" adds a table-qualified column aliased to its field
        /// ID when a property has exactly that name (case-sensitive). For example, a decimal
        /// property X on table T under SQL Server becomes "ISNULL(T.X,0) X".
        /// </summary>
        private static string RenturnSearchFields(Dictionary<string, Type> tabledic, Microsoft.EntityFrameworkCore.Infrastructure.DatabaseFacade Database, List<Quantum.FrameWorkCore.CommonModels.QtImportSetting> settingdetailList)
        {
            // An empty dictionary returns "" before any settings are read.
            if (tabledic.Count == 0)
            {
                return "";
            }
            string sbField = string.Empty;
            List<string> listimport = new List<string>();
            foreach (var item in tabledic)
            {
                // Property names are matched against ImportFieldID by ordinal equality, so the
                // case must match exactly.
                var propertieslist = item.Value.GetProperties().ToList();
                foreach (var settingitem in settingdetailList)
                {
                    // listimport keeps each field ID to one output column, even when several
                    // tables or duplicate settings carry it. The first table enumerated that has
                    // the property wins.
                    if (settingitem.IsImport.Equals("Y") && !listimport.Contains(settingitem.ImportFieldID))
                    {
                        // Settings with no matching property on this entity type are skipped here,
                        // but they stay eligible for the later tables in the loop.
                        var property = propertieslist.FirstOrDefault(f => f.Name == settingitem.ImportFieldID);
                        if (property != null)
                        {
                            listimport.Add(settingitem.ImportFieldID);
                            // Both decimal and decimal? properties get a provider-specific
                            // null-to-zero wrapper, and the column keeps its field ID as alias.
                            if (property.PropertyType == typeof(decimal?) || property.PropertyType == typeof(decimal))
                            {
                                if (Database.IsMySql())
                                {
                                    sbField += string.Format("IFNULL({0}.{1},0) {1},", item.Key.ReplaceSpecialCharacter(), settingitem.ImportFieldID.ReplaceSpecialCharacter());
                                }
                                else if (Database.IsSqlServer())
                                {
                                    sbField += string.Format("ISNULL({0}.{1},0) {1},", item.Key.ReplaceSpecialCharacter(), settingitem.ImportFieldID.ReplaceSpecialCharacter());
                                }
                                else if (Database.IsOracle())
                                {
                                    sbField += string.Format("NVL({0}.{1},0) {1},", item.Key.ReplaceSpecialCharacter(), settingitem.ImportFieldID.ReplaceSpecialCharacter());
                                }
                            }
                            else if (property.PropertyType == typeof(int))
                            {
                                if (Database.IsMySql())
                                {
                                    sbField += string.Format("CAST(IFNULL({0}.{1},'0') AS CHAR) {1},", item.Key.ReplaceSpecialCharacter(), settingitem.ImportFieldID.ReplaceSpecialCharacter());
                                }
                                else if (Database.IsSqlServer())
                                {
                                    sbField += string.Format("CAST(ISNULL({0}.{1},'0') AS VARCHAR(10)) {1},", item.Key.ReplaceSpecialCharacter(), settingitem.ImportFieldID.ReplaceSpecialCharacter());
                                }
                                else if (Database.IsOracle())
                                {
                                    sbField += string.Format("CAST(NVL({0}.{1},'0') AS NVARCHAR2(10)) {1},", item.Key.ReplaceSpecialCharacter(), settingitem.ImportFieldID.ReplaceSpecialCharacter());
                                }
                            }
                            else
                            {
                                // All other property types are emitted as plain qualified columns,
                                // with no null handling.
                                sbField += string.Format("{0}.{1},", item.Key.ReplaceSpecialCharacter(), settingitem.ImportFieldID.ReplaceSpecialCharacter());
                            }
                        }
                    }
                }
            }
            // Trims the text from the final comma onward, so the list has no trailing separator.
            return sbField.Substring(0, sbField.LastIndexOf(','));
        }
        /// <summary>
        /// Picks and deduplicates fields exactly as RenturnSearchFields does, but writes
        /// unqualified column names. The table keys are used only to find property types, so this
        /// suits single-source queries such as views. For example, under Oracle a decimal field X
        /// becomes "NVL(X,0) X".
        /// </summary>
        private static string RenturnSearchFieldsByView(Dictionary<string, Type> tabledic, Microsoft.EntityFrameworkCore.Infrastructure.DatabaseFacade Database, List<Quantum.FrameWorkCore.CommonModels.QtImportSetting> settingdetailList)
        {
            // An empty dictionary returns "" before any settings are read.
            if (tabledic.Count == 0)
            {
                return "";
            }

            string sbField = string.Empty;
            List<string> listimport = new List<string>();
            foreach (var item in tabledic)
            {
                var propertieslist = item.Value.GetProperties().ToList();
                foreach (var settingitem in settingdetailList)
                {
                    // The same IsImport "Y" check and first-match deduplication as in the
                    // qualified builder.
                    if (settingitem.IsImport.Equals("Y") && !listimport.Contains(settingitem.ImportFieldID))
                    {
                        var property = propertieslist.FirstOrDefault(f => f.Name == settingitem.ImportFieldID);
                        if (property != null)
                        {
                            listimport.Add(settingitem.ImportFieldID);
                            // Decimal and decimal? columns get the provider's null-to-zero
                            // function, with the bare column name as alias.
                            if (property.PropertyType == typeof(decimal?) || property.PropertyType == typeof(decimal))
                            {
                                if (Database.IsMySql())
                                {
                                    sbField += string.Format("IFNULL({0},0) {0},", settingitem.ImportFieldID.ReplaceSpecialCharacter());
                                }
                                else if (Database.IsSqlServer())
                                {
                                    sbField += string.Format("ISNULL({0},0) {0},", settingitem.ImportFieldID.ReplaceSpecialCharacter());
                                }
                                else if (Database.IsOracle())
                                {
                                    sbField += string.Format("NVL({0},0) {0},", settingitem.ImportFieldID.ReplaceSpecialCharacter());
                                }
                            }
                            else if (property.PropertyType == typeof(int))
                            {
                                if (Database.IsMySql())
                                {
                                    sbField += string.Format("CAST(IFNULL({0},'0') AS CHAR) {0},",settingitem.ImportFieldID.ReplaceSpecialCharacter());
                                }
                                else if (Database.IsSqlServer())
                                {
                                    sbField += string.Format("CAST(ISNULL({0},'0') AS VARCHAR(10)) {0},",settingitem.ImportFieldID.ReplaceSpecialCharacter());
                                }
                                else if (Database.IsOracle())
                                {
                                    sbField += string.Format("CAST(NVL({0},'0') AS NVARCHAR2(10)) {0},", settingitem.ImportFieldID.ReplaceSpecialCharacter());
                                }
                            }
                            else
                            {
                                // All other property types are emitted as the bare column name.
                                sbField += string.Format("{0},", settingitem.ImportFieldID.ReplaceSpecialCharacter());
                            }
                        }
                    }
                }
            }
            // Drops the final trailing comma before returning the list.
            return sbField.Substring(0, sbField.LastIndexOf(','));
        }
    }
}
