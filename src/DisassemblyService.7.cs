/*
 * Confirms a pick on a disassembly order and moves the order's status forward. ConfirmPick loads
 * the order through Init, checks its status and applies the drive-in pallet step. It then reads
 * the open pick lines twice: once detached for matching, once tracked for writing. The requested
 * quantity is spread over the matching detached lines. Picks then applies each share to its
 * tracked row through MethodPickData, moves order quantity from allocated to picked and posts
 * inventory transactions. UpdateOrderStatus recomputes the order status from its quantities and
 * stamps the Picked step row. All of these methods share _disassemblyOrder, which Init sets, and
 * the work is committed once at the end.
 */
using MySqlConnector;
using Nest;
using Newtonsoft.Json.Linq;
using Panda.DynamicWebApi.Attributes;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.DTO;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.DTO;
using Quantum.FrameWorkCore.DataAccess;
using Quantum.FrameWorkCore.DataAccess.Extention;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Util;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.ConvertValue.Utils;
using SCM.Contract.WebApi;
using SCM.RoleManage.BLL;
using SCM.RoleManage.BLL.Interface;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.ViewDTO;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Utils;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.MementoPattern;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.WmsCommon.Locaction;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.Contract.Configration.Service;
using SCM.Contract.Configration;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 拆卸单服务类
    /// </summary>
    public partial class DisassemblyService : BaseService, IDisassemblyService
    {
        /// <summary>
        /// The drive-in (侧位法) pick of a disassembly order, as VasOrderService does for VAS picks: on a
        /// DriveIn location the order's picks are moved onto the pallet actually taken (Disassembly
        /// drive-in controller).
        /// </summary>
        private void DriveInLocMethod(DisassemblyPickDetailEditDTO pickDto)
        {
            // An empty LOC skips the whole drive-in step, so pick lines are matched exactly as the
            // caller sent them.
            if (!string.IsNullOrEmpty(pickDto.LOC))
            {
                // The converted value is written back onto pickDto, so the rest of ConfirmPick
                // works with the stored form of the location, not the one the caller typed.
                pickDto.LOC = CommonMethod.CoventLoc2DbValue(pickDto.LOC, _unity);
                var loc = _repo.GetByID<location>(pickDto.LOC);
                // Only DriveIn locations are handled; an unknown location or any other category
                // leaves the pick lines untouched.
                if (loc != null && loc.LOC_CATEGORY_SC == "DriveIn")
                {
                    var innerController = _unity.Resolve<SCM.WMS7.Service.VAS.DriveInLocMethod.Class.Disassembly>();
                    // The inventory side is narrowed to stock of the same owner and SKU at this
                    // location.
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
                    // The list copy constructor keeps invQuery.Items unchanged while the business
                    // query adds the order id. This limits the lines touched to this order's lines
                    // at that location, owner and SKU.
                    var businessQuery = new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel()
                    {
                        Items = new List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem>(invQuery.Items)
                        {
                            new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem("DISASSEMBLY_ID", Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, pickDto.DISASSEMBLY_ID),
                        }
                    };
                    innerController.SetBusinessQuery(businessQuery);
                    // A null picked quantity is passed as 0.
                    innerController.SerPickInfo(pickDto.LPN_ID, pickDto.PICKED_QTY.GetValueOrDefault());
                    innerController.SetType<disassembly_pick_detail>();
                    // Execute runs only after both queries, the pick info and the entity type are
                    // set.
                    innerController.Execute();
                }
            }
        }

        /// <summary>
        /// 拣货
        /// </summary>
        /// <param name="pickDto"></param>
        public void ConfirmPick(DisassemblyPickDetailEditDTO pickDto)
        {
            #region  单据检查
            if (string.IsNullOrEmpty(pickDto.DISASSEMBLY_ID))
            {
                // Without an order id nothing can be loaded, so the pick is rejected before Init.
                throw new BusinessException(C.R("VAS_000049"));
            }

            // Init returns at once if this order is already loaded, keeping its cached
            // collections.
            Init(pickDto.DISASSEMBLY_ID);

            CheckExist();

            // Picking is allowed only in these order statuses. New is absent, so an order that was
            // never allocated cannot be picked.
            List<int> orderSteps = new List<int>
            {
                DisassemblyOrderStatus.PartAllocated,
                DisassemblyOrderStatus.Allocated,
                DisassemblyOrderStatus.PartPicked,
                DisassemblyOrderStatus.PartDisassemlby,
                DisassemblyOrderStatus.PartPutaway
            };
            CheckOrderStatus(orderSteps.ToArray());

            _unity.Resolve<WHConfigQueryDTO>();
            // Line statuses are stored as strings. New is added because a single line can fall
            // back to New (see MethodPickData) while the order itself is further along.
            var searchStatus = orderSteps.Select(s => s.ToString()).ToList();
            searchStatus.Add(DisassemblyOrderStatus.New.ToString());

            // The drive-in step runs before the lines are read, so any line it moves onto the
            // taken pallet is already visible below.
            DriveInLocMethod(pickDto);

            // restPick is a detached copy, filtered by status in memory. Its quantities can be
            // overwritten freely without touching the database. entitys holds the tracked rows
            // that Picks actually updates, matched by DISASSEMBLY_PICK_ID.
            var restPick = _unitofWork.DataContext.disassembly_pick_detail.AsNoTracking().Where(s => s.DISASSEMBLY_ID == _disassemblyOrder.DISASSEMBLY_ID).ToList().Where(s => searchStatus.Contains(s.DISASSEMBLY_STATUS)).ToList();
            List<disassembly_pick_detail> entitys = _repo.GetByQuery<disassembly_pick_detail>(s => s.DISASSEMBLY_ID == _disassemblyOrder.DISASSEMBLY_ID && searchStatus.Contains(s.DISASSEMBLY_STATUS));

            if (restPick.Any() == false)
            {
                throw new BusinessException(C.R("没有可拣货数据"));
            }

            // The requested quantity is saved here because the dto field is cleared before the
            // search conditions are built from the dto.
            var pickQty = pickDto.PICKED_QTY;
            #endregion


            //扣减数量
            pickDto.PICKED_QTY = 0;
            // search is filled from pickDto and then applied as a query over the in-memory
            // restPick list.
            SearchParameters search = new SearchParameters();
            CommonMethod.GetSqlWhereByModel<DisassemblyPickDetailEditDTO, disassembly_pick_detail>(search, pickDto);
            var pickDetials = restPick.AsQueryable().Where(search.QueryModel).ToList();
            if (pickDetials.Any())
            {
                // The total check is done before any line changes. For example, lines with 5 and 3
                // allocated and a pick of 10 are rejected.
                if (pickQty > pickDetials.Sum(s => s.ALLOCATED_QTY))
                {
                    throw new BusinessException(C.R("拣货数量大于可拣货数量"));
                }
                List<disassembly_pick_detail> pLst = new List<disassembly_pick_detail>();
                foreach (var pickDetial in pickDetials)
                {
                    if (pickQty > pickDetial.ALLOCATED_QTY)
                    {
                        pickQty = CommonMethod.GetDecReduce(pickQty, pickDetial.ALLOCATED_QTY);
                    }
                    else
                    {
                        // An exact match also ends up here, so a line is never left in the list
                        // with more than what remains to pick.
                        pickDetial.ALLOCATED_QTY = pickQty;
                        pickQty = 0;
                    }

                    // Each target is copied only when given; otherwise the line keeps its own
                    // TO_CASE_ID, TO_LPN_ID or TO_LOC.
                    if (!string.IsNullOrEmpty(pickDto.TO_CASE_ID))
                    {
                        pickDetial.TO_CASE_ID = pickDto.TO_CASE_ID;
                    }

                    if (!string.IsNullOrEmpty(pickDto.TO_LPN_ID))
                    {
                        pickDetial.TO_LPN_ID = pickDto.TO_LPN_ID;
                    }

                    if (!string.IsNullOrEmpty(pickDto.TO_LOC))
                    {
                        pickDetial.TO_LOC = pickDto.TO_LOC;
                    }

                    CommonMethod.CheckQty(pickDetial);

                    pLst.Add(pickDetial);

                    if (pickQty == 0)
                    {
                        break;
                    }
                }

                // Only the detached lines that received a share are passed on, together with the
                // tracked rows they must be applied to.
                Picks(pLst, entitys);
            }
            else
            {
                // Lines exist, but none match the dto's conditions.
                throw new BusinessException(C.R("没有可拣货数据"));
            }

            // The order status is rebuilt from its quantities whatever the step. Picked here only
            // selects the status row whose timestamps are set.
            UpdateOrderStatus(DisassemblyOrderStatus.Picked);

            _operationLogProcessor.Log(new OperationInfo
            {
                BussnessId = pickDto.DISASSEMBLY_ID,
                OperationModule = OperationModule.DISASSEMBLY,
                Operation = OperationLog.Operation.Picking
            });

            // The whole pick, including inserts, updates, inventory postings and the log, is
            // committed in this single call.
            _unitofWork.Commit();
        }

        /// <summary>
        /// Picks each pick line (a detached copy holding the quantity taken now) for which a
        /// tracked row exists in entitys: the line is raised or split (MethodPickData), the
        /// order's allocated quantity becomes picked quantity, and the pick is posted to
        /// inventory with its transaction, as the disassembly PickProcessor does.
        /// </summary>
        private void Picks(List<disassembly_pick_detail> noTrackPicks, List<disassembly_pick_detail> entitys)
        {
            // One transaction helper is resolved and reused for every line.
            var invTrans = _unity.Resolve<InvTransRecord>();
            foreach (var pick in noTrackPicks)
            {
                var realPick = entitys.FirstOrDefault(f => f.DISASSEMBLY_PICK_ID == pick.DISASSEMBLY_PICK_ID);
                // A line with no tracked row is skipped, so its quantity is neither moved on the
                // order nor posted to inventory.
                if (realPick == null)
                {
                    continue;
                }
                // The quantity comes from the detached copy, which holds this pick's share, not
                // the row's original allocation.
                var qty = pick.ALLOCATED_QTY.GetValueOrDefault();
                // The returned row, either a new split row or the updated original, is the one
                // posted below.
                var pickData = MethodPickData(realPick, pick);
                // The order's allocated quantity moves to picked by the same amount, so their sum
                // stays unchanged.
                _disassemblyOrder.ALLOCATED_QTY = CommonMethod.GetDecReduce(_disassemblyOrder.ALLOCATED_QTY, qty);
                _disassemblyOrder.PICKED_QTY = CommonMethod.GetDecPlus(_disassemblyOrder.PICKED_QTY, qty);
                _unitofWork.DataContext.inv_trans.AddRange(invTrans.GenerateDisassemblyInvTrans(_unity, _unitofWork, pickData, qty, _disassemblyOrder));
                // The pick row is mapped to a shipping pick shape for the inventory posting.
                invTrans.ExecuteSpInventory(_unitofWork, pickData.MapTo<shipping_pick_detail>(), "shipping_pick_detail", "Y", InvOperationType.Pick, qty);
            }
        }

        /// <summary>
        /// 移动数据
        /// </summary>
        /// <param name="orgPickData"></param>
        /// <param name="nowPickData"></param>
        private disassembly_pick_detail MethodPickData(disassembly_pick_detail orgPickData, disassembly_pick_detail nowPickData)
        {
            disassembly_pick_detail newPick = null;

            // The tracked row's allocation is reduced first, so the comparisons below use what
            // remains after this pick.
            orgPickData.ALLOCATED_QTY = CommonMethod.GetDecReduce(orgPickData.ALLOCATED_QTY, nowPickData.ALLOCATED_QTY);

            // With nothing picked yet, a split happens only if the remainder exceeds this pick.
            // Allocated 10, pick 3: 7 > 3, so a new row gets PICKED_QTY 3 and the original keeps 7
            // allocated with nothing picked. Allocated 10, pick 6: 4 ≤ 6, so the original row
            // itself becomes 6 picked and 4 allocated.
            if (orgPickData.PICKED_QTY == 0)
            {
                //未拣货并且原始分配数量大于本次分配数量时新加明细
                if (orgPickData.ALLOCATED_QTY > nowPickData.ALLOCATED_QTY)
                {
                    newPick = CommonMethod.MapData(orgPickData, new disassembly_pick_detail());
                    // The split row gets a new id from the warehouse's number sequence. All other
                    // fields are copied from the original row.
                    newPick.DISASSEMBLY_PICK_ID = NextNumGenService.GetInstance().GenNextNumStr("DISASSEMBLY_PICK_DETAIL", _wh);
                    newPick.TO_LPN_ID = nowPickData.TO_LPN_ID;
                    newPick.TO_CASE_ID = nowPickData.TO_CASE_ID;
                    newPick.TO_LOC = nowPickData.TO_LOC;
                    newPick.ALLOCATED_QTY = 0;
                    newPick.PICKED_QTY = nowPickData.ALLOCATED_QTY;
                    newPick.DISASSEMBLY_STATUS = AssemblyOrderStatus.Picked.ToString();


                    AutoFillModelData(newPick);
                    _repo.Insert<disassembly_pick_detail>(newPick);
                }
                else
                {
                    //修改此条明细
                    orgPickData.TO_LPN_ID = nowPickData.TO_LPN_ID;
                    orgPickData.TO_CASE_ID = nowPickData.TO_CASE_ID;
                    orgPickData.TO_LOC = nowPickData.TO_LOC;
                    // Only the unpicked in-place case takes this pick's targets; the original row
                    // becomes the picked record.
                    orgPickData.PICKED_QTY = CommonMethod.GetDecPlus(orgPickData.PICKED_QTY, nowPickData.ALLOCATED_QTY);
                }
            }
            else
            {
                //已经拣货并且原始分配数量大于本次分配数量或者纸箱、货位不同时新加明细
                if ((orgPickData.ALLOCATED_QTY > nowPickData.ALLOCATED_QTY) || (orgPickData.TO_LPN_ID != nowPickData.TO_LPN_ID || orgPickData.TO_CASE_ID != nowPickData.TO_CASE_ID || orgPickData.TO_LOC != nowPickData.TO_LOC))
                {
                    // A row that already has picks is merged only when the remainder does not
                    // exceed this pick and the case, pallet and location all match. Any difference
                    // starts a new row, so one row never mixes targets.
                    newPick = CommonMethod.MapData(orgPickData, new disassembly_pick_detail());
                    newPick.DISASSEMBLY_PICK_ID = NextNumGenService.GetInstance().GenNextNumStr("DISASSEMBLY_PICK_DETAIL", _wh);
                    newPick.TO_LPN_ID = nowPickData.TO_LPN_ID;
                    newPick.TO_CASE_ID = nowPickData.TO_CASE_ID;
                    newPick.TO_LOC = nowPickData.TO_LOC;
                    newPick.ALLOCATED_QTY = 0;
                    newPick.PICKED_QTY = nowPickData.ALLOCATED_QTY;
                    newPick.DISASSEMBLY_STATUS = AssemblyOrderStatus.Picked.ToString();

                    AutoFillModelData(newPick);
                    _repo.Insert<disassembly_pick_detail>(newPick);
                }
                else
                {
                    //完全同一纸箱或货位
                    orgPickData.PICKED_QTY = CommonMethod.GetDecPlus(orgPickData.PICKED_QTY, nowPickData.ALLOCATED_QTY);
                }
            }

            // A row that has already been partly disassembled keeps its status. Otherwise the
            // status is picked, part picked or back to New; for example, 7 allocated with 0 picked
            // gives New.
            if (orgPickData.DISASSEMBLED_QTY == 0)
            {
                if (orgPickData.PICKED_QTY > 0 && orgPickData.ALLOCATED_QTY == 0)
                {
                    orgPickData.DISASSEMBLY_STATUS = DisassemblyOrderStatus.Picked.ToString();
                }
                else if (orgPickData.ALLOCATED_QTY > 0 && orgPickData.PICKED_QTY > 0)
                {
                    orgPickData.DISASSEMBLY_STATUS = DisassemblyOrderStatus.PartPicked.ToString();
                }
                else
                {
                    orgPickData.DISASSEMBLY_STATUS = DisassemblyOrderStatus.New.ToString();
                }
            }
            orgPickData.UPDATED_BY = LoginUser.UserID;
            orgPickData.UPDATED_DATE = DateTime.Now;


            CommonMethod.ConvertNULL(orgPickData);
            _repo.Update<disassembly_pick_detail>(orgPickData);

            // The caller receives the row that holds this pick's quantity: the new split row when
            // one was made, otherwise the original.
            return newPick ?? orgPickData;
        }

        // 更新并验证状态
        private void UpdateOrderStatus(int step, bool IsForward = true)
        {
            // 更新相关的时间戳
            var status = _repo.GetByQuery<disassembly_status>(s => s.ORDER_ID == _disassemblyOrder.DISASSEMBLY_ID && s.STATUS == step).FirstOrDefault();
            // Every order must already have a status row for the requested step; a missing row
            // stops the whole operation.
            if (status == null)
            {
                throw new BusinessException(string.Format(C.R("VAS_000025"), step));
            }

            bool hasBDate = false, haseEDate = false;

            // The status before recomputation is kept so the begin date is stamped only when the
            // status actually changes.
            int orgeOrderStatus = _disassemblyOrder.DISASSEMBLY_STATUS;
            int newOrderStatus = DisassemblyOrderStatus.New;

            var orderAllocated = _disassemblyOrder.ALLOCATED_QTY;
            var orderPicked = _disassemblyOrder.PICKED_QTY;

            var disassembled = _repo.GetByQuery<disassembly_pick_detail>(p => p.DISASSEMBLY_ID == _disassemblyOrder.DISASSEMBLY_ID).Sum(s => s.DISASSEMBLED_QTY).Value;
            var bomQty = _repo.GetByQuery<disassembly_bom_detail>(p => p.DISASSEMBLY_ID == _disassemblyOrder.DISASSEMBLY_ID).Sum(p => p.DISASSEMBLY_BOM_QTY);
            var bomConfirmQty = _repo.GetByQuery<disassembly_bom_detail>(p => p.DISASSEMBLY_ID == _disassemblyOrder.DISASSEMBLY_ID).Sum(p => p.DISASSEMBLY_CONFIRM_QTY);
            var detailQty = _repo.GetByQuery<disassembly_detail>(p => p.DISASSEMBLY_ID == _disassemblyOrder.DISASSEMBLY_ID).Sum(p => p.DISASSEMBLY_QTY);
            var putawayQty = PutawayDetails.Sum(n => n.PUTAWAY_QTY);
            var orderQty = _disassemblyOrder.DISASSEMBLY_QTY;

            // Fully put away requires putaway, full disassembly, detail quantity equal to putaway
            // quantity and every putaway line complete. Partial putaway is caught by the next
            // branch.
            var isAllPutway = putawayQty > 0 && disassembled == orderQty && detailQty == putawayQty
                                                  && PutawayDetails.All(p => p.PT_STATUS_SC == PutawayStatus.Complete.ToString());
            // Stages are tested from last to first, so the most advanced one wins. Order 10 with
            // 10 picked and nothing disassembled gives Picked; with 4 picked it gives PartPicked.
            if (isAllPutway)
            {
                newOrderStatus = DisassemblyOrderStatus.Putaway;
            }
            else if (putawayQty > 0)
            {
                newOrderStatus = DisassemblyOrderStatus.PartPutaway;
            }
            else if (disassembled == orderQty)
            {
                newOrderStatus = DisassemblyOrderStatus.Disassemlby;
            }
            else if (disassembled > 0)
            {
                newOrderStatus = DisassemblyOrderStatus.PartDisassemlby;
            }
            else if (orderPicked == orderQty)
            {
                newOrderStatus = DisassemblyOrderStatus.Picked;
            }
            else if (orderPicked > 0)
            {
                newOrderStatus = DisassemblyOrderStatus.PartPicked;
            }
            else if (orderAllocated == orderQty)
            {
                newOrderStatus = DisassemblyOrderStatus.Allocated;
            }
            else if (orderAllocated > 0)
            {
                newOrderStatus = DisassemblyOrderStatus.PartAllocated;
            }
            else
            {
                newOrderStatus = DisassemblyOrderStatus.New;
            }

            _disassemblyOrder.DISASSEMBLY_STATUS = newOrderStatus;

            // hasBDate decides whether the step's end date is stamped, meaning the stage is
            // complete. haseEDate decides, on a backward move, whether the stage is fully undone.
            switch (step)
            {
                // 分配
                case 30:
                    hasBDate = orderAllocated > 0 && orderAllocated >= orderQty;
                    haseEDate = orderAllocated == 0 && orderPicked == 0 && disassembled == 0;
                    break;
                //拣货
                case 50:
                    hasBDate = orderPicked > 0 && orderPicked >= orderQty;
                    haseEDate = orderPicked == 0 && disassembled == 0;
                    break;
                //拆卸
                case 70:
                    hasBDate = disassembled >= orderQty;
                    haseEDate = disassembled == 0;
                    break;
                //上架
                case 90:
                    hasBDate = isAllPutway;
                    haseEDate = putawayQty == 0;
                    break;
                default:
                    // A step not listed here is always stamped as finished.
                    hasBDate = true;
                    break;
            }


            // On a TOP device with BOM quantities not yet confirmed, a fully disassembled order is
            // held at PartDisassemlby with no end date. This happens when the BOM quantity cannot
            // be modified or is calculated from the whole BOM.
            if (step == DisassemblyOrderStatus.Disassemlby)
            {
                //bom已下发但未确认时，使用了新的BOM状态，即已拆卸部分状态标示
                if (disassembled == orderQty && _disassemblyOptions != null && _disassemblyOptions.DeviceType == EnumOperationDeviceType.TOP && bomQty != bomConfirmQty)
                {
                    if (!IsCanModifyDisassemblyBomQty || IsDisassemblyBomQtyCalcByBomQtyAll)
                    {
                        _disassemblyOrder.DISASSEMBLY_STATUS = DisassemblyOrderStatus.PartDisassemlby;
                        hasBDate = false;
                    }
                }
            }

            // The begin date is set once, on the first status change, and later calls leave it
            // alone.
            if (!status.EXECUTE_B_DATE.HasValue || status.EXECUTE_B_DATE == DateTime.MinValue)
            {
                if (orgeOrderStatus != newOrderStatus)
                {
                    status.EXECUTE_B_DATE = DateTime.Now;
                    status.EXECUTE_BY = LoginUser.UserID;
                }
            }

            if (hasBDate)
            {
                status.EXECUTE_E_DATE = DateTime.Now;
                status.EXECUTE_BY = LoginUser.UserID;
            }

            // Moving backward clears the begin date if the stage has fallen to zero, otherwise
            // only the end date.
            if (!IsForward)
            {
                // 后退
                if (haseEDate)
                {
                    status.EXECUTE_B_DATE = null;
                    status.EXECUTE_BY = null;
                }
                else
                {
                    status.EXECUTE_E_DATE = null;
                }
            }

            status.UPDATED_DATE = DateTime.Now;
            status.UPDATED_BY = LoginUser.UserID;
            _repo.Update(status);

            // DISASSEMBLY_DATE is refreshed on every status update of an order with a positive
            // quantity.
            if (_disassemblyOrder.DISASSEMBLY_QTY > 0)
            {
                _disassemblyOrder.DISASSEMBLY_DATE = DateTime.Now;
            }

            AutoFillModelData(_disassemblyOrder);
            _repo.Update(_disassemblyOrder);
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="disassemblyId"></param>
        public void Init(string disassemblyId)
        {
            // Calling again with the same id keeps the loaded order and its cached collections.
            // Calling with another id reloads the order and clears the caches.
            if (_disassemblyOrder != null && _disassemblyOrder.DISASSEMBLY_ID == disassemblyId) return;

            _disassemblyOrder = GetDisassemblyOrder(disassemblyId);

            relatedData.Register(disassemblyId);

            // The collections cached for the previous order are dropped so the new order's data is
            // loaded fresh.
            Reset();
        }
        /// <summary>
        /// 重置缓存字段
        /// </summary>
        private void Reset()
        {
            _bomDetails = null;
            _details = null;
            _manufacturePlan = null;
            _putawayDetails = null;
            _pickDetails = null;
        }

        #region validation

        private void CheckHasDetails(List<disassembly_detail> details)
        {
            // An empty detail list is a business error. A null list would throw on Count before
            // reaching it.
            if (details.Count == 0)
            {
                throw new BusinessException(C.R("VAS_000163"));
            }
        }
        #endregion
    }
}
