/*
 * Helpers for allocating stock to inventory transfer lines and for recording the results on the
 * lines and the order. Stock for a line is found either at the exact lot, location, LPN and case
 * it names, or by matching its FROM_ values in rotation-rule order. Each stock key's first fetched
 * rows are stored in allInvs after in-progress picks from processData are taken off them. invUseds
 * keeps running totals of transfer quantity per stock key across calls. Further helpers work out a
 * picked row's target lot, move allocated and confirmed quantities and statuses on a line, and add
 * a confirmation to the order.
 */
using SCM.WMS7.DTO.Edit;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.Contract.WMS7.InvTransfer;
using SCM.WMS7.DTO.Const;
using SCM.WMS7.DTO.Context;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using static SCM.WMS7.DTO.Const.ModelMutilKeyFields;
using static SCM.WMS7.DTO.Enum.InvTransferStatus;
using static SCM.WMS7.DTO.Enum.ProcessStockupFunctionEnum;
using static Quantum.FrameWorkCore.WebUI.C;
using Dapper;
using MoreLinq;
using Newtonsoft.Json;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.Model;
using SCM.Contract.WMS7.MQ;
using SCM.Contract.WMS7.Out;
using SCM.Contract.WMS7.StockUp;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Const.Sku;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvTransferServiceNew : BaseService, IInvTransferServiceNew
    {
        /// <summary>
        /// 库存是否被拣货过
        /// </summary>
        /// <param name="invs"></param>
        /// <returns></returns>
        private List<vinventory> ReduceDoingPicksInventory(List<vinventory> invs)
        {
            if (invs == null || !invs.Any())
            {
                return invs;
            }


            // With no in-progress picks in processData, nothing is taken off and the rows come
            // back unchanged.
            if (processData == null || !processData.Any())
            {
                return invs;
            }

            // A row and a pick are matched only when all four of lot, location, LPN and case
            // agree.
            var keys = new[] { "LOT", "LOC", "LPN_ID", "CASE_ID" };

            var invGroups = invs.GroupBy(n => CommonMethod.GenerateUniqueKey(n, keys))
                                .ToDictionary(n => n.Key, n => n.ToList());

            // Picks are summed per key on CONFIRM_QTY, so picks of 3 and 4 on the same lot,
            // location, LPN and case count as 7 in progress. A null sum counts as 0.
            var pickGroups = processData.GroupBy(n => CommonMethod.GenerateUniqueKey(n, keys))
                                        .ToDictionary(n => n.Key, n => n.Sum(x => x.CONFIRM_QTY));

            foreach (var group in pickGroups)
            {
                var doingQty = group.Value.GetValueOrDefault();
                // Picks whose key has no matching stock row take nothing off.
                if (invGroups.ContainsKey(group.Key))
                {
                    var groupInvs = invGroups[group.Key];
                    if (groupInvs != null && groupInvs.Any())
                    {
                        // Rows are drawn down in list order. For example, rows with 5 and 8
                        // available and 7 in progress go to 0 and 6, and the rest left to take off
                        // falls from 2 to 0.
                        foreach (var inv in groupInvs)
                        {
                            // Rows with nothing available are passed over, so they never go
                            // negative.
                            if (inv.AVAILABLE_QTY.GetValueOrDefault() <= 0)
                            {
                                continue;
                            }

                            // No more than a row's available quantity is taken from it. Whatever
                            // is left carries on to the next row with the same key.
                            var qty = Math.Min(doingQty, inv.AVAILABLE_QTY.GetValueOrDefault());
                            inv.AVAILABLE_QTY = CommonMethod.GetDecReduce(inv.AVAILABLE_QTY, qty);
                            doingQty = CommonMethod.GetDecReduce(doingQty, qty);

                            //已经没有有用的数据了，结束循环
                            if (doingQty <= 0)
                            {
                                break;
                            }
                        }

                        //已经没有有用的数据了，结束循环
                        if (doingQty <= 0)
                        {
                            break;
                        }
                    }
                }
            }

            // The rows are changed in place, so callers holding them see the lower AVAILABLE_QTY.
            // The list returned is the one passed in.
            return invs;
        }

        private void DeductionsInvQty(List<inv_transfer_detail> details)
        {
            // Transfer quantities are added into invUseds per stock key, so later lines that share
            // a key see the total already taken. A group whose TRANSFER_QTY values are all null
            // makes .Value throw.
            // The line names its stock by FROM_LOT/FROM_LOC/FROM_LPN_ID/FROM_CASE_ID: keyed under the stock's own names, as allInvs is.
            var groups = details.GroupBy(x => CommonMethod.GenerateUniqueKey(new { LOT = x.FROM_LOT, LOC = x.FROM_LOC, LPN_ID = x.FROM_LPN_ID, CASE_ID = x.FROM_CASE_ID }, InvKeyFields));

            // invUseds outlives one call. A key already in it gets this call's total added, so 5
            // from an earlier call plus 3 now gives 8.
            foreach (var group in groups)
            {
                var key = group.Key;
                var value = group.Sum(x => x.TRANSFER_QTY).Value;
                if (!invUseds.ContainsKey(key))
                {
                    invUseds.Add(key, value);
                }
                else
                {
                    invUseds[key] += value;
                }
            }
        }

        private decimal GetCanAllocateQty(inv_transfer_detail detail)
        {
            // An entry in assignDetails for this exact line takes precedence over the computed
            // remainder.
            if (assignDetails != null && assignDetails.Any() && assignDetails.ContainsKey(detail))
            {
                return assignDetails[detail];
            }

            // What is left to allocate is the line quantity minus what is already allocated and
            // confirmed, with nulls read as 0. For example, 10 - 3 - 2 gives 5.
            return detail.TRANSFER_QTY.GetValueOrDefault() - detail.TRANSFER_ALLOCATED_QTY.GetValueOrDefault() - detail.TRANSFER_CONFIRM_QTY.GetValueOrDefault();
        }

        private List<vinventory> GetAllocateInvs(inv_transfer_detail detail, string rotationRuleId)
        {
            // A line that names all four of lot, location, LPN and case gets exactly that stock
            // with no rotation sort. Any other line is matched on the FROM_ values it gives,
            // ordered by the rotation rule.
            var invs = IsAppointInv(detail) ? GetAppointInvs(detail) : GetInvs(detail, rotationRuleId);

            // Only the first rows fetched for a stock key are stored in allInvs, after in-progress
            // picks are taken off them. A key that is already there is left as it is.
            foreach (var group in invs.GroupBy(x => CommonMethod.GenerateUniqueKey(x, InvKeyFields)))
            {
                if (!allInvs.ContainsKey(group.Key))
                {
                    allInvs.Add(group.Key, ReduceDoingPicksInventory(group.ToList()));
                }
            }

            // The rows are passed through the stock-up processing on AVAILABLE_QTY for the line's
            // owner and SKU before the final filter.
            invFunction.ProcessStockupVinventory(invs, detail.OWNER_ID, ProcessStockupFunctionEnum.InventoryQuery.ToString(), unity
                , "AVAILABLE_QTY", detail.SKU_ID, new Dictionary<string, List<string>>(), string.Empty);

            // Rows left with nothing available after those steps are dropped.
            return invs.Where(n => n.AVAILABLE_QTY > 0).ToList();
        }

        /// <summary>
        /// The stock the line names exactly (lot, location, LPN and case), so no rotation order
        /// is applied.
        /// </summary>
        private List<vinventory> GetAppointInvs(inv_transfer_detail detail)
        {
            return GetInvs(detail, null);
        }

        /// <summary>
        /// The stock matching the line's owner, SKU and the FROM_ values it gives (lot, location,
        /// LPN, case, lot attributes), with available quantity, in the rotation rule's order when
        /// one is given. Stock set with SetInvs is filtered instead of read.
        /// </summary>
        private List<vinventory> GetInvs(inv_transfer_detail detail, string rotationRuleId)
        {
            // The search template always carries the line's owner and SKU. It also gets every
            // writable vinventory property that has a FROM_ twin of exactly the same type on the
            // line, e.g. LOT from FROM_LOT. Twins whose types differ, even only in nullability,
            // are left unset.
            var key = new vinventory { OWNER_ID = detail.OWNER_ID, SKU_ID = detail.SKU_ID };
            var detailProperties = typeof(inv_transfer_detail).GetProperties().ToDictionary(p => p.Name);
            foreach (var property in typeof(vinventory).GetProperties().Where(p => p.CanWrite))
            {
                if (detailProperties.TryGetValue("FROM_" + property.Name, out var fromProperty) && fromProperty.PropertyType == property.PropertyType)
                {
                    property.SetValue(key, fromProperty.GetValue(detail));
                }
            }
            // The filter is built from the template's values, so which properties take part is
            // decided by GetSearchParaByModel.
            var queryModel = invCommonMethod.GetSearchParaByModel(key).QueryModel;
            // When presetInvs is set, the filter runs in memory over it, with no AVAILABLE_QTY
            // condition and no rotation order.
            if (presetInvs != null)
            {
                return Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableExtensions.Where(presetInvs.AsQueryable(), queryModel).ToList();
            }
            // Rows read from the repository are restricted to AVAILABLE_QTY > 0 before the
            // template filter is applied.
            var query = Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableExtensions.Where(repo.GetQueryableByQuery<vinventory>(n => n.AVAILABLE_QTY > 0, true), queryModel);
            // Without a rotation rule the rows keep the query's own order. With one, they are
            // sorted by the rule's sort from InvConditionManager.
            if (!string.IsNullOrEmpty(rotationRuleId))
            {
                var conditionManager = unity.Resolve<InvConditionManager>();
                conditionManager.SetConditions(new InvConditionOption { ROTATION_RULE_ID = rotationRuleId, HAS_AVAILABLE_QTY_FIELD = true, NEED_TABLE_NAME = false });
                query = System.Linq.Dynamic.Core.DynamicQueryableExtensions.OrderBy(query, conditionManager.GetSort());
            }
            return query.ToList();
        }

        private bool IsAppointInv(inv_transfer_detail detail)
        {
            // All four must be non-empty. Three of four still goes through the
            // matching-and-rotation path.
            return !string.IsNullOrEmpty(detail.FROM_LOT)
                    && !string.IsNullOrEmpty(detail.FROM_LOC)
                    && !string.IsNullOrEmpty(detail.FROM_LPN_ID)
                    && !string.IsNullOrEmpty(detail.FROM_CASE_ID);
        }

        private List<string> ToLocIds
        {
            get
            {
                // The list is built once from ProcessData's distinct TO_LOC values and cached in
                // toLocIds. While ProcessData is null it stays null and the property returns null.
                if (toLocIds == null && ProcessData != null)
                {
                    toLocIds = ProcessData.Select(n => n.TO_LOC).Distinct().ToList();
                }
                return toLocIds;
            }
        }

        private lot_attribute GenerateToLotAttribute(inv_transfer_detail detail, inv_transfer_pick_detail pick)
        {
            var toLotAttribue = unity.Resolve<CacheLotData>();
            // The line is copied so the TO_ values worked out below don't change the caller's
            // line.
            var sourceDeail = detail.MapData<inv_transfer_detail, inv_transfer_detail>(new inv_transfer_detail(), NotNullUpdate: false);
            // The picked lot's attributes are read first, before the same cache is registered
            // again with TO_LOT further down.
            toLotAttribue.Register(pick.LOT);
            var fromLot = toLotAttribue.GetLot();

            // A TO_ attribute comes from the picked lot only when the line leaves both TO_ and
            // FROM_ empty. Otherwise the line's TO_ value is kept, even when it is empty. For
            // example, TO empty with FROM "A" leaves TO empty, while TO "B" stays "B".
            sourceDeail.TO_LOT_ATTR01 = string.IsNullOrEmpty(detail.TO_LOT_ATTR01) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR01)
                ? fromLot.LOT_ATTR01 : detail.TO_LOT_ATTR01;
            sourceDeail.TO_LOT_ATTR02 = string.IsNullOrEmpty(detail.TO_LOT_ATTR02) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR02)
                ? fromLot.LOT_ATTR02 : detail.TO_LOT_ATTR02;
            sourceDeail.TO_LOT_ATTR03 = string.IsNullOrEmpty(detail.TO_LOT_ATTR03) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR03)
                ? fromLot.LOT_ATTR03 : detail.TO_LOT_ATTR03;
            sourceDeail.TO_LOT_ATTR04 = string.IsNullOrEmpty(detail.TO_LOT_ATTR04) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR04)
                ? fromLot.LOT_ATTR04 : detail.TO_LOT_ATTR04;
            sourceDeail.TO_LOT_ATTR05 = string.IsNullOrEmpty(detail.TO_LOT_ATTR05) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR05)
                ? fromLot.LOT_ATTR05 : detail.TO_LOT_ATTR05;
            sourceDeail.TO_LOT_ATTR06 = string.IsNullOrEmpty(detail.TO_LOT_ATTR06) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR06)
                ? fromLot.LOT_ATTR06 : detail.TO_LOT_ATTR06;
            sourceDeail.TO_LOT_ATTR07 = string.IsNullOrEmpty(detail.TO_LOT_ATTR07) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR07)
                ? fromLot.LOT_ATTR07 : detail.TO_LOT_ATTR07;
            sourceDeail.TO_LOT_ATTR08 = string.IsNullOrEmpty(detail.TO_LOT_ATTR08) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR08)
                ? fromLot.LOT_ATTR08 : detail.TO_LOT_ATTR08;
            sourceDeail.TO_LOT_ATTR09 = string.IsNullOrEmpty(detail.TO_LOT_ATTR09) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR09)
                ? fromLot.LOT_ATTR09 : detail.TO_LOT_ATTR09;
            sourceDeail.TO_LOT_ATTR10 = string.IsNullOrEmpty(detail.TO_LOT_ATTR10) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR10)
                ? fromLot.LOT_ATTR10 : detail.TO_LOT_ATTR10;
            sourceDeail.TO_LOT_ATTR11 = string.IsNullOrEmpty(detail.TO_LOT_ATTR11) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR11)
                ? fromLot.LOT_ATTR11 : detail.TO_LOT_ATTR11;
            sourceDeail.TO_LOT_ATTR12 = string.IsNullOrEmpty(detail.TO_LOT_ATTR12) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR12)
                ? fromLot.LOT_ATTR12 : detail.TO_LOT_ATTR12;
            sourceDeail.TO_LOT_ATTR13 = string.IsNullOrEmpty(detail.TO_LOT_ATTR13) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR13)
                ? fromLot.LOT_ATTR13 : detail.TO_LOT_ATTR13;
            sourceDeail.TO_LOT_ATTR14 = string.IsNullOrEmpty(detail.TO_LOT_ATTR14) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR14)
                ? fromLot.LOT_ATTR14 : detail.TO_LOT_ATTR14;
            sourceDeail.TO_LOT_ATTR15 = string.IsNullOrEmpty(detail.TO_LOT_ATTR15) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR15)
                ? fromLot.LOT_ATTR15 : detail.TO_LOT_ATTR15;
            sourceDeail.TO_LOT_ATTR16 = string.IsNullOrEmpty(detail.TO_LOT_ATTR16) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR16)
                ? fromLot.LOT_ATTR16 : detail.TO_LOT_ATTR16;
            sourceDeail.TO_LOT_ATTR17 = string.IsNullOrEmpty(detail.TO_LOT_ATTR17) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR17)
                ? fromLot.LOT_ATTR17 : detail.TO_LOT_ATTR17;
            sourceDeail.TO_LOT_ATTR18 = string.IsNullOrEmpty(detail.TO_LOT_ATTR18) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR18)
                ? fromLot.LOT_ATTR18 : detail.TO_LOT_ATTR18;
            sourceDeail.TO_LOT_ATTR19 = string.IsNullOrEmpty(detail.TO_LOT_ATTR19) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR19)
                ? fromLot.LOT_ATTR19 : detail.TO_LOT_ATTR19;
            sourceDeail.TO_LOT_ATTR20 = string.IsNullOrEmpty(detail.TO_LOT_ATTR20) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR20)
                ? fromLot.LOT_ATTR20 : detail.TO_LOT_ATTR20;
            sourceDeail.TO_LOT_ATTR21 = string.IsNullOrEmpty(detail.TO_LOT_ATTR21) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR21)
                ? fromLot.LOT_ATTR21 : detail.TO_LOT_ATTR21;
            sourceDeail.TO_LOT_ATTR22 = string.IsNullOrEmpty(detail.TO_LOT_ATTR22) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR22)
                ? fromLot.LOT_ATTR22 : detail.TO_LOT_ATTR22;
            sourceDeail.TO_LOT_ATTR23 = string.IsNullOrEmpty(detail.TO_LOT_ATTR23) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR23)
                ? fromLot.LOT_ATTR23 : detail.TO_LOT_ATTR23;
            sourceDeail.TO_LOT_ATTR24 = string.IsNullOrEmpty(detail.TO_LOT_ATTR24) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR24)
                ? fromLot.LOT_ATTR24 : detail.TO_LOT_ATTR24;
            sourceDeail.TO_LOT_ATTR25 = string.IsNullOrEmpty(detail.TO_LOT_ATTR25) && string.IsNullOrEmpty(detail.FROM_LOT_ATTR25)
                ? fromLot.LOT_ATTR25 : detail.TO_LOT_ATTR25;
            // Attributes 26 to 30 count as empty only when null.
            sourceDeail.TO_LOT_ATTR26 = detail.TO_LOT_ATTR26 == null && detail.FROM_LOT_ATTR26 == null
                ? fromLot.LOT_ATTR26 : detail.TO_LOT_ATTR26;
            sourceDeail.TO_LOT_ATTR27 = detail.TO_LOT_ATTR27 == null && detail.FROM_LOT_ATTR27 == null
                ? fromLot.LOT_ATTR27 : detail.TO_LOT_ATTR27;
            sourceDeail.TO_LOT_ATTR28 = detail.TO_LOT_ATTR28 == null && detail.FROM_LOT_ATTR28 == null
                ? fromLot.LOT_ATTR28 : detail.TO_LOT_ATTR28;
            sourceDeail.TO_LOT_ATTR29 = detail.TO_LOT_ATTR29 == null && detail.FROM_LOT_ATTR29 == null
                ? fromLot.LOT_ATTR29 : detail.TO_LOT_ATTR29;
            sourceDeail.TO_LOT_ATTR30 = detail.TO_LOT_ATTR30 == null && detail.FROM_LOT_ATTR30 == null
                ? fromLot.LOT_ATTR30 : detail.TO_LOT_ATTR30;
            sourceDeail.TO_FACTORY_CODE = string.IsNullOrEmpty(detail.TO_FACTORY_CODE) && string.IsNullOrEmpty(detail.FROM_FACTORY_CODE)
                ? fromLot.FACTORY_CODE : detail.TO_FACTORY_CODE;
            sourceDeail.TO_STORAGE_LOCATION = string.IsNullOrEmpty(detail.TO_STORAGE_LOCATION) && string.IsNullOrEmpty(detail.FROM_STORAGE_LOCATION)
                ? fromLot.STORAGE_LOCATION : detail.TO_STORAGE_LOCATION;
            sourceDeail.TO_EXTERNAL_LOT = string.IsNullOrEmpty(detail.TO_EXTERNAL_LOT) && string.IsNullOrEmpty(detail.FROM_EXTERNAL_LOT)
                ? fromLot.EXTERNAL_LOT : detail.TO_EXTERNAL_LOT;
            sourceDeail.TO_SKU_PROPERTY = string.IsNullOrEmpty(detail.TO_SKU_PROPERTY) && string.IsNullOrEmpty(detail.FROM_SKU_PROPERTY)
                ? fromLot.SKU_PROPERTY : detail.TO_SKU_PROPERTY;
            // Dates count as empty when null or DateTime.MinValue, on both the TO_ and FROM_ side.
            sourceDeail.TO_PRODUCE_DATE = (detail.TO_PRODUCE_DATE == null || detail.TO_PRODUCE_DATE == DateTime.MinValue) && (detail.FROM_PRODUCE_DATE == DateTime.MinValue || detail.FROM_PRODUCE_DATE == null)
                ? fromLot.PRODUCE_DATE : detail.TO_PRODUCE_DATE;
            sourceDeail.TO_EXPIRE_DATE = (detail.TO_EXPIRE_DATE == null || detail.TO_EXPIRE_DATE == DateTime.MinValue) && (detail.FROM_EXPIRE_DATE == DateTime.MinValue || detail.FROM_EXPIRE_DATE == null)
                ? fromLot.EXPIRE_DATE : detail.TO_EXPIRE_DATE;
            sourceDeail.TO_RECEIPT_DATE = (detail.TO_RECEIPT_DATE == null || detail.TO_RECEIPT_DATE == DateTime.MinValue) && (detail.FROM_RECEIPT_DATE == DateTime.MinValue || detail.FROM_RECEIPT_DATE == null)
                ? fromLot.RECEIPT_DATE : detail.TO_RECEIPT_DATE;
            // The pack rule checks the line's PACK_ID, not a FROM_ value, against TO_PACK_ID.
            sourceDeail.TO_PACK_ID = string.IsNullOrEmpty(detail.TO_PACK_ID) && string.IsNullOrEmpty(detail.PACK_ID) ?
                                        fromLot.PACK_ID : detail.TO_PACK_ID;
            // 货主在头表里面，原始单据没有这个说明，自己结合目前情况赋值
            sourceDeail.OWNER_ID = detail.OWNER_ID;
            //头表SKU_OWNER_ID来源于上架单的SKU_OWNER_ID，TO_OWNER_ID来源于上架单的货主，一个上架单中具有不一样的货主可能
            //行表SKU_OWNER_ID来源于上架单，行表OWNER_ID也来自于上架单OWNER_ID
            sourceDeail.SKU_OWNER_ID = detail.SKU_OWNER_ID;
            sourceDeail.SKU_ID = detail.SKU_ID;
            // 目的块信息
            sourceDeail.FROM_LOT = pick.LOT;
            sourceDeail.FROM_KEY_LOT = pick.KEY_LOT;
            var toLot = new lot_attribute();
            // With IsAssignLot, the target is the existing lot named by TO_LOT, and a line whose
            // FROM_LOT equals TO_LOT is rejected. Otherwise a lot is looked up or created from the
            // copy's TO_ attributes for a TR transaction, using the cached key-lot and SKU
            // lot-attribute data.
            if (options != null && options.IsAssignLot)
            {
                if (detail.FROM_LOT == detail.TO_LOT)
                {
                    throw new BusinessException($"{R("FROM_LOT")},{R("TO_LOT")}不能一样");
                }

                toLotAttribue.Register(detail.TO_LOT);
                toLot = toLotAttribue.GetLot();
            }
            else
            {
                //通过库存属性生成目标属性批次
                toLot = sourceDeail.GetOrGenerateLot(TransType.TR, "TO_", CommonMethod.GetWh(unity), unity, true, true, true, true,cacheKeyLotInfo: _keyLotInfo, skuKeyLotAttributes: _skuKeyLotAttributes, skuLotAttributes: _skuLotAttributes);
            }

            return toLot;
        }

        private void UpdateDetailAllocate(inv_transfer_detail detail, decimal allocatedQty)
        {
            // Allocated quantity is added to what is already there, with null read as 0.
            detail.TRANSFER_ALLOCATED_QTY = detail.TRANSFER_ALLOCATED_QTY.GetValueOrDefault() + allocatedQty;
            // A line that is already partly or fully confirmed keeps its confirm status when more
            // is allocated.
            if (detail.TRANSFER_STATUS_SC.IsNotIn
                (InvTransferStatus.PartConfirmed, InvTransferStatus.Confirmed
            ))
            {
                // For example, a line of 10 with 4 then 6 allocated becomes Allocated. At 4 alone
                // it is PartAllocated.
                detail.TRANSFER_STATUS_SC = detail.TRANSFER_ALLOCATED_QTY
                    == detail.TRANSFER_QTY ? Allocated : PartAllocated;
            }

            FillService.AutoFillModelData(detail);
        }

        private void UpdateDetailConfirm(inv_transfer_detail detail, decimal confirmQty)
        {
            // Confirming moves quantity from allocated to confirmed. With 10 allocated and 4
            // confirmed, the line goes to 6 allocated and 4 confirmed.
            detail.TRANSFER_ALLOCATED_QTY = detail.TRANSFER_ALLOCATED_QTY.GetValueOrDefault() - confirmQty;

            detail.TRANSFER_CONFIRM_QTY = detail.TRANSFER_CONFIRM_QTY.GetValueOrDefault() + confirmQty;

            // The status is set without checking the current one. Here 4 of 10 gives
            // PartConfirmed, and only 10 of 10 gives Confirmed.
            detail.TRANSFER_STATUS_SC = detail.TRANSFER_CONFIRM_QTY == detail.TRANSFER_QTY
                ? Confirmed : PartConfirmed;
        }

        public void UpdateOrderConfirm(decimal confirmQty)
        {
            // Order updates are skipped only when options exist and say not to. With options null,
            // the order is updated.
            if (options != null && !options.IsUpdateOrder)
            {
                return;
            }

            DTO_LOGIN_USER_INFO loginUser = UserContext.GetLoginUser();

            order.TRANSFER_CONFIRM_BY = loginUser.UserID;
            order.TRANSFER_CONFIRM_DATE = DateTime.Now;
            // The confirmed quantity accumulates over calls, so two confirmations of 4 and 6 add
            // 10 to the order total.
            order.TOTAL_CONFIRM_QTY = order.TOTAL_CONFIRM_QTY + confirmQty;

            // The order status is recomputed before UpdateOrderProcess, which reads whether it is
            // now Confirmed to record the process step.
            UpdateOrderConfirmStatus();
            UpdateOrderProcess(InvTransferStatus.Confirmed, order.TRANSFER_STATUS_SC == Confirmed);
            // Each call also logs a Confirm operation, so confirming in several calls logs several
            // entries.
            Operation(SCM.WMS7.Service.OperationLog.Operation.Confirm);
        }
    }
}
