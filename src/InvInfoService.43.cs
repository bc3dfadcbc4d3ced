/*
 * Keeps inventory count detail rows and their count header in step. It spreads an entered quantity
 * over detail rows, resets a count back to uncounted, and derives the header status from the
 * statuses of its details. It also builds a zero-stock first-count detail for a scanned SKU and
 * provides small existence checks. InvCountReset drives the reset path: ValidAndGetProcessStatus
 * gives it the status map, the detail loop rewrites or deletes rows, UpdateInvCountStatus reuses
 * the same map, and the serial reset comes last. IS_WITHOUT_OVERAGE values other than "N", such as
 * the "E" set on generated rows, follow separate branches in allocation and reset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using System.Linq.Expressions; 
using Quantum; 
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Applications.Configuration;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Other.ERP;
using SCM.WMS7.DTO.Extensions;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 盘点单相关
    /// </summary>
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
         /// <summary>
        /// 差异调整数量校验
        /// </summary>
        /// <param name="qty"></param>
        /// <param name="details"></param>
        /// <param name="rule"></param>
        /// <param name="diffQty2"></param>
        private void InvCountAllocationQty(decimal qty, IList<inv_count_detail> details, inv_count_rule rule, decimal diffQty2)
        {
            // Returns before any rule defaulting or checks, so an empty selection leaves both the
            // rule and the rows untouched.
            if (details == null || details.Count == 0)
            {
                return;
            }

            // Writes the default back onto the rule object itself, so the caller's rule also reads
            // EA afterwards.
            if (string.IsNullOrEmpty(rule.INV_COUNT_PACK_LEVEL))
            {
                rule.INV_COUNT_PACK_LEVEL = InvCountPackLevel.EA;
            }

            //如果不是全托,则需要做数量转换
            if (rule.INV_COUNT_PACK_LEVEL == InvCountPackLevel.WholeCase || rule.INV_COUNT_PACK_LEVEL == InvCountPackLevel.WholeLpn)
            {
                // Only the first row's flag is checked. The whole selection is treated as one kind
                // of row, and whole-case or whole-LPN counting is refused unless it is "N".
                if (details.First().IS_WITHOUT_OVERAGE != "N")
                {
                    throw new BusinessException(C.R("InvInfoService_000674"));
                }
                // Whole-unit counting marks every row as matching its stock; the entered qty is
                // ignored on this path.
                foreach (var dt in details)
                {
                    dt.COUNT_QTY = dt.INV_QTY;
                }
            }
            else
            {
                //如果盘点规则按包装:箱包装 / 盘点规则按单位:箱
                if (rule.INV_COUNT_PACK_LEVEL != InvCountPackLevel.EA)
                {
                    var packDetailCrud = pubunity.CR<CrudRepository<pack_detail>>();
                    // CasePack uses pack level "3" and any other non-EA level uses "4". The pack
                    // id comes from the first row, so all rows are assumed to share one pack.
                    var level = rule.INV_COUNT_PACK_LEVEL == InvCountPackLevel.CasePack ? "3" : "4";
                    var packId = details.First().PACK_ID;
                    var casePack = packDetailCrud.Get(n => n.PACK_ID == packId && n.PACK_LEVEL == level);
                    if (casePack != null)
                    {
                        if (casePack.PACK_QTY != null && casePack.PACK_QTY > 0)
                        {
                            // Converts cases to units. For example, qty 2 with a PACK_QTY of 12
                            // becomes 24. A missing pack row or a non-positive PACK_QTY leaves qty
                            // unchanged.
                            qty = qty * (casePack.PACK_QTY ?? 1);
                        }
                    }
                }

                //判断盘点数量是否大于/等于/小于
                if (details.First().IS_WITHOUT_OVERAGE != "N")
                {
                    // Rows whose flag is not "N" take qty directly, so a negative quantity is
                    // rejected here.
                    if (qty < 0)
                    {
                        throw new BusinessException(C.R("InvInfoService_000677"));
                    }
                    diffQty2 = 0;
                    foreach(var dt in details)
                    {
                        // With both rule flags "N", each row's count is replaced by qty; otherwise
                        // qty is added to each row's existing count. Every row gets the full qty;
                        // it is not split.
                        if (rule.IS_SINGLE_COUNT == "N" && rule.IS_ADDUP_COUNT_QTY == "N")//加计次数为否,加计盘点数量为否,直接覆盖
                            dt.COUNT_QTY = qty;
                        else
                            dt.COUNT_QTY = dt.COUNT_QTY + qty;
                    }
                }
                else
                {
                    // In overwrite mode, counts start from zero and the caller's diffQty2 is kept.
                    // This mode is the only route to the else branch further down.
                    if (rule.IS_SINGLE_COUNT == "N" && rule.IS_ADDUP_COUNT_QTY == "N")//加计次数为否,加计盘点数量为否,直接覆盖
                    {
                        foreach (var dct in details)
                        {
                            dct.COUNT_QTY = 0;
                            if (!((decimal?)dct.INV_QTY).HasValue) dct.INV_QTY = 0;
                        }
                    }
                    else
                    {
                        // In accumulate mode a non-positive qty is refused only when the rule has
                        // no ROW_VERSION.
                        if (qty <= 0 && string.IsNullOrEmpty(rule.ROW_VERSION)) //手持端
                        {
                            throw new BusinessException(C.R("InvInfoService_000678"));
                        }
                        // Forcing diffQty2 to 0 means accumulate mode always goes through the
                        // allocation loop below.
                        diffQty2 = 0;
                        foreach (var dt in details)
                        {
                            if (!dt.COUNT_QTY.HasValue) dt.COUNT_QTY = 0;
                            if (!((decimal?)dt.INV_QTY).HasValue) dt.INV_QTY = 0;
                        }
                    }
                    // Allocation fills rows toward their stock quantity in list order, and any
                    // surplus lands on the last row.
                    if (diffQty2 == 0)//只有玩家调整差异调整数量 & 行上差异数量不为0 时执行,否则差异数量调整数量会变成0
                    {
                        var isLastRow = false;
                        var remainder = qty;
                        // Example: rows (INV 5, COUNT 0), (3, 3), (4, 1) with qty 10. Row 0 takes
                        // 5, leaving 5. Row 1 already matches and is skipped. Row 2 takes 3 to
                        // reach 4, and the last 2 are added on top, giving 6.
                        for (int i = 0; i < details.Count; i++)
                        {
                            var dt = details[i];
                            isLastRow = i == details.Count - 1;
                            // The last row is always visited, even when it matches, so a leftover
                            // remainder always has a place to go.
                            if (dt.COUNT_QTY != dt.INV_QTY || isLastRow)
                            {
                                var diffQty = dt.INV_QTY - dt.COUNT_QTY;
                                // A remainder no larger than the row's gap, including a negative
                                // qty, is added whole and ends the loop.
                                if (remainder <= diffQty)
                                {
                                    dt.COUNT_QTY += remainder;
                                    remainder = 0;
                                }
                                else
                                {
                                    // The row is filled to its stock and only its gap is
                                    // subtracted. On the last row, the check below then adds the
                                    // leftover surplus.
                                    dt.COUNT_QTY = dt.INV_QTY;
                                    remainder -= (diffQty ?? 0);
                                }
                                if (remainder == 0)
                                {
                                    break;
                                }
                                if (isLastRow && remainder > 0)
                                {
                                    dt.COUNT_QTY += remainder;
                                }
                            }
                        }
                    }
                    else//当玩家调整差异调整数量 & 行上差异数量为0 时执行,这些行上差异数量会被调整成调整后加上当前差异数量的数量
                    {
                        // Reached only in overwrite mode with a non-zero diffQty2. Every row is
                        // set to its stock plus that same difference.
                        foreach (var dc in details)
                        {
                            dc.COUNT_QTY = dc.INV_QTY + diffQty2;
                        }
                    }
                }
            }
            // Runs after every branch, including whole-unit counting, before differences are
            // recorded.
            CheckInvCountQty(details, rule);
            //变更行程状态及相应差异信息
            foreach (var dt in details)
            {
                // DIFF_QTY is positive for an overage and negative for a shortage. IS_DIFF is "Y"
                // whenever it is non-zero.
                dt.DIFF_QTY = dt.COUNT_QTY - dt.INV_QTY;
                dt.IS_DIFF = dt.DIFF_QTY != 0 ? "Y" : "N";
            }
        }
        /// <summary>
		/// 校验盘点数量
		/// </summary>
		/// <param name="details"></param>
        /// <param name="rule"></param>
		private void CheckInvCountQty(IList<inv_count_detail> details, inv_count_rule rule)
        {
            // The floor for a row is INV_QTY minus AVAILABLE_QTY. For example, INV 10 with
            // AVAILABLE 4 requires a count of at least 6. Only the first offending row is
            // reported.
            var notEqualCountQty = details.FirstOrDefault(n => n.COUNT_QTY < (n.INV_QTY - n.AVAILABLE_QTY));
            if (notEqualCountQty != null)
            {
                var errMsg = C.R("InvInfoService_000679");
                // The message receives the offending count and its floor, in that order.
                var objs = new object[] { notEqualCountQty.COUNT_QTY, notEqualCountQty.INV_QTY - notEqualCountQty.AVAILABLE_QTY };
                throw new BusinessException(string.Format(errMsg,objs));
            }
        }

        /// <summary>
        /// 盘点单同步作业方法
        /// </summary>
        /// <param name="invCountId"></param>
        /// <param name="type">类型:初盘:FST; 复盘:SEC</param>
        /// <returns>盘点同步结果列表,该结果列表大于0时,则说明存在同步失败的情况</returns>
        public List<SyncResult> InvCountReset(string invCountId, string type,
            Expression<Func<inv_count_detail, bool>> detailExp, string InvCountTypeStr = "", QueryModel queryModel = null)
        {
            var resList = new List<SyncResult>();
            var invCountCrud = pubunity.CR<CrudRepository<inv_count>>();
            var invCountDetailCrud = pubunity.CR<CrudRepository<inv_count_detail>>();
            //1.根据盘点单Id获取盘点单,如果不存在,记录到结果列表,如果存在或者处理后去的进程状态未发生变化,
            //2.获取盘点明细,根据每次盘点的类型,执行不同的逻辑:
            //	a. 初盘:如果存在理货差异则不允许同步,如果存在,则将其不计入盘点范围;否则重置数量;最后更新明细状态为:未盘点;
            //	b. 复盘:重置数量更新明细状态为:未盘点;


            invCountCrud.GetByID(invCountId);
            //1.验证是否存在
            var processStatus = ValidAndGetProcessStatus(invCountId, type, resList); //组装盘点状态:未处理,处理中,处理完成
            // Any entry in resList means the count is missing or in a state this pass does not
            // accept. That includes the case where the status map came back null, so nothing is
            // reset.
            if (resList.Count == 0)
            {
                // detailExp alone selects the rows; the count id and type are not applied here.
                var details = invCountDetailCrud.GetByQuery(detailExp,true);
                var invCountDetailExcludes = new List<inv_count_detail>();
                foreach (var dt in details)
                {
                    // First-count rows whose flag is not "N", or every first-count row during a
                    // random count, are deleted instead of reset. This covers the "E" rows built
                    // by GenFirstCountDetailNoExistInv.
                    if (dt.INVCOUNT_DETAIL_TYPE == InvCountType.FST && (dt.IS_WITHOUT_OVERAGE != "N" || "RandomCount" == InvCountTypeStr))
                    {
                        dt.INVCOUNT_STATUS_SC = CommonStatus.New;
                        // Deleted rows stay in details, marked New, and are still passed to
                        // UpdateInvCountStatus below.
                        invCountDetailCrud.Delete(dt);
                        invCountDetailExcludes.Add(dt);
                        
                    }
                    else
                    {
                        // Clears every counted figure, the difference flag, the remark and the
                        // reason, so the row looks never counted.
                        dt.COUNT_QTY = 0;
                        dt.DIFF_QTY = 0;
                        dt.COUNT_CASE_QTY = 0;
                        dt.ADJ_CASE_QTY = 0;
                        dt.IS_DIFF = "N";
                        dt.INVCOUNT_STATUS_SC = CommonStatus.New;
                        dt.IC_REMARK = null;
                        dt.INV_COUNT_DIFF_REASON = null;
                        AutoFillModelData(dt, true);
                        UpdateInvCountDetail(dt);
                    }
                }

                //5.更新盘点表状态
                UpdateInvCountStatus(invCountId, type, processStatus, details.ToList());

                // 重置盘点序列号
                ResetInvCountSerial(queryModel);
            }
            // An empty list means the reset went through.
            return resList;
        }

        /// <summary>
        /// 重置盘点序列号
        /// </summary>
        private void ResetInvCountSerial(QueryModel query = null)
        {
            // Re-opens the original serials before deleting the added ones. Both steps do nothing
            // when no query is given.
            SetInvCountSerialStatusOpen(query);
            DeleteInvCountSerialForOverage(query);
        }

        /// <summary>
        /// 设置盘点序列号状态为开放（新盘点时直接同步重置所有序列号才这么设计）
        /// </summary>
        private void SetInvCountSerialStatusOpen(QueryModel query = null)
        {
            var invCountSerialCrud = pubunity.CR<CrudRepository<inv_count_serial>>();
            if (query != null)
            {
                // Only serials not flagged IS_ADD "Y" that also match the caller's dynamic query
                // are touched.
                var invCountSerialExists = invCountSerialCrud.GetQueryableByQuery(c => c.IS_ADD != "Y")
                    .Where(query, "");
                if (invCountSerialExists.Any())
                {
                    // Only the in-memory status is set here; no explicit update call is made.
                    invCountSerialExists.ForEach(c => c.INVCOUNT_STATUS_SC = CommonStatus.New);
                }
            }
        }

        /// <summary>
        /// 删除新增的盘点序列号
        /// </summary>
        private void DeleteInvCountSerialForOverage(QueryModel query = null)
        {
            var invCountSerialCrud = pubunity.CR<CrudRepository<inv_count_serial>>();
            if (query != null)
            {
                // Serials flagged IS_ADD "Y" that match the query are removed outright rather than
                // re-opened.
                var invCountSerialNeedDeletes = invCountSerialCrud.GetQueryableByQuery(c => c.IS_ADD == "Y").Where(query, "");
                if (invCountSerialNeedDeletes.Any())
                {
                    invCountSerialNeedDeletes.ForEach(item => invCountSerialCrud.Delete(item));
                }
            }
        }

        /// <summary>
        /// 更新盘点单
        /// </summary>
        /// <param name="invCountId">盘点单Id</param>
        /// <param name="type">类型:初盘:FST,复盘:REC</param>
        /// <param name="processStatus"></param>
        /// <param name="ProcessedDetails"></param>
        public void UpdateInvCountStatus(string invCountId, string type,
            Dictionary<int, int> processStatus, List<inv_count_detail> ProcessedDetails)
        {
            var invCountModel = GetInvCount(invCountId);
            //2.更新盘点单状态
            //获取盘点单下的盘点明细
            var detailStatus = new List<int>();
            var invCountDetailLineIds = new List<decimal>();
            // Statuses of the rows just processed come from memory. Their line ids are used below
            // to keep the stored copies of the same rows from being counted twice.
            if (!StringHelper.IsEmpty(ProcessedDetails))
            {
                //获取进程状态
                //行ID
                invCountDetailLineIds = ProcessedDetails.Select(x => x.LINE_ID).ToList();
                detailStatus.AddRange(ProcessedDetails.Select(s => s.INVCOUNT_STATUS_SC));
            }
            // The stored rows of this count and type that were not processed supply their
            // persisted statuses.
            var invCountDetails = GetInvCountDetail(invCountId,type).Where(x => !invCountDetailLineIds.Contains(x.LINE_ID)).ToList();
            detailStatus.AddRange(invCountDetails.Select(g => g.INVCOUNT_STATUS_SC).Distinct().ToList());
            detailStatus = detailStatus.Distinct().ToList(); //去掉重复
            // "New" is tested against InvCountStatus.New, while completion is tested against the
            // mapped Complete status for the pass type.
            var hasNew = detailStatus.Any(n => n == InvCountStatus.New);
            var hasComplete = detailStatus.Any(n => n == processStatus[ProcessStatus.Complete]);
            var state = 0;
            // No completed row gives the pass's New status, completed with no New row gives
            // Complete, and a mix gives Processing. For a first count, statuses {New, Counted}
            // yield InCounting. An empty detail set also yields New.
            if (!hasComplete)
            {
                state = processStatus[ProcessStatus.New];
            }
            else if (!hasNew)
            {
                state = processStatus[ProcessStatus.Complete];
            }
            else
            {
                state = processStatus[ProcessStatus.Processing];
            }
            //状态不一致时,更新 
            if (invCountModel.INVCOUNT_STATUS_SC != state)
            {
                // The header is written only when the derived state differs, so the execution
                // dates below move only on a real status change.
                invCountModel.INVCOUNT_STATUS_SC = state;
                AutoFillModelData(invCountModel, true);
                //更新单头 
                UpdateInvCount(invCountModel);
                //更新执行时间 
                var processCompleteState = processStatus[ProcessStatus.Complete];
                // Dates always go on the status record for the Complete state, whatever state was
                // just set. processStatus must hold all three keys, which GenerateProcessStatus
                // always supplies.
                var invCountStatus = GetInvCountStatus(invCountId, processCompleteState);
                invCountStatus.EXECUTE_B_DATE = null;
                invCountStatus.EXECUTE_E_DATE = null;
                // Any state other than New stamps the begin time, and reaching Complete also
                // stamps the end time. Returning to New clears both.
                if (invCountModel.INVCOUNT_STATUS_SC != processStatus[ProcessStatus.New])
                {
                    invCountStatus.EXECUTE_B_DATE = DateTime.Now;
                }
                if (invCountModel.INVCOUNT_STATUS_SC == processStatus[ProcessStatus.Complete])
                {
                    invCountStatus.EXECUTE_E_DATE = DateTime.Now;
                }
                AutoFillModelData(invCountStatus, true);
            }
        }

        /// <summary>
        /// 盘点单某一状态的状态记录(inv_count_status, tracked)
        /// </summary>
        private inv_count_status GetInvCountStatus(string invCountId, int status)
        {
            // The trailing false argument gives back a tracked entity, so UpdateInvCountStatus can
            // edit its dates in place.
            return pubunity.CR<CrudRepository<inv_count_status>>().Get(s => s.ORDER_ID == invCountId && s.STATUS == status, false);
        }

        /// <summary>
        /// 验证并获取盘点进程状态
        /// </summary>
        /// <param name="invCountId"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        private Dictionary<int, int> ValidAndGetProcessStatus(string invCountId, string type, List<SyncResult> resList)
        {
            var invCountCrud = pubunity.CR<CrudRepository<inv_count>>();
            var count = GetInvCount(invCountId);
            Dictionary<int, int> processStatus = null;
            // A missing count is reported through resList and returns a null map. Callers must
            // check resList before using the map.
            if (count == null)
            {
                resList.Add(new SyncResult() { DATA_ID = invCountId, IS_OK = "N", ERROR_MSG = C.R("VAS_000007") });
                return null;
            }
            processStatus = GenerateProcessStatus(type);
            var processStatusList = processStatus.Values.ToList();
            // When isAllowInvCountAfterREC is set, a first-count pass also accepts a header
            // already in a recount state. The returned map is still the FST one.
            if (isAllowInvCountAfterREC && type == InvCountType.FST)
            {
                processStatusList.AddRange(GenerateProcessStatus(InvCountType.REC).Values);
            }
            // A disallowed status is reported, but the map is still returned; the resList entry is
            // what stops the caller.
            if (!processStatusList.Contains(count.INVCOUNT_STATUS_SC))
            {
                var invType = type == InvCountType.FST ? C.R("InvInfoService_000680") : C.R("InvInfoService_000681");
                resList.Add(new SyncResult()
                {
                    DATA_ID = invCountId,
                    IS_OK = "N",
                    ERROR_MSG = string.Format(C.R("InvInfoService_000682"), C.R(invType))
                });
            }
            return processStatus;
        }


        /// <summary>
        /// 生成盘点进程状态
        /// </summary>
        /// <param name="type"></param>
        public Dictionary<int, int> GenerateProcessStatus(string type)
        {
            Dictionary<int, int> dic = new Dictionary<int, int>();
            // Every type other than FST maps to the recount statuses.
            if (type == SCM.WMS7.DTO.Enum.InvCountType.FST)
            {
                dic.Add(SCM.WMS7.DTO.Enum.ProcessStatus.New, SCM.WMS7.DTO.Enum.InvCountStatus.CReleased);  //未处理
                dic.Add(SCM.WMS7.DTO.Enum.ProcessStatus.Processing, SCM.WMS7.DTO.Enum.InvCountStatus.InCounting);   //处理中
                dic.Add(SCM.WMS7.DTO.Enum.ProcessStatus.Complete, SCM.WMS7.DTO.Enum.InvCountStatus.Counted);   //完成
            }
            else
            {
                // Maps the pass's New, Processing and Complete onto RCReleased, InRecounting and
                // Recounted.
                dic.Add(SCM.WMS7.DTO.Enum.ProcessStatus.New, SCM.WMS7.DTO.Enum.InvCountStatus.RCReleased);  //未处理
                dic.Add(SCM.WMS7.DTO.Enum.ProcessStatus.Processing, SCM.WMS7.DTO.Enum.InvCountStatus.InRecounting);   //处理中
                dic.Add(SCM.WMS7.DTO.Enum.ProcessStatus.Complete, SCM.WMS7.DTO.Enum.InvCountStatus.Recounted);   //完成
            }
            return dic;
        }

        /// <summary>
        /// Builds an unsaved first-count detail for a scanned SKU at a location with no stock.
        /// Stock and available quantities are zero, so any counted quantity becomes an overage.
        /// IS_WITHOUT_OVERAGE "E" marks the row for direct quantity entry and for deletion when a
        /// first count is reset. The SKU and its barcode come from the owner cache, and the pack
        /// figures come from _skuPackService after Init.
        /// </summary>
        public SCM.WMS7.Model.Models.inv_count_detail GenFirstCountDetailNoExistInv(
            SCM.WMS7.Model.Models.inv_count invCountModel, SCM.WMS7.Model.Models.inv_count_rule invCountRuleModel, string ownerId, SCM.WMS7.DTO.Other.InvCountScanPara scanInfo = null, string loc=null,bool IsRandomCount=false)
        {
            
            // One unit is the fallback PACK_QTY when the EA pack has no positive quantity.
            int diffQty = 1;
            
            var sku = _cacheOwnerInfo.GetSku(ownerId, scanInfo.skuid);

            //set case qty
            decimal caseQty = 0;
            // Init must run before CasePack and EAPack are read, because both come from the
            // service's current state.
            _skuPackService.Init(sku.PACK_ID);
            var casePack = _skuPackService.CasePack;
            if (casePack != null)
            {
                caseQty = CommonMethod.GetDecValue(casePack.PACK_QTY);
            }

            var sbc = _cacheOwnerInfo.GetSkuBarcode(ownerId, scanInfo.skuid);
            inv_count_detail invCountDetail = new inv_count_detail()
            {
                PACK_ID = sku.PACK_ID,
                B_UDF1 = sbc?.B_UDF1,
                OWNER_ID = ownerId,
                SKU_OWNER_ID =ownerId,
                LOC = scanInfo.loc,
                SKU_ID = scanInfo.skuid,
                SKU_NAME = sku.SKU_NAME,
                INVCOUNT_ID = invCountModel.INVCOUNT_ID,
                INV_QTY = 0,
                AVAILABLE_QTY = 0,
                INVCOUNT_STATUS_SC = CommonStatus.New,
                INVCOUNT_DETAIL_TYPE = "FST",
            };
            //set uom pack
            var eaPack = _skuPackService.EAPack;
            // Without an EA pack or its UOM, the row falls back to "EA" with a pack quantity of 1.
            if (eaPack != null && !string.IsNullOrEmpty(eaPack.UOM_ID))
            {
                invCountDetail.UOM_ID = eaPack.UOM_ID;
                invCountDetail.EA_UOM_ID = eaPack.UOM_ID;
                invCountDetail.PACK_QTY = eaPack.PACK_QTY > 0 ? eaPack.PACK_QTY.GetValueOrDefault() : diffQty;
            }
            else
            {
                invCountDetail.UOM_ID = "EA";
                invCountDetail.EA_UOM_ID = "EA";
                invCountDetail.PACK_QTY = diffQty;
            }

            // A newly built row has no SKU_PROPERTY yet, so the service default fills it.
            invCountDetail.SKU_PROPERTY = string.IsNullOrEmpty(invCountDetail.SKU_PROPERTY) ? skuPropertyDefaultValue : invCountDetail.SKU_PROPERTY;

            invCountDetail.ASSIGN_BY = invCountModel.ASSIGN_BY;
            invCountDetail.ASSIGN_DATE = invCountModel.ASSIGN_DATE;
            invCountDetail.IS_ADD = "N";
            invCountDetail.IS_DIFF = "N";
            invCountDetail.IS_WITHOUT_OVERAGE = "E";
            invCountDetail.CASE_LEVEL_QTY = caseQty;
            // INV_QTY is 0 here, so the whole-case stock figure is 0 whenever the division yields
            // 0.
            invCountDetail.INV_CASE_QTY = Math.Truncate(CommonMethod.GetDecDivide(invCountDetail.INV_QTY, caseQty));
            invCountDetail.ORIGINAL_INV_QTY = invCountDetail.INV_QTY;

            CommonMethod.AutoFillModelData(invCountDetail, pubunity, true, false, null);
            return invCountDetail;   

        }
        #region 校验盘点单及规则是否存在
        /// <summary>
        /// 校验盘点单规则是否存在
        /// </summary>
        /// <param name="invCountRuleModel"></param>
        private void CheckInvCountRuleExists(inv_count_rule invCountRuleModel)
        {
            // Raises a BusinessException when the rule was not found.
            if (invCountRuleModel == null)
            {
                throw new BusinessException(C.R("InvAdjInvCountService_00023"));
            }
        }

        /// <summary>
        /// 校验盘点单是否存在
        /// </summary>
        /// <param name="invCountModel"></param>
        private void CheckInvCountExists(inv_count invCountModel)
        {
            // Raises a BusinessException when the count header was not found.
            if (invCountModel == null)
            {
                throw new BusinessException(C.R("InvInfoService_000487"));
            }
        }

        private void CheckIsManualRandom(string invCountId)
        {
            //判断是否随机盘点（系统生成不维护，人工生成可维护）
            inv_count invCount = _repo.GetByID<inv_count>(invCountId);
            // A missing count, or one with no random-count rule, passes without a check.
            var invRandomCountRuleId = invCount?.INV_RANDOM_COUNT_RULE_ID;
            if (!string.IsNullOrEmpty(invRandomCountRuleId))
            {
                inv_random_count_rule invRandomCountRule= _repo.GetByID<inv_random_count_rule>(invRandomCountRuleId);                
                var type = invRandomCountRule?.INV_RANDOM_COUNT_TYPE;                
                // Only the SKUByDaysNoINDatesWithBinBalance random type is refused, matched
                // against its ordinal code. A rule id that does not resolve to a rule passes.
                if (type == EnumExtensions.OrdinalCode(RandomCountType.SKUByDaysNoINDatesWithBinBalance))
                {
                    throw new BusinessException(C.R("RandomInvCount_000001"));
                }
            }
        }
        #endregion
    }
}
