/*
 * Records finished-goods assembly lines for an assembly order and confirms the picking of its
 * components. CreatedAssemblyDetail calls Init with the order id, checks the order's status and
 * settles a lot for each group of received quantities: a generated lot, the passed lot, a default
 * lot, or the lots picked for one inherit-lot BOM line. It then inserts one assembly_detail for
 * each pair of received quantity and lot, and commits. ConfirmPick also calls Init first and runs
 * the drive-in pallet handling. It then spreads the picked quantity over matching pick lines in
 * TO_LOC order, hands component and consumable lines to Picks and MoveConsumables, updates the
 * order status, logs the operation and commits; ExecConfirmPick wraps it in a database transaction
 * and turns any exception into a failed WebApiResult. MethodPickData books a quantity picked now
 * against one stored pick line, either adding it to that line or splitting off a new line.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Attributes;
using Quantum.FrameWorkCore.CommonExtendMethods;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.NumberGen.Processors;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.SCMSOA.CommonModels.NumberGen;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Contract.RoleManage.IService;
using SCM.RoleManage.DTO;
using SCM.WebWork.IService;
using SCM.WebWork.Model.Report;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.API;
using SCM.WMS7.DTO.Api;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Event;
using SCM.WMS7.Service.Common.Event.EventHandler;
using SCM.WMS7.Service.Common.Factory;
using SCM.WMS7.Service.Common.Proccessor;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.GenerateLot;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Validation;
using SCM.WMS7.Service.Validation.Processor.AssemblyOrder;
using SCM.WMS7.Service.VAS;
using System;
using System.Collections.Generic;
using System.Linq;
using LotAttribute = SCM.WMS7.Model.Models.lot_attribute;

namespace SCM.WMS7.Service
{
    public partial class AssemblyService : BaseVasService, IAssemblyService, IHasGenerateLot
    {
        #region 组装
        /// <summary>
        /// 创建组装明细
        /// </summary>
        /// <param name="assemblyId"></param>
        /// <param name="receiveds"></param>
        /// <param name="lot"></param>
        /// <returns></returns>
        public List<assembly_detail> CreatedAssemblyDetail(string assemblyId, List<AssemblyOrderReceivedReqeustDTO> receiveds, LotAttributeEditDTO lot)
        {
            // Called with the order id before any check; every later step reads the order from
            // _assemblyOrder.
            Init(assemblyId);//初始化数据
            CheckExist();
            // Assembly lines can be added only once picking has started: Picked, PartPicked,
            // PartAssemlby or PartPutaway.
            CheckOrderStatus(AssemblyOrderStatus.Picked, AssemblyOrderStatus.PartAssemlby, AssemblyOrderStatus.PartPutaway, AssemblyOrderStatus.PartPicked);
            IsHasMainConponent();
            CheckReceiveds(receiveds);
            // With no received quantities, the overload that takes the order runs instead and the
            // current Details are returned; nothing below runs.
            if (receiveds == null || receiveds.Count == 0) //只添加拣货明细，不做实际组装
            {
                CreatedAssemblyDetail(_assemblyOrder);
                return Details;
            }

            // Received quantities are merged per lot by GroupByLot, and the loop below then
            // handles one LOT key at a time.
            receiveds = GroupByLot(receiveds);

            List<assembly_detail> addList = new List<assembly_detail>();

            // New lines continue the order's numbering: with existing LINE_IDs up to 3, the first
            // new line gets 4; an order with no details starts at 1.
            decimal maxLineId = 1;
            if (Details.Count > 0) maxLineId = Details.Max(n => n.LINE_ID) + 1;

            foreach (var g in receiveds.GroupBy(g => g.LOT))
            {
                var tmps = g.ToList();
                var adList = new List<Tuple<AssemblyOrderReceivedReqeustDTO, Dictionary<LotAttributeEditDTO, decimal>>>();
                var tmpLot = new LotAttributeEditDTO();
                // When a lot generator is set, the group's LOT key seeds it and the generated lot
                // is used, with the passed lot's fields laid over it by Extend; otherwise the
                // passed lot is used as it is, even when null.
                if (_generateLot != null)
                {
                    _generateLot.SetLotId(g.Key);
                    tmpLot = _generateLot.Generate().Map<LotAttribute, LotAttributeEditDTO>();
                    if (lot != null)
                        tmpLot.Extend(lot);
                }
                else
                {
                    tmpLot = lot;
                }

                //处理批属性
                if (lot == null)
                {
                    // Inherit path: the finished goods take the lots of the inherit-lot BOM line's
                    // picks, so one group's receiveds may be split across several lots.
                    if (IsUsedInheritBomDetailLot)
                    {
                        CheckInheritBomDetailQtyMatch();
                        // Asks for the group's total received quantity; the result can hold less
                        // when the BOM line has less picked and not yet assembled.
                        var dict = GetInheritBomDetailQtyMatch(tmps.Sum(n => n.ASSEMBLY_QTY));
                        int index = 0;
                        var dd = new Dictionary<LotAttributeEditDTO, decimal>();
                        foreach (var dd2 in dict)
                        {
                            decimal qt = dd2.Value;

                            // Fills the receiveds in order, with dd holding the lots given so far
                            // to tmps[index]. Example: receiveds A=3 and B=2 with lots L1=4 and
                            // L2=1. L1 fills A with 3 (index moves to 1) and gives B 1; L2 then
                            // gives B its last 1. So A gets {L1:3} and B gets {L1:1, L2:1}.
                            while (qt > 0)
                            {
                                var tmp = tmps[index];
                                // ss is what the current received already holds from earlier lots,
                                // so its free room is ASSEMBLY_QTY minus ss.
                                decimal ss = dd.Sum(n => n.Value);
                                decimal qty = 0;
                                if (tmp.ASSEMBLY_QTY >= ss + qt)
                                {
                                    qty = qt;
                                    qt = 0;
                                }
                                else//分两条组装
                                {
                                    qty = tmp.ASSEMBLY_QTY - ss;
                                    qt -= qty;
                                }
                                dd.Add(dd2.Key, qty);

                                // A received is pushed and the next one taken only when it is
                                // exactly full; a partly filled one carries dd over to the next
                                // lot.
                                if (ss + qty == tmp.ASSEMBLY_QTY)
                                {
                                    adList.Add(new Tuple<AssemblyOrderReceivedReqeustDTO, Dictionary<LotAttributeEditDTO, decimal>>(tmp, dd));
                                    index++;
                                    dd = new Dictionary<LotAttributeEditDTO, decimal>();
                                }
                            }
                        }
                    }
                    else if (tmpLot == null)
                    {
                        // No lot was supplied, none is inherited and none is generated: a default
                        // lot is built with property OK and both receipt dates set to the current time.
                        DateTime dt = DateTime.Now;
                        tmpLot = new LotAttributeEditDTO()
                        {
                            SKU_PROPERTY = "OK"
                            ,
                            RECEIPT_DATE = dt,
                            FIRST_RECEIPT_DATE = dt
                        };
                    }
                }
                else
                {
                    // Passed-lot path: the lot is copied into an API DTO and stamped with the
                    // order's owner and SKU. It is given defaults and checked, and the checked
                    // result is mapped back into tmpLot.
                    var lotDto = new LotAttributeApiDTO();
                    tmpLot.Map<LotAttributeApiDTO>(lotDto);

                    lotDto.OWNER_ID = _assemblyOrder.OWNER_ID;
                    lotDto.SKU_ID = _assemblyOrder.SKU_ID;

                    // An empty RECEIPT_ID becomes the assembly id, and a null or MinValue
                    // RECEIPT_DATE becomes now. FIRST_RECEIPT_DATE then falls back to that receipt
                    // date, so these lines must stay in this order.
                    lotDto.RECEIPT_ID = string.IsNullOrEmpty(lotDto.RECEIPT_ID) ? assemblyId : lotDto.RECEIPT_ID;
                    lotDto.RECEIPT_DATE = lotDto.RECEIPT_DATE == null || lotDto.RECEIPT_DATE == DateTime.MinValue ? DateTime.Now : lotDto.RECEIPT_DATE;
                    lotDto.FIRST_RECEIPT_DATE = lotDto.FIRST_RECEIPT_DATE == null || lotDto.FIRST_RECEIPT_DATE == DateTime.MinValue ? lotDto.RECEIPT_DATE : lotDto.FIRST_RECEIPT_DATE;
                    var checkLot = CommonMethod.GetCheckLotAndKeyLot(lotDto, TransType.AO);//检查批号
                    checkLot.Map(tmpLot);
                }

                // adList is still empty unless the inherit path filled it; in that case each
                // received becomes one entry carrying its whole quantity under tmpLot.
                if (adList.Count == 0)
                {
                    foreach (var d in tmps)
                    {
                        adList.Add(new Tuple<AssemblyOrderReceivedReqeustDTO, Dictionary<LotAttributeEditDTO, decimal>>(d, new Dictionary<LotAttributeEditDTO, decimal>() { { tmpLot, d.ASSEMBLY_QTY } }));
                    }
                }

                // Read once per lot group; its PACK_ID is copied to every new line.
                var sku = _repo.GetByID<sku>(_assemblyOrder.OWNER_ID, _assemblyOrder.SKU_ID);

                foreach (var d in adList)
                {
                    var received = d.Item1;
                    foreach (var dc in d.Item2)
                    {
                        var pickad = new assembly_detail();
                        // The lot fields are copied first, so the order and received values set
                        // after them take precedence. RECEIPT_ID is the exception: it keeps the
                        // lot's value and falls back to the assembly id only when that value is
                        // null.
                        pickad.Extend(dc.Key);
                        pickad.WH_ID = _assemblyOrder.WH_ID;
                        pickad.ASSEMBLY_ID = _assemblyOrder.ASSEMBLY_ID;
                        // The post-increment gives each line its own LINE_ID across all groups.
                        pickad.LINE_ID = maxLineId++;
                        pickad.PT_STATUS_SC = PutawayStatus.New.ToString();

                        pickad.OWNER_ID = _assemblyOrder.OWNER_ID;
                        pickad.SKU_OWNER_ID = _assemblyOrder.SKU_OWNER_ID;
                        pickad.SKU_ID = _assemblyOrder.SKU_ID;
                        pickad.SKU_NAME = _assemblyOrder.SKU_NAME;
                        pickad.ASSEMBLY_QTY = dc.Value;

                        // An empty received LOC falls back to the order's ASSEMBLY_LOC.
                        pickad.LOC = string.IsNullOrEmpty(received.LOC) ? _assemblyOrder.ASSEMBLY_LOC : received.LOC;
                        pickad.LPN_ID = received.LPN_ID;
                        pickad.CASE_ID = received.CASE_ID;
                        pickad.RECEIPT_ID = pickad.RECEIPT_ID ?? _assemblyOrder.ASSEMBLY_ID;
                        pickad.PACK_ID = sku.PACK_ID;
                        this.AutoFillModelData(pickad);
                        pickad.ConvertNULL();
                        addList.Add(pickad);
                    }
                }
            }

            // Rows are added to the context only after every group has been built, so an exception
            // in any group stops before this AddRange.
            _unitofWork.DataContext.assembly_detail.AddRange(addList);
            _unitofWork.Commit();
            // _details is reset after the commit; the rows just added are not in it.
            _details = null;

            // Returns only the lines added by this call, unlike the path with no receiveds, which
            // returns Details.
            return addList;
        }

        /// <summary>
        /// Throws unless the inherit-lot BOM line's BOM_QTY is exactly 1, because
        /// CreatedAssemblyDetail takes component quantities from that line directly as finished
        /// quantities.
        /// </summary>
        void CheckInheritBomDetailQtyMatch()
        {
            decimal detail_qty = 1;
            if (IsUsedInheritBomDetailLot)
                if (inheritLotBomDetail.BOM_QTY != detail_qty)
                    throw new BusinessException(string.Format(C.R("VAS_000047"), C.R("IS_INHERIT_LOT"), C.R("BOM_QTY") + C.R("VAS_000048")) + detail_qty.ToString());
        }

        /// <summary>
        /// The lots the finished goods inherit from the inherit-lot BOM line, with the quantity
        /// each gives, up to qty (BOM quantity 1, so one component unit gives one finished unit):
        /// the line's picked, not yet assembled quantity, lot by lot in pick order.
        /// </summary>
        Dictionary<LotAttributeEditDTO, decimal> GetInheritBomDetailQtyMatch(decimal qty)
        {
            var result = new Dictionary<LotAttributeEditDTO, decimal>();
            // Reads only this order's picks on the inherit-lot BOM line that have something
            // picked.
            var picks = _repo.GetByQuery<assembly_pick_detail>(n => n.ASSEMBLY_ID == _assemblyOrder.ASSEMBLY_ID && n.LINE_ID == inheritLotBomDetail.LINE_ID && n.PICKED_QTY > 0);
            foreach (var lotPicks in picks.GroupBy(n => n.LOT))
            {
                // Stops once the requested quantity is covered; lots left after that are not read.
                if (qty <= 0)
                {
                    break;
                }
                // The lot's remaining quantity: picked minus already assembled, summed over its
                // pick lines.
                var lotQty = lotPicks.Sum(n => CommonMethod.GetDecReduce(n.PICKED_QTY, n.ASSEMBLED_QTY));
                if (lotQty <= 0)
                {
                    continue;
                }
                // Lots with nothing left were skipped above, so every entry is positive. Example:
                // asking for 5 with L1 (3 left) and L2 (4 left) gives {L1:3, L2:2}.
                var takeQty = lotQty > qty ? qty : lotQty;
                var lotAttribute = _repo.GetByID<lot_attribute>(lotPicks.Key);
                result.Add(WmsAutoMapper.Mapper.Map<lot_attribute, LotAttributeEditDTO>(lotAttribute), takeQty);
                qty -= takeQty;
            }
            return result;
        }

        #endregion

        #region 操作相关
        /// <summary>
        /// 记录 拣货明细
        /// </summary>
        /// <param name="pickDto"></param>
        /// <returns></returns>
        public WebApiResult ExecConfirmPick(AssemblyPickDetailEditDTO pickDto)
        {
            // The transaction is opened on the unit of work's data context. The method always
            // returns a WebApiResult; exceptions are never rethrown.
            using (var trans = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    ConfirmPick(pickDto);
                    // Reached only when ConfirmPick returned without throwing.
                    trans.Commit();
                    return new WebApiResult { EXEC_RESULT = "Y", ERROR_MSG = C.R("拣货成功") };
                }
                catch (Exception ex)
                {
                    // A failing rollback is only logged at debug level, so the original error is
                    // still logged and returned.
                    try
                    {
                        trans.Rollback();
                    }
                    catch (Exception e)
                    {
                        LogEx.LogDebug(e.Message);
                    }
                    LogEx.LogError(ex);
                    return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("组装拣货失败,失败信息") + ":{0}", ex.Message) };
                }
            }
        }

        /// <summary>
        /// The drive-in (侧位法) pick of an assembly order, as VasOrderService does for VAS picks: on a
        /// DriveIn location the order's picks are moved onto the pallet actually taken (Assembly
        /// drive-in controller). Gives the warehouse the pick runs in.
        /// </summary>
        private WHConfigQueryDTO DriveInLocMethod(AssemblyPickDetailEditDTO pickDto)
        {
            // Without a LOC nothing is moved, and only the warehouse config is returned.
            if (!string.IsNullOrEmpty(pickDto.LOC))
            {
                // pickDto.LOC is rewritten in place to its stored form; ConfirmPick later builds
                // its pick-line filter from this same DTO.
                pickDto.LOC = CommonMethod.CoventLoc2DbValue(pickDto.LOC, _unity);
                var loc = _repo.GetByID<location>(pickDto.LOC);
                // Only a location whose category is DriveIn gets the pallet handling.
                if (loc != null && loc.LOC_CATEGORY_SC == "DriveIn")
                {
                    var innerController = _unity.Resolve<SCM.WMS7.Service.VAS.DriveInLocMethod.Class.Assembly>();
                    var invQuery = new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel()
                    {
                        Items = new List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem>()
                        {
                            new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem("LOC", Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, pickDto.LOC),
                            new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem("OWNER_ID", Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, pickDto.OWNER_ID),
                            new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem("SKU_ID", Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, pickDto.SKU_ID),
                        }
                    };
                    innerController.SetInvQuery(invQuery);
                    // The business query holds the inventory conditions plus ASSEMBLY_ID, which
                    // limits the pick lines to this order.
                    var businessQuery = new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel()
                    {
                        Items = new List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem>(invQuery.Items)
                        {
                            new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem("ASSEMBLY_ID", Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, pickDto.ASSEMBLY_ID),
                        }
                    };
                    innerController.SetBusinessQuery(businessQuery);
                    // A null PICKED_QTY is passed as 0.
                    innerController.SerPickInfo(pickDto.LPN_ID, pickDto.PICKED_QTY.GetValueOrDefault());
                    innerController.SetType<assembly_pick_detail>();
                    innerController.Execute();
                }
            }
            // Returned in every case, whether or not the drive-in handling ran.
            return CommonMethod.GetWh(_unity);
        }

        /// <summary>
        /// 组装拣货,
        /// 有追加拣货的情况
        /// </summary>
        /// <param name="pickDto"></param>
        /// <returns></returns>
        public void ConfirmPick(AssemblyPickDetailEditDTO pickDto)
        {
            // The order id is required before Init can load the order.
            if (string.IsNullOrEmpty(pickDto.ASSEMBLY_ID)) throw new BusinessException(C.R("VAS_000049"));

            Init(pickDto.ASSEMBLY_ID);

            CheckExist();
            var allowStatus = new List<int> { AssemblyOrderStatus.PartAllocated, AssemblyOrderStatus.Allocated, AssemblyOrderStatus.PartPicked, AssemblyOrderStatus.PartAssemlby, AssemblyOrderStatus.PartPutaway };
            CheckOrderStatus(allowStatus.ToArray());
            var wh = _unity.Resolve<WHConfigQueryDTO>();

            // Pick lines in any allowed status, and also in New, are candidates.
            var searchStatus = allowStatus.Select(s => s.ToString()).ToList();
            searchStatus.Add(AssemblyOrderStatus.New.ToString());

            // The requested quantity is kept here, because the DTO's PICKED_QTY is set to 0
            // further down before its fields are turned into a filter.
            decimal? pickedQty = pickDto.PICKED_QTY;

            // Runs before the pick lines are read and before PICKED_QTY is cleared. That way the
            // drive-in handling gets the real quantity, and the converted LOC is the one the
            // filter below matches on.
            WHConfigQueryDTO locData = DriveInLocMethod(pickDto);//通过驱动获取推荐库位

            // pkds are tracked rows. orgPickds are read without tracking, so the quantity edits
            // made on them below are not saved through the context; their status filter is applied
            // in memory.
            var pkds = _repo.GetByQuery<assembly_pick_detail>(s => s.ASSEMBLY_ID == _assemblyOrder.ASSEMBLY_ID && searchStatus.Contains(s.ASSEMBLY_STATUS));
            var orgPickds = _unitofWork.DataContext.assembly_pick_detail
                .Where(s => s.ASSEMBLY_ID == _assemblyOrder.ASSEMBLY_ID).AsNoTracking()
                .ToList().Where(s => searchStatus.Contains(s.ASSEMBLY_STATUS)).ToList();

            if (orgPickds.Any())
            {
                pickDto.PICKED_QTY = 0;
                var model = new SearchParameters();
                // The filter is built from the DTO by GetSqlWhereByModel and applied in memory to
                // the untracked list.
                CommonMethod.GetSqlWhereByModel<AssemblyPickDetailEditDTO, assembly_pick_detail>(model, pickDto);
                var nowPickds = orgPickds.AsQueryable().Where(model.QueryModel).ToList();

                if (nowPickds.Any())
                {
                    decimal? orgPickedQty = pickedQty;
                    decimal? orgAllocQty = nowPickds.Sum(s => s.ALLOCATED_QTY);
                    // The whole request must fit within the matching lines' total allocation.
                    // Example: picking 8 against lines allocated 5 and 2 fails here.
                    if (orgPickedQty > orgAllocQty) throw new BusinessException(C.R("拣货数量大于可拣货数量"));
                    List<assembly_pick_detail> pickXhs = new List<assembly_pick_detail>();//耗材明细
                    List<assembly_pick_detail> pickZcs = new List<assembly_pick_detail>();//组成配件明细
                    // After this loop, each line taken has its ALLOCATED_QTY holding the quantity
                    // picked from it. Example: picking 7 from lines allocated 5 and 4 leaves the
                    // first line at 5 with 2 still to pick, sets the second to 2, and stops.
                    foreach (var data in nowPickds.OrderBy(o => o.TO_LOC))
                    {
                        if (pickedQty > data.ALLOCATED_QTY)
                            pickedQty = pickedQty.GetDecReduce(data.ALLOCATED_QTY);
                        else
                        {
                            data.ALLOCATED_QTY = pickedQty;
                            pickedQty = 0;
                        }
                        // The request's destination LPN, case and location replace the line's
                        // values only when they are given.
                        if (!string.IsNullOrEmpty(pickDto.TO_CASE_ID))
                            data.TO_CASE_ID = pickDto.TO_CASE_ID;
                        if (!string.IsNullOrEmpty(pickDto.TO_LPN_ID))
                            data.TO_LPN_ID = pickDto.TO_LPN_ID;
                        if (!string.IsNullOrEmpty(pickDto.TO_LOC))
                            data.TO_LOC = pickDto.TO_LOC;

                        data.CheckQty();
                        // Lines flagged IS_CONSUMABLES_OVER_ALLOCATE = Y are consumables and go to
                        // MoveConsumables; all other lines are components and go to Picks.
                        if (data.IS_CONSUMABLES_OVER_ALLOCATE == "Y")
                            pickXhs.Add(data);
                        else
                            pickZcs.Add(data);


                        if (pickedQty == 0) break;
                    }
                    // Both calls receive the tracked pkds and BomDetails along with the untracked
                    // lines that carry the quantities picked now.
                    if (pickZcs.Any())
                        Picks(pickZcs, pkds, BomDetails);
                    if (pickXhs.Any())
                        MoveConsumables(pickXhs, pkds, BomDetails);
                }
                else
                    throw new BusinessException(C.R("没有可拣货数据"));

                //处理订单拣货状态
                UpdateOrderStatus(AssemblyOrderStep.Picked, true);
                // The order status update and this operation log both happen before the single
                // commit below.
                _operationLogProcessor.Log(new OperationInfo
                {
                    BussnessId = pickDto.ASSEMBLY_ID,
                    OperationModule = OperationModule.ASSEMBLY,
                    Operation = Operation.Picking,
                });
                _unitofWork.Commit();
            }
            else
                throw new BusinessException(C.R("VAS_000058"));
        }

        /// <summary>
        /// Takes the quantity picked now from nowPickData.ALLOCATED_QTY and returns the row that
        /// ends up holding it.
        /// </summary>
        assembly_pick_detail MethodPickData(assembly_pick_detail orgPickData, assembly_pick_detail nowPickData)
        {
            assembly_pick_detail newData = null;

            // The picked quantity always leaves the original line's allocation first.
            orgPickData.ALLOCATED_QTY = orgPickData.ALLOCATED_QTY.GetDecReduce(nowPickData.ALLOCATED_QTY);
            if (orgPickData.PICKED_QTY == 0)
            {
                // First pick on the line: a new line is split off when the allocation left is
                // larger than the quantity picked now. Example: allocated 10 and picking 3 leaves
                // 7, which is more than 3, so a new line with PICKED_QTY 3 is inserted and the
                // original keeps 7 allocated and 0 picked.
                if (orgPickData.ALLOCATED_QTY > nowPickData.ALLOCATED_QTY)//原拣货数量大于现拣货数量拆分数据
                {
                    newData = orgPickData.MapData(new assembly_pick_detail());
                    // The split line gets its own number from the ASSEMBLY_PICK_DETAIL sequence
                    // for the warehouse.
                    newData.ASSEMBLY_PICK_ID = NextNumGenService.GetInstance().GenNextNumStr("ASSEMBLY_PICK_DETAIL", _wh);
                    newData.TO_LPN_ID = nowPickData.TO_LPN_ID;
                    newData.TO_CASE_ID = nowPickData.TO_CASE_ID;
                    newData.TO_LOC = nowPickData.TO_LOC;
                    newData.ALLOCATED_QTY = 0;
                    newData.PICKED_QTY = nowPickData.ALLOCATED_QTY;
                    newData.ASSEMBLY_STATUS = AssemblyOrderStatus.Picked.ToString();
                    this.AutoFillModelData(newData);
                    _repo.Insert(newData);
                }
                else//否则直接添加拣货数量
                {
                    // Example: allocated 4 and picking 3 leaves 1, so the original line itself
                    // takes PICKED_QTY 3 and the new destination.
                    orgPickData.TO_LPN_ID = nowPickData.TO_LPN_ID;
                    orgPickData.TO_CASE_ID = nowPickData.TO_CASE_ID;
                    orgPickData.TO_LOC = nowPickData.TO_LOC;
                    orgPickData.PICKED_QTY = orgPickData.PICKED_QTY.GetDecPlus(nowPickData.ALLOCATED_QTY);
                }
            }
            else
            {
                // The line is already partly picked, so a change of destination also forces a
                // split; picked quantity is only added to a line whose TO_LPN_ID, TO_CASE_ID and
                // TO_LOC all match.
                if (orgPickData.ALLOCATED_QTY > nowPickData.ALLOCATED_QTY//原拣货数量大于现拣货数量拆分数据
                    || orgPickData.TO_LPN_ID != nowPickData.TO_LPN_ID
                    || orgPickData.TO_CASE_ID != nowPickData.TO_CASE_ID
                    || orgPickData.TO_LOC != nowPickData.TO_LOC)
                {
                    newData = orgPickData.MapData(new assembly_pick_detail());
                    newData.ASSEMBLY_PICK_ID = NextNumGenService.GetInstance().GenNextNumStr("ASSEMBLY_PICK_DETAIL", _wh);
                    newData.TO_LPN_ID = nowPickData.TO_LPN_ID;
                    newData.TO_CASE_ID = nowPickData.TO_CASE_ID;
                    newData.TO_LOC = nowPickData.TO_LOC;
                    newData.ALLOCATED_QTY = 0;
                    newData.PICKED_QTY = nowPickData.ALLOCATED_QTY;
                    newData.ASSEMBLY_STATUS = AssemblyOrderStatus.Picked.ToString();
                    this.AutoFillModelData(newData);
                    _repo.Insert(newData);
                }
                else//否则直接添加拣货数量
                {
                    orgPickData.PICKED_QTY = orgPickData.PICKED_QTY.GetDecPlus(nowPickData.ALLOCATED_QTY);
                }
            }

            // The status is recomputed only while nothing on the line is assembled. Picked with no
            // allocation left gives Picked, and both picked and allocated gives PartPicked.
            // Otherwise it is New, as for the original line in the 10/3 split, which keeps 7
            // allocated and 0 picked.
            if (orgPickData.ASSEMBLED_QTY == 0)
            {
                if (orgPickData.PICKED_QTY > 0 && orgPickData.ALLOCATED_QTY == 0)
                {
                    orgPickData.ASSEMBLY_STATUS = AssemblyOrderStatus.Picked.ToString();
                }
                else if (orgPickData.ALLOCATED_QTY > 0 && orgPickData.PICKED_QTY > 0)
                {
                    orgPickData.ASSEMBLY_STATUS = AssemblyOrderStatus.PartPicked.ToString();
                }
                else
                {
                    orgPickData.ASSEMBLY_STATUS = AssemblyOrderStatus.New.ToString();
                }
            }

            // The audit fields are set by hand here, while the inserted split line goes through
            // AutoFillModelData instead.
            orgPickData.UPDATED_BY = LoginUser.UserID;
            orgPickData.UPDATED_DATE = DateTime.Now;
            orgPickData.ConvertNULL();
            _repo.Update(orgPickData);

            // The new line if one was split off, otherwise the updated original.
            return newData ?? orgPickData;
        }

        /// <summary>
        /// 执行组装操作  按明细组装
        /// 有子件总量小于拣货总量的情况
        /// </summary>
        /// <param name="assemblyId"></param>
        public void ExeAssemblyOrder(string assemblyId)
        {
            // Same as calling the two-argument overload with null as the second argument.
            ExeAssemblyOrder(assemblyId, null);
        }

        #endregion

    }

}
