/*
 * Provides two receipt operations on a partial service. UnCancelReceiptDetail groups incoming
 * lines by external receipt id, matches them to stored receipt_detail rows and passes each group's
 * receipt id and comma-joined line ids to _IReceiptService.UndoCloseDetail. ReceiptLpnAddOrDelete
 * first checks the matched receipts' status and palletizing flag. Inside one database transaction
 * it splits each receipt's LPN inputs into additions, saved through SaveManualPalletized, and
 * deletions. The deletions are deferred and handed to _inboundService.CancelPalletized only after
 * commit. Both methods report failures as SyncResult entries with IS_OK "N", but empty input
 * throws.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Filter;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.View;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.ToolLibs.QueryStringHelper;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MIVETROService : BaseService, IMLILYService
    {
        /// <summary>
        /// 反关单
        /// </summary>
        /// <param name="receiptDetail"></param>
        /// <returns></returns>
        public List<SyncResult> UnCancelReceiptDetail(List<ReceiptDetailEditDTO> receiptDetail)
        {
            if (receiptDetail == null || !receiptDetail.Any())
            {
                throw new Exception(C.R("传入的参数不能为空"));
            }
            // One query loads the stored lines for every external id in the input, and each group
            // then filters them in memory with FindAll.
            var exLineIds = receiptDetail.Select(p => p.EXTERNAL_RECEIPT_ID).Distinct().ToList();
            var receipt_details = _repo.GetByQuery<receipt_detail>(r => exLineIds.Contains(r.EXTERNAL_RECEIPT_ID));
            // Inputs with external ids A, A, B form two groups, so UndoCloseDetail is called at
            // most twice.
            var exKeyVal = receiptDetail.GroupBy(r => r.EXTERNAL_RECEIPT_ID);
            var rets = new List<SyncResult>();
            foreach (var item in exKeyVal)
            {
                var externalReceiptId = item.Key;
                var detailList = item.ToList();
                var poIds = detailList.Select(c => c.PO_ID).Distinct().ToList();
                var poLineIds = detailList.Select(c => c.PO_LINE_ID).Distinct().ToList();
                // PO ids and PO line ids are tested as separate sets, so inputs (P1,L1) and
                // (P2,L2) also match a stored line (P1,L2).
                var _receipt_detail = receipt_details.FindAll(d => d.EXTERNAL_RECEIPT_ID == externalReceiptId && poIds.Contains(d.PO_ID) && poLineIds.Contains(d.PO_LINE_ID));
                // The receipt id comes from the first matched line, and this lookup sits outside
                // the try, so an exception here is not turned into a SyncResult.
                var receipt_id = _receipt_detail.FirstOrDefault()!.RECEIPT_ID;
                var line_ids = string.Join(",", _receipt_detail.Select(r => r.LINE_ID).Distinct().ToList());
                try
                {
                    // Each group is caught separately, so one failed group does not stop the later
                    // ones.
                    rets.AddRange(_IReceiptService.UndoCloseDetail(receipt_id, line_ids));
                }
                catch (Exception ex)
                {
                    // The error text appends the receipt id and joined line ids to the exception
                    // message, and DATA_ID is left empty.
                    rets.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message + string.Format(C.R("关单失败,订单号:{0},行号:{1}"), receipt_id, line_ids), DATA_ID = "" });
                }
            }
            return rets;
        }
        /// <summary>
        /// 增加/删除 码盘详细
        /// </summary>
        /// <param name="lpnlist"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public List<SyncResult> ReceiptLpnAddOrDelete(List<MIVETROReceiptDetailLpnEditDTO> lpnlist)
        {
            List<SyncResult> rets = new List<SyncResult>();
            if (lpnlist == null || !lpnlist.Any())
            {
                throw new Exception(C.R("传入的参数不能为空"));
            }
            var exIds = lpnlist.Select(p => p.EXTERNAL_RECEIPT_ID).Distinct().ToList();
            List<int> notStatus = new List<int> { CommonStatus.Cancelled, CommonStatus.Closed };
            // A receipt matches on either external id field, and cancelled or closed receipts are
            // excluded.
            var receipts = _repo.GetByQuery<receipt>(r => (exIds.Contains(r.EXTERNAL_RECEIPT_ID) || exIds.Contains(r.EXTERNAL_RECEIPT_ID2)) && !notStatus.Contains(r.RECEIPT_STATUS_SC));
            if (receipts == null || !receipts.Any())
            {
                throw new Exception(C.R("未查询到对应的入库单信息"));
            }
            // A single matched receipt outside New, PartReceived, Palletized or PartPalletized
            // rejects the whole request before anything is written.
            if (receipts.Any(r => r.RECEIPT_STATUS_SC != ReceiptStatus.PartReceived && r.RECEIPT_STATUS_SC != ReceiptStatus.Palletized && r.RECEIPT_STATUS_SC != ReceiptStatus.PartPalletized && r.RECEIPT_STATUS_SC != ReceiptStatus.New))
            {
                throw new Exception(C.R("订单的状态不是开放,部分码盘,码盘状态"));
            }

            List<string> rIds = receipts.Select(s => s.RECEIPT_ID).Distinct().ToList();
            var receiptProcess = _repo.GetByQuery<receipt_process>(q => rIds.Contains(q.RECEIPT_ID));
            // Every receipt needs its palletizing step flagged "Y". The message lists each receipt
            // id that lacks it.
            if (receiptProcess.Any(a => a.IS_RECEIPT_PALLETIZED != "Y"))
            {
                throw new Exception($"单据:{String.Join(",", receiptProcess.Where(w => w.IS_RECEIPT_PALLETIZED != "Y").Select(s => s.RECEIPT_ID).ToArray())}没有[码盘]流程");
            }
            // Existing LPN rows and detail lines are loaded once here and filtered per receipt
            // inside the loop.
            var receiptDetailLpn = _repo.GetByQuery<receipt_detail_lpn>(r => rIds.Contains(r.RECEIPT_ID));
            var receiptDetails = _repo.GetByQuery<receipt_detail>(r => rIds.Contains(r.RECEIPT_ID));   
            // Everything in the try shares this transaction, so an exception for any receipt rolls
            // back the additions already saved for earlier receipts.
            var transaction = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                var rePrintPallized = new Dictionary<string, List<string>>();
                foreach (var item in receipts)
                {
                    var detailLpn = receiptDetailLpn.FindAll(r => r.RECEIPT_ID == item.RECEIPT_ID);
                    // Inputs are matched only on EXTERNAL_RECEIPT_ID, so a receipt found through
                    // EXTERNAL_RECEIPT_ID2 alone gets no inputs and raises the error below.
                    var _lpnList = lpnlist.Where(r => r.EXTERNAL_RECEIPT_ID == item.EXTERNAL_RECEIPT_ID);
                    if (!_lpnList.Any())
                    {
                        throw new Exception(string.Format(C.R("外部订单号:{0},未获取到要处理的码盘明细"), item.EXTERNAL_RECEIPT_ID));
                    }
                    var lpnIds = _lpnList.Select(l => l.LPN_ID).ToList();
                    // An input whose LPN and line pair already exists is a deletion, and every
                    // other input is an addition. This uses the input LINE_ID before it is
                    // overwritten for additions.
                    var addLpnList = _lpnList.Where(r =>!detailLpn.Any(d => d.LPN_ID == r.LPN_ID && d.LINE_ID == r.LINE_ID)).ToList();
                    var deleteLpnList = _lpnList.Where(r => detailLpn.Any(d => d.LPN_ID == r.LPN_ID && d.LINE_ID == r.LINE_ID)).ToList();                
                    var lpnRets = new List<SyncResult>();
                    var deleteLpnIds = deleteLpnList.Select(d => d.LPN_ID);
                    var oldLpnIds = detailLpn.Where(r => deleteLpnIds.Contains(r.LPN_ID)).GroupBy(g => g.LPN_ID).Select(s => s.OrderBy(o => o.CREATED_DATE).Last()).Select(l => l.LINE_ID).ToList();
                    // Deletions are counted per input row but old line ids per distinct LPN, so a
                    // repeated LPN among the deletions makes the counts differ and aborts.
                    if (deleteLpnList.Count != oldLpnIds.Count)
                    {
                        throw new Exception(string.Format(C.R("外部订单号:{0},已有码盘明细数量和要删除的数量不一致"), item.EXTERNAL_RECEIPT_ID));
                    }
                    if (oldLpnIds.Any())
                    {
                        // Deletions are only collected here and are cancelled after the commit,
                        // keyed by receipt id.
                        rePrintPallized.Add(item.RECEIPT_ID, oldLpnIds);
                    }
               
                    if (addLpnList.Any())
                    {
                        addLpnList.ForEach(l =>
                        {
                            // The line id is taken from the first stored detail with the same
                            // external id, PO id and PO line id, replacing whatever LINE_ID the
                            // input carried.
                            var line_value = receiptDetails.Where(t => t.EXTERNAL_RECEIPT_ID == item.EXTERNAL_RECEIPT_ID && t.PO_ID == l.PO_ID && t.PO_LINE_ID == l.PO_LINE_ID).FirstOrDefault()?.LINE_ID;
                            if (line_value == null)
                            {
                                throw new Exception($"{C.R("EPC:")}{l.LPN_ID}{C.R(",未找到订单对应行")}");
                            }
                            l.LINE_ID = line_value.ToString();
                        });
                        foreach (var _item in addLpnList)
                        {
                            // SaveManualPalletized signals failure with a non-empty string. All
                            // failures are gathered before one exception is thrown for the
                            // receipt.
                            var ret = SaveManualPalletized(_item, item.RECEIPT_ID, "Y", "N");
                            if (!string.IsNullOrEmpty(ret))
                            {
                                lpnRets.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ret });
                            }
                        }
                        if (lpnRets.Any(r => r.IS_OK == "N"))
                        {
                            throw new Exception(string.Format(C.R("外部订单号:{0},异常信息:{1}"), item.EXTERNAL_RECEIPT_ID, string.Join(";", lpnRets.Select(r => r.ERROR_MSG))));
                        }
                        // The manual palletizing operation log is written only for receipts that
                        // had additions.
                        _incommonmethod.ReceiptOperation(item.RECEIPT_ID, C.R("成功"), C.R("码盘"), C.R("手工码盘"), _unity, _unitofWork);
                    }

                    if (lpnRets.Any(r => r.IS_OK == "N"))
                    {
                        throw new Exception(string.Format(C.R("外部订单号:{0},异常信息:{1}"), item.EXTERNAL_RECEIPT_ID, string.Join(";", lpnRets.Select(r => r.ERROR_MSG))));
                    }
                }
                // The unit of work is flushed before the transaction commits so its changes are
                // part of that transaction.
                _unitofWork.Commit(true);
                transaction.Commit();
                // If any receipt had deletions, CancelPalletized runs outside the transaction and
                // its results are returned. In that case the status update below is skipped for
                // all receipts.
                if (rePrintPallized.Count > 0)
                {
                    foreach (var item in rePrintPallized)
                    {
                        var _ret = _inboundService.CancelPalletized(item.Key, string.Join(",", item.Value));
                        rets.AddRange(_ret);
                    }
                }
                else
                {
                    try
                    {
                        // The status update covers every matched receipt id, and its exceptions
                        // are only logged.
                        _incommonmethod.UpdateReceiptStatusAsync(string.Join(",", rIds.ToArray()), ReceiptStep.Palletized, _whModel, false);
                    }
                    catch (Exception eee)
                    {
                        LogEx.LogDebug(eee.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure becomes one result. A rollback error is only logged, so the original
                // message is what the caller receives.
                rets.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message });
                try
                {
                    transaction.Rollback();
                }
                catch (Exception ee)
                {
                    LogEx.LogDebug(ee.Message);
                }
            }
            finally
            {
                transaction.Dispose();
            }
            // On success with only additions, the list is empty; otherwise it holds
            // CancelPalletized results or the single error.
            return rets;
        }
    }
}
