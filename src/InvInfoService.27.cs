/*
 * Imports inventory adjustment detail lines into an existing adjustment order and closes
 * adjustment orders in batches. SaveInportInvAdjDetail checks the order header, then runs the
 * imported rows through three passes. The first pass checks required fields, the second matches
 * each row to inventory from GetInventories and checks it, and the third builds numbered detail
 * rows that are bulk-inserted before the header totals are updated. A row that fails any pass is
 * returned as an error instead of stopping the import. InportInvAdjDetail adds one mapped line.
 * BatchClosedInvAdj checks each order with CheckOrderStatus and then calls ClosedInvAdj, which
 * commits once per order.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.Framework.Core.StandardLib.WebUI.AttributeTool;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Sort;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Other;
using System.Transactions;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.QueryEX;
using SCM.WMS7.Common;
using SCM.WMS7.Service.OperationLog;
using Quantum.FrameWorkCore.Condition;
using Quantum.FrameWorkCore.CommonCore.File;
using SCM.WMS7.Service.Common.Email;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {

        /// <summary>
        /// Requires exactly one distinct LOT_ATTR01 among the matched inventory, so an empty list
        /// throws as well. If the order already has detail lines, the first existing line's
        /// LOT_ATTR01 must equal that value, which keeps every import into one order on a single
        /// lot attribute.
        /// </summary>
        private void CheckInvAdjDetail(IWmsWorkContext unity, List<string> lotAttr01s, string adjId)
        {
            if (lotAttr01s.Count != 1)
            {
                throw new Exception(C.R("InvInfoService_000436"));
            }

            var existsInvAdj = _inv_adj_detailRepository.GetByQuery(n => n.ADJ_ID == adjId, true);
            if (existsInvAdj.Any() && existsInvAdj.First().LOT_ATTR01 != lotAttr01s.First())
            {
                throw new Exception(C.R("InvInfoService_000436"));
            }
        }
        /// <summary>
        /// 保存导入的库存调整单明细
        /// </summary>
        public List<object> SaveInportInvAdjDetail(string id, string operation, List<object> objectList)
        {
            // A blank order id is rejected before any container resolution or database access.
            if (string.IsNullOrEmpty(id)) { throw new BusinessException(C.R("ADJ_ID") + C.R("VAS_000357")); }
            var unity = UnityTool.GetUnityContainer();
            var repo = unity.Resolve<CrudRepositoryBase>();
            var cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            var uowOrder = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var po_entity = repo.GetByID<inv_adj>(id);
            // Imports are only allowed into orders still in New status that have not been reviewed
            // (IS_REVIEWED "Y").
            if (po_entity.ADJ_STATUS_SC != CommonStatus.New)
            {
                throw new BusinessException(id + C.R("InboundInfoService_000048"));
            }
            if (po_entity.IS_REVIEWED == "Y")
            {
                throw new Exception(C.R("InvInfoService_000437"));
            }
            var errorMsgList = new List<object>();
            var importData = new List<InvAdjDetailImportDTO>();
            objectList.ForEach(n => importData.Add((n as InvAdjDetailImportDTO).ToConvertValue<InvAdjDetailImportDTO>()));
            var validData = new List<InvAdjDetailImportDTO>();

            // First pass, structural checks only. A failing row is added to errorMsgList as a
            // [row, message] pair and dropped, and the remaining rows still go on. Empty LPN_ID
            // and CASE_ID default to "N/A", while the backslash spelling "N\A" is rejected.
            foreach (var item in importData)
            {
                try
                {
                    if (string.IsNullOrEmpty(item.LOC))
                    {
                        throw new Exception(C.R("InvInfoService_000438"));
                    }
                    if (string.IsNullOrEmpty(item.LPN_ID))
                    {
                        item.LPN_ID = "N/A";
                    }
                    else if (item.LPN_ID == "N\\A")
                    {
                        throw new Exception(C.R("InvInfoService_000439"));
                    }
                    if (string.IsNullOrEmpty(item.CASE_ID))
                    {
                        item.CASE_ID = "N/A";
                    }
                    else if (item.CASE_ID == "N\\A")
                    {
                        throw new Exception(C.R("InvInfoService_000440"));
                    }
                    validData.Add(item);
                }
                catch (Exception ex)
                {
                    errorMsgList.Add(new List<object> { item, ex.Message });
                }
            }


            // 预载Sku信息
            string[] preLoadSkus = validData.Select(n => n.SKU_ID).Distinct().ToArray();
            // Blank SKU_OWNER_ID falls back to OWNER_ID. The same owner id preloads the SKU cache
            // here and is used for every GetSku lookup in the second pass.
            var preLoadOwnerId = string.IsNullOrWhiteSpace(po_entity.SKU_OWNER_ID) ? po_entity.OWNER_ID : po_entity.SKU_OWNER_ID;
            cacheOwnerInfo.AddSkus(preLoadOwnerId, preLoadSkus);

            var dbInvs = GetInventories(validData, repo);

            // When this switch is on, a LOT_ATTR01 conflict throws out of the whole method, so no
            // row is saved, unlike the per-row errors below.
            if (CacheSysSetting.IsSettingSwitchOn(unity, "SYS-Garbetro-10009"))
            {
                var lotAttr01 = dbInvs.Select(n => n.LOT_ATTR01).Distinct().ToList();
                CheckInvAdjDetail(unity, lotAttr01, id);
            }

            // lifeSetting is a comma-separated list of life-cycle entries for the order's owner.
            // convertValue maps life-cycle codes (keys) to display values, and the display value
            // is what the message shows.
            var lifeSetting = CacheSysSetting.GetSettingValue(unity, "SYS-10109", po_entity.OWNER_ID);
            var convertValue = ConvertValueRegister.ResolveConvertValue<SCM.Contract.ConvertValue.Configration.IPrivateSysCodeConvert>()
                .GetConvertDictionary("LifeCycleType");

            var checkValidData = new List<InvAdjDetailImportDTO>();

            // Second pass. Owner mismatch, SKU mismatch and blocked life-cycle messages all
            // accumulate in userInfo, so one row can report several problems in a single
            // BusinessException.
            foreach (var item in validData)
            {
                var userInfo = string.Empty;
                // A row matches inventory only when LOC, LOT, LPN_ID and CASE_ID are all equal.
                var dataFromDbInv = dbInvs.FirstOrDefault(q => q.LOC == item.LOC && q.LOT == item.LOT && q.LPN_ID == item.LPN_ID && q.CASE_ID == item.CASE_ID);
                try
                {
                    if (dataFromDbInv == null)
                    {
                        throw new BusinessException(C.R("InvInfoService_000425"));
                    }
                    if (dataFromDbInv.OWNER_ID != item.OWNER_ID)
                    {
                        userInfo += $"{C.R("InvInfoService_000441")},{dataFromDbInv.OWNER_ID};";
                    }
                    if (dataFromDbInv.SKU_ID != item.SKU_ID)
                    {
                        userInfo += $"{C.R("InvInfoService_000442")},{dataFromDbInv.SKU_ID};";
                    }

                    var sku = cacheOwnerInfo.GetSku(preLoadOwnerId, item.SKU_ID);
                    if (sku != null && !string.IsNullOrWhiteSpace(sku.LIEF_CYCLE) && !string.IsNullOrWhiteSpace(lifeSetting))
                    {
                        var lifeCycles = lifeSetting.Split(',');
                        foreach (var liefCycle in lifeCycles)
                        {
                            // A listed entry counts only if it is itself a dictionary key. It
                            // blocks the SKU when it equals the SKU's life cycle, or when the key
                            // of the first entry whose value equals it does.
                            var conKeyValue = convertValue.FirstOrDefault(x => x.Value == liefCycle);
                            if (convertValue.ContainsKey(liefCycle))
                            {
                                if (liefCycle == sku.LIEF_CYCLE || conKeyValue.Key == sku.LIEF_CYCLE)
                                {
                                    string lifeSettingName = convertValue.ContainsKey(sku.LIEF_CYCLE) ? convertValue[sku.LIEF_CYCLE] : sku.LIEF_CYCLE;
                                    userInfo += string.Format(C.R("InvInfoService_000443"), item.SKU_ID, lifeSettingName);
                                }
                            }
                        }
                    }
                    if (!string.IsNullOrEmpty(userInfo))
                    {
                        throw new BusinessException(userInfo);
                    }
                    var availableQty = dataFromDbInv.AVAILABLE_QTY.Value;
                    var invQty = dataFromDbInv.INV_QTY;
                    // Quantities are derived from each other against INV_QTY, and DIFF_QTY wins
                    // when both are given. With INV_QTY 10 and DIFF_QTY -3, ADJ_QTY becomes 7 and
                    // DIFF_QTY is recomputed as -3. With INV_QTY 10 and only ADJ_QTY 12, DIFF_QTY
                    // becomes 2. When both are zero, ADJ_QTY is set to the available quantity and
                    // DIFF_QTY stays 0.
                    if (item.DIFF_QTY != decimal.Zero)
                    {
                        item.ADJ_QTY = invQty + item.DIFF_QTY;
                    }
                    if (item.ADJ_QTY != decimal.Zero)
                    {
                        item.DIFF_QTY = item.ADJ_QTY - invQty;
                    }
                    if (item.DIFF_QTY == decimal.Zero && item.ADJ_QTY == decimal.Zero)
                    {
                        item.ADJ_QTY = availableQty;
                    }
                    // A negative target quantity is rejected. ADJ_QTY 0 is allowed, for example
                    // INV_QTY 10 with DIFF_QTY -10.
                    if (item.ADJ_QTY < decimal.Zero)
                    {
                        throw new BusinessException(C.R("InvInfoService_000433"));
                    }

                    // A decrease may not exceed the available quantity. With 4 available, DIFF_QTY
                    // -5 fails and the message shows 4, while -4 passes.
                    if (item.DIFF_QTY < decimal.Zero && Math.Abs(item.DIFF_QTY.GetValueOrDefault()) > availableQty)
                    {
                        throw new BusinessException(string.Format(C.R("InvInfoService_000434"), availableQty));
                    }
                    checkValidData.Add(item);
                }
                catch (Exception ex)
                {
                    errorMsgList.Add(new List<object> { item, ex.Message });
                }
            }
            decimal? totalAdjQty = 0;
            var adjDetails = new List<inv_adj_detail>();
            var maxLineId = repo.GetQueryableByQuery<inv_adj_detail>(q => q.ADJ_ID == id).Any() ? repo.GetQueryableByQuery<inv_adj_detail>(q => q.ADJ_ID == id).Max(n => n.LINE_ID) : decimal.Zero;

            foreach (var adjDTO in checkValidData)
            {
                try
                {
                    // First is used because every row that reached checkValidData found this same
                    // four-field match in the second pass.
                    var di = dbInvs.First(q => q.LOC == adjDTO.LOC && q.LOT == adjDTO.LOT && q.LPN_ID == adjDTO.LPN_ID && q.CASE_ID == adjDTO.CASE_ID);
                    var iad = new inv_adj_detail();
                    // The explicit assignments after the two Extend calls fix the order id, line
                    // number, status and inventory quantities regardless of what Extend copied.
                    iad.Extend(di);
                    iad.Extend(adjDTO);
                    iad.ADJ_ID = id;
                    iad.LINE_ID = ++maxLineId;
                    iad.ADJ_STATUS_SC = CommonStatus.New;
                    iad.INV_QTY = di.INV_QTY;
                    iad.AVAELABEL_QTY = di.AVAILABLE_QTY;
                    // The header totals move by the net sum of DIFF_QTY over the inserted lines,
                    // not by the sum of ADJ_QTY.
                    totalAdjQty += iad.DIFF_QTY;
                    iad.ClearInDtoUserInfo();
                    this.AutoFillModelData(iad, true);
                    adjDetails.Add(iad);
                }
                catch (Exception ex)
                {
                    errorMsgList.Add(new List<object> { adjDTO, ex.Message });
                }
            }
            // When no row survives, nothing is written or logged, and only the error list is
            // returned.
            if (adjDetails.Any())
            {
                repo.BatchInsert(adjDetails.ToArray());
                // The inserted lines are committed before the distinct-SKU count is queried, so
                // the count includes them. The second commit then saves the header changes and the
                // log entry.
                uowOrder.Commit();
                //更新调整总额
                po_entity.TOTAL_ADJ_QTY += totalAdjQty;
                po_entity.VARIANCE_SUM += totalAdjQty;
                po_entity.TOTAL_SKU_CLASS_COUNT = repo
                    .GetQueryableByQuery<inv_adj_detail>(n => n.ADJ_ID == po_entity.ADJ_ID)
                    .Select(a => a.SKU_ID).Distinct().Count();
                this.AutoFillModelData(po_entity, true);
                operationLog.Log(new OperationInfo
                {
                    BussnessId = id,
                    Operation = Operation.ImportDetail,
                    OperationModule = OperationModule.ADJUSTMENT,
                    Status = OperationStatus.Success
                });
                uowOrder.Commit();
            }
            // Each entry is a two-element list holding the rejected row and its message. An empty
            // list means every row was inserted.
            return errorMsgList;
        }

        /// <summary>
        /// The four independent Contains filters can return inventory whose LOC/LOT/LPN/CASE
        /// combination appears in no row. The per-row four-field match keeps only true matches.
        /// Rows without a match add nothing, and duplicate rows add the same record twice.
        /// </summary>
        private List<vinventory> GetInventories(List<InvAdjDetailImportDTO> validData, CrudRepositoryBase repo)
        {
            var invs = new List<vinventory>();
            var locs = validData.Select(n => n.LOC).Distinct().ToList();
            var lpnIds = validData.Select(n => n.LPN_ID).Distinct().ToList();
            var lots = validData.Select(n => n.LOT).Distinct().ToList();
            var caseIds = validData.Select(n => n.CASE_ID).Distinct().ToList();
            var dbInvs = repo.GetByQuery<vinventory>(n => locs.Contains(n.LOC) && lots.Contains(n.LOT) && lpnIds.Contains(n.LPN_ID) && caseIds.Contains(n.CASE_ID), true);
            foreach (var item in validData)
            {
                var dbInv = dbInvs.FirstOrDefault(n => n.LOC == item.LOC && n.LOT == item.LOT && n.CASE_ID == item.CASE_ID && n.LPN_ID == item.LPN_ID);
                if (dbInv != null)
                {
                    invs.Add(dbInv);
                }
            }
            return invs;
        }
        /// <summary>
        /// Adds a single mapped line, saved and logged in one commit. ADJ_QTY is INV_QTY plus
        /// DIFF_QTY, so INV_QTY 10 with DIFF_QTY -2 stores 8.
        /// </summary>
        public void InportInvAdjDetail(string adjId, InventoryAdjQueryDTO invDTO)
        {
            inv_adj_detail m = new inv_adj_detail();
            WmsAutoMapper.Mapper.Map(invDTO, m);
            m.ADJ_ID = adjId;
            decimal minLine = 0;
            var lineIds = _inv_adj_detailRepository.GetByQuery(q => q.ADJ_ID == (adjId), true);
            if (lineIds.Count > 0)
            {
                decimal maxValue = lineIds.Max(a => a.LINE_ID);
                minLine = (Convert.ToInt16(maxValue.ToString()) + 1);
            }
            if (minLine == 0)
            {
                minLine = 1;
            }
            m.LINE_ID = minLine;
            m.ADJ_STATUS_SC = CommonStatus.New;
            m.ADJ_QTY = invDTO.INV_QTY + m.DIFF_QTY;
            this.AutoFillModelData(m, true);
            _inv_adj_detailRepository.Insert(m);
            operationLog.Log(new OperationInfo
            {
                BussnessId = adjId,
                Operation = Operation.ImportDetail,
                OperationModule = OperationModule.ADJUSTMENT,
                Status = OperationStatus.Success
            });
            _punitOfWork.Commit();
        }

        /// <summary>
        /// All requested orders are loaded in one query. Each id gets its own SyncResult with IS_OK
        /// "Y" or "N" and the error message. Because ClosedInvAdj commits per order, orders closed
        /// before a failure stay closed.
        /// </summary>
        public List<SyncResult> BatchClosedInvAdj(List<string> adjIds)
        {
            var results = new List<SyncResult>();
            var adjs = _repo.GetByQuery<inv_adj>(p => adjIds.Contains(p.ADJ_ID), true);
            foreach (var id in adjIds)
            {
                try
                {
                    var adj = adjs.FirstOrDefault(p => p.ADJ_ID == id);
                    // An id with no loaded order fails here and is reported as an "N" result
                    // without stopping the loop.
                    adj.CheckExists(Tips.BUSINESS_INVALID_ORDER_INFO);
                    // No allowed statuses are passed, so only an already Closed order is refused.
                    // Any other status may be closed.
                    CheckOrderStatus(adj.ADJ_STATUS_SC, SysCodeSetting.INV_ADJ_STATUS, adj.ADJ_ID);
                    ClosedInvAdj(id);
                    results.Add(new SyncResult { IS_OK = "Y", DATA_ID = id });
                }
                catch (Exception e)
                {
                    results.Add(new SyncResult { IS_OK = "N", DATA_ID = id, ERROR_MSG = e.Message });
                }
            }
            return results;
        }

        /// <summary>
        /// 关闭库存调整单: the adjustment and its lines go to Closed and the close is logged, saved
        /// at once (BatchClosedInvAdj has checked that the order exists and may be closed).
        /// </summary>
        private void ClosedInvAdj(string adjId)
        {
            // The order is reloaded by id here rather than reusing the entity that
            // BatchClosedInvAdj loaded.
            var adj = _repo.GetByID<inv_adj>(adjId);
            adj.ADJ_STATUS_SC = CommonStatus.Closed;
            this.AutoFillModelData(adj, true);
            _repo.Update(adj);
            // Every line of the order is set to Closed, whatever its current status.
            foreach (var line in _inv_adj_detailRepository.GetByQuery(q => q.ADJ_ID == adjId))
            {
                line.ADJ_STATUS_SC = CommonStatus.Closed;
                this.AutoFillModelData(line, true);
                _inv_adj_detailRepository.Update(line);
            }
            operationLog.Log(new OperationInfo
            {
                BussnessId = adjId,
                Operation = Operation.Close,
                OperationModule = OperationModule.ADJUSTMENT,
                Status = OperationStatus.Success
            });
            _punitOfWork.Commit();
        }

        /// <summary>
        /// A Closed status is always rejected, with the order id in the message. When allowed
        /// statuses are passed, the current status must be one of them. The error then lists their
        /// display names, resolved through the INV_ADJ_STATUS system codes.
        /// </summary>
        private void CheckOrderStatus(int currentStatus, string sysCodeSettingStatus, string orderId = "", params int[] status)
        {
            if (currentStatus.Equals(CommonStatus.Closed))
            {
                throw new BusinessException(string.Format("{0}," + C.R("VAS_000266"), orderId));
            }
            if (status.Length > 0 && !status.Contains(currentStatus))
            {
                var sys = new SysCodeSetting(SysCodeSetting.INV_ADJ_STATUS);
                throw new BusinessException(string.Format(C.R("VAS_000013"), string.Join(",", status.Select(n => sys.GetDetailName(n.ToString())))));
            }
        }
    }
}
