/*
 * Allocates, cancels and confirms picking for an assembly order, and finds which picked lots a
 * lot-inheriting component line carries. Every public entry except SetIsCanAllocate first calls
 * Init, which is given the assembly order id. The shared _assemblyOrder, BomDetails and
 * PickDetails state is then read and changed in place. Allocation creates pick rows for one BOM
 * line, adds their quantities to that line's ALLOCATED_QTY and posts each one to inventory as an
 * Allocate operation. Cancellation reverses this with a negated quantity and deletes the pick row.
 * The two string-returning methods run inside a database transaction and return an empty string on
 * success, or the exception message after a rollback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.Framework;
using SCM.WMS7.Contract.WMS7.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO;
using SCM.Configration.Contract.IService;
using STDC = Quantum.FrameWorkCore.WebUI.C;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.DTO.Query;
using SCM.TMS7.Contract.Service;
using Quantum.FrameWorkCore.Common.Domain;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Contract.Service;
using System.Transactions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.VAS;

namespace SCM.WMS7.Service
{
    public partial class AssemblyService : BaseVasService, SCM.WMS7.Service.IService.IAssemblyService, IHasGenerateLot
    {
        /// <summary>
        /// 手动分配
        /// </summary>
        /// <param name="shippingpicklist"></param>
        /// <returns></returns>
        public string ManualAllocateAssembly(List<SCM.WMS7.DTO.Query.ShippingPickDetailQueryDTO> shippingpicklist)
        {
            // An empty string means success; any exception inside the try becomes this message
            // instead of propagating, so callers must test the returned string.
            string resultMessage = string.Empty;
            using (IDbContextTransaction transaction = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // This guard runs before indexing [0]. A null list throws inside the try as
                    // well, so it also comes back as a message.
                    if (shippingpicklist.Count <= 0) { throw new BusinessException(STDC.R("VAS_000028")); }

                    // Only the first row's SHIPPING_ORDER_ID loads the order, so every row is
                    // processed against that one order's state.
                    Init(shippingpicklist[0].SHIPPING_ORDER_ID);
                    CheckExist();
                    CheckOrderStatus();
                    CheckExistStockup();
                    // Each requested quantity is checked against available inventory before any
                    // pick row is written; a null ALLOCATED_QTY is checked as 0.
                    foreach (var item in shippingpicklist)
                    {
                        //检查库存量
                        _outboundcommonMethod.CheckQtyOverInvAvailableQty(_unity, item.ALLOCATED_QTY.GetValueOrDefault(), item.LOT, item.LOC, item.LPN_ID, item.CASE_ID, STDC.R("ALLOCATED_QTY"));
                    }

                    // Only the first row's ORDER_LINE_ID selects the BOM line, and every row below
                    // is allocated against it.
                    var bomDetailModel = BomDetails.FirstOrDefault(p => p.LINE_ID == shippingpicklist[0].ORDER_LINE_ID);
                    if (bomDetailModel == null)
                    {
                        throw new BusinessException(STDC.R("VAS_000029"));
                    }
                    // This list is extended after each CreateAssemblyAllocatedDetail call, so
                    // later rows see the pick rows created for earlier ones.
                    List<assembly_pick_detail> pickmodels = PickDetails.Where(p => p.LINE_ID == bomDetailModel.LINE_ID).ToList();
                    List<assembly_pick_detail> resultPickDetailModels = new List<assembly_pick_detail>();
                    foreach (var item in shippingpicklist)
                    {
                        // Over-allocation is requested only when the order allows consumable
                        // over-allocation and this BOM line is itself a consumable.
                        var tmpResultPickModels = CreateAssemblyAllocatedDetail(_assemblyOrder, bomDetailModel, pickmodels, item, _assemblyOrder.IS_CONSUMABLES_OVER_ALLOCATE == "Y" && bomDetailModel.IS_CONSUMABLES == "Y");
                        resultPickDetailModels.AddRange(tmpResultPickModels);
                        pickmodels.AddRange(tmpResultPickModels);
                    }

                    foreach (assembly_pick_detail pickDetailModel in resultPickDetailModels)
                    {
                        _repo.Insert(pickDetailModel);
                        // The line's running total grows by this pick's quantity, for example 4
                        // already allocated plus 6 gives 10.
                        bomDetailModel.ALLOCATED_QTY = CommonMethod.GetDecPlus(bomDetailModel.ALLOCATED_QTY, pickDetailModel.ALLOCATED_QTY);
                        _repo.Update(bomDetailModel);

                        // The check runs order-wide after every inserted row. Enumerable.Sum skips
                        // null values, so for example allocated 10 plus picked 5 against an
                        // allowed 12 throws, and the rollback undoes all rows of this call.
                        decimal? allocatedQty = BomDetails.Sum(s => s.ALLOCATED_QTY);
                        decimal? pickedQty = BomDetails.Sum(s => s.PICKED_QTY);
                        decimal ttlQty = GetOrderAllowAllocateQty(_assemblyOrder, BomDetails);
                        if ((allocatedQty + pickedQty) > ttlQty)
                        {
                            throw new BusinessException(STDC.R("VAS_000030"));
                        }

                        // The shipping_pick_detail instance only carries the inventory keys
                        // (owner, SKU, lot, location, containers) and the updater to the inventory
                        // routine.
                        shipping_pick_detail invInfoModel = new shipping_pick_detail();
                        invInfoModel.OWNER_ID = pickDetailModel.OWNER_ID;
                        invInfoModel.SKU_OWNER_ID = pickDetailModel.SKU_OWNER_ID;
                        invInfoModel.SKU_ID = pickDetailModel.SKU_ID;
                        invInfoModel.LOT = pickDetailModel.LOT;
                        invInfoModel.KEY_LOT = pickDetailModel.KEY_LOT;
                        invInfoModel.LOC = pickDetailModel.LOC;
                        invInfoModel.LPN_ID = pickDetailModel.LPN_ID;
                        invInfoModel.CASE_ID = pickDetailModel.CASE_ID;
                        invInfoModel.TO_LOC = pickDetailModel.TO_LOC;
                        invInfoModel.TO_LPN_ID = pickDetailModel.TO_LPN_ID;
                        invInfoModel.TO_CASE_ID = pickDetailModel.TO_CASE_ID;
                        invInfoModel.UPDATED_BY = _user.UserID;
                        //扣减库存
                        _invTransRecord.ExecuteSpInventory(_unitofWork, invInfoModel, "shipping_pick_detail", "N", SCM.WMS7.DTO.Enum.InvOperationType.Allocate, Convert.ToDecimal(pickDetailModel.ALLOCATED_QTY));
                    }

                    // The order status is recalculated once, after all rows and inventory postings
                    // are done.
                    UpdateOrderStatus(AssemblyOrderStatus.Allocated, true);

                    //写操作日志
                    _operationLogProcessor.Log(new OperationInfo()
                    {
                        BussnessId = _assemblyOrder.ASSEMBLY_ID,
                        OperationModule = OperationModule.ASSEMBLY,
                        Operation = Operation.ManualAllocation
                    });

                    // The unit of work saves its tracked changes inside the open transaction, and
                    // the next line commits them together with the inventory postings.
                    _unitofWork.Commit();

                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // Rolling back here discards the inserted pick rows, BOM totals and inventory
                    // changes made by this call.
                    transaction.Rollback();
                    resultMessage = ex.Message;
                }
            }
            return resultMessage;
        }

        /// <summary>
        /// Only a pick still in the New status may have its allocation cancelled; any other status
        /// throws.
        /// </summary>
        private static void CheckPickStatus(assembly_pick_detail pickDetail)
        {
            if (pickDetail.ASSEMBLY_STATUS != CommonStatus.New.ToString())
            {
                throw new BusinessException(STDC.R("VAS_000034"));
            }
        }

        /// <summary>
        /// The caller passes FirstOrDefault of the query, so an empty result throws here.
        /// </summary>
        private static void CheckPickExist(assembly_pick_detail pickDetail)
        {
            if (pickDetail == null)
            {
                throw new BusinessException(STDC.R("VAS_000033"));
            }
        }

        /// <summary>
        /// 设置是否可以分配
        /// </summary>
        public void SetIsCanAllocate()
        {
            // The flag is set unconditionally; nothing in this method reads or resets it.
            IsCanAllocate = true;
        }

        /// <summary>
        /// 取消分配: cancels the allocation of the given pick rows (all of one assembly order, each
        /// still New) in one transaction, like ManualAllocateAssembly allocates them; returns an
        /// empty string, or the error message after a rollback.
        /// </summary>
        public string CancelAllocateAssembly(List<string> assemblyPickId)
        {
            string resultMessage = string.Empty;
            using (IDbContextTransaction transaction = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    if (assemblyPickId == null || assemblyPickId.Count <= 0) { throw new BusinessException(STDC.R("VAS_000028")); }
                    // Ids with no matching row are skipped without error, and a repeated id does
                    // not load its row twice.
                    List<assembly_pick_detail> picks = _repo.GetByQuery<assembly_pick_detail>(n => assemblyPickId.Contains(n.ASSEMBLY_PICK_ID), true, false);
                    CheckPickExist(picks.FirstOrDefault());
                    // The order comes from the first pick's ASSEMBLY_ID, so every pick is matched
                    // against that order's BOM lines.
                    Init(picks[0].ASSEMBLY_ID);
                    CheckExist();
                    foreach (var pick in picks)
                    {
                        // A non-New pick found partway through throws after earlier picks were
                        // already reversed; the rollback below undoes those.
                        CheckPickStatus(pick);
                        CancelAllocate(pick);
                    }
                    // Passing false recalculates the status in the cancel direction after all
                    // picks are reversed.
                    UpdateOrderStatus(AssemblyOrderStatus.Allocated, false);
                    _unitofWork.Commit();
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    resultMessage = ex.Message;
                }
            }
            return resultMessage;
        }

        /// <summary>
        /// Cancels the allocation of the given pick lines of the assembly order (those still New),
        /// through the per-pick CancelAllocate, and steps the order status back; the caller commits.
        /// </summary>
        public void CancelAllocate(string assemblyId, List<decimal> lineIds, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            Init(assemblyId);
            CheckExist();
            string newStatus = AssemblyOrderStatus.New.ToString();
            // Unlike the id-based cancel, picks of these lines that are not New are left out
            // silently rather than rejected.
            List<assembly_pick_detail> picks = _repo.GetByQuery<assembly_pick_detail>(n => n.ASSEMBLY_ID == assemblyId && n.LINE_ID.HasValue && lineIds.Contains(n.LINE_ID.Value) && n.ASSEMBLY_STATUS == newStatus, true, false);
            foreach (var pick in picks)
            {
                CancelAllocate(pick, unitOfWorkWrap);
            }
            // This overload passes AssemblyOrderStep rather than AssemblyOrderStatus, and nothing
            // here commits; the caller's unit of work does.
            UpdateOrderStatus(AssemblyOrderStep.Allocated, false);
        }

        /// <summary>
        /// Reverses one pick: it lowers the BOM line's allocated total, posts a negative Allocate
        /// to inventory, deletes the pick row and logs the cancellation.
        /// </summary>
        private void CancelAllocate(assembly_pick_detail pickDetail, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap = null)
        {
            var bomDetailModel = BomDetails.FirstOrDefault(s => s.LINE_ID == pickDetail.LINE_ID);
            if (bomDetailModel == null)
            {
                throw new BusinessException(STDC.R("VAS_000029"));
            }

            // The BOM line's allocation shrinks by the pick's quantity, for example 10 minus 6
            // gives 4.
            bomDetailModel.ALLOCATED_QTY = CommonMethod.GetDecReduce(bomDetailModel.ALLOCATED_QTY, pickDetail.ALLOCATED_QTY);
            _repo.Update(bomDetailModel);

            shipping_pick_detail invInfoModel = new shipping_pick_detail();
            invInfoModel.OWNER_ID = pickDetail.OWNER_ID;
            invInfoModel.SKU_OWNER_ID = pickDetail.SKU_OWNER_ID;
            invInfoModel.SKU_ID = pickDetail.SKU_ID;
            invInfoModel.LOT = pickDetail.LOT;
            invInfoModel.KEY_LOT = pickDetail.KEY_LOT;
            invInfoModel.LOC = pickDetail.LOC;
            invInfoModel.LPN_ID = pickDetail.LPN_ID;
            invInfoModel.CASE_ID = pickDetail.CASE_ID;
            invInfoModel.TO_LOC = pickDetail.TO_LOC;
            invInfoModel.TO_LPN_ID = pickDetail.TO_LPN_ID;
            invInfoModel.TO_CASE_ID = pickDetail.TO_CASE_ID;
            invInfoModel.UPDATED_BY = _user.UserID;
            // With a wrapper, its ExecuteSql is handed to the inventory routine so the posting
            // runs through the caller's context; without one, the default path is used.
            if (unitOfWorkWrap != null)
            {
                //增加库存
                _invTransRecord.ExecuteSpInventory(_unitofWork, invInfoModel, "shipping_pick_detail", "N", SCM.WMS7.DTO.Enum.InvOperationType.Allocate, CommonMethod.GetDecReduce(0, pickDetail.ALLOCATED_QTY), null, false, unitOfWorkWrap.ExecuteSql);

            }
            else
            {
                //增加库存
                _invTransRecord.ExecuteSpInventory(_unitofWork, invInfoModel, "shipping_pick_detail", "N", SCM.WMS7.DTO.Enum.InvOperationType.Allocate, CommonMethod.GetDecReduce(0, pickDetail.ALLOCATED_QTY));
            }
            // The row is deleted only after its quantity has been used for both the BOM total and
            // the inventory posting.
            _repo.Delete(pickDetail);

            //写操作日志
            _operationLogProcessor.Log(new OperationInfo()
            {
                BussnessId = pickDetail.ASSEMBLY_ID,
                BussnessLineIds = pickDetail.LINE_ID.GetValueOrDefault().ToString(),
                OperationModule = OperationModule.ASSEMBLY,
                Operation = Operation.CancelAllocation
            });

        }

        /// <summary>
        /// Accepts orders that are PartAllocated, Allocated or PartPicked, and picks every
        /// remaining New row. No transaction is opened here: pick and BOM changes are committed
        /// first, then the status update is applied and committed separately.
        /// </summary>
        public void ComfirmPick(string assemblyId)
        {
            Init(assemblyId);
            CheckExist();
            CheckOrderStatus(AssemblyOrderStatus.PartAllocated, AssemblyOrderStatus.Allocated, AssemblyOrderStatus.PartPicked);
            // Allocated-but-unpicked rows carry the New status, so this selects exactly those
            // rows.
            string allocatedStatus = AssemblyOrderStatus.New.ToString();
            List<assembly_pick_detail> picks = _repo.GetByQuery<assembly_pick_detail>(n => n.ASSEMBLY_ID == _assemblyOrder.ASSEMBLY_ID && n.ASSEMBLY_STATUS == allocatedStatus, true, false);
            CheckPicks(picks);
            Picks(picks);
            UpdateBomDetails(picks);
            _unitofWork.Commit();
            UpdateOrderStatus(AssemblyOrderStep.Picked, true);
            _unitofWork.Commit();
        }

        /// <summary>
        /// Moves each picked quantity from allocated to picked, per order and line. For example,
        /// allocated 10 and picked 2 with a group pick of 6 become 4 and 8. A null field on the BOM
        /// line makes its result null, and lines not found in BomDetails are skipped.
        /// </summary>
        private void UpdateBomDetails(List<assembly_pick_detail> picks)
        {
            var bomDetailGroupByLineId = from n in picks
                                         group n by new
                                         {
                                             n.ASSEMBLY_ID,
                                             n.LINE_ID
                                         };
            foreach (var item in bomDetailGroupByLineId)
            {
                var bomModel = BomDetails.FirstOrDefault(n => n.ASSEMBLY_ID == item.Key.ASSEMBLY_ID && n.LINE_ID == item.Key.LINE_ID);
                if (bomModel != null)
                {
                    decimal? pickedQty = item.Sum(n => n.PICKED_QTY);
                    bomModel.ALLOCATED_QTY = bomModel.ALLOCATED_QTY - pickedQty;
                    bomModel.PICKED_QTY = bomModel.PICKED_QTY + pickedQty;
                }
            }
        }

        /// <summary>
        /// Returns the lot attributes of the lots picked for one chosen BOM line that inherits lot
        /// and is not a consumable. Main-component lines are preferred; the result is an empty list
        /// when no such line exists.
        /// </summary>
        public List<lot_attribute> GetMultiInheritedLot()
        {
            List<lot_attribute> results = new List<lot_attribute>();

            List<assembly_bom_detail> assemblyBomDetailModels = BomDetails.Where(p => p.IS_INHERIT_LOT == "Y" && p.IS_CONSUMABLES == "N").ToList();
            if (assemblyBomDetailModels == null || assemblyBomDetailModels.Any() == false)
            {
                return results;
            }

            // Attributes are loaded for the lots of all pick rows, then narrowed to the chosen
            // line's owner and SKU below.
            List<string> lotIds = PickDetails.Select(p => p.LOT).ToList();
            var lotAttributeModels = _repo.GetByQuery<lot_attribute>(p => lotIds.Contains(p.LOT), true, false);

            var mainComponents = assemblyBomDetailModels.Where(p => p.IS_MAIN_CONPONENT == "Y").ToList();
            // The master BOM rows for the order's owner and SKU supply SEQ_NO, which orders the
            // choice in the standard-assembly case.
            var bomModels = _repo.GetByQuery<bom_detail>(p => p.OWNER_ID == _assemblyOrder.OWNER_ID && p.SKU_ID == _assemblyOrder.SKU_ID, true, false);
            assembly_bom_detail _currentMultiLotBomDetail = null;
            if (mainComponents != null && mainComponents.Any())
            {
                if (IsStandardAssembly)
                {
                    // In a standard assembly, the main component with the lowest SEQ_NO is chosen.
                    // First throws InvalidOperationException when no assembly line matches its
                    // owner and component SKU.
                    var seqnoFirst = bomModels.Where(p => p.IS_MAIN_CONPONENT == "Y").OrderBy(p => p.SEQ_NO).FirstOrDefault();
                    _currentMultiLotBomDetail = mainComponents.First(p => p.OWNER_ID == seqnoFirst.OWNER_ID && p.SKU_ID == seqnoFirst.COMPONENT_SKU_ID);
                }
                else
                {
                    // Otherwise the main component with the lowest LINE_ID is chosen.
                    _currentMultiLotBomDetail = mainComponents.OrderBy(p => p.LINE_ID).First();
                }
                List<assembly_pick_detail> mainKeySkuPickDetailModels = PickDetails.Where(p => p.OWNER_ID == _currentMultiLotBomDetail.OWNER_ID && p.SKU_ID == _currentMultiLotBomDetail.SKU_ID).ToList();
                List<string> mainBomPickLotIds = mainKeySkuPickDetailModels.Select(p => p.LOT).Distinct().ToList();
                // The lots are distinct, so each attribute row appears once even when several
                // picks used the same lot.
                results = lotAttributeModels.Where(p => mainBomPickLotIds.Contains(p.LOT)).ToList();
                return results;
            }

            // With no main component, the same choice is made over all inheriting, non-consumable
            // lines, using the master BOM's lowest SEQ_NO overall.
            if (IsStandardAssembly)
            {
                //这个物料清单中的料号，在组合件单中只有消耗品的才会这样。
                var seqnoFirstNoMainBom = bomModels.OrderBy(p => p.SEQ_NO).FirstOrDefault();
                _currentMultiLotBomDetail = assemblyBomDetailModels.First(p => p.OWNER_ID == seqnoFirstNoMainBom.OWNER_ID && p.SKU_ID == seqnoFirstNoMainBom.COMPONENT_SKU_ID);
            }
            else
            {
                // First() takes the first line in BomDetails' existing order.
                _currentMultiLotBomDetail = assemblyBomDetailModels.First();
            }
            //不是主件，通过本行取库存批属。
            List<assembly_pick_detail> noMainkeySkuPickDetailModels = PickDetails.Where(p => p.OWNER_ID == _currentMultiLotBomDetail.OWNER_ID && p.SKU_ID == _currentMultiLotBomDetail.SKU_ID).ToList();
            List<string> noMainBomPickLotIds = noMainkeySkuPickDetailModels.Select(p => p.LOT).Distinct().ToList();
            results = lotAttributeModels.Where(p => noMainBomPickLotIds.Contains(p.LOT)).ToList();
            return results;
        }

        /// <summary>
        /// 根据拣货ID执行拣货
        /// </summary>
        /// <param name="pickIds"></param>
        /// <returns></returns>
        public List<SyncResult> ExecuteAssemblyPick(List<string> pickIds)
        {
            // Loads the pick rows by id and maps them to DTOs for the DTO-based overload.
            var pickIdModels = _repo.GetByQuery<assembly_pick_detail>(x => pickIds.Contains(x.ASSEMBLY_PICK_ID), true, false);
            List<AssemblyPickDetailQueryDTO> pickIdDTOs = WmsAutoMapper.Mapper.Map<List<assembly_pick_detail>, List<AssemblyPickDetailQueryDTO>>(pickIdModels, new List<AssemblyPickDetailQueryDTO>());
            // Each row is treated as picked in full, for example ALLOCATED_QTY 6 gives PICKED_QTY
            // 6.
            pickIdDTOs.ForEach(p => { p.PICKED_QTY = p.ALLOCATED_QTY; });
            return ExecuteAssemblyPick(pickIdDTOs);
        }
    }
}
