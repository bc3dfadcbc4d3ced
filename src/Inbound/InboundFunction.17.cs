/*
 * Checks whether one candidate location can take one putaway detail by running the location rules
 * named in a rule dictionary and writing each one as a numbered pass or fail entry. A
 * PutawayLocValid object holds the location's current contents and running totals. The method
 * reads it, sets its STATUS and LOG, and on success adds the incoming goods to those totals.
 * Calling it again with the same object for further details therefore checks each detail against
 * what earlier accepted details already placed there. After the rule loop come an optional SKU
 * mutex check and an optional dimension-limit check that can also set LOC_MAX_QTY.
 */
using SCM.RoleManage.DTO;
using Quantum.Application.Components;
using Quantum.Application.Entities;
using Quantum.FrameWork.Public.Context;
using Quantum.FrameWork.Public.DataAccess;
using Quantum.FrameWork.Public.Log;
using Quantum.FrameWork.Public.Validation;
using Quantum.FrameWork.Public.WorkContext;
using Quantum.FrameWork.PublicApp.Context;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Security;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Cloud;
using SCM.Contract.Common;
using SCM.Contract.Configration;
using SCM.Contract.Configration.IService;
using SCM.Contract.Log;
using SCM.Contract.Log.IService;
using SCM.Contract.Mobile;
using SCM.Contract.RoleManage;
using SCM.Contract.RoleManage.IService;
using SCM.Contract.TMS7;
using SCM.Contract.WebApi;
using SCM.Contract.WebApi.Component;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Add;
using SCM.WMS7.DTO.Api.Dto;
using SCM.WMS7.DTO.Basic;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.DTO.Store;
using SCM.WMS7.DTO.Store.Dto;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.AllocateBarcodes;
using SCM.WMS7.Service.Common.AllocateBarcodes.Strategy;
using SCM.WMS7.Service.Common.AllocateFlow;
using SCM.WMS7.Service.Common.InvenLocQuery;
using SCM.WMS7.Service.Common.LocPutawayRuleRecommend;
using SCM.WMS7.Service.Common.PutawayExecute;
using SCM.WMS7.Service.Common.SkuMutex;
using SCM.WMS7.Service.Common.TmsInterface;
using SCM.WMS7.Service.Log;
using SCM.WMS7.Service.Log.BasicService;
using SCM.WMS7.Service.Main;
using SCM.WMS7.Service.Manage.inventory;
using SCM.WMS7.Service.Manage.Outbound;
using SCM.WMS7.Service.Store;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SCM.WMS7.Service.Main.Basic;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.InvenWarehouse;
using SCM.WMS7.Service.WebWork;
using static SCM.WMS7.Service.Common.CommonMethod;

