/*
 * Saves a batch of inbound receipts. It rejects an empty batch and registers vendors and customers
 * that the database lacks. It then looks up which external receipt ids already exist. Inside one
 * ReadCommitted transaction it updates the existing receipts, creates the rest, and closes the
 * purchase-order lines that the new ASN receipts point at. Any failure inside the transaction
 * rolls it back and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Applications;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.IService;
namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MIVETROService : BaseService,IMLILYService
    {
        /// <summary>
        /// 批量保存入库单信息
        /// </summary>
        /// <param name="datas"></param>
        public void BatchSaveReceipts(List<ReceiptEditDTO> datas)
        {
            // A null or empty list stops here with a business error, before any vendor, customer
            // or receipt is touched.
            if (datas == null || !datas.Any())
            {
                throw new BusinessException(C.R("CustomsDeclaration_000174"));
            }
            //添加对应的供应商信息
            var vendors = datas.Where(i => !string.IsNullOrEmpty(i.VENDOR_ID)).Distinct().Select(s => new VendorEditDTO()
            {
                VENDOR_ID = s.VENDOR_ID,
                VENDOR_NAME = string.IsNullOrEmpty(s.VENDOR_NAME) ? s.VENDOR_ID : s.VENDOR_NAME
            }).ToList();

            // Vendor ids already in the database are filtered out, so only unknown ones reach
            // BatchSaveVendors. For example, if V1 exists and V2 does not, only V2 is saved, and
            // the stored name of V1 stays as it is.
            if (vendors.Any())
            {
                //供应商重复不需要重复保存，否则会覆盖供应商信息
                try
                {
                    var vendorIds = vendors.Select(s => s.VENDOR_ID).Distinct().ToList();
                    var exVendors = _repo.GetByQuery<vendor>(q => vendorIds.Contains(q.VENDOR_ID));
                    vendorIds = exVendors.Select(s => s.VENDOR_ID).ToList();
                    _vendorService.BatchSaveVendors(vendors.Where(w => !vendorIds.Contains(w.VENDOR_ID)).ToList());
                }
                catch (Exception ex)
                {
                    // Wrapping the error means a vendor failure aborts the batch before any
                    // receipt work or transaction starts.
                    throw new Exception(C.R("保存入库单上对应的供应商失败") + C.R("ERROR_CODE") + ":" + ex.Message);
                }
            }
            //添加对应的客户信息
            try
            {
                // Receipts are reduced to distinct id/name pairs. A missing name falls back to the
                // id, matching the vendor step above.
                var custMers = datas.Where(c => !string.IsNullOrEmpty(c.CUSTOMER_ID)).Select(s => new
                {
                    CUSTOMER_ID = s.CUSTOMER_ID,
                    CUSTOMER_NAME = s.CUSTOMER_NAME
                }).Distinct().Select(s => new CustomerEditDTO()
                {
                    CUSTOMER_ID = s.CUSTOMER_ID,
                    CUSTOMER_NAME = string.IsNullOrEmpty(s.CUSTOMER_NAME) ? s.CUSTOMER_ID : s.CUSTOMER_NAME
                }).ToList();
                // As with vendors, only customer ids not found by the repository query are passed
                // to BatchSaveCustomers.
                if (custMers.Any())
                {
                    var customerIds = custMers.Select(s => s.CUSTOMER_ID).Distinct().ToList();
                    var ecustomers = _repo.GetByQuery<customer>(q => customerIds.Contains(q.CUSTOMER_ID));
                    customerIds = ecustomers.Select(s => s.CUSTOMER_ID).ToList();
                    _customerService.BatchSaveCustomers(custMers.Where(w => !customerIds.Contains(w.CUSTOMER_ID)).ToList());
                }
            }
            catch (Exception ex)
            {
                throw new Exception(C.R("保存入库单对应的客户信息失败") + "," + ex.Message);
            }
            // The lookup by external receipt id decides, for each incoming DTO, whether it updates
            // an existing receipt or creates a new one.
            var receiptIds = datas.Select(s => s.EXTERNAL_RECEIPT_ID).ToList();
            var receiptModels = GetReceipts(new QueryModel() {
                Items=new List<ConditionItem>()
                {
                    new ConditionItem() {
                     Field="EXTERNAL_RECEIPT_ID",
                     Method= QueryMethod.Contains,
                     Value=receiptIds
                    }
                }
            }).ToList();
            // The transaction is opened only after vendors and customers are saved, so those saves
            // are not undone if the receipt work fails.
            var tran = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
            try
            {
                if (receiptModels.Any())
                {
                    // The batch is split on the external ids that were found. Matching DTOs go to
                    // BatchSaveOldReceipts, and datas keeps only the unmatched ones.
                    var oldExtOrderIds = receiptModels.Select(w => w.EXTERNAL_RECEIPT_ID).ToList();
                    var oldReceipts = datas.Where(w => oldExtOrderIds.Contains(w.EXTERNAL_RECEIPT_ID)).ToList();
                    datas = datas.Where(w => !oldExtOrderIds.Contains(w.EXTERNAL_RECEIPT_ID)).ToList();
                    BatchSaveOldReceipts(receiptModels, oldReceipts);
                }
                // After the split, datas holds only new receipts. An all-existing batch therefore
                // skips both the creation step and the ASN check below.
                if (datas.Any())
                {
                    //保存不存在的单据
                    BatchSaveNewReceipts(datas);
                }
                //如果有类型是ASN的单据将对应的PO明细关闭
                if (datas.Any(a => a.RECEIPT_TYPE_SC == "ASN"))
                {
                    // Only newly created ASN receipts trigger purchase-order closing. Updated ASN
                    // receipts were removed from datas above.
                    var asnReceipts = datas.Where(w => w.RECEIPT_TYPE_SC == "ASN").ToList();
                    if (asnReceipts.Any())
                    {
                        ClosePODetailsByASN(asnReceipts);
                    }
                }
                // Pending unit-of-work changes are flushed before the database transaction is
                // committed, so they become part of it.
                _unitofWork.Commit(true);
                tran.Commit();
            }
            catch (Exception ex) {
                // A failing rollback is only logged, so the original exception is the one the
                // caller sees.
                try
                {
                    tran.Rollback();
                }
                catch (Exception ex1) {
                    LogEx.LogDebug(ex1.Message);
                }
                throw ex;
            }
            finally
            {
                tran?.Dispose();
            }
        }
        /// <summary>
        /// 关闭po明细
        /// </summary>
        /// <param name="datas"></param>
        private void ClosePODetailsByASN(List<ReceiptEditDTO> datas)
        {
            //关闭采购订单相关明细
            List<ReceiptDetailEditDTO> details = new List<ReceiptDetailEditDTO>();
            // All detail lines of the ASN receipts are flattened so they can be grouped by the
            // purchase order they reference.
            datas.ForEach(f => {
                details.AddRange(f.ReceiptDetailList);
            });

            // The PO_ID keys are matched against EXTERNAL_RECEIPT_ID of non-ASN receipts, which
            // are the stored purchase orders. If none match, the method returns without changes.
            var detailDict = details.GroupBy(f => f.PO_ID).ToDictionary(k => k.Key, v => v.ToList());
            var ids = detailDict.Keys.ToList();
            var poOrders = _repo.GetByQuery<receipt>(q => ids.Contains(q.EXTERNAL_RECEIPT_ID) && q.RECEIPT_TYPE_SC != "ASN");
            if (!poOrders.Any())
            {
                return;
            }
            var receiptIds = poOrders.Select(s => s.RECEIPT_ID).ToList();
            var poDos = _repo.GetByQuery<receipt_detail>(q => receiptIds.Contains(q.RECEIPT_ID));
            foreach (receipt item in poOrders)
            {
                //获取订单关联的所有po明细
                if (detailDict.ContainsKey(item.EXTERNAL_RECEIPT_ID))
                {
                    //更新采购订单的状态
                    var details1 = detailDict[item.EXTERNAL_RECEIPT_ID];
                    foreach (var ditem in details1)
                    {
                        // A purchase-order line is found by its receipt id plus EXTERNAL_LINE_ID
                        // equal to the ASN line's PO_LINE_ID. Unmatched ASN lines are ignored.
                        var detail = poDos.FirstOrDefault(f => f.RECEIPT_ID == item.RECEIPT_ID && f.EXTERNAL_LINE_ID == ditem.PO_LINE_ID);
                        // Only lines still New or PartReceived are closed. Lines in any other
                        // status keep it.
                        if (detail != null && (new int[] { ReceiptStatus.New, ReceiptStatus.PartReceived }).Contains(detail.RECEIPT_STATUS_SC))
                        {
                            detail.RECEIPT_STATUS_SC = CommonStatus.Closed;
                            _repo.Update(detail);
                        }
                    }
                    // The check runs on the same in-memory lines that were just closed. For
                    // example, if all three lines of an order end up Closed, the order header is
                    // closed too. If one line is still open, the header is left unchanged.
                    if (poDos.Where(a => a.RECEIPT_ID == item.RECEIPT_ID).All(a => a.RECEIPT_STATUS_SC == CommonStatus.Closed))
                    {
                        var model = poOrders.First(f => f.RECEIPT_ID == item.RECEIPT_ID);
                        if (model != null)
                        {
                            model.RECEIPT_STATUS_SC = CommonStatus.Closed;
                            _repo.Update(model);
                        }
                    }
                }
            }
            // Closed lines and headers are flushed here, inside the caller's still-open
            // transaction.
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 批量保存新建入库单记录
        /// </summary>
        /// <param name="datas"></param>
        private void BatchSaveNewReceipts(List<ReceiptEditDTO> datas)
        {
            // Details already marked Closed are dropped from each receipt. The DTO status is a
            // string, so it is compared with the enum's text form.
            foreach (var item in datas)
            {
                item.ReceiptDetailList = item.ReceiptDetailList.Where(w => w.RECEIPT_STATUS_SC != CommonStatus.Closed.ToString()).ToList();
                if (item.ReceiptDetailList.Any())
                {
                    item.ReceiptDetailList.ForEach(f1 => {
                        f1.AutoFillModelData(_unity);
                    });
                }
            }
            // Receipts left with no detail lines are not sent for creation at all.
            datas = datas.Where(w => w.ReceiptDetailList.Any()).ToList();
            // SaveReceipt returns one entry per receipt that failed to save. Each entry is read as
            // a list whose first item is the DTO and whose last item is the error message.
            var rst = _inboundService.SaveReceipt("", datas.Cast<object>().ToList(), _unity);
            if (rst.Any())
            {
                // The failures are joined into one business error, which makes the caller roll
                // back the whole transaction.
                var message = rst.Select(s => string.Format(C.R("CustomsDeclaration_000175"), ((s as List<object>).First() as ReceiptEditDTO).EXTERNAL_RECEIPT_ID, (s as List<object>).Last().ToString())).ToList();
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000176"), string.Join(";", message.ToArray())));
            }
        }
    }
}
