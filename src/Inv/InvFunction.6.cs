/*
 * Allocates inventory to one stock transfer order line and turns the result into pick rows. It
 * first checks the header and line status and the open quantity. It then takes an allocation rule
 * from the SKU, or from the owner if the SKU has none. With a rule, each rule step yields
 * candidate inventory rows, and each row gets a quantity from pack, tolerance and allocate-control
 * logic. Without a rule, inventory is searched using the line's own attributes and taken greedily.
 * Every accepted row becomes an inv_otransfer_opick_detail and an inventory transaction record,
 * while the line's allocated quantity and status are changed in place. The pick rows are added to
 * the unit of work's context in one AddRange, and the line is written through IOutboundSql, where
 * any count other than one updated row throws.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using AutoMapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Quantum.FrameWorkCore.Cache;
using System.Data.Common;
using Dapper;
using Autofac;
using Newtonsoft.Json;
using SCM.RoleManage.DTO;
using SCM.RoleManage.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Model.Models;
using System.Collections.Concurrent;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.WebWork.Inv.InvOTransfer;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Common;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore;
using SCM.WMS7.DTO.WebWork.Inv.Inventories;
using SCM.WMS7.DTO.WebWork.Inv.Sku;
using SCM.WMS7.DTO.WebWork.In.Receipt;
using SCM.WMS7.DTO.WebWork.In.LPNRegister;
using System.Net.Http;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO.WebWork.In.ShipNotice;
using SCM.WMS7.DTO.WebWork.In.Inspection;
using SCM.WMS7.DTO.WebWork.Out.PickTicket;
using SCM.Contract.WMS7;
using SCM.Contract.Common;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.WebWork.Charge;
using System.Security.Cryptography;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.WebWork.Charge.ChargeInvokeInvoice;
using SCM.WMS7.DTO.WebWork.In;
using SCM.WMS7.DTO.WebWork.Out;
using WMS7.WebApiDTO.Out.PackList;
using SCM.WMS7.DTO.WebWork.Inv.LGB;
using SCM.WMS7.DTO.WebWork.Inv;
using SCM.WMS7.DTO.WebWork.TMS7.DispatchList;
using SCM.WMS7.DTO.WebWork.Inv.ParameterSettings;
using SCM.WMS7.DTO.WebWork.Inv.TanZhuang;
using Quantum.FrameWorkCore.ApiClient;
using SCM.WMS7.Service.Inv;
using IdentityModel.Client;
using Task = System.Threading.Tasks.Task;
using System.Transactions;
using System.Text.Encodings.Web;
using SCM.Contract.Cloud.DTO;
using System.Data;
using Aop.Api.Domain;
using Quantum.Framework;
using Aliyun.OSS.Model;
using SCM.Contract.WebApi;
using ZXing;
using SCM.Contract.ConvertValue;
using SCM.Contract.RoleManage;
using SCM.Contract.Cloud;
using SCM.WMS7.Service.Outbound;
using Infrastructure.Utility.WebClient;
using SCM.WMS7.Service.Integration.L;
using SCM.Contract.WMS7.IService;
using DUNS;
using SCM.Contract.Message;
using Quantum.Framework.Log;
using SCM.Contract.Log;
using SCM.WMS7.Service.MQ;
using SCM.WMS7.Service.Mobile;
using Infrastructure.ThirdParty.AmapMap.Model.Toll;
using Quartz.Util;
using Infrastructure.ThirdParty.Kuaidi100;
using SCM.WMS7.Service.Third.GALRITEC;
using SCM.WMS7.Service.Third.Excel;
using Quantum.Applications;
using FastReport;
using Quantum.FrameWorkCore.Node;
using SCM.WMS7.Service.Inv.InventoryCheck;
using Infrastructure.Utility.Util;
using System.Net.Http.Headers;
using System.Net.Mime;
using Infrastructure.Utility.AliCloud.OSS;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Quantum.FrameWorkCore.Core;
using System.Net.Sockets;
using SCM.WMS7.Service.Third.Kuaidi100;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvFunction : BaseService
    {

        /// <summary>
        /// 执行移库单分配
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="item"></param>
        /// <param name="userID"></param>
        /// <param name="dicLogBusinessList">批量并发库存日志参数</param>
        /// <param name="businessId">批量并发库存操作ID</param>
        /// <returns></returns>
        public void ExecuteOtransferAllocate(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, inv_otransfer_detail item, string userID, WHConfigQueryDTO whModel = null, Dictionary<string, List<string>> dicLogBusinessList = null, string businessId = null)
        {
            // 准备需要的Repository
            var invOtransferRepository = unity.Resolve<CrudRepository<inv_otransfer>>();
            var invOtransferDetailRepository = unity.Resolve<CrudRepository<inv_otransfer_detail>>();
            var invOtransferOpickDetailRepository = unity.Resolve<CrudRepository<inv_otransfer_opick_detail>>();
            var repositoryVinventory = unity.Resolve<CrudRepository<vinventory>>();
            // Supplies PublicAllocateFunc, GetSearchParaByModel and GetInvOtransferDetailStatus,
            // which drive the two allocation branches below.
            var instance = unity.Resolve<InvCommonMethod>();
            var transRecord = unity.Resolve<Common.InvTransRecord>();
            var skuRuleRepository = unity.Resolve<CrudRepository<sku_rule>>();
            var ownerReposity = unity.Resolve<CrudRepository<owner>>();
            // Used only to put the display name of the cancelled status into that error message.
            var otransferStatus = new SysCodeSetting(SysCodeSetting.OTRANSFER_STATUS, null);
            // Running total of the quantity on every pick row created in this call. It is passed
            // to the final line update and, for allocate control "40" or "20", compared with
            // ORIGINAL_QTY.
            decimal toTtransferQty = 0;

            // The line is reloaded by key, and this reloaded row (details) is the one whose
            // allocated quantity and status are changed and written. The passed item still
            // supplies the remaining quantity and the TO_ SKU and owner fields.
            var details = invOtransferDetailRepository.GetByID(item.OTRANSFER_ID, item.LINE_ID);
            var transfers = invOtransferRepository.GetByID(details.OTRANSFER_ID);
            if (transfers == null)
            {
                throw new BusinessException(C.R("Inv_000080"));
            }
            // Closed and cancelled headers are rejected before any inventory is touched, so
            // nothing is allocated or recorded for them.
            if (transfers.OTRANSFER_STATUS_SC.Equals(InvOtransferStatus.Closed))
            {
                throw new BusinessException(C.R("Inv_000081"));
            }
            if (transfers.OTRANSFER_STATUS_SC.Equals(CommonStatus.Cancelled))
            {
                throw new BusinessException(string.Format(C.R("Inv_000113"), otransferStatus.GetDetailName(CommonStatus.Cancelled.ToString())));
            }
            // Allocation may only start or continue from New, PartAllocated, PartConfirmed or
            // status 180. Any other line status gets the same error as a line with nothing open.
            if (!details.OTRANSFER_STATUS_SC.Equals(InvOtransferStatus.New) && !details.OTRANSFER_STATUS_SC.Equals(InvOtransferStatus.PartAllocated) && !details.OTRANSFER_STATUS_SC.Equals(InvOtransferStatus.PartConfirmed) && details.OTRANSFER_STATUS_SC != 180)
            {
                throw new BusinessException(C.R("Inv_000082"));
            }
            // Open quantity is ordered minus allocated minus confirmed. For example, 100 ordered
            // with 60 allocated and 40 confirmed leaves 0, so the call throws.
            if (CommonMethod.GetDecValue(details.OTRANSFER_QTY) - CommonMethod.GetDecValue(details.OTRANSFER_ALLOCATED_QTY) - CommonMethod.GetDecValue(details.OTRANSFER_CONFIRM_QTY) <= 0)
            {
                throw new BusinessException(C.R("Inv_000082"));
            }

            // Difference tolerance is on by default. Only an explicit "N" in setting SYS-10054 for
            // this owner turns it off. A missing setting leaves it on.
            var isDiff = true;

            //是否允许货主出现差异
            var setting10054 = CacheMethod.GetSetting("SYS-10054", details.OWNER_ID, unity);
            if (setting10054 != null && setting10054.VALUE == "N")
            {
                isDiff = false;
            }

            // The SKU rule wins over the owner rule. If neither has an ALLOCATE_RULE_ID, the
            // string stays empty and the else branch searches inventory directly.
            string allocRuleID = "";
            var skuSku = skuRuleRepository.GetByID(details.SKU_OWNER_ID, details.SKU_ID);
            if (skuSku != null && !string.IsNullOrEmpty(skuSku.ALLOCATE_RULE_ID))
            {
                allocRuleID = skuSku.ALLOCATE_RULE_ID;
            }
            else
            {
                var ownerSku = ownerReposity.GetByID(details.OWNER_ID);
                if (ownerSku != null && !string.IsNullOrEmpty(ownerSku.ALLOCATE_RULE_ID))
                {
                    allocRuleID = ownerSku.ALLOCATE_RULE_ID;
                }
            }

            List<vinventory> vinventoryList = new List<vinventory>();
            //移库单需要分配的数量
            decimal otransferQty = CommonMethod.GetDecReduce(item.OTRANSFER_QTY, item.OTRANSFER_ALLOCATED_QTY, item.OTRANSFER_CONFIRM_QTY);
            if (!String.IsNullOrEmpty(allocRuleID))
            {
                Dictionary<allocate_rule_detail, string> dicAllocatedVinventoryId = new Dictionary<Model.Models.allocate_rule_detail, string>();
                // Each entry pairs a rule step with the string that GetDataObjectList runs to load
                // that step's candidate inventory. An empty result means the rule found nothing,
                // and the call throws.
                dicAllocatedVinventoryId = instance.PublicAllocateFunc(allocRuleID, details, otransferQty, unity, _unitofWork, userID) as Dictionary<allocate_rule_detail, string>;
                if (dicAllocatedVinventoryId.Count == 0)
                {
                    throw new BusinessException(C.R("Inv_000084"));
                }
                // Gathers pick rows from every rule step, so they can be added in one AddRange
                // after all steps have run. diffQty keeps the last step's tolerance unless the
                // control-specific rule after the loop replaces it.
                List<inv_otransfer_opick_detail> itemList1AX = new List<inv_otransfer_opick_detail>();
                decimal diffQty = 0;
                foreach (var ruleDetail in dicAllocatedVinventoryId)
                {
                    // Each rule step replaces the candidate list. The rows are not merged across
                    // steps.
                    vinventoryList = _unitofWork.DataContext.GetDataObjectList<vinventory>(ruleDetail.Value);
                    // Runs before the positive-quantity filter on the next line, so only rows
                    // whose AVAILABLE_QTY is still above zero after this call can be allocated.
                    ProcessStockupVinventory(vinventoryList, item.SKU_OWNER_ID,
                        ProcessStockupFunctionEnum.AllocateVinventory.ToString(), unity, "AVAILABLE_QTY", item.SKU_ID, dicLogBusinessList, businessId);
                    vinventoryList = vinventoryList.Where(n => n.AVAILABLE_QTY > 0).ToList();
                    if (vinventoryList != null && vinventoryList.Count > 0)
                    {
                        // For sales-ratio lines, the candidates go through MatchingSort with the
                        // remaining quantity and this step's ALLOCATE_DIFF_QTY, and its result
                        // replaces the list that is iterated.
                        if (details.ALLOCATE_CONTROL == AllocateControl.AllocateSales)//按单比分配
                        {
                            vinventoryList = CommonMethod.MatchingSort(vinventoryList.Select(s => new MatchingEntity<vinventory>(s, s.AVAILABLE_QTY.Value)).ToList(), otransferQty, CommonMethod.GetDecValue(ruleDetail.Key.ALLOCATE_DIFF_QTY));
                        }

                        //现可用 总量
                        decimal? canAllocatedQty = vinventoryList.Sum(s => s.AVAILABLE_QTY);

                        foreach (var newInventory in vinventoryList)
                        {
                            if (newInventory.AVAILABLE_QTY == 0)
                                continue;
                            // With PACK_FACTOR of zero, a row is used only if it alone covers the
                            // whole remaining quantity. For example, if 30 is needed, a row of 20
                            // is skipped and a row of 50 is used.
                            if (details.PACK_FACTOR == 0 && newInventory.AVAILABLE_QTY < otransferQty)
                                continue;
                            decimal AVAILABLE_QTY = CommonMethod.GetDecValue(newInventory.AVAILABLE_QTY);
                            // The pick row starts as a copy of the transfer line. The inventory
                            // row is then mapped over it using the "FROM_" prefix, so the source
                            // location and stock fields come from the inventory found.
                            var copy_item = CommonMethod.MapData<inv_otransfer_detail, inv_otransfer_opick_detail>(item, new inv_otransfer_opick_detail());
                            copy_item = CommonMethod.MapData<vinventory, inv_otransfer_opick_detail>(newInventory, copy_item, null,
                                "FROM_", false, false, true);
                            copy_item.OTRANSFER_STATUS_SC = CommonStatus.New;
                            // For LOT, KEY_LOT, TO_LOC, TO_LPN_ID and TO_CASE_ID, a value set on
                            // the line wins. When the line leaves one blank, the inventory row's
                            // own value is used, so by default the target is where the stock
                            // already is.
                            if (String.IsNullOrEmpty(details.LOT))
                            {
                                copy_item.LOT = newInventory.LOT;
                            }
                            else
                            {
                                copy_item.LOT = details.LOT;
                            }
                            if (String.IsNullOrEmpty(details.KEY_LOT))
                            {
                                copy_item.KEY_LOT = newInventory.KEY_LOT;
                            }
                            else
                            {
                                copy_item.KEY_LOT = details.KEY_LOT;
                            }

                            copy_item.OTRANSFER_STATUS_SC = InvOtransferStatus.New;
                            if (String.IsNullOrEmpty(details.TO_LOC))
                            {
                                copy_item.TO_LOC = newInventory.LOC;
                            }
                            else
                            {
                                copy_item.TO_LOC = details.TO_LOC;
                            }

                            if (CommonMethod.CheckIsNull(details.TO_LPN_ID))
                            {
                                copy_item.TO_LPN_ID = newInventory.LPN_ID;
                            }
                            else
                            {
                                copy_item.TO_LPN_ID = details.TO_LPN_ID;
                            }

                            if (CommonMethod.CheckIsNull(details.TO_CASE_ID))
                            {
                                copy_item.TO_CASE_ID = newInventory.CASE_ID;
                            }
                            else
                            {
                                copy_item.TO_CASE_ID = details.TO_CASE_ID;
                            }
                            // Target SKU and owner always come from the passed item, whichever
                            // inventory row was chosen.
                            copy_item.TO_SKU_ID = item.TO_SKU_ID;
                            copy_item.TO_SKU_NAME = item.TO_SKU_NAME;
                            copy_item.TO_OWNER_ID = item.TO_OWNER_ID;
                            copy_item.TO_SKU_OWNER_ID = item.TO_SKU_OWNER_ID;
                            // Each pick row gets its own GUID in the "N" format: 32 hex digits
                            // without dashes.
                            copy_item.GUID = Guid.NewGuid().ToString("N");
                            decimal allocateQty = 0;
                            // Only allocate controls other than "40" and sales ratio work out a
                            // partial quantity. Those two take the row's whole available stock in
                            // the else branch.
                            if (details.ALLOCATE_CONTROL != "40" && details.ALLOCATE_CONTROL != AllocateControl.AllocateSales)
                            {
                                // For whole-pack rules the quantity is whole packs only, capped by
                                // both the stock and the order. For example, 25 available with a
                                // pack of 4 and 18 still open gives floor 6 and floor 4, so 16 is
                                // allocated. When either count is under 1, allocateQty stays 0
                                // and the row is skipped below.
                                if (ruleDetail.Key.PACKAGE_LEVEL_SC != "1")//取整件 大于等于整托（箱）时，按包装数整除，否则， 后续分配如果超过数量则分配不成功，导致库存重复分配，使得库存锁定
                                {
                                    // A missing or zero PACK_QTY leaves allocateQty at 0, so the
                                    // row is skipped by the zero check further down.
                                    var pickQty = CommonMethod.GetDecValue(details.PACK_QTY);
                                    if (details != null && pickQty > 0)
                                    {
                                        var qty = Math.Floor(AVAILABLE_QTY / pickQty);
                                        var orderQty = Math.Floor(otransferQty / pickQty);
                                        if (qty >= 1 && orderQty >= 1)
                                        {
                                            if (qty > orderQty)
                                            {
                                                allocateQty = orderQty * pickQty;
                                            }
                                            else
                                            {
                                                allocateQty = qty * pickQty;
                                            }
                                        }
                                        // The pick row takes the line's pack size and UOM, not the
                                        // inventory row's.
                                        copy_item.PACK_QTY = pickQty;
                                        copy_item.UOM_ID = details.UOM_ID;
                                    }
                                }
                                else//取零件，如果允许差异且分配不够 剩余数量-允许差异数量不为0则分配整批拆零
                                {
                                    // A whole-package step only takes stock that sits on an LPN or
                                    // in a case, and it takes all of it, ignoring the remaining
                                    // order quantity.
                                    if (ruleDetail.Key.IS_WHOLE_PACKAGE == "Y")
                                    {
                                        if (CommonMethod.CheckIsNull(copy_item.LPN_ID) && CommonMethod.CheckIsNull(copy_item.CASE_ID))
                                        {
                                            continue;//不产生局部垃圾数据
                                        }
                                        // With tolerance on, the row is skipped if it exceeds
                                        // ordered minus allocated plus ALLOCATE_DIFF_QTY. For
                                        // example, ordered 100, allocated 0 and diff 5: a row of
                                        // 104 is taken, a row of 106 is skipped. With tolerance
                                        // off there is no upper limit.
                                        allocateQty = CommonMethod.GetDecValue(AVAILABLE_QTY);                                  //则此次分配时不能允许ordQty的限制，因为可能会随着差异分配变成0
                                        if (isDiff &&                                                                                                  //允许差异
                                           allocateQty > CommonMethod.GetDecPlus(CommonMethod.GetDecReduce(details.OTRANSFER_QTY, details.OTRANSFER_ALLOCATED_QTY), ruleDetail.Key.ALLOCATE_DIFF_QTY))     //剩余量 大于 允许差异量
                                        {
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        // Loose picking takes the smaller of the row's stock and
                                        // the remaining quantity. For example, 30 left and 50 on
                                        // hand gives 30. 30 left and 20 on hand gives 20.
                                        if (AVAILABLE_QTY >= otransferQty)
                                        {
                                            allocateQty = otransferQty;
                                        }
                                        else//分配不够
                                        {
                                            allocateQty = AVAILABLE_QTY;
                                        }
                                    }
                                }


                                // A zero quantity means the row is skipped without creating a pick
                                // row or an inventory record.
                                if (allocateQty == 0)
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                // The whole row is taken. canAllocatedQty falls by the same amount
                                // so the sales-ratio checks can tell when the candidates run out.
                                allocateQty = AVAILABLE_QTY;
                                canAllocatedQty -= AVAILABLE_QTY;
                            }

                            // The pick quantity is capped at the row's positive stock before being
                            // subtracted from the remaining quantity.
                            copy_item.OTRANSFER_QTY = allocateQty;
                            if (copy_item.OTRANSFER_QTY > AVAILABLE_QTY && AVAILABLE_QTY > 0)
                            {
                                copy_item.OTRANSFER_QTY = AVAILABLE_QTY;
                            }
                            otransferQty = CommonMethod.GetDecReduce(otransferQty, copy_item.OTRANSFER_QTY);

                            // When a tolerance rule below closes the line, this flag is set. The
                            // current row is then dropped: no pick row, no inventory record and no
                            // change to the allocated quantity.
                            bool allocatedByDiff = false;
                            if (details.ALLOCATE_CONTROL != "40" && details.ALLOCATE_CONTROL != AllocateControl.AllocateSales)
                            {
                                if (isDiff)//允许差异
                                {
                                    // This rule only applies when the step allows a positive
                                    // difference smaller than the line's ordered quantity. For an
                                    // AllocateAble line, a failed CheckAllocateControl skips this
                                    // row.
                                    if (CommonMethod.GetDecValue(ruleDetail.Key.ALLOCATE_DIFF_QTY) > 0
                                            && CommonMethod.GetDecValue(ruleDetail.Key.ALLOCATE_DIFF_QTY) < details.OTRANSFER_QTY)
                                    {
                                        try
                                        {
                                            //这里需要比较分配量与单据量，不能超过差异设置中的正负向量
                                            if (details.ALLOCATE_CONTROL == AllocateControl.AllocateAble)
                                                CommonMethod.CheckAllocateControl(details.ALLOCATE_CONTROL, CommonMethod.GetDecValue(details.OTRANSFER_ALLOCATED_QTY), CommonMethod.GetDecValue(details.ORIGINAL_QTY));
                                        }
                                        catch
                                        {
                                            continue;
                                        }

                                        // Uses the allocated quantity from before this row. For
                                        // example, ordered 100, already allocated 103 and diff 5
                                        // is over by 3, within 5, so the line is closed as
                                        // Allocated and the row is not used.
                                        if (CommonMethod.GetDecReduce(details.OTRANSFER_ALLOCATED_QTY, details.OTRANSFER_QTY) > 0
                                            && Math.Abs(CommonMethod.GetDecReduce(details.OTRANSFER_ALLOCATED_QTY, details.OTRANSFER_QTY)) <= ruleDetail.Key.ALLOCATE_DIFF_QTY)
                                        {
                                            ModifyQtyByPack(details);
                                            details.OTRANSFER_STATUS_SC = InvOtransferStatus.Allocated;
                                            otransferQty = 0;
                                            allocatedByDiff = true;
                                        }
                                    }
                                }
                                else if (details.ALLOCATE_CONTROL == AllocateControl.AllocateAble &&
                                    CommonMethod.GetDecReduce(CommonMethod.GetDecPlus(details.OTRANSFER_ALLOCATED_QTY, copy_item.OTRANSFER_QTY), details.OTRANSFER_QTY) > 0)
                                {
                                    ModifyQtyByPack(details);
                                    details.OTRANSFER_STATUS_SC = InvOtransferStatus.Allocated;
                                    otransferQty = 0;
                                    allocatedByDiff = true;
                                }
                            }

                            if (!allocatedByDiff)
                            {
                                // The row is counted now. The tolerance checks below may still
                                // take it back off and skip the row.
                                details.OTRANSFER_ALLOCATED_QTY += copy_item.OTRANSFER_QTY;

                                bool statusByDiff = false;
                                // The tolerance check runs for non-sales lines when tolerance is
                                // on. For sales-ratio lines it runs once the candidates are used
                                // up or nothing remains. It never runs for "40".
                                if (details.ALLOCATE_CONTROL != "40"
                                    && ((details.ALLOCATE_CONTROL != AllocateControl.AllocateSales && isDiff)
                                        || (details.ALLOCATE_CONTROL == AllocateControl.AllocateSales && (canAllocatedQty == 0 || otransferQty <= 0))))
                                {
                                    diffQty = CommonMethod.GetDecValue(ruleDetail.Key.ALLOCATE_DIFF_QTY);
                                    // Open quantity after this row. A negative value means the
                                    // line is now over-allocated.
                                    decimal openQty = CommonMethod.GetDecReduce(details.OTRANSFER_QTY, details.OTRANSFER_ALLOCATED_QTY, details.OTRANSFER_CONFIRM_QTY);
                                    if (diffQty > 0)
                                    {
                                        statusByDiff = true;
                                        // Within tolerance, for example ordered 100, allocated 97
                                        // and diff 5, leaving 3 open, the line is checked against
                                        // ORIGINAL_QTY and closed as Allocated. If the check fails
                                        // on an AllocateAble line, the row is undone and skipped.
                                        // For other controls the failure is ignored and the status
                                        // is left as it was.
                                        if (diffQty >= Math.Abs(openQty))
                                        {
                                            try
                                            {
                                                CommonMethod.CheckAllocateControl(details.ALLOCATE_CONTROL, CommonMethod.GetDecValue(details.OTRANSFER_ALLOCATED_QTY), CommonMethod.GetDecValue(details.ORIGINAL_QTY));
                                                ModifyQtyByPack(details);
                                                details.OTRANSFER_STATUS_SC = InvOtransferStatus.Allocated;
                                                otransferQty = 0;
                                            }
                                            catch (Exception)
                                            {
                                                if (details.ALLOCATE_CONTROL == AllocateControl.AllocateAble)
                                                {
                                                    details.OTRANSFER_ALLOCATED_QTY -= copy_item.OTRANSFER_QTY;
                                                    otransferQty = CommonMethod.GetDecPlus(otransferQty, copy_item.OTRANSFER_QTY);
                                                    continue;
                                                }
                                            }
                                        }
                                        else if (openQty < 0)
                                        {
                                            details.OTRANSFER_ALLOCATED_QTY -= copy_item.OTRANSFER_QTY;
                                            otransferQty = CommonMethod.GetDecPlus(otransferQty, copy_item.OTRANSFER_QTY);
                                            continue;
                                        }
                                    }
                                }

                                // Without a tolerance decision, the status follows the plain
                                // totals: allocated at least ordered gives Allocated, otherwise
                                // PartAllocated.
                                if (!statusByDiff)
                                {
                                    //分配后是否已全部分配
                                    if (CommonMethod.GetDecReduce(details.OTRANSFER_ALLOCATED_QTY, details.OTRANSFER_QTY) >= 0)
                                    {
                                        details.OTRANSFER_STATUS_SC = InvOtransferStatus.Allocated;
                                    }
                                    else
                                    {
                                        details.OTRANSFER_STATUS_SC = InvOtransferStatus.PartAllocated;
                                    }
                                }

                                // This CheckAllocateControl is not caught, so a failure here ends
                                // the whole call with an exception.
                                if (details.OTRANSFER_STATUS_SC == InvOtransferStatus.Allocated)
                                {
                                    //检测是否足够的库存分配
                                    CommonMethod.CheckAllocateControl(details.ALLOCATE_CONTROL, CommonMethod.GetDecValue(details.OTRANSFER_ALLOCATED_QTY), CommonMethod.GetDecValue(details.ORIGINAL_QTY));
                                    ModifyQtyByPack(details);
                                }

                                // With a positive PACK_FACTOR, the target quantity is the pick
                                // quantity times the factor, for example 12 × 2 = 24. Otherwise
                                // the line's TO_OTRANSFER_QTY is copied unchanged.
                                copy_item.TO_OTRANSFER_QTY = details.PACK_FACTOR > 0 ? copy_item.OTRANSFER_QTY * details.PACK_FACTOR : details.TO_OTRANSFER_QTY;
                                copy_item.TO_KEY_LOT = "";
                                copy_item.TO_LOT = "";
                                // CheckQty, ConvertNULL and AutoFillModelData run on the finished
                                // pick row before it is collected for the AddRange.
                                CommonMethod.CheckQty(copy_item);
                                CommonMethod.ConvertNULL(copy_item, true);
                                AutoFillModelData(copy_item);
                                itemList1AX.Add(copy_item);

                                // The inventory record is written once per accepted row, as soon
                                // as the row is accepted. The rows reach the context only in the
                                // AddRange after all steps.
                                toTtransferQty += (decimal)copy_item.OTRANSFER_QTY;
                                transRecord.ExecuteSpInventory(_unitofWork, copy_item, "inv_otransfer_opick_detail", "N", InvOperationType.TransferAllocate, CommonMethod.GetDecValue(copy_item.OTRANSFER_QTY));
                                // Ensures an accepted row never leaves the line in a status other
                                // than PartAllocated or Allocated.
                                if (details.OTRANSFER_STATUS_SC != InvOtransferStatus.PartAllocated && details.OTRANSFER_STATUS_SC != InvOtransferStatus.Allocated)
                                {
                                    details.OTRANSFER_STATUS_SC = InvOtransferStatus.PartAllocated;
                                }
                            }

                            // When nothing remains, this step's loop stops, but later rule steps
                            // still run. If the line was closed by tolerance without any row, a
                            // blank placeholder row is added so the count check below does not
                            // throw.
                            if (details.ALLOCATE_CONTROL != "40" && otransferQty <= 0)
                            {
                                if (itemList1AX.Count == 0)
                                {
                                    itemList1AX.Add(new inv_otransfer_opick_detail());
                                }
                                break;
                            }
                        }
                    }
                }

                if (itemList1AX.Count > 0)
                {
                    // Only the first row's OTRANSFER_ID is checked. When it is empty, as in the
                    // placeholder case, nothing is added to the context.
                    if (!string.IsNullOrEmpty(itemList1AX.FirstOrDefault().OTRANSFER_ID))
                    {
                        _unitofWork.DataContext.inv_otransfer_opick_detail.AddRange(itemList1AX);
                    }

                    {
                        var cache = CacheManager.GetCache();
                        var whinfo = CommonHelper.GetWarehouseFromSession();
                        // The warehouse database type comes from whModel when one is given,
                        // otherwise from the session warehouse. It selects which IOutboundSql
                        // implementation does the update.
                        var dataBase = whModel != null ? whModel.WH_DATABASE_TYPE.ToUpper() : whinfo.WH_DATABASE_TYPE.ToUpper();
                        // For "40" and "20", diffQty becomes the amount picked beyond
                        // ORIGINAL_QTY, never below 0. For example, picking 105 against 100 gives
                        // 5, and picking 95 gives 0. For other controls it keeps the last step's
                        // tolerance value.
                        if (details.ALLOCATE_CONTROL == "40" || details.ALLOCATE_CONTROL == "20")
                        {
                            diffQty = CommonMethod.GetDecReduce(toTtransferQty, details.ORIGINAL_QTY);
                            if (diffQty < 0)
                            {
                                diffQty = 0;
                            }
                        }
                        // AllocateAble and "40" lines always end as Allocated here, whatever
                        // quantity was actually found.
                        if (details.ALLOCATE_CONTROL == AllocateControl.AllocateAble || details.ALLOCATE_CONTROL == "40")
                        {
                            ModifyQtyByPack(details);
                            details.OTRANSFER_STATUS_SC = InvOtransferStatus.Allocated;
                        }
                        details.TRANSACTION_ID = businessId;
                        // The line update must affect exactly one row. Any other count throws,
                        // which stops the call after the pick rows were added and the inventory
                        // records were written.
                        if (unity.Resolve<IOutboundSql>(dataBase).InvOTransferAllocateUpdateInvOTransferDetail(details, toTtransferQty, diffQty) != 1)
                        {
                            throw new BusinessException(C.R("Inv_000098"));
                        }
                    }
                }
                else
                {
                    // Reached when no rule step produced any row, including the placeholder.
                    throw new BusinessException(C.R("Processor_000031"));
                }
            }
            else
            {
                vinventory searchCondition = new vinventory();
                // When LOT, LOC, LPN_ID and CASE_ID are all set, only those four fields filter the
                // search, with no owner or SKU filter. Otherwise owner and SKU are always
                // filtered, plus every attribute the line sets.
                if (!string.IsNullOrEmpty(details.LOT) && !string.IsNullOrEmpty(details.LOC) &&
                    !string.IsNullOrEmpty(details.LPN_ID) && !string.IsNullOrEmpty(details.CASE_ID))
                {
                    //2022/07/25 简化搜索条件，该单据必须是此库存订单的精确。
                    searchCondition.LOT = details.LOT;
                    searchCondition.LOC = details.LOC;
                    searchCondition.LPN_ID = details.LPN_ID;
                    searchCondition.CASE_ID = details.CASE_ID;
                }
                else
                {
                    searchCondition.OWNER_ID = details.OWNER_ID;
                    searchCondition.SKU_ID = details.SKU_ID;

                    if (!string.IsNullOrEmpty(details.LOT))
                    {
                        searchCondition.LOT = details.LOT;
                    }
                    if (!string.IsNullOrEmpty(details.KEY_LOT))
                    {
                        searchCondition.KEY_LOT = details.KEY_LOT;
                    }
                    if (!string.IsNullOrEmpty(details.RECEIPT_ID))
                    {
                        searchCondition.RECEIPT_ID = details.RECEIPT_ID;
                    }
                    if (CommonMethod.GetDecValue(details.RECEIPT_LINE_ID) > 0)
                    {
                        searchCondition.RECEIPT_LINE_ID = details.RECEIPT_LINE_ID;
                    }
                    if (!string.IsNullOrEmpty(details.LOC))
                    {
                        searchCondition.LOC = details.LOC;
                    }
                    if (!CommonMethod.CheckIsNull(details.LPN_ID))
                    {
                        searchCondition.LPN_ID = details.LPN_ID;
                    }
                    if (!CommonMethod.CheckIsNull(details.CASE_ID))
                    {
                        searchCondition.CASE_ID = details.CASE_ID;
                    }
                    if (!string.IsNullOrEmpty(details.EXTERNAL_LOT))
                    {
                        searchCondition.EXTERNAL_LOT = details.EXTERNAL_LOT;
                    }
                    if (!string.IsNullOrEmpty(details.SKU_PROPERTY))
                    {
                        searchCondition.SKU_PROPERTY = details.SKU_PROPERTY;
                    }

                    // Dates filter only when they differ from default(DateTime), so an unset date
                    // never restricts the search.
                    if (details.PRODUCE_DATE != default(DateTime))
                    {
                        searchCondition.PRODUCE_DATE = details.PRODUCE_DATE;
                    }
                    if (details.EXPIRE_DATE != default(DateTime))
                    {
                        searchCondition.EXPIRE_DATE = details.EXPIRE_DATE;
                    }

                    if (!string.IsNullOrEmpty(details.LOT_ATTR01))
                    {
                        searchCondition.LOT_ATTR01 = details.LOT_ATTR01;
                    }
                    if (!string.IsNullOrEmpty(details.LOT_ATTR02))
                    {
                        searchCondition.LOT_ATTR02 = details.LOT_ATTR02;
                    }
                    if (!string.IsNullOrEmpty(details.LOT_ATTR03))
                    {
                        searchCondition.LOT_ATTR03 = details.LOT_ATTR03;
                    }
                    if (!string.IsNullOrEmpty(details.LOT_ATTR04))
                    {
                        searchCondition.LOT_ATTR04 = details.LOT_ATTR04;
                    }
                    if (!string.IsNullOrEmpty(details.LOT_ATTR05))
                    {
                        searchCondition.LOT_ATTR05 = details.LOT_ATTR05;
                    }
                    if (!string.IsNullOrEmpty(details.LOT_ATTR06))
                    {
                        searchCondition.LOT_ATTR06 = details.LOT_ATTR06;
                    }
                    if (!string.IsNullOrEmpty(details.LOT_ATTR07))
                    {
                        searchCondition.LOT_ATTR07 = details.LOT_ATTR07;
                    }
                    if (!string.IsNullOrEmpty(details.LOT_ATTR08))
                    {
                        searchCondition.LOT_ATTR08 = details.LOT_ATTR08;
                    }
                    if (!string.IsNullOrEmpty(details.LOT_ATTR09))
                    {
                        searchCondition.LOT_ATTR09 = details.LOT_ATTR09;
                    }
                    if (!string.IsNullOrEmpty(details.LOT_ATTR10))
                    {
                        searchCondition.LOT_ATTR10 = details.LOT_ATTR10;
                    }
                    if (!string.IsNullOrEmpty(details.LOT_ATTR11))
                    {
                        searchCondition.LOT_ATTR11 = details.LOT_ATTR11;
                    }
                    if (!string.IsNullOrEmpty(details.LOT_ATTR12))
                    {
                        searchCondition.LOT_ATTR12 = details.LOT_ATTR12;
                    }
                    if (!string.IsNullOrEmpty(details.LOT_ATTR13))
                    {
                        searchCondition.LOT_ATTR13 = details.LOT_ATTR13;
                    }
                    if (!string.IsNullOrEmpty(details.LOT_ATTR14))
                    {
                        searchCondition.LOT_ATTR14 = details.LOT_ATTR14;
                    }
                    if (!string.IsNullOrEmpty(details.LOT_ATTR15))
                    {
                        searchCondition.LOT_ATTR15 = details.LOT_ATTR15;
                    }
                    if (!string.IsNullOrEmpty(details.LOT_ATTR16))
                    {
                        searchCondition.LOT_ATTR16 = details.LOT_ATTR16;
                    }
                    if (!string.IsNullOrEmpty(details.LOT_ATTR17))
                    {
                        searchCondition.LOT_ATTR17 = details.LOT_ATTR17;
                    }
                    if (!string.IsNullOrEmpty(details.LOT_ATTR18))
                    {
                        searchCondition.LOT_ATTR18 = details.LOT_ATTR18;
                    }
                    if (!string.IsNullOrEmpty(details.LOT_ATTR19))
                    {
                        searchCondition.LOT_ATTR19 = details.LOT_ATTR19;
                    }
                    if (!string.IsNullOrEmpty(details.LOT_ATTR20))
                    {
                        searchCondition.LOT_ATTR20 = details.LOT_ATTR20;
                    }
                    if (!string.IsNullOrEmpty(details.LOT_ATTR21))
                    {
                        searchCondition.LOT_ATTR21 = details.LOT_ATTR21;
                    }
                    if (!string.IsNullOrEmpty(details.LOT_ATTR22))
                    {
                        searchCondition.LOT_ATTR22 = details.LOT_ATTR22;
                    }
                    if (!string.IsNullOrEmpty(details.LOT_ATTR23))
                    {
                        searchCondition.LOT_ATTR23 = details.LOT_ATTR23;
                    }
                    if (!string.IsNullOrEmpty(details.LOT_ATTR24))
                    {
                        searchCondition.LOT_ATTR24 = details.LOT_ATTR24;
                    }
                    if (!string.IsNullOrEmpty(details.LOT_ATTR25))
                    {
                        searchCondition.LOT_ATTR25 = details.LOT_ATTR25;
                    }
                    // LOT_ATTR26 to LOT_ATTR30 are checked against null rather than with
                    // IsNullOrEmpty, so any non-null value is used as a filter.
                    if (details.LOT_ATTR26 != null)
                    {
                        searchCondition.LOT_ATTR26 = details.LOT_ATTR26;
                    }
                    if (details.LOT_ATTR27 != null)
                    {
                        searchCondition.LOT_ATTR27 = details.LOT_ATTR27;
                    }
                    if (details.LOT_ATTR28 != null)
                    {
                        searchCondition.LOT_ATTR28 = details.LOT_ATTR28;
                    }
                    if (details.LOT_ATTR29 != null)
                    {
                        searchCondition.LOT_ATTR29 = details.LOT_ATTR29;
                    }
                    if (details.LOT_ATTR30 != null)
                    {
                        searchCondition.LOT_ATTR30 = details.LOT_ATTR30;
                    }

                    if (!string.IsNullOrEmpty(details.FACTORY_CODE))
                    {
                        searchCondition.FACTORY_CODE = details.FACTORY_CODE;
                    }
                    if (!string.IsNullOrEmpty(details.STORAGE_LOCATION))
                    {
                        searchCondition.STORAGE_LOCATION = details.STORAGE_LOCATION;
                    }
                }

                // GetSearchParaByModel turns the filled fields of searchCondition into query
                // conditions, and a positive AVAILABLE_QTY condition is added to them.
                SearchParameters searchParameter = instance.GetSearchParaByModel(searchCondition);

                searchParameter.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "AVAILABLE_QTY",
                    Method = QueryMethod.GreaterThan,
                    Value = 0
                });
                vinventoryList = repositoryVinventory.GetByPage(searchParameter).ToList();
                // The field name argument is empty here, while the rule branch passes
                // "AVAILABLE_QTY". The positive filter still runs afterwards.
                ProcessStockupVinventory(vinventoryList, item.SKU_OWNER_ID,
                        ProcessStockupFunctionEnum.AllocateVinventory.ToString(), unity, "", item.SKU_ID, dicLogBusinessList, businessId);
                vinventoryList = vinventoryList.Where(n => n.AVAILABLE_QTY > 0).ToList();
                // An empty search result throws before any pick row or inventory record is made.
                if (vinventoryList == null || vinventoryList.Count == 0)
                {
                    throw new BusinessException(C.R("Inv_000087"));
                }
                List<inv_otransfer_opick_detail> itemList1AE = new List<inv_otransfer_opick_detail>();
                if (details.ALLOCATE_CONTROL == AllocateControl.AllocateSales)
                {
                    // Sales-ratio lines use MatchingSort here with a zero difference, because this
                    // branch has no rule step to supply one.
                    vinventoryList = CommonMethod.MatchingSort(vinventoryList.Select(s => new MatchingEntity<vinventory>(s, s.AVAILABLE_QTY.Value)).ToList(), otransferQty, 0);
                }
                foreach (var newInventory in vinventoryList)
                {
                    if (newInventory.AVAILABLE_QTY == 0)
                        continue;
                    // The same PACK_FACTOR rule as the rule branch: with a factor of 0, a row must
                    // cover the whole remaining quantity alone.
                    if (details.PACK_FACTOR == 0 && newInventory.AVAILABLE_QTY < otransferQty)
                        continue;
                    var copy_item = CommonMethod.MapData<inv_otransfer_detail, inv_otransfer_opick_detail>(item, new inv_otransfer_opick_detail());
                    copy_item = CommonMethod.MapData<vinventory, inv_otransfer_opick_detail>(newInventory, copy_item, null,
                                "FROM_", false, false, true);
                    copy_item.OTRANSFER_STATUS_SC = CommonStatus.New;

                    if (String.IsNullOrEmpty(details.LOT))
                    {
                        copy_item.LOT = newInventory.LOT;
                    }
                    else
                    {
                        copy_item.LOT = details.LOT;
                    }
                    if (String.IsNullOrEmpty(details.KEY_LOT))
                    {
                        copy_item.KEY_LOT = newInventory.KEY_LOT;
                    }
                    else
                    {
                        copy_item.KEY_LOT = details.KEY_LOT;
                    }
                    if (String.IsNullOrEmpty(details.TO_LOC))
                    {
                        copy_item.TO_LOC = newInventory.LOC;
                    }
                    else
                    {
                        copy_item.TO_LOC = details.TO_LOC;
                    }

                    if (CommonMethod.CheckIsNull(details.TO_LPN_ID))
                    {
                        copy_item.TO_LPN_ID = newInventory.LPN_ID;
                    }
                    else
                    {
                        copy_item.TO_LPN_ID = details.TO_LPN_ID;
                    }

                    if (CommonMethod.CheckIsNull(details.TO_CASE_ID))
                    {
                        copy_item.TO_CASE_ID = newInventory.CASE_ID;
                    }
                    else
                    {
                        copy_item.TO_CASE_ID = details.TO_CASE_ID;
                    }


                    copy_item.TO_SKU_ID = item.TO_SKU_ID;
                    copy_item.TO_SKU_NAME = item.TO_SKU_NAME;
                    copy_item.TO_OWNER_ID = item.TO_OWNER_ID;
                    copy_item.TO_SKU_OWNER_ID = item.TO_SKU_OWNER_ID;
                    copy_item.GUID = Guid.NewGuid().ToString("N");

                    // This branch takes rows greedily, without pack rounding or tolerance. For
                    // example, with 30 remaining and rows of 20 and 15, the picks are 20 and then
                    // 10. The remaining quantity is then held at zero or above.
                    if (details.ALLOCATE_CONTROL != "40" && details.ALLOCATE_CONTROL != AllocateControl.AllocateSales)
                    {
                        if (otransferQty >= newInventory.AVAILABLE_QTY)
                        {
                            details.OTRANSFER_ALLOCATED_QTY += newInventory.AVAILABLE_QTY;
                            copy_item.OTRANSFER_QTY = newInventory.AVAILABLE_QTY;
                            otransferQty = CommonMethod.GetDecReduce(otransferQty, newInventory.AVAILABLE_QTY);
                        }
                        else
                        {
                            details.OTRANSFER_ALLOCATED_QTY += otransferQty;
                            copy_item.OTRANSFER_QTY = otransferQty;
                            otransferQty = 0;
                        }
                        if (otransferQty < 0)
                        {
                            otransferQty = 0;
                        }
                    }
                    else
                    {
                        // For "40" and sales-ratio lines the whole row counts as allocated. The
                        // pick line quantity is the whole row.
                        details.OTRANSFER_ALLOCATED_QTY += newInventory.AVAILABLE_QTY;
                        copy_item.OTRANSFER_QTY = newInventory.AVAILABLE_QTY;
                    }

                    // The target quantity follows the same PACK_FACTOR rule as in the rule branch.
                    copy_item.TO_OTRANSFER_QTY = details.PACK_FACTOR > 0 ? copy_item.OTRANSFER_QTY * details.PACK_FACTOR : details.TO_OTRANSFER_QTY;
                    copy_item.TO_KEY_LOT = "";
                    copy_item.TO_LOT = "";
                    //检查数量情况
                    CommonMethod.CheckQty(copy_item);
                    CommonMethod.ConvertNULL(copy_item, true);
                    AutoFillModelData(copy_item);
                    itemList1AE.Add(copy_item);
                    toTtransferQty += (decimal)copy_item.OTRANSFER_QTY;

                    // As in the rule branch, the inventory record is written per row, before the
                    // rows are added to the context.
                    transRecord.ExecuteSpInventory(_unitofWork, copy_item, "inv_otransfer_opick_detail", "N", InvOperationType.TransferAllocate, CommonMethod.GetDecValue(copy_item.OTRANSFER_QTY));
                    // Stops once nothing remains, except for "40", which goes through every
                    // candidate row.
                    if (details.ALLOCATE_CONTROL != "40" && otransferQty <= 0)
                    {
                        break;
                    }
                }
                // If every candidate was skipped, the call throws here. The inventory records
                // already written are not undone in this method.
                if (itemList1AE.Count > 0)
                {
                    _unitofWork.DataContext.inv_otransfer_opick_detail.AddRange(itemList1AE);
                }
                else
                {
                    throw new BusinessException(C.R("Inv_000114"));
                }
                //检测移库单明细的分配状态
                details.OTRANSFER_STATUS_SC = instance.GetInvOtransferDetailStatus(item.OTRANSFER_ID, item.LINE_ID.ToString(), unity, details);
                details.TRANSACTION_ID = businessId;
                //设置出更改状态后根据状态确定IA表数据
                if (details.OTRANSFER_STATUS_SC == InvOtransferStatus.Allocated)
                {
                    CommonMethod.CheckAllocateControl(details.ALLOCATE_CONTROL, CommonMethod.GetDecValue(details.OTRANSFER_ALLOCATED_QTY), CommonMethod.GetDecValue(details.OTRANSFER_QTY));
                    details.OTRANSFER_QTY = details.OTRANSFER_ALLOCATED_QTY;//修正出库数量，实际出啥量就是啥，不然做不了结存帐。
                }
                var cache = CacheManager.GetCache();
                var whinfo = CommonHelper.GetWarehouseFromSession();
                var dataBase = whModel != null ? whModel.WH_DATABASE_TYPE.ToUpper() : whinfo.WH_DATABASE_TYPE.ToUpper();
                decimal remainQty = 0;
                // The same rule as diffQty in the rule branch. For example, picking 105 against an
                // original 100 passes 5, and a shortfall passes 0.
                if (details.ALLOCATE_CONTROL == "40" || details.ALLOCATE_CONTROL == "20")
                {
                    remainQty = CommonMethod.GetDecReduce(toTtransferQty, details.ORIGINAL_QTY);
                    if (remainQty < 0)
                    {
                        remainQty = 0;
                    }
                }
                // AllocateAble and "40" lines are forced to Allocated, overriding the recomputed
                // status.
                if (details.ALLOCATE_CONTROL == AllocateControl.AllocateAble || details.ALLOCATE_CONTROL == "40")
                {
                    ModifyQtyByPack(details);
                    details.OTRANSFER_STATUS_SC = InvOtransferStatus.Allocated;
                }
                // Exactly one updated row is required. Otherwise the call throws after the pick
                // rows and inventory records have already been made.
                if (unity.Resolve<IOutboundSql>(dataBase).InvOTransferAllocateUpdateInvOTransferDetail(details, toTtransferQty, remainQty) != 1)
                {
                    throw new BusinessException(C.R("Inv_000098"));
                }
            }
        }
    }
}
