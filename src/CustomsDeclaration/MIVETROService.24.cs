/*
 * Auto-picks flagged pick-list rows order by order, checks wave and order data before packing,
 * moves inventory off a pallet (LPN), and suggests a putaway location for a receipt line.
 * Auto-picking loads all matching orders, order lines and pick details once. It then runs each
 * order through the shared _pickProc in its own database transaction and records a per-order
 * SyncResult, so one failed order does not stop the rest. The pallet move first validates the
 * single request row and spreads its quantity over the pallet's inventory rows. It then hands the
 * resulting move lines to InvMoveService inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.QueryEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Log;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.ASN;
using SCM.WMS7.DTO.Query.Common;
using SCM.WMS7.DTO.Query.FMCG;
using SCM.WMS7.DTO.Query.Inv;
using SCM.WMS7.DTO.Query.Inv.LC;
using SCM.WMS7.DTO.Query.MIVETRO;
using SCM.WMS7.DTO.Query.Outbound;
using SCM.WMS7.DTO.Query.RF;
using SCM.WMS7.DTO.Query.User;
using SCM.WMS7.DTO.Response;
using SCM.WMS7.DTO.Response.Carrier;
using SCM.WMS7.DTO.Response.FMCG;
using SCM.WMS7.DTO.Response.Global;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Attributes;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Implement;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.FMCG;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.LC;
using Shared.Core.ExceptionEx;
using Shared.Core.Utility;
using Shared.Core.Validator;
using WSE = SCM.WMS7.DTO.Query.MIVETRO;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MIVETROService : BaseService, IMLILYService
    {
        #region 无人拣货-快速单品批量拣货（MP）允许跨单

        /// <summary>
        /// 按拣货查询条件自动拣货
        /// </summary>
        public List<SyncResult> WavePickTaskDetailsAutoPicked()
        {
            var result = new List<SyncResult>();
            // _query is a stored filter that must be set before this call; without it every
            // flagged row would be picked, so the call is refused.
            if (_query == null)
            {
                throw new BusinessException("没有拣货查询条件");
            }
            // Only pick rows with PICK_UDF10 "Y" are candidates, narrowed further by _query; the
            // flag is reset to "N" below so a picked row is not picked again.
            var items = _repo.GetQueryableByQuery<v_shipping_pick_list>(q => q.PICK_UDF10 == "Y").Where(_query).ToList();
            if (items.Any())
            {
                var groupitems = items.GroupBy(g => g.SHIPPING_ORDER_ID);
                var orderIds = groupitems.Select(s => s.Key).ToList();
                // Orders, order lines and pick details are loaded once for every order id, and the
                // loop below filters them in memory.
                var orders = _repo.GetByQuery<shipping_order>(q => orderIds.Contains(q.SHIPPING_ORDER_ID));
                var details = _repo.GetByQuery<shipping_order_detail>(q => orderIds.Contains(q.SHIPPING_ORDER_ID));
                var pickDetails = _repo.GetByQuery<shipping_pick_detail>(q => orderIds.Contains(q.SHIPPING_ORDER_ID));
                foreach (var item in groupitems)
                {
                    decimal qty = 0;
                    // Each shipping order gets its own transaction, so a failure rolls back only
                    // that order's picks.
                    using var tran = _unitofWork.DataContext.Database.BeginTransaction();
                    try
                    {
                        // Pick rows are grouped per order line because _pickProc is set up with
                        // one order detail at a time; ResetDetailInfo runs once per order, before
                        // the first line.
                        var lineGroups = item.GroupBy(g => g.ORDER_LINE_ID);
                        _pickProc.ResetDetailInfo();
                        foreach (var ditem in lineGroups)
                        {
                            // First throws if the order or line is missing; the catch below turns
                            // that into an "N" result for this order.
                            var order = orders.First(f => f.SHIPPING_ORDER_ID == item.Key);
                            var orderDetail = details.First(f => f.SHIPPING_ORDER_ID == item.Key && f.LINE_ID == ditem.Key);
                            _pickProc.SetProcessData(orderDetail, order: order);
                            _pickProc.UpdateWave = false;
                            _pickProc.HasStockup = false;
                            _pickProc.SetOptions(new ShippingOrderOptions() { IsNotReloadDetail = false });
                            _pickProc.IgnoreStatus();
                            // Only the pick details whose PICK_ID appears in this line's group are
                            // executed.
                            _pickProc.ManualExceute(pickDetails.Where(w => ditem.Select(s => s.PICK_ID).Contains(w.PICK_ID)).ToList());
                            // The picked quantities of all lines are added up, with null counted
                            // as 0, and passed once to UpdateOrderInfo for the whole order.
                            qty += _pickProc.PickDetails.Sum(s => s.PICKED_QTY).GetValueOrDefault();
                            //清理临时数据状态
                            _pickProc.PickDetails.ForEach(f =>
                            {
                                f.PICK_UDF10 = "N";
                                _repo.Update(f);
                            });
                        }
                        //更新订单、波次明细数量
                        _pickProc.UpdateOrderInfo(qty);
                        // Raw SQL that _pickProc collected is run only when it is not empty.
                        if (!string.IsNullOrEmpty(_pickProc.ExecSqlStr))
                        {
                            _unitofWork.DataContext.Database.ExecuteSqlRaw(_pickProc.ExecSqlStr);
                        }
                        // The first commit saves the pick changes. The status update and any new
                        // shipping_operation records then follow, and a second commit saves them.
                        // Both commits are inside the same transaction, so a rollback undoes both.
                        _unitofWork.Commit(true);
                        _pickProc.UpdateOrderStatus();
                        //如果有新生成的出库操作记录 则同步到数据库
                        if (_pickProc.ShppingOperations != null && _pickProc.ShppingOperations.Any())
                        {
                            _unitofWork.DataContext.shipping_operation.AddRange(_pickProc.ShppingOperations);
                        }
                        _pickProc.SendMessageToOMS();
                        _unitofWork.Commit(true);
                        tran.Commit();
                        result.Add(new SyncResult() { IS_OK = "Y", DATA_ID = item.Key });
                    }
                    catch (Exception ex)
                    {
                        // Rollback errors are only logged, so the result still carries the message
                        // of the exception that failed the order.
                        try
                        {
                            tran.Rollback();
                            _unitofWork.Reset();
                        }
                        catch (Exception re)
                        {
                            LogEx.LogDebug(re.Message);
                        }
                        result.Add(new SyncResult() { IS_OK = "N", DATA_ID = item.Key, ERROR_MSG = ex.Message });
                    }
                }
                // Waves are refreshed once per distinct, non-null WAVE_ID of every loaded order,
                // including orders whose picking failed.
                var waveIds = orders.Select(s => s.WAVE_ID).RemoveNull().Distinct().ToList();
                if (waveIds.Any())
                {
                    foreach (var waveId in waveIds)
                    {
                        UpdateWaveStatus(null, waveId, _whModel);
                    }
                }
            }
            else
            {
                // When no flagged row matches _query, the call fails instead of returning an empty
                // list.
                throw new BusinessException("没有可拣货的信息");
            }
            return result;
        }
        #endregion

        #region 无人拣货-快速单品批量拣货（MP）2024
        /// <summary>        
        /// 检查待装箱波次数据
        /// </summary>
        /// <param name="waveTaskDetailList"></param>
        private void CheckWaveTaskDetailList(List<v_wave_pick_task_detail_list> waveTaskDetailList)
        {
            // The messages read _wave.WAVE_ID and _shippingOrder.SHIPPING_ORDER_ID, so both fields
            // must be set before this check is called.
            if (waveTaskDetailList == null || !waveTaskDetailList.Any())
            {
                throw new BusinessException(("波次单" + _wave.WAVE_ID + "出库订单" + _shippingOrder.SHIPPING_ORDER_ID + "没有符合条件的需要装箱的数据").R());
            }
            // Every row must have both its task status and its pick status at Picked; a single
            // exception rejects the whole list.
            if (waveTaskDetailList.Any(p => p.TASK_STATUS != WaveTaskStatus.Picked || p.PICK_STATUS != (decimal)OrderStatus.Picked))
            {
                throw new BusinessException(("波次单" + _wave.WAVE_ID + "出库订单" + _shippingOrder.SHIPPING_ORDER_ID + "未全部拣货完成,请检查！").R());
            }
        }

        /// <summary>        
        /// 检查出库订单
        /// </summary>
        public void CheckShippingOrder()
        {
            if (_shippingOrder == null)
            {
                throw new BusinessException("出库订单不存在或已删除".R());
            }
        }
        #endregion 

        #region SC0014 托盘移动 20240517
        /// <summary>
        /// 按托盘移动库存（一期移动目标库位）
        /// </summary>
        /// <param name="moveDto"></param>
        /// <exception cref="BusinessException"></exception>
        public void MoveByLpn(InvMoveEditDTO moveDto)
        {
            // CheckMoveData guarantees exactly one detail row, so the First calls below read that
            // row.
            CheckMoveData(moveDto);
            var lpnId = moveDto.DETAILS.Select(s => s.LPN_ID).Distinct().First();
            var caseId = moveDto.DETAILS.Select(s => s.CASE_ID).Distinct().First();
            var fromLoc = moveDto.DETAILS.First().LOC;
            List<vinventory> invs = new List<vinventory>();
            // Inventory on the pallet is read without tracking. Rows at location "PICKTO" and rows
            // with no available quantity are left out.
            invs = _repo.GetQueryableByQuery<vinventory>(q => q.LPN_ID == lpnId && q.LOC != "PICKTO" && q.AVAILABLE_QTY > 0).AsNoTracking().ToList();
            // A case id or a source location, when given, narrows the rows further; the location
            // is compared after trimming.
            if (!string.IsNullOrEmpty(caseId))
            {
                invs = invs.Where(w => w.CASE_ID == caseId).ToList();
            }
            if (!string.IsNullOrEmpty(fromLoc))
            {
                invs = invs.Where(s => s.LOC == fromLoc.Trim()).ToList();
            }
            if (invs == null || !invs.Any())
            {
                throw new BusinessException("未查询到对应托盘的库存信息".R());
            }
            // A pallet move must belong to one owner and may not touch any allocated stock.
            if (invs.Select(s => s.OWNER_ID).Distinct().Count() > 1)
            {
                throw new BusinessException("托盘号库存存在多货主".R());
            }
            if (invs.Any(a => a.ALLOCATED_QTY > 0))
            {
                throw new BusinessException("托盘号库存存在已分配出库单，不允许移动".R());
            }
            // When the caller gives no owner, the owner and the SKU owner are taken from the
            // pallet's first inventory row.
            if (string.IsNullOrEmpty(moveDto.OWNER_ID))
            {
                moveDto.OWNER_ID = invs.First().OWNER_ID;
                moveDto.SKU_OWNER_ID = invs.First().SKU_OWNER_ID;
            }
            var firstInv = moveDto.DETAILS.First();
            var moveQty = firstInv.MOVE_QTY;
            
            List<InvMoveDetailEditDTO> details = new List<InvMoveDetailEditDTO>();
            foreach (vinventory inv in invs)
            {
                var newMove = new InvMoveDetailEditDTO();
                newMove.Extend(inv);
                // Each blank target field (location, LPN, case) falls back to the source row's own
                // value, so only the fields given are changed.
                if (!string.IsNullOrEmpty(firstInv.TO_LOC))
                {
                    newMove.TO_LOC = firstInv.TO_LOC;
                }
                else
                {
                    newMove.TO_LOC = inv.LOC;
                }
                if (!string.IsNullOrEmpty(firstInv.TO_LPN_ID))
                {
                    newMove.TO_LPN_ID = firstInv.TO_LPN_ID;
                }
                else
                {
                    newMove.TO_LPN_ID = inv.LPN_ID;
                }
                if (!string.IsNullOrEmpty(firstInv.TO_CASE_ID))
                {
                    newMove.TO_CASE_ID = firstInv.TO_CASE_ID;
                }
                else
                {
                    newMove.TO_CASE_ID = inv.CASE_ID;
                }
                // The requested quantity is spread over the rows in order. For example, with a
                // request of 10 and rows of 4 and 8 available, the first row moves all 4 and
                // leaves 6. The second row then moves 6 and the loop stops.
                if (inv.AVAILABLE_QTY > moveQty)
                {
                    newMove.MOVE_QTY = moveQty;
                    moveQty = 0;
                }
                else
                {
                    newMove.MOVE_QTY = inv.AVAILABLE_QTY;
                    moveQty = CommonMethod.GetDecReduce(moveQty, inv.AVAILABLE_QTY);
                }
                details.Add(newMove);
                if (moveQty == 0)
                {
                    break;
                }
            }
            // If the rows run out before the quantity is covered, such as 10 requested against 7
            // available, the move is refused before any data is written.
            if (moveQty > 0)
            {
                throw new BusinessException("移动数量大于库存余量".R());
            }
            if (!details.Any())
            {
                throw new BusinessException("没有可移动的库存信息".R());
            }
            using var tran = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                // InvMoveService receives the header, the generated lines and a completion step;
                // nothing is saved until the commit below.
                var service = _unity.Resolve<InvMoveService>();
                service.SetData(moveDto, true);
                service.AddDetails(details);
                service.AddComplatedDetails(false);
                _unitofWork.Commit(true);
                tran.Commit();
            }
            catch (Exception ex)
            {
                // On failure the unit of work is reset and the transaction rolled back, and the
                // original exception is then raised to the caller.
                try
                {
                    _unitofWork.Reset();
                    tran.Rollback();
                }
                catch (Exception re)
                {
                    LogEx.LogDebug(re.Message);
                }
                throw ex;
            }
        }

        /// <summary>
        /// Accepts only a non-null request with exactly one detail row, a non-empty LPN_ID and a
        /// positive MOVE_QTY.
        /// </summary>
        private void CheckMoveData(InvMoveEditDTO moveDto)
        {
            if (moveDto == null)
            {
                throw new BusinessException("MOVE".R() + "不能为空".R());
            }
            if (moveDto.DETAILS == null || !moveDto.DETAILS.Any())
            {
                throw new BusinessException("MOVE_DETAIL".R() + "不能为空".R());
            }
            if (moveDto.DETAILS.Count > 1)
            {
                throw new BusinessException("MOVE_DETAIL".R() + "提交信息只能为一行".R());
            }
            if (moveDto.DETAILS.Any(a => string.IsNullOrEmpty(a.LPN_ID)))
            {
                throw new BusinessException("MOVE_DETAIL".R() + "LPN_ID".R() + "不能为空".R());
            }
            if (moveDto.DETAILS.Any(a => a.MOVE_QTY <= 0))
            {
                throw new BusinessException("MOVE_DETAIL".R() + "MOVE_QTY".R() + "必须大于0".R());
            }
        }
        #endregion

        #region 二期 MTS 按SKU自动推荐库位 2024年4月30日
        /// <summary>
        /// CheckRecevingType runs first. The receiving data for the receipt is then looked up by
        /// exact match on receipt id, line id and SKU.
        /// </summary>
        public string GetSuggestLocBySku(string receipt_id, string line_id, string sku_id)
        {
            CheckRecevingType();
            var receiptUdfDetailDtoList = GetRecevingDatas(new QueryModel()
            {
                Items = new List<ConditionItem>(){
                    new ConditionItem(){
                        Field="RECEIPT_ID",Method=QueryMethod.Equal,Value=receipt_id
                    },
                    new ConditionItem(){
                        Field="LINE_ID",Method=QueryMethod.Equal,Value=line_id
                    },
                    new ConditionItem(){
                        Field="SKU_ID",Method=QueryMethod.Equal,Value=sku_id
                    }
                }
            });
            // Candidates are locations whose LOC_USAGE_SC is case, piece, case-piece or storage
            // and whose status is "OK", ordered by PT_LOGICAL_LOC. SkuPutawayRuleDetail makes the
            // pick from this list.
            var locs = _repo.GetQueryableByQuery<location>(q => new[] { "CaseLoc", "PieceLoc", "CasePieceLoc", "StorageLoc" }.Contains(q.LOC_USAGE_SC) && q.STATUS == "OK").OrderBy(o => o.PT_LOGICAL_LOC).Select(s => s.LOC).ToList();
            return SkuPutawayRuleDetail(receiptUdfDetailDtoList, locs);
        }
        #endregion
    }
}
