/*
 * Supplies the inbound receipt SQL for two database dialects behind one interface, so a caller can
 * use the MySQL or the Oracle class with the same logic. Most methods only return SQL text. The
 * distribute-detail wrapper takes the distributed and not-yet-distributed branch queries in its
 * {0} and {1} slots, and all three carry @NAME@ tokens that must be replaced before the text is
 * run. The update templates take positional string.Format arguments instead. Only
 * UpdateOrderInfoByAddDetail runs anything itself, using the injected repository to recompute a
 * receipt header's totals from its detail lines.
 */
using System;
using System.Linq;

namespace SCM.WMS7.Service.ExecuteSql
{
    /// <summary>
    /// Plain data holder with four settable properties and no logic; num is its only numeric
    /// member.
    /// </summary>
    public class ZJDATA
    {
        public string WHID { get; set; }
        public string NAME { get; set; }
        public decimal num { get; set; }
        public string LOT04 { get; set; }
    }

    #region MySql
    /// <summary>
    /// InboundMySql
    /// </summary>
    public class InboundMySql : IService.IInboundSql
    {
        /// <summary>
        /// Assigned once by the constructor; only UpdateOrderInfoByAddDetail uses it, and the
        /// SQL-building methods never touch it.
        /// </summary>
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase baseRepository;
        public InboundMySql(Quantum.FrameWorkCore.EFEx.CrudRepositoryBase baseRepository)
        {
            this.baseRepository = baseRepository;
        }

        /// <summary>
        /// 构建获取分货明细查询的sql
        /// </summary>
        /// <returns>sql</returns>
        public string BuildGetDistributeDetailQueryBaseSql()
        {
            // The {0} and {1} slots are filled by string.Format, which works because the text has
            // no other braces; @ORDERBY@ must become an ORDER BY clause or be removed. Rows from
            // both branches for the same order line collapse into one, and MAX picks each
            // quantity. For example, a distributed row with 4/4 and an undistributed row with 6/0
            // give DISTRIBUTED_QTY 6 and DETAIL_DISTRIBUTED_QTY 4. ORDER_STATUS_SC is taken with
            // MAX rather than grouped on.
            return @"SELECT OWNER_ID,SKU_OWNER_ID,SHIPPING_ORDER_ID,EXTERNAL_ORDER_ID,DETAIL_EXTERNAL_ORDER_ID
                            ,ORDER_DATE,CUSTOMER_ID,CUSTOMER_NAME,ORDER_PRIOR,LINE_ID,SKU_ID,SKU_NAME, ORDER_QTY
                            ,MAX(DISTRIBUTED_QTY) AS DISTRIBUTED_QTY,MAX(DETAIL_DISTRIBUTED_QTY) AS DETAIL_DISTRIBUTED_QTY,PALLET_NO,UOM_ID
                            ,GROUP_CONCAT(LPN_ID SEPARATOR ',') AS LPN_ID,SOD_REMARK
                            ,MAX(ORDER_STATUS_SC) AS ORDER_STATUS_SC,MAX(RECEIPT_LINE_ID) AS RECEIPT_LINE_ID  
                     FROM (
                            {0}
                            UNION ALL
                            {1}
                          ) T 
                     GROUP BY OWNER_ID,SKU_OWNER_ID,SHIPPING_ORDER_ID,EXTERNAL_ORDER_ID,DETAIL_EXTERNAL_ORDER_ID
                             ,ORDER_DATE,CUSTOMER_ID,CUSTOMER_NAME,ORDER_PRIOR,LINE_ID,SKU_ID,SKU_NAME, ORDER_QTY
                             ,PALLET_NO,UOM_ID,SOD_REMARK
                           @ORDERBY@";
        }

