/*
 * Confirms stock-count lines by turning each owner's quantity differences into inbound orders,
 * outbound orders or adjustments, as chosen by the count header's IS_GEN_INBOUND and
 * IS_GEN_OUTBOUND flags. Lines whose generation step reports no error are marked Confirmed, and
 * one SyncResult per attempted step is returned. A second routine moves the count header to
 * PartConfirmed or Confirmed and stamps execution times on its status record. Writes are staged
 * through the repositories and saved by Commit on the shared unit of work.
 */
namespace SCM.WMS7.Service
{
    using Common.EFEx;
    using DTO.Enum;
    using DTO.Other;
    using DTO.Query;
    using IService;
    using Quantum.FrameWorkCore.BaseClass.Service;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.Helper;
    using Quantum.FrameWorkCore.JsonEx;
    using Quantum.FrameWorkCore.Log;
    using Quantum.FrameWorkCore.WebUI;
    using SCM.WMS7.Model.Models;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// 盘点信息处理
    /// </summary>
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 盘点单
        /// </summary>
        private readonly CrudRepository<inv_count> _inv_countRepository;

        /// <summary>
        /// 盘点明细
        /// </summary>
        private readonly CrudRepository<inv_count_detail> _inv_count_detailRepository;

        /// <summary>
        /// 盘点单状态
        /// </summary>
        private readonly CrudRepository<inv_count_status> _inv_count_statusRepository;


        /// <summary>
        /// Writes the Submit entries for the COUNT module that both routines record against the
        /// count id.
        /// </summary>
        private OperationLog.IOperationLogProcessor _operationLogProcessor;
        // The operation log is also read under this name.
        private OperationLog.IOperationLogProcessor operationLog => _operationLogProcessor;

        /// <summary>
        /// Adds new count lines; the caller's commit saves them.
        /// </summary>
        private void CreateInvCountDetail(List<inv_count_detail> invCountDetails)
        {
            _inv_count_detailRepository.BatchInsert(invCountDetails);
        }

        /// <summary>
        /// Marks a count line as changed; the caller's commit saves it.
        /// </summary>
        private void UpdateInvCountDetail(inv_count_detail invCountDetail)
        {
            _inv_count_detailRepository.Update(invCountDetail);
        }

