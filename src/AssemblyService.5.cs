/*
 * Records picks and pick cancellations for assembly orders, and builds assembly detail rows once
 * the order's components are picked. ExecuteAssemblyPick and CancelAssemblyPick handle their input
 * one entry at a time, each entry in its own database transaction, so a failing entry is rolled
 * back and reported with IS_OK "N" while the rest still commit. Both call Init with the assembly
 * ID and then CheckExist and CheckOrderStatus, and the later steps read _assemblyOrder and
 * BomDetails. Both then adjust the pick, BOM and order rows, write an inventory transaction, and
 * run the inventory procedure on a shipping_pick_detail mapped from the pick. When a pick brings
 * the order up to its allowed quantity and the process is not multi-lot,
 * CreatedAssemblyDetailSingleOrNoneLot builds the details from the inherited lot list.
 */
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.Repository.Core;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.TMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.AssemblyOrder;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Mq;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.VAS;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using static SCM.WMS7.Service.Common.CommonMethod;

namespace SCM.WMS7.Service
{
    public partial class AssemblyService : BaseVasService, IAssemblyService, IHasGenerateLot
    {
        /// <summary>
        /// Confirms picks and returns one SyncResult per entry, in input order. Each entry is
        /// checked, may split its pick row, updates the BOM line and order status, and posts
        /// inventory before it commits.
        /// </summary>
        public List<SyncResult> ExecuteAssemblyPick(List<AssemblyPickDetailQueryDTO> aplist)
        {
            var assemblyImp = _unity.Resolve<IAssemblyOrderProcessService>();
            List<SyncResult> rlist = new List<SyncResult>();

            // A null or empty list returns an empty result list without opening a transaction.
            if (aplist == null || aplist.Count <= 0)
            {
                return rlist;
            }
            foreach (AssemblyPickDetailQueryDTO moveTransaction in aplist)
            {
                // The transaction is per entry, so an error in one entry does not undo entries
                // that were already committed.
                IDbContextTransaction _contextTransaction = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                try
                {
                    Init(moveTransaction.ASSEMBLY_ID);
                    
                    CheckExist();

                    CheckOrderStatus(Array.Empty<int>());

                    var oldPick = _repo.GetByID<assembly_pick_detail>(moveTransaction.ASSEMBLY_PICK_ID);

                    // A pick row with a STOCKUP_GUID is rejected here. It has to be confirmed
                    // through the stock-up flow.
                    CheckCanPick(oldPick);

                    if (oldPick.ALLOCATED_QTY.GetDecValue() <= 0)
                    {
                        throw new BusinessException(C.R("VAS_000036"));//不允许拣货,要拣货数量为0！
                    }
                    if (oldPick.ASSEMBLY_STATUS == AssemblyOrderStatus.Picked.ToString())
                    {
                        throw new BusinessException(C.R("VAS_000037"));//不允许拣货,要拣货的数据已经拣货完成！
                    }
                    // Two request quantities are used. pickQty, taken from the request's
                    // ALLOCATED_QTY, reduces allocations and drives the inventory procedure. The
                    // request's PICKED_QTY drives the picked totals and the inventory transaction
                    // record.
                    decimal pickQty = moveTransaction.ALLOCATED_QTY.GetDecValue();
                    // newpick is the same object as oldPick unless the split below replaces it
                    // with a copy.
                    assembly_pick_detail newpick = oldPick;

                    // When the target LPN, case or location differs, a copy with a new number is
                    // inserted for the picked part and the later updates go to that copy; the
                    // original row keeps only the remaining allocation.
                    if (oldPick.TO_LPN_ID != moveTransaction.TO_LPN_ID
                        || oldPick.TO_CASE_ID != moveTransaction.TO_CASE_ID
                        || oldPick.TO_LOC != moveTransaction.TO_LOC)
                    {
                        // The copy starts as a field-by-field map of the original, and then gets a
                        // new number from the ASSEMBLY_PICK_DETAIL sequence.
                        assembly_pick_detail newpickinfo = oldPick.MapData<assembly_pick_detail, assembly_pick_detail>(new assembly_pick_detail());
                        newpickinfo.ASSEMBLY_PICK_ID = _genService.GenNextNumStr("ASSEMBLY_PICK_DETAIL");
                        newpickinfo.TO_LPN_ID = moveTransaction.TO_LPN_ID;
                        newpickinfo.TO_CASE_ID = moveTransaction.TO_CASE_ID;
                        newpickinfo.TO_LOC = moveTransaction.TO_LOC;
                        newpickinfo.PICKED_QTY = pickQty;
                        newpickinfo.ASSEMBLY_STATUS = AssemblyOrderStatus.Picked.ToString();
                        // AutoFillModelData runs before Insert so the new row goes in with its
                        // audit fields filled.
                        this.AutoFillModelData(newpickinfo);
                        _repo.Insert(newpickinfo);
                        newpick = newpickinfo;
                        oldPick.ALLOCATED_QTY = GetDecReduce(oldPick.ALLOCATED_QTY, pickQty);
                        _repo.Update(oldPick);
                    }

                    List<assembly_bom_detail> boms = _repo.GetByQuery<assembly_bom_detail>(s => s.ASSEMBLY_ID == moveTransaction.ASSEMBLY_ID);
                    var bom = boms.FirstOrDefault(a => a.LINE_ID == moveTransaction.LINE_ID);
                    List<assembly_pick_detail> apickdetails = _repo.GetByQuery<assembly_pick_detail>(s => s.ASSEMBLY_ID == moveTransaction.ASSEMBLY_ID);
                    var picks = apickdetails.Where(s => s.ASSEMBLY_ID == moveTransaction.ASSEMBLY_ID);
                    // The assembly_status row for the Picked stage of this order is used to stamp
                    // execution start and end times. If no such row exists, no times are stamped.
                    var order = _repo.GetByQuery<assembly_status>(s => s.ORDER_ID == moveTransaction.ASSEMBLY_ID && s.STATUS == AssemblyOrderStatus.Picked).FirstOrDefault();
                    var allow_allocate_qty = GetOrderAllowAllocateQty(_assemblyOrder, boms);
                    // The total is every picked quantity on the order's pick rows plus this
                    // request's PICKED_QTY. For example, rows with 3 and 2 plus a request for 4
                    // give 9, which marks the order Picked if the allowed quantity is 9. If the
                    // request's PICKED_QTY is null, the sum is null, both comparisons are false,
                    // and the order status is left unchanged.
                    decimal? pickList = picks.Sum(s => s.PICKED_QTY) + moveTransaction.PICKED_QTY;
                    // Reaching the allowed quantity sets the order to Picked and stamps the end
                    // time, and also the start time if none was recorded.
                    if (pickList >= allow_allocate_qty)
                    {
                        _assemblyOrder.ASSEMBLY_STATUS = AssemblyOrderStatus.Picked;
                        if (order != null)
                        {
                            // A start date counts as recorded only if its text is non-empty and it
                            // is not default(DateTime).
                            if (!string.IsNullOrEmpty(order.EXECUTE_B_DATE.ToString()) && order.EXECUTE_B_DATE != default(DateTime))
                            {

                                order.EXECUTE_E_DATE = DateTime.Now;
                                order.EXECUTE_BY = _user.UserID;
                                order.UPDATED_DATE = DateTime.Now;
                                order.UPDATED_BY = _user.UserID;
                                _repo.Update(order);
                            }
                            else
                            {
                                order.EXECUTE_B_DATE = DateTime.Now;
                                order.EXECUTE_E_DATE = DateTime.Now;
                                order.EXECUTE_BY = _user.UserID;
                                order.UPDATED_DATE = DateTime.Now;
                                order.UPDATED_BY = _user.UserID;

                                _repo.Update(order);
                            }
                        }
                    }
                    else
                    {
                        // A positive total below the allowed quantity sets PartPicked. In that
                        // case only a missing start time is stamped.
                        if (pickList > 0)
                        {
                            _assemblyOrder.ASSEMBLY_STATUS = AssemblyOrderStatus.PartPicked;
                            if (order != null)
                            {
                                if (string.IsNullOrEmpty(order.EXECUTE_B_DATE.ToString()) || order.EXECUTE_B_DATE == default(DateTime))
                                {
                                    order.EXECUTE_B_DATE = DateTime.Now;
                                    order.EXECUTE_BY = _user.UserID;
                                    order.UPDATED_DATE = DateTime.Now;
                                    order.UPDATED_BY = _user.UserID;

                                    _repo.Update(order);
                                }
                            }
                        }
                    }
                    // The request's PICKED_QTY moves from the BOM line's allocated total to its
                    // picked total.
                    bom.PICKED_QTY = GetDecPlus(bom.PICKED_QTY, moveTransaction.PICKED_QTY);
                    bom.ALLOCATED_QTY = GetDecReduce(bom.ALLOCATED_QTY, moveTransaction.PICKED_QTY);
                    _repo.Update(bom);

                    // The pick's destination becomes the order's assembly location, replacing the
                    // TO_LOC that the split check compared.
                    newpick.TO_LOC = _assemblyOrder.ASSEMBLY_LOC;
                    newpick.PICKED_QTY = moveTransaction.PICKED_QTY;
                    // The remaining allocation is the old allocation less pickQty; 10 minus 4
                    // leaves 6. A copied row holds no allocation, as the original keeps the rest.
                    newpick.ALLOCATED_QTY = newpick == oldPick ? GetDecReduce(oldPick.ALLOCATED_QTY, pickQty) : 0; //被拣数量扣减原分配库存
                    // Rows flagged as consumables over-allocation end in Moved instead of Picked.
                    // The same flag selects MoveConfirm for the inventory procedure below.
                    newpick.ASSEMBLY_STATUS = newpick.IS_CONSUMABLES_OVER_ALLOCATE == "Y" ? AssemblyOrderStatus.Moved.ToString() : AssemblyOrderStatus.Picked.ToString();

                    if (moveTransaction.UDF != null)
                    {
                        // User-defined fields from the request are copied onto the pick with the
                        // "AMD_" prefix.
                        newpick.Extend(moveTransaction.UDF, "AMD_");
                    }

                    newpick.ConvertNULL(true);
                    _repo.Update(newpick);

                    // Details are built only when the order is fully picked and the process is not
                    // multi-lot. apickdetails is the list that was read before this pick's update.
                    if (pickList >= allow_allocate_qty && IsMultiLotProcess() == false)
                    {
                        //生成组装明细（单批无批次）
                        CreatedAssemblyDetailSingleOrNoneLot(_assemblyOrder, apickdetails);
                    }

                    _invTransRecord.SaveAssemblyInvTrans(_unity, _unitofWork, newpick, moveTransaction.PICKED_QTY.GetDecValue());
                    //扣减分配库存
                    var pickDetail = WmsAutoMapper.Mapper.Map<assembly_pick_detail, shipping_pick_detail>(newpick);

                    // The procedure call uses "Y" and pickQty, so inventory follows the requested
                    // allocation amount rather than PICKED_QTY.
                    string commandType = InvOperationType.Pick;
                    if (newpick.IS_CONSUMABLES_OVER_ALLOCATE == "Y")
                    {
                        commandType = InvOperationType.MoveConfirm;
                    }

                    _invTransRecord.ExecuteSpInventory(_unitofWork, pickDetail, "shipping_pick_detail", "Y", commandType, pickQty);

                    _operationLogProcessor.Log(new OperationInfo
                    {
                        BussnessId = oldPick.ASSEMBLY_ID,
                        BussnessLineIds = oldPick.LINE_ID.GetValueOrDefault().ToString(),
                        OperationModule = OperationModule.ASSEMBLY,
                        Operation = Operation.Picking
                    });

                    // The unit of work saves its pending changes inside the open transaction, and
                    // the transaction is committed after that.
                    _unitofWork.Commit();
                    _contextTransaction.Commit();

                    rlist.Add(new SyncResult { WH_ID = moveTransaction.WH_ID, DATA_ID = moveTransaction.ASSEMBLY_PICK_ID, DATA_LINE_ID = moveTransaction.LINE_ID.ToString(), IS_OK = "Y", ERROR_MSG = "" });
                }
                catch (Exception ex)
                {
                    // A failed rollback is only logged, so the original error is still what gets
                    // reported in the result.
                    try
                    {
                        _contextTransaction.Rollback();
                    }
                    catch (Exception ex1)
                    {
                        ex1.LogError();
                    }
                    ex.LogError();
                    // The failure message is formatted from VAS_000039 with the assembly ID, the
                    // line ID and the exception message.
                    rlist.Add(new SyncResult { WH_ID = moveTransaction.WH_ID, DATA_ID = moveTransaction.ASSEMBLY_PICK_ID, DATA_LINE_ID = moveTransaction.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = string.Format(C.R("VAS_000039"), moveTransaction.ASSEMBLY_ID, moveTransaction.LINE_ID.ToString(), ex.Message) });
                }
                finally
                {
                    // The transaction is disposed on both paths before the next entry opens its
                    // own.
                    _contextTransaction.Dispose();
                }
            }
            return rlist;
        }

