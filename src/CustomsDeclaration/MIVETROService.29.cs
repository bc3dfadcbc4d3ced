/*
 * Validates and then posts inbound receiving for the rows held in _receivingDatas, in either
 * detail-line (RECEIPT_DETAIL) or pallet (PALLETIZED_DETAIL) mode as set in _recevingType. Both
 * public methods start with CheckRecevingType and CheckReceivingDatas. Both look up receipt and
 * pallet-line records through QueryModel conditions keyed by the RECEIPT_ID values of the rows.
 * OverReceivingCheck writes nothing to the database, though pallet mode rewrites each row's
 * LINE_ID in the shared list, and it returns a SyncResult for each line whose computed figure is
 * above zero. ExecuteSubmitReceiving hands each row to DetailReceiving or DetailLpnReceiving
 * inside one database transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.Framework.Core.Injection;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.User;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MIVETROService : BaseService, IMLILYService
    {
        /// <summary>
        /// 收货数量校验
        /// </summary>
        public List<SyncResult> OverReceivingCheck()
        {
            // Both checks run before _receivingDatas is read, so any exception they raise stops
            // the method before a query is made.
            CheckRecevingType();
            CheckReceivingDatas();

            var result = new List<SyncResult>();

            // Distinct receipt IDs across all rows; every lookup below filters by this list with
            // an In condition, so one query covers the whole batch rather than one query per row.
            var receiptIds = _receivingDatas.GroupBy(g => g.RECEIPT_ID).Select(s => s.Key).ToList();

            // Setting SYS-10030 decides whether a line already in Received status may be received
            // again: only a value that exists, is non-empty and is not "N" lets it through, as the
            // checks below show.
            var receiptOverWork = CacheMethod.GetSetting("SYS-10030", null, _unity);

            if (_recevingType == MIVETROReceivingType.RECEIPT_DETAIL)
            {
                // 按整件收货
                var receiptDetails = GetReceiptDetails(new QueryModel()
                {
                    Items = new List<ConditionItem>()
                    {
                        new ConditionItem()
                        {
                            Field = "RECEIPT_ID",
                            Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In,
                            Value = receiptIds
                        }
                    }
                }).ToList();

                // Rows are grouped per receipt and line so quantities split over several rows are
                // summed; for example two rows for the same receipt line with QTY 4 and 6 are
                // checked once as 10.
                foreach (var item in _receivingDatas.GroupBy(g => new { RECEIPT_ID = g.RECEIPT_ID, LINE_ID = g.LINE_ID }))
                {
                    // LINE_ID is a string on the incoming rows but is compared as a decimal here;
                    // a non-numeric LINE_ID makes Convert.ToDecimal throw a FormatException.
                    var model = receiptDetails.FirstOrDefault(f => f.RECEIPT_ID == item.Key.RECEIPT_ID && f.LINE_ID == Convert.ToDecimal(item.Key.LINE_ID));
                    // A missing detail line aborts the whole check with an exception instead of
                    // producing a failed SyncResult.
                    if (model == null)
                    {
                        throw new BusinessException($"未查询到订单明细：{item.Key.RECEIPT_ID}，{item.Key.LINE_ID}");
                    }

                    // Lines already received are blocked unless SYS-10030 allows receiving again;
                    // when it does, the line falls through to the normal quantity check.
                    if (model.RECEIPT_STATUS_SC == ReceiptStatus.Received)
                    {
                        if (receiptOverWork == null || string.IsNullOrEmpty(receiptOverWork.VALUE) || receiptOverWork.VALUE == "N")
                        {
                            throw new BusinessException($"{"RECEIPT_ID".R()}:{model.RECEIPT_ID},{"LINE_ID".R()}:{model.LINE_ID},已收货完成，不能再次收货");
                        }
                    }

                    // 算系统可收货数量
                    var oddQty = new decimal?[] { item.Sum(s => s.QTY), new decimal?[] { model.EXPECTED_QTY, model.RECEIVED_QTY }.GetDecReduce() }.GetDecReduce();

                    // A line is reported only when its computed figure is greater than zero.
                    if (oddQty > 0)
                    {
                        // Only lines over the limit are returned, so an empty list means every
                        // line passed, and every entry added has IS_OK "N". A null figure never
                        // reaches this point, because a lifted comparison with null is false.
                        // DATA_ID and DATA_LINE_ID point back to the purchase order line, not the
                        // receipt line; Convert.ToInt32 turns a PO_LINE_ID of 5.00 into "5".
                        result.Add(new SyncResult
                        {
                            IS_OK = "N",
                            DATA_ID = model.PO_ID,
                            DATA_LINE_ID = Convert.ToInt32(model.PO_LINE_ID).ToString(),
                            ExcessQty = oddQty
                        });
                    }
                }
            }
            else if (_recevingType == MIVETROReceivingType.PALLETIZED_DETAIL)
            {
                // Taken before the remapping below, so these are the LINE_ID values the caller
                // sent, matched against the pallet-line table.
                var lineids = _receivingDatas.Select(s => s.LINE_ID).Distinct().ToList();
                // 按码盘收货
                // 订单码盘明细表
                var rLpns = GetReceiptDetailLpns(new QueryModel()
                {
                    Items = new List<ConditionItem>()
                    {
                        new ConditionItem()
                        {
                            // Only pallet lines not yet received are fetched: the two IS_RECEIVED
                            // conditions share an OrGroup that accepts a null flag or "N",
                            // alongside the receipt and line conditions.
                            Field = "RECEIPT_ID",
                            Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In,
                            Value = receiptIds
                        },
                        new ConditionItem()
                        {
                            Field = "LINE_ID",
                            Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In,
                            Value = lineids
                        },
                        // 未收货标识，或 是未收货 级别最低
                        new ConditionItem()
                        {
                            Field = "IS_RECEIVED",
                            Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                            Value = null,
                            OrGroup = "IS_RECEIVED"
                        },
                        new ConditionItem()
                        {
                            Field = "IS_RECEIVED",
                            Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                            Value = "N",
                            OrGroup = "IS_RECEIVED"
                        }
                    }
                }).ToList();

                // All detail lines of the batch's receipts, used after the remapping to check
                // quantities per receipt line.
                var rds = GetReceiptDetails(new QueryModel()
                {
                    Items = new List<ConditionItem>()
                    {
                        new ConditionItem()
                        {
                            Field = "RECEIPT_ID",
                            Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In,
                            Value = receiptIds
                        }
                    }
                }).ToList();

                // This loop has to finish before the grouping below. It rewrites each row's
                // LINE_ID from the pallet line ID to the receipt line ID, so the grouping and the
                // rds lookup then work on receipt lines. The change is made on the shared
                // _receivingDatas objects and stays there for later calls on this instance.
                foreach (var item in _receivingDatas)
                {
                    // When several unreceived pallet lines share this receipt and line, the
                    // RECEIPT_LINE_ID of the first one found is used.
                    var model = rLpns.FirstOrDefault(f => f.RECEIPT_ID == item.RECEIPT_ID && f.LINE_ID == item.LINE_ID);
                    if (model == null)
                    {
                        throw new BusinessException($"未查询到码盘明细：{item.RECEIPT_ID}，{item.LINE_ID}");
                    }

                    item.LINE_ID = model.RECEIPT_LINE_ID.ToString();
                }

                // From here the logic matches the detail branch, except that several pallet rows
                // mapped to one receipt line are now summed together.
                foreach (var item in _receivingDatas.GroupBy(g => new { RECEIPT_ID = g.RECEIPT_ID, LINE_ID = g.LINE_ID }))
                {
                    var model = rds.FirstOrDefault(f => f.RECEIPT_ID == item.Key.RECEIPT_ID && f.LINE_ID == Convert.ToDecimal(item.Key.LINE_ID));
                    if (model == null)
                    {
                        throw new BusinessException($"未查询到订单明细：{item.Key.RECEIPT_ID}，{item.Key.LINE_ID}");
                    }

                    if (model.RECEIPT_STATUS_SC == ReceiptStatus.Received)
                    {
                        if (receiptOverWork == null || string.IsNullOrEmpty(receiptOverWork.VALUE) || receiptOverWork.VALUE == "N")
                        {
                            throw new BusinessException($"{"RECEIPT_ID".R()}:{model.RECEIPT_ID},{"LINE_ID".R()}:{model.LINE_ID},已收货完成，不能再次收货");
                        }
                    }

                    // 算系统可收货数量
                    var oddQty = new decimal?[] { item.Sum(s => s.QTY), new decimal?[] { model.EXPECTED_QTY, model.RECEIVED_QTY }.GetDecReduce() }.GetDecReduce();

                    // Same comparison as in the whole-case branch: the figure is compared with zero.
                    if (oddQty > 0)
                    {
                        result.Add(new SyncResult
                        {
                            IS_OK = "N",
                            DATA_ID = model.PO_ID,
                            DATA_LINE_ID = Convert.ToInt32(model.PO_LINE_ID).ToString(),
                            ExcessQty = oddQty
                        });
                    }
                }
            }

            // Any other receiving type enters neither branch and returns an empty list.
            return result;
        }

        /// <summary>
        /// 数据收货执行
        /// </summary>
        public void ExecuteSubmitReceiving()
        {
            // Same checks as in OverReceivingCheck, run before the first row is read.
            CheckRecevingType();
            CheckReceivingDatas();
            // 校验收货库位信息  判断收货库位 是否存在，且是否是当前用户的仓库下这个库位 

            var obj = _receivingDatas.First();
            // The first row's target location stands for the whole batch; First throws an
            // InvalidOperationException on an empty list.
            var toLoc = obj.TO_LOC;
            // CheckReceivingToLoc receives the location by ref and may replace it; a non-empty
            // result is copied to every row, so all rows are received into one location.
            CheckReceivingToLoc(ref toLoc);

            if (!string.IsNullOrEmpty(toLoc))
            {
                _receivingDatas.ForEach(f =>
                {
                    f.TO_LOC = toLoc;
                });
            }

            var receiptIds = _receivingDatas.GroupBy(g => g.RECEIPT_ID).Select(s => s.Key).ToList();

            // Only receipts found here are processed in the loop; rows whose RECEIPT_ID matches no
            // receipt are passed over without error.
            var rs = GetReceipts(new QueryModel()
            {
                Items = new List<ConditionItem>()
                {
                    new ConditionItem()
                    {
                        Field = "RECEIPT_ID",
                        Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In,
                        Value = receiptIds
                    }
                }
            }).ToList();

            // One transaction covers every row of every receipt, so a failure on any row undoes
            // the receiving already done for earlier rows; the using declaration disposes it when
            // the method exits.
            using var trans = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                foreach (var item in rs)
                {
                    foreach (var skuitem in _receivingDatas.Where(w => w.RECEIPT_ID == item.RECEIPT_ID).ToList())
                    {
                        // QTY is saved here and written back after the helper call, so the row
                        // ends with the quantity it came in with, whatever the helpers do to it.
                        var qty = skuitem.QTY;

                        if (_recevingType == MIVETROReceivingType.RECEIPT_DETAIL)
                        {
                            // The query filters by receipt, LPN, SKU and line, while LOT_ATTR01
                            // and LOT_ATTR02 are matched only in memory after the results are
                            // loaded.
                            var rdetails = GetReceiptDetails(new QueryModel()
                            {
                                Items = new List<ConditionItem>()
                                {
                                    new ConditionItem()
                                    {
                                        Field = "RECEIPT_ID",
                                        Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                                        Value = item.RECEIPT_ID
                                    },
                                    new ConditionItem()
                                    {
                                        Field = "LPN_ID",
                                        Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                                        Value = skuitem.LPN_ID
                                    },
                                    new ConditionItem()
                                    {
                                        Field = "SKU_ID",
                                        Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                                        Value = skuitem.SKU_ID
                                    },
                                    new ConditionItem()
                                    {
                                        Field = "LINE_ID",
                                        Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                                        Value = skuitem.LINE_ID
                                    }
                                }
                            }).ToList().Where(w =>
                                w.LPN_ID == skuitem.LPN_ID &&
                                w.SKU_ID == skuitem.SKU_ID &&
                                w.LOT_ATTR01 == skuitem.LOT_ATTR01 &&
                                w.LOT_ATTR02 == skuitem.LOT_ATTR02
                            ).ToList();

                            var lineids = rdetails.Select(s => s.LINE_ID).ToList();

                            // The matching lines are loaded again as receipt_detail records
                            // through _repo.GetByQuery by RECEIPT_ID and LINE_ID before
                            // DetailReceiving runs; when nothing matched, the empty line-ID list
                            // makes that query return nothing.
                            DetailReceiving(_repo.GetByQuery<receipt_detail>(q => q.RECEIPT_ID == item.RECEIPT_ID && lineids.Contains(q.LINE_ID), true, false), skuitem);
                        }
                        else if (_recevingType == MIVETROReceivingType.PALLETIZED_DETAIL)
                        {
                            // Same filtering as the detail case, plus the IS_RECEIVED OrGroup so
                            // only pallet lines still open are picked up. LINE_ID is whatever the
                            // row holds now, including a value rewritten by an earlier
                            // OverReceivingCheck on this instance.
                            var rdetailLpns = GetReceiptDetailLpns(new QueryModel()
                            {
                                Items = new List<ConditionItem>()
                                {
                                    new ConditionItem()
                                    {
                                        Field = "RECEIPT_ID",
                                        Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                                        Value = item.RECEIPT_ID
                                    },
                                    new ConditionItem()
                                    {
                                        Field = "LPN_ID",
                                        Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                                        Value = skuitem.LPN_ID
                                    },
                                    new ConditionItem()
                                    {
                                        Field = "SKU_ID",
                                        Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                                        Value = skuitem.SKU_ID
                                    },
                                    new ConditionItem()
                                    {
                                        Field = "LINE_ID",
                                        Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                                        Value = skuitem.LINE_ID
                                    },
                                    // 未收货标识，或 是未收货 级别最低
                                    new ConditionItem()
                                    {
                                        Field = "IS_RECEIVED",
                                        Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                                        Value = null,
                                        OrGroup = "IS_RECEIVED"
                                    },
                                    new ConditionItem()
                                    {
                                        Field = "IS_RECEIVED",
                                        Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                                        Value = "N",
                                        OrGroup = "IS_RECEIVED"
                                    }
                                }
                            }).ToList().Where(w =>
                                w.LPN_ID == skuitem.LPN_ID &&
                                w.SKU_ID == skuitem.SKU_ID &&
                                w.LOT_ATTR01 == skuitem.LOT_ATTR01 &&
                                w.LOT_ATTR02 == skuitem.LOT_ATTR02
                            ).ToList();

                            if (rdetailLpns.Count > 0)
                            {
                                // 算数量
                                foreach (var d in rdetailLpns)
                                {
                                    // PALLETIZED_QTY is divided by PACK_QTY on the loaded objects
                                    // before DetailLpnReceiving sees them; for example 24 with a
                                    // PACK_QTY of 6 becomes 4.
                                    d.PALLETIZED_QTY = d.PALLETIZED_QTY / d.PACK_QTY;
                                }
                            }

                            DetailLpnReceiving(rdetailLpns, skuitem);
                        }

                        skuitem.QTY = qty;
                    }
                }

                // Commit runs only after every row of every receipt has been processed.
                trans.Commit();
            }
            catch (Exception ex)
            {
                try
                {
                    // A rollback failure is only logged at debug level, so it does not replace the
                    // original exception, which is thrown again afterwards.
                    trans.Rollback();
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
