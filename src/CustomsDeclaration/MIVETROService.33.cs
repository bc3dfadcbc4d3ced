using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.Web;
using Quantum.FrameWorkCore.WebUI;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Audit;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.Common;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Models.Calculation;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Common.Processor.Inv;

using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Processor.Shipping;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MIVETROService : BaseService, IMLILYService
    {
#if CANNOT_COMPILE // private, nothing calls it; CheckOrder/CheckPickData/AllocationPick are in no file
        /// <summary>
        /// Runs one pick task for container lpnId: lines are grouped by shipping order, and each
        /// order is processed on its own. A failure on one line or one order adds an "N" result to
        /// processResult and does not stop the other orders.
        /// </summary>
        private void ExcutePickTask(List<ShippingPickDetailQueryDTO> ShippingPicks, string lpnId, string taskId,
     List<SyncResult> processResult)
        {

            var locationServ = Resolve<CrudRepository<location>>();
            //落选货位
            var locations = locationServ.GetByQuery(x => x.LOC_USAGE_SC == "PickDropLoc");
            if (locations == null || !locations.Any())
            {
                throw new BusinessException(C.R("未找到货位用途为落选货位的货位"));
            }

            var invMoveNewServ = Resolve<InvMoveServiceNew>();


            var cacheComServ = Resolve<CacheShippingOrderRelatedData>();

            var processor = Resolve<InvMoveProcessor>();

            // One entry per shipping order. The line order within each group is kept, and lines
            // are allocated in that order.
            var itemOrders = ShippingPicks.GroupBy(g => g.SHIPPING_ORDER_ID).ToDictionary(x => x.Key, y => y.ToList());

            var orderServ = Resolve<CrudRepository<shipping_order>>();

            var orderIds = ShippingPicks.Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();

            var orders = orderServ.GetByIDs(x => x.SHIPPING_ORDER_ID, orderIds);
            var ownerIds = orders.Select(s => s.OWNER_ID).Distinct().ToList();


            var skuIds = ShippingPicks.Select(s => s.SKU_ID).Distinct().ToList();
            // Rules are loaded once for every owner and SKU in the task, then filtered per line in
            // memory.
            var skuRules = _repo.GetByQuery<sku_rule>(q => ownerIds.Contains(q.OWNER_ID)
            && skuIds.Contains(q.SKU_ID));

            foreach (var itemOrder in itemOrders)
            {
                try
                {
                    // Finds the order by owner and customer order id taken from the group's first
                    // line. Its LOC_CONVERGE becomes each allocation's TO_LOC, and its warehouse
                    // and owner head the leftover move.
                    var sameLpnOrder = orders.FirstOrDefault(p => p.OWNER_ID == itemOrder.Value.FirstOrDefault()?.OWNER_ID
                                                            && p.CUST_ORDER_ID == itemOrder.Value.FirstOrDefault()?.CUST_ORDER_ID);

                    //拣货分配时，需要的是一对多的分配，即一条出库明细对应多条拣货记录。

                    var pickDetails = new List<ShippingPickDetailQueryDTO>();
                    var pickDetails2 = new List<ShippingPickDetailQueryDTO>();
                    // Qty already taken from each inventory row by earlier lines of this order.
                    var allocatedByInv = new Dictionary<string, decimal>();
                    LogEx.LogInfo(JsonConvert.SerializeObject(itemOrder.Value) + "开始执行");

                    // Loads this order's data into the shared cache. GetOrder and GetDetail below
                    // read from it.
                    cacheComServ.Register(itemOrder.Key, null);//包括了外部单据id

                    var order = cacheComServ.GetOrder();

                    CheckOrder(order);

                    foreach (var item in itemOrder.Value)
                    {
                        try
                        {
                            CheckPickData(item);

                            // Read before the reset further down, because that reset sets
                            // PICKED_QTY to 0.
                            decimal needDeductSkuQty = (decimal)item.PICKED_QTY;

                            var toLpn = item.TO_LPN_ID;

                            var detail = AutoMapperTool.Map<shipping_order_detail, ShippingOrderDetailEditDTO>(cacheComServ.GetDetail((decimal)item.ORDER_LINE_ID));

                            item.Extend(detail);



                            item.Extend(detail, "TO_");



                            // The line has been overwritten with order-detail values. Picked and
                            // shipped qty are reset here, and the original picked qty is kept in
                            // needDeductSkuQty.
                            item.PICKED_QTY = 0;
                            item.SHIPPED_QTY = 0;

                            item.ORDER_STATUS_SC = OrderStatus.New.ToString();


                            // Stock must be on this container with the same owner, SKU and SKU
                            // property, and must still have positive inventory and available qty.
                            var invs = _repo.GetQueryableByQuery<vinventory>(g => g.LPN_ID == lpnId
                             && g.OWNER_ID == item.OWNER_ID
                             && g.SKU_ID == item.SKU_ID
                             && g.SKU_PROPERTY == item.SKU_PROPERTY
                             && g.INV_QTY > 0 && g.AVAILABLE_QTY > 0).AsNoTracking();

                            // An empty lot attribute on the pick line only matches stock whose
                            // attribute is null. It is not treated as a wildcard.
                            if (string.IsNullOrEmpty(item.LOT_ATTR01))
                            {
                                invs = invs.Where(w => w.LOT_ATTR01 == null);
                            }
                            else
                            {
                                invs = invs.Where(w => w.LOT_ATTR01 == item.LOT_ATTR01);
                            }
                            if (string.IsNullOrEmpty(item.LOT_ATTR02))
                            {
                                invs = invs.Where(w => w.LOT_ATTR02 == null);
                            }
                            else
                            {
                                invs = invs.Where(w => w.LOT_ATTR02 == item.LOT_ATTR02);
                            }

                            // External lot is part of the match only when a sku_rule exists for
                            // this owner and SKU.
                            if (skuRules.Any(i => i.OWNER_ID == item.OWNER_ID && i.SKU_ID == item.SKU_ID))
                            {
                                if (string.IsNullOrEmpty(item.EXTERNAL_LOT))
                                {
                                    invs = invs.Where(w => w.EXTERNAL_LOT == null);
                                }
                                else
                                {
                                    invs = invs.Where(w => w.EXTERNAL_LOT == item.EXTERNAL_LOT);
                                }
                            }

                            var inventories = invs.ToList();

                            foreach (var invRow in inventories)
                            {
                                if (allocatedByInv.TryGetValue(invRow.LOC + "|" + invRow.LOT + "|" + invRow.CASE_ID + "|" + invRow.KEY_LOT, out var allocatedQty))
                                {
                                    invRow.AVAILABLE_QTY = invRow.AVAILABLE_QTY - allocatedQty;
                                }
                            }
                            inventories = inventories.Where(w => w.AVAILABLE_QTY > 0).ToList();

                            // Throwing here only fails this line. The other lines of the order
                            // continue.
                            if (!inventories.Any())
                            {
                                throw new BusinessException(C.R("未查询到符合条件的拣货库存信息"));
                            }

                            // Decided once per line, before the loop. When the matching stock on
                            // the container cannot exceed the picked qty, the line's allocations
                            // go to the batch sent with true; otherwise they go to the batch sent
                            // with false. Example: available 3 and 4 against picked 7 gives true;
                            // against picked 6 it gives false.
                            var empty = inventories.Sum(s => s.AVAILABLE_QTY) <= needDeductSkuQty;

                            foreach (var inventory in inventories)
                            {
                                var pickDetailOne = AutoMapperTool.Map<ShippingPickDetailQueryDTO, ShippingPickDetailQueryDTO>(item);
                                // Greedy split in query order. Each inventory row takes what is
                                // still needed, up to its available qty. Example: picked 10 over
                                // rows of 4 and 8 gives allocations of 4 and 6.
                                if (needDeductSkuQty >= inventory.AVAILABLE_QTY)
                                {
                                    pickDetailOne.ALLOCATED_QTY = inventory.AVAILABLE_QTY.GetValueOrDefault();

                                    needDeductSkuQty = CommonMethod.GetDecReduce(needDeductSkuQty, inventory.AVAILABLE_QTY);
                                }

                                else
                                {
                                    pickDetailOne.ALLOCATED_QTY = needDeductSkuQty;
                                    needDeductSkuQty = 0;

                                }

                                #region 地址拼接
                                pickDetailOne.LOC = inventory.LOC;
                                pickDetailOne.LPN_ID = lpnId;
                                pickDetailOne.TO_LOC = sameLpnOrder.LOC_CONVERGE;
                                pickDetailOne.PICK_UDF1 = taskId;
                                pickDetailOne.KEY_LOT = inventory.KEY_LOT;
                                pickDetailOne.LOT = inventory.LOT;
                                pickDetailOne.TO_LPN_ID = toLpn;
                                #endregion

                                var invKey = inventory.LOC + "|" + inventory.LOT + "|" + inventory.CASE_ID + "|" + inventory.KEY_LOT;
                                allocatedByInv[invKey] = (allocatedByInv.TryGetValue(invKey, out var prevQty) ? prevQty : 0) + Convert.ToDecimal(pickDetailOne.ALLOCATED_QTY);

                                if (empty)
                                {
                                    pickDetails2.Add(pickDetailOne);
                                }
                                else
                                {
                                    pickDetails.Add(pickDetailOne);
                                }


                                // Stops once the picked qty is covered, so later rows are left
                                // alone.
                                if (needDeductSkuQty <= 0)
                                {
                                    break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogEx.LogError("明细行组织数据时出现错误:" + ex.Message + ex.StackTrace);
                            processResult.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message, DATA_ID = itemOrder.Key, DATA_LINE_ID = lpnId });
                        }
                    }


                    // Nothing was allocated for this order, so no pick is made and no leftover
                    // move is made.
                    if (!pickDetails.Any() && !pickDetails2.Any())
                    {
                        continue;
                    }


                    if (pickDetails.Any())
                        AllocationPick(pickDetails.ToList(), false);

                    if (pickDetails2.Any())
                        AllocationPick(pickDetails2.ToList(), true);

                    var vInvLotLoc = Resolve<CrudRepository<vinv_lot_loc_lpn_case>>();

                    var skus = itemOrder.Value.Select(x => x.SKU_ID
                    ).ToList();

                    // After picking, the container is re-queried for the order's SKUs, so only
                    // stock that is still available counts as leftover.
                    var lpnInvs = _repo.GetByQuery<vinventory>(x => x.LPN_ID == lpnId &&
                        x.INV_QTY > 0 && skus.Contains(x.SKU_ID) && x.AVAILABLE_QTY > 0).ToList();


                    if (lpnInvs != null && lpnInvs.Any())
                    {
                        var invMove = new InvMoveEditDTO();
                        invMove.WH_ID = sameLpnOrder.WH_ID;
                        invMove.OWNER_ID = sameLpnOrder.OWNER_ID;
                        invMove.SKU_OWNER_ID = sameLpnOrder.OWNER_ID;
                        invMove.MOVE_MODE_SC = "OrderMove";
                        invMove.MOVE_TYPE_SC = "LPNApart";
                        invMove.DETAILS = new List<InvMoveDetailEditDTO>();

                        // Each leftover row stays on the same container and moves in full to the
                        // first drop location.
                        foreach (var inv in lpnInvs)
                        {
                            var item = new InvMoveDetailEditDTO();

                            item.MOVE_QTY = inv.AVAILABLE_QTY;
                            item.LOC = inv.LOC;
                            item.TO_LOC = locations.FirstOrDefault().LOC;
                            item.LPN_ID = inv.LPN_ID;
                            item.TO_LPN_ID = inv.LPN_ID;
                            item.SKU_ID = inv.SKU_ID;
                            item.SKU_NAME = inv.SKU_NAME;
                            item.OWNER_ID = inv.OWNER_ID;
                            item.SKU_OWNER_ID = inv.SKU_OWNER_ID;
                            invMove.DETAILS.Add(item);
                        }

                        if (invMove.DETAILS.Any())
                        {
                            var res = CreatMoveUnionConfirm(invMove, true);
                            // Any returned result is treated as a failure, and the first message
                            // is raised for this order.
                            if (res.Any())
                            {
                                throw new BusinessException(res.First().ERROR_MSG);
                            }
                        }
                    }



                }
                catch (Exception ex)
                {
                    LogEx.LogError(ex.Message + ex.StackTrace);
                    processResult.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message, DATA_ID = itemOrder.Key, DATA_LINE_ID = lpnId });
                }
            }
        }
#endif
    }
}
