/*
 * Confirms move-order lines against live inventory. For each requested line it builds an inventory
 * filter, reads rows with a positive available quantity, and spreads the line's outstanding
 * quantity over those rows as pick-detail records. A running list of inventory rows carries the
 * reduced available quantities from one line to the next, because the inventory updates are only
 * collected as SQL text and run after every line is processed. Each pick is then checked against
 * its target location's strategy and added, the buffered SQL runs in batches of up to 500
 * statements, and the work is committed. After that, the Allocated process row, the order status
 * and the order's assign and confirm fields are updated, an operation log entry is written, and
 * each stage is committed in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SCM.WMS7.Service.BasBulidParameter;
using System.Transactions;
using Quantum.Framework;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using System.Linq.Expressions;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Other;
using Dapper;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Model.RAW_SQL;
using MySql.Data.MySqlClient;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvMoveService : IInvMoveService
    {
        #region 方法
        /// <summary>
        /// Expects the current order (_order) and its loaded Details and Processes to be set
        /// already; each entry in moveDetails names an order line by LINE_ID and may narrow or
        /// redirect it. Inventory is drawn in query order until the line's remaining quantity is
        /// used up. It throws a BusinessException when a line matches no inventory with stock, or
        /// when no pick has been produced when the check runs.
        /// </summary>
        public void AddComplatedDetailsBySearchInvDatas(List<InvMoveDetailEditDTO> moveDetails)
        {
            var invCommonMethod = this._unity.Resolve<InvCommonMethod>();
            InvFunction invFunction = _unity.Resolve<InvFunction>();
            var invrecord = _unity.Resolve<InvTransRecord>();
            List<inv_move_pick_detail> targetInvDatas = new List<inv_move_pick_detail>();
            // Shared across every move line in this call, keyed by LOT, LOC, LPN_ID and CASE_ID,
            // so two lines drawing on the same stock see what earlier lines already took.
            var invdatas = new List<vinventory>();
            // Collects the inventory SQL from ExecuteSpInventory for all picks; it is executed in
            // batches near the end, before the first commit.
            StringBuilder Message = new StringBuilder();
            foreach (var item in moveDetails)
            {
                // Finds the loaded order line for this request by the current order's MOVE_ID and
                // the request's LINE_ID; the request is then layered onto a DTO copy of that line
                // through Extend.
                var detail = Details.FirstOrDefault(f => f.MOVE_ID == _order.MOVE_ID && f.LINE_ID == item.LINE_ID);
                var detailDto = detail.Map<inv_move_detail, InvMoveDetailEditDTO>();
                detailDto.Extend(item);
                // Quantity still to confirm for this line: taken from _detailDic when that map is
                // present, otherwise computed by GetDecReduce from the line's move, allocated and
                // confirmed quantities.
                decimal dQty = _detailDic != null ? _detailDic[detail] : CommonMethod.GetDecReduce(detail.MOVE_QTY, detail.MOVE_ALLOCATED_QTY, detail.MOVE_CONFIRM_QTY);

                #region 设置查询inventory条件
                vinventory vinventory1 = new vinventory();
                // When lot, location, LPN and case are all given, the stock is pinned down by
                // those four keys alone. Otherwise the search starts from owner and SKU and adds
                // each attribute the line actually fills in.
                if (!string.IsNullOrEmpty(detailDto.LOT) && !string.IsNullOrEmpty(detailDto.LOC) && !string.IsNullOrEmpty(detailDto.LPN_ID) && !string.IsNullOrEmpty(detailDto.CASE_ID))
                {
                    vinventory1.LOT = detailDto.LOT;
                    vinventory1.LOC = detailDto.LOC;
                    vinventory1.LPN_ID = detailDto.LPN_ID;
                    vinventory1.CASE_ID = detailDto.CASE_ID;
                }
                else
                {
                    vinventory1.OWNER_ID = detailDto.OWNER_ID;
                    vinventory1.SKU_ID = detailDto.SKU_ID;
                    if (!string.IsNullOrEmpty(detailDto.LOT))
                    {
                        vinventory1.LOT = detailDto.LOT;
                    }

                    if (!string.IsNullOrEmpty(detailDto.KEY_LOT))
                    {
                        vinventory1.KEY_LOT = detailDto.KEY_LOT;
                    }
                    if (!string.IsNullOrEmpty(detailDto.LOC))
                    {
                        vinventory1.LOC = detailDto.LOC;
                    }
                    if (!string.IsNullOrEmpty(detailDto.LPN_ID))
                    {
                        vinventory1.LPN_ID = detailDto.LPN_ID;
                    }
                    if (!string.IsNullOrEmpty(detailDto.CASE_ID))
                    {
                        vinventory1.CASE_ID = detailDto.CASE_ID;
                    }
                    if (!string.IsNullOrEmpty(detailDto.EXTERNAL_LOT))
                    {
                        vinventory1.EXTERNAL_LOT = detailDto.EXTERNAL_LOT;
                    }
                    if (!string.IsNullOrEmpty(detailDto.SKU_PROPERTY))
                    {
                        vinventory1.SKU_PROPERTY = detailDto.SKU_PROPERTY;
                    }
                    // Dates count as given only when they are set and not default(DateTime), so an
                    // unset date never filters on the minimum value.
                    if (detailDto.PRODUCE_DATE != null && detailDto.PRODUCE_DATE != default(DateTime))
                    {
                        vinventory1.PRODUCE_DATE = detailDto.PRODUCE_DATE;
                    }
                    if (detailDto.EXPIRE_DATE != null && detailDto.EXPIRE_DATE != default(DateTime))
                    {
                        vinventory1.EXPIRE_DATE = detailDto.EXPIRE_DATE;
                    }
                    if (!string.IsNullOrEmpty(detailDto.LOT_ATTR01))
                    {
                        vinventory1.LOT_ATTR01 = detailDto.LOT_ATTR01;
                    }
                    if (!string.IsNullOrEmpty(detailDto.LOT_ATTR02))
                    {
                        vinventory1.LOT_ATTR02 = detailDto.LOT_ATTR02;
                    }
                    if (!string.IsNullOrEmpty(detailDto.LOT_ATTR03))
                    {
                        vinventory1.LOT_ATTR03 = detailDto.LOT_ATTR03;
                    }
                    if (!string.IsNullOrEmpty(detailDto.LOT_ATTR04))
                    {
                        vinventory1.LOT_ATTR04 = detailDto.LOT_ATTR04;
                    }
                    if (!string.IsNullOrEmpty(detailDto.LOT_ATTR05))
                    {
                        vinventory1.LOT_ATTR05 = detailDto.LOT_ATTR05;
                    }
                    if (!string.IsNullOrEmpty(detailDto.LOT_ATTR06))
                    {
                        vinventory1.LOT_ATTR06 = detailDto.LOT_ATTR06;
                    }
                    if (!string.IsNullOrEmpty(detailDto.LOT_ATTR07))
                    {
                        vinventory1.LOT_ATTR07 = detailDto.LOT_ATTR07;
                    }
                    if (!string.IsNullOrEmpty(detailDto.LOT_ATTR08))
                    {
                        vinventory1.LOT_ATTR08 = detailDto.LOT_ATTR08;
                    }
                    if (!string.IsNullOrEmpty(detailDto.LOT_ATTR09))
                    {
                        vinventory1.LOT_ATTR09 = detailDto.LOT_ATTR09;
                    }
                    if (!string.IsNullOrEmpty(detailDto.LOT_ATTR10))
                    {
                        vinventory1.LOT_ATTR10 = detailDto.LOT_ATTR10;
                    }
                    if (!string.IsNullOrEmpty(detailDto.LOT_ATTR11))
                    {
                        vinventory1.LOT_ATTR11 = detailDto.LOT_ATTR11;
                    }
                    if (!string.IsNullOrEmpty(detailDto.LOT_ATTR12))
                    {
                        vinventory1.LOT_ATTR12 = detailDto.LOT_ATTR12;
                    }
                    if (!string.IsNullOrEmpty(detailDto.LOT_ATTR13))
                    {
                        vinventory1.LOT_ATTR13 = detailDto.LOT_ATTR13;
                    }
                    if (!string.IsNullOrEmpty(detailDto.LOT_ATTR14))
                    {
                        vinventory1.LOT_ATTR14 = detailDto.LOT_ATTR14;
                    }
                    if (!string.IsNullOrEmpty(detailDto.LOT_ATTR15))
                    {
                        vinventory1.LOT_ATTR15 = detailDto.LOT_ATTR15;
                    }
                    if (!string.IsNullOrEmpty(detailDto.LOT_ATTR16))
                    {
                        vinventory1.LOT_ATTR16 = detailDto.LOT_ATTR16;
                    }
                    if (!string.IsNullOrEmpty(detailDto.LOT_ATTR17))
                    {
                        vinventory1.LOT_ATTR17 = detailDto.LOT_ATTR17;
                    }
                    if (!string.IsNullOrEmpty(detailDto.LOT_ATTR18))
                    {
                        vinventory1.LOT_ATTR18 = detailDto.LOT_ATTR18;
                    }
                    if (!string.IsNullOrEmpty(detailDto.LOT_ATTR19))
                    {
                        vinventory1.LOT_ATTR19 = detailDto.LOT_ATTR19;
                    }
                    if (!string.IsNullOrEmpty(detailDto.LOT_ATTR20))
                    {
                        vinventory1.LOT_ATTR20 = detailDto.LOT_ATTR20;
                    }
                    if (!string.IsNullOrEmpty(detailDto.LOT_ATTR21))
                    {
                        vinventory1.LOT_ATTR21 = detailDto.LOT_ATTR21;
                    }
                    if (!string.IsNullOrEmpty(detailDto.LOT_ATTR22))
                    {
                        vinventory1.LOT_ATTR22 = detailDto.LOT_ATTR22;
                    }
                    if (!string.IsNullOrEmpty(detailDto.LOT_ATTR23))
                    {
                        vinventory1.LOT_ATTR23 = detailDto.LOT_ATTR23;
                    }
                    if (!string.IsNullOrEmpty(detailDto.LOT_ATTR24))
                    {
                        vinventory1.LOT_ATTR24 = detailDto.LOT_ATTR24;
                    }
                    if (!string.IsNullOrEmpty(detailDto.LOT_ATTR25))
                    {
                        vinventory1.LOT_ATTR25 = detailDto.LOT_ATTR25;
                    }
                    // Attributes 26 to 30 are tested for null only, not for empty strings, so any
                    // non-null value becomes a filter.
                    if (detailDto.LOT_ATTR26 != null)
                    {
                        vinventory1.LOT_ATTR26 = detailDto.LOT_ATTR26;
                    }
                    if (detailDto.LOT_ATTR27 != null)
                    {
                        vinventory1.LOT_ATTR27 = detailDto.LOT_ATTR27;
                    }
                    if (detailDto.LOT_ATTR28 != null)
                    {
                        vinventory1.LOT_ATTR28 = detailDto.LOT_ATTR28;
                    }
                    if (detailDto.LOT_ATTR29 != null)
                    {
                        vinventory1.LOT_ATTR29 = detailDto.LOT_ATTR29;
                    }
                    if (detailDto.LOT_ATTR30 != null)
                    {
                        vinventory1.LOT_ATTR30 = detailDto.LOT_ATTR30;
                    }
                    if (!string.IsNullOrEmpty(detailDto.FACTORY_CODE))
                    {
                        vinventory1.FACTORY_CODE = detailDto.FACTORY_CODE;
                    }
                    if (!string.IsNullOrEmpty(detailDto.STORAGE_LOCATION))
                    {
                        vinventory1.STORAGE_LOCATION = detailDto.STORAGE_LOCATION;
                    }
                }
                #endregion
                // Turns the filled-in fields of vinventory1 into a dynamic query model. The extra
                // AVAILABLE_QTY > 0 condition keeps empty stock rows out.
                var searchInventoryObj = this._invcommonMethod.GetSearchParaByModel(vinventory1);
                searchInventoryObj.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
                {
                    Field = "AVAILABLE_QTY",
                    Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Gt,
                    Value = 0
                });
                // Rows are read without tracking, so lowering AVAILABLE_QTY on them below changes
                // only the in-memory copies and is not saved through the context.
                List<vinventory> invDatas = _unitofWork.DataContext.vinventory.AsNoTracking().Where(searchInventoryObj.QueryModel).ToList();
                // A line that matches no stock with a positive available quantity stops the whole
                // call before anything is committed.
                if (invDatas == null || invDatas.Count == 0)
                {
                    throw new BusinessException(C.R("Inv_000087"));
                }
                //优先较验可分配数量mIF.计算的可分配数不够，继续按着SearchInvDatas顺序继续分配
                if (invdatas.Any())
                {
                    // Because the database still shows quantities from before this call, each
                    // fresh row takes the running available quantity from the shared cache when an
                    // earlier line already drew on the same lot, location, LPN and case.
                    foreach (var tempitem in invDatas)
                    {
                        var index = invdatas.FirstOrDefault(f => f.LOT == tempitem.LOT && f.LOC == tempitem.LOC && f.LPN_ID == tempitem.LPN_ID && f.CASE_ID == tempitem.CASE_ID);
                        if (index != null)
                        {
                            tempitem.AVAILABLE_QTY = index.AVAILABLE_QTY;
                        }
                    }
                    // Drops rows that earlier lines in this call have already used up.
                    invDatas = invDatas.Where(w => w.AVAILABLE_QTY > 0).ToList();
                }

                // Takes inventory rows in the order the query returned them. The loop stops early
                // once the line's remaining quantity reaches zero, and it ends with a partial pick
                // when the rows run out first.
                foreach (var Invitem in invDatas)
                {
                    #region 赋值
                    var InvMoveDetailPickModel = detailDto.MapData<InvMoveDetailEditDTO, inv_move_pick_detail>(new inv_move_pick_detail());
                    // Extend is applied with the current inventory row before the pick's lot,
                    // location and container fields are chosen below.
                    detailDto.Extend(Invitem);

                    InvMoveDetailPickModel.MOVE_STATUS_SC = InvMoveStatus.Confirmed;
                    // Each source field takes the line's value when one is given and falls back to
                    // the inventory row's value otherwise. LPN and case use
                    // CommonMethod.CheckIsNull, and the other fields use string.IsNullOrEmpty.
                    if (string.IsNullOrEmpty(detailDto.LOT))
                    {
                        InvMoveDetailPickModel.LOT = Invitem.LOT;
                    }
                    else
                    {
                        InvMoveDetailPickModel.LOT = detailDto.LOT;
                    }
                    if (string.IsNullOrEmpty(detailDto.KEY_LOT))
                    {
                        InvMoveDetailPickModel.KEY_LOT = Invitem.KEY_LOT;
                    }
                    else
                    {
                        InvMoveDetailPickModel.KEY_LOT = detailDto.KEY_LOT;
                    }
                    if (string.IsNullOrEmpty(detailDto.LOC))
                    {
                        InvMoveDetailPickModel.LOC = Invitem.LOC;
                    }
                    else
                    {
                        InvMoveDetailPickModel.LOC = detailDto.LOC;
                    }
                    if (CommonMethod.CheckIsNull(detailDto.LPN_ID))
                    {
                        InvMoveDetailPickModel.LPN_ID = Invitem.LPN_ID;
                    }
                    else
                    {
                        InvMoveDetailPickModel.LPN_ID = detailDto.LPN_ID;
                    }
                    if (CommonMethod.CheckIsNull(detailDto.CASE_ID))
                    {
                        InvMoveDetailPickModel.CASE_ID = Invitem.CASE_ID;
                    }
                    else
                    {
                        InvMoveDetailPickModel.CASE_ID = detailDto.CASE_ID;
                    }

                    // Target fields with no value fall back to the source location, LPN and case
                    // of the inventory row, so a line without a destination is moved in place.
                    if (string.IsNullOrEmpty(detailDto.TO_LOC))
                    {
                        InvMoveDetailPickModel.TO_LOC = Invitem.LOC;
                    }
                    else
                    {
                        InvMoveDetailPickModel.TO_LOC = detailDto.TO_LOC;
                    }
                    if (CommonMethod.CheckIsNull(detailDto.TO_LPN_ID))
                    {
                        InvMoveDetailPickModel.TO_LPN_ID = Invitem.LPN_ID;
                    }
                    else
                    {
                        InvMoveDetailPickModel.TO_LPN_ID = detailDto.TO_LPN_ID;
                    }

                    if (CommonMethod.CheckIsNull(detailDto.TO_CASE_ID))
                    {
                        InvMoveDetailPickModel.TO_CASE_ID = Invitem.CASE_ID;
                    }
                    else
                    {
                        InvMoveDetailPickModel.TO_CASE_ID = detailDto.TO_CASE_ID;
                    }
                    // Format "N" gives 32 hex digits with no hyphens.
                    InvMoveDetailPickModel.GUID = Guid.NewGuid().ToString("N");
                    InvMoveDetailPickModel.IS_CREATE_DEVICE_TASK = _order.IS_GENERATE_DEVICE_TASK;

                    #endregion

                    #region 最后一笔更新明细行

                    // The whole row is taken when it holds no more than what remains, and only the
                    // remainder is taken otherwise. Example: 10 remaining, a row with 4 gives a
                    // pick of 4 and leaves 6; a next row with 8 gives a pick of 6, leaves 0 and
                    // ends the loop.
                    if (dQty >= Invitem.AVAILABLE_QTY)
                    {
                        detail.MOVE_CONFIRM_QTY = detail.MOVE_CONFIRM_QTY + Invitem.AVAILABLE_QTY;
                        InvMoveDetailPickModel.MOVE_QTY = Invitem.AVAILABLE_QTY;
                        //累计分配数量
                        dQty -= Invitem.AVAILABLE_QTY.GetValueOrDefault();
                    }
                    else
                    {
                        // Partial take: the row keeps its surplus, and it is written back to the
                        // cache below for later lines.
                        detail.MOVE_CONFIRM_QTY += dQty;
                        InvMoveDetailPickModel.MOVE_QTY = dQty;
                        dQty = 0;
                    }
                    // The line's status is recomputed after every increment of MOVE_CONFIRM_QTY,
                    // so it reflects the quantity confirmed so far.
                    detail.MOVE_STATUS_SC = invCommonMethod.GetInvMoveDetailStatus(detail.MOVE_ID, detail.LINE_ID.ToString(), _unity, detail);
                    #region 行数据升级
                    InvMoveDetailPickModel.ConvertNULL(true);
                    InvMoveDetailPickModel.AutoFillModelData(_unity);

                    targetInvDatas.Add(InvMoveDetailPickModel);

                    // The row's available quantity is lowered by this pick with GetDecReduce. The
                    // cache entry for the same four keys is updated, or the row is added, so later
                    // move lines see the lower figure.
                    Invitem.AVAILABLE_QTY = CommonMethod.GetDecReduce(Invitem.AVAILABLE_QTY, InvMoveDetailPickModel.MOVE_QTY);
                    var index = invdatas.FirstOrDefault((f => f.LOT == Invitem.LOT && f.LOC == Invitem.LOC && f.LPN_ID == Invitem.LPN_ID && f.CASE_ID == Invitem.CASE_ID));
                    if (index != null)
                    {
                        index.AVAILABLE_QTY = Invitem.AVAILABLE_QTY;
                    }
                    else
                    {
                        invdatas.Add(Invitem);
                    }

                    // Inventory SQL is collected into Message through updateSql and executed
                    // in batches after all lines are processed.
                    invrecord.ExecuteSpInventory(_unitofWork,
                          detailDto,
                          objtype: typeof(inv_move_detail).Name,
                          ischeckinv: "Y",
                          operationtype: InvOperationType.Move,
                          pqty: InvMoveDetailPickModel.MOVE_QTY.GetDecValue(),
                          spinventory: null,
                          isIgnoreId: true,
                          updateSql: Message
                      );
                    SyncResult syncResult = null;
                    // Records the movement transaction for this pick with its MOVE_QTY, falling
                    // back to zero when it is unset.
                    invrecord.SaveMoveInvTrans(_unity, _unitofWork, InvMoveDetailPickModel, InvMoveDetailPickModel.MOVE_QTY.GetValueOrDefault());
                    #endregion
                    #endregion
                    //当累计数量>=分配的数量时，搜索结束

                    if (dQty <= decimal.Zero)
                    {
                        // The remaining quantity is exhausted, so later inventory rows are left
                        // untouched for other lines.
                        break;
                    }
                }

                #region 创建后续数据
                // targetInvDatas builds up across all lines, so this only throws when no pick at
                // all has been produced so far.
                if (!targetInvDatas.Any())
                {
                    throw new BusinessException(C.R("Processor_000031"));
                }
                #endregion
            }

            // Distinct target locations of all picks.
            List<string> toLocs = targetInvDatas.Select(s => s.TO_LOC).Distinct().ToList();
            _repo.GetByQuery<SCM.WMS7.Model.Models.location>(q => toLocs.Contains(q.LOC));
            var loc = _unity.Resolve<ILocationService>();
            foreach (var item in targetInvDatas)
            {
                // Every pick is checked against its target location's strategy, using its
                // quantity, target containers, SKU, owner, key lot and order. This happens before
                // the picks are added or any collected SQL runs.
                loc.LocValidateCheck(item.TO_LOC, LocStrategyOperationType.SingleAllocate, LocStrategyBusinessType.InvConvert,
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
                    });
            }

            // Picks are added to the context only when the first one carries a MOVE_ID.
            if (!string.IsNullOrEmpty(targetInvDatas.FirstOrDefault().MOVE_ID))
            {
                _unitofWork.DataContext.inv_move_pick_detail.AddRange(targetInvDatas);
            }

            if (Message.Length > 0)
            {
                List<string> sqlArr = new List<string>();
                // The buffered SQL is split into single statements on ";", and empty pieces from
                // trailing separators are dropped.
                List<string> strategylist = Message.ToString().Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                // Large batches are cut into chunks of 500 statements. Example: 1,203 statements
                // give chunks of 500, 500 and 203, and the short last chunk ends the loop. With
                // exactly 1,000 statements, the third pass finds nothing and breaks.
                if (strategylist.Count > 500)
                {
                    var i = 0;
                    while (true)
                    {
                        var strategys = strategylist.Skip(i * 500).Take(500).ToList();
                        if (strategys.Count == 0)
                        {
                            break;
                        }
                        var strategy = string.Join(";", strategys.ToArray());
                        sqlArr.Add(strategy);
                        // A chunk shorter than 500 must be the last one, which saves an extra
                        // pass.
                        if (strategys.Count < 500)
                        {
                            break;
                        }
                        i++;
                    }
                }
                else
                {
                    // With 500 statements or fewer, the original text runs as one command without
                    // re-joining.
                    string strategy = Message.ToString();
                    sqlArr.Add(strategy);
                }
                // Each batch goes to the database as raw SQL on the unit of work's context, ahead
                // of the commit below.
                sqlArr.ForEach(f => _unitofWork.DataContext.Database.ExecuteSqlRaw(f));
            }

            // First commit: it saves the picks, the line changes and the effects of the raw
            // inventory SQL.
            _unitofWork.Commit();

            #region 更新状态表
            // Only the process row for this order at Allocated status is stamped. If none exists,
            // this section is skipped.
            var inv_move_status = Processes.FirstOrDefault(f => f.ORDER_ID == this._order.MOVE_ID && f.STATUS == InvMoveStatus.Allocated);
            if (inv_move_status != null)
            {
                inv_move_status.EXECUTE_BY = this.loginUser.UserID;
                // The execution start time is set only once; a row that already has a real start
                // date keeps it.
                if (inv_move_status.EXECUTE_B_DATE == null || inv_move_status.EXECUTE_B_DATE == DateTime.MinValue)
                {
                    inv_move_status.EXECUTE_B_DATE = DateTime.Now;
                }

                //刷新单据状态
                List<int> detailStatus = Details.Select(n => n.MOVE_STATUS_SC).Distinct().ToList();
                // With no lines at all, the order is treated as New for the check below.
                if (!detailStatus.Any())
                {
                    detailStatus.Add(InvMoveStatus.New);
                }
                // The end time is set only when all lines share a single status and a process row
                // exists for that status.
                if (!(detailStatus.Count > 1 || !Processes.Any(n => n.STATUS == detailStatus[0])))
                {
                    inv_move_status.EXECUTE_E_DATE = DateTime.Now;
                }
                #region 更新状态表数据
                inv_move_status.AutoFillModelData(_unity);
                #endregion
            }

            // Saves the process row changes separately from the inventory work committed above.
            _unitofWork.Commit();
            #endregion

            #region 刷新单据状态

            // Each line counts as Allocated when its allocated plus confirmed quantity reaches
            // MOVE_QTY, and as PartAllocated otherwise. Min then picks the smaller of the distinct
            // enum values across all lines.
            this.UpdateOrderStatus(InvMoveStatus.Confirmed, false, true, Details.Select(s => s.MOVE_ALLOCATED_QTY + s.MOVE_CONFIRM_QTY >= s.MOVE_QTY ? InvTransferStatus.Allocated : InvTransferStatus.PartAllocated).Distinct().Min());

            #endregion
            // Assignment and confirmation are both recorded against the current user and time,
            // since this call does both steps at once.
            _order.MOVE_ASSIGN_BY = loginUser.UserID;
            _order.MOVE_ASSIGN_DATE = DateTime.Now;
            _order.MOVE_CONFIRM_BY = loginUser.UserID;
            _order.MOVE_CONFIRM_DATE = DateTime.Now;
            // The order total is the sum of every line's confirmed quantity, including increases
            // made earlier in this call.
            _order.TOTAL_CONFIRM_QTY = Details.Sum(s => s.MOVE_CONFIRM_QTY);
            this._repo.Update(this._order);
            // A success entry is logged against the order's MOVE_ID as an allocation on the move
            // module.
            operationLog.Log(new OperationInfo()
            {
                BussnessId = _order.MOVE_ID,
                Operation = Operation.Allocation,
                OperationModule = OperationModule.MOVE,
                Status = OperationStatus.Success
            });
            // Final commit: it saves the order header update and the log entry.
            _unitofWork.Commit();
        }
        #endregion

    }
}