        /// <summary>
        /// 执行盘点明细
        /// </summary>
        private List<SyncResult> GenConfirmInvCount(string detailType, string countId, List<inv_count_detail> detailList)
        {
            // Collects the line ids of every step that came back without errors; only these rows
            // are set to Confirmed at the end.
            var successLineIds = new List<decimal>();
            var lstResult = new List<SyncResult>();
            // The header is read once, and its IS_GEN_INBOUND, IS_GEN_OUTBOUND and ADJUST_TYPE
            // values choose the branches for every owner.
            var invCountModel = _inv_countRepository.GetByID(countId);
            // Each owner's lines are handled as their own batch, so one owner's failed step does
            // not stop another owner's lines from being confirmed.
            var query = detailList.GroupBy(g => g.OWNER_ID);

            // Logs the whole submitted list, mapped to the query DTO, before any processing.
            LogEx.LogInfo("本次提交盘点明细信息：" + JsonConvert.JsonSerializer(AutoMapperTool.Map<List<inv_count_detail>, List<InvCountDetailQueryDTO>>(detailList), false));

            // Within an owner, lines already Confirmed are dropped, and a null DIFF_QTY counts as
            // 0. A zero-difference line therefore falls into neither the gain list nor the loss
            // list.
            foreach (var x in query)
            {
                // 盘盈（数量）
                var gainDetailList = x.ToList().FindAll(q => (q.DIFF_QTY ?? 0) > 0 && q.INVCOUNT_STATUS_SC != InvCountStatus.Confirmed).ToList();

                // 盘亏（数量）
                var loseDetailList = x.ToList().FindAll(q => (q.DIFF_QTY ?? 0) < 0 && q.INVCOUNT_STATUS_SC != InvCountStatus.Confirmed).ToList();

                //业主相同，处理入库
                if (invCountModel.IS_GEN_INBOUND == "Y" && gainDetailList.Count > 0)
                {
                    // Logs only this owner's gain lines before inbound generation.
                    LogEx.LogInfo("入库保存盘点信息：" + JsonConvert.JsonSerializer(AutoMapperTool.Map<List<inv_count_detail>, List<InvCountDetailQueryDTO>>(gainDetailList), false));
                    // A null or empty result means success. Otherwise each entry is read as a
                    // List<object> whose first element is an error text.
                    var resultListIn = GenInBoundByCount(gainDetailList);
                    if (resultListIn != null && resultListIn.Count > 0)
                    {
                        // Error texts are joined with no separator, and null first elements add
                        // nothing.
                        var msgIn = string.Empty;
                        foreach (List<object> _in in resultListIn)
                        {
                            msgIn += _in[0]?.ToString();
                        }

                        // The failure message is the resource text, a colon, the failed line ids
                        // and the errors, e.g. "text:3,5,err". These lines stay unconfirmed.
                        lstResult.Add(new SyncResult
                        {
                            DATA_ID = countId,
                            DATA_LINE_ID = "1",
                            IS_OK = "N",
                            ERROR_MSG = C.R("InvInfoService_000507") + ":" + string.Join(",", gainDetailList.Select(s => s.LINE_ID).ToArray()) + "," + msgIn
                        });
                    }
                    else
                    {
                        // On success the gain lines are queued for confirmation, and a "InBound"
                        // result is added in place of the count id.
                        successLineIds.AddRange(gainDetailList.Select(s => s.LINE_ID).ToList());
                        lstResult.Add(new SyncResult
                        {
                            DATA_ID = "InBound",
                            DATA_LINE_ID = "1",
                            IS_OK = "Y"
                        });
                    }
                }

                //业主相同，处理出库
                if (invCountModel.IS_GEN_OUTBOUND == "Y" && loseDetailList.Count > 0)
                {
                    // Logs only this owner's loss lines before outbound generation.
                    LogEx.LogInfo("出库保存盘点信息：" + JsonConvert.JsonSerializer(AutoMapperTool.Map<List<inv_count_detail>, List<InvCountDetailQueryDTO>>(loseDetailList), false));
                    // Same result handling as inbound: any returned entry fails the whole loss
                    // batch for this owner.
                    var resultListOut = GenOutBoundByCount(loseDetailList);
                    if (resultListOut != null && resultListOut.Count > 0)
                    {
                        var msgOut = string.Empty;
                        foreach (List<object> _out in resultListOut)
                        {
                            msgOut += _out[0]?.ToString();
                        }
                        // The failure message lists this owner's loss line ids followed by the
                        // concatenated error texts.
                        lstResult.Add(new SyncResult
                        {
                            DATA_ID = countId,
                            DATA_LINE_ID = "1",
                            IS_OK = "N",
                            ERROR_MSG = C.R("InvInfoService_000507") + ":" + string.Join(",", loseDetailList.Select(s => s.LINE_ID).ToArray()) + "," + msgOut
                        });
                    }
                    else
                    {
                        // Queues the loss lines for confirmation and reports success under
                        // "OutBound".
                        successLineIds.AddRange(loseDetailList.Select(s => s.LINE_ID).ToList());
                        lstResult.Add(new SyncResult
                        {
                            DATA_ID = "OutBound",
                            DATA_LINE_ID = "1",
                            IS_OK = "Y"
                        });
                    }
                }

                // Reported as SucCount for a single adjustment run. The three adjustment blocks
                // below test mutually exclusive flag pairs, so at most one of them runs per owner.
                // If a flag is neither "Y" nor "N", none of them runs.
                int sucCount = 1;
                //处理出入库不完整的数据

                //生成出库无入库，调整盘盈
                if (invCountModel.IS_GEN_OUTBOUND == "Y" && invCountModel.IS_GEN_INBOUND == "N" && gainDetailList.Count > 0)
                {
                    // With only outbound generation enabled, gain lines have no inbound path, so
                    // they are adjusted instead.
                    var resultListAdj = new List<object>();
                    // ADJUST_TYPE "20" runs one adjustment per difference reason and passes that
                    // reason. For example, reasons A, A, B give two calls and SucCount 2. Any
                    // other value makes one call with a null reason.
                    if (invCountModel.ADJUST_TYPE == "20")
                    {
                        //按照差异原因,跑调整
                        var group = gainDetailList.GroupBy(p => p.INV_COUNT_DIFF_REASON);
                        sucCount = group.Count();
                        foreach (var g in group)
                        {
                            var list = g.ToList();
                            var adjCommonList = GenAdjByCount(list, g.Key);
                            if (adjCommonList.Any())
                            {
                                resultListAdj.AddRange(adjCommonList);
                            }
                        }
                    }
                    else
                    {
                        var adjCommonList = GenAdjByCount(gainDetailList, null);
                        if (adjCommonList.Any())
                        {
                            resultListAdj.AddRange(adjCommonList);
                        }
                    }
                    // The list is never null here, so only its count decides failure. Errors from
                    // any reason group fail all gain lines of this owner.
                    if (resultListAdj != null && resultListAdj.Count > 0)
                    {
                        var msgAdj = string.Empty;
                        foreach (List<object> adj in resultListAdj)
                        {
                            msgAdj += adj[0]?.ToString();
                        }
                        lstResult.Add(new SyncResult
                        {
                            DATA_ID = countId,
                            DATA_LINE_ID = "1",
                            IS_OK = "N",
                            ERROR_MSG = C.R("InvInfoService_000507") + ":" + string.Join(",", gainDetailList.Select(s => s.LINE_ID).ToArray()) + "," + msgAdj
                        });
                    }
                    else
                    {
                        // Success queues every gain line of the owner, across all reason groups.
                        successLineIds.AddRange(gainDetailList.Select(s => s.LINE_ID).ToList());
                        lstResult.Add(new SyncResult
                        {
                            DATA_ID = "ADJ",
                            DATA_LINE_ID = "1",
                            IS_OK = "Y",
                            SucCount = sucCount
                        });
                    }
                }

                //生成入库无出库，调整盘亏
                if (invCountModel.IS_GEN_INBOUND == "Y" && invCountModel.IS_GEN_OUTBOUND == "N" && loseDetailList.Count > 0)
                {
                    // With only inbound generation enabled, loss lines are adjusted instead of
                    // going to an outbound order.
                    var resultListAdj = new List<object>();
                    // The grouping and SucCount rule is the same as for gains: one run per
                    // difference reason under "20", otherwise one run with a null reason.
                    if (invCountModel.ADJUST_TYPE == "20")
                    {
                        //按照差异原因,跑调整

                        var group = loseDetailList.GroupBy(p => p.INV_COUNT_DIFF_REASON);
                        sucCount = group.Count();
                        foreach (var g in group)
                        {
                            var list = g.ToList();
                            var adjCommonList = GenAdjByCount(list, g.Key);
                            if (adjCommonList.Any())
                            {
                                resultListAdj.AddRange(adjCommonList);
                            }
                        }
                    }
                    else
                    {
                        var adjCommonList = GenAdjByCount(loseDetailList, null);
                        if (adjCommonList.Any())
                        {
                            resultListAdj.AddRange(adjCommonList);
                        }
                    }
                    // Any error entry from any group leaves all of this owner's loss lines
                    // unconfirmed.
                    if (resultListAdj != null && resultListAdj.Count > 0)
                    {
                        var msgAdj = string.Empty;
                        foreach (List<object> adj in resultListAdj)
                        {
                            msgAdj += adj[0]?.ToString();
                        }
                        lstResult.Add(new SyncResult
                        {
                            DATA_ID = countId,
                            DATA_LINE_ID = "1",
                            IS_OK = "N",
                            ERROR_MSG = C.R("InvInfoService_000507") + ":" + string.Join(",", loseDetailList.Select(s => s.LINE_ID).ToArray()) + "," + msgAdj
                        });
                    }
                    else
                    {
                        // Queues every loss line of the owner and reports the number of adjustment
                        // runs.
                        successLineIds.AddRange(loseDetailList.Select(s => s.LINE_ID).ToList());
                        lstResult.Add(new SyncResult
                        {
                            DATA_ID = "ADJ",
                            DATA_LINE_ID = "1",
                            IS_OK = "Y",
                            SucCount = sucCount
                        });
                    }
                }

                //不生成出入库，全部调整
                var openDetailList = x.ToList().FindAll(q => q.INVCOUNT_STATUS_SC != InvCountStatus.Confirmed);
                // Takes effect only when both flags are exactly "N".
                if (invCountModel.IS_GEN_OUTBOUND == "N" && invCountModel.IS_GEN_INBOUND == "N" && openDetailList.Count > 0)
                {
                    // If neither order type is generated, every unconfirmed line of the owner goes
                    // to adjustment, including lines with no difference.
                    var resultListAdj = new List<object>();
                    // The reason grouping here covers all open lines, including zero-difference
                    // ones.
                    if (invCountModel.ADJUST_TYPE == "20")
                    {
                        //按照差异原因,跑调整
                        var group = openDetailList.GroupBy(p => p.INV_COUNT_DIFF_REASON);
                        sucCount = group.Count();
                        foreach (var g in group)
                        {
                            var list = g.ToList();
                            var adjCommonList = GenAdjByCount(list, g.Key);
                            if (adjCommonList.Any())
                            {
                                resultListAdj.AddRange(adjCommonList);
                            }
                        }
                    }
                    else
                    {
                        var adjCommonList = GenAdjByCount(openDetailList, null);
                        if (adjCommonList.Any())
                        {
                            resultListAdj.AddRange(adjCommonList);
                        }
                    }
                    // Any returned error entry fails this owner's open lines as a whole.
                    if (resultListAdj != null && resultListAdj.Count > 0)
                    {
                        var msgAdj = string.Empty;
                        foreach (List<object> adj in resultListAdj)
                        {
                            msgAdj += adj[0]?.ToString();
                        }
                        // Unlike the other failure results, this message lists the line ids of the
                        // whole submitted list rather than only this owner's lines.
                        lstResult.Add(new SyncResult
                        {
                            DATA_ID = countId,
                            DATA_LINE_ID = "1",
                            IS_OK = "N",
                            ERROR_MSG = C.R("InvInfoService_000507") + ":" + string.Join(",", detailList.Select(s => s.LINE_ID).ToArray()) + "," + msgAdj
                        });
                    }
                    else
                    {
                        // Success marks every unconfirmed line of this owner confirmed, whatever
                        // its difference quantity.
                        successLineIds.AddRange(openDetailList.Select(s => s.LINE_ID).ToList());
                        lstResult.Add(new SyncResult
                        {
                            DATA_ID = "ADJ",
                            DATA_LINE_ID = "1",
                            IS_OK = "Y",
                            SucCount = sucCount
                        });
                    }

                }
            }

            // Logs the ids that are about to be set to Confirmed.
            LogEx.LogInfo("执行成功的盘点行号：" + JsonConvert.JsonSerializer(successLineIds, false));

            // 更新执行成功的盘点明细状态
            foreach (var detail in _inv_count_detailRepository.GetByQuery(n => n.INVCOUNT_ID == countId && successLineIds.Contains(n.LINE_ID), true, false))
            {
                // Rows are re-read from the repository by count id and queued line id, then set to
                // Confirmed. Because every filter above skips Confirmed rows, a later submit of
                // the same lines does nothing for them.
                detail.INVCOUNT_STATUS_SC = InvCountStatus.Confirmed;
                // Fills the audit fields before the row is staged for update.
                AutoFillModelData(detail, true);
                UpdateInvCountDetail(detail);
            }

            // Records the Submit operation even if every step failed or nothing was attempted.
            _operationLogProcessor.Log(new OperationLog.OperationInfo
            {
                BussnessId = countId,
                OperationModule = OperationLog.OperationModule.COUNT,
                Operation = OperationLog.Operation.Submit,
            });
            // Saves the staged status updates.
            this._punitOfWork.Commit();
            // Returns one entry per attempted step per owner, or an empty list when no branch ran.
            return lstResult;
        }