        /// <summary>
        /// 已分货的拼接sql
        /// </summary>
        /// <returns>sql</returns>
        public string BuildDistributedBaseSql()
        {
           // Distributed branch: it matches lot attributes to pick details by lot and by
           // PICK_UDF3/PICK_UDF4 against the receipt id and line, so only picks tied to this
           // receipt count. It sums allocated, picked and shipped quantities per order line and
           // receipt line; for example, picks of 3 allocated and 2 picked give 5 in both quantity
           // columns. @RECEIPT_ID@ sits inside quotes, so its value must be escaped.
           // @LINECONDITION@ follows AND, so it must be a full predicate. @CONDITION@ must start
           // with AND or be empty.
           return @"SELECT SO.OWNER_ID,SO.SKU_OWNER_ID,SO.SHIPPING_ORDER_ID,SO.EXTERNAL_ORDER_ID
                         ,SOD.EXTERNAL_ORDER_ID AS DETAIL_EXTERNAL_ORDER_ID,SO.ORDER_DATE
                         ,C.CUSTOMER_ID,C.CUSTOMER_NAME,C.ORDER_PRIOR,SOD.LINE_ID,SOD.SKU_ID
                         ,SOD.SKU_NAME,SOD.ORDER_QTY
                         ,SUM(PD.ALLOCATED_QTY+PD.PICKED_QTY+PD.SHIPPED_QTY) AS DISTRIBUTED_QTY
                        ,SUM(PD.ALLOCATED_QTY+PD.PICKED_QTY+PD.SHIPPED_QTY) AS DETAIL_DISTRIBUTED_QTY
                         ,SOD.PALLET_NO,SOD.UOM_ID,GROUP_CONCAT(PD.LPN_ID SEPARATOR ',') AS LPN_ID
                         ,SDU.SOD_REMARK,SOD.ORDER_STATUS_SC,LA.RECEIPT_LINE_ID
                     FROM LOT_ATTRIBUTE LA 
                     INNER JOIN SHIPPING_PICK_DETAIL PD ON LA.LOT = PD.LOT AND PD.PICK_UDF3=LA.RECEIPT_ID AND PD.PICK_UDF4=LA.RECEIPT_LINE_ID
                     INNER JOIN SHIPPING_ORDER_DETAIL SOD ON SOD.SHIPPING_ORDER_ID = PD.SHIPPING_ORDER_ID AND SOD.LINE_ID = PD.ORDER_LINE_ID
                     INNER JOIN SHIPPING_ORDER SO ON SO.SHIPPING_ORDER_ID = SOD.SHIPPING_ORDER_ID
                     LEFT JOIN SHIPPING_TRADE_PARTNER STP ON STP.SHIPPING_ORDER_ID = SO.SHIPPING_ORDER_ID
                     LEFT JOIN SHIPPING_DETAIL_UDF SDU ON SDU.SHIPPING_ORDER_ID = SOD.SHIPPING_ORDER_ID AND SDU.LINE_ID = SOD.LINE_ID
                     LEFT JOIN CUSTOMER C ON C.CUSTOMER_ID = STP.CUSTOMER_ID
                     WHERE LA.RECEIPT_ID = '@RECEIPT_ID@' AND @LINECONDITION@ @CONDITION@
                     GROUP BY SO.OWNER_ID,SO.SKU_OWNER_ID,SO.SHIPPING_ORDER_ID,SO.EXTERNAL_ORDER_ID
                             ,SOD.EXTERNAL_ORDER_ID,SO.ORDER_DATE,SOD.LINE_ID,SOD.SKU_ID,SOD.SKU_NAME
                             ,C.CUSTOMER_ID,C.CUSTOMER_NAME,C.ORDER_PRIOR,SOD.ORDER_QTY,SOD.PALLET_NO
                             ,SOD.UOM_ID,SDU.SOD_REMARK,SOD.ORDER_STATUS_SC,LA.RECEIPT_LINE_ID";
        }

