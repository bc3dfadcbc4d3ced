/*
 * Handles inventory move orders: splitting requested move lines across stock rows, finding stock
 * through allocation rules, cancelling a picked allocation, and confirming a pick so stock and
 * serial numbers follow it to the target location. GenerateInvMoveDetails first applies stock-up
 * processing to the candidate rows and then fills each request greedily from them.
 * MoveGetInvsByAllocateRule resolves an allocation rule and turns it into stock rows. Cancel and
 * confirm share one sequence: check statuses, adjust the move detail's allocated and confirmed
 * quantities, recompute its status, then post through InvTransRecord. Confirm ends with
 * UpdateInvSerial, which commits the unit of work passed in by the caller.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Service.TableInfo;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CapEx;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.FartCommon.Web;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.Contract.Configration.DTO.BaseData;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO._3PL_Interface.Interface_403;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.DapperModel;
using SCM.WMS7.Model.Db.Entity.DataAccess;
using SCM.WMS7.Model.Entity.DataAccess;
using SCM.WMS7.Model.Entity.GenericClass;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.PDA.CommDTO;
using SCM.WMS7.Model.Report;
using SCM.WMS7.Model.TaskData;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.CrossDomainSql;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Mobile;
using SCM.WMS7.Service.Statistic;
using SCM.WMS7.Service.WelraRa;
using SCM.WMS7.Service.WelraRa.HK.Packet;
using SCM.WMS7.Service.WelraRa.HK.Wave;
using SCM.WMS7.SQLDTO.WelraRa;
using SCM.WMS7.SQLDTO.WelraRa.Packet;
using SCM.WMS7.Wms.DTO.BaseData.Sku;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvFunction : BaseService
    {
        #region 移位生成库存信息分配明细

        /// <summary>
        /// 处理策略之后 生成库存量 库存追踪
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="moveDetails"></param>
        /// <param name="invList"></param>
        /// <returns></returns>
        /// 案例：一个移位单明细 数量为 98个 SKU 在库存里面有两笔库存(LOC+LPN+CASEID)都符合条件 一笔是44 另外一笔是55 那么 我们分配的话拆分两条移位单明细 一条44 一条54 明细的行号依次做就可以了
        public List<inv_move_detail> GenerateInvMoveDetails(IWmsWorkContext unity, List<InvMoveDetailEditDTO> moveDetails, List<vinventory> invList)
        {
            // Collects the split lines for all move details, so one request can yield several
            // lines.
            var InvMoveDetailList = new List<inv_move_detail>();

            // Keeps one row per LOT, LOC, LPN_ID and CASE_ID combination, so the same stock slot
            // is not counted twice.
            invList = invList.DynamicGroupBy(new List<string> { "LOT", "LOC", "LPN_ID", "CASE_ID" }).Select(s => s.FirstOrDefault()).ToList();

            //批量生成的库存占用
            foreach (var g in moveDetails.GroupBy(g => new
            {
                g.OWNER_ID,
                g.SKU_ID
            }))
            {
                // Runs once per distinct owner and SKU pair over the whole list, with the Default
                // function and the AVAILABLE_QTY column name, before any split reads that column.
                ProcessStockupVinventory(invList, g.Key.OWNER_ID, ProcessStockupFunctionEnum.Default.ToString(), unity, "AVAILABLE_QTY", g.Key.SKU_ID);
            }
            // Rows with no available quantity drop out here. The throw below fires only when no
            // SKU has stock left at all; a shortfall for a single request is caught after its
            // loop.
            invList = invList.Where(n => n.AVAILABLE_QTY > 0).ToList();
            if (invList == null || invList.Count == 0)//skuid没有库存
            {
                throw new BusinessException(C.R("InvFunction_00002"));
            }
            foreach (var moveDetail in moveDetails)
            {
                // Remaining quantity still to place for this request; it shrinks with each split
                // line.
                var QTY = moveDetail.MOVE_QTY;
                // AVAILABLE_QTY is changed on these shared rows, so a later request for the same
                // owner and SKU sees only what earlier requests left.
                foreach (var inv in invList.Where(n => n.OWNER_ID == moveDetail.OWNER_ID && n.SKU_ID == moveDetail.SKU_ID))
                {
                    // Skips rows that earlier requests have already used up.
                    if (inv.AVAILABLE_QTY != 0)
                    {
                        var availQty = inv.AVAILABLE_QTY.GetDecValue();
                        var detailMoveEntity = moveDetail.MapData<InvMoveDetailEditDTO, inv_move_detail>(new inv_move_detail());
                        // For LOT, KEY_LOT, LOC, LPN_ID and CASE_ID, a value given on the request
                        // wins, and the stock row's value fills it only when the request leaves it
                        // empty.
                        if (string.IsNullOrEmpty(moveDetail.LOT))
                        {
                            detailMoveEntity.LOT = inv.LOT;
                        }
                        else
                        {
                            detailMoveEntity.LOT = moveDetail.LOT;
                        }
                        if (string.IsNullOrEmpty(moveDetail.KEY_LOT))
                        {
                            detailMoveEntity.KEY_LOT = inv.KEY_LOT;
                        }
                        else
                        {
                            detailMoveEntity.KEY_LOT = moveDetail.KEY_LOT;
                        }
                        if (string.IsNullOrEmpty(moveDetail.LOC))
                        {
                            detailMoveEntity.LOC = inv.LOC;
                        }
                        else
                        {
                            detailMoveEntity.LOC = moveDetail.LOC;
                        }
                        // LPN_ID is taken from the stock row only when the move detail leaves it empty.
                        if (string.IsNullOrEmpty(moveDetail.LPN_ID))
                        {
                            detailMoveEntity.LPN_ID = inv.LPN_ID;
                        }
                        else
                        {
                            detailMoveEntity.LPN_ID = moveDetail.LPN_ID;
                        }
                        // Same rule as the fields above, but emptiness is tested with CheckIsNull.
                        if (moveDetail.CASE_ID.CheckIsNull())
                        {
                            detailMoveEntity.CASE_ID = inv.CASE_ID;
                        }
                        else
                        {
                            detailMoveEntity.CASE_ID = moveDetail.CASE_ID;
                        }
                        // Example: a request for 98 against rows of 44 and 55. The first line
                        // takes min(44, 98) = 44, leaving 54. The second takes min(55, 54) = 54,
                        // leaving that row with 1 and QTY at 0.
                        detailMoveEntity.MOVE_QTY = Math.Min(availQty, QTY.Value);
                        inv.AVAILABLE_QTY = inv.AVAILABLE_QTY - detailMoveEntity.MOVE_QTY;
                        QTY = QTY - detailMoveEntity.MOVE_QTY;

                        // 计算数量：上位系统业务数量
                        CommonMethod.CheckQty(detailMoveEntity);
                        CommonMethod.ConvertNULL(detailMoveEntity);
                        // Each line is normalised and auto-filled before it is added to the
                        // result.
                        AutoFillModelData(detailMoveEntity);
                        InvMoveDetailList.Add(detailMoveEntity);

                        // Stops at the first row that completes the request, so later rows keep
                        // their quantity for other requests.
                        if (QTY == 0)
                        {
                            break;
                        }
                    }
                }
                // Quantity left after all matching rows means stock is short. The throw discards
                // every line built so far.
                if (QTY > 0)
                {
                    throw new BusinessException(C.R("InvFunction_00002"));
                }
            }
            return InvMoveDetailList;
        }

        #endregion 移位生成库存信息分配明细

        #region 库存追踪

        /// <summary>
        /// 库存追踪
        /// </summary>
        /// <param name="unity">容器</param>
        /// <param name="item">移位明细</param>
        /// <param name="_unitofWork">工作单元</param>
        /// <param name="Surplus">可移数量</param>
        /// <returns>Inv</returns>
        public List<vinventory> MoveGetInvsByAllocateRule(IWmsWorkContext unity, InvMoveDetailEditDTO item, UnitOfWork<scmwmsContext> _unitofWork, decimal? Surplus)
        {
            // Rule lookup order: the SKU rule for this owner and SKU first, then the owner's rule
            // only when the SKU rule is missing or has no ALLOCATE_RULE_ID.
            var invCommonMethod = unity.Resolve<InvCommonMethod>();
            var Sku = unity.Resolve<CrudRepository<sku_rule>>();
            var Ownerforsku = unity.Resolve<CrudRepository<owner>>();
            string strCode = string.Empty;
            var str = Sku.GetByID(item.OWNER_ID, item.SKU_ID);
            if (str == null || string.IsNullOrEmpty(str.ALLOCATE_RULE_ID))
            {

                var owner = Ownerforsku.GetByID(item.OWNER_ID);
                if (owner != null && !string.IsNullOrEmpty(owner.ALLOCATE_RULE_ID))
                {
                    strCode = owner.ALLOCATE_RULE_ID;
                }
            }
            else
            {
                strCode = str.ALLOCATE_RULE_ID;
            }
            // Throws when neither the SKU rule nor the owner gives an allocation rule.
            if (string.IsNullOrWhiteSpace(strCode))
            {
                throw new BusinessException(C.R("InvFunction_00003"));
            }
            List<vinventory> vinventoryList = new List<vinventory>();
            // Surplus must have a value. PublicAllocateFunc maps each allocation rule detail to a
            // query string, and an empty map means no stock matched.
            var map = invCommonMethod.PublicAllocateFunc(strCode, item, Surplus.Value, unity, _unitofWork) as Dictionary<allocate_rule_detail, string>;
            if (map.Count == 0)
            {
                throw new BusinessException(C.R("InvFunction_00002"));
            }
            // Runs each query in turn on the caller's data context and appends the rows in
            // dictionary order, keeping duplicates across rule details.
            foreach (var i in map)
            {
                vinventoryList.AddRange(CommonMethod.GetDataObjectList<vinventory>(_unitofWork.DataContext, i.Value));
            }
            return vinventoryList;
        }

        #endregion 库存追踪

        #region 取消分配校验
        /// <summary>
        /// Blocks cancelling allocation only when all three hold: the order is a replenishment
        /// move, replenishment tasks are set to take up inventory, and a replenishment record
        /// points at this MOVE_ID.
        /// </summary>
        private void AllowedMoveCancelAllocate(IWmsWorkContext unity, inv_move moveOrder)
        {
            var invFunction = unity.Resolve<InvFunction>();
            var Replenishment = unity.Resolve<CrudRepository<replenishment>>();

            if (moveOrder.MOVE_TYPE_SC == MoveTypeSC.Replenishment && invFunction.WhetherReplenishmentTaskesUpInventory(unity))
            {
                if (Replenishment.GetQueryableByQuery(r => r.MOVE_ID == moveOrder.MOVE_ID).Select(r => r.REPLENISHMENT_ID).ToList().Any())
                {
                    throw new BusinessException(C.R("Inv_000088"));
                }
            }
        }
        #endregion

        #region 删除分配
        /// <summary>
        /// 取消分配执行
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="_unitofWork"></param>
        /// <param name="item"></param>
        /// <param name="userID"></param>
        /// <param name="isDeleteTask"></param>
        public void ExecuteMoveCancelAllocate(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, inv_move_pick_detail item, string userID, bool isDeleteTask = true)
        {
            var moveRepository = unity.Resolve<CrudRepository<inv_move>>();
            var detailRepository = unity.Resolve<CrudRepository<inv_move_detail>>();
            var pickDetailRepository = unity.Resolve<CrudRepository<inv_move_pick_detail>>();
            var invCommonMethod = unity.Resolve<InvCommonMethod>();
            var invFunction = unity.Resolve<InvFunction>();
            var invTransRecord = unity.Resolve<InvTransRecord>();
            var taskControlService = unity.Resolve<TaskControlService>();

            // The stored pick detail is re-read for the confirmed check, while the status carried
            // on item must still be New.
            var T1 = pickDetailRepository.GetByID(item.GUID);
            if (T1.MOVE_STATUS_SC == InvMoveStatus.Confirmed)
            {
                throw new BusinessException(C.R("Inv_000089"));
            }
            if (item.MOVE_STATUS_SC != InvMoveStatus.New)
            {
                throw new BusinessException(C.R("InvFunction_00004"));
            }

            var detail = detailRepository.GetByID(item.MOVE_ID, item.LINE_ID);
            if (detail.MOVE_STATUS_SC == InvMoveStatus.Confirmed)
            {
                throw new BusinessException(C.R("Inv_000089"));
            }
            // The pick's task data is cancelled before the move order itself is checked.
            if (isDeleteTask)
            {
                // 取消分配时同时删除 自己的任务数据
                taskControlService.CancelTaskData(item);
            }

            var moveOrder = moveRepository.GetByID(item.MOVE_ID);
            if (moveOrder == null)
            {
                throw new BusinessException(C.R("Inv_000090"));
            }
            if (moveOrder.MOVE_STATUS_SC == InvMoveStatus.Closed)
            {
                throw new BusinessException(C.R("Inv_000091"));
            }
            if (moveOrder.MOVE_STATUS_SC == InvMoveStatus.Confirmed)
            {
                throw new BusinessException(C.R("Inv_000092"));
            }

            //验证是否有补货任务
            AllowedMoveCancelAllocate(unity, moveOrder);

            // Removes the pick line, then takes its quantity out of the detail's allocated total.
            // Example: allocated 10, pick of 4, leaving 6.
            pickDetailRepository.Delete(item.GUID);
            detail.MOVE_ALLOCATED_QTY = detail.MOVE_ALLOCATED_QTY - item.MOVE_QTY;
            // Recomputes the detail status from the reduced allocation before the detail is saved.
            detail.MOVE_STATUS_SC = invCommonMethod.GetInvMoveDetailStatus(item.MOVE_ID, item.LINE_ID.ToString(), unity, detail);

            detailRepository.Update(detail);
            // Posts the release with YesOrNo.No and GetDecReduce(0m, MOVE_QTY), the opposite sign
            // of the quantity that was allocated.
            invTransRecord.ExecuteSpInventory(_unitofWork, item, "inv_move_pick_detail", YesOrNo.No, InvOperationType.MoveAllocate, CommonMethod.GetDecReduce(0m, item.MOVE_QTY));
        }
        #endregion
        #region 移位执行移位确认

        /// <summary>
        /// 移位执行移位确认
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="_unitofWork"></param>
        /// <param name="item"></param>
        /// <param name="userID"></param>
        public void ExecuteMoveConfirm(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, inv_move_pick_detail item, string userID, WHConfigQueryDTO wh = null, MoveOptions moveOptions = null)
        {
            var moveRepository = unity.Resolve<CrudRepository<inv_move>>();
            var moveDetailRepository = unity.Resolve<CrudRepository<inv_move_detail>>();
            var WMSCrudRepository = unity.Resolve<WMSCrudRepository>();
            var invCommonMethod = unity.Resolve<InvCommonMethod>();
            var invTransRecord = unity.Resolve<InvTransRecord>();
            decimal tempMoveQty = 0m;

            var locationService = unity.Resolve<ILocationService>();
            var detail = moveDetailRepository.GetByID(item.MOVE_ID, item.LINE_ID);
            var moveOrder = moveRepository.GetByID(detail.MOVE_ID);
            if (moveOrder == null)
            {
                throw new BusinessException(C.R("Inv_000090"));
            }
            if (moveOrder.MOVE_STATUS_SC == InvMoveStatus.Closed)
            {
                throw new BusinessException(C.R("Inv_000093"));
            }
            // A detail with nothing allocated has no pick to confirm.
            if (detail.MOVE_ALLOCATED_QTY == 0)
            {
                throw new BusinessException(C.R("Inv_000094"));
            }
            if (detail.MOVE_STATUS_SC == InvMoveStatus.Confirmed)
            {
                throw new BusinessException(C.R("Inv_000095"));
            }

            // The pick line is re-read through WMSCrudRepository and checked on its own, since the
            // detail-level check does not cover a single pick.
            var updateDetail = WMSCrudRepository.GetByID<inv_move_pick_detail>(item.GUID);
            if (updateDetail.MOVE_STATUS_SC == InvMoveStatus.Confirmed)
            {
                throw new BusinessException(C.R("Inv_000095"));
            }
            // Moves the pick quantity from allocated to confirmed. Example: allocated 10 and
            // confirmed 0, with a pick of 4, become 6 and 4.
            detail.MOVE_ALLOCATED_QTY = detail.MOVE_ALLOCATED_QTY - item.MOVE_QTY;
            detail.MOVE_CONFIRM_QTY = detail.MOVE_CONFIRM_QTY + item.MOVE_QTY;
            tempMoveQty = item.MOVE_QTY.Value;
            updateDetail.MOVE_STATUS_SC = InvMoveStatus.Confirmed;
            // Validates the target location against the move putaway strategy, using the pick's
            // target LPN, case, SKU, owner, key lot and order, before the pick line is saved as
            // Confirmed.
            locationService.LocValidateCheck(updateDetail.TO_LOC, LocStrategyOperationType.MovePutaway, LocStrategyBusinessType.MOVE,new LocStrategyData() {
            Qty=updateDetail.MOVE_QTY,LpnId=updateDetail.TO_LPN_ID,CaseId=updateDetail.TO_CASE_ID,
                SkuId= updateDetail.SKU_ID,OwnerId= updateDetail.OWNER_ID,Loc= updateDetail.TO_LOC, KeyLot= updateDetail.KEY_LOT,OrderId= updateDetail.MOVE_ID });
            WMSCrudRepository.Update(updateDetail);
            // The detail status is recomputed only after the pick line has been marked Confirmed
            // and updated.
            detail.MOVE_STATUS_SC = invCommonMethod.GetInvMoveDetailStatus(item.MOVE_ID, item.LINE_ID.ToString(), unity, detail);

            // The SQL helper is resolved by the upper-cased database type name: from the session
            // warehouse when wh is null, otherwise from the wh argument.
            IOutboundSql sqlDac = null;
            if (wh == null)
            {
                CacheManager.GetCache();
                var _wareHouse = CommonHelper.GetWarehouseFromSession();
                sqlDac = unity.Resolve<IOutboundSql>(_wareHouse.WH_DATABASE_TYPE.ToUpper());
            }
            else
            {
                sqlDac = unity.Resolve<IOutboundSql>(wh.WH_DATABASE_TYPE.ToUpper());
            }

            // The detail update must affect exactly one row; any other count, zero included,
            // aborts the confirm.
            if (sqlDac.InvMovePickUpdateInvMoveDetail(detail, tempMoveQty) != 1)
            {
                throw new BusinessException(C.R("Inv_000086"));
            }
            string TransType = null;
            InventoryExecuteType inventoryExecuteType = InventoryExecuteType.Normal;
            // A move order with DEST_WH_GID set counts as cross-warehouse. TRMV and CrossWarehouse
            // then go to both the transaction record and the inventory posting; otherwise the
            // default trans type and Normal apply.
            if (!string.IsNullOrEmpty(moveOrder.DEST_WH_GID))
            {
                TransType = SCM.WMS7.DTO.Enum.TransType.TRMV;
                inventoryExecuteType = InventoryExecuteType.CrossWarehouse;
            }
            invTransRecord.SaveMoveInvTrans(unity, _unitofWork, updateDetail, CommonMethod.GetDecValue(item.MOVE_QTY), transType: TransType, inventoryExecuteType: inventoryExecuteType);

            // Unlike cancel, this posts with YesOrNo.Yes and the positive picked quantity.
            invTransRecord.ExecuteSpInventory(_unitofWork, updateDetail, "inv_move_pick_detail", YesOrNo.Yes, InvOperationType.MoveConfirm, CommonMethod.GetDecValue(item.MOVE_QTY), null, true, null, null, inventoryExecuteType, unity);

            // Serial numbers follow the stock to the target location before the confirm message is
            // sent.
            UpdateInvSerial(item, unity, _unitofWork, moveOptions);

            //发送移位消息
            SendInvMoveConfirmMessage(updateDetail, unity, true);
        }

        public void UpdateInvSerial(inv_move_pick_detail InvMoveDetail, IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, MoveOptions moveOptions = null)
        {
            // Change detection is switched on for this method so that edits to the loaded serial
            // entities are picked up at commit; the caller's setting is put back afterwards.
            var originalAutoDetectChangesEnabled = _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled;
            //自动识别变化开启，确保事务控制作用都不会受到影响
            if (!originalAutoDetectChangesEnabled)
                _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = true;

            var rspr = unity.Resolve<CrudRepositoryBase>();
            // Serial lines are matched by MOVE_ID and LINE_ID only, so every serial on the move
            // detail is included, not just those on this one pick.
            List<inv_move_serial_detail> list = rspr.GetByQuery<inv_move_serial_detail>(n => n.MOVE_ID.Equals(InvMoveDetail.MOVE_ID) && n.LINE_ID.Equals(InvMoveDetail.LINE_ID));

            var tempSerialList = list.Select(inv => inv.SERIAL_NO).Distinct().ToList();
            // Only serials still in New status with the same owner and SKU are relocated;
            // duplicate serial numbers are removed first.
            List<inv_serial> serialList = rspr.GetByQuery<inv_serial>(n => n.SERIAL_STATUS.Equals(CommonStatus.New) && tempSerialList.Contains(n.SERIAL_NO)&& n.OWNER_ID== InvMoveDetail.OWNER_ID && n.SKU_ID== InvMoveDetail.SKU_ID);

            // When IsConvertSerialQty is set, CASE_ID is left as it was and only the LPN and
            // location change.
            if (moveOptions?.IsConvertSerialQty == true)
            {
                serialList.ForEach(n =>
                {
                    n.LPN_ID = InvMoveDetail.TO_LPN_ID;
                    n.LOC = InvMoveDetail.TO_LOC;
                });
            }
            else
            {
                serialList.ForEach(n =>
                {
                    n.LPN_ID = InvMoveDetail.TO_LPN_ID;
                    n.LOC = InvMoveDetail.TO_LOC;
                    n.CASE_ID = InvMoveDetail.TO_CASE_ID;
                });
            }

            // Commits the unit of work shared with the caller, so changes it already holds are
            // committed along with the serial updates.
            _unitofWork.Commit(true);

            if (!originalAutoDetectChangesEnabled)
                _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = originalAutoDetectChangesEnabled;
        }

        #endregion
    }
}
