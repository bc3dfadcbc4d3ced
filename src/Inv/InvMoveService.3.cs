/*
 * Allocates stock to a move order's open lines and holds small helpers used around that work.
 * AllocateMain walks the order's open lines and finds vinventory rows with stock left. It splits
 * each line's remaining quantity across those rows into new inv_move_pick_detail records. It
 * tracks what it has used per row in memory, because the inventory SQL it gathers in sqlInvTrans
 * only runs after every line is done. It then checks the target locations, inserts the picks, runs
 * the SQL in batches and commits, then stamps, logs and commits the header. SetData loads or
 * creates the order that _order and Details refer to, and SetDefault fills blank header fields.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UtilityEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WebWork;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvMoveService : IInvMoveService
    {
        #region 分配

        /// <summary>
        /// Returns a single SyncResult: IS_OK "Y" when every line succeeds, or "N" with the message
        /// of the first line that threw. Exceptions raised outside the per-line try (the wave
        /// check, location checks, SQL execution, commits) escape the method instead of becoming a
        /// result.
        /// </summary>
        public List<SyncResult> AllocateMain()
        {
            List<SyncResult> syncResults = new List<SyncResult>();
            var trans = _unity.Resolve<InvTransRecord>();
            InvCommonMethod invCommon = _unity.Resolve<InvCommonMethod>();
            var WMSCrudRepo = _unity.Resolve<WMSCrudRepository>();
            var index = _unity.Resolve<InvFunction>();
            int finallyStatus = InvMoveStatus.Allocated;//分配后状态为全部分配
            // Lines in any other status are left out of the loop entirely and get no picks.
            int[] allowableStatus = new int[] { InvMoveStatus.New, InvMoveStatus.PartAllocated, InvMoveStatus.PartConfirmed };
            var moveid = _order.MOVE_ID;
            List<inv_move_detail> list = Details.Where(q => allowableStatus.Contains(q.MOVE_STATUS_SC)).ToList();
            var owner = _order.SKU_OWNER_ID;
            var invskus = list.Select(s => s.SKU_ID).Distinct().ToList();
            var db_type = _wh.WH_DATABASE_TYPE.ToUpper();
            var okinvmcpick = new List<inv_move_pick_detail>();
            // Receives the inventory SQL for every pick made in the loop; it is split and executed
            // only after the loop, so the database still shows the old availability while lines
            // are processed.
            StringBuilder sqlInvTrans = new StringBuilder();
            // In-memory running balance of inventory rows already used by earlier lines in this
            // call, keyed by LOT, LOC, LPN_ID and CASE_ID; it stands in for the database, which
            // has not yet seen the deductions.
            var allInv = new List<vinventory>();

            // Runs before any line is touched and sits outside the try, so whatever it throws
            // stops the whole allocation.
            CheckWavePickTaskDoing();



            foreach (var detail in list)
            {
                try
                {
                    decimal allocatedQty = 0;

                    // Quantity still to allocate for this line, taken from MOVE_QTY,
                    // MOVE_ALLOCATED_QTY and MOVE_CONFIRM_QTY; the loop below counts it down to
                    // zero.
                    decimal moveqty = CommonMethod.GetDecReduce(detail.MOVE_QTY, detail.MOVE_ALLOCATED_QTY, detail.MOVE_CONFIRM_QTY);
                    vinventory inventory = new vinventory();
                    // With all four position keys set, the filter uses only those four fields, so
                    // owner and SKU are not added; if any one is blank, owner and SKU plus every
                    // filled attribute become the filter instead.
                    if (!string.IsNullOrEmpty(detail.LOT) && !string.IsNullOrEmpty(detail.LOC) && !string.IsNullOrEmpty(detail.LPN_ID) && !string.IsNullOrEmpty(detail.CASE_ID))
                    {
                        //精确分配时的拼接条件
                        inventory.LOT = detail.LOT;
                        inventory.LOC = detail.LOC;
                        inventory.LPN_ID = detail.LPN_ID;
                        inventory.CASE_ID = detail.CASE_ID;
                    }
                    else
                    {
                        inventory.OWNER_ID = detail.OWNER_ID;
                        inventory.SKU_ID = detail.SKU_ID;
                        if (!string.IsNullOrEmpty(detail.LOT)) inventory.LOT = detail.LOT;
                        if (!string.IsNullOrEmpty(detail.KEY_LOT)) inventory.KEY_LOT = detail.KEY_LOT;
                        if (!string.IsNullOrEmpty(detail.LOC)) inventory.LOC = detail.LOC;
                        if (!string.IsNullOrEmpty(detail.LPN_ID)) inventory.LPN_ID = detail.LPN_ID;
                        if (!string.IsNullOrEmpty(detail.CASE_ID)) inventory.CASE_ID = detail.CASE_ID;
                        if (!string.IsNullOrEmpty(detail.EXTERNAL_LOT)) inventory.EXTERNAL_LOT = detail.EXTERNAL_LOT;
                        if (!string.IsNullOrEmpty(detail.SKU_PROPERTY)) inventory.SKU_PROPERTY = detail.SKU_PROPERTY;
                        // DateTime.MinValue is treated like null, so an unset date does not narrow
                        // the search.
                        if (detail.PRODUCE_DATE != null && detail.PRODUCE_DATE.HasValue && detail.PRODUCE_DATE != DateTime.MinValue) inventory.PRODUCE_DATE = detail.PRODUCE_DATE;
                        if (detail.EXPIRE_DATE != null && detail.EXPIRE_DATE.HasValue && detail.EXPIRE_DATE != DateTime.MinValue) inventory.EXPIRE_DATE = detail.EXPIRE_DATE;

                        if (!string.IsNullOrEmpty(detail.LOT_ATTR01)) inventory.LOT_ATTR01 = detail.LOT_ATTR01;
                        if (!string.IsNullOrEmpty(detail.LOT_ATTR02)) inventory.LOT_ATTR02 = detail.LOT_ATTR02;
                        if (!string.IsNullOrEmpty(detail.LOT_ATTR03)) inventory.LOT_ATTR03 = detail.LOT_ATTR03;
                        if (!string.IsNullOrEmpty(detail.LOT_ATTR04)) inventory.LOT_ATTR04 = detail.LOT_ATTR04;
                        if (!string.IsNullOrEmpty(detail.LOT_ATTR05)) inventory.LOT_ATTR05 = detail.LOT_ATTR05;
                        if (!string.IsNullOrEmpty(detail.LOT_ATTR06)) inventory.LOT_ATTR06 = detail.LOT_ATTR06;
                        if (!string.IsNullOrEmpty(detail.LOT_ATTR07)) inventory.LOT_ATTR07 = detail.LOT_ATTR07;
                        if (!string.IsNullOrEmpty(detail.LOT_ATTR08)) inventory.LOT_ATTR08 = detail.LOT_ATTR08;
                        if (!string.IsNullOrEmpty(detail.LOT_ATTR09)) inventory.LOT_ATTR09 = detail.LOT_ATTR09;
                        if (!string.IsNullOrEmpty(detail.LOT_ATTR10)) inventory.LOT_ATTR10 = detail.LOT_ATTR10;
                        if (!string.IsNullOrEmpty(detail.LOT_ATTR11)) inventory.LOT_ATTR11 = detail.LOT_ATTR11;
                        if (!string.IsNullOrEmpty(detail.LOT_ATTR12)) inventory.LOT_ATTR12 = detail.LOT_ATTR12;
                        if (!string.IsNullOrEmpty(detail.LOT_ATTR13)) inventory.LOT_ATTR13 = detail.LOT_ATTR13;
                        if (!string.IsNullOrEmpty(detail.LOT_ATTR14)) inventory.LOT_ATTR14 = detail.LOT_ATTR14;
                        if (!string.IsNullOrEmpty(detail.LOT_ATTR15)) inventory.LOT_ATTR15 = detail.LOT_ATTR15;
                        if (!string.IsNullOrEmpty(detail.LOT_ATTR16)) inventory.LOT_ATTR16 = detail.LOT_ATTR16;
                        if (!string.IsNullOrEmpty(detail.LOT_ATTR17)) inventory.LOT_ATTR17 = detail.LOT_ATTR17;
                        if (!string.IsNullOrEmpty(detail.LOT_ATTR18)) inventory.LOT_ATTR18 = detail.LOT_ATTR18;
                        if (!string.IsNullOrEmpty(detail.LOT_ATTR19)) inventory.LOT_ATTR19 = detail.LOT_ATTR19;
                        if (!string.IsNullOrEmpty(detail.LOT_ATTR20)) inventory.LOT_ATTR20 = detail.LOT_ATTR20;
                        if (!string.IsNullOrEmpty(detail.LOT_ATTR21)) inventory.LOT_ATTR21 = detail.LOT_ATTR21;
                        if (!string.IsNullOrEmpty(detail.LOT_ATTR22)) inventory.LOT_ATTR22 = detail.LOT_ATTR22;
                        if (!string.IsNullOrEmpty(detail.LOT_ATTR23)) inventory.LOT_ATTR23 = detail.LOT_ATTR23;
                        if (!string.IsNullOrEmpty(detail.LOT_ATTR24)) inventory.LOT_ATTR24 = detail.LOT_ATTR24;
                        if (!string.IsNullOrEmpty(detail.LOT_ATTR25)) inventory.LOT_ATTR25 = detail.LOT_ATTR25;

                        if (detail.LOT_ATTR26 != null && detail.LOT_ATTR26.HasValue) inventory.LOT_ATTR26 = detail.LOT_ATTR26;
                        if (detail.LOT_ATTR27 != null && detail.LOT_ATTR27.HasValue) inventory.LOT_ATTR27 = detail.LOT_ATTR27;
                        if (detail.LOT_ATTR28 != null && detail.LOT_ATTR28.HasValue) inventory.LOT_ATTR28 = detail.LOT_ATTR28;
                        if (detail.LOT_ATTR29 != null && detail.LOT_ATTR29.HasValue) inventory.LOT_ATTR29 = detail.LOT_ATTR29;
                        if (detail.LOT_ATTR30 != null && detail.LOT_ATTR30.HasValue) inventory.LOT_ATTR30 = detail.LOT_ATTR30;

                        if (!string.IsNullOrEmpty(detail.FACTORY_CODE)) inventory.FACTORY_CODE = detail.FACTORY_CODE;
                        if (!string.IsNullOrEmpty(detail.STORAGE_LOCATION)) inventory.STORAGE_LOCATION = detail.STORAGE_LOCATION;
                    }

                    

                    //查询条件
                    var para = _invcommonMethod.GetSearchParaByModel<vinventory>(inventory);//分库使用的查询库存的代码
                    // Only rows with stock left are returned, so the empty check below also
                    // catches a SKU whose matching rows are all fully used.
                    para.QueryModel.Items.Add(new ConditionItem() { Field = "AVAILABLE_QTY", Method = QueryMethod.GreaterThan, Value = 0 });
                    // AsNoTracking returns plain database values, which do not include deductions
                    // made earlier in this call; the allInv pass below corrects them.
                    List<vinventory> listinv = _unitofWork.DataContext.vinventory.AsNoTracking().Where(para.QueryModel).ToList();
                    if (listinv == null || listinv.Count == 0)
                    {
                        //库存不足
                        throw new BusinessException(C.R("Inv_000087"));
                    }
                    //先扣减之前行已累计占用的库存
                    if (allInv.Any())
                    {
                        foreach (var tempitem in listinv)
                        {
                            // A row already used by an earlier line takes its tracked balance
                            // instead of the database value; for example, a database value of 10
                            // with 4 already given out becomes 6.
                            var alused = allInv.FirstOrDefault(f => f.LOT == tempitem.LOT && f.LOC == tempitem.LOC && f.LPN_ID == tempitem.LPN_ID && f.CASE_ID == tempitem.CASE_ID);
                            if (alused != null)
                            {
                                tempitem.AVAILABLE_QTY = alused.AVAILABLE_QTY;
                            }
                        }
                        // Rows drained by earlier lines drop out here, so no pick is made from
                        // them.
                        listinv = listinv.Where(w => w.AVAILABLE_QTY > 0).ToList();

                    }

                    foreach (var Invitem in listinv)
                    {
                        var mcpick = detail.MapData(new inv_move_pick_detail());
                        mcpick.MOVE_STATUS_SC = InvMoveStatus.New;//创建已分配的库存级时的拣料明细


                        // Position fields given on the line win; blank ones are copied from the
                        // inventory row being drawn from.
                        if (string.IsNullOrEmpty(detail.LOT)) mcpick.LOT = Invitem.LOT; else mcpick.LOT = detail.LOT;//填默认值
                        if (string.IsNullOrEmpty(detail.KEY_LOT)) mcpick.KEY_LOT = Invitem.KEY_LOT; else mcpick.KEY_LOT = detail.KEY_LOT;//填默认值
                        if (string.IsNullOrEmpty(detail.LOC)) mcpick.LOC = Invitem.LOC; else mcpick.LOC = detail.LOC;//填默认值
                        if (detail.LPN_ID.CheckIsNull()) mcpick.LPN_ID = Invitem.LPN_ID; else mcpick.LPN_ID = detail.LPN_ID;//填默认值
                        if (detail.CASE_ID.CheckIsNull()) mcpick.CASE_ID = Invitem.CASE_ID; else mcpick.CASE_ID = detail.CASE_ID;//填默认值

                        // When the line names no target, the target falls back to the source
                        // position of the inventory row.
                        if (string.IsNullOrEmpty(detail.TO_LOC)) mcpick.TO_LOC = Invitem.LOC; else mcpick.TO_LOC = detail.TO_LOC;//填默认值
                        if (detail.TO_LPN_ID.CheckIsNull()) mcpick.TO_LPN_ID = Invitem.LPN_ID; else mcpick.TO_LPN_ID = detail.TO_LPN_ID;//填默认值
                        if (detail.TO_CASE_ID.CheckIsNull()) mcpick.TO_CASE_ID = Invitem.CASE_ID; else mcpick.TO_CASE_ID = detail.TO_CASE_ID;//填默认值

                        mcpick.GUID = Guid.NewGuid().ToString("N");


                        mcpick.IS_CREATE_DEVICE_TASK = _order.IS_GENERATE_DEVICE_TASK;//是否创建设备任务


                        // Worked case: 10 still to move over rows holding 6 and 8. The first row
                        // is taken whole (pick 6, 4 left). The second gets the else branch (pick
                        // 4, 0 left), and the loop breaks at the end.
                        if (moveqty >= Invitem.AVAILABLE_QTY)
                        {
                            detail.MOVE_ALLOCATED_QTY = detail.MOVE_ALLOCATED_QTY + Invitem.AVAILABLE_QTY;//库存可用最大值

                            mcpick.MOVE_QTY = Invitem.AVAILABLE_QTY;

                            moveqty -= Invitem.AVAILABLE_QTY.Value;
                        }
                        else
                        {
                            detail.MOVE_ALLOCATED_QTY = detail.MOVE_ALLOCATED_QTY + moveqty;
                            mcpick.MOVE_QTY = moveqty;
                            moveqty = 0;
                        }
                        // Recomputed after every pick so the status follows the running
                        // MOVE_ALLOCATED_QTY, such as a partial allocation when the rows run out.
                        detail.MOVE_STATUS_SC = invCommon.GetInvMoveDetailStatus(moveid, detail.LINE_ID.ToString(), _unity, detail);//是否移动部分已分配

                        //处理拣料明细的库存信息（实际数量默认带出已扣减库存后的库存值）
                        mcpick.ConvertNULL(true);
                        mcpick.AutoFillModelData(_unity);
                        
                        allocatedQty += mcpick.MOVE_QTY.Value;
                        okinvmcpick.Add(mcpick);

                        //记录过程扣减的库存
                        Invitem.AVAILABLE_QTY = CommonMethod.GetDecReduce(Invitem.AVAILABLE_QTY, mcpick.MOVE_QTY);
                        var existsInvMCitem = allInv.FirstOrDefault(f => f.LOT == Invitem.LOT && f.LOC == Invitem.LOC && f.LPN_ID == Invitem.LPN_ID && f.CASE_ID == Invitem.CASE_ID);
                        if (existsInvMCitem != null)
                        {
                            existsInvMCitem.AVAILABLE_QTY = Invitem.AVAILABLE_QTY;
                        }
                        else
                        {
                            allInv.Add(Invitem);
                        }

                        // sqlInvTrans is passed in here, and this is the only call in the method
                        // that can fill it before it is executed below.
                        trans.ExecuteSpInventory(_unitofWork, mcpick, "inv_move_pick_detail", "N"
                            , InvOperationType.MoveAllocate, mcpick.MOVE_QTY.GetDecValue(), null, false, sqlInvTrans, null, InventoryExecuteType.AllocInventory);

                        // Stops drawing once the line is covered, so later rows stay untouched for
                        // the next lines.
                        if (moveqty <= 0) break;
                    }
                    // Only the quantity allocated to this line is checked, so any line that got
                    // nothing fails below.
                    if (allocatedQty > 0)
                    {
                        //处理单据行的相关数据
                        var reInv = _unity.Resolve<IOutboundSql>(db_type);
                        // The detail update must report exactly one affected row; any other count
                        // fails the line.
                        var flag = reInv.InvMoveAllocateUpdateInvMoveDetail(detail, allocatedQty);
                        if (flag != 1)
                        {
                            throw new BusinessException(C.R("Inv_000098"));
                        }

                    }
                    else
                    {
                        throw new BusinessException(C.R("Processor_000031"));
                    }

                }
                catch (Exception ex)
                {
                    // The first failing line ends the method: later lines are not tried, and the
                    // pick insert, SQL execution and commits below never run.
                    syncResults.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message });
                    return syncResults;
                }
            }

            //利用策略对拣料明细的目标库位进行验证
            var locCommand = new List<LocStrategyData>();
            // Reads this move's pick details already stored with status New; the picks built above
            // are not inserted yet, so they are checked one by one in the loop below instead.
            var locList = _repo.GetByQuery<inv_move_pick_detail>(q => q.MOVE_ID == moveid && q.MOVE_STATUS_SC == InvMoveStatus.New, true, true);
            locCommand = locList.Select(s => new LocStrategyData { Qty = s.MOVE_QTY, LpnId = s.TO_LPN_ID, CaseId = s.TO_CASE_ID, SkuId = s.SKU_ID, OwnerId = s.OWNER_ID, Loc = s.TO_LOC, KeyLot = s.KEY_LOT, OrderId = s.MOVE_ID }).ToList();
            var toLocs = okinvmcpick.Select(s => s.TO_LOC).Distinct().ToList();
            var locationList = _repo.GetByQuery<location>(q => toLocs.Contains(q.LOC), true, false);
            var _locationService = _unity.Resolve<ILocationService>();

            foreach (var item in okinvmcpick)
            {
                // Each new pick's target is validated under the PickMove strategy, with the stored
                // New picks passed along as context.
                _locationService.LocValidateCheck(item.TO_LOC, LocStrategyOperationType.inboundRecommendLoc, LocStrategyBusinessType.PickMove,
                    new LocStrategyData
                    {
                        Qty = item.MOVE_QTY,
                        LpnId = item.TO_LPN_ID,
                        CaseId = item.TO_CASE_ID,
                        SkuId = item.SKU_ID,
                        OwnerId = item.OWNER_ID,
                        Loc = item.TO_LOC,
                        KeyLot = item.KEY_LOT,
                        OrderId = item.MOVE_ID
                    }, locCommand);

            }
            //加入处理
            if (!string.IsNullOrEmpty(okinvmcpick.FirstOrDefault()?.MOVE_ID))
                WMSCrudRepo.BatchInsert(okinvmcpick.ToArray());


            if (sqlInvTrans.Length > 0)
            {
                var sqlIn = new List<string>();
                // Statements are split on ';' with empty pieces dropped, so a trailing separator
                // adds no empty statement.
                var fenge = sqlInvTrans.ToString().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (fenge.Count > 500)
                {
                    //按500条一组执行
                    var curIndex = 0;
                    while (true)
                    {
                        // Groups of 500: 1,201 statements give 500, 500 and 201, the short group
                        // ending the loop. Exactly 1,000 gives two full groups, and the empty
                        // third group breaks the loop.
                        var curGroup = fenge.Skip(curIndex * 500).Take(500).ToList();
                        if (curGroup.Count == 0) break;
                        string curSql = string.Join(";", curGroup.ToArray());

                        sqlIn.Add(curSql);

                        if (curGroup.Count < 500) break;//最后一次不用再多跑

                        curIndex++;
                    }
                }
                else
                {
                    string curSql = sqlInvTrans.ToString();
                    sqlIn.Add(curSql);
                }
                sqlIn.ForEach(f =>
                {
                    // Batches run one after another in the order they were built, within the unit
                    // of work committed next.
                    _unitofWork.DataContext.Database.ExecuteSqlRaw(f);
                });

            }

            // The first commit covers the inserted picks and inventory SQL before the header is
            // touched.
            _unitofWork.Commit();

            #region 更新分配相关信息

            _order.MOVE_ASSIGN_BY = loginUser.UserID;
            _order.MOVE_ASSIGN_DATE = DateTime.Now;
            // Logged before UpdateOrderStatus so that _order.MOVE_STATUS_SC still holds the old
            // status for the message.
            operationLog.UdfLog(new UdfOperationInfo()
            {
                BussnessId = _order.MOVE_ID,
                Status = OperationStatus.Success,
                OperationModule = OperationModule.MOVE,
                OperationLog = string.Format("#状态变更#,#原状态#:{0},#变更后状态#:{1}", _order.MOVE_STATUS_SC, finallyStatus)
            });
            UpdateOrderStatus(finallyStatus, false);
            var finallstatusName = _sysCode.GetDetailName(finallyStatus.ToString());
            operationLog.UdfLog(new UdfOperationInfo()
            {
                BussnessId = _order.MOVE_ID,
                Status = OperationStatus.Success,
                OperationModule = OperationModule.MOVE,
                OperationLog = "#" + finallstatusName + "#"
            });

            // A second commit persists the assignment stamp and status change separately from the
            // allocation data.
            _unitofWork.Commit();

            #endregion

            syncResults.Add(new SyncResult { IS_OK = "Y" });
            return syncResults;
        }

        #endregion

        #region 私有方法
        /// <summary>
        /// 检查移库单明细
        /// </summary>
        private void CheckMoveDetail()
        {
            // Throws when the order has no detail lines, whether the list is null or empty.
            if (Details == null || Details.Count == 0)
            {
                throw new BusinessException(C.R("Inv_000154"));
            }
        }
        /// <summary>
        /// 检查明细行的状况
        /// </summary>
        /// <param name="moveDetail"></param>
        private void CheckMoveDetailCanManualAllocate(inv_move_detail moveDetail)
        {
            // A line with a physical actual source or target location already recorded cannot be
            // allocated by hand and throws.
            if (!string.IsNullOrEmpty(moveDetail.PHYSICS_ACTUAL_LOC) || !string.IsNullOrEmpty(moveDetail.PHYSICS_ACTUAL_TO_LOC))
            {
                throw new BusinessException(C.R("InvMoveService_00006"));
            }
            return;
        }


        #endregion
        #region 设置数据
        public void SetData(InvMoveEditDTO moveDto, bool isCreate = false)
        {
            // A present MOVE_ID means the order is loaded from the repository; otherwise it is
            // created only when isCreate is true, and with neither _order is left unchanged.
            if (!string.IsNullOrEmpty(moveDto.MOVE_ID))
            {
                _order = _repo.GetByID<inv_move>(moveDto.MOVE_ID);
                this.SetData(_order);

                // Copies the stored order back onto the DTO, so the DTO's header fields are
                // overwritten with the database values.
                WmsAutoMapper.Mapper.Map(_order, moveDto);

            }
            else
            {
                if (isCreate)
                {
                    _order = Create(moveDto);
                    this.SetData(_order);
                }
            }
            return;
        }
        /// <summary>
        /// 设置单据的一些默认信息
        /// </summary>
        /// <param name="InvModelDto"></param>
        private void SetDefault(InvMoveEditDTO InvModelDto)
        {
            if (string.IsNullOrEmpty(InvModelDto.MOVE_MODE_SC))
            {
                InvModelDto.MOVE_MODE_SC = "OrderMove";
            }

            if (string.IsNullOrEmpty(InvModelDto.MOVE_TYPE_SC))
            {
                InvModelDto.MOVE_TYPE_SC = "Normal";
            }
            // DateTime.MinValue counts as unset, the same as null, and is replaced with the
            // current time.
            if(InvModelDto.MOVE_DATE== null || InvModelDto.MOVE_DATE== DateTime.MinValue)
            {
                InvModelDto.MOVE_DATE = DateTime.Now;
            }
            return;
        }
        #endregion
    }
}