        /// <summary>
        /// 未分货的拼接sql
        /// </summary>
        /// <returns>sql</returns>
        public string BuildNoDistributedBaseSql()
        {
            // Undistributed branch: it keeps only order lines whose ORDER_QTY still exceeds
            // allocated plus picked plus shipped. For example, 10 against 4+2+0 is kept, while 10
            // against 10 is dropped. DETAIL_DISTRIBUTED_QTY is 0 and LPN_ID is blank.
            // @RECEIPTLINEIDFIELD@ directly follows ORDER_STATUS_SC with no comma, so it must
            // start with a comma and supply the RECEIPT_LINE_ID column the union needs, with
            // @RECEIPTLINEIDGROUP@ adding its matching group column. The three SOD quantity
            // columns are grouped because the select uses them without an aggregate.
            return @"SELECT SO.OWNER_ID,SO.SKU_OWNER_ID,SO.SHIPPING_ORDER_ID,SO.EXTERNAL_ORDER_ID
                         ,SOD.EXTERNAL_ORDER_ID AS DETAIL_EXTERNAL_ORDER_ID,SO.ORDER_DATE
                         ,C.CUSTOMER_ID,C.CUSTOMER_NAME,C.ORDER_PRIOR,SOD.LINE_ID,SOD.SKU_ID
                         ,SOD.SKU_NAME,SOD.ORDER_QTY
                         ,(SOD.ALLOCATED_QTY + SOD.PICKED_QTY + SOD.SHIPPED_QTY) AS DISTRIBUTED_QTY
                         ,0 AS DETAIL_DISTRIBUTED_QTY
                         ,SOD.PALLET_NO,SOD.UOM_ID,'' AS LPN_ID,SDU.SOD_REMARK,SOD.ORDER_STATUS_SC
                         @RECEIPTLINEIDFIELD@
                         FROM SHIPPING_ORDER_DETAIL SOD
                     INNER JOIN SHIPPING_ORDER SO ON SO.SHIPPING_ORDER_ID = SOD.SHIPPING_ORDER_ID
                     LEFT JOIN SHIPPING_TRADE_PARTNER STP ON STP.SHIPPING_ORDER_ID = SO.SHIPPING_ORDER_ID
                     LEFT JOIN SHIPPING_DETAIL_UDF SDU ON SDU.SHIPPING_ORDER_ID = SOD.SHIPPING_ORDER_ID AND SDU.LINE_ID = SOD.LINE_ID
                     LEFT JOIN CUSTOMER C ON C.CUSTOMER_ID = STP.CUSTOMER_ID
                     INNER JOIN RECEIPT_DETAIL RD ON RD.OWNER_ID = SOD.OWNER_ID AND RD.SKU_ID = SOD.SKU_ID @RULERELATION@
                     @RECEIVING@
                     WHERE SOD.OWNER_ID = '@OWNER_ID@' 
                     AND SOD.ORDER_QTY > (SOD.ALLOCATED_QTY+SOD.PICKED_QTY+SOD.SHIPPED_QTY)
                     @CONDITION@ 
                     AND RD.RECEIPT_ID = '@RECEIPT_ID@' AND @LINECONDITION@ @RECEIVINGWHERE@
                     GROUP BY SO.OWNER_ID,SO.SKU_OWNER_ID,SO.SHIPPING_ORDER_ID,SO.EXTERNAL_ORDER_ID
                             ,SOD.EXTERNAL_ORDER_ID,SO.ORDER_DATE,SOD.LINE_ID,SOD.SKU_ID,SOD.SKU_NAME
                             ,C.CUSTOMER_ID,C.CUSTOMER_NAME,C.ORDER_PRIOR,SOD.ORDER_QTY,SOD.PALLET_NO
                             ,SOD.UOM_ID,SDU.SOD_REMARK,SOD.ORDER_STATUS_SC,SOD.ALLOCATED_QTY,SOD.PICKED_QTY,SOD.SHIPPED_QTY@RECEIPTLINEIDGROUP@";
        }

