/*
 * Records one stock-count scan against a count document and reports failures as a list instead of
 * throwing. ExecInvCount checks the location and the count's process status. It finds the count
 * lines to update from a supplied list, a line id, a scan-field search or a zero-stock fallback,
 * and can insert a new line when none match and the rule allows it. It then refreshes stock and
 * case quantities, allocates the counted quantity, stamps status and user fields, updates the
 * count status and releases holds. The private helpers build the detail queries and the list of
 * untracked rule fields used by that flow.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Dynamic;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, SCM.WMS7.Service.IService.IOutboundInfoService
    {
        /// <summary>盘点单: the count with the id (null when there is none).</summary>
        private Model.Models.inv_count GetInvCount(string invCountId)
            => _repo.GetByID<Model.Models.inv_count>(invCountId);

        /// <summary>盘点明细: the count's lines of the detail type (FST/REC), only the given line ids when they are given.</summary>
        private List<Model.Models.inv_count_detail> GetInvCountDetail(string invCountId, string type, List<decimal> lineIds = null)
            => _repo.GetByQuery<Model.Models.inv_count_detail>(n => n.INVCOUNT_ID == invCountId && n.INVCOUNT_DETAIL_TYPE == type && (lineIds == null || lineIds.Contains(n.LINE_ID)));
        /// <summary>
        /// 执行盘点
        /// </summary>
        /// <param name="invCountId">盘点单id</param>
        /// <param name="type">盘点类型(L库位盘点,S单品盘点)</param>
        /// <param name="loc">库位</param>
        /// <param name="qty">要盘点的数量(必须要有)</param>
        /// <param name="scanInfo">扫描信息对象</param>
        /// <param name="diffQty">差异量(如果有传,则不用请出库存查询,直接使用此值并继续后续业务流程)</param>
        /// <param name="lineId">盘点单明细id</param>
        /// <param name="invCountTaskId">盘点任务id</param>
        /// <param name="nowSaveDetails">如果目前这笔盘点单总数据不多的话,有些业务流程直接把数据在外面构建出来,然后传入进来,而不需要在这笔盘点业务流程中再去查询这些刚存入数据库的数据</param>
        /// <param name="isConvertLocInGrayBoxMode">灰箱模式下是否转换库位,典型场景如:移动设备盘点来自托盘盘点或货箱盘点的扫库位的操作涉及到灰箱库位的转换,这时候要指定此参数为真进行灰箱库位的转换</param>
        /// <param name="invCountDetails">输入盘点单明细(如果不为null则使用此明细,而不再自己去根据盘点单信息动态构建盘点详情的sql来查询盘点单明细)</param>
        /// <returns>如果盘点中出现异常则会将异常加入到返回SyncResult列表中</returns>
        public List<DTO.Other.SyncResult> ExecInvCount(string invCountId, string type, string loc, decimal qty, DTO.Other.InvCountScanPara scanInfo,
                                                       decimal? diffQty = 0, decimal? lineId = null, string invCountTaskId = null, List<Model.Models.inv_count_detail> nowSaveDetails = null, bool isConvertLocInGrayBoxMode = false, List<Model.Models.inv_count_detail> invCountDetails = null)
        {
            // The whole scan object is logged as JSON before any check, so a later failure can be
            // matched to the scan that caused it.
            Quantum.FrameWorkCore.Log.LogEx.LogInfo("scanInfo:" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(scanInfo, false));
            // Services and repositories come from the pubunity container; the detail and rule
            // repositories are declared here but only assigned inside the try block.
            Inv.InvHoldService invHoldService = pubunity.Resolve<SCM.WMS7.Service.Inv.InvHoldService>();
            UnitOfWorkWrap<Model.Models.scmwmsContext> wrap = pubunity.Resolve<UnitOfWorkWrap<Model.Models.scmwmsContext>>();
            List<DTO.Other.SyncResult> results = new List<DTO.Other.SyncResult>();
            Quantum.FrameWorkCore.EFEx.CrudRepository<Model.Models.inv_count_detail> invCountDetailDbSet = null;
            Quantum.FrameWorkCore.EFEx.CrudRepository<Model.Models.inv_count_rule> invCountRuleDbSet = null;
            var skuBarcodeDbSet = pubunity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<Model.Models.sku_barcode>>();
            var locDbSet = pubunity.CR<Quantum.FrameWorkCore.EFEx.CrudRepository<Model.Models.location>>();
            try
            {
                // The gray-box location swap runs only when the caller asks for it and the scan
                // carries a non-blank LPN after GetRealString; then the scanned location is
                // replaced by the manager's virtual location for that LPN before the location
                // check below.
                if (isConvertLocInGrayBoxMode && !string.IsNullOrEmpty(Common.CommonMethod.GetRealString(scanInfo.lpnId)))
                {
                    //01 如果库位只是一个灰箱转之前操作的批次库位,而实际上灰箱的具体灰箱目标库位没做操作
                    var manager = pubunity.Resolve<Service.IService.ILocationManager>();
                    // When the manager is not in gray-box mode, the location stays exactly as
                    // passed in.
                    if (manager.IsGrayBoxMode)
                    {
                        var virtualLoc = manager.GetVirtualLoc(scanInfo.lpnId, loc);
                        loc = virtualLoc;
                    }
                }
                //库位校验
                if (string.IsNullOrEmpty(loc) || locDbSet.GetByID(loc) == null) { throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("InvInfoService_000672")); }

                //无论什么情况 执行盘点操作时 都不允许已经盘点在第二个功能下执行了
                var schmeProcessStatus = ValidAndGetProcessStatus(invCountId, type, results);
                // ValidAndGetProcessStatus reports a blocked count by adding entries to results
                // rather than throwing, so any entry returns them at once, before rules or lines
                // are loaded.
                if (results.Count > 0) { return results; }
                var cacheInfo = pubunity.Resolve<SCM.WMS7.Service.Common.CacheOwnerInfo>();
                var invCountDbSet = pubunity.CR<Quantum.FrameWorkCore.EFEx.CrudRepository<Model.Models.inv_count>>();
                invCountDetailDbSet = pubunity.CR<Quantum.FrameWorkCore.EFEx.CrudRepository<Model.Models.inv_count_detail>>();
                invCountRuleDbSet = pubunity.CR<Quantum.FrameWorkCore.EFEx.CrudRepository<Model.Models.inv_count_rule>>();
                //加载盘点规则
                var invCount = GetInvCount(invCountId);
                //校验盘点任务是否有效
                if (!string.IsNullOrEmpty(invCountTaskId))
                {
                    // A task id given by the caller must match at least one line of this count and
                    // detail type; otherwise the scan is rejected as a business error.
                    if (!_repo.GetQueryableByQuery<Model.Models.inv_count_detail>(n => n.INVCOUNT_ID == invCountId && n.INVCOUNT_TASK_ID == invCountTaskId && n.INVCOUNT_DETAIL_TYPE == type, false).Any())
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("盘点单[{0}]任务号[{1}]不存在或已删除"), invCountId, invCountTaskId));
                    }
                }
                IList<Model.Models.inv_count_detail> invCountDetail = null;
                // Lines are chosen in a fixed order of precedence: a caller-supplied list wins,
                // then a single line id, then the scan search with a zero-stock fallback.
                if (invCountDetails != null)
                {
                    //如果传入的明细不为null则使用此数据源
                    invCountDetail = invCountDetails;
                }
                else if (lineId.HasValue)
                {
                    // With a line id only that line is loaded, so the location and scan fields do
                    // not narrow the result.
                    invCountDetail = GetInvCountDetail(invCountId, type, (new List<decimal>() { lineId.Value }));
                }
                else
                {
                    // The search needs a scan object, so an empty one is used when none is given.
                    // The UDF loop further down also reads scanInfo and skips the UDF copy when
                    // no scan object is given.
                    scanInfo ??= new DTO.Other.InvCountScanPara();
                    // Scan fields that are null or empty do not filter. A scan with only a SKU
                    // therefore matches every line of that SKU at the location, whatever its LPN
                    // or lot.
                    invCountDetail = SearchInvCountDetails(invCountId, type, loc, scanInfo, invCountDetailDbSet, invCount, invCountTaskId);
                    //如果根据库位库存交集sku找不到数据,则去选择匹配零库存的盘点详情
                    if (invCountDetail == null || !invCountDetail.Any())
                    {
                        // The fallback is used both when the search returns null and when it
                        // returns an empty list.
                        invCountDetail = MatchZeroInvCountDetails(invCountId, type, loc, scanInfo, invCountTaskId);
                    }
                }
                // Lot attributes on each chosen line are overwritten from the scan when this
                // switch is on. This happens before the rule checks, so the changed values are
                // what later steps see.
                if (isUpdateCountDetailLotByImportLot)
                {
                    //2020-05-12 根据传入的扫描明细更新盘点详情批次属性
                    foreach (Model.Models.inv_count_detail data in invCountDetail)
                    {
                        FillInvCountDetailLotAttribute(data, scanInfo);
                    }
                }

                //执行盘点
                var invCountRule = invCountRuleDbSet.GetByID(invCount.INVCOUNT_RULE_ID);
                // The rule comes from the count header's INVCOUNT_RULE_ID; a count whose rule row
                // is gone stops here.
                if (invCountRule == null) { throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("InvInfoService_000673")); }
                //库位没有明细 盘点数量必须为零 否则零库存盘点时盘点数量必须为零
                Model.Models.inv_count_detail insert = null;
                // With no matching lines, a new line is allowed only if one of the two overage
                // flags is "Y" and the pack level is neither whole case nor whole LPN. Every other
                // case fails with the same message.
                if (invCountDetail.Count <= 0)
                {
                    //如果计数器中传入的是箱数则不允许允许零库存的添加功能
                    if (invCountRule.IS_WITHOUT_OVERAGE == "Y" ||
                        invCountRule.IS_WITHOUT_OVERAGE_NO_INV == "Y")
                    {
                        if (invCountRule.INV_COUNT_PACK_LEVEL != DTO.Enum.InvCountPackLevel.WholeCase && invCountRule.INV_COUNT_PACK_LEVEL != DTO.Enum.InvCountPackLevel.WholeLpn)
                        {
                            // The new line is built from the count, location and scan, and gets
                            // the task id when one was given.
                            insert = GetWithoutOvergeDetailData(invCount, type, loc, scanInfo, lineId);
                            if (!string.IsNullOrEmpty(invCountTaskId))
                            {
                                insert.INVCOUNT_TASK_ID = invCountTaskId;
                            }
                            if (nowSaveDetails != null && nowSaveDetails.Any())
                            {
                                // Worked example: if nowSaveDetails holds LINE_IDs 1, 2 and 3 and
                                // the new line came back as 2, it becomes 4. A proposed id of 5
                                // would be kept, because no held line uses it.
                                var maxLineId = nowSaveDetails.Max(m => m.LINE_ID);
                                //计算一个不在现有nowSaveDetails特定数据的LINE_ID
                                //只在销库通过货箱进行盘点且有多个商品时会进入这个条件
                                insert.LINE_ID = nowSaveDetails.Any(a => a.LINE_ID == insert.LINE_ID) ? ++maxLineId : insert.LINE_ID;
                            }
                            // The inserted line is saved first and then added to the in-memory
                            // list, so allocation, stamping and status updates below treat it like
                            // any found line.
                            CreateInvCountDetail(new List<Model.Models.inv_count_detail>() { insert });
                            invCountDetail.Add(insert);
                        }
                        else
                        {
                            throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("InvInfoService_000674"));
                        }
                    }
                    else
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("InvInfoService_000674"));
                    }
                }

                // When the rule is neither single-count nor add-up and duplicates are not allowed,
                // at least one chosen line must have a status other than 30 or 50. If none does,
                // the scan is refused.
                if (invCountRule.IS_SINGLE_COUNT == "N" && invCountRule.IS_ADDUP_COUNT_QTY == "N" && (!IsAllowInvCountDuplcate))
                {
                    if (!invCountDetail.Where(W => !new int[] { 30, 50 }.Contains(W.INVCOUNT_STATUS_SC)).Any())
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("InvInfoService_000675"));
                    }
                }
                try
                {
                    // If the SKU check fails, a line inserted by this call is deleted again. The
                    // error is then rethrown with the same message, so an empty result never
                    // leaves an orphan line behind.
                    CheckSkuValidInRule(cacheInfo, invCountRule, invCountDetail);
                }
                catch (Quantum.FrameWorkCore.ExceptionEx.BusinessException msg)
                {
                    if (insert != null)
                    {
                        invCountDetailDbSet.Delete(insert);
                    }
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(msg.Message);
                }
                var skuPackService = pubunity.Resolve<Service.IService.ISkuPackService>();
                // Only rules with IS_UPDATE_INVENTORY "Y" re-read live stock; otherwise each line
                // keeps the quantities it was loaded with.
                if (invCountRule.IS_UPDATE_INVENTORY == "Y")//对盘盈 实时同步 根据盘点单价 相应 更新 货箱 和数量
                {
                    // Field ids the rule does not track for this detail type are appended to the
                    // requested field list passed to the stock summary lookup.
                    var nonIncludeInvFields = ExcludeInvFields(pubunity, invCount.INVCOUNT_RULE_ID, type);
                    var searchSummaryQtyExec = pubunity.Resolve<Service.Common.Repository.DynamicInvRepository>();

                    foreach (Model.Models.inv_count_detail d in invCountDetail)
                    {
                        // The line inserted by this call is skipped here, so only lines that were
                        // already stored get their stock re-read.
                        if (insert == null || insert != d)
                        {
                            var invFields = new List<string> { "INV_QTY", "AVAILABLE_QTY", "SKU_NAME" };//此属性本身就是AbstractDTO字段,所以"SKU_NAME"会一定会取得到,然后在UI界面上同样显示
                            if (nonIncludeInvFields.Any())
                            {
                                invFields.AddRange(nonIncludeInvFields);
                            }
                            //这里需要从库存表重新参照一遍 两个本身实时变化的数量字段
                            var inv = searchSummaryQtyExec.SearchSummaryQty(d, invFields.ToArray());
                            d.INV_QTY = inv.INV_QTY;
                            d.AVAILABLE_QTY = inv.AVAILABLE_QTY;
                            var packId = d.PACK_ID;
                            // A line with no PACK_ID falls back to the SKU master's pack from the
                            // cache.
                            if (string.IsNullOrEmpty(packId)) { packId = cacheInfo.GetSku(d.SKU_OWNER_ID, d.SKU_ID).PACK_ID; }
                            skuPackService.Init(packId);
                            // With no case pack, the case size becomes 0.
                            d.CASE_LEVEL_QTY = skuPackService.CasePack?.PACK_QTY??0;
                            // Case figures are whole cases, truncated. Example: INV_QTY 25 with a
                            // case of 12 gives 25/12 = 2.08, stored as 2.
                            d.INV_CASE_QTY = (decimal)Math.Truncate((Common.CommonMethod.GetDecDivide(d.INV_QTY, d.CASE_LEVEL_QTY)));
                            d.COUNT_CASE_QTY = (decimal)Math.Truncate((Common.CommonMethod.GetDecDivide(d.COUNT_QTY, d.CASE_LEVEL_QTY)));
                            d.ADJ_CASE_QTY = (decimal)Math.Truncate((Common.CommonMethod.GetDecDivide(d.DIFF_QTY, d.CASE_LEVEL_QTY)));
                        }
                    }
                }

                // A null diffQty is passed on as 0; the counted qty is spread over the chosen
                // lines by the allocation routine.
                InvCountAllocationQty(Convert.ToDecimal(qty), invCountDetail, invCountRule, diffQty.GetValueOrDefault()); //盘点数量的分配(按主件量分配)


                foreach (Model.Models.inv_count_detail m in invCountDetail)
                {
                    // UDFs are copied only when a scan object with UDF data exists. Detail fields
                    // take the IC_D prefix and header fields the IC_ prefix, and REMARK is
                    // excluded from the header copy.
                    if (scanInfo?.Udf != null)
                    {
                        DTO.AutoMapper.Extend(m, scanInfo.Udf, "IC_D");//盘点单详情UDF
                        DTO.AutoMapper.Extend(m, scanInfo.Udf, "IC_", false, null, new string[] { "REMARK" });//盘点单UDF
                    }
                    // Each line gets the status mapped to Complete in the process-status table
                    // returned by the earlier validation.
                    m.INVCOUNT_STATUS_SC = (int)schmeProcessStatus[DTO.Enum.ProcessStatus.Complete];//此处未保存到数据库 此处实体为缓存
                    AutoFillModelData(m, true);
                    // The first counter and the first assigner are kept; the current user and time
                    // fill these fields only when they are still empty.
                    if (string.IsNullOrEmpty(m.COUNTED_BY))
                    {
                        m.COUNTED_BY = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser().UserID;
                        m.COUNTED_DATE = DateTime.Now;
                    }
                    if (string.IsNullOrEmpty(m.ASSIGN_BY))
                    {
                        m.ASSIGN_BY = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser().UserID;
                        m.ASSIGN_DATE = DateTime.Now;
                    }

                    // Lines whose case size was already set, such as those refreshed above, keep
                    // it; only a zero case size is looked up again.
                    if (m.CASE_LEVEL_QTY == 0)
                    {
                        var packId = m.PACK_ID;
                        if (string.IsNullOrEmpty(packId)) { packId = cacheInfo.GetSku(m.SKU_OWNER_ID, m.SKU_ID).PACK_ID; }
                        skuPackService.Init(packId);
                        m.CASE_LEVEL_QTY = skuPackService.CasePack?.PACK_QTY??0;
                    }
                    // INV_CASE_QTY is filled only when still zero. Count and adjustment cases are
                    // always recomputed from COUNT_QTY and DIFF_QTY as they stand after
                    // allocation.
                    if (m.INV_CASE_QTY == 0) { m.INV_CASE_QTY = (decimal)Math.Truncate((Common.CommonMethod.GetDecDivide(m.INV_QTY, m.CASE_LEVEL_QTY))); }
                    m.COUNT_CASE_QTY = (decimal)Math.Truncate((Common.CommonMethod.GetDecDivide(m.COUNT_QTY, m.CASE_LEVEL_QTY)));
                    m.ADJ_CASE_QTY = (decimal)Math.Truncate((Common.CommonMethod.GetDecDivide(m.DIFF_QTY, m.CASE_LEVEL_QTY)));

                    // B_UDF1 is taken from the cached SKU barcode only when empty, and stays null
                    // when the cache has no barcode.
                    if (string.IsNullOrEmpty(m.B_UDF1))
                    {
                        var owner_code = m.SKU_OWNER_ID;
                        var skuBarcodeData = cacheInfo.GetSkuBarcode(owner_code, m.SKU_ID);
                        m.B_UDF1 = skuBarcodeData?.B_UDF1;
                    }
                }

                //判断盘点详情是否盘点中以及盘点是否结束
                UpdateInvCountStatus(invCountId, type, schmeProcessStatus, invCountDetail.ToList());
                //查找明细响应解冻数据
                var holdInvCountDetailIds = invCountDetail.Where(n => n.IS_WITHOUT_OVERAGE == "N").Select(n => n.LINE_ID).ToList();
                // Holds are released only for lines flagged IS_WITHOUT_OVERAGE "N", and the
                // release call is skipped when no such line exists.
                if (holdInvCountDetailIds.Count > 0)
                {
                    UnHolodInvs(DTO.Enum.InvCountStatus.Counted, invHoldService, invCountRule, invCount, holdInvCountDetailIds);
                }

                // Adding the processed lines lets a later call in the same batch see their
                // LINE_IDs when it numbers a newly inserted line.
                if (nowSaveDetails != null)
                {
                    nowSaveDetails.AddRange(invCountDetail);
                }
            }
            catch (Exception ex)
            {
                // Any exception, business or not, becomes one failed result carrying the count id
                // and message. Callers must treat an empty list as success and any entry as
                // failure.
                results.Add(new DTO.Other.SyncResult
                {
                    DATA_ID = invCountId,
                    IS_OK = "N",
                    ERROR_MSG = ex.Message
                });
            }
            return results;
        }

        /// <summary>
        /// The count's lines of the detail type at the location (and of the count task, when given)
        /// that match the scan: SKU, LPN, case, lot, external lot and SKU property where the scan
        /// gives them.
        /// </summary>
        private List<Model.Models.inv_count_detail> SearchInvCountDetails(string invCountId, string type, string loc, DTO.Other.InvCountScanPara scanInfo,
            Quantum.FrameWorkCore.EFEx.CrudRepository<Model.Models.inv_count_detail> invCountDetailDbSet, Model.Models.inv_count invCount, string invCountTaskId)
        {
            // Each scan field is read into a local, and the query compares against those locals;
            // an empty location or task id also acts as no filter.
            string skuId = scanInfo.skuid, lpnId = scanInfo.lpnId, caseId = scanInfo.caseid, lot = scanInfo.lot, externalLot = scanInfo.externallot, skuProperty = scanInfo.skuproperty;
            return invCountDetailDbSet.GetByQuery(d => d.INVCOUNT_ID == invCountId && d.INVCOUNT_DETAIL_TYPE == type
                && (string.IsNullOrEmpty(loc) || d.LOC == loc)
                && (string.IsNullOrEmpty(invCountTaskId) || d.INVCOUNT_TASK_ID == invCountTaskId)
                && (string.IsNullOrEmpty(skuId) || d.SKU_ID == skuId)
                && (string.IsNullOrEmpty(lpnId) || d.LPN_ID == lpnId)
                && (string.IsNullOrEmpty(caseId) || d.CASE_ID == caseId)
                && (string.IsNullOrEmpty(lot) || d.LOT == lot)
                && (string.IsNullOrEmpty(externalLot) || d.EXTERNAL_LOT == externalLot)
                && (string.IsNullOrEmpty(skuProperty) || d.SKU_PROPERTY == skuProperty));
        }

        /// <summary>
        /// The zero-stock lines of the count at the location (INV_QTY 0, of the count task when
        /// given): what a scan matches when no stocked line does.
        /// </summary>
        private List<Model.Models.inv_count_detail> MatchZeroInvCountDetails(string invCountId, string type, string loc, DTO.Other.InvCountScanPara scanInfo, string invCountTaskId)
        {
            // Location and a zero INV_QTY are required and the task id narrows when given; scan
            // fields take no part in the match.
            return _repo.GetByQuery<Model.Models.inv_count_detail>(d => d.INVCOUNT_ID == invCountId && d.INVCOUNT_DETAIL_TYPE == type
                && d.LOC == loc && d.INV_QTY == 0
                && (string.IsNullOrEmpty(invCountTaskId) || d.INVCOUNT_TASK_ID == invCountTaskId));
        }

        /// <summary>
        /// The count rule's fields that a count of this detail type does not track
        /// (IS_FST_COUNT_TRACKING / IS_REC_COUNT_TRACKING not "Y"); the stock lookup leaves them out.
        /// </summary>
        private List<string> ExcludeInvFields(IWmsWorkContext unity, string invCountRuleId, string type)
        {
            // A REC detail type reads the REC tracking flag and any other type reads the FST flag.
            // Any value but "Y", null included, puts the rule field's FIELD_ID in the result.
            // Example: a field with FST "Y" and REC "N" is returned only for REC counts.
            return unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>().GetByQuery<Model.Models.inv_count_rule_detail>(r => r.INVCOUNT_RULE_ID == invCountRuleId)
                .Where(r => (type == DTO.Enum.InvCountType.REC ? r.IS_REC_COUNT_TRACKING : r.IS_FST_COUNT_TRACKING) != "Y")
                .Select(r => r.FIELD_ID).ToList();
        }
    }
}