        /// <summary>
        /// 更新盘点单状态
        /// </summary>
        /// <param name="invCountModel"></param>
        /// <param name="detailType"></param>
        private void UpdateInvCountConfirmedStatus(inv_count invCountModel, String detailType)
        {
            // Takes the first status record of this count that is in the Confirmed state. Its
            // dates are changed below.
            var invct_status = _inv_count_statusRepository.GetByQuery(q => q.ORDER_ID == invCountModel.INVCOUNT_ID && q.STATUS == InvCountStatus.Confirmed, true, false)?.ToList()[0];
            // GetInvCountStatus decides from the count id and detail type whether the count is
            // only partly confirmed.
            if (GetInvCountStatus(invCountModel.INVCOUNT_ID, detailType) == InvCountStatus.PartConfirmed)
            {
                //判断盘点工作单提交的数据是否全部提交
                invCountModel.INVCOUNT_STATUS_SC = InvCountStatus.PartConfirmed;
                // A partial confirmation resets the begin time to now on each call and leaves the
                // end time unchanged.
                invct_status.EXECUTE_B_DATE = DateTime.Now;
            }
            else
            {
                // A full confirmation keeps an existing begin time, sets one only if it is
                // missing, and sets the end time to now.
                invCountModel.INVCOUNT_STATUS_SC = InvCountStatus.Confirmed;
                invct_status.EXECUTE_B_DATE = invct_status.EXECUTE_B_DATE ?? DateTime.Now;
                invct_status.EXECUTE_E_DATE = DateTime.Now;
            }
            // Fills the audit fields and stages the header with its new status.
            AutoFillModelData(invCountModel, true);
            UpdateInvCount(invCountModel);

            // Fills the audit fields of the status record, whose dates were changed above.
            AutoFillModelData(invct_status, true);
            // The header and status changes are committed before the operation log entry is
            // written.
            this._punitOfWork.Commit();
            _operationLogProcessor.Log(new OperationLog.OperationInfo
            {
                BussnessId = invCountModel.INVCOUNT_ID,
                OperationModule = OperationLog.OperationModule.COUNT,
                Operation = OperationLog.Operation.Submit,
            });
            // A second commit follows the operation log call.
            _punitOfWork.Commit();
        }
    }
}