        /// <summary>
        /// Recomputes the receipt header from its detail lines in two round trips: one aggregate
        /// SELECT over RECEIPT_DETAIL, then one UPDATE of RECEIPT that uses the summed values as
        /// numeric literals.
        /// </summary>
        public void UpdateOrderInfoByAddDetail(string id)
        {
            // The MySQL escaping doubles backslashes and single quotes, because MySQL treats both
            // as special inside quoted literals; for example, A'B becomes A''B. A null id stays
            // null through the ?. operator.
            var safeId = id?.Replace("\\", "\\\\").Replace("'", "''");
            var sql = $@"SELECT RECEIPT_ID,SUM(EXPECTED_QTY) TOTAL_EXPECTED_QTY,SUM(RECEIVED_QTY) TOTAL_RECEIVED_QTY,SUM(REJECTED_QTY) TOTAL_REJECTED_QTY,
                                SUM(TOTAL_GROSS_WGT) TOTAL_GROSS_WGT,SUM(TOTAL_NET_WGT) TOTAL_NET_WGT,SUM(TOTAL_VOLUME) TOTAL_VOLUME,
                                SUM(TOTAL_AMOUNT) TOTAL_AMOUNT,COUNT(DISTINCT SKU_ID) SKU_COUNT
                         FROM RECEIPT_DETAIL
                         WHERE RECEIPT_ID = '{safeId}'
                         GROUP BY RECEIPT_ID";
            // With no detail rows the GROUP BY returns nothing, so the header is left unchanged
            // rather than being zeroed.
            var data = baseRepository.SqlQuery<DTO.Api.ReceiptTotalInfo>(sql).FirstOrDefault();
            if (data == null) return;

            // The SKU count comes from COUNT(DISTINCT SKU_ID), so two lines of the same SKU count
            // once.
            sql = $@"UPDATE RECEIPT
                     SET TOTAL_EXPECTED_QTY={data.TOTAL_EXPECTED_QTY},TOTAL_RECEIVED_QTY={data.TOTAL_RECEIVED_QTY},TOTAL_REJECTED_QTY={data.TOTAL_REJECTED_QTY},
                         TOTAL_GROSS_WGT={data.TOTAL_GROSS_WGT},TOTAL_NET_WGT={data.TOTAL_NET_WGT},TOTAL_VOLUME={data.TOTAL_VOLUME},
                         TOTAL_AMOUNT={data.TOTAL_AMOUNT},SKU_COUNT={data.SKU_COUNT}
                     WHERE RECEIPT_ID = '{safeId}'";
            baseRepository.ExecuteSqlCommand(sql);
        }


        /// <summary>
        /// 修改tally规则和分组指令
        /// </summary>
        /// <returns>sql</returns>
        public string UpdateTallyGroupSql()
        {
            // Format arguments in order are the tally rule, the group id, the receipt id and the
            // numeric line id. The caller must escape the quoted ones, because the line id is
            // placed unquoted.
            return @"UPDATE RECEIPT_DETAIL SET TALLY_RULES_ID='{0}', TALLY_GROUP_ID='{1}' WHERE RECEIPT_ID='{2}' AND LINE_ID={3} ";
        }

        /// <summary>
        /// 修改收货明细UDF8
        /// </summary>
        /// <returns>sql</returns>
        public string UpdateReceiptDetailUdf8Sql()
        {
            // The value, then the receipt id, then the unquoted numeric line id.
            return @"UPDATE RECEIPT_DETAIL_UDF SET RD_UDF8='{0}' WHERE RECEIPT_ID='{1}' AND LINE_ID={2} ";
        }

        /// <summary>
        /// 更新已托数
        /// </summary>
        /// <returns>sql</returns>
        public string UpdateReceiptDetailPalletizedQtySql()
        {
            // Status and palletized quantity are placed unquoted, so both must be numeric text;
            // the receipt id is quoted and the line id is numeric.
            return @"UPDATE RECEIPT_DETAIL SET RECEIPT_STATUS_SC={0}, PALLETIZED_QTY={1}  WHERE RECEIPT_ID ='{2}' AND LINE_ID = {3} ";
        }

        /// <summary>
        /// 修改收货明细LPN关联详情UDF5
        /// </summary>
        /// <returns>sql</returns>
        public string UpdateReceiptDetailLpnUdf5Sql()
        {
            // Same argument order as the UDF8 template: value, receipt id, numeric line id.
            return @"UPDATE RECEIPT_DETAIL_LPN SET RDL_UDF5='{0}' WHERE RECEIPT_ID = '{1}' AND LINE_ID = {2} ";
        }
    }
    #endregion

    #region Oracle
    /// <summary>
    /// InboundOracle
    /// </summary>
    public class InboundOracle : IService.IInboundSql
    {
        /// <summary>
        /// Assigned once by the constructor and read only by UpdateOrderInfoByAddDetail.
        /// </summary>
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase baseRepository;
        public InboundOracle(Quantum.FrameWorkCore.EFEx.CrudRepositoryBase baseRepository)
        {
            this.baseRepository = baseRepository;
        }

