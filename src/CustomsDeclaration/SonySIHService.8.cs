/*
 * Synchronises batches of inbound receipts and outbound shipping orders into the warehouse tables,
 * collecting SyncResult entries keyed by external id. Each public batch method uppercases the
 * external ids and registers SKUs first (vendors too, for receipts). It then loads existing rows
 * by external id and handles each order in its own database transaction. An unknown id is inserted
 * through the inbound or outbound info service. A known id is rejected once either EDI sync flag
 * is not "N", rejected when complete cover is off, replaced by delete-and-insert while in New
 * status, or otherwise updated in place; a failure rolls back only that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO;
using Microsoft.EntityFrameworkCore.Storage;
using SCM.WMS7.Model.Models;
using Quantum.Framework;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Other;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SonySIHService : BaseService, ISonySIHService
    {
        /// <summary>
        /// 批量保存入库单
        /// </summary>
        /// <param name="datas"></param>
        /// <param name="isCompleteCover">是否完全覆盖</param>
        /// <returns></returns>
        public List<SyncResult> BatchSaveReceipts(List<ReceiptEditDTO> datas, bool isCompleteCover = false)
        {
            // Entries are appended in processing order; callers match them to inputs through
            // DATA_ID rather than by position.
            List<SyncResult> resResult = new List<SyncResult>();

            try
            {
                List<string> skus = new List<string>();
                List<string> vendorIds = new List<string>();
                foreach (var data in datas)
                {
                    // Uppercasing here, before any lookup, is what lets the in-memory match below
                    // compare against stored ids that are uppercased the same way.
                    data.EXTERNAL_RECEIPT_ID = data.EXTERNAL_RECEIPT_ID.ToUpper();

                    skus.AddRange(data.ReceiptDetailList.Select(s => s.SKU_ID).Distinct());
                    vendorIds.Add(data.VENDOR_ID);
                }

                // SKUs and vendors are saved once for the whole batch, outside the per-order
                // transactions, using the owner of the first entry for every SKU; an exception
                // here reaches the outer catch, which logs and rethrows it.
                SaveSku(datas.First().OWNER_ID, skus);
                SaveVendor(vendorIds.Distinct().ToList());

                if (datas != null && datas.Count > 0)
                {
                    List<string> orderExtIds = datas.Select(s => s.EXTERNAL_RECEIPT_ID).ToList();
                    List<receipt> oldDatas = _repo.GetByQuery<receipt>(q => orderExtIds.Contains(q.EXTERNAL_RECEIPT_ID));
                    // Loaded rows get their ids uppercased in memory so the FirstOrDefault
                    // equality check works against the uppercased input ids.
                    oldDatas.ForEach(f => f.EXTERNAL_RECEIPT_ID = f.EXTERNAL_RECEIPT_ID.ToUpper());

                    foreach (var data in datas)
                    {
                        // One transaction per order means a failure in one receipt does not undo
                        // receipts already committed earlier in the loop.
                        using (IDbContextTransaction _transaction = _unitofWork.DataContext.Database.BeginTransaction())
                        {
                            // Remembers how many results existed before this order, so the catch
                            // block can drop whatever this order added before failing.
                            int resCount = resResult.Count;
                            try
                            {
                                //新单验证，存在新则更新，不存在则新增
                                receipt newReceipt = oldDatas.FirstOrDefault(w => w.EXTERNAL_RECEIPT_ID == data.EXTERNAL_RECEIPT_ID);
                                if (newReceipt != null)
                                {
                                    // Both flags must be exactly "N"; any other value, including
                                    // null, counts as already synced. Example: IS_EDI_SYNC_FLG "N"
                                    // with IS_EDI_SYNC_T null is rejected.
                                    if (newReceipt.IS_EDI_SYNC_FLG != "N" || newReceipt.IS_EDI_SYNC_T != "N")
                                    {
                                        resResult.Add(new SyncResult { IS_OK = "N", DATA_ID = data.EXTERNAL_RECEIPT_ID, ERROR_MSG = "已同步，不能更新" });
                                        // continue leaves the using block, so the transaction is
                                        // disposed without Commit; nothing was written for this
                                        // order before this check.
                                        continue;
                                    }

                                    if (isCompleteCover)
                                    {
                                        //完全覆盖状态为新建，则先删除再新增
                                        if (newReceipt.RECEIPT_STATUS_SC == ReceiptStatus.New)
                                        {
                                            // Clears every table keyed by RECEIPT_ID for this
                                            // receipt, ending with the RECEIPT row itself, so
                                            // AddReceipt can insert the order again from scratch.
                                            _repo.ExecuteSqlCommand("DELETE FROM RECEIPT_DETAIL_UDF WHERE RECEIPT_ID = {0};", newReceipt.RECEIPT_ID);
                                            _repo.ExecuteSqlCommand("DELETE FROM RECEIPT_DETAIL_LOT WHERE RECEIPT_ID = {0};", newReceipt.RECEIPT_ID);
                                            _repo.ExecuteSqlCommand("DELETE FROM RECEIPT_DETAIL WHERE RECEIPT_ID = {0};", newReceipt.RECEIPT_ID);
                                            _repo.ExecuteSqlCommand("DELETE FROM RECEIPT_PROCESS_LIST WHERE RECEIPT_ID = {0};", newReceipt.RECEIPT_ID);
                                            _repo.ExecuteSqlCommand("DELETE FROM RECEIPT_PROCESS WHERE RECEIPT_ID = {0};", newReceipt.RECEIPT_ID);
                                            _repo.ExecuteSqlCommand("DELETE FROM RECEIPT_UDF WHERE RECEIPT_ID = {0};", newReceipt.RECEIPT_ID);
                                            _repo.ExecuteSqlCommand("DELETE FROM RECEIPT_TRANSPORT WHERE RECEIPT_ID = {0};", newReceipt.RECEIPT_ID);
                                            _repo.ExecuteSqlCommand("DELETE FROM RECEIPT_TRADE_PARTNER WHERE RECEIPT_ID = {0};", newReceipt.RECEIPT_ID);
                                            _repo.ExecuteSqlCommand("DELETE FROM RECEIPT_ARRIVAL WHERE RECEIPT_ID = {0};", newReceipt.RECEIPT_ID);
                                            _repo.ExecuteSqlCommand("DELETE FROM RECEIPT WHERE RECEIPT_ID = {0};", newReceipt.RECEIPT_ID);

                                            AddReceipt(resResult, data);
                                            // AddReceipt always appends exactly one entry, so Last
                                            // is the outcome of this insert; on "N" the
                                            // transaction is rolled back instead of committed,
                                            // leaving the failure entry in place.
                                            if (resResult.Last().IS_OK == "N")
                                            {
                                                _unitofWork.Reset();
                                                _transaction.Rollback();
                                                continue;
                                            }
                                        }
                                        else//更新
                                        {
                                            // Status is not New here, so rows are changed in place
                                            // rather than deleted; this is the only branch that
                                            // calls _unitofWork.Commit, before the transaction
                                            // Commit below.
                                            BatchSaveOldReceipts(new List<receipt>() { newReceipt }, new List<ReceiptEditDTO>() { data });

                                            resResult.Add(new SyncResult { IS_OK = "Y", DATA_ID = data.EXTERNAL_RECEIPT_ID });
                                            _unitofWork.Commit(); //提交插入
                                        }
                                    }
                                    else
                                    {
                                        // Without complete cover an existing order is never
                                        // touched; the Commit below then runs with nothing written
                                        // for it.
                                        resResult.Add(new SyncResult { IS_OK = "N", DATA_ID = data.EXTERNAL_RECEIPT_ID, ERROR_MSG = "数据不允许覆盖" });
                                    }
                                }
                                else
                                {
                                    AddReceipt(resResult, data);
                                }

                                _transaction.Commit();
                            }
                            catch (Exception ex)
                            {
                                try
                                {
                                    _unitofWork.Reset();
                                    _transaction.Rollback();

                                    // Drops any entries this order added before the exception so
                                    // it ends with the single error entry. Example: resCount 3,
                                    // AddReceipt added index 3, then Commit threw, so one entry is
                                    // removed and the error takes index 3.
                                    resResult.RemoveRange(resCount, resResult.Count - resCount);
                                    resResult.Add(new SyncResult { IS_OK = "N", DATA_ID = data.EXTERNAL_RECEIPT_ID, ERROR_MSG = ex.Message });
                                }
                                catch (Exception instance)
                                {
                                    // If the reset or rollback itself fails, only the log records
                                    // it and no result entry is added for this order.
                                    LogEx.LogDebug(instance.Message);
                                }

                                continue;
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                LogEx.LogDebug(e.Message);
                throw e;
            }

            return resResult;
        }

        /// <summary>
        /// Appends exactly one SyncResult for data, "Y" when the inbound service returns no
        /// messages and "N" otherwise.
        /// </summary>
        private void AddReceipt(List<SyncResult> resResult, ReceiptEditDTO data)
        {
            if (data.ReceiptDetailList != null && data.ReceiptDetailList.Any())
            {
                // R_UDF3 becomes the sum of each line's RD_UDF1, with null or empty counted as 0.
                // Example: "2", "", "3.5" gives "5.5". A non-numeric value makes Convert.ToDecimal
                // throw, which the caller's catch turns into an error result.
                data.R_UDF3 = data.ReceiptDetailList.Sum(s => Convert.ToDecimal(string.IsNullOrEmpty(s.RD_UDF1) ? "0" : s.RD_UDF1)).ToString();
            }

            List<object> retInfo = _inboundInfoService.SaveReceipt("", new List<object> { data }, _unity, null, false, null, true);
            if (retInfo.Any())
            {
                // Each returned item is cast to List<object> and its last element's text is taken;
                // the texts are joined with ";", so messages "a" and "b" become "a;b".
                resResult.Add(new SyncResult { IS_OK = "N", DATA_ID = data.EXTERNAL_RECEIPT_ID, ERROR_MSG = string.Join(";", retInfo.Select(s => (s as List<object>).Last().ToString()).ToArray()) });
            }
            else
            {
                resResult.Add(new SyncResult { IS_OK = "Y", DATA_ID = data.EXTERNAL_RECEIPT_ID });
            }
        }

        private void BatchSaveOldReceipts(List<receipt> rDatas, List<ReceiptEditDTO> datas)
        {
            // Header UDFs, detail lines and detail UDFs are each loaded in one query for all
            // passed receipts, then matched in memory.
            List<string> receiptIds = rDatas.Select(s => s.RECEIPT_ID).ToList();
            List<Model.Models.receipt_udf> oldUdfs = _repo.GetByQuery<Model.Models.receipt_udf>(r => receiptIds.Contains(r.RECEIPT_ID));
            List<Model.Models.receipt_detail> oldreceipt_details = _repo.GetByQuery<Model.Models.receipt_detail>(r => receiptIds.Contains(r.RECEIPT_ID));
            List<Model.Models.receipt_detail_udf> oldreceipt_detail_udfs = _repo.GetByQuery<Model.Models.receipt_detail_udf>(r => receiptIds.Contains(r.RECEIPT_ID));

            foreach (var receipt in rDatas)
            {
                // Every receipt passed in must have an input with the same uppercased external id,
                // otherwise First throws.
                ReceiptEditDTO data = datas.First(f => f.EXTERNAL_RECEIPT_ID == receipt.EXTERNAL_RECEIPT_ID);

                // Closed receipts are skipped entirely, so their lines and R_UDF3 keep their
                // stored values.
                if (receipt.RECEIPT_STATUS_SC != CommonStatus.Closed)
                {
                    // First requires a header UDF row to exist for every non-closed receipt.
                    Model.Models.receipt_udf udf = oldUdfs.First(f => f.RECEIPT_ID == receipt.RECEIPT_ID);

                    foreach (ReceiptDetailEditDTO ditem in data.ReceiptDetailList)
                    {
                        // Lines are matched on RECEIPT_ID plus LINE_ID; an input line with no
                        // stored match is skipped, so this path never adds new lines.
                        receipt_detail d = oldreceipt_details.FirstOrDefault(f => f.RECEIPT_ID == receipt.RECEIPT_ID && f.LINE_ID == ditem.LINE_ID);
                        if (d != null)
                        {
                            Model.Models.receipt_detail_udf du = oldreceipt_detail_udfs.FirstOrDefault(f => f.RECEIPT_ID == receipt.RECEIPT_ID && f.LINE_ID == ditem.LINE_ID);
                            if (receipt.RECEIPT_FROM_SC == "FromManual" || d.RECEIPT_STATUS_SC == ReceiptStatus.New)
                            {
                                // Extend is given ditem, null, false, null and a list of column
                                // names such as LOC, LPN_ID, VENDOR_ID and the weight and price
                                // totals.
                                d.Extend(ditem, null, false, null, new List<string> { "LOC", "LPN_ID", "CASE_ID", "RECEIPT_DATE", "VENDOR_ID", "VENDOR_NAME", "DAMAGE_REASON_SC", "LENGTH", "WIDTH", "HEIGHT", "VOLUME", "GROSS_WGT", "NET_WGT", "UNIT_PRICE", "TOTAL_VOLUME", "TOTAL_GROSS_WGT", "TOTAL_NET_WGT", "TOTAL_AMOUNT", "IS_GENERATE_QC", "DISTRIBUTE_STATUS_SC", "MSG_CONTENT", "TALLY_RULES_ID", "TALLY_GROUP_ID", "PLANNED_DELIVERY_DATE" }.ToArray());
                                du.Extend(ditem);
                                _repo.Update(d);
                                _repo.Update(du);
                            }
                            else
                            {
                                // A value that does not parse leaves qty at 0. Example:
                                // RECEIVED_QTY 10 with RD_UDF1 "8" changes nothing, while "12"
                                // stores "12".
                                decimal.TryParse(ditem.RD_UDF1, out decimal qty);
                                if (qty > d.RECEIVED_QTY)
                                {
                                    du.RD_UDF1 = ditem.RD_UDF1;
                                    _repo.Update(du);
                                }
                            }
                        }
                    }

                    // The total is summed over all loaded detail UDF rows of the receipts passed
                    // in, including rows just changed in memory. A null or blank RD_UDF1 converts to 0.
                    udf.R_UDF3 = oldreceipt_detail_udfs.Sum(s => Convert.ToDecimal(string.IsNullOrEmpty(s.RD_UDF1) ? "0" : s.RD_UDF1)).ToString();
                    _repo.Update(udf);
                }
            }
        }

        /// <summary>
        /// 批量保存出库单
        /// </summary>
        /// <param name="datas"></param>
        /// <param name="isCompleteCover">是否完全覆盖</param>
        /// <returns></returns>
        public List<SyncResult> BatchSaveShippingOrders(List<ShippingOrderEditDTO> datas, bool isCompleteCover = false)
        {
            // Same flow as BatchSaveReceipts, keyed by EXTERNAL_ORDER_ID; no vendor list is built
            // or saved for shipping orders.
            List<SyncResult> resResult = new List<SyncResult>();

            try
            {
                List<string> skus = new List<string>();

                foreach (var data in datas)
                {
                    data.EXTERNAL_ORDER_ID = data.EXTERNAL_ORDER_ID.ToUpper();

                    skus.AddRange(data.ShippingOrderDetailList.Select(s => s.SKU_ID).Distinct());
                }

                // Only SKUs are registered up front, all under the first order's OWNER_ID.
                SaveSku(datas.First().OWNER_ID, skus);

                if (datas != null && datas.Count > 0)
                {
                    List<string> orderExtIds = datas.Select(s => s.EXTERNAL_ORDER_ID).ToList();
                    List<shipping_order> oldDatas = _repo.GetByQuery<shipping_order>(q => orderExtIds.Contains(q.EXTERNAL_ORDER_ID));
                    oldDatas.ForEach(f => f.EXTERNAL_ORDER_ID = f.EXTERNAL_ORDER_ID.ToUpper());

                    foreach (var data in datas)
                    {
                        using (IDbContextTransaction _transaction = _unitofWork.DataContext.Database.BeginTransaction())
                        {
                            int resCount = resResult.Count;
                            try
                            {
                                //新单验证，存在新则更新，不存在则新增
                                shipping_order newReceipt = oldDatas.FirstOrDefault(w => w.EXTERNAL_ORDER_ID == data.EXTERNAL_ORDER_ID);
                                if (newReceipt != null)
                                {
                                    // Shipping orders use IS_EDI_SYNC rather than IS_EDI_SYNC_FLG;
                                    // both it and IS_EDI_SYNC_T must equal "N" for an update to
                                    // proceed.
                                    if (newReceipt.IS_EDI_SYNC != "N" || newReceipt.IS_EDI_SYNC_T != "N")
                                    {
                                        resResult.Add(new SyncResult { IS_OK = "N", DATA_ID = data.EXTERNAL_ORDER_ID, ERROR_MSG = "已同步，不能更新" });
                                        continue;
                                    }

                                    if (isCompleteCover)
                                    {
                                        //完全覆盖状态为新建，则先删除再新增
                                        if (newReceipt.ORDER_STATUS_SC == ReceiptStatus.New)
                                        {
                                            _repo.ExecuteSqlCommand("DELETE FROM SHIPPING_DETAIL_UDF WHERE SHIPPING_ORDER_ID = {0}", newReceipt.SHIPPING_ORDER_ID);
                                            _repo.ExecuteSqlCommand("DELETE FROM SHIPPING_DETAIL_LOT WHERE SHIPPING_ORDER_ID = {0}", newReceipt.SHIPPING_ORDER_ID);
                                            _repo.ExecuteSqlCommand("DELETE FROM SHIPPING_ORDER_DETAIL WHERE SHIPPING_ORDER_ID = {0}", newReceipt.SHIPPING_ORDER_ID);
                                            // The two process tables are keyed by ORDER_ID, while
                                            // the other shipping tables use SHIPPING_ORDER_ID, but
                                            // all receive the same id value.
                                            _repo.ExecuteSqlCommand("DELETE FROM SHIPPING_PROCESS_LIST WHERE ORDER_ID = {0}", newReceipt.SHIPPING_ORDER_ID);
                                            _repo.ExecuteSqlCommand("DELETE FROM SHIPPING_PROCESS WHERE ORDER_ID = {0}", newReceipt.SHIPPING_ORDER_ID);
                                            _repo.ExecuteSqlCommand("DELETE FROM SHIPPING_TRADE_PARTNER WHERE SHIPPING_ORDER_ID = {0}", newReceipt.SHIPPING_ORDER_ID);
                                            _repo.ExecuteSqlCommand("DELETE FROM SHIPPING_TRANSPORT WHERE SHIPPING_ORDER_ID = {0}", newReceipt.SHIPPING_ORDER_ID);
                                            _repo.ExecuteSqlCommand("DELETE FROM SHIPPING_UDF WHERE SHIPPING_ORDER_ID = {0}", newReceipt.SHIPPING_ORDER_ID);
                                            _repo.ExecuteSqlCommand("DELETE FROM SHIPPING_ORDER WHERE SHIPPING_ORDER_ID = {0}", newReceipt.SHIPPING_ORDER_ID);

                                            AddShippingOrder(resResult, data);
                                            // AddShippingOrder always appends one entry, so Last
                                            // reports whether the re-insert succeeded; on "N" the
                                            // transaction is rolled back and the failure entry
                                            // stays.
                                            if (resResult.Last().IS_OK == "N")
                                            {
                                                _unitofWork.Reset();
                                                _transaction.Rollback();
                                                continue;
                                            }
                                        }
                                        else//更新
                                        {
                                            BatchSaveOldShippingOrders(new List<shipping_order>() { newReceipt }, new List<ShippingOrderEditDTO>() { data });

                                            resResult.Add(new SyncResult { IS_OK = "Y", DATA_ID = data.EXTERNAL_ORDER_ID });
                                            _unitofWork.Commit(); //提交插入
                                        }
                                    }
                                    else
                                    {
                                        resResult.Add(new SyncResult { IS_OK = "N", DATA_ID = data.EXTERNAL_ORDER_ID, ERROR_MSG = "数据不允许覆盖" });
                                    }
                                }
                                else
                                {
                                    AddShippingOrder(resResult, data);
                                }

                                _transaction.Commit();
                            }
                            catch (Exception ex)
                            {
                                try
                                {
                                    _unitofWork.Reset();
                                    _transaction.Rollback();

                                    // Trims entries this order added before the exception, leaving
                                    // one error entry per failed order, as in the receipt path.
                                    resResult.RemoveRange(resCount, resResult.Count - resCount);
                                    resResult.Add(new SyncResult { IS_OK = "N", DATA_ID = data.EXTERNAL_ORDER_ID, ERROR_MSG = ex.Message });
                                }
                                catch (Exception instance)
                                {
                                    LogEx.LogDebug(instance.Message);
                                }

                                continue;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogEx.LogDebug(e.Message);
                throw e;
            }

            return resResult;
        }

        /// <summary>
        /// Same contract as AddReceipt: exactly one SyncResult appended, "N" carrying the joined
        /// service messages.
        /// </summary>
        private void AddShippingOrder(List<SyncResult> resResult, ShippingOrderEditDTO data)
        {
            if (data.ShippingOrderDetailList != null && data.ShippingOrderDetailList.Any())
            {
                // SO_UDF3 totals each detail's SOD_UDF14 with blanks as 0. Example: "1", null, "4"
                // gives "5". A non-numeric value throws and is reported by the caller's catch.
                data.SO_UDF3 = data.ShippingOrderDetailList.Sum(s => Convert.ToDecimal(string.IsNullOrEmpty(s.SOD_UDF14) ? "0" : s.SOD_UDF14)).ToString();
            }

            // The outbound call takes one more boolean argument than the inbound SaveReceipt call;
            // a non-empty return list is treated as failure.
            List<object> retInfo = _outboundInfoService.SaveShippingOrder("", new List<object> { data }, _unity, null, false, false, null, true);
            if (retInfo.Any())
            {
                resResult.Add(new SyncResult { IS_OK = "N", DATA_ID = data.EXTERNAL_ORDER_ID, ERROR_MSG = string.Join(";", retInfo.Select(s => (s as List<object>).Last().ToString()).ToArray()) });
            }
            else
            {
                resResult.Add(new SyncResult { IS_OK = "Y", DATA_ID = data.EXTERNAL_ORDER_ID });
            }
        }
    }
}
