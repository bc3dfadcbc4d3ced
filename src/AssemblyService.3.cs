/*
 * Keeps an assembly work order and its BOM, pick, putaway and detail lines in shared fields, and
 * works on them: deleting orders or BOM lines, choosing the main component, listing stock for
 * manual allocation, allocating stock automatically and editing a detail line. Public methods load
 * the order into _assemblyOrder before anything else. Init(string) also clears the cached line
 * lists so a previous order's lines are not reused. Automatic allocation runs InventoryAllocate,
 * then MatchInventory per BOM line, then GeneratePickDetails, Allocate and UpdateDetail, then
 * UpdateOrderStatus, and writes everything with one final Commit. Calls that share one instance
 * overwrite _assemblyOrder, so each call depends on the order it loaded itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common;
using Dapper;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.CommonModels;
using Autofac;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Cache;
using System.Data.Common;
using Microsoft.AspNetCore.Http;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.DTO.Api;
using Microsoft.Extensions.DependencyInjection;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.VAS;
using SCM.WMS7.DTO.Edit;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Service
{
    public partial class AssemblyService : BaseVasService, IService.IAssemblyService, Service.Common.DataStroage.IHasGenerateLot
    {
        #region 私有方法

        /// <summary>
        /// Rejects an empty pick list with a business error; a null list fails earlier on Count
        /// with a NullReferenceException.
        /// </summary>
        private void CheckPicks(List<assembly_pick_detail> picks)
        {
            if (picks.Count == 0)
            {
                throw new BusinessException(C.R("VAS_000019"));
            }
        }

        /// <summary>
        /// Rejects an empty BOM list the same way CheckPicks rejects empty picks.
        /// </summary>
        private void CheckBoms(List<assembly_bom_detail> boms)
        {
            if (boms.Count == 0)
            {
                throw new BusinessException(C.R("VAS_000029"));
            }
        }

        /// <summary>
        /// Loads the order by its key through GetByID, as opposed to the predicate lookup in
        /// GetassOrder.
        /// </summary>
        private assembly_order GetOrder(string assemblyId)
        {
            return _repo.GetByID<assembly_order>(assemblyId);
        }

        #endregion

        #region 公共方法

        /// <summary>
        /// Loads the order, registers its id with relatedData, and only then calls Reset, so the
        /// cached lists are refilled for this order instead of the one loaded before.
        /// </summary>
        public void Init(string assemblyId)
        {
            _assemblyOrder = GetOrder(assemblyId);
            relatedData.Register(assemblyId);
            Reset();
        }

        /// <summary>
        /// Nulls every cached line list, so the next read of a list works from the order now in
        /// _assemblyOrder.
        /// </summary>
        private void Reset()
        {
            _details = null;
            _bomDetails = null;
            _manufacturePlan = null;
            _putawayDetails = null;
            _inheritedLotList = null;
            _pickDetails = null;
        }

        /// <summary>
        /// Unlike Init(string), this overload only swaps the order and keeps the cached lists, so
        /// lines cached for an earlier order stay in place.
        /// </summary>
        private void Init(assembly_order assemblyOrder)
        {
            _assemblyOrder = assemblyOrder;
        }

        /// <summary>
        /// 检查组装工作单状态
        /// </summary>
        /// <param name="order"></param>
        private void CheckAssStatus(assembly_order order)
        {
            // The query filters on _assemblyOrder, not on the order argument, so _assemblyOrder
            // must already hold the order being checked.
            var boms = _repo.GetByQuery<assembly_bom_detail>(n => n.ASSEMBLY_ID == _assemblyOrder.ASSEMBLY_ID && n.IS_MAIN_CONPONENT == "Y", true);
            if (!boms.IsEmpty())
            {
                // A main-component line counts as unfinished when something was picked but less
                // than its BOM quantity was assembled. Example: BOM 10, picked 4, assembled 6
                // throws; picked 0 passes whatever was assembled.
                var partAss = boms.Where(n => n.PICKED_QTY > 0 && n.ASSEMBLY_BOM_QTY > n.ASSEMBLED_QTY).Any();
                if (partAss)
                {
                    throw new BusinessException(C.R("组装工作单还未组装完成"));
                }
            }
        }

        /// <summary>
        /// Looks the order up with a predicate on ASSEMBLY_ID; the callers treat a null result as
        /// "order not found".
        /// </summary>
        private assembly_order GetassOrder(string assemblyId)
        {
            return _repo.Get<assembly_order>(n => n.ASSEMBLY_ID == assemblyId);
        }

        /// <summary>
        /// With null lineIds every BOM line of the order is returned. An empty list returns none,
        /// because Contains then matches no LINE_ID.
        /// </summary>
        private List<assembly_bom_detail> GetDetails(string assemblyId, List<decimal> lineIds = null)
        {
            if (lineIds != null)
            {
                return _repo.GetByQuery<assembly_bom_detail>(n => n.ASSEMBLY_ID == assemblyId && lineIds.Contains(n.LINE_ID), true);
            }
            else
            {
                return _repo.GetByQuery<assembly_bom_detail>(n => n.ASSEMBLY_ID == assemblyId, true);
            }
        }

        /// <summary>
        /// 批量删除组装工作单
        /// </summary>
        /// <param name="AssemblyIds"></param>
        /// <returns></returns>
        public List<SyncResult> DeleteAssemblyOrder(List<string> AssemblyIds)
        {
            // Each id is handled on its own. A failure becomes an entry with IS_OK "N" and the
            // exception message, and the loop goes on with the next id, so the result has one
            // entry per input id, in input order.
            var result = new List<SyncResult>();
            foreach (var id in AssemblyIds)
            {
                try
                {
                    _assemblyOrder = GetassOrder(id);
                    if (_assemblyOrder == null)
                    {
                        throw new BusinessException(C.R("VAS_000007"));
                    }
                    // Only orders still in the New status can be deleted; any later status is
                    // reported as an error for that id.
                    if (_assemblyOrder.ASSEMBLY_STATUS != AssemblyOrderStatus.New)
                    {
                        throw new BusinessException(string.Format("{0}," + C.R("VAS_000021"), _assemblyOrder.ASSEMBLY_ID));
                    }
                    // The status rows, BOM lines and order row are removed inside one transaction,
                    // so either all three go or none do.
                    var tran = _unitofWork.DataContext.Database.BeginTransaction();
                    try
                    {
                        //删除组装工作单，需要删除：组装工作单【assembly_order】、单证当前状态【assembly_status】、BOM明细【assembly_bom_detail】
                        CommonMethod.Delete(_unity,
                            new Dictionary<Type, string>
                            {
                                    {typeof(assembly_status),"ORDER_ID"},
                                    {typeof(assembly_bom_detail),"ASSEMBLY_ID"},
                                    {typeof(assembly_order),"ASSEMBLY_ID"}
                            },
                            id);
                        tran.Commit();
                    }
                    catch (Exception e)
                    {
                        tran.Rollback();
                        throw e;
                    }
                    // The success entry is added only after the commit, so an id reported "Y" has
                    // really been removed.
                    result.Add(new SyncResult() { DATA_ID = id, IS_OK = "Y" });
                }
                catch (Exception e)
                {
                    result.Add(new SyncResult() { DATA_ID = id, IS_OK = "N", ERROR_MSG = e.Message });
                }
            }
            return result;
        }

        /// <summary>
        /// 根据组装工作单ID和明细行号删除组装工作单BOM明细
        /// </summary>
        /// <param name="assemblyId"></param>
        /// <param name="lineIds"></param>
        public void DeleteAssemblyBomDetail(string assemblyId, List<decimal> lineIds)
        {
            // The guards match DeleteAssemblyOrder: the order must exist and still be New.
            _assemblyOrder = GetassOrder(assemblyId);
            if (_assemblyOrder == null)
            {
                throw new BusinessException(C.R("VAS_000007"));
            }
            if (_assemblyOrder.ASSEMBLY_STATUS != AssemblyOrderStatus.New)
            {
                throw new BusinessException(string.Format("{0}," + C.R("VAS_000021"), _assemblyOrder.ASSEMBLY_ID));
            }
            if (_assemblyOrder.ASSEMBLY_MODE == "10")
            {
                throw new BusinessException(string.Format("{0}," + C.R("VAS_000022"), _assemblyOrder.ASSEMBLY_ID));
            }
            // The selected lines are handed to the repository here, before the transaction starts;
            // no Commit runs between these deletes and the one inside the transaction.
            var details = GetDetails(assemblyId, lineIds);
            foreach (var d in details)
            {
                _repo.Delete(d);
            }
            var tran = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                // The log records the assembly id and the requested line ids joined with commas,
                // for example 1,3,4.
                _operationLogProcessor.Log(new OperationInfo()
                {
                    BussnessId = assemblyId,
                    BussnessLineIds = string.Join<decimal>(",", lineIds.ToArray()),
                    OperationModule = OperationModule.ASSEMBLY,
                    Operation = Operation.DeleteDetail
                });
                _unitofWork.Commit();
                tran.Commit();
            }
            catch (Exception e)
            {
                tran.Rollback();
                throw e;
            }
        }

        /// <summary>
        /// 修改BOM明细的主子件标记(只能修改一条，修改为主件)
        /// </summary>
        /// <param name="assemblyId"></param>
        /// <param name="lineIds"></param>
        public void UpdateBomDetailIsMainAssembly(string assemblyId, List<decimal> lineIds)
        {
            // Only lineIds[0] is used as the new main component; an empty list throws
            // ArgumentOutOfRangeException when the line is read below.
            _assemblyOrder = GetassOrder(assemblyId);
            if (_assemblyOrder == null)
            {
                throw new BusinessException(C.R("VAS_000007"));
            }
            if (_assemblyOrder.ASSEMBLY_STATUS != AssemblyOrderStatus.New)
            {
                throw new BusinessException(string.Format("{0}," + C.R("VAS_000021"), _assemblyOrder.ASSEMBLY_ID));
            }

            var tran = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                // When the first line id matches no BOM line, no line changes, but the log entry
                // is still written and committed.
                var detail = GetDetails(assemblyId, new List<decimal>() { lineIds[0] }).FirstOrDefault();
                if (detail != null)
                {
                    detail.IS_MAIN_CONPONENT = "Y";
                    _repo.Update(detail);
                    // The chosen line is committed before the remaining lines are loaded and set
                    // to "N". Those are saved by the second Commit, so afterwards only one line of
                    // the order carries "Y".
                    _unitofWork.Commit();

                    var otherDetails = GetDetails(assemblyId).Where(n => n.LINE_ID != lineIds[0]);
                    foreach (var d in otherDetails)
                    {
                        d.IS_MAIN_CONPONENT = "N";
                        _repo.Update(d);
                    }
                }
                // The log text is the resource marker followed by every id passed in, even though
                // only the first was applied.
                _operationLogProcessor.UdfLog(new UdfOperationInfo()
                {
                    BussnessId = assemblyId,
                    OperationModule = OperationModule.ASSEMBLY,
                    OperationLog = "#VAS_000024#" + string.Join<decimal>(",", lineIds.ToArray())
                });
                _unitofWork.Commit();
                tran.Commit();
            }
            catch (Exception e)
            {
                tran.Rollback();
                throw e;
            }
        }

        /// <summary>
        /// Adds a filter on SKU_PROPERTY only when a property is given, with backslashes and single
        /// quotes doubled first. With or without it, sqlWhere is appended and rows are sorted by
        /// produce date, newest first.
        /// </summary>
        private List<ShippingWhDetailQueryDTO> GetMunualAllocateInvList(string ownerId, string skuId, string skuProperty, string sqlWhere = "")
        {
            var escapedSkuProperty = skuProperty?.Replace("\\", "\\\\").Replace("'", "''");
            var dataDt = CommonMethod.GetDataDt(_unitofWork.DataContext,
                DBSql.GetOutBoundSql("GETMANUALALLOCATE", _unitofWork.DataContext.Database, ownerId, skuId, $"{(string.IsNullOrEmpty(skuProperty) ? " " + sqlWhere : $" AND LOT_ATTRIBUTE.SKU_PROPERTY ='{escapedSkuProperty}' {sqlWhere}")} ORDER BY  LOT_ATTRIBUTE.PRODUCE_DATE DESC "));

            return _outboundcommonMethod.DataTableToList<ShippingWhDetailQueryDTO>(dataDt);
        }

        /// <summary>
        /// Builds one pick DTO per matched stock key, carrying the matched quantity as
        /// ALLOCATED_QTY. It always uses the STD pack of 1 EA, and the target case and LPN equal
        /// the source ones.
        /// </summary>
        private List<ShippingPickDetailQueryDTO> GeneratePickDetails(assembly_bom_detail detail, Dictionary<InvKey, decimal> invKeyQty)
        {
            return invKeyQty.Select(n => new ShippingPickDetailQueryDTO
            {
                SHIPPING_ORDER_ID = _assemblyOrder.ASSEMBLY_ID,
                ORDER_LINE_ID = detail.LINE_ID,
                OWNER_ID = _assemblyOrder.OWNER_ID,
                SKU_OWNER_ID = _assemblyOrder.SKU_OWNER_ID,
                SKU_ID = detail.SKU_ID,
                SKU_NAME = detail.SKU_NAME,
                LOC = n.Key.LOC,
                LOT = n.Key.LOT,
                LPN_ID = n.Key.LPN_ID,
                CASE_ID = n.Key.CASE_ID,
                KEY_LOT = n.Key.KEY_LOT,
                ALLOCATED_QTY = n.Value,
                EDI_SYNC_FLG = "N",
                PACK_ID = "STD",
                PACK_QTY = 1,
                UOM_ID = "EA",
                EA_UOM_ID = "EA",
                TO_CASE_ID = n.Key.CASE_ID,
                TO_LPN_ID = n.Key.LPN_ID
            }).ToList();
        }

        /// <summary>
        /// Fills totalQty greedily from the rows in list order and returns the quantity taken per
        /// stock key. Example: need 7 from rows of 5 and 4 gives {row1: 5, row2: 2}; row1 is
        /// dropped from invs and row2 stays with 2.
        /// </summary>
        private Dictionary<InvKey, decimal> MatchInventory(decimal totalQty, List<vinventory> invs)
        {
            var result = new Dictionary<InvKey, decimal>();
            var clearList = new List<vinventory>();
            foreach (var inv in invs)
            {
                decimal matchQty = 0;
                // The comparison is strict, so a row holding exactly the remaining need goes to
                // the else branch and is used up completely.
                if (inv.AVAILABLE_QTY > totalQty)
                {
                    matchQty = totalQty;
                    inv.AVAILABLE_QTY -= matchQty;
                    totalQty = 0;
                }
                else
                {
                    // A null AVAILABLE_QTY counts as 0. The row then adds a zero entry to the
                    // result and is cleared.
                    matchQty = inv.AVAILABLE_QTY.GetValueOrDefault();
                    inv.AVAILABLE_QTY = 0;
                    totalQty -= matchQty;
                }

                // Rows emptied here are removed from the shared per-SKU list after the loop, so a
                // later BOM line of the same SKU cannot take the same stock again.
                if (inv.AVAILABLE_QTY == 0)
                {
                    clearList.Add(inv);
                }

                // A key is added even when matchQty is 0. With a need of 0, the first row is
                // recorded with quantity 0 and the loop stops.
                result.Add(new InvKey
                {
                    LOC = inv.LOC,
                    LOT = inv.LOT,
                    LPN_ID = inv.LPN_ID,
                    CASE_ID = inv.CASE_ID,
                    KEY_LOT = inv.KEY_LOT
                }, matchQty);

                // When the rows run out first, the loop ends with totalQty above 0, and the
                // returned quantities add up to less than was asked.
                if (totalQty == 0)
                {
                    break;
                }
            }

            // Removal happens after the loop because removing inside the foreach would invalidate
            // the enumerator.
            foreach (var inv in clearList)
            {
                invs.Remove(inv);
            }

            return result;
        }

        /// <summary>
        /// The picks of an automatic allocation: one New assembly_pick_detail per matched stock row
        /// of the BOM line, numbered from ids (the batch the caller fetched, one per row), inserted
        /// and its stock allocated, as ManualAllocateAssembly books a manual pick. The caller
        /// commits.
        /// </summary>
        private List<assembly_pick_detail> Allocate(assembly_bom_detail detail, List<ShippingPickDetailQueryDTO> pickDtos, List<string> ids)
        {
            var invTrans = _unity.Resolve<InvTransRecord>();
            var picks = new List<assembly_pick_detail>();
            for (int i = 0; i < pickDtos.Count; i++)
            {
                var pick = WmsAutoMapper.Mapper.Map<ShippingPickDetailQueryDTO, assembly_pick_detail>(pickDtos[i]);
                // ids is indexed like pickDtos, so it must hold at least pickDtos.Count entries.
                pick.ASSEMBLY_PICK_ID = ids[i];
                pick.ASSEMBLY_ID = _assemblyOrder.ASSEMBLY_ID;
                pick.WH_ID = _assemblyOrder.WH_ID;
                pick.TO_LOC = _assemblyOrder.ASSEMBLY_LOC;
                pick.LINE_ID = detail.LINE_ID;
                pick.ASSEMBLY_STATUS = AssemblyOrderStatus.New.ToString();
                pick.HANDOVER_STATUS_SC = HandOverStatusEnum.New;
                pick.IS_CONSUMABLES_OVER_ALLOCATE = "N";
                pick.PICKED_QTY = 0;
                pick.ASSEMBLED_QTY = 0;
                AutoFillModelData(pick);
                _repo.Insert(pick);
                invTrans.ExecuteSpInventory(_unitofWork, pick.MapTo<shipping_pick_detail>(), "shipping_pick_detail", "N", InvOperationType.Allocate, pick.ALLOCATED_QTY.GetValueOrDefault());
                picks.Add(pick);
            }
            return picks;
        }

        /// <summary>
        /// Picks the whole allocation of each pick line: its allocated quantity becomes picked
        /// quantity, it is marked Picked, and the pick is posted to inventory (the BOM lines
        /// follow in UpdateBomDetails).
        /// </summary>
        private void Picks(List<assembly_pick_detail> picks)
        {
            var invTrans = _unity.Resolve<InvTransRecord>();
            foreach (var pick in picks)
            {
                var qty = pick.ALLOCATED_QTY.GetValueOrDefault();
                // The whole allocation moves to picked. Example: allocated 3 and picked 2 become
                // picked 5 and allocated 0.
                pick.PICKED_QTY = CommonMethod.GetDecPlus(pick.PICKED_QTY, qty);
                pick.ALLOCATED_QTY = 0;
                pick.ASSEMBLY_STATUS = AssemblyOrderStatus.Picked.ToString();
                AutoFillModelData(pick);
                _repo.Update(pick);
                // The transaction record and the inventory posting both use qty, the allocation
                // taken before it was zeroed.
                invTrans.SaveAssemblyInvTrans(_unity, _unitofWork, pick, qty);
                invTrans.ExecuteSpInventory(_unitofWork, pick.MapTo<shipping_pick_detail>(), "shipping_pick_detail", "Y", InvOperationType.Pick, qty);
            }
        }

        /// <summary>
        /// Picks each component pick (a detached copy holding the quantity to pick) for which a
        /// matching row exists in picks, as MoveConsumables moves the consumables: the line is
        /// raised or split (MethodPickData), the BOM line's allocated quantity becomes picked
        /// quantity, and inventory is posted as a pick.
        /// </summary>
        private void Picks(List<assembly_pick_detail> noTrackpicks, List<assembly_pick_detail> picks, List<assembly_bom_detail> bomDetails)
        {
            var invTrans = _unity.Resolve<InvTransRecord>();
            foreach (var pick in noTrackpicks)
            {
                var realPick = picks.FirstOrDefault(f => f.ASSEMBLY_PICK_ID == pick.ASSEMBLY_PICK_ID);
                // Component picks with no row of the same ASSEMBLY_PICK_ID in picks are skipped
                // without any posting.
                if (realPick == null)
                {
                    continue;
                }
                var pickData = MethodPickData(realPick, pick);
                // A pick whose LINE_ID has no BOM line gives a null bomD and fails with a
                // NullReferenceException on the next line.
                var bomD = bomDetails.FirstOrDefault(s => s.LINE_ID == pick.LINE_ID);
                // The pick quantity moves from allocated to picked on the BOM line. Example:
                // allocated 10 and picked 0 with a pick of 4 become allocated 6 and picked 4.
                bomD.ALLOCATED_QTY = CommonMethod.GetDecReduce(bomD.ALLOCATED_QTY, pick.ALLOCATED_QTY);
                bomD.PICKED_QTY = CommonMethod.GetDecPlus(bomD.PICKED_QTY, pick.ALLOCATED_QTY);
                invTrans.SaveAssemblyInvTrans(_unity, _unitofWork, pickData, CommonMethod.GetDecValue(pick.ALLOCATED_QTY));
                invTrans.ExecuteSpInventory(_unitofWork, pickData.MapTo<shipping_pick_detail>(), "shipping_pick_detail", "Y", InvOperationType.Pick, pick.ALLOCATED_QTY.GetValueOrDefault());
            }
        }

        /// <summary>
        /// Checks that the order's field (a column name from VerifyFields) still holds in the
        /// database the value the loaded order has, so a change made meanwhile stops the step.
        /// </summary>
        private void Verify(WMSCrudRepository repo, assembly_order order, string field)
        {
            // The stored row is read again from the database, so it is compared with a fresh copy,
            // not the tracked instance.
            var stored = repo.GetByQuery<assembly_order>(n => n.ASSEMBLY_ID == order.ASSEMBLY_ID, true, true).FirstOrDefault();
            // field must be an exact property name of assembly_order; otherwise property is null
            // and the GetValue calls throw.
            var property = typeof(assembly_order).GetProperty(field);
            // Equals compares the boxed values, so two nulls count as equal, and a missing stored
            // row fails the check as well.
            if (stored == null || !Equals(property.GetValue(stored), property.GetValue(order)))
            {
                throw new BusinessException(string.Format("{0}[{1}],{2}", C.R("ASSEMBLY_ID"), order.ASSEMBLY_ID, C.R(field)));
            }
        }

        private void UpdateDetail(assembly_bom_detail d, List<assembly_pick_detail> items)
        {
            // A null allocated quantity is treated as 0 before the picks' allocated quantities are
            // added. Example: 2 plus picks of 3 and 4 gives 9.
            d.ALLOCATED_QTY = d.ALLOCATED_QTY ?? 0;
            d.ALLOCATED_QTY += items.Sum(item => item.ALLOCATED_QTY);
        }

        /// <summary>
        /// Sets the order status from the line totals, then stamps the status row for step. Forward
        /// calls set begin and end times; backward calls (IsForward false) clear them. A missing
        /// status row for step throws.
        /// </summary>
        private void UpdateOrderStatus(int step, bool IsForward = true)
        {
            var status = _repo.GetByQuery<assembly_status>(s => s.ORDER_ID == _assemblyOrder.ASSEMBLY_ID && s.STATUS == step, true).FirstOrDefault();
            if (status == null)
            {
                throw new BusinessException(string.Format(C.R("VAS_000025"), step));
            }
            var updateSatause = false;
            var CanInitSatause = false;
            var oldOrderStatus = _assemblyOrder.ASSEMBLY_STATUS;
            var OrderStatus = AssemblyOrderStatus.New;

            //计算单据状态
            var allocatedSum = BomDetails.Sum(s => s.ALLOCATED_QTY).Value;
            var pickedSum = BomDetails.Sum(s => s.PICKED_QTY).Value;
            var assemblySum = BomDetails.Sum(s => s.ASSEMBLED_QTY).Value;
            var putawaySum = PutawayDetails.Sum(n => n.PUTAWAY_QTY);
            var bomSum = BomDetails.Sum(s => s.ASSEMBLY_BOM_QTY).Value;
            var detailSum = Details.Sum(p => p.ASSEMBLY_QTY).Value;
            // Putaway counts as complete only when something was put away, put-away equals the
            // detail quantity, assembled equals the BOM total, and every detail has a Complete
            // putaway status.
            var isPutawayComplete = putawaySum > 0 && detailSum == putawaySum && assemblySum == bomSum && Details.All(p => p.PT_STATUS_SC == PutawayStatus.Complete.ToString());
            // The checks run from the most advanced stage down, and the first match wins. Example:
            // BOM 10, picked 10, assembled 4 gives PartAssemlby, not Picked.
            if (isPutawayComplete)
            {
                OrderStatus = AssemblyOrderStatus.Putaway;
            }
            else if (putawaySum > 0)
            {
                OrderStatus = AssemblyOrderStatus.PartPutaway;
            }
            else if (assemblySum == bomSum)
            {
                OrderStatus = AssemblyOrderStatus.Assemlby;
            }
            else if (assemblySum > 0)
            {
                OrderStatus = AssemblyOrderStatus.PartAssemlby;
            }
            else if (pickedSum == bomSum)
            {
                OrderStatus = AssemblyOrderStatus.Picked;
            }
            else if (pickedSum > 0)
            {
                OrderStatus = AssemblyOrderStatus.PartPicked;
            }
            else if (allocatedSum == bomSum)
            {
                OrderStatus = AssemblyOrderStatus.Allocated;
            }
            else if (allocatedSum > 0)
            {
                OrderStatus = AssemblyOrderStatus.PartAllocated;
            }
            else
            {
                OrderStatus = AssemblyOrderStatus.New;
            }

            _assemblyOrder.ASSEMBLY_STATUS = OrderStatus;

            // updateSatause marks the step finished, which sets its end time. CanInitSatause means
            // nothing has reached this step, so a backward call may also clear its begin time.
            switch (step)
            {
                case 30:
                    // Quantities already picked or assembled still count toward allocation.
                    // Example: BOM 10, allocated 6, picked 4 gives 10 ≥ 10, so the step is
                    // finished.
                    updateSatause = allocatedSum + pickedSum + assemblySum > 0 && allocatedSum + pickedSum + assemblySum >= bomSum;
                    CanInitSatause = allocatedSum + pickedSum + assemblySum == 0;
                    break;
                case 50:
                    updateSatause = pickedSum + assemblySum > 0 && pickedSum + assemblySum >= bomSum;
                    CanInitSatause = pickedSum + assemblySum == 0;
                    break;
                case 70:
                    updateSatause = assemblySum >= bomSum;
                    CanInitSatause = assemblySum == 0;
                    // This case stamps ASSEMBLY_DATE on every call, not only when the step
                    // finishes.
                    _assemblyOrder.ASSEMBLY_DATE = DateTime.Now;
                    break;
                case 90:
                    updateSatause = isPutawayComplete;
                    CanInitSatause = putawaySum == 0;
                    break;
                default:
                    updateSatause = true;
                    break;
            }

            // The begin time is set only once, and only on a call that actually changes the order
            // status.
            if (status.EXECUTE_B_DATE == null || status.EXECUTE_B_DATE == DateTime.MinValue)
            {
                if (oldOrderStatus != OrderStatus)
                {
                    status.EXECUTE_B_DATE = DateTime.Now;
                    status.EXECUTE_BY = LoginUser.UserID;
                }
            }
            if (updateSatause)
            {
                status.EXECUTE_E_DATE = DateTime.Now;
                status.EXECUTE_BY = LoginUser.UserID;
            }
            // A backward call always clears the end time, and clears the begin time too when
            // nothing remains at this step.
            if (!IsForward)
            {
                status.EXECUTE_E_DATE = null;
                status.EXECUTE_BY = null;
                if (CanInitSatause)
                {
                    status.EXECUTE_B_DATE = null;
                    status.EXECUTE_BY = null;
                }
            }
            status.UPDATED_DATE = DateTime.Now;
            status.UPDATED_BY = LoginUser.UserID;
            // Both rows are only handed to the repository; the caller's Commit saves them.
            _repo.Update<assembly_status>(status);
            _repo.Update<assembly_order>(_assemblyOrder);
        }

        private void CheckInvAvailableQty(string[] skuIds, Dictionary<string, List<vinventory>> invGroups)
        {
            // The stock groups hold only SKUs with available stock, so fewer groups than SKU ids
            // means some SKU has none at all.
            if (invGroups.Count() != skuIds.Length)
            {
                throw new BusinessException(C.R("VAS_000026"));
            }
            foreach (var inv in invGroups)
            {
                // Lines sharing a SKU are summed together. Example: two lines of 3 and 4 for one
                // SKU against 6 available throws.
                var boms = BomDetails.Where(n => n.SKU_ID == inv.Key);
                var qty = inv.Value.Sum(n => n.AVAILABLE_QTY.GetValueOrDefault());
                var bomQty = boms.Sum(n => n.ASSEMBLY_BOM_QTY);
                // bomQty is nullable; when every line's BOM quantity is null the comparison is
                // false and the SKU passes.
                if (qty < bomQty)
                {
                    throw new BusinessException(C.R("VAS_000027") + "[" + boms.First().SKU_ID + "]" + C.R("VAS_000026"));
                }
            }
        }

        /// <summary>
        /// Adds up how much may be allocated for the given lines. Consumable lines get extra only
        /// when the order allows over-allocation of consumables.
        /// </summary>
        private decimal GetOrderAllowAllocateQty(assembly_order order, List<assembly_bom_detail> boms)
        {
            var allowQty = (decimal)0;
            boms.ForEach(bom =>
            {
                if (order.IS_CONSUMABLES_OVER_ALLOCATE == "Y" && bom.IS_CONSUMABLES == "Y")
                {
                    // The extra is the BOM quantity times the scrap rate, rounded up. Example: BOM
                    // 10 at rate 0.15 gives 1.5, rounded to 2, so 12 is allowed.
                    allowQty += CommonMethod.GetDecPlus(bom.ASSEMBLY_BOM_QTY, Math.Ceiling(CommonMethod.GetDecValue(bom.ASSEMBLY_BOM_QTY) * CommonMethod.GetDecValue(bom.SCRAP_RATE)));
                    return;
                }
                allowQty += CommonMethod.GetDecValue(bom.ASSEMBLY_BOM_QTY);
            });
            return allowQty;
        }

        /// <summary>
        /// 获取手工分配库存列表
        /// </summary>
        /// <returns></returns>
        public List<ShippingWhDetailQueryDTO> GetManualAllocateInvData(AssemblyBDAllocateEditDTO BDAllocateEditDto)
        {
            int num = 1;
            string AllocatedErrorMsg = string.Empty;

            NextNumGenService generator = _unity.Resolve<NextNumGenService>();
            OutboundCommonMethod outboundCommon = this._unity.Resolve<OutboundCommonMethod>(); //出库方法
            OutboundFunction outboundFunction = this._unity.Resolve<OutboundFunction>();
            List<ShippingWhDetailQueryDTO> invData = new List<ShippingWhDetailQueryDTO>();
            // The BOM line is loaded by its composite key of assembly id and line id.
            assembly_bom_detail oassBOMDetail = _repo.GetByID<assembly_bom_detail>(BDAllocateEditDto.ASSEMBLY_ID, BDAllocateEditDto.LINE_ID);
            string skuProperty = string.Empty;
            // With skuProperty and sqlWhere both empty, all stock for the owner and SKU is listed.
            string sqlWhere = "";//要添加SQL条件
            foreach (var item in GetMunualAllocateInvList(oassBOMDetail.OWNER_ID, oassBOMDetail.SKU_ID, skuProperty, sqlWhere))
            {
                // Each row gets its own GUID and starts with zero allocated, so nothing is
                // reserved until the user picks.
                item.GUID = Guid.NewGuid().ToString("N");
                item.ORDER_STATUS_SC = OrderStatus.New;
                item.WH_ID = oassBOMDetail.WH_ID;
                item.SHIPPING_ORDER_ID = oassBOMDetail.ASSEMBLY_ID;
                item.ALLOCATED_QTY = decimal.Zero;
                item.ORDER_LINE_ID = oassBOMDetail.LINE_ID;
                item.SKU_NAME = oassBOMDetail.SKU_NAME;
                item.PACK_ID = "STD";
                // num stays 1, so every row gets a pack quantity of 1 with the EA unit.
                item.PACK_QTY = num;
                item.UOM_ID = "EA";
                item.EA_UOM_ID = "EA";
                item.DOOR = "";
                item.STOP = "";
                item.ROUTE = "";
                // Target case and LPN default to the source case and LPN, so stock stays in its
                // container unless changed.
                item.TO_CASE_ID = item.CASE_ID; //默认箱号
                item.TO_LPN_ID = item.LPN_ID;       //默认去向载具
                invData.Add(item);
            }
            return invData;
        }
        /// <summary>
        /// 库存分配
        /// </summary>
        /// <returns></returns>
        public void InventoryAllocate(string assemblyId)
        {
            // Init reloads the order and clears the cached lists, so BomDetails below reflects
            // this order.
            Init(assemblyId);
            CheckExist();
            CheckOrderStatus();

            // Duplicate SKUs across lines collapse to one id, which the group count check below
            // relies on.
            var skuIds = BomDetails.Select(n => n.SKU_ID).Distinct().ToArray();

            // AsNoTracking means the AVAILABLE_QTY decrements made by MatchInventory stay in
            // memory and are never written back to the view.
            var dbSet = _unitofWork.DataContext.vinventory.AsNoTracking();

            // Only rows with stock are loaded, grouped per SKU. These lists are shared by every
            // BOM line of that SKU.
            var invs = dbSet.Where(n => n.OWNER_ID == _assemblyOrder.OWNER_ID && skuIds.Contains(n.SKU_ID) && n.AVAILABLE_QTY > 0)
                .GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());//库存可用总数量大于0

            // Shortage is checked per SKU before any matching, so a shortfall stops the call
            // before any pick row is created.
            CheckInvAvailableQty(skuIds, invs);

            // Keyed by the BOM line entity, so each line keeps its own matched keys until IDs are
            // available.
            var detailInvKeys = new Dictionary<assembly_bom_detail, Dictionary<InvKey, decimal>>();//每个出库订单明细的库存匹配数据信息

            var totalInvKeyCount = 0;
            foreach (var bDetail in BomDetails)
            {
                // A null BOM quantity counts as zero.
                var needAllocateQty = bDetail.ASSEMBLY_BOM_QTY.GetValueOrDefault();
                // The indexer throws KeyNotFoundException when a SKU had no row with available
                // quantity.
                var invKeyQty = MatchInventory(needAllocateQty, invs[bDetail.SKU_ID]);
                // The total number of keys across all lines sets how many pick IDs are requested
                // in one batch.
                totalInvKeyCount += invKeyQty.Count;

                detailInvKeys.Add(bDetail, invKeyQty);
            }

            // IDs for all pick details are fetched in one batch. Each line takes the next
            // invKeyQty.Count of them. Example: lines matching 2 and 3 keys get IDs 0–1 and 2–4
            // out of 5.
            var assPickDetailIDs = _unity.Resolve<NextNumGenService>().GenNextNumStr("ASSEMBLY_PICK_DETAIL", totalInvKeyCount, null, CommonMethod.GetCurrentWhConfig(_unity));
            var IDIndex = 0;
            foreach (var pair in detailInvKeys)
            {
                var detail = pair.Key;

                var invKeyQty = pair.Value;

                var assPickDetails = GeneratePickDetails(detail, invKeyQty);

                // The picks are inserted and their stock allocated here, but nothing is saved
                // until the Commit at the end.
                var allocatedItems = Allocate(detail, assPickDetails, assPickDetailIDs.Skip(IDIndex).Take(invKeyQty.Count).ToList());
                // Advancing by the same count that was taken keeps ID slices from overlapping.
                IDIndex += invKeyQty.Count;
                // The BOM line's allocated quantity grows by the sum just allocated, which
                // UpdateOrderStatus then reads.
                UpdateDetail(detail, allocatedItems);
            }
            // Status and the new pick details are saved together by the single Commit below;
            // nothing is written before this point.
            UpdateOrderStatus(AssemblyOrderStep.Allocated, IsForward: true);
            _unitofWork.Commit();
        }
        public string SaveDetail(AssemblyDetailEditDTO assemblyDetailDto)
        {
            string assemblyID = string.Empty;
            // A null DTO saves nothing and returns an empty string.
            if (assemblyDetailDto != null)
            {
                assemblyID = assemblyDetailDto.ASSEMBLY_ID;
                // The order must exist, even though only the detail line is updated.
                var item = _repo.GetByID<assembly_order>(assemblyID);
                if (item == null)
                {
                    throw new BusinessException(C.R("VAS_000007"));
                }

                // The line is located by order id plus line id; the mapped fields then overwrite
                // the loaded entity.
                var detail = _repo.Get<assembly_detail>(s => s.ASSEMBLY_ID == assemblyDetailDto.ASSEMBLY_ID && s.LINE_ID == assemblyDetailDto.LINE_ID, false);

                // The DTO's mapped fields are copied onto the loaded entity; AutoFillModelData
                // then fills the model data before the update.
                WmsAutoMapper.Mapper.Map<AssemblyDetailEditDTO, assembly_detail>(assemblyDetailDto, detail);
                AutoFillModelData(detail);
                _repo.Update(detail);

                // The edit is logged against the order id, and the update and the log entry are
                // saved together by the one Commit.
                _operationLogProcessor.Log(new OperationInfo
                {
                    BussnessId = assemblyDetailDto.ASSEMBLY_ID,
                    OperationModule = OperationModule.ASSEMBLY,
                    Operation = Operation.EditDetail
                });
                _unitofWork.Commit();
            }
            return assemblyID;
        }
    }

    #endregion
}