        /// <summary>
        /// 构建获取分货明细查询的sql
        /// </summary>
        /// <returns>sql</returns>
        public string BuildGetDistributeDetailQueryBaseSql()
        {
            // This is the Oracle form of the wrapper. It uses WM_CONCAT instead of GROUP_CONCAT
            // and groups on ORDER_STATUS_SC instead of taking MAX. Rows from the two branches
            // therefore merge only when their status strings are equal.
            return @"SELECT OWNER_ID,SKU_OWNER_ID,SHIPPING_ORDER_ID,EXTERNAL_ORDER_ID,DETAIL_EXTERNAL_ORDER_ID
                            ,ORDER_DATE,CUSTOMER_ID,CUSTOMER_NAME,ORDER_PRIOR,LINE_ID,SKU_ID,SKU_NAME, ORDER_QTY
                            ,MAX(DISTRIBUTED_QTY) AS DISTRIBUTED_QTY,MAX(DETAIL_DISTRIBUTED_QTY) AS DETAIL_DISTRIBUTED_QTY,PALLET_NO,UOM_ID
                            ,WM_CONCAT(LPN_ID) AS LPN_ID,SOD_REMARK
                            ,ORDER_STATUS_SC,MAX(RECEIPT_LINE_ID) AS RECEIPT_LINE_ID  
                     FROM (
                            {0}
                            UNION ALL
                            {1}
                          ) T 
                     GROUP BY OWNER_ID,SKU_OWNER_ID,SHIPPING_ORDER_ID,EXTERNAL_ORDER_ID,DETAIL_EXTERNAL_ORDER_ID
                             ,ORDER_DATE,CUSTOMER_ID,CUSTOMER_NAME,ORDER_PRIOR,LINE_ID,SKU_ID,SKU_NAME, ORDER_QTY
                             ,PALLET_NO,UOM_ID,SOD_REMARK,ORDER_STATUS_SC
                           @ORDERBY@";
        }

        /// <summary>
        /// 已分货的拼接sql
        /// </summary>
        /// <returns>sql</returns>
        public string BuildDistributedBaseSql()
        {
            // Unlike the MySQL branch, status is read as MAX and cast to VARCHAR(30). The
            // undistributed branch applies the same cast, so the union column has one consistent
            // type.
            return @"SELECT SO.OWNER_ID,SO.SKU_OWNER_ID,SO.SHIPPING_ORDER_ID,SO.EXTERNAL_ORDER_ID
                         ,SOD.EXTERNAL_ORDER_ID AS DETAIL_EXTERNAL_ORDER_ID,SO.ORDER_DATE
                         ,C.CUSTOMER_ID,C.CUSTOMER_NAME,C.ORDER_PRIOR,SOD.LINE_ID,SOD.SKU_ID
                         ,SOD.SKU_NAME,SOD.ORDER_QTY
                         ,SUM(PD.ALLOCATED_QTY + PD.PICKED_QTY + PD.SHIPPED_QTY) AS DISTRIBUTED_QTY
 ,SUM(PD.ALLOCATED_QTY + PD.PICKED_QTY + PD.SHIPPED_QTY) AS DETAIL_DISTRIBUTED_QTY
                         ,SOD.PALLET_NO,SOD.UOM_ID,WM_CONCAT(PD.LPN_ID) AS LPN_ID
                         ,SDU.SOD_REMARK,CAST(MAX(SOD.ORDER_STATUS_SC) AS VARCHAR(30)) AS ORDER_STATUS_SC, LA.RECEIPT_LINE_ID 
                     FROM LOT_ATTRIBUTE LA 
                     INNER JOIN SHIPPING_PICK_DETAIL PD ON LA.LOT = PD.LOT  AND PD.PICK_UDF3=LA.RECEIPT_ID AND PD.PICK_UDF4=LA.RECEIPT_LINE_ID
                     INNER JOIN SHIPPING_ORDER_DETAIL SOD ON SOD.SHIPPING_ORDER_ID = PD.SHIPPING_ORDER_ID AND SOD.LINE_ID = PD.ORDER_LINE_ID
                     INNER JOIN SHIPPING_ORDER SO ON SO.SHIPPING_ORDER_ID = SOD.SHIPPING_ORDER_ID
                     LEFT JOIN SHIPPING_TRADE_PARTNER STP ON STP.SHIPPING_ORDER_ID = SO.SHIPPING_ORDER_ID
                     LEFT JOIN SHIPPING_DETAIL_UDF SDU ON SDU.SHIPPING_ORDER_ID = SOD.SHIPPING_ORDER_ID AND SDU.LINE_ID = SOD.LINE_ID
                     LEFT JOIN CUSTOMER C ON C.CUSTOMER_ID = STP.CUSTOMER_ID
                     WHERE LA.RECEIPT_ID = '@RECEIPT_ID@' AND @LINECONDITION@ @CONDITION@
                     GROUP BY SO.OWNER_ID,SO.SKU_OWNER_ID,SO.SHIPPING_ORDER_ID,SO.EXTERNAL_ORDER_ID
                             ,SOD.EXTERNAL_ORDER_ID,SO.ORDER_DATE,SOD.LINE_ID,SOD.SKU_ID,SOD.SKU_NAME
                             ,C.CUSTOMER_ID,C.CUSTOMER_NAME,C.ORDER_PRIOR,SOD.ORDER_QTY,SOD.PALLET_NO
                             ,SOD.UOM_ID,SDU.SOD_REMARK,SOD.ORDER_STATUS_SC,LA.RECEIPT_LINE_ID";
        }

