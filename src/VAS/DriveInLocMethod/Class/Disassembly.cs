/*
 * Moves allocated disassembly pick lines onto a scanned LPN, or onto replacement stock, and writes
 * the results back. ExecutePickReplace handles a scan of _pickQty on _pickLpnId: CheckPick, then
 * Pick spends that quantity first on lines already on the LPN and then re-points other lines to
 * the LPN's inventory rows. ExecuteInvReplace calls Replace, which rebinds lines sitting on stock
 * listed in BeReplacePickDatas to the PickReplaceDatas rows with the same GUID. Both paths change
 * pick lines and inventory quantities in memory, record each touched line id in _orgPickIds and
 * collect new lines in _newPickDetails. SavePickDetails then updates the tracked lines, inserts
 * the new ones, and the unit of work commits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.Ant.Component.Grid;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.NextNum;
using SCM.WMS7.Service.VAS.DriveInLocMethod.Interface;
using Quantum.FrameWorkCore.Trace;

namespace SCM.WMS7.Service.VAS.DriveInLocMethod.Class
{
    public partial class Disassembly: DriveInlocStruct
    {
        /// <summary>
        /// 需要替换的拣货明细
        /// </summary>
        private List<disassembly_pick_detail> _needReplacePickDetails;
        /// <summary>
        /// 当前拣货明细
        /// </summary>
        private List<disassembly_pick_detail> _nowPickDetails;

        /// <summary>
        /// 当前单据 (业务条件) 已分配未拣的拣货明细; Reset clears it and the next read loads it again.
        /// </summary>
        private List<disassembly_pick_detail> nowPickDetails => _nowPickDetails ??= global::Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableExtensions.Where(_repo.GetQueryableByQuery<disassembly_pick_detail>(p => p.ALLOCATED_QTY > 0), _businessQuery).ToList();

        /// <summary>
        /// 需要进位的拣货明细: 当前单据已分配的明细中, 库存 (批次、库位、托盘、箱) 被托盘拣货占用 (BeReplacePickDatas) 的明细
        /// </summary>
        private List<disassembly_pick_detail> NeedReplacePickDetails => _needReplacePickDetails ??= global::Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableExtensions.Where(_repo.GetQueryableByQuery<disassembly_pick_detail>(p => p.ALLOCATED_QTY > 0), _businessQuery).ToList()
            .Where(p => BeReplacePickDatas.Any(b => b.LOT == p.LOT && b.LOC == p.LOC && b.LPN_ID == p.LPN_ID && b.CASE_ID == p.CASE_ID)).ToList();
        /// <summary>
        /// 新增拣货明细
        /// </summary>
        private List<disassembly_pick_detail> _newPickDetails;

        public Disassembly(IWmsWorkContext unity) : base(unity)
        {
        }

        /// <summary>
        /// 执行标签拣货动作
        /// </summary>
        protected override void ExecutePickReplace()
        {
            // Reset must run first so the cached pick lines and the new-line list belong to this
            // call; nowPickDetails is queried again on its first read below.
            Reset();
            // Pick relies on these checks having passed: there is at least one allocated line, and
            // the scanned quantity fits within the total allocation.
            CheckPick();
            Pick();
            // Updates and inserts are both staged before the single commit that follows.
            SavePickDetails();
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 检查拣货逻辑
        /// </summary>
        private void CheckPick()
        {
            // nowPickDetails holds the lines of the current document (filtered by _businessQuery)
            // that have ALLOCATED_QTY > 0, on any LPN.
            if (nowPickDetails == null || !nowPickDetails.Any())
            {
                throw new BusinessException(C.R("CustomsDeclaration_000223"));
            }

            // The scan may not exceed the total allocation: lines of 4 and 3 allow a scan of up to
            // 7, and 8 throws.
            if (_pickQty > nowPickDetails.Sum(s => s.ALLOCATED_QTY))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000017"));
            }
        }

        /// <summary>
        /// 执行库存拣货动作
        /// </summary>
        protected override void ExecuteInvReplace()
        {
            Reset();
            // When IsReplaceComplete is false, nothing is changed, saved or committed.
            if (!IsReplaceComplete)
            {
                return;
            }
            // Also leave when no allocated line sits on the LOT, LOC, LPN_ID and CASE_ID of a
            // BeReplacePickDatas row.
            if (NeedReplacePickDetails == null || !NeedReplacePickDetails.Any())
            {
                return;
            }
            // An empty list stops nowPickDetails from querying, and Replace adds only the lines it
            // handles, so SavePickDetails updates just those.
            _nowPickDetails = new List<disassembly_pick_detail>();
            Replace();
            SavePickDetails();
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// The two cached lists are set to null so the next read queries them again; _orgPickIds is
        /// not touched here.
        /// </summary>
        private void Reset()
        {
            _needReplacePickDetails = null;
            _nowPickDetails = null;
            _newPickDetails = new List<disassembly_pick_detail>();
        }

        /// <summary>
        /// Existing lines are updated only when their id is in _orgPickIds. New lines are also
        /// added to _orgPickIds, but they live only in _newPickDetails, so they are inserted rather
        /// than updated.
        /// </summary>
        private void SavePickDetails()
        {
            if (_nowPickDetails != null && _nowPickDetails.Any(w => _orgPickIds.Contains(w.DISASSEMBLY_PICK_ID)))
            {
                _nowPickDetails.Where(w => _orgPickIds.Contains(w.DISASSEMBLY_PICK_ID)).ToList().ForEach(f =>
                {
                    f.AutoFillModelData(_unity, true, true);
                    _repo.Update(f);
                });
            }
            if (_newPickDetails != null && _newPickDetails.Any())
            {
                // One batch call inserts every new line, including the picked rows split off by
                // IsPickSplit.
                _repo.BatchInsert(_newPickDetails.ToArray());
            }
        }

        /// <summary>
        /// 拣货
        /// </summary>
        private void Pick()
        {

            // Lines already on the scanned LPN need no move and absorb the scan first. With
            // _pickQty 10 and lines of 4 and 3 on that LPN, 3 remains; with _pickQty 2 and a line
            // of 4, the quantity becomes 0 instead of going negative.
            var samePickDatas = nowPickDetails.Where(w => w.LPN_ID == _pickLpnId).ToList();
            if (samePickDatas != null && samePickDatas.Any())
            {
                foreach (var item in samePickDatas)
                {
                    _pickQty = _pickQty >= item.ALLOCATED_QTY
                        ? CommonMethod.GetDecReduce(_pickQty, item.ALLOCATED_QTY)
                        : 0;

                    // Marked ids are saved unchanged and are left out of the candidates below.
                    _orgPickIds.Add(item.DISASSEMBLY_PICK_ID);
                }
            }

            // Whatever remains must come from lines allocated elsewhere, which are moved onto the
            // scanned LPN's inventory.
            if (_pickQty > 0)
            {
                // These are the inventory rows on the scanned LPN; without any, the scan cannot be
                // placed and the call throws.
                var equipmentInvData = InvDatas.Where(w => w.LPN_ID == _pickLpnId).ToList();
                if (equipmentInvData == null || !equipmentInvData.Any())
                {
                    throw new BusinessException($"{C.R("LPN_ID")}:{_pickLpnId},{C.R("CustomsDeclaration_000331")}");
                }
                //这个LPN下面的lot-key_lot集合
                var invKeys = equipmentInvData.Select(s =>
                    IsMustMatchLotField ? s.GenerateUniqueKey(_lotMustMatchFields.ToArray()) : null
                ).Distinct().RemoveNull().ToList();
                //待拣 并且 未拣完  防止上一步操作被加进去
                var nowCanPickDetails = nowPickDetails.Where(w => !_orgPickIds.Contains(w.DISASSEMBLY_PICK_ID)).ToList();
                //可以满足的
                var meetPickDtails = nowCanPickDetails.Where(a => !IsMustMatchLotField || invKeys.Contains(
                _lotAttributeDats.First(f => f.LOT == a.LOT).GenerateUniqueKey(_lotMustMatchFields.ToArray())
                )).ToList();
                // Candidates are reordered so the best fit is taken first. When lot fields need
                // not match, every candidate counts as meeting; otherwise a line meets when the
                // key of its LOT's attributes is among the LPN's keys.
                if (meetPickDtails.Any())
                {
                    // A meeting line whose allocation equals the remaining scan exactly goes to
                    // the front alone, and the other lines keep their order.
                    if (meetPickDtails.Any(a => a.ALLOCATED_QTY == _pickQty))
                    {
                        var targetPick = meetPickDtails.First(f => f.ALLOCATED_QTY == _pickQty);
                        nowCanPickDetails.Remove(targetPick);
                        nowCanPickDetails.Insert(0, targetPick);
                    }
                    else
                    {
                        // Otherwise all meeting lines move ahead of the rest, in their current
                        // order.
                        meetPickDtails.ForEach(f => nowCanPickDetails.Remove(f));
                        nowCanPickDetails.InsertRange(0, meetPickDtails);
                    }
                }
                else if (nowCanPickDetails.Any(a => a.ALLOCATED_QTY == _pickQty))
                {
                    // If no line meets the lot match, an exact-quantity line among all candidates
                    // is preferred instead.
                    var targetPick = nowCanPickDetails.First(f => f.ALLOCATED_QTY == _pickQty);
                    nowCanPickDetails.Remove(targetPick);
                    nowCanPickDetails.Insert(0, targetPick);
                }

                // The items are the same objects held in _nowPickDetails, so the changes below are
                // what SavePickDetails later writes.
                foreach (var pickDetail in nowCanPickDetails)
                {
                    if (_pickQty == 0)
                    {
                        return;
                    }
                    // A copy taken before any change, used as the origin record for
                    // AddPickMethodList and for the line-creating helpers.
                    var newPick = WmsAutoMapper.Mapper.Map<disassembly_pick_detail>(pickDetail);
                    // Set to true when no available stock is left, so that the first allocated
                    // inventory row reuses this line itself instead of a copy.
                    bool isCovered = false;
                    var sQty = pickDetail.ALLOCATED_QTY ?? 0;
                    _orgPickIds.Add(pickDetail.DISASSEMBLY_PICK_ID);

                    // Rebuilt on each pass so that availability consumed by earlier lines is seen;
                    // the smallest available quantity comes first, then LOT.
                    var invList = equipmentInvData.Where(w => w.AVAILABLE_QTY > 0)
                        .OrderBy(a => a.AVAILABLE_QTY)
                        .ThenBy(o => o.LOT).ToList();

                    // The whole line is taken, and its allocation is rebuilt from the LPN's stock.
                    if (_pickQty >= pickDetail.ALLOCATED_QTY)
                    {
                        _pickQty = CommonMethod.GetDecReduce(_pickQty, pickDetail.ALLOCATED_QTY);

                        if (invList.Any())
                        {
                            // The smallest available row is used. The line is rebound to its lot
                            // and case, and ALLOCATED_QTY is reset to 0 and then refilled.
                            var inv = invList.First();
                            //是否须拆分
                            IsPickSplit(pickDetail);
                            pickDetail.LOT = inv.LOT;
                            pickDetail.KEY_LOT = inv.KEY_LOT;
                            pickDetail.CASE_ID = inv.CASE_ID;
                            pickDetail.TO_CASE_ID = inv.CASE_ID;
                            pickDetail.ALLOCATED_QTY = 0;
                            if (inv.AVAILABLE_QTY > 0)
                            {
                                if (sQty >= inv.AVAILABLE_QTY)
                                {
                                    //放入一行拣货明细
                                    this.AddPickMethodList(newPick, inv.AVAILABLE_QTY ?? 0, 1);
                                    pickDetail.ALLOCATED_QTY = pickDetail.ALLOCATED_QTY + inv.AVAILABLE_QTY;

                                    sQty = CommonMethod.GetDecReduce(sQty, inv.AVAILABLE_QTY);
                                    inv.AVAILABLE_QTY = 0;
                                }
                                else
                                {
                                    this.AddPickMethodList(newPick, sQty, 1);
                                    pickDetail.ALLOCATED_QTY = pickDetail.ALLOCATED_QTY + sQty;
                                    inv.AVAILABLE_QTY = CommonMethod.GetDecReduce(inv.AVAILABLE_QTY, sQty);
                                    sQty = 0;
                                }
                            }
                            // The line now sits on the scanned LPN and is recorded with method 2
                            // for its new quantity.
                            pickDetail.LPN_ID = _pickLpnId;
                            pickDetail.TO_LPN_ID = _pickLpnId;

                            this.AddPickMethodList(pickDetail, (pickDetail.ALLOCATED_QTY ?? 0), 2);

                            // The row just used is dropped, so the available pass below starts at
                            // the next row.
                            invList = invList.Skip(1).ToList();
                        }
                        else
                        {
                            // No available stock exists on the LPN, so the whole sQty must come
                            // from allocated rows and the original line is reused there.
                            isCovered = true;
                        }
                    }
                    else
                    {
                        // Partial take: a line of 8 with a scan of 3 keeps 5 where it was, and 3
                        // moves to the scanned LPN as new lines.
                        pickDetail.ALLOCATED_QTY = CommonMethod.GetDecReduce(pickDetail.ALLOCATED_QTY, _pickQty);
                        sQty = _pickQty;
                        _pickQty = 0;
                    }

                    // sQty is the part of this line that is not yet placed on the scanned LPN.
                    if (sQty != 0)
                    {
                        //查询 在库库存 库位不变 减发运库存(有就减 没有就新增)
                        if (sQty > 0 && invList.Any())
                        {
                            // Each available row yields one new line until sQty is covered.
                            foreach (var item in invList)
                            {
                                sQty = SetNewDisassemblyPickDetailByAvailable(newPick, pickDetail, sQty, item);
                                if (sQty == 0)
                                {
                                    break;
                                }
                            }
                        }
                        //查询其他发运库存 库位也不变
                        if (sQty > 0)
                        {
                            // Next come rows on the LPN that are held by other allocations, in LOT
                            // order.
                            var invDatas = equipmentInvData.Where(w => w.ALLOCATED_QTY > 0).OrderBy(o => o.LOT).ToList();
                            // The call throws if those rows together cannot cover the remaining
                            // sQty.
                            if (sQty > invDatas.Sum(s => s.ALLOCATED_QTY))
                            {
                                throw new BusinessException(C.R("CustomsDeclaration_000017"));
                            }
                            // A row whose allocation equals sQty exactly is used first, so that
                            // only one row changes.
                            var perfectInv = invDatas.FirstOrDefault(f => f.ALLOCATED_QTY == sQty);
                            if (perfectInv != null)
                            {
                                invDatas.Remove(perfectInv);
                                invDatas.Insert(0, perfectInv);
                            }
                            foreach (var item in invDatas)
                            {
                                // 所占有的发运库存发运明细
                                var equInvDatas = QuerynewPickDetail(item);

                                // If a new line created in this run already covers the same lot,
                                // key lot, case and scanned LPN, the quantity is merged into it.
                                // While isCovered is set, the original line is reused instead.
                                if (equInvDatas != null && !isCovered)
                                {
                                    // The quantity taken is the smaller of sQty and the row's
                                    // allocation: a row of 4 against sQty 6 gives 4 and leaves 2.
                                    if (sQty > item.ALLOCATED_QTY)
                                    {
                                        this.AddPickMethodList(newPick, item.ALLOCATED_QTY, 3, equInvDatas);
                                        equInvDatas.ALLOCATED_QTY = CommonMethod.GetDecPlus(equInvDatas.ALLOCATED_QTY, item.ALLOCATED_QTY);
                                        sQty = CommonMethod.GetDecReduce(sQty, item.ALLOCATED_QTY);
                                        item.ALLOCATED_QTY = 0;
                                    }
                                    else
                                    {
                                        this.AddPickMethodList(newPick, sQty, 3, equInvDatas);
                                        equInvDatas.ALLOCATED_QTY = CommonMethod.GetDecPlus(equInvDatas.ALLOCATED_QTY, sQty);
                                        item.ALLOCATED_QTY = CommonMethod.GetDecReduce(item.ALLOCATED_QTY, sQty);
                                        sQty = 0;
                                    }
                                }
                                else
                                {
                                    //产生新的拣货明细
                                    sQty = SetNewDisassemblyPickDetailAllocate(newPick, pickDetail, sQty, item, isCovered);
                                    // Only the first allocated row may reuse the original line;
                                    // later rows create new lines or merge.
                                    isCovered = false;
                                }
                                if (sQty == 0)
                                {
                                    break;
                                }
                            }
                        }
                        // Once the scan quantity is used up, the remaining candidates are left as
                        // they were.
                        if (_pickQty == 0)
                        {
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 设置拣货明细
        /// </summary>
        /// <param name="item"></param>
        /// <param name="sQty"></param>
        /// <param name="invItem"></param>
        /// <returns></returns>
        private decimal SetNewDisassemblyPickDetailByAvailable(disassembly_pick_detail orgItem, disassembly_pick_detail item, decimal sQty, vinventory invItem)
        {
            //是否须拆分
            IsPickSplit(item);
            // The copy is taken after IsPickSplit, so it carries no picked, disassembled or
            // handed-over quantity when the source line was split.
            var newDisassemblyPickDetail = WmsAutoMapper.Mapper.Map<disassembly_pick_detail>(item);

            newDisassemblyPickDetail.LOT = invItem.LOT;
            newDisassemblyPickDetail.KEY_LOT = invItem.KEY_LOT;
            newDisassemblyPickDetail.CASE_ID = invItem.CASE_ID;
            newDisassemblyPickDetail.TO_CASE_ID = invItem.CASE_ID;
            // The line takes the smaller of sQty and the row's available quantity: sQty 3 against
            // 6 available gives 3, leaves 3 available and returns 0.
            if (sQty > invItem.AVAILABLE_QTY)
            {
                newDisassemblyPickDetail.ALLOCATED_QTY = invItem.AVAILABLE_QTY;
                sQty = CommonMethod.GetDecReduce(sQty, invItem.AVAILABLE_QTY);
                invItem.AVAILABLE_QTY = 0;
            }
            else
            {
                newDisassemblyPickDetail.ALLOCATED_QTY = sQty;
                invItem.AVAILABLE_QTY = CommonMethod.GetDecReduce(invItem.AVAILABLE_QTY, sQty);
                sQty = 0;
            }
            newDisassemblyPickDetail.LPN_ID = _pickLpnId;
            newDisassemblyPickDetail.TO_LPN_ID = _pickLpnId;
            // The new line gets its own id from the DISASSEMBLY_PICK_DETAIL sequence.
            newDisassemblyPickDetail.DISASSEMBLY_PICK_ID = _nextNumGenService.GenNextNumStr("DISASSEMBLY_PICK_DETAIL", _whModel);

            // The origin is recorded with method 1 and the new line with method 2, both for the
            // same quantity.
            this.AddPickMethodList(orgItem, newDisassemblyPickDetail.ALLOCATED_QTY ?? 0, 1);
            this.AddPickMethodList(newDisassemblyPickDetail, newDisassemblyPickDetail.ALLOCATED_QTY ?? 0, 2);
            _newPickDetails.Add(newDisassemblyPickDetail);
            // The id is tracked with the other handled ids, but the line is saved by insert
            // through _newPickDetails.
            _orgPickIds.Add(newDisassemblyPickDetail.DISASSEMBLY_PICK_ID);

            return sQty;
        }

        /// <summary>
        /// 设置拣货明细
        /// </summary>
        /// <param name="item"></param>
        /// <param name="sQty"></param>
        /// <param name="invItem"></param>
        /// <returns></returns>
        private decimal SetNewDisassemblyPickDetailAllocate(disassembly_pick_detail orgItem, disassembly_pick_detail item, decimal sQty, vinventory invItem, bool isCovered)
        {
            //是否须拆分
            IsPickSplit(item);

            // When isCovered is set, this is the original line itself, so it keeps its id and is
            // rebound in place.
            var newDisassemblyPickDetail = item;
            // 如果是补丁   没有挤出条码没有生成过新的拣货明细
            if (!isCovered)
            {
                // 这里是为了保留老的条码  不然老的拣货明细会关联不上
                newDisassemblyPickDetail = WmsAutoMapper.Mapper.Map<disassembly_pick_detail>(item);
            }
            newDisassemblyPickDetail.LOT = invItem.LOT;
            newDisassemblyPickDetail.KEY_LOT = invItem.KEY_LOT;
            newDisassemblyPickDetail.CASE_ID = invItem.CASE_ID;
            newDisassemblyPickDetail.TO_CASE_ID = invItem.CASE_ID;
            // The quantity is taken from the row's ALLOCATED_QTY: sQty 5 against 3 gives 3, sets
            // the row to 0 and returns 2.
            if (sQty > invItem.ALLOCATED_QTY)
            {
                newDisassemblyPickDetail.ALLOCATED_QTY = invItem.ALLOCATED_QTY;
                sQty = CommonMethod.GetDecReduce(sQty, invItem.ALLOCATED_QTY);
                invItem.ALLOCATED_QTY = 0;
            }
            else
            {
                newDisassemblyPickDetail.ALLOCATED_QTY = sQty;
                invItem.ALLOCATED_QTY = CommonMethod.GetDecReduce(invItem.ALLOCATED_QTY, sQty);
                sQty = 0;
            }
            newDisassemblyPickDetail.LPN_ID = _pickLpnId;
            newDisassemblyPickDetail.TO_LPN_ID = _pickLpnId;

            // The move is recorded with method 3, linking the origin to the line that now holds
            // the quantity.
            this.AddPickMethodList(orgItem, newDisassemblyPickDetail.ALLOCATED_QTY.GetValueOrDefault(), 3, newDisassemblyPickDetail);
            // A reused line gets no new id and is not inserted, because Pick has already tracked
            // it in _nowPickDetails and _orgPickIds.
            if (!isCovered)
            {
                newDisassemblyPickDetail.DISASSEMBLY_PICK_ID = _nextNumGenService.GenNextNumStr("DISASSEMBLY_PICK_DETAIL", _whModel);
                _newPickDetails.Add(newDisassemblyPickDetail);
                _orgPickIds.Add(newDisassemblyPickDetail.DISASSEMBLY_PICK_ID);//不移除
            }
            return sQty;
        }

        /// <summary>
        /// 是否拆分
        /// </summary>
        /// <param name="pick"></param>
        private void IsPickSplit(disassembly_pick_detail pick)
        {
            //是否须拆分
            if (((pick.PICKED_QTY ?? 0) > 0 ||
                 (pick.DISASSEMBLED_QTY ?? 0) > 0 ||
                 (pick.HAVDOVER_QTY ?? 0) > 0))
            {
                // Any picked, disassembled or handed-over quantity splits the line. The copy is
                // taken before the zeroing below, so it keeps those quantities, has no allocation,
                // gets a new id and is marked Picked.
                var newPick = WmsAutoMapper.Mapper.Map<disassembly_pick_detail>(pick);
                newPick.ALLOCATED_QTY = 0;
                newPick.DISASSEMBLY_PICK_ID = _nextNumGenService.GenNextNumStr("DISASSEMBLY_PICK_DETAIL", _whModel);
                // After the split the original line carries only its allocation, and later steps
                // can move it freely.
                pick.PICKED_QTY = 0;
                pick.DISASSEMBLED_QTY = 0;
                pick.HAVDOVER_QTY = 0;
                newPick.DISASSEMBLY_STATUS = DisassemblyOrderStatus.Picked.ToString();//留下已拣货的数据

                // The split-off row is inserted by SavePickDetails along with the other new lines.
                _newPickDetails.Add(newPick);
            }
        }

        /// <summary>
        /// 查询之前已经占用的发运明细
        /// </summary>
        /// <param name="equInvDatas"></param>
        /// <returns></returns>
        private disassembly_pick_detail QuerynewPickDetail(vinventory equInvDatas)
        {
            disassembly_pick_detail newDisassemblyPickDetail = null;
            if (_newPickDetails != null && _newPickDetails.Count > 0)
            {
                // Finds a new line of this run on the scanned LPN with the row's LOT, KEY_LOT and
                // CASE_ID; returns null when there is none or the list is empty.
                newDisassemblyPickDetail = _newPickDetails.Where(q => q.LOT == equInvDatas.LOT && q.KEY_LOT == equInvDatas.KEY_LOT && q.LPN_ID == _pickLpnId && q.CASE_ID == equInvDatas.CASE_ID)
                    .FirstOrDefault();
                return newDisassemblyPickDetail;
            }
            return newDisassemblyPickDetail;
        }

        /// <summary>
        /// 查询字段名
        /// </summary>
        private string KeyField
        {
            get
            {
                return "DISASSEMBLY_ID";
            }
        }

        /// <summary>
        /// 获取需要替换的分单拣货数据
        /// </summary>
        /// <returns></returns>
        public override List<OrderPickData> GetOrderPickQtys()
        {
            // Yields one entry per line that needs replacing; lines with the same DISASSEMBLY_ID
            // are not summed here.
            return NeedReplacePickDetails.Select(s => new OrderPickData
            {
                Id = s.DISASSEMBLY_ID,
                Qty = s.ALLOCATED_QTY ?? 0//拣货数
            }).ToList();
        }

        /// <summary>
        /// 获取当前批次号
        /// </summary>
        /// <returns></returns>
        public override List<string> GetLotNos()
        {
            // These are the distinct lots of the lines that need replacing.
            return NeedReplacePickDetails.Select(s => s.LOT).Distinct().ToList();
        }

        /// <summary>
        /// 替换判断
        /// </summary>
        /// <returns></returns>
        public override bool GetReplaceMark()
        {
            // True when at least one allocated line sits on stock listed in BeReplacePickDatas.
            return NeedReplacePickDetails != null && NeedReplacePickDetails.Any();
        }

        /// <summary>
        /// 替换
        /// </summary>
        /// <returns></returns>
        private void Replace()
        {
            // The rows are the same objects as in PickReplaceDatas, so the QTY decrements below
            // change them, and the closing Sum check sees those changes.
            var pickReplaceDatas = PickReplaceDatas.Where(w => w.QTY > 0).ToList();
            var suppPickReplaceQty = pickReplaceDatas.Sum(s => s.QTY);//可供替换拣货总量

            // A line whose allocation equals the whole replacement supply is handled first, so
            // that it can be covered in one piece.
            var perfectData = NeedReplacePickDetails.FirstOrDefault(f => f.ALLOCATED_QTY == suppPickReplaceQty);
            if (perfectData != null)
            {
                NeedReplacePickDetails.Remove(perfectData);
                NeedReplacePickDetails.Insert(0, perfectData);
            }

            foreach (var needReplacePickDetail in NeedReplacePickDetails)
            {
                // Runs before pickQty is read; a line that was split keeps its allocation to
                // replace.
                IsPickSplit(needReplacePickDetail);
                // pickQty is read after IsPickSplit, so a split line keeps its full allocation to
                // replace.
                var pickQty = needReplacePickDetail.ALLOCATED_QTY;
                // Only replacement rows whose GUID belongs to a BeReplacePickDatas entry on this
                // line's exact lot, location, LPN and case may cover it.
                var guids = BeReplacePickDatas.Where(w => w.LOT == needReplacePickDetail.LOT && w.LOC == needReplacePickDetail.LOC && w.LPN_ID == needReplacePickDetail.LPN_ID && w.CASE_ID == needReplacePickDetail.CASE_ID).Select(s => s.GUID).ToList();
                foreach (var PickReplaceData in pickReplaceDatas.Where(w => guids.Contains(w.GUID)))
                {
                    // A row that covers the line rebinds the whole line to the row's stock, and
                    // pickQty becomes 0.
                    if (PickReplaceData.QTY >= needReplacePickDetail.ALLOCATED_QTY)
                    {
                        PickReplaceData.QTY = CommonMethod.GetDecReduce(PickReplaceData.QTY, needReplacePickDetail.ALLOCATED_QTY);
                        needReplacePickDetail.LPN_ID = PickReplaceData.LPN_ID;
                        needReplacePickDetail.LOT = PickReplaceData.LOT;
                        needReplacePickDetail.KEY_LOT = PickReplaceData.KEY_LOT;
                        needReplacePickDetail.CASE_ID = PickReplaceData.CASE_ID;
                        needReplacePickDetail.TO_LPN_ID = PickReplaceData.LPN_ID;
                        needReplacePickDetail.TO_CASE_ID = PickReplaceData.CASE_ID;
                        pickQty = CommonMethod.GetDecReduce(pickQty, needReplacePickDetail.ALLOCATED_QTY);
                    }
                    else
                    {
                        // Otherwise a new line takes the whole row. With a line of 10 and rows of
                        // 4 then 8: a new line of 4 is made, the original drops to 6, and the row
                        // of 8 covers those 6 and keeps 2.
                        var newDisassemblyPickDetail = WmsAutoMapper.Mapper.Map<disassembly_pick_detail>(needReplacePickDetail);
                        newDisassemblyPickDetail.LPN_ID = PickReplaceData.LPN_ID;
                        newDisassemblyPickDetail.LOT = PickReplaceData.LOT;
                        newDisassemblyPickDetail.KEY_LOT = PickReplaceData.KEY_LOT;
                        newDisassemblyPickDetail.CASE_ID = PickReplaceData.CASE_ID;
                        newDisassemblyPickDetail.TO_LPN_ID = PickReplaceData.LPN_ID;
                        newDisassemblyPickDetail.TO_CASE_ID = PickReplaceData.CASE_ID;
                        newDisassemblyPickDetail.ALLOCATED_QTY = PickReplaceData.QTY;
                        newDisassemblyPickDetail.DISASSEMBLY_PICK_ID = _nextNumGenService.GenNextNumStr("DISASSEMBLY_PICK_DETAIL", _whModel);
                        needReplacePickDetail.ALLOCATED_QTY = CommonMethod.GetDecReduce(needReplacePickDetail.ALLOCATED_QTY, PickReplaceData.QTY);
                        pickQty = CommonMethod.GetDecReduce(pickQty, PickReplaceData.QTY);
                        PickReplaceData.QTY = 0;
                        _newPickDetails.Add(newDisassemblyPickDetail);
                    }
                    // The line is fully replaced, so later rows stay for the next lines.
                    if (pickQty == 0)
                    {
                        break;
                    }
                }
                // The line is tracked for update even when no row changed it.
                _nowPickDetails.Add(needReplacePickDetail);
                _orgPickIds.Add(needReplacePickDetail.DISASSEMBLY_PICK_ID);
                // Once the replacement supply is used up, the remaining lines are left unchanged.
                if (pickReplaceDatas.Sum(s => s.QTY) == 0)
                {
                    return;
                }
            }
        }
    }
}