namespace SCM.WMS7.Service.Inbound
{
    public partial class InboundFunction : BaseService
    {
        /// <summary>
        /// Validates loc against the rules in locRuleDic and returns the same locvalid instance,
        /// changed in place. Only the dictionary keys select rules; a value is read only for the
        /// dimension-limit entry. The rule line item supplies the strategy and the per-rule kinds
        /// limits. skumodel supplies sizes, weight, class and group. putawayQty and
        /// assignPutInDimension give the incoming amount. generatetaskList holds tasks already
        /// planned in this run. wh is passed by ref to resolve the repository container.
        /// </summary>
        private PutawayLocValid ThreadPutawayRuleLocValidate(string loc, string buID, Dictionary<string, string> locRuleDic, putaway_detail putawaydetail, putaway_rule_detail item, sku skumodel, PutawayLocValid locvalid, WHConfigQueryDTO wh = null,
            decimal? putawayQty = null, DimensionDTO assignPutInDimension = null,
            SkuPutawayMutexService skuMutexService = null,
            List<putaway_task_detail> generatetaskList=null)
        {
            // Holds the overall failure flag. It stays false until the checks after the loop
            // decide it.
            var result = false;
            // Location statuses that may still receive goods. Normally only "OK" is allowed.
            List<string> putawayPrefix = new List<string> { "OK" };
            // Emergency putaway also accepts locations whose status is "Hold".
            if (item.PUTAWAY_STRATEGY_ID == PutawayStrategy.EmergencyPutaway.ToString()) putawayPrefix.Add("Hold");//紧急需求分区可用（HOLD否）
            // Rejects at once when the location has a status outside the allowed list, without
            // running any rule. An empty or null status is not rejected here.
            if (!string.IsNullOrEmpty(locvalid.location.STATUS) && !putawayPrefix.Contains(locvalid.location.STATUS))
            {
                // "N" marks the location as unusable. The LOG built on the next line names the
                // location.
                locvalid.STATUS = "N";
                locvalid.LOG = C.R("CustomsDeclaration_000038") + locvalid.LOC + C.R("Inbound_000087");
                return locvalid;
            }
            // errorNum numbers the failure entries and x numbers the success entries. Each starts
            // at 1 and counts up on its own, so the two logs are numbered separately.
            var errorNum = 1;
            var errorLog = new StringBuilder();
            var x = 1;
            var sLog = new StringBuilder();

            // Per-rule outcome. It is reset to true before each rule, and each case sets it false
            // on failure, except the same-* cases, where false means pass.
            bool b = true;
            // The rule names present, used only to decide whether the capacity checks should run.
            var locrules = locRuleDic.Keys.ToList();
            var valid = true;
            // When more than one of the LPN, case, quantity, volume, weight and count capacity
            // rules is present and the merge rule is also present, valid becomes false. The LPN,
            // case, quantity, volume, weight and count cases then break at once without logging
            // anything. With only one capacity rule plus the merge rule, that rule still runs.
            if (locrules.Where(a => a == "IS_LPN_CHECK" || a == "IS_CASE_CHECK" || a == "IS_QTY_CHECK" || a == "IS_VOLUME_CHECK" || a == "IS_WEIGHT_CHECK" || a == "IS_COUNT_CHECK").Count() > 1)
            {
                if (locrules.Where(a => a == "IS_MERGE_LOC").Count() > 0)
                {
                    valid = false;
                }
            }
            // Rules run in the dictionary's enumeration order, which also sets the order of the
            // log entries. Keys that match no case are ignored, because the switch has no default
            // branch.
            foreach (var item2 in locRuleDic)
            {
                // Resets the flag so that a failure in one rule does not carry into the next.
                b = true;
                switch (item2.Key)
                {
                    // Fails when the location holds any stock or any replenishment quantity not
                    // yet confirmed. Both counts must be zero to pass.
                    case "IS_EMPTY_LOC":
                        if (locvalid != null && (locvalid.LOC_QTY > 0 || locvalid.LOC_REP_UNCONFIRM_QTY > 0))
                        {
                            errorLog.AppendFormat(C.R("Inbound_000088"), errorNum);
                            errorNum += 1;
                        }
                        else
                        {
                            sLog.AppendFormat(C.R("Inbound_000089"), x);
                            x += 1;
                        }
                        break;
                    // The opposite of the empty rule: it fails only when LOC_QTY is zero, so the
                    // location must already hold stock.
                    case "IS_MERGE_LOC":
                        if (locvalid != null && locvalid.LOC_QTY == 0)
                        {
                            errorLog.AppendFormat(C.R("Inbound_000090"), errorNum);
                            errorNum += 1;
                        }
                        else
                        {
                            sLog.AppendFormat(C.R("Inbound_000091"), x);
                            x += 1;
                        }
                        break;
                    // Forbids mixing SKUs. With a SKU list of {A}, putting A passes and putting B
                    // fails. A list such as {A,B} fails for any SKU, because more than one SKU is
                    // already present. A null list passes.
                    case "IS_FORBID_MIXSKU":
                        if (locvalid.LOC_SKU_LIST != null)
                        {
                            //不允许混放
                            if (locvalid.LOC_SKU_LIST.Count > 1 || (locvalid.LOC_SKU_LIST.Count == 1 && !locvalid.LOC_SKU_LIST.Contains(putawaydetail.SKU_ID)))
                            {
                                b = false;
                            }
                        }

                        if (!b)
                        {
                            errorLog.AppendFormat(C.R("Inbound_000092"), errorNum);
                            errorNum += 1;
                        }
                        else
                        {
                            sLog.AppendFormat(C.R("Inbound_000093"), x);
                            x += 1;
                        }

                        break;
                    // Same logic as the SKU mix rule, applied to key lots. It fails when the
                    // location holds more than one key lot, or holds one key lot that differs from
                    // the detail's KEY_LOT.
                    case "IS_FORBID_MIXLOT":
                        if (locvalid.LOC_KEY_LOT_LIST != null)
                        {
                            //不允许混放
                            if (locvalid.LOC_KEY_LOT_LIST.Count > 1 || (locvalid.LOC_KEY_LOT_LIST.Count == 1 && !locvalid.LOC_KEY_LOT_LIST.Contains(putawaydetail.KEY_LOT)))
                            {
                                b = false;
                            }
                        }

                        if (!b)
                        {
                            errorLog.AppendFormat(C.R("Inbound_000094"), errorNum);
                            errorNum += 1;
                        }
                        else
                        {
                            sLog.AppendFormat(C.R("Inbound_000095"), x);
                            x += 1;
                        }
                        break;
                    // Requires that other SKUs already be present. b is set false, meaning pass,
                    // when the list is null or empty, or when it already contains this SKU. b
                    // stays true, meaning fail, only when the location holds SKUs and none of them
                    // is this one.
                    case "IS_SAME_SKU":
                        if (locvalid.LOC_SKU_LIST == null || locvalid.LOC_SKU_LIST.Count == 0 || (locvalid.LOC_SKU_LIST.Count > 0 && locvalid.LOC_SKU_LIST.Contains(putawaydetail.SKU_ID)))
                        {
                            b = false;
                        }

                        if (b)
                        {
                            errorLog.AppendFormat(C.R("Inbound_000096"), errorNum);
                            errorNum += 1;
                        }
                        else
                        {
                            sLog.AppendFormat(C.R("Inbound_000097"), x);
                            x += 1;
                        }
                        break;
                    // Same inverted logic as IS_SAME_SKU, applied to key lots. It fails only when
                    // the location holds key lots and none of them matches the detail's KEY_LOT.
                    case "IS_SAME_LOT":
                        if (locvalid.LOC_KEY_LOT_LIST == null || locvalid.LOC_KEY_LOT_LIST.Count == 0 || (locvalid.LOC_KEY_LOT_LIST.Count > 0 && locvalid.LOC_KEY_LOT_LIST.Contains(putawaydetail.KEY_LOT)))
                        {
                            b = false;
                        }

                        if (b)
                        {
                            errorLog.AppendFormat(C.R("Inbound_000098"), errorNum);
                            errorNum += 1;
                        }
                        else
                        {
                            sLog.AppendFormat(C.R("Inbound_000099"), x);
                            x += 1;
                        }
                        break;
                    // Inverted check on SKU class. It fails only when the location holds classes
                    // and none equals skumodel.SKU_CLASS_ID.
                    case "IS_SAME_SKUCALSS":
                        if (locvalid.LOC_SKU_CLASS_LIST == null || locvalid.LOC_SKU_CLASS_LIST.Count == 0 || (locvalid.LOC_SKU_CLASS_LIST.Count > 0 && locvalid.LOC_SKU_CLASS_LIST.Contains(skumodel.SKU_CLASS_ID)))
                        {
                            b = false;
                        }

                        if (b)
                        {
                            errorLog.AppendFormat(C.R("Inbound_000100"), errorNum);
                            errorNum += 1;
                        }
                        else
                        {
                            sLog.AppendFormat(C.R("Inbound_000101"), x);
                            x += 1;
                        }

                        break;
                    // Inverted check on SKU group, compared with sku_rule.SKU_GROUP1. When
                    // sku_rule is null the compared value is null, so the location passes only if
                    // its group list is empty or contains null.
                    case "IS_SAME_SKUGOUP":
                        if (locvalid.LOC_SKU_GROUP_LIST == null || locvalid.LOC_SKU_GROUP_LIST.Count == 0 || (locvalid.LOC_SKU_GROUP_LIST.Count > 0 && locvalid.LOC_SKU_GROUP_LIST.Contains(skumodel.sku_rule?.SKU_GROUP1)))
                        {
                            b = false;
                        }

                        if (b)
                        {
                            errorLog.AppendFormat(C.R("Inbound_000102"), errorNum);
                            errorNum += 1;
                        }
                        else
                        {
                            sLog.AppendFormat(C.R("Inbound_000102"), x);
                            x += 1;
                        }
                        break;
                    // Passes only when the location's own LOC_GROUP is non-empty and appears in
                    // LOC_GROUP_LIST. A null list or an empty group leaves b true, which is a
                    // fail.
                    case "IS_SAME_LOCGROUP":
                        if (locvalid.LOC_GROUP_LIST != null && !string.IsNullOrEmpty(locvalid.location.LOC_GROUP) && locvalid.LOC_GROUP_LIST.Contains(locvalid.location.LOC_GROUP))
                        {
                            b = false;
                        }

                        if (b)
                        {
                            errorLog.AppendFormat(C.R("{0}. 同货位组存放;"), errorNum);
                            errorNum += 1;
                        }
                        else
                        {
                            sLog.AppendFormat(C.R("{0}. 同货位组存放;"), x);
                            x += 1;
                        }
                        break;
                    // Limits how many distinct SKUs the location may hold, using the location's
                    // MAX_SKU_KINDS_QTY. With a limit of 3 and 3 SKUs present, 3 >= 3 fails, even
                    // when the incoming SKU is one of the three. A limit that is not positive
                    // turns the check off.
                    case "IS_SKU_KINDS_CHECK":
                        var max_sku_kinds_qty = GetDecValue(locvalid.location.MAX_SKU_KINDS_QTY);
                        var hasSkulist = (decimal)(locvalid.LOC_SKU_LIST.Count);
                        if (max_sku_kinds_qty > 0 && hasSkulist >= max_sku_kinds_qty)
                        {
                            b = false;
                        }

                        if (!b)
                        {
                            errorLog.AppendFormat(C.R("Inbound_000103"), errorNum, max_sku_kinds_qty, hasSkulist);
                            errorNum += 1;
                        }
                        else
                        {
                            sLog.AppendFormat(C.R("Inbound_000103"), x, max_sku_kinds_qty, hasSkulist);
                            x += 1;
                        }
                        break;
                    // Same threshold rule as the SKU kinds check, counting distinct key lots
                    // against MAX_LOT_KINDS_QTY.
                    case "IS_LOT_KINDS_CHECK":
                        var max_lot_Kinds_qty = GetDecValue(locvalid.location.MAX_LOT_KINDS_QTY);
                        var hasLotList = (decimal)(locvalid.LOC_KEY_LOT_LIST.Count);
                        if (max_lot_Kinds_qty > 0 && hasLotList >= max_lot_Kinds_qty)
                        {
                            b = false;
                        }

                        if (!b)
                        {
                            errorLog.AppendFormat(C.R("Inbound_000104"), errorNum, max_lot_Kinds_qty, hasLotList);
                            errorNum += 1;
                        }
                        else
                        {
                            sLog.AppendFormat(C.R("Inbound_000104"), x, max_lot_Kinds_qty, hasLotList);
                            x += 1;
                        }
                        break;
                    // Same threshold rule, counting distinct SKU classes against
                    // MAX_SKUCLASS_KINDS_QTY. hasWeight holds that class limit, not a weight.
                    case "IS_SKUCLASS_KINDS_CHECK":
                        var hasWeight = GetDecValue(locvalid.location.MAX_SKUCLASS_KINDS_QTY);
                        var hasSkuclasslist = (decimal)(locvalid.LOC_SKU_CLASS_LIST.Count);
                        if (hasWeight > 0 && hasSkuclasslist >= hasWeight)
                        {
                            b = false;
                        }

                        if (!b)
                        {
                            errorLog.AppendFormat(C.R("Inbound_000105"), errorNum, hasWeight, hasSkuclasslist);
                            errorNum += 1;
                        }
                        else
                        {
                            sLog.AppendFormat(C.R("Inbound_000105"), x, hasWeight, hasSkuclasslist);
                            x += 1;
                        }
                        break;
                    // Same threshold rule, counting distinct SKU groups against
                    // MAX_SKUGROUP_KINDS_QTY. Here hasSkuGrouplist is the limit and loc_sku_group
                    // is the current count.
                    case "IS_SKUGROUP_KINDS_CHECK":
                        var hasSkuGrouplist = GetDecValue(locvalid.location.MAX_SKUGROUP_KINDS_QTY);
                        var loc_sku_group = (decimal)(locvalid.LOC_SKU_GROUP_LIST.Count);

                        if (hasSkuGrouplist > 0 && loc_sku_group >= hasSkuGrouplist)
                        {
                            b = false;
                        }

                        if (!b)
                        {
                            errorLog.AppendFormat(C.R("Inbound_000106"), errorNum, hasSkuGrouplist, loc_sku_group);
                            errorNum += 1;
                        }
                        else
                        {
                            sLog.AppendFormat(C.R("Inbound_000106"), x, hasSkuGrouplist, loc_sku_group);
                            x += 1;
                        }
                        break;
                    case "IS_DIFFERENT_SKU_MIX_KEYLOT"://检查当前货位 同货品存放是否同关键批次
                        // The lookup key is built from the SKU owner, falling back to OWNER_ID
                        // when SKU_OWNER_ID is null, together with the SKU id. It must match how
                        // the LOC_SKU_VAILD keys were built.
                        var skuKey = CommonMethod.GenerateUniqueKey(putawaydetail.SKU_OWNER_ID ?? putawaydetail.OWNER_ID, putawaydetail.SKU_ID);

                        // Only inspects the key lots that this same SKU already has at the
                        // location. It fails when that SKU is stored under more than one key lot,
                        // or under a single key lot different from the incoming one. A SKU not yet
                        // at the location passes.
                        if (locvalid.LOC_SKU_VAILD != null && locvalid.LOC_SKU_VAILD.ContainsKey(skuKey))
                        {
                            if (locvalid.LOC_SKU_VAILD[skuKey].KEY_LOT_LIST.Count > 1 || (locvalid.LOC_SKU_VAILD[skuKey].KEY_LOT_LIST[0] != putawaydetail.KEY_LOT))
                            {
                                b = false;
                            }
                        }

                        if (!b)
                        {
                            errorLog.AppendFormat("{0}. 不同货品批次混放：已有当前货品其它关键批次;", errorNum);
                            errorNum += 1;
                        }
                        else
                        {
                            sLog.AppendFormat("{0}. 不同货品批次混放;", x);
                            x += 1;
                        }
                        break;
                    // Unlike the IS_*_KINDS_CHECK cases, the limit here comes from the rule line
                    // item, not the location, and has no positive guard. With SKU_KINDS_QTY 2 and
                    // two SKUs present, the check fails.
                    case "SKU_KINDS_QTY":
                        if ((decimal)(locvalid.LOC_SKU_LIST.Count) >= item.SKU_KINDS_QTY)
                        {
                            b = false;
                        }

                        if (!b)
                        {
                            errorLog.AppendFormat(C.R("Inbound_000107"), errorNum, item.SKU_KINDS_QTY, (decimal)(locvalid.LOC_SKU_LIST.Count));
                            errorNum += 1;
                        }
                        else
                        {
                            sLog.AppendFormat(C.R("Inbound_000107"), x, item.SKU_KINDS_QTY, (decimal)(locvalid.LOC_SKU_LIST.Count));
                            x += 1;
                        }
                        break;
                    // Rule-line limit on distinct key lots, compared with >= in the same way as
                    // SKU_KINDS_QTY.
                    case "LOT_KINDS_QTY":
                        if ((decimal)(locvalid.LOC_KEY_LOT_LIST.Count) >= item.LOT_KINDS_QTY)
                        {
                            b = false;
                        }

                        if (!b)
                        {
                            errorLog.AppendFormat(C.R("Inbound_000108"), errorNum, item.LOT_KINDS_QTY, (decimal)(locvalid.LOC_KEY_LOT_LIST.Count));
                            errorNum += 1;
                        }
                        else
                        {
                            sLog.AppendFormat(C.R("Inbound_000108"), x, item.LOT_KINDS_QTY, (decimal)(locvalid.LOC_KEY_LOT_LIST.Count));
                            x += 1;
                        }
                        break;
                    case "IS_LPN_TYPE_CHECK":

                        // Details without an LPN, or carrying the DataNull marker, skip this rule
                        // entirely and add no log entry.
                        if (string.IsNullOrEmpty(putawaydetail.LPN_ID) || putawaydetail.LPN_ID == DataNull.TheNull)
                        {
                            break;
                        }
                        var lpnExsitLocs = string.Empty;

                        //类型要一致

                        var plpn = UnityTool.GetUnityContainer(ref wh).Resolve<CrudRepository<lpn>>().GetByID(putawaydetail.LPN_ID);

                        // When the LPN record is not found, nothing is logged and the rule counts
                        // as passed.
                        if (plpn != null)
                        {
                            // Fails only when the location already has an LPN type and it differs
                            // from the incoming one. A location with no recorded type accepts any
                            // type.
                            if (!string.IsNullOrEmpty(locvalid.LOC_LPN_TYPE) && (!locvalid.LOC_LPN_TYPE.Equals(plpn.LPN_TYPE_SC)))
                            {
                                lpnExsitLocs = locvalid.LOC_LPN_TYPE;
                                b = false;
                            }
                            if (!b)
                            {
                                errorLog.AppendFormat(C.R("Inbound_000109"), errorNum, lpnExsitLocs, plpn.LPN_TYPE_SC);
                                errorNum += 1;
                            }
                            else
                            {
                                sLog.AppendFormat(C.R("Inbound_000110"), x);
                                x += 1;
                            }
                        }
                        break;
                    case "IS_LPN_CHECK":

                        // Runs only for details with a real LPN, and only when the capacity rules
                        // are enabled (valid).
                        if (string.IsNullOrEmpty(putawaydetail.LPN_ID) || putawaydetail.LPN_ID == DataNull.TheNull || !valid)
                        {
                            break;
                        }
                        decimal hasLpn = default(decimal);
                        decimal max_lpn_qty = default(decimal);

                        max_lpn_qty = GetDecValue(locvalid.location.MAX_LPN_QTY);
                        // At or above MAX_LPN_QTY, the location can still pass when this LPN is
                        // already planned here. The first task in generatetaskList with the same
                        // LPN_ID must target this loc. For example, with a limit of 2 and 2 LPNs
                        // counted, LPN L1 passes only if its first planned task is already for
                        // this location. hasLpn stays 0 in the log when under the limit.
                        if (max_lpn_qty > 0 && locvalid.LOC_LPN_COUNT >= max_lpn_qty)
                        {
                            hasLpn = locvalid.LOC_LPN_COUNT;
                            //最后判断是否 已经预存入过该箱(任务明细表)
                            if (generatetaskList != null)
                            {
                                if (generatetaskList.Any(a => a.LPN_ID == putawaydetail.LPN_ID))
                                {
                                    if (generatetaskList.First(f => f.LPN_ID == putawaydetail.LPN_ID).LOC == loc)
                                    {
                                        b = true;
                                    }
                                    else
                                    {
                                        b = false;
                                    }
                                }
                                else
                                {
                                    b = false;
                                }
                            }
                            else
                            {
                                b = false;
                            }
                        }


                        if (!b)
                        {
                            errorLog.AppendFormat(C.R("Inbound_000111"), errorNum, max_lpn_qty, hasLpn);
                            errorNum += 1;
                        }
                        else
                        {
                            sLog.AppendFormat(C.R("Inbound_000111"), x, max_lpn_qty, hasLpn);
                            x += 1;
                        }
                        break;
                    case "IS_CASE_CHECK":

                        // Same rules as the LPN check, applied to CASE_ID, MAX_CASE_QTY,
                        // LOC_CASE_COUNT and the planned tasks' CASE_ID.
                        if (string.IsNullOrEmpty(putawaydetail.CASE_ID) || putawaydetail.CASE_ID == DataNull.TheNull || !valid)
                        {
                            break;
                        }
                        decimal hasCase = default(decimal);
                        decimal max_case_qty = default(decimal);

                        max_case_qty = GetDecValue(locvalid.location.MAX_CASE_QTY);
                        // At or above the case limit, passes only when the first planned task for
                        // this case already targets loc. With no task list, it fails.
                        if (max_case_qty > 0 && locvalid.LOC_CASE_COUNT >= max_case_qty)
                        {
                            hasCase = locvalid.LOC_CASE_COUNT;
                            //最后判断是否 已经预存入过该件(任务明细表)
                            if (generatetaskList != null)
                            {
                                if (generatetaskList.Any(a => a.CASE_ID == putawaydetail.CASE_ID))
                                {
                                    if (generatetaskList.First(f => f.CASE_ID == putawaydetail.CASE_ID).LOC == loc)
                                    {
                                        b = true;
                                    }
                                    else
                                    {
                                        b = false;
                                    }
                                }
                                else
                                {
                                    b = false;
                                }
                            }
                            else
                            {
                                b = false;
                            }
                        }


                        if (!b)
                        {
                            errorLog.AppendFormat(C.R("Inbound_000112"), errorNum, max_case_qty, hasCase);
                            errorNum += 1;
                            result = true;
                        }
                        else
                        {
                            sLog.AppendFormat(C.R("Inbound_000112"), x, max_case_qty, hasCase);
                            x += 1;
                        }
                        break;
                    case "IS_QTY_CHECK":

                        // Skipped when the capacity rules are disabled by the merge-rule
                        // combination.
                        if (!valid)
                        {
                            break;
                        }
                        decimal max_qty = default(decimal);
                        decimal qty = default(decimal);

                        max_qty = GetDecValue(locvalid.location.MAX_QTY);
                        qty = locvalid.LOC_QTY;
                        // The location's MAX_QTY is stored on locvalid whether the check passes or
                        // fails. The dimension-limit block below may overwrite it.
                        locvalid.LOC_MAX_QTY = max_qty;
                        // Compares only the stock already present, without the incoming quantity.
                        // For example, MAX_QTY 100 with LOC_QTY 100 fails, and LOC_QTY 99 passes
                        // whatever the putaway size.
                        if (max_qty > 0 && qty >= max_qty)
                        {
                            b = false;
                        }


                        if (!b)
                        {
                            errorLog.AppendFormat(C.R("Inbound_000113"), errorNum, max_qty, qty);
                            errorNum += 1;
                        }
                        else
                        {
                            sLog.AppendFormat(C.R("Inbound_000113"), x, max_qty, qty);
                            x += 1;
                        }
                        break;
                    // Fails only when all three location dimensions and all three SKU dimensions
                    // are set and any SKU dimension is larger than the matching location
                    // dimension. If any value is missing, the check passes.
                    case "IS_SIZE_CHECK":
                        if (locvalid.location.LENGTH != null && locvalid.location.HEIGHT != null && locvalid.location.WIDTH != null &&
                            skumodel.LENGTH != null && skumodel.HEIGHT != null && skumodel.WIDTH != null &&
                            (skumodel.LENGTH > locvalid.location.LENGTH || skumodel.HEIGHT > locvalid.location.HEIGHT || skumodel.WIDTH > locvalid.location.WIDTH))

                        {
                            b = false;
                        }


                        if (!b)
                        {
                            errorLog.AppendFormat(C.R("Inbound_000114"), errorNum);
                            errorNum += 1;
                        }
                        else
                        {
                            sLog.AppendFormat(C.R("Inbound_000114"), x);
                            x += 1;
                        }
                        break;
                    case "IS_VOLUME_CHECK":

                        if (!valid)
                        {
                            break;
                        }
                        // Starts from the volume already at the location, including volume added
                        // by earlier accepted calls on this same locvalid.
                        var volme = locvalid.LOC_VOLUME;
                        var max_capacity_volume = GetDecValue(locvalid.location.CAPACITY_VOLUME);

                        //拿商品尺寸计算
                        if (assignPutInDimension != null)
                        {
                            // Only the explicit dimension adds incoming volume. Without it, only
                            // the existing volume is compared.
                            volme = volme + assignPutInDimension.Volume;
                        }
                        // Strictly greater fails. For example, capacity 10, existing 7 and
                        // incoming 4 give 11 > 10, which fails, while incoming 3 gives exactly 10,
                        // which passes. A capacity that is not positive turns the check off.
                        if (max_capacity_volume > 0 && volme > max_capacity_volume)
                        {
                            b = false;
                        }
                        if (!b)
                        {
                            errorLog.AppendFormat(C.R("Inbound_000115"), errorNum, max_capacity_volume, volme);
                            errorNum += 1;
                        }
                        else
                        {
                            sLog.AppendFormat(C.R("Inbound_000115"), x, max_capacity_volume, volme);
                            x += 1;
                        }
                        break;
                    case "IS_WEIGHT_CHECK":

                        if (!valid)
                        {
                            break;
                        }
                        // Same pattern as the volume check: existing weight plus any incoming
                        // dimension weight, compared with CAPACITY_WEIGHT using strict
                        // greater-than.
                        var weight = locvalid.LOC_WEIGHT;
                        var max_capacity_weight = GetDecValue(locvalid.location.CAPACITY_WEIGHT);
                        //拿商品尺寸计算
                        if (assignPutInDimension != null)
                        {
                            weight = weight + assignPutInDimension.Weight;
                        }
                        if (max_capacity_weight > 0 && weight > max_capacity_weight)
                        {
                            b = false;
                        }
                        if (!b)
                        {
                            errorLog.AppendFormat(C.R("Inbound_000116"), errorNum, max_capacity_weight, weight);
                            errorNum += 1;
                        }
                        else
                        {
                            sLog.AppendFormat(C.R("Inbound_000116"), x, max_capacity_weight, weight);
                            x += 1;
                        }
                        break;
                    case "IS_COUNT_CHECK":

                        if (!valid)
                        {
                            break;
                        }
                        // The limit here is the SKU's PALLET_QTY, not a location field.
                        var count = locvalid.LOC_COUNT;
                        var max_pallet_qty = GetDecValue(skumodel.sku_rule.PALLET_QTY);
                        //拿商品尺寸计算
                        if (assignPutInDimension != null)
                        {
                            // The incoming amount is the dimension's Count when given, otherwise
                            // putawayQty. For example, PALLET_QTY 100, LOC_COUNT 60 and putawayQty
                            // 50 give 110 > 100, which fails.
                            count = count + assignPutInDimension.Count;
                        }
                        else
                        {
                            count = count + putawayQty.Value;
                        }

                        if (max_pallet_qty > 0 && count > max_pallet_qty)
                        {
                            b = false;
                        }
                        if (!b)
                        {
                            errorLog.AppendFormat(C.R("{0}.数量限制,货品限制数量：{1}，上架后数量：{2};"), errorNum, max_pallet_qty, count);
                            errorNum += 1;
                        }
                        else
                        {
                            sLog.AppendFormat(C.R("{0}. 数量限制,货品限制数量：{1}，上架后数量：{2};"), x, max_pallet_qty, count);
                            x += 1;
                        }
                        break;
                    case "IS_NULL_ZONE":

                        // Checks whether the rest of the location's zone holds stock. It collects
                        // every other location in the same zone and the inventory rows with a
                        // positive quantity there, then adds this location's own rows from
                        // NOW_LOC_INV_DATAS.
                        var unitQuery = _unity.Resolve<CrudRepositoryBase>();
                        var locs = unitQuery.GetQueryableByQuery<location>(q => q.ZONE_ID == locvalid.location.ZONE_ID && q.LOC != locvalid.LOC, false).Select(s => s.LOC).ToList();
                        var invs = unitQuery.GetByQuery<inv_lot_loc_lpn_case>(q => locs.Contains(q.LOC) && q.INV_QTY > 0, true, true).Map<List<inv_lot_loc_lpn_case>, List<VInvLotLocLpnCaseQueryDTO>>();
                        invs.AddRange(locvalid.NOW_LOC_INV_DATAS);
                        //当前有库存的货位的上架总数 不等于 库存总数 则表示该储区当前有货
                        var invpu = invs.Where(w => w.PUTAWAY_QTY == w.INV_QTY).Count();
                        var invsum = invs.Count();
                        if (invpu != invsum)
                        {
                            // On failure, ZONE_LOCS receives every location in the zone, this one
                            // included, so the caller gets the whole zone's location list.
                            locs.Add(locvalid.LOC);
                            locvalid.ZONE_LOCS = locs;
                            b = false;
                        }
                        if (!b)
                        {
                            errorLog.AppendFormat(C.R("{0}，空储区限制，储区：{1}，当前库存总量：{2}，已存在上架库存总量：{3},跳过当前储区"), errorNum, locvalid.location.ZONE_ID, invsum, invpu);
                            errorNum += 1;
                        }
                        else
                        {
                            sLog.AppendFormat(C.R("{0}，空储区限制，储区：{1}，当前库存总量：{2}，已存在上架库存总量：{3}"), x, locvalid.location.ZONE_ID, invsum, invpu);
                            x += 1;
                        }
                        break;

                } //switch
            }   //循环

            //其它校验
            result = errorLog.ToString() != "";
            //getPutawayMutex
            if (!result && skuMutexService != null && skuMutexService.IsPutawayLocMutex(loc))
            {
                // result now reflects whether any rule wrote to errorLog. The mutex check runs
                // only when no rule failed and a mutex service was supplied, and a mutex on this
                // location fails it.
                result = true;
                errorLog.Append("货品互斥不满足");
            }

            #region IS_DIM_CHECK
            // The dimension-limit check runs only when everything so far passed, a putaway
            // quantity is known, and the rule dictionary has the limit key. The key's value is a
            // comma-separated list of PutawayLimitDim names.
            if (!result && putawayQty.HasValue && locRuleDic.ContainsKey(putawayLimitDimKey))
            {
                var limitDims = locRuleDic[putawayLimitDimKey].Split(',');
                // Starts at decimal.MaxValue so that the smallest limit among the selected
                // dimensions wins. If no listed name matches, it stays MaxValue.
                var minLimitQty = decimal.MaxValue;
                var qty = 0.0M;
                var logLimitQty = new StringBuilder();
                if (limitDims.Contains(PutawayLimitDim.Volume.ToString()))//体积校验
                {
                    // The limit for volume comes from GetSuplureQty, given the location capacity,
                    // the per-unit SKU volume and the putaway quantity. A null value is passed as
                    // 0.
                    qty = GetSuplureQty(locvalid, locvalid.location.CAPACITY_VOLUME ?? 0, skumodel.VOLUME ?? 0, putawayQty.Value);
                    minLimitQty = Math.Min(qty, minLimitQty);
                    logLimitQty.AppendFormat("重量限制数量{0},货位承重：{1}，单品重量：{2};", qty, locvalid.location.CAPACITY_VOLUME ?? 0.0M, skumodel.VOLUME ?? 0.0M);
                }
                if (limitDims.Contains(PutawayLimitDim.Weight.ToString()))//重量限制判断
                {
                    // The limit for weight is computed in the same way from CAPACITY_WEIGHT and
                    // the SKU's gross weight.
                    qty = GetSuplureQty(locvalid, locvalid.location.CAPACITY_WEIGHT ?? 0, skumodel.GROSS_WGT ?? 0, putawayQty.Value);
                    minLimitQty = Math.Min(qty, minLimitQty);
                    logLimitQty.AppendFormat("重量限制数量{0},货位承重：{1}，单品重量：{2};", qty, locvalid.location.CAPACITY_WEIGHT ?? 0.0M, skumodel.GROSS_WGT ?? 0.0M);
                }
                if (limitDims.Contains(PutawayLimitDim.Count.ToString()))
                {

                    // A PALLET_QTY of 0 means no count limit. Otherwise the limit is LOC_QTY +
                    // (PALLET_QTY - LOC_COUNT). For example, LOC_QTY 30, PALLET_QTY 100 and
                    // LOC_COUNT 40 give 90.
                    qty = skumodel.sku_rule.PALLET_QTY == 0 ? decimal.MaxValue : locvalid.LOC_QTY + (skumodel.sku_rule.PALLET_QTY.Value - locvalid.LOC_COUNT);
                    minLimitQty = Math.Min(qty, minLimitQty);
                    logLimitQty.AppendFormat("货品限制数量{0},货位货品数量：{1}，单品数量：{2};", skumodel.sku_rule.PALLET_QTY, locvalid.LOC_QTY, locvalid.LOC_COUNT);
                }

                // Only a limit of exactly zero fails. Any other minimum becomes LOC_MAX_QTY,
                // replacing the value set by IS_QTY_CHECK.
                if (minLimitQty == 0)
                {
                    result = true;
                    errorLog.Append(logLimitQty);
                }
                else
                {
                    locvalid.LOC_MAX_QTY = minLimitQty;
                    sLog.Append(logLimitQty);
                }
            }
            #endregion

            // On success, the incoming goods are added to locvalid. Later calls that reuse this
            // object for other details in the same run are then checked against the updated
            // totals, counts and lists.
            if (!result)
            {
                // The incoming weight and volume are added to the earlier figures, taken from
                // assignPutInDimension when given, else the per-unit value times putawayQty.
                locvalid.LOC_WEIGHT = locvalid.LOC_WEIGHT + (assignPutInDimension != null ? assignPutInDimension.Weight : GetDecValue(skumodel.GROSS_WGT) * (putawayQty ?? 0));
                locvalid.LOC_VOLUME = locvalid.LOC_VOLUME + (assignPutInDimension != null ? assignPutInDimension.Volume : GetDecValue(skumodel.VOLUME) * (putawayQty ?? 0));
                // Adds one per accepted detail that carries an LPN, without checking whether that
                // LPN is already counted at the location.
                if (!string.IsNullOrEmpty(putawaydetail.LPN_ID) && putawaydetail.LPN_ID != DataNull.TheNull)
                {
                    locvalid.LOC_LPN_COUNT = locvalid.LOC_LPN_COUNT + 1;
                }
                // The case count follows the same one-per-accepted-detail rule.
                if (!string.IsNullOrEmpty(putawaydetail.CASE_ID) && putawaydetail.CASE_ID != DataNull.TheNull)
                {
                    locvalid.LOC_CASE_COUNT = locvalid.LOC_CASE_COUNT + 1;
                }

                // Adds only values not already present, so the lists behave as sets. These are the
                // same lists that the mix, same-* and kinds rules read on the next call.
                if (!(locvalid.LOC_SKU_LIST.Contains(putawaydetail.SKU_ID)))
                {
                    locvalid.LOC_SKU_LIST.Add(putawaydetail.SKU_ID);
                }

                if (!(locvalid.LOC_KEY_LOT_LIST.Contains(putawaydetail.KEY_LOT)))
                {
                    locvalid.LOC_KEY_LOT_LIST.Add(putawaydetail.KEY_LOT);
                }

                if (!(locvalid.LOC_SKU_CLASS_LIST.Contains(skumodel.SKU_CLASS_ID)))
                {
                    locvalid.LOC_SKU_CLASS_LIST.Add(skumodel.SKU_CLASS_ID);
                }

                // The group value may be null when sku_rule is null, and null is then added as a
                // group.
                if (!(locvalid.LOC_SKU_GROUP_LIST.Contains(skumodel.sku_rule?.SKU_GROUP1)))
                {
                    locvalid.LOC_SKU_GROUP_LIST.Add(skumodel.sku_rule?.SKU_GROUP1);
                }
            }



            // Any failure sets STATUS "N" and writes the numbered error entries into LOG. On
            // success, STATUS "Y" is set and LOG receives the numbered pass entries. Either way,
            // LOG starts with the location code.
            if (result)
            {
                locvalid.STATUS = "N";
                locvalid.LOG = C.R("CustomsDeclaration_000038") + locvalid.LOC + C.R("Inbound_000119") + errorLog.ToString();

            }
            else
            {
                locvalid.STATUS = "Y";
                locvalid.LOG = C.R("CustomsDeclaration_000038") + locvalid.LOC + C.R("Inbound_000120") + sLog.ToString();
            }

            // Returns the same instance that was passed in. Callers holding locvalid already see
            // every change made above.
            return locvalid;
        }
    }
}