        /// <summary>
        /// 未分货的拼接sql
        /// </summary>
        /// <returns>sql</returns>
        public string BuildNoDistributedBaseSql()
        {
            // The filters and tokens are the same as the MySQL branch: only lines with open
            // quantity are kept, and @RECEIPTLINEIDFIELD@ must begin with a comma and add
            // RECEIPT_LINE_ID. Status is aggregated and cast here, matching the distributed
            // branch.
            return @"SELECT SO.OWNER_ID,SO.SKU_OWNER_ID,SO.SHIPPING_ORDER_ID,SO.EXTERNAL_ORDER_ID
                            ,SOD.EXTERNAL_ORDER_ID AS DETAIL_EXTERNAL_ORDER_ID,SO.ORDER_DATE
                            ,C.CUSTOMER_ID,C.CUSTOMER_NAME,C.ORDER_PRIOR,SOD.LINE_ID,SOD.SKU_ID
                            ,SOD.SKU_NAME,SOD.ORDER_QTY
                            ,(SOD.ALLOCATED_QTY+SOD.PICKED_QTY+SOD.SHIPPED_QTY) AS DISTRIBUTED_QTY
 ,0 AS DETAIL_DISTRIBUTED_QTY
                            ,SOD.PALLET_NO,SOD.UOM_ID,'' AS LPN_ID,SDU.SOD_REMARK, CAST(MAX(SOD.ORDER_STATUS_SC) AS VARCHAR(30)) AS ORDER_STATUS_SC  
                            @RECEIPTLINEIDFIELD@
                            FROM SHIPPING_ORDER_DETAIL SOD
                        INNER JOIN SHIPPING_ORDER SO ON SO.SHIPPING_ORDER_ID = SOD.SHIPPING_ORDER_ID
                        LEFT JOIN SHIPPING_TRADE_PARTNER STP ON STP.SHIPPING_ORDER_ID = SO.SHIPPING_ORDER_ID
                        LEFT JOIN SHIPPING_DETAIL_UDF SDU ON SDU.SHIPPING_ORDER_ID = SOD.SHIPPING_ORDER_ID AND SDU.LINE_ID = SOD.LINE_ID
                        LEFT JOIN CUSTOMER C ON C.CUSTOMER_ID = STP.CUSTOMER_ID
                        INNER JOIN RECEIPT_DETAIL RD ON RD.OWNER_ID = SOD.OWNER_ID AND RD.SKU_ID = SOD.SKU_ID @RULERELATION@ 
                        @RECEIVING@
                        WHERE SOD.OWNER_ID = '@OWNER_ID@' 
                        AND SOD.ORDER_QTY > (SOD.ALLOCATED_QTY+SOD.PICKED_QTY+SOD.SHIPPED_QTY)
                        @CONDITION@ 
                        AND RD.RECEIPT_ID = '@RECEIPT_ID@' AND @LINECONDITION@ @RECEIVINGWHERE@
                        GROUP BY SO.OWNER_ID,SO.SKU_OWNER_ID,SO.SHIPPING_ORDER_ID,SO.EXTERNAL_ORDER_ID
                                 ,SOD.EXTERNAL_ORDER_ID,SO.ORDER_DATE,SOD.LINE_ID,SOD.SKU_ID,SOD.SKU_NAME
                                 ,C.CUSTOMER_ID,C.CUSTOMER_NAME,C.ORDER_PRIOR,SOD.ORDER_QTY,SOD.PALLET_NO
                                 ,SOD.ALLOCATED_QTY, SOD.PICKED_QTY, SOD.SHIPPED_QTY
                                 ,SOD.UOM_ID,SDU.SOD_REMARK,SOD.ORDER_STATUS_SC @RECEIPTLINEIDGROUP@";
        }

