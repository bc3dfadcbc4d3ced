/*
 * Judges whether storage locations can receive an inventory move line under putaway location
 * rules, finds candidate locations through a putaway strategy, and runs the per-location check
 * over a list of locations in parallel batches. GetPutawayLocByStrategy looks up the rule line's
 * strategy in the loaded _putawayStrantegys and, for the ConfigureRule logic, hands the search to
 * InboundFunction. GetLocList turns a list of location codes into PutawayLocValid results by
 * calling GetPutawayLocValid for each code through MultiTaskFactory. ThreadPutawayRuleLocValidate
 * applies every rule in a rule dictionary to one PutawayLocValid and records the verdict and a
 * numbered message log on that same object.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Entramework;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Contract.ConvertValue;
using SCM.RoleManage.DTO;
using SCM.WMS.Service.Outbound;
using SCM.WMS.Service.Service;
using SCM.WMS7.Common.CommonEnum;
using SCM.WMS7.Common.CommonModel;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.InOut;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.PVLC;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// 移动主
    /// </summary>
    public partial class InvMoveService : IInvMoveService
    {
        /// <summary>
        /// Checks one location against each rule key in locRuleDic and writes the verdict into
        /// locvalid itself. It sets STATUS to Y or N and LOG to a numbered list of passed or failed
        /// rules, then returns the same object. A location passes only if no rule adds a failure
        /// message. On a pass, its running weight, volume, LPN and case counts, and its SKU, lot,
        /// class and group lists are updated to include this line, so a later call with the same
        /// object sees them.
        /// </summary>
        private PutawayLocValid ThreadPutawayRuleLocValidate(string loc, string buID, Dictionary<string, string> locRuleDic, inv_move_detail detail, putaway_rule_detail item, sku skumodel, PutawayLocValid locvalid)
        {
            // A location whose own status is not OK is rejected at once, before any rule runs or
            // any count is touched.
            if (locvalid.location.STATUS != EntityStatus.OK) // 储位状态不正确
            {
                locvalid.STATUS = StatusDefine.N;
                locvalid.LOG = C.R("CustomsDeclaration_000038") + locvalid.LOC + C.R("Inbound_000087");
                return locvalid;
            }
            // Failed and passed rules are numbered separately, so each log starts at 1. For
            // example, with three rules where the second fails, the pass log reads 1 and 2 and the
            // fail log reads 1.
            var Nos = 1;
            StringBuilder notpassmsg = new StringBuilder();
            var passNos = 1;
            StringBuilder passmsg = new StringBuilder();

            var IsPass = true;
            foreach (var pitem in locRuleDic)
            {
                // IsPass is reset for every rule so that one rule's failure does not mark the next
                // one as failed.
                IsPass = true;
                switch (pitem.Key)
                {
                    // An empty-location rule fails as soon as the location holds any quantity.
                    case PutawayLocRule.IS_EMPTY_LOC:
                        if (locvalid != null && locvalid.LOC_QTY > 0)
                        {
                            notpassmsg.AppendFormat(C.R("Inbound_000088"), Nos++);
                        }
                        else
                        {
                            passmsg.AppendFormat(C.R("Inbound_000089"), passNos++);
                        }
                        break;
                    // A merge rule is the opposite of the empty rule: it fails when the location
                    // holds nothing, so only locations that already have stock pass.
                    case PutawayLocRule.IS_MERGE_LOC:
                        if (locvalid != null && locvalid.LOC_QTY == 0)
                        {
                            notpassmsg.AppendFormat(C.R("Inbound_000090"), Nos++);
                        }
                        else
                        {
                            passmsg.AppendFormat(C.R("Inbound_000091"), passNos++);
                        }
                        break;
                    case PutawayLocRule.IS_FORBID_MIXSKU:
                        if (locvalid.LOC_SKU_LIST != null)
                        {
                            // Mixing is judged by the list alone: list {A} with line item A
                            // passes, {B} fails, and {A,B} fails even though A is present. A null
                            // list passes.
                            if (locvalid.LOC_SKU_LIST.Count > 1 || (locvalid.LOC_SKU_LIST.Count == 1 && !locvalid.LOC_SKU_LIST.Contains(detail.SKU_ID)))
                            {
                                IsPass = false;
                            }
                        }
                        if (!IsPass)
                        {
                            notpassmsg.AppendFormat(C.R("Inbound_000092"), Nos++);
                        }
                        else
                        {
                            passmsg.AppendFormat(C.R("Inbound_000093"), passNos++);
                        }
                        break;
                    case PutawayLocRule.IS_FORBID_MIXLOT:
                        if (locvalid.LOC_KEY_LOT_LIST != null)
                        {
                            // Same test on key lots: more than one lot, or one lot that differs
                            // from the line's KEY_LOT, fails. A null list passes.
                            if (locvalid.LOC_KEY_LOT_LIST.Count > 1 || (locvalid.LOC_KEY_LOT_LIST.Count == 1 && !locvalid.LOC_KEY_LOT_LIST.Contains(detail.KEY_LOT)))
                            {
                                IsPass = false;
                            }
                        }
                        if (!IsPass)
                        {
                            notpassmsg.AppendFormat(C.R("Inbound_000094"), Nos++);
                        }
                        else
                        {
                            passmsg.AppendFormat(C.R("Inbound_000095"), passNos++);
                        }
                        break;
                    case PutawayLocRule.IS_SAME_SKU:
                        // Here IsPass ends true only in the failing case, so the branches below
                        // are swapped. A null or empty list passes, a list holding the line's SKU
                        // passes, and a non-empty list without it fails.
                        if (locvalid.LOC_SKU_LIST == null || locvalid.LOC_SKU_LIST.Count == 0 || (locvalid.LOC_SKU_LIST.Count > 0 && locvalid.LOC_SKU_LIST.Contains(detail.SKU_ID)))
                        {
                            IsPass = false;
                        }
                        if (IsPass)
                        {
                            notpassmsg.AppendFormat(C.R("Inbound_000096"), Nos++);
                        }
                        else
                        {
                            passmsg.AppendFormat(C.R("Inbound_000097"), passNos++);
                        }
                        break;
                    case PutawayLocRule.IS_SAME_LOT:
                        // Same pattern as the item rule: the location passes when empty or when it
                        // already holds the line's KEY_LOT.
                        if (locvalid.LOC_KEY_LOT_LIST == null || locvalid.LOC_KEY_LOT_LIST.Count == 0 || (locvalid.LOC_KEY_LOT_LIST.Count > 0 && locvalid.LOC_KEY_LOT_LIST.Contains(detail.KEY_LOT)))
                        {
                            IsPass = false;
                        }
                        if (IsPass)
                        {
                            notpassmsg.AppendFormat(C.R("Inbound_000098"), Nos++);
                        }
                        else
                        {
                            passmsg.AppendFormat(C.R("Inbound_000099"), passNos++);
                        }
                        break;
                    case PutawayLocRule.IS_SAME_SKUCALSS:
                        // Same pattern on item class, using the item record's SKU_CLASS_ID rather
                        // than anything on the move line.
                        if (locvalid.LOC_SKU_CLASS_LIST == null || locvalid.LOC_SKU_CLASS_LIST.Count == 0 || (locvalid.LOC_SKU_CLASS_LIST.Count > 0 && locvalid.LOC_SKU_CLASS_LIST.Contains(skumodel.SKU_CLASS_ID)))
                        {
                            IsPass = false;
                        }
                        if (IsPass)
                        {
                            notpassmsg.AppendFormat(C.R("Inbound_000100"), Nos++);
                        }
                        else
                        {
                            passmsg.AppendFormat(C.R("Inbound_000101"), passNos++);
                        }
                        break;
                    case PutawayLocRule.IS_SAME_SKUGOUP:
                        // Inverted like the item rule: a null or empty list, or one that holds the
                        // item's first group, passes; a non-empty list without the group fails.
                        // The same message is used for both outcomes.
                        if (locvalid.LOC_SKU_GROUP_LIST == null || locvalid.LOC_SKU_GROUP_LIST.Count == 0 || locvalid.LOC_SKU_GROUP_LIST.Contains(skumodel.sku_rule?.SKU_GROUP1))
                        {
                            IsPass = false;
                        }
                        if (IsPass)
                        {
                            notpassmsg.AppendFormat(C.R("Inbound_000102"), Nos++);
                        }
                        else
                        {
                            passmsg.AppendFormat(C.R("Inbound_000102"), passNos++);
                        }
                        break;
                    case PutawayLocRule.IS_SKU_KINDS_CHECK:
                        // The limit comes from the location record, and a limit of 0 or less
                        // disables the rule. Only the count is compared: with a limit of 3 and 3
                        // items already stored, the location fails even if the line's item is one
                        // of them.
                        var iSKUMAX = CommonMethod.GetDecValue(locvalid.location.MAX_SKU_KINDS_QTY);
                        var cSKU = Convert.ToDecimal(locvalid.LOC_SKU_LIST.Count);
                        if (iSKUMAX > 0 && cSKU >= iSKUMAX)
                        {
                            IsPass = false;
                        }
                        if (!IsPass)
                        {
                            notpassmsg.AppendFormat(C.R("Inbound_000103"), Nos++, iSKUMAX, cSKU);
                        }
                        else
                        {
                            passmsg.AppendFormat(C.R("Inbound_000103"), passNos++, iSKUMAX, cSKU);
                        }
                        break;
                    case PutawayLocRule.IS_LOT_KINDS_CHECK:
                        // The lot-kinds check works like the item-kinds check, using the
                        // location's lot limit and the count of lots already stored.
                        var iLOTMAX = CommonMethod.GetDecValue(locvalid.location.MAX_LOT_KINDS_QTY);
                        var cLOT = Convert.ToDecimal(locvalid.LOC_KEY_LOT_LIST.Count);
                        if (iLOTMAX > 0 && cLOT >= iLOTMAX)
                        {
                            IsPass = false;
                        }
                        if (!IsPass)
                        {
                            notpassmsg.AppendFormat(C.R("Inbound_000104"), Nos++, iLOTMAX, cLOT);
                        }
                        else
                        {
                            passmsg.AppendFormat(C.R("Inbound_000104"), passNos++, iLOTMAX, cLOT);
                        }
                        break;
                    case PutawayLocRule.IS_SKUCLASS_KINDS_CHECK:
                        // Same limit test, applied to item classes held in the location.
                        var iSKUCLASSMAX = CommonMethod.GetDecValue(locvalid.location.MAX_SKUCLASS_KINDS_QTY);
                        var cSKUCLASS = Convert.ToDecimal(locvalid.LOC_SKU_CLASS_LIST.Count);
                        if (iSKUCLASSMAX > 0 && cSKUCLASS >= iSKUCLASSMAX)
                        {
                            IsPass = false;
                        }
                        if (!IsPass)
                        {
                            notpassmsg.AppendFormat(C.R("Inbound_000105"), Nos++, iSKUCLASSMAX, cSKUCLASS);
                        }
                        else
                        {
                            passmsg.AppendFormat(C.R("Inbound_000105"), passNos++, iSKUCLASSMAX, cSKUCLASS);
                        }
                        break;
                    case PutawayLocRule.IS_SKUGROUP_KINDS_CHECK:
                        // Same limit test, applied to item groups held in the location.
                        var iSKUGROUPMAX = CommonMethod.GetDecValue(locvalid.location.MAX_SKUGROUP_KINDS_QTY);
                        var cSKUGROUP = Convert.ToDecimal(locvalid.LOC_SKU_GROUP_LIST.Count);
                        if (iSKUGROUPMAX > 0 && cSKUGROUP >= iSKUGROUPMAX)
                        {
                            IsPass = false;
                        }
                        if (!IsPass)
                        {
                            notpassmsg.AppendFormat(C.R("Inbound_000106"), Nos++, iSKUGROUPMAX, cSKUGROUP);
                        }
                        else
                        {
                            passmsg.AppendFormat(C.R("Inbound_000106"), passNos++, iSKUGROUPMAX, cSKUGROUP);
                        }
                        break;
                    case PutawayLocRule.SKU_KINDS_QTY:
                        // Unlike the location-based kinds checks, this limit comes from the
                        // putaway rule line. The count is compared to it directly, with no
                        // positive-limit guard.
                        decimal skukinds = Convert.ToDecimal(locvalid.LOC_SKU_LIST.Count);
                        if (skukinds >= item.SKU_KINDS_QTY)
                        {
                            IsPass = false;
                        }
                        if (!IsPass)
                        {
                            notpassmsg.AppendFormat(C.R("Inbound_000107"), Nos++, item.SKU_KINDS_QTY, skukinds);
                        }
                        else
                        {
                            passmsg.AppendFormat(C.R("Inbound_000107"), passNos++, item.SKU_KINDS_QTY, skukinds);
                        }
                        break;
                    case PutawayLocRule.LOT_KINDS_QTY:
                        decimal lotkinds = Convert.ToDecimal(locvalid.LOC_KEY_LOT_LIST.Count);
                        if (lotkinds >= item.LOT_KINDS_QTY)
                        {
                            IsPass = false;
                        }
                        if (!IsPass)
                        {
                            notpassmsg.AppendFormat(C.R("Inbound_000108"), Nos++, item.LOT_KINDS_QTY, lotkinds);
                        }
                        else
                        {
                            passmsg.AppendFormat(C.R("Inbound_000108"), passNos++, item.LOT_KINDS_QTY, lotkinds);
                        }
                        break;
                    case PutawayLocRule.IS_LPN_TYPE_CHECK:
                        // Runs only when the line carries a real LPN ID. If the LPN record is not
                        // found, the rule adds no message at all, neither pass nor fail.
                        if (!string.IsNullOrEmpty(detail.LPN_ID) && detail.LPN_ID != DataNull.TheNull)
                        {  //设备类型校验
                            var lpntype = string.Empty;
                            var lpn = _repo.GetByID<lpn>(detail.LPN_ID);
                            if (lpn != null)
                            {
                                // A location with no LPN type set accepts any LPN. Otherwise the
                                // location's type must equal the LPN's LPN_TYPE_SC, and both types
                                // are shown in the failure message.
                                if (!string.IsNullOrEmpty(locvalid.LOC_LPN_TYPE) && !locvalid.LOC_LPN_TYPE.Equals(lpn.LPN_TYPE_SC))
                                {
                                    lpntype = locvalid.LOC_LPN_TYPE;
                                    IsPass = false;
                                }
                                if (!IsPass)
                                {
                                    notpassmsg.AppendFormat(C.R("Inbound_000109"), Nos++, lpntype, lpn.LPN_TYPE_SC);
                                }
                                else
                                {
                                    passmsg.AppendFormat(C.R("Inbound_000110"), passNos++);
                                }
                            }
                        }
                        break;
                    case PutawayLocRule.IS_LPN_CHECK:
                        if (!string.IsNullOrEmpty(detail.LPN_ID) && detail.LPN_ID != DataNull.TheNull)
                        {  //托盘限制校验
                            // CurLpnQty is filled only on failure, so the pass message always
                            // shows 0 as the current count. For example, with a maximum of 2 and 2
                            // LPNs already in place, the check fails and the message shows 2 and
                            // 2.
                            decimal CurLpnQty = 0;
                            var maxLpn = CommonMethod.GetDecValue(locvalid.location.MAX_LPN_QTY);
                            if (maxLpn > 0 && locvalid.LOC_LPN_COUNT >= maxLpn)
                            {
                                CurLpnQty = locvalid.LOC_LPN_COUNT;
                                IsPass = false;
                            }
                            if (!IsPass)
                            {
                                notpassmsg.AppendFormat(C.R("Inbound_000111"), Nos++, maxLpn, CurLpnQty);
                            }
                            else
                            {
                                passmsg.AppendFormat(C.R("Inbound_000111"), passNos++, maxLpn, CurLpnQty);
                            }
                        }
                        break;
                    case PutawayLocRule.IS_CASE_CHECK:
                        if (!string.IsNullOrEmpty(detail.CASE_ID) && detail.CASE_ID != DataNull.TheNull)
                        {  //箱限制校验
                            // As with the LPN check, this runs only for lines with a real CASE_ID,
                            // and the current count appears in the message only when the check
                            // fails.
                            decimal maxCaseQty = 0, MAX_CASE_QTY = 0;
                            MAX_CASE_QTY = CommonMethod.GetDecValue(locvalid.location.MAX_CASE_QTY);
                            if (MAX_CASE_QTY > 0 && locvalid.LOC_CASE_COUNT >= MAX_CASE_QTY)
                            {
                                IsPass = false;
                                maxCaseQty = locvalid.LOC_CASE_COUNT;
                            }
                            if (!IsPass)
                            {
                                notpassmsg.AppendFormat(C.R("Inbound_000112"), Nos++, MAX_CASE_QTY, maxCaseQty);
                            }
                            else
                            {
                                passmsg.AppendFormat(C.R("Inbound_000112"), passNos++, MAX_CASE_QTY, maxCaseQty);
                            }
                        }
                        break;
                    case PutawayLocRule.IS_QTY_CHECK:
                        var epxLocMaxQty = CommonMethod.GetDecValue(locvalid.location.MAX_QTY);
                        var epxLocQty = locvalid.LOC_QTY;
                        // LOC_MAX_QTY is stored on locvalid whether or not the check passes, so
                        // callers can read the location's capacity afterwards.
                        locvalid.LOC_MAX_QTY = epxLocMaxQty;
                        if (epxLocMaxQty > 0 && epxLocQty >= epxLocMaxQty)
                        {
                            IsPass = false;
                        }
                        if (!IsPass)
                        {
                            notpassmsg.AppendFormat(C.R("Inbound_000113"), Nos++, epxLocMaxQty, epxLocQty);
                        }
                        else
                        {
                            passmsg.AppendFormat(C.R("Inbound_000113"), passNos++, epxLocMaxQty, epxLocQty);
                        }
                        break;
                    case PutawayLocRule.IS_SIZE_CHECK:
                        // The check fails only if all six dimensions are present and at least one
                        // item dimension exceeds the matching location dimension. Axes are
                        // compared as given, with no rotation: an item 50 long fails a location 40
                        // long, even if the location is wider. Any missing dimension lets the rule
                        // pass.
                        if (locvalid.location.LENGTH != null && locvalid.location.HEIGHT != null && locvalid.location.WIDTH != null && skumodel.LENGTH != null && skumodel.HEIGHT != null && skumodel.WIDTH != null
                            && ((skumodel.LENGTH > locvalid.location.LENGTH) || (skumodel.HEIGHT > locvalid.location.HEIGHT) || (skumodel.WIDTH > locvalid.location.WIDTH)))
                        {
                            IsPass = false;
                        }
                        if (!IsPass)
                        {
                            notpassmsg.AppendFormat(C.R("Inbound_000114"), Nos++);
                        }
                        else
                        {
                            passmsg.AppendFormat(C.R("Inbound_000114"), passNos++);
                        }
                        break;
                    case PutawayLocRule.IS_VOLUME_CHECK:
                        var epxLocVolume = locvalid.LOC_VOLUME; //当前容积
                        var epxLocCapacityVolume = CommonMethod.GetDecValue(locvalid.location.CAPACITY_VOLUME);
                        // Volume fails once the stored current value reaches capacity; weight
                        // uses a strict greater-than, so a location exactly at weight capacity
                        // still passes. Both values are recalculated only when a location passes.
                        if (epxLocCapacityVolume > 0 && epxLocVolume >= epxLocCapacityVolume)
                        {
                            IsPass = false;
                        }
                        if (!IsPass)
                        {
                            notpassmsg.AppendFormat(C.R("Inbound_000115"), Nos++, epxLocCapacityVolume, epxLocVolume);
                        }
                        else
                        {
                            passmsg.AppendFormat(C.R("Inbound_000115"), passNos++, epxLocCapacityVolume, epxLocVolume);
                        }
                        break;
                    case PutawayLocRule.IS_WEIGHT_CHECK:
                        // LOC_WEIGHT is the stored current weight. After an earlier pass, it holds
                        // gross weight times LOC_QTY, as set below.
                        var epxLocWeight = locvalid.LOC_WEIGHT;
                        var epxLocCapacityWeight = CommonMethod.GetDecValue(locvalid.location.CAPACITY_WEIGHT);

                        if (epxLocCapacityWeight > 0 && epxLocWeight > epxLocCapacityWeight)
                        {
                            IsPass = false;
                        }

                        if (!IsPass)
                        {
                            notpassmsg.AppendFormat(C.R("Inbound_000116"), Nos++, epxLocCapacityWeight, epxLocWeight);
                        }
                        else
                        {
                            passmsg.AppendFormat(C.R("Inbound_000116"), passNos++, epxLocCapacityWeight, epxLocWeight);
                        }
                        break;
                    case PutawayLocRule.IS_NULL_ZONE: //空储区分配
                        // Collects every other location in the same zone. It then loads their
                        // inventory rows with positive INV_QTY and adds this location's own
                        // current rows, so the whole zone is judged together.
                        var noNowLocs = _repo.GetQueryableByQuery<location>(q => q.ZONE_ID == locvalid.location.ZONE_ID && q.LOC != locvalid.LOC).Select(s => s.LOC).ToList();
                        var preNowKYK = new { locs = noNowLocs };
                        var listZoneLocInvdata = _repo.GetByQuery<inv_lot_loc_lpn_case>(q => preNowKYK.locs.Contains(q.LOC) && q.INV_QTY > 0).Map<List<inv_lot_loc_lpn_case>, List<VInvLotLocLpnCaseQueryDTO>>();
                        listZoneLocInvdata.AddRange(locvalid.NOW_LOC_INV_DATAS);
                        // A row counts as settled when its putaway quantity equals its inventory
                        // quantity. For example, 5 rows with 4 settled fails. A zone with no
                        // inventory rows gives 0 of 0 and passes.
                        var ponts = listZoneLocInvdata.Where(w => w.PUTAWAY_QTY == w.INV_QTY).Count();
                        var ptoal = listZoneLocInvdata.Count;
                        if (ponts != ptoal)//存在未满库存储位
                        {
                            // On failure, the zone's location list, including this location, is
                            // left in ZONE_LOCS for the caller.
                            noNowLocs.Add(locvalid.LOC);
                            locvalid.ZONE_LOCS = noNowLocs;
                            IsPass = false;
                        }
                        if (!IsPass)
                        {
                            notpassmsg.AppendFormat(C.R("{0}，空储区限制，储区：{1}，当前库存总量：{2}，已存在上架库存总量：{3},跳过当前储区"), Nos++, locvalid.location.ZONE_ID, ptoal, ponts);
                        }
                        else
                        {
                            passmsg.AppendFormat(C.R("{0}，空储区限制，储区：{1}，当前库存总量：{2}，已存在上架库存总量：{3}"), passNos++, locvalid.location.ZONE_ID, ptoal, ponts);
                        }
                        break;
                }
            }
            // Any failure message at all decides the verdict. With an empty rule dictionary, both
            // logs stay empty and the location passes.
            var isnotpassmsgempty = string.IsNullOrEmpty(notpassmsg.ToString());
            if (isnotpassmsgempty)//通过条件集合不为空
            {
                // Weight and volume are overwritten, not added to, using the item's unit values
                // times the location's current quantity. For example, a gross weight of 2 and
                // LOC_QTY of 10 give 20.
                locvalid.LOC_WEIGHT = CommonMethod.GetDecValue(skumodel.GROSS_WGT) * locvalid.LOC_QTY;
                locvalid.LOC_VOLUME = CommonMethod.GetDecValue(skumodel.VOLUME) * locvalid.LOC_QTY;
                if (!string.IsNullOrEmpty(detail.LPN_ID) && detail.LPN_ID != DataNull.TheNull)
                {
                    // Each passed line counts as one more LPN or case, but only when it actually
                    // carries one.
                    locvalid.LOC_LPN_COUNT += 1;
                }
                if (!string.IsNullOrEmpty(detail.CASE_ID) && detail.CASE_ID != DataNull.TheNull)
                {
                    locvalid.LOC_CASE_COUNT += 1;
                }
                // The lists are read here without a null check, so they must be non-null whenever
                // a location passes. Adding only absent values keeps each list free of duplicates,
                // which the kinds-count rules depend on.
                if (!locvalid.LOC_SKU_LIST.Contains(detail.SKU_ID))
                {
                    locvalid.LOC_SKU_LIST.Add(detail.SKU_ID);
                }
                if (!locvalid.LOC_KEY_LOT_LIST.Contains(detail.KEY_LOT))
                {
                    locvalid.LOC_KEY_LOT_LIST.Add(detail.KEY_LOT);
                }
                if (!locvalid.LOC_SKU_CLASS_LIST.Contains(skumodel.SKU_CLASS_ID))
                {
                    locvalid.LOC_SKU_CLASS_LIST.Add(skumodel.SKU_CLASS_ID);
                }
                if (!locvalid.LOC_SKU_GROUP_LIST.Contains(skumodel.sku_rule?.SKU_GROUP1))
                {
                    locvalid.LOC_SKU_GROUP_LIST.Add(skumodel.sku_rule?.SKU_GROUP1);
                }
            }
            // The log starts with the shared prefix and location code, followed by either the
            // failed or the passed rule list.
            if (!isnotpassmsgempty)//不通过条件集合不为空
            {
                locvalid.STATUS = StatusDefine.N;
                locvalid.LOG = C.R("CustomsDeclaration_000038") + locvalid.LOC + C.R("Inbound_000119") + notpassmsg.ToString();
            }
            else
            {
                locvalid.STATUS = StatusDefine.Y;
                locvalid.LOG = C.R("CustomsDeclaration_000038") + locvalid.LOC + C.R("Inbound_000120") + passmsg.ToString();
            }

            return locvalid;
        }

        /// <summary>
        /// 获取某个上架规则相关所涉及的储位可用储位
        /// </summary>
        /// <param name="ptruledetail"></param>
        /// <param name="sku"></param>
        /// <param name="locInvalidList">排除无效储位</param>
        /// <param name="rulecondition">规则条件</param>
        public List<string> GetPutawayLocByStrategy(IWmsWorkContext unity, putaway_rule_detail ptruledetail, sku sku, List<string> locInvalidList, string rulecondition, out bool isSameStrategy, decimal ptQty = 0)
        {
            // isSameStrategy is always set to true here, whatever the strategy.
            isSameStrategy = true;
            var locList = new List<string>();
            // The rule line's strategy must be in the loaded strategy list, because its
            // PROCESS_LOGIC_SC is read directly. The parameter rows are matched on both the rule
            // ID and the rule line number.
            var stragety = _putawayStrantegys.FirstOrDefault(w => w.PUTAWAY_STRATEGY_ID == ptruledetail.PUTAWAY_STRATEGY_ID);
            var parDetailList = _putawayRuleParasDetials.Where(w => w.PUTAWAY_RULE_ID == ptruledetail.PUTAWAY_RULE_ID
                && w.PTD_LINE_ID == ptruledetail.LINE_ID).ToList(); //上架规则明细涉及的参数符合条件的明细

            // Only ConfigureRule produces locations. The three customized logic values, and any
            // other value, return an empty list.
            switch (stragety.PROCESS_LOGIC_SC)
            {
                case "ConfigureRule":
                    locList = GetPutawayLocByConfigureRule(unity, ptruledetail, parDetailList, stragety, sku, locInvalidList, rulecondition);
                    break;
                case "CustomizedFunction":
                    break;
                case "CustomizedDll":
                    break;
                case "CustomizedProc":
                    break;
            }
            return locList;
        }

        /// <summary>
        /// 按照配置规则收集库位: the locations of the ConfigureRule strategy, as InboundFunction.GetPutawayLocByConfigureRule collects
        /// them for putaway (it reads the rule line's parameters, parDetailList, through the rule it belongs to).
        /// </summary>
        private List<string> GetPutawayLocByConfigureRule(IWmsWorkContext unity, putaway_rule_detail ptruledetail, List<putaway_rule_paras_detail> parDetailList,
            putaway_strategy stragety, sku sku, List<string> locInvalidList, string rulecondition)
        {
            // InboundFunction is resolved from the work context on each call. It receives the rule
            // line, strategy, item, exclusion list and condition, with null in its fifth argument.
            return unity.Resolve<SCM.WMS7.Service.Inbound.InboundFunction>().GetPutawayLocByConfigureRule(unity, ptruledetail, stragety, sku, null, locInvalidList, rulecondition);
        }

        /// <summary>
        /// 获取储位集合
        /// </summary>
        /// <param name="locList"></param>
        public List<PutawayLocValid> GetLocList(IWmsWorkContext unity, List<string> locList, inv_move_detail detail, putaway_rule_detail item, sku skumodel)
        {
            // Results are added in batch order, one PutawayLocValid for each location code.
            List<PutawayLocValid> preList = new List<PutawayLocValid>();//对应结果供后面处理入库用
            List<string> tempList = new List<string>();//储位编码
            foreach (var locid in locList)
            {
                tempList.Add(locid);
            }
            // The warehouse thread count sets the batch size and must be positive, because it is
            // used as a divisor.
            var thrcount = CacheMethod.GetWhThreadCount();
            // Integer division picks the case: fewer codes than threads gives one batch, otherwise
            // the ceiling is used. For example, 25 codes with 10 threads gives 3 batches of 10, 10
            // and 5. An empty list still runs one empty batch.
            decimal tCount = locList.Count / thrcount == 0 ? 1 : Math.Ceiling(Convert.ToDecimal(locList.Count) / thrcount);
            var newlocs = new List<string>(thrcount);
            for (int i = 0; i < tCount; i++)
            {
                // The same list is reused for every batch. Each batch's results are copied into
                // preList by AddRange before the next Clear runs.
                newlocs.Clear();//清空集合数据
                int j = 0;
                // The batch starts at i times the thread count and stops after the thread count is
                // reached or the codes run out.
                for (int k = i * thrcount; k < tempList.Count; k++)
                {
                    newlocs.Add(tempList[k]);
                    j++;
                    if (j == thrcount) break;
                }
                // Each location in the batch is validated as its own task, which wraps one
                // GetPutawayLocValid result in a single-element array. The login user and session
                // ID are read inside each task.
                preList.AddRange(MultiTaskFactory.GetResult<string, PutawayLocValid>(newlocs, (locId, index) =>
                {
                    return new PutawayLocValid[] {
                        (GetPutawayLocValid(locId, detail, item, skumodel, UserContext.GetLoginUser(),UserContext.GetUserSessionID(), _wh))
                    };

                }));
            };

            return preList;
        }
    }
}
