/*
 * Holds and releases inventory tied to stock counts, and saves inventory snapshot rows.
 * ExecuteUnHold wraps SaveExecuteUnHold and turns any exception into one failed SyncResult. The
 * count helpers read a count rule's IS_INV_HOLD and UNHOLD_TIME together with the count's step and
 * status. From these they decide whether to cancel holds keyed by the count id and optional line
 * ids. HoldInvs creates holds by matching count detail lines to inventory rows on a key built from
 * the fields that GetRecordFields supplies. SaveInventoryHistory enriches and inserts each
 * snapshot item, calls Commit once after the loop, and returns only the items that failed.
 */
using Dapper;
using FluentFTP;
using Microsoft.EntityFrameworkCore;
using MySql.Data.MySqlClient;
using Nest;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Logger;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.Utility.Exceptions;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Cloud;
using SCM.Contract.Cloud.Edit;
using SCM.Contract.Cloud.Query;
using SCM.Contract.Common;
using SCM.Contract.Common.Edit;
using SCM.Contract.Configration;
using SCM.Contract.Configration.Query;
using SCM.Contract.Log;
using SCM.Contract.Log.Edit;
using SCM.Contract.Message;
using SCM.Contract.Message.Edit;
using SCM.Contract.Message.Query;
using SCM.Contract.Mobile;
using SCM.Contract.RoleManage.Query;
using SCM.Contract.Scheduling.Edit;
using SCM.Contract.Scheduling.Query;
using SCM.Contract.Semantic;
using SCM.Contract.TMS7.Edit;
using SCM.Contract.TMS7.Query;
using SCM.Contract.WebApi;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.CachingData;
using SCM.Contract.WebWork.Edit;
using SCM.Contract.WebWork.Trigger;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.Edit;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.Query;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.All;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.ComplexQuery;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Extend;
using SCM.WMS7.DTO.Import;
using SCM.WMS7.DTO.Json;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Trigger;
using SCM.WMS7.Model.Entities;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.DownStreamService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.TMS;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Xml.Serialization;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 订单接口服务
    /// </summary>
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {

        public List<SyncResult> ExecuteUnHold(List<InvHoldEditDTO> invHoldList, bool isOms = true)
        {
            // Starts empty so callers always get a list, either the per-row results from the save
            // or a single error entry.
            var result = new List<SyncResult>();
            try
            {
                var saveResult = SaveExecuteUnHold(invHoldList, isOms);
                result.AddRange(saveResult);
            }
            catch (Exception ex)
            {
                // Any exception from the whole batch collapses into one entry with blank ids and
                // IS_OK "N", so per-row results from a partial run are lost.
                result.Add(new SyncResult
                {
                    WH_ID = "",
                    DATA_ID = "",
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("InvInfoService_000531") + ":" + ex.Message
                });
            }
            return result;
        }

        private bool IsHoldInv(inv_count_rule invCountRuleModel)
        {
            // Only the exact string "Y" counts as holding; null, empty or lowercase values mean no
            // hold.
            return invCountRuleModel.IS_INV_HOLD == "Y";
        }




        private List<inv_hold> GetInvHoldsByAdjDetail(List<inv_adj_detail> details, inv_count invCount)
        {
            // A null count or an empty detail list short-circuits to an empty list without
            // querying the repository.
            if (invCount == null)
            {
                return new List<inv_hold>();
            }
            if (details == null || !details.Any())
            {
                return new List<inv_hold>();
            }
            // Only holds still awaiting release (WaitRelease or PendingRelease) are returned, so
            // holds that are already released are ignored.
            var statuss = new List<int>() { InvHoldStatus.WaitRelease.Ordinal(), InvHoldStatus.PendingRelease.Ordinal() };
            var lambdaStr = new DefaultLambdaExpression<inv_hold>(n => n.EXTERNAL_ORDER_ID == invCount.INVCOUNT_ID && statuss.Contains(n.HOLD_STATUS_SC));
            lambdaStr.Append("OWNER_ID", invCount.OWNER_ID);
            // SKU, LOT, LOC, LPN_ID and CASE_ID are each filtered against the distinct values
            // gathered across all details, field by field. A match is therefore not tied to any
            // single detail line's combination of values.
            lambdaStr.Contains("SKU_ID", details.Select(p => p.SKU_ID).Distinct().ToArray());
            lambdaStr.Contains("LOT", details.Select(p => p.LOT).Distinct().ToArray());
            lambdaStr.Contains("LOC", details.Select(p => p.LOC).Distinct().ToArray());
            lambdaStr.Contains("LPN_ID", details.Select(p => p.LPN_ID).Distinct().ToArray());
            lambdaStr.Contains("CASE_ID", details.Select(p => p.CASE_ID).Distinct().ToArray());
            return _repo.GetQueryableByQuery(lambdaStr.GetExpression()).ToList();
        }

        private void UnHolodInvs(int step, InvHoldService invHoldService, inv_count_rule invCountRuleModel, inv_count invCount, List<decimal> detailLines = null)
        {
            // Nothing happens unless the rule holds stock. The call must then be at the Confirmed
            // or Closed step, or carry specific detail lines.
            if (invCountRuleModel.IS_INV_HOLD == "Y")
            {
                if (step.IsIn(new[] { InvCountStatus.Confirmed, InvCountStatus.Closed }) || (detailLines != null && detailLines.Count > 0))
                {
                    // UNHOLD_TIME is compared here with the Transfer ordinal as a string, but
                    // below with enum names. Transfer-timed rules are handed off entirely to
                    // UnHolodWhenTransferConfirm.
                    if (invCountRuleModel.UNHOLD_TIME == UnholdTime.Transfer.Ordinal().ToString())
                    {
                        UnHolodWhenTransferConfirm(step, invHoldService, invCount, detailLines);
                        return;
                    }
                    else if (detailLines != null && detailLines.Count > 0 &&
                        invCount.INVCOUNT_STATUS_SC.IsIn(new[] { InvCountStatus.RCReleased, InvCountStatus.InRecounting, InvCountStatus.Recounted }) &&
                        invCountRuleModel.UNHOLD_TIME != InvCountStatus.Recounted.ToString())
                    {
                        return;
                    }
                    List<decimal?> lineIds = null;
                    if (detailLines != null)
                    {
                        // Rules that release at Confirmed or Closed defer line releases raised at
                        // the Counted or Recounted steps.
                        if (step.IsIn(new[] { InvCountStatus.Recounted, InvCountStatus.Counted }) && invCountRuleModel.UNHOLD_TIME.IsIn(new[] { InvCountStatus.Confirmed.ToString(), InvCountStatus.Closed.ToString() }))
                        {
                            return;
                        }
                        // Converted to nullable decimals to match the CancelHoldByExt signature.
                        lineIds = detailLines.Select(n => new decimal?(n)).ToList();
                    }
                    else if (step == InvCountStatus.Confirmed && invCountRuleModel.UNHOLD_TIME != InvCountStatus.Confirmed.ToString())
                    {
                        return;
                    }
                    // lineIds stays null when no detail lines were passed, so the whole count id
                    // is given to the cancel.
                    UnHolodInvs(invHoldService, invCount.INVCOUNT_ID, lineIds);
                }
            }
        }

        private void UnHolodInvs(InvHoldService invHoldService, string invCountId, List<decimal?> lineIds = null)
        {
            // Cancels holds by external order id, which HoldInvs sets to the count id, and by
            // external line id.
            invHoldService.CancelHoldByExt(invCountId, lineIds);
        }

        private List<string> GetRecordFields(IEnumerable<inv_count_rule_detail> search)
        {
            // The fields configured on the rule detail rows form the matching key between count
            // details and inventory.
            var recordFields = search.Select(n => n.FIELD_ID).ToList();
            //加库存保留字段
            recordFields.AddRange(new[]
            {
                    nameof(InventoryDTO.OWNER_ID),
                    nameof(InventoryDTO.SKU_ID),
                    nameof(InventoryDTO.LOC),
            });

            // OWNER_ID, SKU_ID and LOC are always appended, so they can appear twice if the rule
            // already lists them.
            return recordFields;
        }

        #region 保留、释放库存 子方法

        /// <summary>
        /// 保留库存
        /// </summary>
        /// <param name="context"></param>
        /// <param name="invHoldService"></param>
        /// <param name="recordFields"></param>
        /// <param name="invCountDetails"></param>
        /// <param name="allInvs"></param>
        private void HoldInvs(DbContext context, InvHoldService invHoldService, List<string> recordFields, List<inv_count_detail> invCountDetails, List<InventoryDTO> allInvs)
        {
            // If either list is empty, ExecuteHold is not called at all.
            if (invCountDetails.Count > 0 && allInvs.Count > 0)
            {
                // Each count detail is projected onto the record fields and keyed by that
                // projection. Two details producing the same key make ToDictionary throw.
                var holdCountDetails = invCountDetails.ToDictionary(n =>
                {
                    var temp = new InventoryDTO();
                    temp.Extend(n, "", false, null, recordFields.ToArray());
                    return temp.GenerateUniqueKey();
                }, n => n);
                // Inventory rows use the same projection but are grouped, because many rows such
                // as different LPNs can share one key.
                var invsbyCountId = allInvs.Select(n =>
                {
                    var temp = new InventoryDTO();
                    temp.Extend(n, "", false, null, recordFields.ToArray());
                    return new Tuple<string, InventoryDTO>(temp.GenerateUniqueKey(), n);
                }).GroupBy(n => n.Item1).ToDictionary(n => n.Key, n => n.Select(m => m.Item2).ToList());

                var holds = new List<InvHoldEditDTO>();
                foreach (var detail in holdCountDetails)
                {
                    // Details with null or zero available quantity are not held.
                    if (detail.Value.AVAILABLE_QTY.GetValueOrDefault() == 0)
                        continue;
                    // Only inventory with positive available quantity is held. A key with no
                    // inventory yields null and is skipped.
                    var invs = invsbyCountId.ContainsKey(detail.Key) ? invsbyCountId[detail.Key].Where(n => n.AVAILABLE_QTY > 0).ToList() : null;
                    if (invs != null)
                    {
                        // Each inventory row maps to one hold, so a detail can produce several
                        // holds.
                        var detailHolds = WmsAutoMapper.Mapper.Map<List<InventoryDTO>, List<InvHoldEditDTO>>(invs);
                        if (detailHolds.Count > 0)
                        {
                            foreach (var hold in detailHolds)
                            {
                                // Tagging with the count id and line id is what lets UnHolodInvs
                                // and GetHoldQtyByExtId find these holds later.
                                hold.HOLD_REASON_SC = nameof(InvHoldReason.InvCount);
                                hold.CREATE_MODE = "FromSystem";
                                hold.EXTERNAL_ORDER_ID = detail.Value.INVCOUNT_ID;
                                hold.EXTERNAL_LINE_ID = detail.Value.LINE_ID;
                            }
                            holds.AddRange(detailHolds);
                        }
                    }
                }

                // All holds go through one call, which may receive an empty list when nothing
                // matched.
                invHoldService.ExecuteHold(holds);
            }
        }
        #endregion

        /// <summary>
        /// 已扫描规则配置条件的已保留库存清单
        /// </summary>
        /// <param name="extOrderId"></param>
        /// <returns></returns>
        public List<inv_hold> GetHoldQtyByExtId(string extOrderId, decimal lineId)
        {
            // Single-line convenience that delegates to the list overload.
            var line_ids = new List<decimal> { lineId };
            return this.GetHoldQtyByExtId(extOrderId, line_ids);
        }

        /// <summary>
        /// 外部单号及行号对应的已保留库存清单
        /// </summary>
        public List<inv_hold> GetHoldQtyByExtId(string extOrderId, List<decimal> lineIds)
        {
            // Holds with no external line id are excluded even when the order id matches.
            return Resolve<CrudRepository<inv_hold>>().GetByQuery(h => h.EXTERNAL_ORDER_ID == extOrderId && h.EXTERNAL_LINE_ID.HasValue && lineIds.Contains(h.EXTERNAL_LINE_ID.Value), true, false);
        }

        /// <summary>
        /// 批量保存库存快照
        /// </summary>
        /// <param name="InventoryHistoryList"></param>
        /// <returns></returns>
        public List<object> SaveInventoryHistory(string operation, List<object> InventoryHistoryList)
        {
            List<object> result = new List<object>();
            // Every repository and the unit of work are resolved from the same container used for
            // the final commit.
            var container = UnityTool.GetUnityContainer();
            var skuRepo = container.Resolve<CrudRepository<sku>>();
            var import_setting_repo = container.Resolve<CrudRepository<import_setting>>();
            var import_setting_detail_repo = container.Resolve<CrudRepository<import_setting_detail>>();
            CrudRepository<inventory_history> inventoryHistoryRepo = container.Resolve<CrudRepository<inventory_history>>();
            var pack_detail_repo = container.Resolve<CrudRepository<pack_detail>>();
            UnitOfWork<scmwmsContext> unitOfWork = container.Resolve<UnitOfWork<scmwmsContext>>();
            //数据库对象
            List<sku> skuModelList = new List<sku>();
            // Pack level "4" gives the LPN unit and level "3" the case unit, as used below.
            List<string> packLevel = new List<string>() { "3", "4" };
            decimal LpnQty = 0;
            decimal CaseQty = 0;
            //desktop导入设置
            if (operation.Contains("DTO"))
            {
                CommonMethod.GetImportSetting(import_setting_repo, import_setting_detail_repo, operation);
            }
            foreach (var invHistory in InventoryHistoryList)
            {
                // The item is cast with "as", so the DTO conversion runs outside the try block.
                var InvDto = (invHistory as InventoryHistoryQueryDTO).ToConvertValue<InventoryHistoryQueryDTO>();
                try
                {
                    if (InvDto != null)
                    {
                        if (!string.IsNullOrEmpty(InvDto.SKU_ID))
                        {
                            sku skuModel = skuModelList.FirstOrDefault(f => f.OWNER_ID == InvDto.OWNER_ID && f.SKU_ID == InvDto.SKU_ID);
                            // When missing, the SKU owner is derived from OWNER_ID and used as the
                            // key for the SKU lookup.
                            if (string.IsNullOrEmpty(InvDto.SKU_OWNER_ID))
                            {
                                InvDto.SKU_OWNER_ID = CommonMethod.ConvertSkuOwner(InvDto.OWNER_ID, container);
                            }
                            if (skuModel == null)
                            {
                                skuModel = skuRepo.GetByID(InvDto.SKU_OWNER_ID, InvDto.SKU_ID);
                                if (skuModel == null)
                                {
                                    // An unknown SKU records a two-element entry (original item,
                                    // message) and skips the insert.
                                    result.Add(new List<object>() { invHistory, $"{InvDto.OWNER_ID},{InvDto.SKU_ID}," + C.R("VAS_000260") });
                                    continue;
                                }
                                else
                                {
                                    InvDto.SKU_NAME = skuModel.SKU_NAME;
                                    //如果没有机型,取SKU的机型
                                    if (string.IsNullOrEmpty(InvDto.PACK_ID))
                                        InvDto.PACK_ID = skuModel.PACK_ID;
                                }
                            }
                            else
                            {
                                InvDto.SKU_NAME = skuModel.SKU_NAME;
                                //如果没有机型,取SKU的机型
                                if (string.IsNullOrEmpty(InvDto.PACK_ID))
                                    InvDto.PACK_ID = skuModel.PACK_ID;
                            }
                            //换算数量
                            List<pack_detail> pack_Details = pack_detail_repo.GetByQuery(p => p.PACK_ID == skuModel.PACK_ID && packLevel.Contains(p.PACK_LEVEL));
                            LpnQty = 0;
                            CaseQty = 0;
                            LpnQty = GetPackQty(pack_Details, "4");
                            CaseQty = GetPackQty(pack_Details, "3");
                            // Quantities are rounded to two decimals, for example INV_QTY 250 with
                            // an LPN unit of 100 gives 2.5, and a case unit of 12 gives 20.83. A
                            // missing unit yields 0 instead of dividing by zero.
                            InvDto.LPN_QTY = LpnQty == 0 ? 0 : Decimal.Round(InvDto.INV_QTY.GetValueOrDefault() / LpnQty, 2);
                            InvDto.CASE_QTY = CaseQty == 0 ? 0 : Decimal.Round(InvDto.INV_QTY.GetValueOrDefault() / CaseQty, 2);
                        }
                        else
                        {
                            // Rows without a SKU get zero LPN and case quantities.
                            InvDto.LPN_QTY = 0;
                            InvDto.CASE_QTY = 0;
                        }
                        var inventoryHistoryModel = WmsAutoMapper.Mapper.Map<InventoryHistoryQueryDTO, inventory_history>(InvDto);
                        CommonMethod.ConvertNULL(inventoryHistoryModel, true);
                        if (!string.IsNullOrEmpty(inventoryHistoryModel.INV_DAY))
                        {
                            DateTime outDate;
                            // INV_DAY_NEW keeps only the date part. When INV_DAY cannot be parsed
                            // it falls back to CREATED_DATE, and a null CREATED_DATE throws into
                            // the catch below.
                            if (DateTime.TryParse(inventoryHistoryModel.INV_DAY, out outDate))
                            {
                                inventoryHistoryModel.INV_DAY_NEW = Convert.ToDateTime(outDate.ToString("yyyy-MM-dd"));
                            }
                            else
                            {
                                inventoryHistoryModel.INV_DAY_NEW = Convert.ToDateTime(inventoryHistoryModel.CREATED_DATE.Value.ToString("yyyy-MM-dd"));
                            }
                        }
                        // Audit fields are filled after INV_DAY_NEW is computed, so the fallback
                        // above uses the CREATED_DATE mapped from the DTO.
                        base.AutoFillModelData<inventory_history>(inventoryHistoryModel, true);
                        inventoryHistoryRepo.Insert(inventoryHistoryModel);
                    }
                }
                catch (Exception ex)
                {
                    // A failure records the item with a message built from INV_DAY, the exception
                    // text and the service name, then the loop continues.
                    result.Add(new List<object>()
                    {
                        invHistory,
                        string.Format(C.R("InvInfoService_000536"),(InvDto as InventoryHistoryQueryDTO).INV_DAY,ex.Message,this.ToString())
                    });
                }
            }
            //执行
            unitOfWork.Commit(true);
            // Inserts for all items that passed are committed together. The returned list holds
            // only failure pairs and is empty when every item succeeded.
            return result;
        }
    }
}
