/*
 * Chooses one shipping order whose new picks can be pushed to the electronic labels of a zone's
 * piece locations, then rearranges that order's pick rows per SKU so that the pushed data can be
 * built. Exceute loads the zone's piece locations and the owners' replenishment rows bound to
 * them, blocks the push while an earlier pushed pick in the zone is still open, and fetches the
 * first matching order through a paged, parameterised SQL query. AdjustLot then keeps, per SKU,
 * the picks that are not full cases away from the bound location, runs AdjustSkuPickLot for each
 * SKU through a multi-data handler, and stores one result object per SKU in PushPickDetails.
 * Exceute must be called before Order or PushPickDetails are read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using WmsAutoMapper;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.MultiDataHandler;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.Processor.Customized.VALBETO
{
    public partial class PushPickInfoToEleLabelProcessor : IProcessor
    {
        /// <summary>
        /// Resolves services. AdjustSkuPickLot resolves its own repository, unit of work and number
        /// service from it on each call instead of using crud.
        /// </summary>
        IWmsWorkContext unity;
        CrudRepositoryBase crud;

        public PushPickInfoToEleLabelProcessor(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.crud = unity.Resolve<CrudRepositoryBase>();
        }
        /// <summary>
        /// Set by Exceute before any check runs; used in queries and in every error message.
        /// </summary>
        string pieceZoneId;
        /// <summary>
        /// Owner ID mapped to the sku_replenishment rows whose LOC is one of the zone's piece
        /// locations. It is read to build the order query, to find each SKU's bound location and to
        /// check picks.
        /// </summary>
        Dictionary<string, List<sku_replenishment>> pieceSkuRepGroupOwners;

        /// <summary>
        /// Null until Exceute finds an order; Exceute throws rather than leave it null.
        /// </summary>
        v_shipping_list order;
        List<string> allSkuIds;
        public v_shipping_list Order { get { return order; } }
        /// <summary>
        /// One anonymous object per SKU adjusted by AdjustSkuPickLot. It is filled from a
        /// ConcurrentBag, so the list order does not follow SKU order.
        /// </summary>
        public List<object> PushPickDetails { get; private set; }

        /// <summary>
        /// 获取集货单信息
        /// </summary>
        public void Exceute(string zoneId)
        {
            // Stored first because CheckNoPieceLocInZone and the later checks read it.
            pieceZoneId = zoneId;
            // Only locations of the zone marked as PieceLoc count here; CheckHasPickingInZone
            // looks at every location of the zone.
            List<string> pieceLocIds = crud.GetQueryableByQuery<location>(q => q.ZONE_ID == zoneId && q.LOC_USAGE_SC == "PieceLoc", isNoTracking: false).Select(n => n.LOC).ToList();
            CheckNoPieceLocInZone(pieceLocIds);
            var skuReps = crud.GetByQuery<sku_replenishment>(q => pieceLocIds.Contains(q.LOC), isNoTracking: true)
               ;
            allSkuIds = skuReps.Select(n => n.SKU_ID).Distinct().ToList();
            // An owner becomes a key only if it has at least one replenishment row at a piece
            // location, so this map may be empty even when piece locations exist.
            pieceSkuRepGroupOwners = crud.GetByQuery<sku_replenishment>(q => pieceLocIds.Contains(q.LOC), isNoTracking: true)
                .GroupBy(n => n.OWNER_ID).ToDictionary(n => n.Key, n => n.ToList());
            // Runs before any order is chosen, so one open pushed pick anywhere in the zone stops
            // every new push.
            CheckHasPickingInZone();
            // Asks for page 1 with size 1, so at most the first order the query returns.
            order = GetPushEleLabelShippingOrder();
            // Also covers an empty owner map, for which the query method returns an empty list
            // without running SQL.
            CheckOrderAllCompleted();
            // Runs only with a non-null order.
            AdjustLot();
        }
        private void CheckNoPieceLocInZone(List<string> pieceLocIds)
        {
            if (pieceLocIds.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("Processor_Customized_VALBETO_000014"), this.pieceZoneId));
            }
        }

        /// <summary>
        /// No new order is pushed while a pick in the zone that was pushed to the labels (PICK_UDF10 = "Y") is not picked yet
        /// (as the label review task of BaseInfoService.77 checks); the message names the zone and that order.
        /// </summary>
        private void CheckHasPickingInZone()
        {
            var locIds = crud.GetQueryableByQuery<location>(q => q.ZONE_ID == pieceZoneId, isNoTracking: false).Select(n => n.LOC).ToList();
            // Only the first matching order ID is fetched. Its status must be below Picked and it
            // must carry the pushed marker "Y".
            var pickingOrderId = crud.GetQueryableByQuery<shipping_pick_detail>(q => locIds.Contains(q.LOC) && q.ORDER_STATUS_SC < SCM.WMS7.DTO.Enum.OrderStatus.Picked && "Y" == q.PICK_UDF10, isNoTracking: false)
                .Select(n => n.SHIPPING_ORDER_ID).FirstOrDefault();
            if (!string.IsNullOrEmpty(pickingOrderId))
            {
                throw new BusinessException(string.Format(C.R("Processor_Customized_VALBETO_000015"), this.pieceZoneId, pickingOrderId));
            }
        }

        /// <summary>
        /// The page of orders to push to the labels (DBSql.GetShippingOrderToEleLabelSql), whose picks are of the owners' SKUs bound
        /// to the zone's piece locations (#SkuWhere#: per owner, OWNER_ID and SKU_ID in its SKUs, as parameters).
        /// </summary>
        private List<v_shipping_list> GetShippingOrdersToEleLabel(IWmsWorkContext unity, Dictionary<string, List<sku_replenishment>> skuRepGroupOwners, PageInfo pageInfo)
        {
            var dbProvider = unity.Resolve<DbProviderFactory>();
            var parameters = new List<System.Data.Common.DbParameter>();
            var ownerWheres = new List<string>();
            foreach (var owner in skuRepGroupOwners)
            {
                // Named from ownerWheres.Count, which grows by one per owner, so names stay
                // unique. For example, the first owner gives @pOwner0 with SKUs @pOwner0Sku0 and
                // @pOwner0Sku1, and the second owner gives @pOwner1.
                var ownerParam = "@pOwner" + ownerWheres.Count;
                parameters.Add(dbProvider.CreateDbParameter(ownerParam, owner.Key));
                // Duplicate SKUs of one owner are dropped before numbering, so each SKU gets one
                // parameter.
                var skuParams = owner.Value.Select(n => n.SKU_ID).Distinct().Select((sku, i) =>
                {
                    var name = ownerParam + "Sku" + i;
                    parameters.Add(dbProvider.CreateDbParameter(name, sku));
                    return name;
                }).ToList();
                // Owner A with SKUs x and y yields "(spd.OWNER_ID = @pOwner0 AND spd.SKU_ID IN
                // (@pOwner0Sku0,@pOwner0Sku1))", with the values bound as parameters and not put
                // into the text.
                ownerWheres.Add($"(spd.OWNER_ID = {ownerParam} AND spd.SKU_ID IN ({string.Join(",", skuParams)}))");
            }
            // With no owners the filter would be empty, so no query is run and the caller sees no
            // order.
            if (ownerWheres.Count == 0)
            {
                return new List<v_shipping_list>();
            }
            // The SQL template takes the row offset and the page size as format arguments. Page 1
            // with size 1 gives offset 0 and one row; page 3 with size 20 gives offset 40. The
            // owner clauses are joined with OR into #SkuWhere#.
            var sql = string.Format(DBSql.GetShippingOrderToEleLabelSql, (pageInfo.CurrentPage - 1) * pageInfo.PageSize, pageInfo.PageSize)
                .Replace("#SkuWhere#", string.Join(" OR ", ownerWheres));
            return crud.SqlQuery<v_shipping_list>(sql, parameters.ToArray());
        }

        private void CheckOrderAllCompleted()
        {

            // A null order means no order matched the zone's owners and SKUs, or the owner map was
            // empty.
            if (this.order == null)
            {
                throw new BusinessException(string.Format(C.R("Processor_Customized_VALBETO_000016"), this.pieceZoneId));
            }
        }

        private v_shipping_list GetPushEleLabelShippingOrder()
        {
            PageInfo info = new PageInfo()
            {
                CurrentPage = 1,
                PageSize = 1
            };  
            return GetShippingOrdersToEleLabel(this.unity, pieceSkuRepGroupOwners, info).FirstOrDefault();
        }

        private void AdjustLot()
        {
            string ownerId = order.OWNER_ID;
            List<string> skuIds = pieceSkuRepGroupOwners[ownerId].Select(n => n.SKU_ID).ToList();
            // Only this order's New picks of the owner's bound SKUs are taken.
            var skuPicks = crud.GetByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID && n.OWNER_ID == ownerId
            && skuIds.Contains(n.SKU_ID) && n.ORDER_STATUS_SC == SCM.WMS7.DTO.Enum.OrderStatus.New);

            var packIds = skuPicks.Select(n => n.PACK_ID).Distinct().ToList();

            var locs = skuPicks.Select(s => s.LOC).Distinct().ToList();
            // These are the pick locations that are piece locations; they are used to check each
            // SKU's remaining picks.
            var Allpiecelocs = crud.GetQueryableByQuery<SCM.WMS7.Model.Models.location>(q => locs.Contains(q.LOC) && q.LOC_USAGE_SC == "PieceLoc", isNoTracking: false).Select(n => n.LOC).ToList();
            var skuPackService = unity.Resolve<ISkuPackService>();
            // The packs are registered once here; each SKU group then calls Init on its own pack
            // before GetPack.
            skuPackService.Register(packIds);
            var pushData = new System.Collections.Concurrent.ConcurrentBag<object>();
            var skuPicksArry = new List<Tuple<List<shipping_pick_detail>, pack_detail, sku_replenishment>>();

            foreach (var pickingBySku in skuPicks.GroupBy(n => n.SKU_ID))
            {
                var firstItem = pickingBySku.First();
                skuPackService.Init(firstItem.PACK_ID);
                // A SKU whose GetPack result is null is skipped, so it gets no adjustment and no
                // pushed result.
                var casePackDetail = skuPackService.GetPack("3", false);
                if (casePackDetail != null)
                {
                    // Every pick was filtered on ownerId, so the first pick's owner is the order's
                    // owner.
                    var ownerSkuRepLocs = pieceSkuRepGroupOwners[skuPicks.First().OWNER_ID];
                    var skuRep = ownerSkuRepLocs.FirstOrDefault(n => n.SKU_ID == firstItem.SKU_ID);
                    if (skuRep == null || string.IsNullOrEmpty(skuRep.LOC))
                        throw new BusinessException(string.Format(C.R("Processor_Customized_VALBETO_000017"), C.R("SKU_ID"), firstItem.SKU_ID));
                    //找到箱位的分配信息之外的分配信息
                    var leftPickings = pickingBySku.Where(n => n.LOC == skuRep.LOC || n.ALLOCATED_QTY < casePackDetail.PACK_QTY).ToList();
                    // A SKU whose picks are all full cases away from its bound location needs no
                    // work.
                    if (leftPickings.Count == 0)
                        continue;

                    var piecelocs = leftPickings.Where(w => Allpiecelocs.Contains(w.LOC)).Select(s => s.LOC).Distinct().ToList();
                    if (piecelocs.Any())
                    {
                        //多个拣货位有分配量或者当前要分配的又不是订购sku绑定的周转位
                        if (piecelocs.Count > 1 || (!(pieceSkuRepGroupOwners.ContainsKey(firstItem.OWNER_ID) && pieceSkuRepGroupOwners[firstItem.OWNER_ID].Any(n => n.SKU_ID == firstItem.SKU_ID && n.LOC == piecelocs.First()))))
                        {
                            throw new BusinessException(string.Format(C.R("Processor_Customized_VALBETO_000018")));
                        }
                    }
                    skuPicksArry.Add(new Tuple<List<shipping_pick_detail>, pack_detail, sku_replenishment>(leftPickings, casePackDetail, skuRep));
                    // skuIds is not read after this point.
                    skuIds.Add(firstItem.SKU_ID);

                }
            }
            // The callback may run on several threads, which is why results go into a
            // ConcurrentBag.
            IMultiDataHandler dataHandler = new MultiThreadMultiDataHandler(unity);
            var result = dataHandler.Handler(skuPicksArry, (skuPicks) =>
            {
                pushData.Add(AdjustSkuPickLot(skuPicks.Item1, skuPicks.Item2, skuPicks.Item3));
            }).FirstOrDefault(n => n.IS_OK == "N");
            if (result != null)
                throw new BusinessException(result.ERROR_MSG, result.ERROR_MSG_CODE);
            this.PushPickDetails = pushData.ToList();
        }
        /// <summary>
        /// Per SKU, merges the order's picks at the bound location into one row, swaps other
        /// orders' open picks at that location with the order's case-location picks, reallocates
        /// case picks from stock at the bound location, merges same-lot case picks, and returns the
        /// data to push. Each stage commits separately.
        /// </summary>
        private object AdjustSkuPickLot(List<shipping_pick_detail> picks, pack_detail casePackDetail, sku_replenishment skuRep)
        {
            //找到入库的异常箱 找到同一箱位相同单个周转位的分配记录，将其仅能与箱合并，不在同一箱位的相同拣货的记录尽量向前拆分，拆成箱位数量包含后补上去的分配量
            var trans = unity.Resolve<CrudRepositoryBase>();
            var uOw = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var genDService = unity.Resolve<NextNumGenService>();
            var pickIds = picks.Select(n => n.PICK_ID).ToList();
            // Rows are reloaded by PICK_ID through this call's own repository, so the edits work
            // on rows read from it rather than on the list built in AdjustLot.
            picks = trans.GetByQuery<shipping_pick_detail>(n => pickIds.Contains(n.PICK_ID));
            var firstItem = picks.First();
            bool isChanged = false;

            //1、获取集货单下拣货位有分配量的明细 和当前拣货明细信息
            var pickLots = picks.GroupBy(n => n.LOC == skuRep.LOC).ToArray();
            List<shipping_pick_detail> casePickings = new List<shipping_pick_detail>();
            List<shipping_pick_detail> deletingPickings = new List<shipping_pick_detail>();
            List<shipping_pick_detail> piecePickLots = null;
            List<shipping_pick_detail> casePickLots = null;
            foreach (var lot in pickLots)
            {
                if (lot.Key)
                {
                    piecePickLots = lot.ToList();
                }
                else
                {
                    casePickLots = lot.ToList();
                }
            }
            // When every pick falls on one side, the other group is missing from the grouping, so
            // it is replaced by an empty list.
            if (piecePickLots == null)
                piecePickLots = new List<shipping_pick_detail>();
            if (casePickLots == null)
                casePickLots = new List<shipping_pick_detail>();
            // Two or more case picks together reaching a full case are refused. For example, 5 and
            // 7 against a case of 12 throw, while a single case pick never does.
            if (casePickLots.Count > 1 && casePickLots.Sum(n => n.ALLOCATED_QTY) >= casePackDetail.PACK_QTY)
            {   //箱位数量不应该超过或等于箱的数量
                var casePickMore = casePickLots.First();
                throw new BusinessException(string.Format(C.R("Processor_Customized_VALBETO_000019"), C.R("SKU_ID"), firstItem.SKU_ID, C.R("LOC"), casePickMore.LOC));
            }
            //查询非当前配货单，还没有拣货的拣货记录，
            var otherPiceSkuPickList = trans.GetByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID != this.order.SHIPPING_ORDER_ID && n.ORDER_STATUS_SC == SCM.WMS7.DTO.Enum.OrderStatus.New
                    && n.OWNER_ID == this.order.OWNER_ID && n.SKU_ID == firstItem.SKU_ID && n.LOC == skuRep.LOC);

            //一个位置的数量就直接合并
            ///********************将相联的批次号 和箱位上的批次号相同的合并***********************//
            for (int i = (piecePickLots.Count - 1); i >= 0; i--)
            {
                shipping_pick_detail fs = piecePickLots[0];
                shipping_pick_detail nx = piecePickLots[i];
                nx.LOT = string.Empty;
                if (i != 0)
                {
                    fs.ALLOCATED_QTY += nx.ALLOCATED_QTY;
                    deletingPickings.Add(nx);
                    picks.Remove(nx);
                    piecePickLots.Remove(nx);
                }

            }
            ///********************将相连的批次号**********************************************//
            foreach (var orderGroup in otherPiceSkuPickList.Where(n => !string.IsNullOrEmpty(n.LOT)).GroupBy(n => n.SHIPPING_ORDER_ID).ToList())
            {
                var orderPickLots = orderGroup.ToArray();
                for (int i = (orderPickLots.Length - 1); i >= 0; i--)
                {
                    shipping_pick_detail fs = orderPickLots[0];
                    orderPickLots[i].LOT = string.Empty;
                    if (i != 0)
                    {
                        fs.ALLOCATED_QTY += orderPickLots[i].ALLOCATED_QTY;
                        deletingPickings.Add(orderPickLots[i]);
                        otherPiceSkuPickList.Remove(orderPickLots[i]);
                    }
                }
            }
            ///*******************进行分配*****************************************************//
            if (casePickLots.Count > 0 && otherPiceSkuPickList.Count > 0)
            {
                // Total allocated quantity in inventory at the bound location; it is used only by
                // the check after the swap.
                var available = trans.GetQueryableByQuery<vinventory>(n => n.OWNER_ID == this.order.OWNER_ID && n.SKU_ID == firstItem.SKU_ID && n.LOC == skuRep.LOC && n.ALLOCATED_QTY > 0, isNoTracking: false).Sum(n => n.ALLOCATED_QTY);
                // Sorted ascending, so smaller picks are taken whole before a larger one is split.
                otherPiceSkuPickList = otherPiceSkuPickList.OrderBy(n => n.ALLOCATED_QTY).ToList();
                int index = 0;
                shipping_pick_detail largePicking = null;
                foreach (var cur in casePickLots)
                {
                    decimal allocated = cur.ALLOCATED_QTY.GetValueOrDefault();

                    // For example, a case pick of 5 at C with lot L against other picks of 2 and
                    // 4: the 2 moves whole, and the 4 is split into 3, which moves to C with lot
                    // L, and a new row of 1 inserted next. The case pick then moves to the bound
                    // location, and the next case pick starts at that row of 1.
                    while (allocated > 0)
                    {
                        var source = otherPiceSkuPickList[index];
                        decimal diff = 0m;
                        if (source.ALLOCATED_QTY <= allocated)
                        {
                            diff = source.ALLOCATED_QTY.GetValueOrDefault();
                            allocated -= diff;
                        }
                        else
                        {
                            // The copy gets a new PICK_ID and the excess quantity, and it stays at
                            // the bound location. The source keeps exactly the amount still
                            // needed.
                            var item = WmsAutoMapper.Mapper.Map<shipping_pick_detail, shipping_pick_detail>(source);
                            item.PICK_ID = genDService.GenNextNumStr("SHIPPING_PICK_DETAIL");
                            diff = allocated;
                            source.ALLOCATED_QTY = allocated;
                            item.ALLOCATED_QTY = item.ALLOCATED_QTY - source.ALLOCATED_QTY;

                            allocated = 0;

                            otherPiceSkuPickList.Insert(index + 1, item);

                            casePickings.Add(item);
                        }
                        index++;
                        // The consumed pick takes the case pick's location and lot, so the other
                        // order now picks from the case location.
                        source.LOC = cur.LOC;
                        source.LOT = cur.LOT;
                        // Stops once every candidate has been used, even if quantity remains.
                        if (index >= otherPiceSkuPickList.Count)
                            break;
                    }
                    // The unmatched rest is split off into a copy made before the case pick moves,
                    // so the copy keeps the original case location and lot. The case pick keeps
                    // only the swapped amount.
                    if (allocated > 0)
                    {
                        //排除允许超分的情况
                        var largePickItem = WmsAutoMapper.Mapper.Map<shipping_pick_detail, shipping_pick_detail>(cur);
                        largePickItem.PICK_ID = genDService.GenNextNumStr("SHIPPING_PICK_DETAIL");
                        decimal diff = allocated;
                        cur.ALLOCATED_QTY -= allocated;
                        largePickItem.ALLOCATED_QTY = allocated;
                        allocated = 0;

                        casePickings.Add(largePickItem);
                        largePicking = largePickItem;
                    }
                    // The case pick now stands at the bound location without a lot, in place of
                    // the quantities it took over.
                    cur.LOT = string.Empty;
                    cur.LOC = skuRep.LOC;
                    if (index >= otherPiceSkuPickList.Count) break;
                }
                //校验分配数量
                if (largePicking != null)
                {
                    var pickQty = otherPiceSkuPickList.Sum(n => n.ALLOCATED_QTY);
                    var pieceAllocatedQty = piecePickLots.Sum(n => n.ALLOCATED_QTY);
                    if (pickQty + pieceAllocatedQty != available)
                        throw new BusinessException(string.Format(C.R("Processor_Customized_VALBETO_000020"), C.R("LOC"), skuRep.LOC));
                }
                isChanged = true;
            }

            if (casePickings.Count > 0)
            {
                trans.BatchInsert(casePickings.ToArray());
            }
            if (deletingPickings.Count > 0)
            {
                uOw.DataContext.shipping_pick_detail.RemoveRange(deletingPickings);
            }
            //如果有增加分配记录的情况。
            uOw.Commit(true);
            if (isChanged)
            {
                // The swap changed locations, so picks are reread with the same filter as
                // leftPickings in AdjustLot and split again.
                picks = trans.GetByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID
                    && n.ORDER_STATUS_SC == SCM.WMS7.DTO.Enum.OrderStatus.New && n.SKU_ID == firstItem.SKU_ID
                    && (n.LOC == skuRep.LOC || n.ALLOCATED_QTY < casePackDetail.PACK_QTY),
                 isNoTracking: false);

                casePickLots = picks.Where(n => n.LOC != skuRep.LOC).ToList();
                piecePickLots = picks.Where(n => n.LOC == skuRep.LOC).ToList();
            }
            //3、重新处理sku所在周转位的分配量
            if (casePickLots.Count > 0)
            {
                //当存在相同批次时，可以合并
                var availables = uOw.DataContext.vinventory.AsNoTracking().Where(n => n.OWNER_ID == this.order.OWNER_ID && n.SKU_ID == firstItem.SKU_ID &&
                  n.LOC == skuRep.LOC && n.AVAILABLE_QTY > ((decimal?)0)).ToList();

                if (availables.Count > 0)
                {
                    //有库存分配
                    var ammuitonProcessor = unity.Resolve<AllocationProcessor>();
                    //是否箱位绑定的周转位有库存，有库存就优先分配掉
                    int index = 0;
                    var manualAllocateRecords = new Dictionary<vinventory, shipping_pick_detail>();
                    var needCancelAmmunitions = new Dictionary<shipping_pick_detail, decimal>();

                    foreach (var cur in casePickLots)
                    {
                        decimal allocated = cur.ALLOCATED_QTY.GetValueOrDefault();
                        decimal allocatedQty = 0m;

                        while (allocated > 0)
                        {
                            // Each case pick takes free stock row by row. A row that is used up
                            // advances the index, while a larger row is reduced and keeps serving
                            // the next case pick.
                            var source = availables[index];
                            if (source.AVAILABLE_QTY <= allocated)
                            {
                                allocatedQty = source.AVAILABLE_QTY.GetValueOrDefault();
                                allocated -= allocatedQty;
                                index++;
                            }
                            else
                            {
                                source.AVAILABLE_QTY -= allocated;
                                allocatedQty = allocated;
                                allocated = 0;
                            }
                            // Each stock row gets one new pick, copied from the first case pick
                            // that uses it, with the row's LOT, LOC and KEY_LOT. It adds up the
                            // quantity taken from that row.
                            if (!manualAllocateRecords.ContainsKey(source))
                            {
                                var item = WmsAutoMapper.Mapper.Map<shipping_pick_detail, shipping_pick_detail>(cur);
                                item.PICK_ID = genDService.GenNextNumStr("SHIPPING_PICK_DETAIL");
                                item.ALLOCATED_QTY = 0m;
                                item.LOT = source.LOT;
                                item.LOC = source.LOC;
                                item.KEY_LOT = source.KEY_LOT;
                                manualAllocateRecords.Add(source, item);
                            }
                            manualAllocateRecords[source].ALLOCATED_QTY += allocatedQty;
                            if (index >= availables.Count)
                                break;
                        }
                        // This is the part of the case pick now covered by stock at the bound
                        // location, which will be cancelled on the case pick.
                        var allocatedPosition = cur.ALLOCATED_QTY.GetValueOrDefault() - allocated;
                        if (allocatedPosition > 0)
                        {
                            if (!needCancelAmmunitions.ContainsKey(cur))
                                needCancelAmmunitions.Add(cur, 0);
                            needCancelAmmunitions[cur] += allocatedPosition;
                        }
                        if (index >= availables.Count) break;
                    }

                    try
                    {

                        deletingPickings.Clear();
                        casePickings.Clear();
                        // Each case pick's quantity is set to the moved part only for
                        // CancelPickInfoOnly, then set to what is left.
                        foreach (var allocated in needCancelAmmunitions)
                        {
                            var tmp = allocated.Key.ALLOCATED_QTY;
                            allocated.Key.ALLOCATED_QTY = allocated.Value;
                            ammuitonProcessor.CancelPickInfoOnly(allocated.Key);
                            allocated.Key.ALLOCATED_QTY = tmp - allocated.Value;
                            // A case pick moved in full gets its original quantity back and is
                            // deleted rather than kept at zero.
                            if (allocated.Key.ALLOCATED_QTY == 0)
                            {
                                allocated.Key.ALLOCATED_QTY = tmp;
                                deletingPickings.Add(allocated.Key);
                            }
                        }

                        var manualAllocateRecordsPickings = manualAllocateRecords.Values.ToList();
                        foreach (var record in manualAllocateRecordsPickings)
                        {
                            // Each new stock-based pick is booked with its own accumulated
                            // quantity.
                            ammuitonProcessor.ManualExceutePickInfoOnly(record, record.ALLOCATED_QTY.GetValueOrDefault());
                        }
                        //需要将找到分配记录的地方重新合并
                        {
                            // The moved quantity is gathered into one row. That is the first
                            // bound-location pick if there is one; otherwise it is the first new
                            // pick, which loses its lot and is the only new pick inserted.
                            shipping_pick_detail largetQty = null;
                            if (piecePickLots.Count > 0)
                            {

                                largetQty = piecePickLots.First();
                            }
                            else
                            {
                                largetQty = manualAllocateRecordsPickings.First();
                                largetQty.LOT = string.Empty;
                                casePickings.Add(largetQty);
                            }
                            if (largetQty != null)
                                foreach (var item in manualAllocateRecordsPickings)
                                {
                                    if (largetQty != item)
                                    {
                                        largetQty.ALLOCATED_QTY += item.ALLOCATED_QTY;
                                    }
                                }
                            if (casePickings.Count > 0)
                            {
                                trans.BatchInsert(casePickings.ToArray());
                            }
                            if (deletingPickings.Count > 0)
                            {
                                uOw.DataContext.shipping_pick_detail.RemoveRange(deletingPickings);
                            }
                            uOw.Commit(true);
                        }
                    }
                    catch (Exception exception)
                    {
                        throw exception;
                    }

                    // Reread after commit so that the final merge and the result use the stored
                    // rows.
                    picks = trans.GetByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID
                     && n.ORDER_STATUS_SC == SCM.WMS7.DTO.Enum.OrderStatus.New && n.SKU_ID == firstItem.SKU_ID
                     && (n.LOC == skuRep.LOC || n.ALLOCATED_QTY < casePackDetail.PACK_QTY), isNoTracking: false);
                    casePickLots = picks.Where(n => n.LOC != skuRep.LOC).ToList();

                    piecePickLots = picks.Where(n => n.LOC == skuRep.LOC).ToList();
                }
            }
            //最后判断，如果casePickLots分配数量大于0的有多个则分到一块
            if (casePickLots.Count > 1)
            {
                bool saveTran = false;
                // Case picks that share a LOT are folded into the first pick of that lot, and the
                // others are deleted. The transaction commits only when some lot had more than one
                // pick.
                foreach (var group in casePickLots.GroupBy(n => n.LOT))
                {
                    if (group.Count() != 1)
                    {
                        saveTran = true;
                        var tempLots = group.ToList();
                        //取第一个与后面的相加，删除其他的
                        for (int i = (tempLots.Count - 1); i > 0; i--)
                        {
                            var fs = tempLots[0];
                            fs.ALLOCATED_QTY += tempLots[i].ALLOCATED_QTY;
                            trans.Delete(tempLots[i]);
                            picks.Remove(tempLots[i]);
                        }
                    }
                }
                if (saveTran)
                    uOw.Commit(true);
            }

            //路径总是第一条配货单的路径的第一个拣货记录
            //获取所有动碰过的数量
            var sourPickPosition = picks.Where(n => n.LOC != skuRep.LOC).OrderByDescending(n => n.ALLOCATED_QTY).FirstOrDefault();
            if (sourPickPosition == null)
            {
                sourPickPosition = picks.First();
            }
            // The pushed quantity is the sum over all the SKU's picks in the current list, not
            // that of the chosen pick alone.
            decimal availableAmmunition = picks.Sum(n => n.ALLOCATED_QTY).GetValueOrDefault();
            // The result carries the chosen pick's fields, the bound location to scan and every
            // PICK_ID of the SKU's picks.
            return new
            {
                PickingId = sourPickPosition.PICK_ID,
                AllocatedQty = availableAmmunition,   //这里不能更改分配量，不做校验，所以用这个侧扫
                LocShouldBeScaned = skuRep.LOC,
                Loc = sourPickPosition.LOC,
                sourPickPosition.ORDER_STATUS_SC,
                sourPickPosition.OWNER_ID,
                sourPickPosition.SKU_ID,
                sourPickPosition.SKU_NAME,
                sourPickPosition.CREATED_BY,
                sourPickPosition.CREATED_DATE,
                sourPickPosition.PICK_UDF10,
                PickIds = picks.Select(n => n.PICK_ID).ToArray()
            };
        }

        class ReCalcLotPickInfo
        {
            public shipping_pick_detail Pick { get; set; }
            public decimal CancelQty { get; set; }
            public decimal AllocatedQty { get; set; }
        }
    }
}
