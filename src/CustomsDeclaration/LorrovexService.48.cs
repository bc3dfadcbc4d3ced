/*
 * Resolves source barcodes to part data, builds receipt search filters, revokes value-added
 * service charges tied to receipts, and checks serial/contract pairs against a reverse-source
 * table. The barcode and trace checks run raw SQL through _repo and report failures as
 * BusinessException. Charge revocation links receipts to charges through the R_UDF3 field of
 * receipt_udf. It resolves helper services from _unity and writes through _unitofWork inside a
 * database transaction. BuildVasCharge turns a contract rate into a one-line charge DTO priced by
 * LPN count.
 */
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.CustomsDeclaration.LORROVEX;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EntityFrameworkExtension;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Chargeable;
using Microsoft.EntityFrameworkCore;
using System.Data;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 普通进出Service
    /// </summary>
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        /// <summary>
        /// 道号条码查询
        /// </summary>
        /// <param name="srcCode"></param>
        /// <returns></returns>
        public PtpItemQueryDTO GetPtpItem(string srcCode)
        {
            // This query only checks that some mapping row exists for srcCode, without the SKU
            // join, so a missing mapping is reported apart from a mapping whose destination has no
            // SKU.
            var strSql = @"SELECT pim.dst_code AS PartNo,pim.dst_code_qty AS Qty, pim.src_code_type AS SnTitle,pim.src_code AS Sn FROM scm_wms_interface.PTP_ITEM_MAPPING pim WHERE  pim.src_code=@srcCode";
            if (StringHelper.IsEmpty(_repo.SqlQuery<PtpItemQueryDTO>(strSql, new { srcCode })))
            {
                throw new BusinessException(C.R(@""));
            }

            // Joins SKU on DST_CODE = SKU_ID to add the SKU name; LIMIT 1 keeps a single row when
            // several mappings share one source code, and ties this SQL to a dialect that accepts
            // LIMIT.
            strSql = @"SELECT pim.dst_code AS PartNo,pim.dst_code_qty AS Qty, sku.SKU_NAME AS SkuDesc, pim.src_code_type AS SnTitle,pim.src_code AS Sn FROM scm_wms_interface.PTP_ITEM_MAPPING pim, SKU sku WHERE pim.DST_CODE = sku.SKU_ID AND pim.src_code=@srcCode LIMIT 1";
            var list = _repo.SqlQuery<PtpItemQueryDTO>(strSql, new { srcCode });
            // Reached when the mapping exists but its destination code matches no SKU row.
            if (StringHelper.IsEmpty(list))
            {
                throw new BusinessException(C.R(@""));
            }
            return list.First();
        }

        #region 撤销的入库费

        /// <summary>
        /// 构造物流服务明细行
        /// </summary>
        /// <param name="lpnCount"></param>
        /// <param name="rateId"></param>
        /// <returns></returns>
        private VasChargeEditDTO BuildVasCharge(int lpnCount, string rateId)
        {
            // An unknown rate yields this empty DTO rather than null, so callers must inspect its
            // fields to detect that case.
            var result = new VasChargeEditDTO();

            var list = _repo.GetByQuery<v_contract_rate_charge>(x => x.RATE_ID == rateId);
            if (StringHelper.IsEmpty(list))
            {
                return result;
            }

            // When the view returns several rows for one rate, only the first supplies the header
            // and tax values.
            var item = list.First();

            result.CONTRACT_TYPE_SC = item.CONTRACT_TYPE_SC;
            result.CHARGE_OBJECT_ID = item.CHARGE_OBJECT_ID;
            result.CHARGE_OBJECT_NAME = item.CHARGE_OBJECT_NAME;
            result.RECEIVABLE_TYPE_SC = item.RECEIVABLE_TYPE_SC;
            result.CURRENCY_SC = item.CURRENCY_SC;
            result.BILLING_BUSINESS_TYPE_SC = "VasOrder";

            // One by-rate detail line whose quantity is the LPN count; for example 3 LPNs under
            // rate R1 give one line with CHARGE_QTY 3 and R1's tax category and rate.
            result.DetailList.Add(new VasChargeDetailEditDTO()
            {
                IS_BYRATE = "Y",
                CHARGE_QTY = lpnCount,
                RATE_ID = rateId,
                RATE_NAME = item.RATE_NAME,
                TAX_CATEGORY = item.TAX_CATEGORY,
                TAX_RATE = item.TAX_RATE
            });

            return result;
        }
        #endregion

        /// <summary>
        /// 构造查询条件
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        private SearchParameters BuildSearchParameters(ReceiptQueryDTO query)
        {
            var parameters = new SearchParameters();

            // Comma-separated values become an IN condition; RemoveEmptyEntries drops blanks, so
            // "A,,B" filters on A and B.
            if (!string.IsNullOrEmpty(query.OWNER_ID))
            {
                string[] temp = query.OWNER_ID.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                parameters.QueryModel.Items.Add(new ConditionItem
                {
                    Field = @"OWNER_ID",
                    Method = QueryMethod.In,
                    Value = temp.ToArray()
                });
            }
            if (!string.IsNullOrEmpty(query.RECEIPT_TYPE_SC))
            {
                string[] temp = query.RECEIPT_TYPE_SC.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                parameters.QueryModel.Items.Add(new ConditionItem
                {
                    Field = @"RECEIPT_TYPE_SC",
                    Method = QueryMethod.In,
                    Value = temp.ToArray()
                });
            }
            if (!string.IsNullOrEmpty(query.RECEIPT_STATUS_SC))
            {
                string[] temp = query.RECEIPT_STATUS_SC.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                // Status codes must be numeric; a non-numeric entry makes Convert.ToInt32 throw
                // FormatException.
                var arr = temp.Select(x => Convert.ToInt32(x)).ToArray();
                parameters.QueryModel.Items.Add(new ConditionItem
                {
                    Field = @"RECEIPT_STATUS_SC",
                    Method = QueryMethod.In,
                    Value = arr
                });
            }

            // Default window runs from the first day of last month to the first day of this month;
            // in January the start rolls back to December 1 of the prior year.
            var now = DateTime.Now;
            if (!query.START_TIME.HasValue)
            {
                if (now.Month > 1)
                {
                    query.START_TIME = new DateTime(now.Year, now.Month - 1, 1);
                }
                else
                {
                    query.START_TIME = new DateTime(now.Year - 1, 12, 1);
                }
            }
            if (!query.END_TIME.HasValue)
            {
                query.END_TIME = new DateTime(now.Year, now.Month, 1);
            }

            // The defaults are written back into query, so the caller sees them; the start bound
            // is inclusive and the end bound exclusive, so the default covers exactly the previous
            // month.
            parameters.QueryModel.Items.Add(new ConditionItem
            {
                Field = @"RECEIPT_DATE",
                Method = QueryMethod.GreaterThanOrEqual,
                Value = query.START_TIME
            });

            parameters.QueryModel.Items.Add(new ConditionItem
            {
                Field = @"RECEIPT_DATE",
                Method = QueryMethod.LessThan,
                Value = query.END_TIME
            });

            return parameters;
        }

        /// <summary>
        /// Takes comma-separated receipt IDs and returns one failure entry per rejected receipt or
        /// charge plus one success entry per revoked charge.
        /// </summary>
        public List<SyncResult> RevokeReceiptOrderBilling(string ids)
        {
            var result = new List<SyncResult>();

            List<string> receiptIds = ids.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();

            var udfs = _repo.GetByIDs<receipt_udf>(x => x.RECEIPT_ID, receiptIds).Distinct().ToList();
            // Receipts whose R_UDF3 is empty carry no charge, so they are reported as failures
            // keyed by receipt ID.
            var noCharges = udfs.Where(c => string.IsNullOrEmpty(c.R_UDF3)).Select(x => x.RECEIPT_ID).Distinct().ToList();

            foreach (var noCharge in noCharges)
            {
                result.Add(new SyncResult()
                {
                    DATA_ID = noCharge,
                    IS_OK = "N",
                    ERROR_MSG = string.Format(C.R(@""), noCharge)
                });
            }

            List<string> vasChargeIds = udfs.Where(c => !string.IsNullOrEmpty(c.R_UDF3)).Select(x => x.R_UDF3).Distinct().ToList();
            if (StringHelper.IsEmpty(vasChargeIds))
            {
                return result;
            }


            // Reloads every receipt row that shares one of these charge IDs, not just the
            // requested receipts, so revoking a charge clears it from all receipts it covers.
            udfs = _repo.GetByQuery<receipt_udf>(x => vasChargeIds.Contains(x.R_UDF3));
            var vasCharges = _repo.GetByIDs<vas_charge>(x => x.VAS_CHARGE_ID, vasChargeIds);

            var _incommonmethod = _unity.Resolve<InboundCommonMethod>();
            var _billingService = _unity.Resolve<BillingService>();


            Dictionary<string, List<receipt_udf>> dic = new Dictionary<string, List<receipt_udf>>();
            // Each charge group is rejected, keyed by charge ID, when its vas_charge record is
            // absent or not in New status; only New charges reach dic.
            foreach (var item in udfs.GroupBy(x => x.R_UDF3))
            {
                var vasCharge = vasCharges.FirstOrDefault(x => x.VAS_CHARGE_ID == item.Key);
                if (vasCharge == null)
                {
                    var receiptIdsTemp = item.Select(x => x.RECEIPT_ID).Distinct().ToList();
                    result.Add(new SyncResult()
                    {
                        DATA_ID = item.Key,
                        IS_OK = "N",
                        ERROR_MSG = string.Format(C.R(@""), string.Join(",", receiptIdsTemp))
                    });
                    continue;
                }

                if (vasCharge.VAS_CHARGE_STATUS != (decimal)CommonStatus.New)
                {
                    result.Add(new SyncResult()
                    {
                        DATA_ID = item.Key,
                        IS_OK = "N",
                        ERROR_MSG = string.Format(C.R(@""), item)
                    });
                    continue;
                }

                dic.Add(item.Key, item.ToList());
            }

            if (!dic.Any())
            {
                return result;
            }

            // The ReadCommitted transaction covers the operation logs, the R_UDF3 clearing and the
            // charge deletion, so they commit or roll back together.
            using (var transation = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    List<string> deleteVasChargeIds = new List<string>();
                    foreach (var item in dic)
                    {
                        deleteVasChargeIds.Add(item.Key);

                        item.Value.ForEach(x =>
                        {
                            // The operation log records the charge ID before R_UDF3 is blanked on
                            // the loaded row, so the log keeps the link being removed.
                            _incommonmethod.ReceiptOperationNew(x.RECEIPT_ID, string.Empty, "Processor_000043", "{1} {2} " + x.R_UDF3, "LorrovexService_0218,VAS_CHARGE_ID", _unity, _unitofWork);
                            x.R_UDF3 = string.Empty;
                        });

                        // Success entries are added before commit; if anything later throws, the
                        // exception propagates and the list is not returned.
                        result.Add(new SyncResult()
                        {
                            DATA_ID = item.Key,
                            IS_OK = "Y"
                        });
                    }
                    if (deleteVasChargeIds.Any())
                    {
                        // All accepted charges are deleted in one call after every receipt has
                        // been processed.
                        _billingService.DeleteVasCharge(deleteVasChargeIds);
                    }

                    // The unit of work commits before the transaction; on failure Reset discards
                    // its pending changes and the rollback undoes anything already written.
                    _unitofWork.Commit();
                    transation.Commit();
                }
                catch (Exception e)
                {
                    _unitofWork.Reset();
                    transation.Rollback();
                    throw e;
                }
            }

            return result;
        }

        /// <summary>
        /// Passes silently when at least one row matches both serialNo and contractNo; otherwise
        /// throws a BusinessException.
        /// </summary>
        public void TraceTheOriginCheck(string serialNo, string contractNo)
        {
            string sql = @"select COUNT(0) from scm_wms_interface.shipping_serial_reverse_source where SERIAL_NO = @serialNo AND CONTRACT_NO = @contractNo";
            // FirstOrDefault yields 0 if the count query returns no row, which falls into the
            // failure branch.
            int queryResult = _repo.SqlQuery<int>(sql, new { serialNo, contractNo }).FirstOrDefault();

            if (queryResult == 0)
            {
                throw new BusinessException(C.R("TRACE_THE_ORIGIN_CHECK") + C.R("错误"));
            }
        }
    }
}