        /// <summary>
        /// Rejects a pick that already has a stock-up GUID.
        /// </summary>
        void CheckCanPick(assembly_pick_detail AssemblyPick)
        {
            if (!string.IsNullOrEmpty(AssemblyPick.STOCKUP_GUID))
            {
                throw new BusinessException(C.R("订单已生成备货明细,请在备货明细页面进行备货确认拣货"));
            }
        }
        /// <summary>
        /// Reverses confirmed picks, one transaction per pick ID. An empty input returns a single
        /// failure result that names no ID.
        /// </summary>
        public List<SyncResult> CancelAssemblyPick(List<string> assemblyPickId)
        {
            List<SyncResult> rlist = new List<SyncResult>();
            if (assemblyPickId.IsEmpty())
            {
                rlist.Add(new SyncResult { IS_OK = "N", ERROR_MSG = C.R("未传入取消拣货数据") });
                return rlist;
            }
            for (int i = 0; i < assemblyPickId.Count; i++)
            {
                IDbContextTransaction _contextTransaction = _unitofWork.DataContext.Database.BeginTransaction();
                try
                {
                    var pickDetail = _repo.GetByID<assembly_pick_detail>(assemblyPickId[i]);
                    // Only rows in Picked status can be cancelled. Rows flagged as consumables
                    // over-allocation are refused as well.
                    if (pickDetail.ASSEMBLY_STATUS != AssemblyOrderStatus.Picked.ToString())
                    {
                        throw new BusinessException(C.R("VAS_000041"));//取消拣货失败！拣货已执行或者未已拣货，不允许取消！
                    }
                    if (pickDetail.IS_CONSUMABLES_OVER_ALLOCATE == "Y")
                    {
                        throw new BusinessException(C.R("VAS_000042"));//取消拣货失败！该拣货已是忽略库存拣货单据，不允许取消！
                    }
                    // Init runs only after the row checks, using the assembly ID stored on the
                    // pick row.
                    Init(pickDetail.ASSEMBLY_ID);

                    CheckExist();

                    CheckOrderStatus(Array.Empty<int>());

                    // The picked quantity is captured before any change, because the pick's own
                    // PICKED_QTY is reduced by this same value below.
                    var PickedQty = pickDetail.PICKED_QTY;

                    var bom = BomDetails.FirstOrDefault(a => a.LINE_ID == pickDetail.LINE_ID);

                    // The quantity moves back from picked to allocated. With a pick of 4 on a BOM
                    // line at picked 10 and allocated 2, the line becomes picked 6 and allocated
                    // 6.
                    bom.PICKED_QTY = GetDecReduce(bom.PICKED_QTY, PickedQty);
                    bom.ALLOCATED_QTY = GetDecPlus(bom.ALLOCATED_QTY, PickedQty);

                    // The row returns to New only if nothing on it has been assembled yet.
                    // Otherwise it keeps its status.
                    if (pickDetail.ASSEMBLED_QTY <= 0)
                    {
                        pickDetail.ASSEMBLY_STATUS = AssemblyOrderStatus.New.ToString();
                    }

                    pickDetail.ALLOCATED_QTY = GetDecPlus(pickDetail.ALLOCATED_QTY, PickedQty);
                    // Subtracting the pick's own quantity leaves its PICKED_QTY at 0.
                    pickDetail.PICKED_QTY = GetDecReduce(pickDetail.PICKED_QTY, PickedQty);

                    List<assembly_detail> assemblyDetailList = _repo.GetByQuery<assembly_detail>(s => s.ASSEMBLY_ID == pickDetail.ASSEMBLY_ID);
                    // The detail rows that were built when the order became fully picked are
                    // deleted, but only while the order is still in Picked status.
                    if (_assemblyOrder.ASSEMBLY_STATUS == AssemblyOrderStatus.Picked && assemblyDetailList != null && assemblyDetailList.Count > 0)
                    {
                        foreach (var detail in assemblyDetailList)
                        {
                            _repo.Delete(detail);
                        }
                    }
                    _repo.Update(bom);

                    _repo.Update(_assemblyOrder);

                    _repo.Update(pickDetail);

                    // The reversal is recorded with the pick's PICKED_QTY as it was before it was
                    // reduced.
                    _invTransRecord.SaveCancelAssemblyInvTrans(_unity, _unitofWork, pickDetail, PickedQty.GetDecValue());
                    //解除拣货库存
                    var newpick = WmsAutoMapper.Mapper.Map<assembly_pick_detail, shipping_pick_detail>(pickDetail);

                    // The procedure runs with "N" and a negative quantity. A pick of 4 is posted
                    // as 0 minus 4, which is -4.
                    _invTransRecord.ExecuteSpInventory(_unitofWork, newpick, "shipping_pick_detail", "N", InvOperationType.Pick, GetDecReduce(0, PickedQty));

                    _operationLogProcessor.Log(new OperationInfo
                    {
                        BussnessId = pickDetail.ASSEMBLY_ID,
                        BussnessLineIds = pickDetail.LINE_ID.GetValueOrDefault().ToString(),
                        OperationModule = OperationModule.ASSEMBLY,
                        Operation = Operation.CancelPicking
                    });
                    rlist.Add(new SyncResult { WH_ID = pickDetail.WH_ID, DATA_ID = pickDetail.ASSEMBLY_PICK_ID, DATA_LINE_ID = pickDetail.LINE_ID.ToString(), IS_OK = "Y", ERROR_MSG = "" });
                    UpdateOrderStatus(AssemblyOrderStatus.Picked);
                    _unitofWork.Commit();
                    _contextTransaction.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        _contextTransaction.Rollback();
                    }
                    catch (Exception ex1)
                    {
                        ex1.LogError();
                    }
                    ex.LogError();
                    // A failure result carries only the requested ID, an empty warehouse and line
                    // "0", because the pick row may not have been loaded.
                    rlist.Add(new SyncResult { WH_ID = "", DATA_ID = assemblyPickId[i], DATA_LINE_ID = "0", IS_OK = "N", ERROR_MSG = ex.Message });
                }
                finally
                {
                    _contextTransaction.Dispose();
                }
            }

