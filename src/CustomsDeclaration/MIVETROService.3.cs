/*
 * Receives goods against customs receipts and suggests a putaway location for given SKU rows. The
 * caller first hands rows to SetReceivingDatas; ExecuteReceiving then validates them, locks on the
 * first row's LPN and sets a shared target location. Inside one database transaction it walks each
 * receipt and each row. Depending on the receiving type, a row is received against open receipt
 * detail lines or against unreceived palletized LPN records, and putaway tasks are created through
 * the shared receiving and putaway processors. SkuPutawayRuleDetail separately feeds rows to the
 * putaway service and picks the first candidate location it recommends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Applications;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Extension;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Query.MIVETRO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MIVETROService : BaseService, IMLILYService
    {
        #region 上架推荐

        /// <summary>
        /// sku上架库位规则
        /// </summary>
        public string SkuPutawayRuleDetail(List<ReceiptUdfDetailDTO> datas, List<string> locs)
        {
            // Stays null when the putaway service yields no suggestions or none of them contains
            // any of the given locations.
            string res = null;
            List<putaway_detail> details = datas.Select(s => new putaway_detail()
            {
                RECEIPT_ID = s.RECEIPT_ID,
                OWNER_ID = s.OWNER_ID,
                SKU_ID = s.SKU_ID,
                SKU_OWNER_ID = s.OWNER_ID,
                RECEIVED_QTY = s.QTY
            }).ToList();
            // Numbers the built details 1, 2, 3… in input order as their sorting sequence.
            decimal idx = 1;
            details.ForEach(f =>
            {
                f.SORTING_RECEIVED_SEQ = idx;
                idx++;
            });
            // Details must be set before CalculationAdviseLoc, which fills SuggestLocs from them.
            _putawayService.SetPutawayDetails(details);
            _putawayService.CalculationAdviseLoc();
            if (_putawayService.SuggestLocs != null && _putawayService.SuggestLocs.Any())
            {
                // Keeps the caller's order of locs: with locs [A, B] and a suggestion whose Value
                // contains B but not A, the result is B.
                res = locs.Where(w => _putawayService.SuggestLocs.Any(a => a.Value.Contains(w))).FirstOrDefault();
            }
            return res;
        }

        #endregion
        #region 收货


        /// <summary>
        /// Must be called before ExecuteReceiving. The stored rows are later changed in place:
        /// TO_LOC may be overwritten, and QTY is read and reset during receiving.
        /// </summary>
        public void SetReceivingDatas(List<ReceiptUdfDetailDTO> datas)
        {
            this._receivingDatas = datas;
        }

        /// <summary>
        /// Throws on a null or empty row list, or on any row lacking a RECEIPT_ID or SKU_ID.
        /// </summary>
        private void CheckReceivingDatas()
        {
            if (_receivingDatas == null || !(_receivingDatas.Any()))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000155"));
            }

            if (_receivingDatas.Any(a => string.IsNullOrEmpty(a.RECEIPT_ID)))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000157"));
            }

            if (_receivingDatas.Any(a => string.IsNullOrEmpty(a.SKU_ID)))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000158"));
            }
        }

        /// <summary>
        /// An empty loc passes through unchanged. Otherwise it is looked up by ID, an unknown ID
        /// throws, and loc is replaced with the found record's LOC value.
        /// </summary>
        private void CheckReceivingToLoc(ref string loc)
        {
            if (!string.IsNullOrEmpty(loc))
            {
                var locD = _repo.GetByID<location>(loc);
                if (locD == null)
                {
                    throw new BusinessException(C.R("CustomsDeclaration_000159"));
                }
                loc = locD.LOC;
            }
        }

        /// <summary>
        /// Receives all stored rows as one unit. Any failure inside the transaction undoes every
        /// receipt processed so far and rethrows.
        /// </summary>
        public void ExecuteReceiving()
        {
            CheckRecevingType();
            // Row validation comes before the lock, so the First() calls below always have a row
            // with a receipt and SKU.
            CheckReceivingDatas();
            // The lock key uses only the first row's LPN_ID, so rows carrying other LPNs share
            // that single lock.
            using (var frm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ProductLpnReceiving", _receivingDatas.First().LPN_ID, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                // The warehouse ID is set on the lock manager before Lock is taken.
                frm.SetWhId(CommonMethod.GetWhGid(_unity));
                frm.Lock();

                // Only the first row's TO_LOC is validated. When it is non-empty, that resolved
                // location is copied onto every row.
                string toLoc = _receivingDatas.First().TO_LOC;
                CheckReceivingToLoc(ref toLoc);
                if (!string.IsNullOrEmpty(toLoc))
                {
                    _receivingDatas.ForEach(f =>
                    {
                        f.TO_LOC = toLoc;
                    });
                }

                List<string> rIds = _receivingDatas.GroupBy(g => g.RECEIPT_ID).Select(s => s.Key).ToList();
                // Loads each distinct receipt once. A row whose RECEIPT_ID returns no receipt here
                // is never processed.
                List<receipt> receipts = GetReceipts(new QueryModel()
                {

                    Items = new List<ConditionItem>()
                    {
                        new ConditionItem()
                        {
                            Field = "RECEIPT_ID",
                            Method = QueryMethod.In,
                            Value = rIds
                        }
                    }
                }).ToList();
                // Detail receiving, LPN receiving and putaway creation for all receipts share this
                // one transaction.
                using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        receipts.ForEach(item =>
                        {

                            List<ReceiptUdfDetailDTO> skus = _receivingDatas.Where(w => w.RECEIPT_ID == item.RECEIPT_ID).ToList();
                            skus.ForEach((skuitem) =>
                            {
                                if (_recevingType == MIVETROReceivingType.RECEIPT_DETAIL)
                                {
                                    // The query covers all LPNs and SKUs of this receipt's rows,
                                    // not only the current row, so the capacity check below is
                                    // pooled.
                                    List<v_receipt_detail_list> receiptDetails = GetReceiptDetails(new QueryModel()
                                    {
                                        Items = new List<ConditionItem>()
                                        {
                                           new ConditionItem()
                                           {
                                               Field = "RECEIPT_ID",
                                               Method = QueryMethod.Equal,
                                               Value = item.RECEIPT_ID
                                           },
                                           new ConditionItem()
                                           {
                                               Field = "LPN_ID",
                                               Method = QueryMethod.In,
                                               Value = skus.Select(s=>s.LPN_ID).Distinct().ToArray()
                                           },
                                           new ConditionItem()
                                           {
                                               Field = "SKU_ID",
                                               Method = QueryMethod.In,
                                               Value = skus.Select(s=>s.SKU_ID).Distinct().ToArray()
                                           }
                                        }
                                    }).ToList();
                                    decimal neededQty = skuitem.QTY;

                                    // Open quantity is summed over all fetched lines. Example:
                                    // lines with expected 10/received 4 and expected 5/received 0
                                    // give 11, so a row quantity of 12 throws.
                                    decimal? totalApplyQty = receiptDetails.Sum(s => s.EXPECTED_QTY - s.RECEIVED_QTY);
                                    if (neededQty > totalApplyQty)
                                    {
                                        throw new BusinessException(C.R("CustomsDeclaration_000160"));
                                    }

                                    // Narrows to lines that match the row on LPN, SKU and both lot
                                    // attributes; only these are received.
                                    List<v_receipt_detail_list> skuDs = receiptDetails.Where(w => w.LPN_ID == skuitem.LPN_ID && w.SKU_ID == skuitem.SKU_ID && w.LOT_ATTR01 == skuitem.LOT_ATTR01 && w.LOT_ATTR02 == skuitem.LOT_ATTR02).ToList();

                                    List<decimal> lineids = skuDs.Select(s => s.LINE_ID).ToList();


                                    // Reloads the matched lines as receipt_detail entities so the
                                    // processors work on repository records.
                                    var detailList = _repo.GetByQuery<receipt_detail>(q => q.RECEIPT_ID == item.RECEIPT_ID && lineids.Contains(q.LINE_ID));

                                    DetailReceiving(detailList, skuitem);
                                }
                                else if (_recevingType == MIVETROReceivingType.PALLETIZED_DETAIL)
                                {
                                    // The two IS_RECEIVED conditions share an OrGroup, so LPN
                                    // records whose flag is null or "N" are both included.
                                    var detailLpns = GetReceiptDetailLpns(new QueryModel()
                                    {
                                        Items = new List<ConditionItem>()
                                        {
                                           new ConditionItem()
                                           {
                                               Field = "RECEIPT_ID",
                                               Method = QueryMethod.Equal,
                                               Value = item.RECEIPT_ID
                                           },
                                           new ConditionItem()
                                           {
                                               Field = "LPN_ID",
                                               Method = QueryMethod.In,
                                               Value =  skus.Select(s=>s.LPN_ID).Distinct().ToArray()
                                           },
                                           new ConditionItem()
                                           {
                                               Field = "SKU_ID",
                                               Method =QueryMethod.In,
                                               Value = skus.Select(s=>s.SKU_ID).Distinct().ToArray()
                                           },
                                           new ConditionItem()
                                           {
                                               OrGroup = "IS_RECEIVED",
                                               Field = "IS_RECEIVED",
                                               Method = QueryMethod.Equal,
                                               Value = null
                                           },
                                           new ConditionItem()
                                           {
                                               OrGroup = "IS_RECEIVED",
                                               Field = "IS_RECEIVED",
                                               Method = QueryMethod.Equal,
                                               Value = "N"
                                           }
                                        }
                                    }).ToList();
                                    decimal neededQty = skuitem.QTY;

                                    // Capacity here is the total palletized quantity of the
                                    // unreceived LPN records fetched for the receipt.
                                    decimal? totalApplyQty = detailLpns.Sum(s => s.PALLETIZED_QTY);
                                    if (neededQty > totalApplyQty)
                                    {
                                        throw new BusinessException(C.R("CustomsDeclaration_000160"));
                                    }

                                    List<receipt_detail_lpn> skuDs = detailLpns.Where(w => w.LPN_ID == skuitem.LPN_ID && w.SKU_ID == skuitem.SKU_ID && w.LOT_ATTR01 == skuitem.LOT_ATTR01 && w.LOT_ATTR02 == skuitem.LOT_ATTR02).ToList();
                                    if (skuDs.Count > 0)
                                    {
                                        foreach (var l in skuDs)
                                        {
                                            // Converts quantity into pack units after the capacity
                                            // check, e.g. 24 with PACK_QTY 12 becomes 2. A
                                            // PACK_QTY of zero makes decimal division throw.
                                            l.PALLETIZED_QTY = l.PALLETIZED_QTY / l.PACK_QTY;
                                        }
                                    }
                                    // If no record matched, DetailLpnReceiving throws its
                                    // already-received message.
                                    DetailLpnReceiving(skuDs, skuitem);
                                }
                            });
                        });
                        tran.Commit();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // Resets the unit of work before rolling back. Errors from either step
                            // are only logged, so the original exception still propagates.
                            _unitofWork.Reset();
                            tran.Rollback();
                        }
                        catch (Exception ex1)
                        {
                            LogEx.LogDebug(ex1.Message);
                        }
                        throw ex;
                    }
                }
            }
        }

        #region  特殊的明细收货
        /// <summary>
        /// Spreads one input row over the given receipt lines in order. The list must be non-empty,
        /// since its first line supplies the receipt ID.
        /// </summary>
        private void DetailReceiving(List<receipt_detail> details, ReceiptUdfDetailDTO skuItem)
        {
            string receiptId = details.First().RECEIPT_ID;
            // Lot records for the whole receipt are loaded once and matched per line below.
            List<receipt_detail_lot> detailLots = _repo.GetByQuery<receipt_detail_lot>(q => q.RECEIPT_ID == receiptId);
            // Setting SYS-10030 controls re-receiving: when it is missing, empty or "N", a line
            // already in Received status throws; any other value lets it be received again.
            owner_work_setting s = CacheMethod.GetSetting("SYS-10030", null, _unity);
            bool noAlloc = false;
            int idx = 1;
            foreach (var detailitem in details)
            {
                if (detailitem.RECEIPT_STATUS_SC == ReceiptStatus.Received)
                {
                    if (s == null || string.IsNullOrEmpty(s.VALUE) || s.VALUE == "N")
                    {
                        throw new BusinessException(string.Format("{0}:{1},{2}:{3},已收货完成，不能再次收货"
                            , C.R("RECEIPT_ID"), detailitem.RECEIPT_ID
                            , C.R("LINE_ID"), detailitem.LINE_ID));
                    }
                }

                // Each line needs a lot record with the same LINE_ID, otherwise First throws.
                receipt_detail_lot lot = detailLots.First(f => f.LINE_ID == detailitem.LINE_ID);
                // Flags the last line so any remaining quantity can be forced onto it.
                if (idx == details.Count)
                {
                    noAlloc = true;
                }
                List<ReceiptDetailHistoryEditDTO> receipts = GenerateRecevingByDetails(detailitem, lot, skuItem);
                // On the last line, any quantity still left in skuItem.QTY is added to the last
                // generated record and QTY is zeroed. Example: 3 left over raises that record's
                // RECEIVED_QTY by 3.
                if (noAlloc && skuItem.QTY > 0M)
                {
                    var lastR = receipts.Last();
                    lastR.RECEIVED_QTY = lastR.RECEIVED_QTY + skuItem.QTY;
                    skuItem.QTY = 0M;
                }
                // The receiving processor is loaded with this line before Exceute. The putaway
                // processor then reads the processor's Detail and Data, so these calls must run in
                // this order.
                _receivingProcessor.SetProcessData(detailitem, null, null, true, false, false, true);

                _receivingProcessor.Exceute(receipts);

                _putawayProcessor.SetProcessData(_receivingProcessor.Detail, null, null, true, false, false);
                _putawayProcessor.CreatePutaway(_receivingProcessor.Data);
                // Stops once the row's quantity is used up, leaving later lines untouched.
                if (skuItem.QTY == 0M)
                {
                    return;
                }
                idx++;
            }
        }
        #endregion

        #region 特殊的托盘收货

        /// <summary>
        /// Receives one input row against palletized LPN records grouped by their receipt line. An
        /// empty or null list throws an already-received message naming the row's receipt, LPN and
        /// SKU.
        /// </summary>
        private void DetailLpnReceiving(List<receipt_detail_lpn> detailLpns, ReceiptUdfDetailDTO skuItem)
        {
            if (detailLpns == null || !(detailLpns.Any()))
            {
                throw new BusinessException(C.R("RECEIPT_ID") + ":" + skuItem?.RECEIPT_ID + ","
                            + C.R("LPN_ID") + ":" + skuItem?.LPN_ID + ","
                            + C.R("SKU_ID") + ":" + skuItem?.SKU_ID + ",已收货完成，不能再次收货"
                            );
            }
            string receiptId = detailLpns.First().RECEIPT_ID;
            // Distinct receipt line IDs referenced by the LPN records select the receipt_detail
            // lines to process.
            var lienids = detailLpns.Select(s => s.RECEIPT_LINE_ID).Distinct().ToList();
            List<receipt_detail> details = _repo.GetByQuery<receipt_detail>(q => q.RECEIPT_ID == receiptId && lienids.Contains(q.LINE_ID));
            // Same SYS-10030 rule as in DetailReceiving for lines already in Received status.
            owner_work_setting s = CacheMethod.GetSetting("SYS-10030", null, _unity);
            foreach (var detailitem in details)
            {
                if (detailitem.RECEIPT_STATUS_SC == ReceiptStatus.Received)
                {
                    if (s == null || string.IsNullOrEmpty(s.VALUE) || s.VALUE == "N")
                    {
                        throw new BusinessException(string.Format("{0}:{1},{2}:{3},已收货完成，不能再次收货"
                            , C.R("RECEIPT_ID"), detailitem.RECEIPT_ID
                            , C.R("LINE_ID"), detailitem.LINE_ID));
                    }
                }
                _receivingProcessor.SetProcessData(detailitem, null, null, true, false, false, true);


                // Each line gets only the LPN records that point to its LINE_ID.
                _receivingProcessor.Exceute(GenerateRecevingByDetailLpns(detailitem, detailLpns.Where(w => w.RECEIPT_LINE_ID == detailitem.LINE_ID).ToList(), skuItem));

                _putawayProcessor.SetProcessData(_receivingProcessor.Detail, null, null, true, false, false);
                _putawayProcessor.CreatePutaway(_receivingProcessor.Data);
                // Stops when the row's QTY is zero. Unlike DetailReceiving, leftover quantity is
                // not pushed onto the last line.
                if (skuItem.QTY == 0M)
                {
                    return;
                }
            }
        }
        #endregion
        #endregion
    }
}
