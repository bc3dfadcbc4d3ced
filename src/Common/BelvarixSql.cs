/*
 * Holds raw SQL text for paged receipt and receipt-line searches, each paired with a dictionary of
 * lowercase table names and the aliases that query uses. Every query keeps a fixed WHERE condition
 * and leaves four format slots: {0} and {1} are appended right after that condition, and {2},{3}
 * fill a MySQL-style LIMIT. The dictionaries only mirror the aliases written into the matching
 * query, so changing a join or alias in one means changing the other as well.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common
{
    public class BelvarixSql
    {
        public BelvarixSql()
        {

        }


        /// <summary>
        /// Returns one row per receipt with its process flags, arrival date, owner name and QC
        /// status. The WHERE clause splits receipt types on SCD_UDF1: flagged types appear only
        /// when IS_RECEIPT_PREQC is 'Y' and the QC status is 20 or 30, and other types only when
        /// IS_RECEIPT_PREQC is 'N'. The explicit IS NULL test is needed because != on a NULL is
        /// never true. The inner join to SYS_CODE_DETAIL drops receipts whose type has no
        /// ReceiptType code. The RP test in WHERE also drops receipts with no RECEIPT_PROCESS row,
        /// even though that join is LEFT. LIMIT {2},{3} reads as offset then count, so 20,10 yields
        /// rows 21 to 30.
        /// </summary>
        public static string BELVARIX_SEARCH_RECEIPT_LIST = @"SELECT
          R.RECEIPT_ID                AS RECEIPT_ID,
          R.OWNER_ID                  AS OWNER_ID,
          R.EXTERNAL_RECEIPT_ID       AS EXTERNAL_RECEIPT_ID,
          R.PO_ID                     AS PO_ID,
          R.INBOUND_ID                AS INBOUND_ID,
          R.RECEIPT_TYPE_SC           AS RECEIPT_TYPE_SC,
          R.RECEIPT_STATUS_SC         AS RECEIPT_STATUS_SC,
          RP.IS_RECEIPT_PUTAWAY       AS IS_RECEIPT_PUTAWAY,
          RP.IS_RECEIPT_PALLETIZED    AS IS_RECEIPT_PALLETIZED,
          R.EXPECTED_ARRIVAL_DATE     AS EXPECTED_ARRIVAL_DATE,
          RA.ACTUAL_ARRIVAL_DATE      AS ACTUAL_ARRIVAL_DATE,
          R.RECEIPT_DATE              AS RECEIPT_DATE,
          R.TOTAL_EXPECTED_QTY        AS TOTAL_EXPECTED_QTY,
          R.TOTAL_RECEIVED_QTY        AS TOTAL_RECEIVED_QTY,
          R.TOTAL_PUTAWAY_QTY         AS TOTAL_PUTAWAY_QTY,
          R.CREATED_BY                AS CREATED_BY,
          R.CREATED_DATE              AS CREATED_DATE,
          R.UPDATED_BY                AS UPDATED_BY,
          R.UPDATED_DATE              AS UPDATED_DATE,
          R.RECEIPT_FROM_SC           AS RECEIPT_FROM_SC,
          R.EXTERNAL_RECEIPT_ID2      AS EXTERNAL_RECEIPT_ID2,
          R.TOTAL_REJECTED_QTY        AS TOTAL_REJECTED_QTY,
          R.IS_EDI_SYNC_FLG           AS IS_EDI_SYNC_FLG,
          R.IS_EDI_SYNC_T             AS IS_EDI_SYNC_T,
          R.IS_GENERATE_QC            AS IS_GENERATE_QC,
          R.PT_STATUS_SC              AS PT_STATUS_SC,
          R.RECEIPT_ORDER_SOURCE_SC   AS RECEIPT_ORDER_SOURCE_SC,
          R.SKU_OWNER_ID              AS SKU_OWNER_ID,
          R.BILLING_ENTITY_ID         AS BILLING_ENTITY_ID,
          OW.OWNER_NAME               AS OWNER_NAME,
          RP.IS_RECEIPT_ARRIVAL       AS IS_RECEIPT_ARRIVAL,
          Q.QC_STATUS_SC              AS QC_STATUS_SC,
          RP.IS_RECEIPT_PREQC       AS IS_RECEIPT_PREQC,
          RP.IS_RECEIPT_QC       AS IS_RECEIPT_QC,
          RP.IS_RECEIPT_PTQC       AS IS_RECEIPT_PTQC
        FROM RECEIPT R
                 LEFT JOIN RECEIPT_PROCESS RP
                   ON R.RECEIPT_ID = RP.RECEIPT_ID
                LEFT JOIN RECEIPT_ARRIVAL RA
                  ON R.RECEIPT_ID = RA.RECEIPT_ID
               LEFT JOIN RECEIPT_TRADE_PARTNER RTP
                 ON R.RECEIPT_ID = RTP.RECEIPT_ID
              LEFT JOIN RECEIPT_UDF RU
                ON R.RECEIPT_ID = RU.RECEIPT_ID
             LEFT JOIN RECEIPT_TRANSPORT RT
               ON R.RECEIPT_ID = RT.RECEIPT_ID
            LEFT JOIN QC Q
              ON R.RECEIPT_ID = Q.RECEIPT_ID
           LEFT JOIN OWNER OW
             ON OW.OWNER_ID = R.OWNER_ID 
            JOIN SYS_CODE_DETAIL AS SCD ON SCD.SYS_CODE_TYPE = 'ReceiptType' AND SCD.SYS_CODE = R.RECEIPT_TYPE_SC
             WHERE  ((SCD.SCD_UDF1 = 'Y' AND RP.IS_RECEIPT_PREQC = 'Y' AND Q.QC_STATUS_SC IN (20,30)) OR ((SCD.SCD_UDF1 != 'Y' OR SCD.SCD_UDF1 IS NULL) AND RP.IS_RECEIPT_PREQC = 'N')) {0} {1} LIMIT {2},{3}";
        /// <summary>
        /// Covers every alias in the receipt query except SCD, which is used only inside the fixed
        /// WHERE condition. Keys are lowercase table names and values are the exact aliases, for
        /// example "receipt_process" maps to RP, so text built from this map has to match the
        /// aliases written into that query.
        /// </summary>
        public static Dictionary<string, string> BELVARIX_SEARCH_RECEIPT_TABLE_ANONYMOUS= new Dictionary<string, string>()
        {
            {"receipt_arrival", "RA" },{"receipt_process","RP" },{"receipt","R" },{"receipt_trade_partner","RTP" },{"receipt_udf","RU" },{"receipt_transport","RT" },{"qc","Q" },{"owner","OW" }
        };


        /// <summary>
        /// Returns one row per receipt line with lot attributes, its receipt's second external id,
        /// the unit name and the secondary SKU name. Inner joins mean a line appears only when it
        /// has RECEIPT_DETAIL_LOT and RECEIPT_DETAIL_UDF rows for the same receipt and line and a
        /// receipt type listed under ReceiptType. SKU is matched on both owner and SKU id, so
        /// SKU_NAME2 is NULL when no such pair exists. In the filter, lines of types flagged by
        /// SCD_UDF1 = 'Y' need a QC_DETAIL status of 20 or 30, while all other lines pass. Paging
        /// works the same way as in the receipt query.
        /// </summary>
        public static string BELVARIX_SEARCH_RECEIPT_DETAIL_LIST = @"SELECT
      RD.WH_ID                       AS WH_ID,
      RD.RECEIPT_ID                  AS RECEIPT_ID,
      RD.LINE_ID                     AS LINE_ID,
      RD.RECEIPT_STATUS_SC           AS RECEIPT_STATUS_SC,
      RD.OWNER_ID                    AS OWNER_ID,
      RD.SKU_ID                      AS SKU_ID,
      RD.SKU_NAME                    AS SKU_NAME,
      SKU.SKU_NAME2					 AS SKU_NAME2,
      RD.ALT_SKU_ID                  AS ALT_SKU_ID,
      RD.EXTERNAL_RECEIPT_ID         AS EXTERNAL_RECEIPT_ID,
      R.EXTERNAL_RECEIPT_ID2         AS EXTERNAL_RECEIPT_ID2,
      RD.EXTERNAL_LINE_ID            AS EXTERNAL_LINE_ID,
      RD.PO_ID                       AS PO_ID,
      RD.PO_LINE_ID                  AS PO_LINE_ID,
      RD.INBOUND_ID                  AS INBOUND_ID,
      RD.INBOUND_LINE_ID             AS INBOUND_LINE_ID,
      RD.PACK_ID                     AS PACK_ID,
      RD.UOM_ID                      AS UOM_ID,
      RD.EA_UOM_ID                   AS EA_UOM_ID,
      RD.PACK_QTY                    AS PACK_QTY,
      RD.EXPECTED_QTY                AS EXPECTED_QTY,
      RD.PALLETIZED_QTY              AS PALLETIZED_QTY,
      RD.RECEIVED_QTY                AS RECEIVED_QTY,
      RD.REJECTED_QTY                AS REJECTED_QTY,
      RD.PREQC_QTY                   AS PREQC_QTY,
      RD.ORIGINAL_QTY                AS ORIGINAL_QTY,
      RD.ORIGINAL_LINE_ID            AS ORIGINAL_LINE_ID,
      RD.ORIGINAL_SKU_PROPERTY       AS ORIGINAL_SKU_PROPERTY,
      RD.LOC                         AS LOC,
      RD.LPN_ID                      AS LPN_ID,
      RD.CASE_ID                     AS CASE_ID,
      RD.RECEIPT_DATE                AS RECEIPT_DATE,
      RD.TOTAL_AMOUNT                AS TOTAL_AMOUNT,
      RD.IS_GENERATE_QC              AS IS_GENERATE_QC,
      RD.SKU_OWNER_ID                AS SKU_OWNER_ID,
      RDLOT.LOT_ATTR01               AS LOT_ATTR01,
      RDLOT.LOT_ATTR02               AS LOT_ATTR02,
      RDLOT.LOT_ATTR03               AS LOT_ATTR03,
      RDLOT.LOT_ATTR04               AS LOT_ATTR04,
      RDLOT.LOT_ATTR05               AS LOT_ATTR05,
      RDLOT.LOT_ATTR06               AS LOT_ATTR06,
      RDLOT.LOT_ATTR07               AS LOT_ATTR07,
      RDLOT.LOT_ATTR08               AS LOT_ATTR08,
      RDLOT.LOT_ATTR09               AS LOT_ATTR09,
      RDLOT.LOT_ATTR10               AS LOT_ATTR10,
      RDLOT.LOT_ATTR11               AS LOT_ATTR11,
      RDLOT.LOT_ATTR12               AS LOT_ATTR12,
      RDLOT.LOT_ATTR13               AS LOT_ATTR13,
      RDLOT.LOT_ATTR14               AS LOT_ATTR14,
      RDLOT.LOT_ATTR15               AS LOT_ATTR15,
      RDLOT.LOT_ATTR16               AS LOT_ATTR16,
      RDLOT.LOT_ATTR17               AS LOT_ATTR17,
      RDLOT.LOT_ATTR18               AS LOT_ATTR18,
      RDLOT.LOT_ATTR19               AS LOT_ATTR19,
      RDLOT.LOT_ATTR20               AS LOT_ATTR20,
      RDLOT.LOT_ATTR21               AS LOT_ATTR21,
      RDLOT.LOT_ATTR22               AS LOT_ATTR22,
      RDLOT.LOT_ATTR23               AS LOT_ATTR23,
      RDLOT.LOT_ATTR24               AS LOT_ATTR24,
      RDLOT.LOT_ATTR25               AS LOT_ATTR25,
      RDLOT.LOT_ATTR26               AS LOT_ATTR26,
      RDLOT.LOT_ATTR27               AS LOT_ATTR27,
      RDLOT.LOT_ATTR28               AS LOT_ATTR28,
      RDLOT.LOT_ATTR29               AS LOT_ATTR29,
      RDLOT.LOT_ATTR30               AS LOT_ATTR30,
      RDLOT.FACTORY_CODE             AS FACTORY_CODE,
      RDLOT.STORAGE_LOCATION         AS STORAGE_LOCATION,
      RDLOT.EXTERNAL_LOT             AS EXTERNAL_LOT,
      RDLOT.PRODUCE_DATE             AS PRODUCE_DATE,
      RDLOT.EXPIRE_DATE              AS EXPIRE_DATE,
      RDLOT.SKU_PROPERTY             AS SKU_PROPERTY,
      UOM.UOM_NAME AS UOM_NAME
    FROM RECEIPT_DETAIL RD
          JOIN RECEIPT_DETAIL_LOT RDLOT
            ON RDLOT.RECEIPT_ID = RD.RECEIPT_ID
                 AND RDLOT.LINE_ID = RD.LINE_ID
         JOIN RECEIPT R
           ON R.RECEIPT_ID = RD.RECEIPT_ID
        LEFT JOIN UOM
          ON UOM.UOM_ID = RD.UOM_ID
        LEFT JOIN SKU ON RD.OWNER_ID = SKU.OWNER_ID AND RD.SKU_ID = SKU.SKU_ID
       JOIN RECEIPT_DETAIL_UDF RDUDF
         ON RDUDF.RECEIPT_ID = RD.RECEIPT_ID
              AND RDUDF.LINE_ID = RD.LINE_ID  
           LEFT JOIN QC_DETAIL AS QD ON QD.RECEIPT_ID = RD.RECEIPT_ID
                 AND QD.RECEIPT_LINE_ID = RD.LINE_ID 
           JOIN SYS_CODE_DETAIL AS SCD ON SCD.SYS_CODE_TYPE = 'ReceiptType' AND SCD.SYS_CODE = R.RECEIPT_TYPE_SC
           WHERE  ((SCD.SCD_UDF1 = 'Y' AND QD.QC_STATUS_SC IN (20,30)) OR (SCD.SCD_UDF1 != 'Y' OR SCD.SCD_UDF1 IS NULL)) {0} {1} LIMIT {2},{3}";
        /// <summary>
        /// Holds the aliases for the line query except SKU and SCD, so neither of those tables can
        /// be reached through this map. Entries have to stay in step with the joins in the line
        /// query, for example "receipt_detail_lot" maps to RDLOT.
        /// </summary>
        public static Dictionary<string, string> BELVARIX_SEARCH_RECEIPT_DETAIL_TABLE_ANONYMOUS = new Dictionary<string, string>()
        {
            {"receipt_detail","RD" },{"receipt_detail_lot","RDLOT" },{"receipt","R" },{"uom","UOM" },{"receipt_detail_udf","RDUDF" },{"qc_detail","QD" }
        };
    }
}