            return rlist;
        }
        /// <summary>
        /// In lot mode "10", when a BOM line inherits lots and picks are supplied, one detail is
        /// created per lot attribute. Its quantity is the picked total for that SKU and lot, and
        /// its index starts at 1. Picks of lot A 3, lot A 2 and lot B 5 give A with 5 and B with 5.
        /// Every other case creates one detail for ASSEMBLY_QTY with a lot attribute whose
        /// SKU_PROPERTY is "OK".
        /// </summary>
        public void CreatedAssemblyDetail(assembly_order assemblyorder, List<assembly_pick_detail> pickList = null)
        {
            Init(assemblyorder);
            if (_assemblyOrder.ASSEMBLY_MODE == "10")//批号模式
            {
                if (BomDetails.Any(n => n.IS_INHERIT_LOT == "Y") && pickList != null && pickList.Count > 0)
                {
                    // Only the first BOM line marked to inherit a lot supplies the SKU whose
                    // picked lots are used.
                    var inheritLotSKU = BomDetails.FirstOrDefault(s => s.IS_INHERIT_LOT == "Y")?.SKU_ID;

                    var inheritLotList = pickList.Where(p => p.SKU_ID == inheritLotSKU)
                        .Select(p => p.LOT)
                        .ToArray();

                    List<lot_attribute> lot_atts = _repo.GetByQuery<lot_attribute>(n => inheritLotList.Contains(n.LOT), true);

                    int lotindex = 1;
                    // The index follows the order in which the lot attributes are returned by the
                    // query.
                    lot_atts.ForEach(lot =>
                    {
                        var lotqty = pickList.Where(p => p.SKU_ID == lot.SKU_ID && p.LOT == lot.LOT).Sum(p => p.PICKED_QTY);
                        CreatedAssemblyDetail(assemblyorder, lotqty, lot, lotindex);
                        lotindex++;
                    });
                }
                else
                {
                    CreatedAssemblyDetail(assemblyorder, assemblyorder.ASSEMBLY_QTY, new lot_attribute() { SKU_PROPERTY = "OK" });
                }
            }
            else
            {
                CreatedAssemblyDetail(assemblyorder, assemblyorder.ASSEMBLY_QTY, new lot_attribute() { SKU_PROPERTY = "OK" });
            }

            _operationLogProcessor.Log(new OperationInfo
            {
                BussnessId = assemblyorder.ASSEMBLY_ID,
                OperationModule = OperationModule.ASSEMBLY,
                Operation = Operation.NewDetail
            });
        }

        /// <summary>
        /// With no inherited lot, one detail is created from a lot attribute with SKU_PROPERTY
        /// "OK". With exactly one inherited lot, one detail is created from that lot. With two or
        /// more, no detail is created here.
        /// </summary>
        public void CreatedAssemblyDetailSingleOrNoneLot(assembly_order assemblyorder, List<assembly_pick_detail> pickList = null)
        {
            if (InheritedLotList.Count == 0)
            {
                //生成组装明细
                CreatedAssemblyDetail(assemblyorder, assemblyorder.ASSEMBLY_QTY, new lot_attribute() { SKU_PROPERTY = "OK" });
            }

            if (InheritedLotList.Count == 1)
            {
                //生成组装明细
                CreatedAssemblyDetail(assemblyorder, assemblyorder.ASSEMBLY_QTY, InheritedLotList.First());
            }

            // The NewDetail log entry is written in every case, including when no detail was
            // created.
            _operationLogProcessor.Log(new OperationInfo
            {
                BussnessId = assemblyorder.ASSEMBLY_ID,
                OperationModule = OperationModule.ASSEMBLY,
                Operation = Operation.NewDetail
            });
        }
    }
}
