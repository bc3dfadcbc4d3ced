/*
 * Provides a paged receipt-detail search and batch closing of receipt and shipping-order lines
 * identified by their external order and line numbers. The search pages detail view rows, then
 * loads their receipt header views in one query and attaches each header to its detail DTO. Each
 * close method validates its input first, then runs inside a database transaction: it loads the
 * headers, their detail lines and their UDF rows, closes the requested lines, copies the input
 * onto matching UDF rows, and closes a header once all of its lines are closed. Any exception
 * rolls the transaction back and is rethrown.
 */
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.MIVETRO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MIVETROService : BaseService, IMLILYService
    {

        public List<MIVETROReceiptDetailDTO> SearchReceiptDetail(SearchParameters search)
        {
            // One page of detail rows is fetched; the headers for those rows are loaded afterwards
            // with a single query on the distinct receipt IDs rather than one query per row.
            var entities = _repo.GetByPage<v_receipt_detail_list>(search).ToList();
            if (entities == null || !entities.Any()) return new List<MIVETROReceiptDetailDTO>();
            var receiptIds = entities.Select(s => s.RECEIPT_ID).Distinct().ToList();
            var vreceipts = _repo.GetByQuery<v_receipt_list>(q => receiptIds.Contains(q.RECEIPT_ID));
            var vreceiptDtos = WmsAutoMapper.Mapper.Map<List<v_receipt_list>, List<VReceiptListQueryDTO>>(vreceipts);
            var dtos = WmsAutoMapper.Mapper.Map<List<v_receipt_detail_list>, List<MIVETROReceiptDetailDTO>>(entities);
            foreach (var item in dtos)
            {
                // Header lookup is by RECEIPT_ID in memory, so several detail lines from the same
                // receipt share the same mapped header view.
                item.RECEIPT = vreceiptDtos.FirstOrDefault(f => f.RECEIPT_ID == ((VReceiptDetailListQueryDTO)item).RECEIPT_ID);
                item.RECEIPT = item.RECEIPT.ToConvertValue<VReceiptListQueryDTO>();
            }
            return dtos;
        }

        private void CheckCloseReceiptDetails(List<ReceiptDetailEditDTO> datas)
        {
            // All() is true for an empty list, so an empty batch passes both checks and does no
            // work later.
            if (!datas.All(a => !string.IsNullOrEmpty(a.EXTERNAL_RECEIPT_ID))) throw new BusinessException(C.R("外部订单号不能为空"));
            if (!datas.All(a => a.EXTERNAL_LINE_ID > 0)) throw new BusinessException(C.R("外部订单行号不能为空"));
        }

        public void BatchCloseReceiptDetails(List<ReceiptDetailEditDTO> datas)
        {
            CheckCloseReceiptDetails(datas);
            using (IDbContextTransaction tran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // Maps each external receipt ID to the external line numbers requested for it.
                    // Example: lines (A,1), (A,2), (B,5) give A -> [1,2] and B -> [5].
                    var datasDictionary = datas.GroupBy(g => g.EXTERNAL_RECEIPT_ID).ToDictionary(k => k.Key, v => v.Select(s => s.EXTERNAL_LINE_ID).ToList());
                    var ids = datasDictionary.Keys.ToList();
                    var entities = _repo.GetByQuery<receipt>(q => ids.Contains(q.EXTERNAL_RECEIPT_ID));
                    // Returning here skips both commits; nothing has been changed yet, and the
                    // using block disposes the uncommitted transaction.
                    if (!entities.Any()) return;
                    var receiptIds = entities.Select(s => s.RECEIPT_ID).ToList();
                    // Details and UDF rows are loaded once for all matched receipts and then
                    // filtered in memory per external ID.
                    var receiptDetails = _repo.GetByQuery<receipt_detail>(q => receiptIds.Contains(q.RECEIPT_ID));
                    var receiptDetailUdfs = _repo.GetByQuery<receipt_detail_udf>(q => receiptIds.Contains(q.RECEIPT_ID));
                    foreach (var item in datasDictionary)
                    {
                        var details = receiptDetails.Where(w => w.EXTERNAL_RECEIPT_ID == item.Key && item.Value.Contains(w.EXTERNAL_LINE_ID)).ToList();
                        // Lines that are already Closed are allowed and get closed again. Any
                        // other non-New line aborts the whole batch, and the catch block rolls
                        // back changes from earlier groups too.
                        if (details.Any(a => a.RECEIPT_STATUS_SC != ReceiptStatus.New && a.RECEIPT_STATUS_SC != CommonStatus.Closed))
                        {
                            throw new BusinessException(C.R("存在进行的状态不能关闭"));
                        }
                        foreach (var ditem in details)
                        {
                            ditem.RECEIPT_STATUS_SC = CommonStatus.Closed;
                            _repo.Update(ditem);
                            // A UDF row is matched on the internal RECEIPT_ID and LINE_ID. The
                            // input DTO is matched on the external pair, because the caller
                            // supplies only external keys.
                            var ix = receiptDetailUdfs.FirstOrDefault(f => f.RECEIPT_ID == ditem.RECEIPT_ID && f.LINE_ID == ditem.LINE_ID);
                            var data = datas.FirstOrDefault(f => f.EXTERNAL_RECEIPT_ID == ditem.EXTERNAL_RECEIPT_ID && f.EXTERNAL_LINE_ID == ditem.EXTERNAL_LINE_ID);
                            if (ix != null && data != null)
                            {
                                // The DTO's internal keys are set from the matched UDF row before
                                // the row is extended with the DTO.
                                data.RECEIPT_ID = ix.RECEIPT_ID;
                                data.LINE_ID = ix.LINE_ID;
                                ix.Extend(data);
                                _repo.Update(ix);
                            }
                        }
                        var isClosed = receiptDetails.Where(a => a.EXTERNAL_RECEIPT_ID == item.Key).All(a => a.RECEIPT_STATUS_SC == CommonStatus.Closed);
                        if (isClosed)
                        {
                            var entitu = entities.FirstOrDefault(f => f.EXTERNAL_RECEIPT_ID == item.Key);
                            if (entitu != null)
                            {
                                entitu.RECEIPT_STATUS_SC = CommonStatus.Closed;
                                _repo.Update(entitu);
                            }
                        }
                    }
                    // Changes in the unit of work are saved first so that they are written within
                    // the open transaction, and then the transaction itself is committed.
                    _unitofWork.Commit();
                    tran.Commit();
                }
                catch (System.Exception ex)
                {
                    try
                    {
                        // A failure during rollback is only logged at debug level, so the original
                        // exception is the one that reaches the caller.
                        tran.Rollback();
                    }
                    catch (System.Exception ex2)
                    {
                        LogEx.LogDebug(ex2.Message);
                    }
                    throw ex;
                }
            }
        }

        private void CheckCloseShippingOrderDetails(List<ShippingOrderDetailEditDTO> datas)
        {
            // Same checks as for receipts, but on EXTERNAL_ORDER_ID.
            if (!datas.All(a => !string.IsNullOrEmpty(a.EXTERNAL_ORDER_ID))) throw new BusinessException(C.R("外部订单号不能为空"));
            if (!datas.All(a => a.EXTERNAL_LINE_ID > 0)) throw new BusinessException(C.R("外部订单行号不能为空"));
        }

        public void BatchCloseShippingOrderDetails(List<ShippingOrderDetailEditDTO> datas)
        {
            CheckCloseShippingOrderDetails(datas);
            using (IDbContextTransaction tran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // Groups the requested external line numbers by external order ID, in the same
                    // way as the receipt version.
                    var datasDictionary = datas.GroupBy(g => g.EXTERNAL_ORDER_ID).ToDictionary(k => k.Key, v => v.Select(s => s.EXTERNAL_LINE_ID).ToList());
                    var ids = datasDictionary.Keys.ToList();
                    var orders = _repo.GetByQuery<shipping_order>(q => ids.Contains(q.EXTERNAL_ORDER_ID));
                    if (!orders.Any()) return;
                    var orderIds = orders.Select(s => s.SHIPPING_ORDER_ID).ToList();
                    var orderDetails = _repo.GetByQuery<shipping_order_detail>(q => orderIds.Contains(q.SHIPPING_ORDER_ID));
                    var orderDetailUdfs = _repo.GetByQuery<shipping_detail_udf>(q => orderIds.Contains(q.SHIPPING_ORDER_ID));
                    foreach (var item in datasDictionary)
                    {
                        var details = orderDetails.Where(w => w.EXTERNAL_ORDER_ID == item.Key && item.Value.Contains(w.EXTERNAL_LINE_ID)).ToList();
                        // Unlike receipts, a line with STOCKUP_QTY above zero also blocks closing,
                        // even if its status is New.
                        if (details.Any(a => (a.ORDER_STATUS_SC != OrderStatus.New && a.ORDER_STATUS_SC != CommonStatus.Closed) ||
                        a.STOCKUP_QTY > 0))
                        {
                            throw new BusinessException(C.R("存在进行的状态不能关闭"));
                        }
                        foreach (var ditem in details)
                        {
                            ditem.ORDER_STATUS_SC = CommonStatus.Closed;
                            _repo.Update(ditem);
                            // The UDF row is matched on SHIPPING_ORDER_ID and LINE_ID. Its input
                            // DTO then gets those internal keys before Extend, as in the receipt
                            // version.
                            var ix = orderDetailUdfs.FirstOrDefault(f => f.SHIPPING_ORDER_ID == ditem.SHIPPING_ORDER_ID && f.LINE_ID == ditem.LINE_ID);
                            var data = datas.FirstOrDefault(f => f.EXTERNAL_ORDER_ID == ditem.EXTERNAL_ORDER_ID && f.EXTERNAL_LINE_ID == ditem.EXTERNAL_LINE_ID);
                            if (ix != null && data != null)
                            {
                                data.SHIPPING_ORDER_ID = ix.SHIPPING_ORDER_ID;
                                data.LINE_ID = ix.LINE_ID;
                                ix.Extend(data);
                                _repo.Update(ix);
                            }
                        }
                        // The order header is closed only when every detail line under this
                        // external order ID is Closed, including lines that were not in the
                        // request.
                        var isClosed = orderDetails.Where(a => a.EXTERNAL_ORDER_ID == item.Key).All(a => a.ORDER_STATUS_SC == CommonStatus.Closed);
                        if (isClosed)
                        {
                            var entitu = orders.FirstOrDefault(f => f.EXTERNAL_ORDER_ID == item.Key);
                            if (entitu != null)
                            {
                                entitu.ORDER_STATUS_SC = CommonStatus.Closed;
                                _repo.Update(entitu);
                            }
                        }
                    }
                    // Both commits happen only after every group has passed its status check. A
                    // single blocked line therefore leaves the whole batch uncommitted.
                    _unitofWork.Commit();
                    tran.Commit();
                }
                catch (System.Exception ex)
                {
                    try
                    {
                        tran.Rollback();
                    }
                    catch (System.Exception ex2)
                    {
                        LogEx.LogDebug(ex2.Message);
                    }
                    throw ex;
                }
            }
        }
    }

}
