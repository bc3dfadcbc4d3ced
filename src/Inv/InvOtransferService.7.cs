/*
 * Allocates stock to the lines of an outgoing transfer order that have status 10 or 15. It runs
 * the outbound interception check first, then picks an allocation rule per SKU and asks a shared
 * allocation routine for candidate stock per rule entry. That stock is frozen and turned into
 * in-memory pick lines, while detail, stock and transaction SQL text builds up in two
 * StringBuilders. After every line is handled, the pick lines are added to the context, the SQL
 * runs in batches, and a commit follows. The header's reviewer and status are then set and
 * committed again, and the business log is written on a background task.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.Framework.DTO;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UnitOfWork;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.JqGrid;
using SCM.Contract.Configration;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.InOut;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Out.OutboundOrder;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.OrderInterception;
using SCM.WMS7.Service.Common.OrderInterception.Provide;
using SCM.WMS7.Service.Common.OrderInterception.Result;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Mobile;
using SCM.WMS7.Service.OperationLog;
// ReSharper disable RedundantIfElseBlock

using SCM.WMS7.Service.Bnd;
using SCM.WMS7.Service.Inv.Extractor;
using SCM.WMS7.Service.Inventory;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvOtransferService : SCM.WMS7.Service.IService.IIInvOtransferService
    {
        /// <summary>
        /// Works on _order and Details of this instance and changes the detail entities in place. A
        /// failure on any line stops the whole method before either commit is reached.
        /// </summary>
        public void AllocateMain()
        {
            // The header status written by UpdateOrderStatus after the first commit; it is fixed
            // up front and does not depend on how the lines came out.
            var neworder = SCM.WMS7.DTO.Enum.InvOtransferStatus.Allocated;
            var akteacher = _unity.Resolve<SCM.WMS7.Service.Common.InvTransRecord>();
            // Only used later for WH_DATABASE_TYPE, which selects the IOutboundSql implementation
            // that updates each detail line.
            var config = _unity.Resolve<SCM.RoleManage.DTO.WHConfigQueryDTO>();
            DTO_LOGIN_USER_INFO UserInfo = UserContext.GetLoginUser();
            // Only lines whose OTRANSFER_STATUS_SC is 10 or 15 are allocated; every other line is
            // neither read nor changed by this method.
            var details = Details.ToList().Where(q => new int[]
            {
                        10,
                        15,
            }.Contains(q.OTRANSFER_STATUS_SC)).ToList();
            //出库拦截
            var _unit = _unity.Resolve<IOrderInterceptionManager>();
            // The provider is loaded with the filtered lines before the manager gets it, and Init,
            // SetProvide and Intercept run in this order. Anything Intercept throws ends the
            // method before any stock is touched.
            var provide = _unity.Resolve<IInvOtransferProcessDataProvide>();
            provide.SetProcessData(details);
            _unit.Init(Module.INVOTRANSFER);
            _unit.SetProvide(provide);
            _unit.Intercept(_order.OTRANSFER_ID);
            string skuownerid = _order.SKU_OWNER_ID;
            List<string> skuids = details.Select(s => s.SKU_ID).Distinct().ToList();
            // Rules are read for the order's SKU_OWNER_ID. ToList runs the query before the
            // projection into pairs, so the Select and Distinct happen in memory.
            List<uo<string, string>> list = _unitofWork.DataContext.sku_rule.AsNoTracking().Where(w => w.OWNER_ID == skuownerid && skuids.Contains(w.SKU_ID)).ToList().Select(s => new uo<string, string>(s.SKU_ID, s.ALLOCATE_RULE_ID)).Distinct().ToList();
            // Pairs whose rule id is null or empty get the owner-level rule instead.
            List<uo<string, string>> wlist = list.Where(w => string.IsNullOrEmpty(w.ALLOCATE_RULE_ID)).ToList();
            if (wlist.Any())
            {
                // The empty pairs are removed first, so if the owner row is missing those SKUs end
                // up with no pair at all.
                list = list.Where(w => !string.IsNullOrEmpty(w.ALLOCATE_RULE_ID)).ToList();
                // The fallback comes from the owners row for _order.OWNER_ID, which is not the
                // SKU_OWNER_ID used for the rule query above.
                owner ow = _unitofWork.DataContext.owners.AsNoTracking().FirstOrDefault(w => w.OWNER_ID == _order.OWNER_ID);
                if (ow != null)
                {
                    foreach (uo<string, string> ww in wlist)
                    {
                        // Example: SKU A has no rule of its own and the owner's rule is R1, so the
                        // pair (A, R1) is added. SKU A then uses R1 in the allocation loop.
                        list.Add(new uo<string, string>(ww.SKU_ID, ow.ALLOCATE_RULE_ID));
                    }
                }
            }
            // Keyed by the detail entity object; each value maps rule entries to the string that
            // loads their candidate stock.
            Dictionary<inv_otransfer_detail, Dictionary<allocate_rule_detail, string>> pickdetails = new Dictionary<inv_otransfer_detail, Dictionary<allocate_rule_detail, string>>();
            //分配
            foreach (var item in details)
            {
                // The remaining need is ordered minus allocated minus confirmed, for example 100 -
                // 30 - 20 = 50.
                decimal cnt = CommonMethod.GetDecReduce(item.OTRANSFER_QTY, item.OTRANSFER_ALLOCATED_QTY, item.OTRANSFER_CONFIRM_QTY);
                // The first pair for the SKU wins; a SKU with no pair passes a null rule id.
                string ruleid = list.FirstOrDefault(f => f.SKU_ID == item.SKU_ID)?.ALLOCATE_RULE_ID;
                // Lines whose result has no rule entries are not added, so they get no picks and
                // keep their status.
                Dictionary<allocate_rule_detail, string> pickresdic = _invcommonMethod.PublicAllocateFunc(ruleid, item, cnt, _unity, _unitofWork, UserInfo.UserID) as Dictionary<allocate_rule_detail, string>;
                if (pickresdic.Count != 0)
                {
                    pickdetails.Add(item, pickresdic);
                }
            }

            // Pick lines for all detail lines are gathered here and are inserted only after the
            // loop.
            List<inv_otransfer_opick_detail> pdetails = new List<inv_otransfer_opick_detail>();
            // Receives the SQL from the per-line detail update; it is split on ';' and run after
            // the loop.
            StringBuilder sbupdate = new StringBuilder();
            // Receives the SQL from ExecuteSpInventory for every pick; it is run after sbupdate's
            // statements.
            StringBuilder sbtransitem = new StringBuilder();
            //库库存集合
            List<vinventory> lstInv = new List<vinventory>();

            // Freezes candidate stock for each rule entry before it is consumed.
            InvFunction ivf = _unity.Resolve<InvFunction>();
            //储存业务日志
            Dictionary<string, List<string>> dicLogBusinessList = new Dictionary<string, List<string>>();
            // Each detail line is handled in its own try block, so one failure reloads that line
            // and aborts the whole run.
            foreach (var distr in pickdetails)
            {
                var pickdeobj = distr.Key;
                // A blank TRANSACTION_ID gets a new id with "-" and LINE_ID appended. Ids must
                // differ across lines, because Dictionary.Add throws on a repeated key.
                string Transaction_id = string.IsNullOrEmpty(pickdeobj.TRANSACTION_ID) ? LogEx.GetTransactionId() + "-" + pickdeobj.LINE_ID : pickdeobj.TRANSACTION_ID;
                dicLogBusinessList.Add(Transaction_id, new List<string>());
                try
                {

                    // Total picked for this line across all rule entries; it is passed to the
                    // detail update and used to work out the tolerance for controls 40 and 20.
                    decimal executeqty = 0;
                    // The remaining need, lowered after each pick and set to 0 once the line is
                    // finished.
                    decimal qty = CommonMethod.GetDecReduce(pickdeobj.OTRANSFER_QTY, pickdeobj.OTRANSFER_ALLOCATED_QTY, pickdeobj.OTRANSFER_CONFIRM_QTY);
                    // The tolerance is taken from the first rule entry only. For controls 40 and
                    // 20 it is replaced after the loop.
                    decimal diffqty = CommonMethod.GetDecValue(distr.Value.Keys.FirstOrDefault().ALLOCATE_DIFF_QTY);
                    foreach (var item in distr.Value)
                    {
                        // The rule entry that decides package level, whole-package handling and
                        // the difference check for the picks below.
                        var objalcru = item.Key;
                        //分配取出来 20160229       
                        List<vinventory> dinvlist = CommonMethod.GetDataObjectList<vinventory>(_unitofWork.DataContext, item.Value);

                        //进行库存冻结
                        ivf.ProcessStockupVinventory<vinventory>(dinvlist, skuownerid, ProcessStockupFunctionEnum.TRANSFER_OUT.ToString(), _unity, "AVAILABLE_QTY", pickdeobj.SKU_ID, dicLogBusinessList, Transaction_id);

                        //更新冻结后可用大于0的库存
                        dinvlist = dinvlist.Where(n => (n.AVAILABLE_QTY > 0)).ToList();

                        if (dinvlist != null && dinvlist.Count() > 0)
                        {
                            //有库存改变
                            if (lstInv.Any())
                            {
                                // The freshly loaded rows still show their database quantity.
                                // Example: a row showing 50 that an earlier pick reduced to 20 in
                                // lstInv is set back to 20 here, so it cannot be allocated twice.
                                foreach (var tempitem in dinvlist)
                                {
                                    var dynitem = lstInv.FirstOrDefault(f => f.LOT == tempitem.LOT && f.LOC == tempitem.LOC && f.LPN_ID == tempitem.LPN_ID && f.CASE_ID == tempitem.CASE_ID);
                                    if (dynitem != null)
                                    {
                                        tempitem.AVAILABLE_QTY = dynitem.AVAILABLE_QTY;
                                    }
                                }
                                //重新获取大于0的库存
                                dinvlist = dinvlist.Where(w => w.AVAILABLE_QTY > 0).ToList();
                            }

                            // Control 30 reorders the candidates through MatchingSort, which gets
                            // each row's availability, the remaining need and the tolerance.
                            if (pickdeobj.ALLOCATE_CONTROL == "30")
                            {
                                dinvlist = CommonMethod.MatchingSort(dinvlist.Select(s =>
                                     new MatchingEntity<vinventory>(s, s.AVAILABLE_QTY.Value)).ToList(), qty, diffqty);
                            }
                            // Total still available on the candidates. The control 30/40 branch
                            // lowers it per pick, and control 30 uses a value of 0 to tell that
                            // the list is used up.
                            decimal? allinvqty = dinvlist.Sum(s => s.AVAILABLE_QTY);
                            foreach (var Invitem in dinvlist)
                            {
                                //包装系数等于0的时候，库存小于分配数量，直接跳过
                                if (pickdeobj.PACK_FACTOR == 0 && Invitem.AVAILABLE_QTY < qty)
                                {
                                    // With PACK_FACTOR 0, a row smaller than the remaining need is
                                    // skipped, so only a row that covers the rest alone is picked.
                                    continue;
                                }
                                // This row's availability at the moment of the pick; it bounds
                                // every pick quantity below.
                                decimal syblqty = CommonMethod.GetDecValue(Invitem.AVAILABLE_QTY);
                                // The detail fields are mapped first and the stock row second,
                                // with the "FROM_" prefix argument, so the stock row fills
                                // whatever that mapping touches.
                                inv_otransfer_opick_detail pickde = CommonMethod.MapData(pickdeobj, new inv_otransfer_opick_detail());
                                pickde = CommonMethod.MapData(Invitem, pickde, null, "FROM_");
                                // A blank LOT or KEY_LOT on the detail takes the stock row's
                                // value; a filled one keeps the detail's value.
                                if (string.IsNullOrEmpty(pickdeobj.LOT))
                                {
                                    pickde.LOT = Invitem.LOT;
                                }
                                else
                                {
                                    pickde.LOT = pickdeobj.LOT;
                                }
                                if (string.IsNullOrEmpty(pickdeobj.KEY_LOT))
                                {
                                    pickde.KEY_LOT = Invitem.KEY_LOT;
                                }
                                else
                                {
                                    pickde.KEY_LOT = pickdeobj.KEY_LOT;
                                }
                                pickde.OTRANSFER_STATUS_SC = InvOtransferStatus.New;
                                // A blank target location falls back to the stock row's own
                                // location.
                                if (string.IsNullOrEmpty(pickdeobj.TO_LOC))
                                {
                                    pickde.TO_LOC = Invitem.LOC;
                                }
                                else
                                {
                                    pickde.TO_LOC = pickdeobj.TO_LOC;
                                }
                                //to_lpnid不为空，则不用库存lpn匹配到目标lpn,否则直接采用库存lpn为目标lpn
                                if (CommonMethod.CheckIsNull(pickdeobj.TO_LPN_ID))
                                {
                                    pickde.TO_LPN_ID = Invitem.LPN_ID;
                                }
                                else
                                {
                                    pickde.TO_LPN_ID = pickdeobj.TO_LPN_ID;
                                }
                                //to_caseid不为空，则不用库存caseid匹配到目标caseid,否则直接采用库存caseid为目标caseid
                                if (CommonMethod.CheckIsNull(pickdeobj.TO_CASE_ID))
                                {
                                    pickde.TO_CASE_ID = Invitem.CASE_ID;
                                }
                                else
                                {
                                    pickde.TO_CASE_ID = pickdeobj.TO_CASE_ID;
                                }
                                // Target SKU and owner fields always come from the detail line,
                                // never from stock.
                                pickde.TO_SKU_ID = pickdeobj.TO_SKU_ID;
                                pickde.TO_SKU_NAME = pickdeobj.TO_SKU_NAME;
                                pickde.TO_OWNER_ID = pickdeobj.TO_OWNER_ID;
                                pickde.TO_SKU_OWNER_ID = pickdeobj.TO_SKU_OWNER_ID;
                                // Format "N" gives 32 hex digits without hyphens.
                                pickde.GUID = Guid.NewGuid().ToString("N");
                                //=========================
                                decimal pedict = 0m;
                                //判断分配控制,并且不是整托分配
                                if (pickdeobj.ALLOCATE_CONTROL != "40" && pickdeobj.ALLOCATE_CONTROL != "30")
                                {
                                    // Rule entries with a package level other than "1" pick whole
                                    // packs. Example: packqty 12, stock 40 and need 30 give 3 and
                                    // 2 packs, so pedict is 2 × 12 = 24.
                                    if (objalcru.PACKAGE_LEVEL_SC != "1")
                                    {
                                        decimal packqty = CommonMethod.GetDecValue(pickdeobj.PACK_QTY);
                                        if (pickdeobj != null && packqty > 0)
                                        {
                                            //最小商品数包装数量
                                            decimal thisinvpackmin = Math.Floor(syblqty / packqty);
                                            //赋值最小包装数量
                                            decimal qtypackmin = Math.Floor(qty / packqty);
                                            // Both pack counts must be at least 1. Otherwise pedict
                                            // stays 0 and the stock row is skipped below, so a
                                            // need of 1 to 9 with packqty 10 allocates nothing
                                            // here.
                                            if (thisinvpackmin >= 1 && qtypackmin >= 1)
                                            {
                                                if (thisinvpackmin > qtypackmin)
                                                {
                                                    pedict = qtypackmin * packqty;
                                                }
                                                else
                                                {
                                                    pedict = thisinvpackmin * packqty;
                                                }
                                            }
                                            // PACK_QTY and UOM_ID are set even when pedict stays 0
                                            // and the row is later skipped.
                                            pickde.PACK_QTY = packqty;
                                            pickde.UOM_ID = pickdeobj.UOM_ID;
                                        }
                                    }
                                    else
                                    {
                                        //整托分配，做lpn判断，如果整托分配，拆零分配给空lpn需要跳过
                                        if (objalcru.IS_WHOLE_PACKAGE == "Y")
                                        {
                                            // Whole-package picking needs an LPN or a case id on
                                            // the pick line; rows that have neither are skipped.
                                            if (CommonMethod.CheckIsNull(pickde.LPN_ID) && CommonMethod.CheckIsNull(pickde.CASE_ID))
                                            {
                                                continue;
                                            }
                                            // The whole row is taken.
                                            pedict = CommonMethod.GetDecValue(syblqty);
                                            //整托出库只提供整托，超出允许差异时跳过
                                            if (_ischeckdiff && pedict > CommonMethod.GetDecPlus(
                                                CommonMethod.GetDecReduce(pickdeobj.OTRANSFER_QTY, pickdeobj.OTRANSFER_ALLOCATED_QTY)
                                                , diffqty))
                                            {
                                                continue;
                                            }
                                        }
                                        else
                                        {
                                            // Loose picking takes the smaller of the stock and the
                                            // need, for example 50 with stock 80 and need 50.
                                            if (syblqty >= qty)
                                            {
                                                pedict = qty;
                                            }
                                            else
                                            {
                                                pedict = syblqty;
                                            }
                                        }
                                    }

                                    // Zero means nothing fitted, so no pick line is made from this
                                    // row.
                                    if (pedict == 0)
                                    {
                                        continue;
                                    }
                                }
                                else
                                {
                                    // Controls 30 and 40 take the whole row and lower the running
                                    // total, for example from 120 to 80 after a row of 40.
                                    pedict = syblqty;
                                    decimal? alloqty = allinvqty - syblqty;
                                    allinvqty = alloqty;
                                }
                                pickde.OTRANSFER_QTY = pedict;
                                //分配数量大于库存数量时
                                if (pickde.OTRANSFER_QTY > Convert.ToDecimal(syblqty) && Convert.ToDecimal(syblqty) > 0)
                                {
                                    pickde.OTRANSFER_QTY = Convert.ToDecimal(syblqty);
                                }
                                qty = CommonMethod.GetDecReduce(qty, pickde.OTRANSFER_QTY);
                                //判断是否需要判断分配差异
                                if (pickdeobj.ALLOCATE_CONTROL != "40" && pickdeobj.ALLOCATE_CONTROL != "30")
                                {
                                    if (_ischeckdiff)
                                    {
                                        // Runs when the rule's tolerance is positive and smaller
                                        // than the ordered quantity.
                                        if ((CommonMethod.GetDecValue(objalcru.ALLOCATE_DIFF_QTY) > 0) && (CommonMethod.GetDecValue(objalcru.ALLOCATE_DIFF_QTY) < pickdeobj.OTRANSFER_QTY))
                                        {
                                            //跳出处理，执行扣减
                                            try
                                            {
                                                // For control 10, CheckAllocateControl compares the
                                                // allocated quantity with ORIGINAL_QTY. If it
                                                // throws, this stock row is skipped and the loop
                                                // moves on.
                                                if (pickdeobj.ALLOCATE_CONTROL == "10")
                                                {
                                                    string allocontrol = pickdeobj.ALLOCATE_CONTROL;
                                                    decimal journalWroal = pickdeobj.OTRANSFER_ALLOCATED_QTY ?? 0;
                                                    decimal cnweroal = pickdeobj.ORIGINAL_QTY ?? 0;
                                                    SCM.WMS7.Service.Common.CommonMethod.CheckAllocateControl(allocontrol, journalWroal, cnweroal);
                                                }
                                            }
                                            catch
                                            {
                                                continue;
                                            }
                                            // If the line is already over-allocated by no more
                                            // than the tolerance, it is finished as allocated
                                            // without recording this pick.
                                            if (CommonMethod.GetDecReduce(pickdeobj.OTRANSFER_ALLOCATED_QTY, pickdeobj.OTRANSFER_QTY) > 0)
                                            {
                                                decimal pickqtym = Math.Abs(CommonMethod.GetDecReduce(pickdeobj.OTRANSFER_ALLOCATED_QTY, pickdeobj.OTRANSFER_QTY));
                                                if (pickqtym <= objalcru.ALLOCATE_DIFF_QTY)
                                                {
                                                    this.ModifyQtyByPack(pickdeobj);
                                                    pickdeobj.OTRANSFER_STATUS_SC = InvOtransferStatus.Allocated;
                                                    qty = 0;
                                                    // The blank entry only keeps pdetails non-empty so
                                                    // the post-loop check does not throw
                                                    // Processor_000031. It is dropped at insert because
                                                    // its OTRANSFER_ID is empty.
                                                    if (pdetails.Count == 0)
                                                    {
                                                        pdetails.Add(new inv_otransfer_opick_detail());
                                                    }
                                                    // The break ends only the stock-row loop; later rule
                                                    // entries are still visited with qty at 0.
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Without the difference check, control 10 stops as soon
                                        // as this pick would exceed the ordered quantity. This pick
                                        // itself is not recorded.
                                        if (pickdeobj.ALLOCATE_CONTROL == "10" && CommonMethod.GetDecReduce(CommonMethod.GetDecPlus(pickdeobj.OTRANSFER_ALLOCATED_QTY, pickde.OTRANSFER_QTY), pickdeobj.OTRANSFER_QTY) > 0)
                                        {
                                            this.ModifyQtyByPack(pickdeobj);
                                            pickdeobj.OTRANSFER_STATUS_SC = InvOtransferStatus.Allocated;
                                            qty = 0;
                                            if (pdetails.Count == 0)
                                            {
                                                pdetails.Add(new inv_otransfer_opick_detail());
                                            }
                                            break;
                                        }
                                    }
                                }
                                // The pick is counted first and may be taken back out by the
                                // tolerance checks below.
                                pickdeobj.OTRANSFER_ALLOCATED_QTY = pickdeobj.OTRANSFER_ALLOCATED_QTY + pickde.OTRANSFER_QTY;
                                //超额验证或灵活模式
                                if (pickdeobj.ALLOCATE_CONTROL != "40" && (pickdeobj.ALLOCATE_CONTROL == "30" ? (allinvqty == 0 || qty <= 0) : _ischeckdiff))
                                {
                                    // Ordered minus allocated minus confirmed after this pick; a
                                    // negative value means over-allocation.
                                    decimal diffqty2 = CommonMethod.GetDecReduce(pickdeobj.OTRANSFER_QTY, pickdeobj.OTRANSFER_ALLOCATED_QTY, pickdeobj.OTRANSFER_CONFIRM_QTY);
                                    if (diffqty > 0)
                                    {
                                        // Example: ordered 100, allocated 98 and tolerance 5 give
                                        // diffqty2 2, which is within tolerance, so the line is
                                        // finished. If the check throws, control 10 takes the pick
                                        // back and tries the next row, while other controls keep
                                        // the pick and carry on.
                                        if (diffqty >= Math.Abs(diffqty2))
                                        {
                                            try
                                            {
                                                SCM.WMS7.Service.Common.CommonMethod.CheckAllocateControl(pickdeobj.ALLOCATE_CONTROL, pickdeobj.OTRANSFER_ALLOCATED_QTY ?? 0, pickdeobj.ORIGINAL_QTY ?? 0);
                                                this.ModifyQtyByPack(pickdeobj);
                                                pickdeobj.OTRANSFER_STATUS_SC = InvOtransferStatus.Allocated;
                                                qty = 0;
                                            }
                                            catch (Exception)
                                            {
                                                if (pickdeobj.ALLOCATE_CONTROL == "10")
                                                {
                                                    pickdeobj.OTRANSFER_ALLOCATED_QTY = pickdeobj.OTRANSFER_ALLOCATED_QTY - pickde.OTRANSFER_QTY;
                                                    qty = CommonMethod.GetDecPlus(qty, pickde.OTRANSFER_QTY);
                                                    continue;
                                                }
                                            }
                                        }
                                        else if (diffqty2 < 0)
                                        {
                                            // Over-allocation beyond the tolerance skips the rest
                                            // of the handling for this pick. The pick's quantity
                                            // is taken back out, and no pick line or
                                            // stock movement is written for it.
                                            pickdeobj.OTRANSFER_ALLOCATED_QTY = pickdeobj.OTRANSFER_ALLOCATED_QTY - pickde.OTRANSFER_QTY;
                                            qty = CommonMethod.GetDecPlus(qty, pickde.OTRANSFER_QTY);
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        // With no tolerance, the status follows from whether
                                        // allocated has reached ordered.
                                        if (CommonMethod.GetDecReduce(pickdeobj.OTRANSFER_ALLOCATED_QTY, pickdeobj.OTRANSFER_QTY) >= 0)
                                        {
                                            pickdeobj.OTRANSFER_STATUS_SC = InvOtransferStatus.Allocated;
                                        }
                                        else
                                        {
                                            pickdeobj.OTRANSFER_STATUS_SC = InvOtransferStatus.PartAllocated;
                                        }
                                    }
                                }
                                else
                                {
                                    // Same status rule for control 40, and for other controls when
                                    // the difference check is off.
                                    if (CommonMethod.GetDecReduce(pickdeobj.OTRANSFER_ALLOCATED_QTY, pickdeobj.OTRANSFER_QTY) >= 0)
                                    {
                                        pickdeobj.OTRANSFER_STATUS_SC = InvOtransferStatus.Allocated;
                                    }
                                    else
                                    {
                                        pickdeobj.OTRANSFER_STATUS_SC = InvOtransferStatus.PartAllocated;
                                    }
                                }
                                // Here a failing CheckAllocateControl is not caught locally, so it
                                // reaches the outer catch and aborts the whole run.
                                if (pickdeobj.OTRANSFER_STATUS_SC == InvOtransferStatus.Allocated)
                                {
                                    //判断分配控制是否超额
                                    SCM.WMS7.Service.Common.CommonMethod.CheckAllocateControl(pickdeobj.ALLOCATE_CONTROL, pickdeobj.OTRANSFER_ALLOCATED_QTY ?? 0, pickdeobj.ORIGINAL_QTY ?? 0);
                                    //计量单位的数量调整
                                    this.ModifyQtyByPack(pickdeobj);
                                }

                                // Example: a pick of 24 with PACK_FACTOR 2 gives a target quantity
                                // of 48. With no positive factor, the detail's TO_OTRANSFER_QTY is
                                // copied unchanged.
                                pickde.TO_OTRANSFER_QTY = pickdeobj.PACK_FACTOR > 0 ? pickde.OTRANSFER_QTY * pickdeobj.PACK_FACTOR : pickdeobj.TO_OTRANSFER_QTY;
                                pickde.TO_KEY_LOT = "";
                                pickde.TO_LOT = "";
                                CommonMethod.CheckQty<inv_otransfer_opick_detail>(pickde);
                                CommonMethod.AutoFillModelData<inv_otransfer_opick_detail>(pickde, _unity);
                                pdetails.Add(pickde);
                                // Lowers the row's availability and records it in lstInv, so later
                                // rule entries and lines see the reduced quantity.
                                Invitem.AVAILABLE_QTY = CommonMethod.GetDecReduce(Invitem.AVAILABLE_QTY, pickde.OTRANSFER_QTY);
                                vinventory tempv = lstInv.FirstOrDefault(f => f.LOT == Invitem.LOT && f.LOC == Invitem.LOC && f.LPN_ID == Invitem.LPN_ID && f.CASE_ID == Invitem.CASE_ID);
                                if (tempv != null)
                                {
                                    tempv.AVAILABLE_QTY = Invitem.AVAILABLE_QTY;
                                }
                                else
                                {
                                    lstInv.Add(Invitem);
                                }
                                // This running total is what the detail update later posts as the
                                // executed quantity.
                                executeqty += pickde.OTRANSFER_QTY.Value;
                                //调用SP扣减库存
                                akteacher.ExecuteSpInventory(_unitofWork, pickde, "inv_otransfer_opick_detail", "N", SCM.WMS7.DTO.Enum.InvOperationType.TransferAllocate, CommonMethod.GetDecValue(pickde.OTRANSFER_QTY), null, false, sbtransitem);
                                // A recorded pick always leaves the line at least partly
                                // allocated.
                                if (pickdeobj.OTRANSFER_STATUS_SC != InvOtransferStatus.PartAllocated && pickdeobj.OTRANSFER_STATUS_SC != InvOtransferStatus.Allocated)
                                {
                                    pickdeobj.OTRANSFER_STATUS_SC = InvOtransferStatus.PartAllocated;
                                }
                                // Control 40 never stops early and uses every candidate row; the
                                // other controls stop once the need is met.
                                if (pickdeobj.ALLOCATE_CONTROL != "40" && qty <= 0)
                                {
                                    if (pdetails.Count == 0)
                                    {
                                        pdetails.Add(new inv_otransfer_opick_detail());
                                    }
                                    break;
                                }
                            }
                        }
                    }
                    // A line that produced no picks and no blank entry throws Processor_000031.
                    if (pdetails.Count > 0)
                    {
                        var lgDbType = config.WH_DATABASE_TYPE.ToUpper();//数据库类型
                        if (pickdeobj.ALLOCATE_CONTROL == "40" || pickdeobj.ALLOCATE_CONTROL == "20")
                        {
                            // For controls 40 and 20, the tolerance becomes the amount picked
                            // beyond ORIGINAL_QTY, with a floor of 0. Example: 110 picked against
                            // 100 gives 10.
                            diffqty = CommonMethod.GetDecReduce(executeqty, pickdeobj.ORIGINAL_QTY);
                            if (diffqty < 0)
                            {
                                diffqty = 0;
                            }
                        }

                        //先更新原表
                        if (pickdeobj.ALLOCATE_CONTROL == "10"
                            || pickdeobj.ALLOCATE_CONTROL == "40")
                        {
                            this.ModifyQtyByPack(pickdeobj);
                            pickdeobj.OTRANSFER_STATUS_SC = InvOtransferStatus.Allocated;
                        }
                        //依据数据更新库存并更新原表分配数
                        if (_unity.Resolve<SCM.WMS7.Service.IService.IOutboundSql>(lgDbType).InvOTransferAllocateUpdateInvOTransferDetail(pickdeobj, executeqty, diffqty, sbupdate) != 1)
                        {
                            throw new BusinessException(C.R("Inv_000098"));
                        }
                        pickdeobj.TRANSACTION_ID = Transaction_id;
                        //如果没有记录
                        if (!dicLogBusinessList[Transaction_id].Any())
                        {
                            dicLogBusinessList[Transaction_id].Add(C.R("没有备货明细占用库存"));
                        }
                    }
                    else
                    {
                        throw new BusinessException(C.R("Processor_000031"));
                    }
                }
                catch (Exception ex)
                {
                    // Reloads the failed line, resets the unit of work and rethrows. The lines
                    // after it are not processed, and neither commit runs.
                    _repo.Reload(pickdeobj);
                    _unitofWork.Reset();
                    throw ex;
                }
            }
            //添加相关数据
            if (pdetails.Any(w => !string.IsNullOrEmpty(w.OTRANSFER_ID)))
            {
                _unitofWork.DataContext.inv_otransfer_opick_detail.AddRange(pdetails.Where(w => !string.IsNullOrEmpty(w.OTRANSFER_ID)));
            }
            //提交所有插入数据
            if (sbupdate.Length > 0)
            {
                List<string> lstsql = new List<string>();
                // More than 500 statements are joined in groups of up to 500 per execution.
                // Example: 1,201 gives 500, 500 and 201; exactly 1,000 gives two groups and then
                // an empty third that ends the loop.
                List<string> lstsqltemp = sbupdate.ToString().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (lstsqltemp.Count > 500)
                {
                    for (int i = 0; ; i++)
                    {
                        List<string> lsttemp = lstsqltemp.Skip(i * 500).Take(500).ToList();
                        if (lsttemp.Count == 0)
                        {
                            break;
                        }
                        string strtemp = string.Join(";", lsttemp.Select(s => CommonMethod.SpecStrMethod(s)).ToArray());
                        lstsql.Add(strtemp);
                        if (lsttemp.Count < 500)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    // With 500 or fewer statements, SpecStrMethod runs over the whole text before
                    // the split, and each statement runs on its own.
                    List<string> lstsqltemp2 = CommonMethod.SpecStrMethod(sbupdate.ToString()).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    lstsql.AddRange(lstsqltemp2);
                }
                lstsql.ForEach(f =>
                {
                    _unitofWork.DataContext.Database.ExecuteSqlRaw(f);
                });
            }
            if (sbtransitem.Length > 0)
            {
                List<string> lstsqltransitm = new List<string>();
                // Same batching as sbupdate for the stock-movement SQL.
                List<string> lstsqltempransitm = sbtransitem.ToString().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (lstsqltempransitm.Count > 500)
                {
                    for (int i = 0; ; i++)
                    {
                        List<string> lsttemp = lstsqltempransitm.Skip(i * 500).Take(500).ToList();
                        if (lsttemp.Count == 0)
                        {
                            break;
                        }
                        string strtemp = string.Join(";", lsttemp.Select(s => CommonMethod.SpecStrMethod(s)).ToArray());
                        lstsqltransitm.Add(strtemp);
                        if (lsttemp.Count < 500)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    List<string> lstsqltemptransitm2 = CommonMethod.SpecStrMethod(sbtransitem.ToString()).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    lstsqltransitm.AddRange(lstsqltemptransitm2);
                }
                lstsqltransitm.ForEach(f =>
                {
                    // Leading and trailing ';' are trimmed from each batch before it runs.
                    _unitofWork.DataContext.Database.ExecuteSqlRaw(f.Trim(';'));
                });
            }
            // The first commit covers the inserted pick lines and the changed detail entities,
            // before the header is touched.
            _unitofWork.Commit(true);

            // The reviewer comes from User.UserID, not from the UserInfo read at the start.
            _order.REVIEWED_BY = User.UserID;
            _order.REVIEWED_DATE = DateTime.Now;
            UpdateOrderStatus(neworder, false, true);
            // The status's display name goes between '#' characters in the operation log text.
            string nwordername = _sysCode.GetDetailName(neworder.ToString());
            _operationLogProcessor.UdfLog(new UdfOperationInfo()
            {
                BussnessId = _order.OTRANSFER_ID,
                OperationModule = OperationModule.OTRANSFER,
                OperationLog = $"#{nwordername}#" //审核完成
            });
            // The second commit saves the header status, reviewer and operation log.
            _unitofWork.Commit(true);
            //储存业务日志
            MultiTaskFactory.RunTask(() =>
            {
                // Runs on a background task after both commits, so a logging failure cannot undo
                // the allocation. The user and session are read inside the task.
                CommonMethod.LogBusiness(dicLogBusinessList, UserContext.GetLoginUser(), UserContext.GetUserSessionID());
            });
        }
    }
}