        public void UpdateOrderInfoByAddDetail(string id)
        {
            // Oracle string literals treat backslash as an ordinary character, so only single
            // quotes are doubled here.
            var safeId = id?.Replace("'", "''");
            var sql = $@"SELECT RECEIPT_ID,SUM(EXPECTED_QTY) TOTAL_EXPECTED_QTY,SUM(RECEIVED_QTY) TOTAL_RECEIVED_QTY,SUM(REJECTED_QTY) TOTAL_REJECTED_QTY,
                                SUM(TOTAL_GROSS_WGT) TOTAL_GROSS_WGT,SUM(TOTAL_NET_WGT) TOTAL_NET_WGT,SUM(TOTAL_VOLUME) TOTAL_VOLUME,
                                SUM(TOTAL_AMOUNT) TOTAL_AMOUNT,COUNT(DISTINCT SKU_ID) SKU_COUNT
                         FROM RECEIPT_DETAIL
                         WHERE RECEIPT_ID = '{safeId}'
                         GROUP BY RECEIPT_ID";
            // A null result means the receipt has no detail rows, and the method returns without
            // updating the header.
            var data = baseRepository.SqlQuery<DTO.Api.ReceiptTotalInfo>(sql).FirstOrDefault();
            if (data == null) return;

            sql = $@"UPDATE RECEIPT
                     SET TOTAL_EXPECTED_QTY={data.TOTAL_EXPECTED_QTY},TOTAL_RECEIVED_QTY={data.TOTAL_RECEIVED_QTY},TOTAL_REJECTED_QTY={data.TOTAL_REJECTED_QTY},
                         TOTAL_GROSS_WGT={data.TOTAL_GROSS_WGT},TOTAL_NET_WGT={data.TOTAL_NET_WGT},TOTAL_VOLUME={data.TOTAL_VOLUME},
                         TOTAL_AMOUNT={data.TOTAL_AMOUNT},SKU_COUNT={data.SKU_COUNT}
                     WHERE RECEIPT_ID = '{safeId}'";
            baseRepository.ExecuteSqlCommand(sql);
        }

        /// <summary>
        /// 修改tally规则和分组指令
        /// </summary>
        /// <returns>sql</returns>
        public string UpdateTallyGroupSql()
        {
            // These templates are identical in text and argument order to the MySQL ones, so
            // callers format them the same way for either dialect.
            return @"UPDATE RECEIPT_DETAIL SET TALLY_RULES_ID='{0}', TALLY_GROUP_ID='{1}' WHERE RECEIPT_ID='{2}' AND LINE_ID={3} ";
        }

        /// <summary>
        /// 修改收货明细UDF8
        /// </summary>
        /// <returns>sql</returns>
        public string UpdateReceiptDetailUdf8Sql()
        {
            return @"UPDATE RECEIPT_DETAIL_UDF SET RD_UDF8='{0}' WHERE RECEIPT_ID='{1}' AND LINE_ID={2} ";
        }

        /// <summary>
        /// 更新已托数
        /// </summary>
        /// <returns>sql</returns>
        public string UpdateReceiptDetailPalletizedQtySql()
        {
            // Status and quantity are unquoted numeric slots; only the receipt id is quoted.
            return @"UPDATE RECEIPT_DETAIL SET RECEIPT_STATUS_SC={0}, PALLETIZED_QTY={1}  WHERE RECEIPT_ID ='{2}' AND LINE_ID = {3} ";
        }

        /// <summary>
        /// 修改收货明细LPN关联详情UDF5
        /// </summary>
        /// <returns>sql</returns>
        public string UpdateReceiptDetailLpnUdf5Sql()
        {
            // The value, then the quoted receipt id, then the unquoted numeric line id.
            return @"UPDATE RECEIPT_DETAIL_LPN SET RDL_UDF5='{0}' WHERE RECEIPT_ID='{1}' AND LINE_ID={2} ";
        }
    }
    #endregion
}
