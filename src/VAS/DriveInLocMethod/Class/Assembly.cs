/*
 * Rewrites assembly-order pick lines when stock is picked from another pallet than the allocated
 * one, or when allocated stock is moved elsewhere, using the shared state and helpers of
 * DriveInlocStruct. ExecutePickReplace runs Reset, CheckPick, Pick and SavePickDetails in that
 * order, and ExecuteInvReplace runs Reset, Replace and SavePickDetails; both commit the unit of
 * work last. Each pass shares three sets: lines loaded from the repository and edited in place,
 * lines created during the pass, and _orgPickIds, which marks handled lines and decides which
 * loaded lines are updated. Quantities on lines and in-memory inventory rows are decremented as
 * they are used, so later steps only see what earlier steps left. Pick also reports each move
 * through AddPickMethodList with kind 1, 2 or 3.
 */
using Microsoft.EntityFrameworkCore.Internal;

using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;

using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.VAS.DriveInLocMethod.Interface;

using System;
using System.Collections.Generic;

using System.Linq;


namespace SCM.WMS7.Service.VAS.DriveInLocMethod.Class
{
    // 传入的库存回支批次查询批次的属性都符合，则支持组装替换

    /* 替换逻辑
     * 0.如果分配数量小于需求数量，抛异常不支持替换
     * 1.原分配数量=替换数量:修改原分配记录数据:（新建一条组装单，组装单的值分配值同上一步）
     * 2.原分配数量＞替换数量:修改原分配记录数据:（新建一条组装单，组装单的值分配值同上一步）
     * 相同库存记录相同组装单下的分配数量的都存在的话，加到库存对应的分配量上（相加在一起）
     */
    public partial class Assembly : DriveInlocStruct
    {
        /// <summary>
        /// Lines that Replace would rewrite; cached by NeedReplacePickDetails until the next Reset.
        /// </summary>
        private List<assembly_pick_detail> _needReplacePickDetails;
        /// <summary>
        /// Lines created during the current pass (split history copies, split-off parts, new
        /// allocations); Reset starts a fresh empty list and SavePickDetails batch-inserts it.
        /// </summary>
        private List<assembly_pick_detail> _newPickDetails;
        /// <summary>
        /// Backing cache for nowPickDetails; ExecuteInvReplace sets it to an empty list so that
        /// only lines Replace appends are updated on save.
        /// </summary>
        private List<assembly_pick_detail> _nowPickDetails;

        /// <summary>
        /// 当前单据 (业务条件) 已分配未拣的拣货明细; Reset clears it and the next read loads it again.
        /// </summary>
        private List<assembly_pick_detail> nowPickDetails => _nowPickDetails ??= global::Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableExtensions.Where(_repo.GetQueryableByQuery<assembly_pick_detail>(p => p.ALLOCATED_QTY > 0), _businessQuery).ToList();

        /// <summary>
        /// 需要进位的拣货明细: 当前单据已分配的明细中, 库存 (批次、库位、托盘、箱) 被托盘拣货占用 (BeReplacePickDatas) 的明细
        /// </summary>
        private List<assembly_pick_detail> NeedReplacePickDetails => _needReplacePickDetails ??= global::Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableExtensions.Where(_repo.GetQueryableByQuery<assembly_pick_detail>(p => p.ALLOCATED_QTY > 0), _businessQuery).ToList()
            .Where(p => BeReplacePickDatas.Any(b => b.LOT == p.LOT && b.LOC == p.LOC && b.LPN_ID == p.LPN_ID && b.CASE_ID == p.CASE_ID)).ToList();

        private string KeyField => "ASSEMBLY_ID";

        public Assembly(IWmsWorkContext unity) 
            : base(unity)
        { }

        /// <summary>
        /// Order matters: Reset drops caches from an earlier call, CheckPick loads the lines and
        /// rejects the request before anything is changed, Pick edits and creates lines, and only
        /// then are they saved and committed.
        /// </summary>
        protected override void ExecutePickReplace()
        {
            Reset();
            CheckPick();
            Pick();
            SavePickDetails();

            _unitofWork.Commit(true);
        }

        /// <summary>
        /// Rejects the pick when the order has no allocated lines, or when _pickQty exceeds their
        /// total allocation; e.g. lines of 4 and 3 allow a pick of at most 7.
        /// </summary>
        private void CheckPick()
        {
            if (nowPickDetails == null || nowPickDetails.Any() == false)
            {
                throw new BusinessException("CustomsDeclaration_000223".R()); //无可供拣货的记录
            }

            if (_pickQty > nowPickDetails.Sum(s => s.ALLOCATED_QTY))
            {
                throw new BusinessException("CustomsDeclaration_000017".R()); // 组装单领料量不允许超分配量！
            }
        }

        /// <summary>
        /// Does work only when IsReplaceComplete is set and some allocated line sits on stock
        /// listed in BeReplacePickDatas; otherwise it returns without saving or committing.
        /// </summary>
        protected override void ExecuteInvReplace()
        {
            Reset();
            if (!IsReplaceComplete)
            {
                return;
            }
            if (NeedReplacePickDetails == null || NeedReplacePickDetails.Any() == false)
            {
                return;
            }

            // An empty list instead of the loaded lines means SavePickDetails updates only the
            // lines Replace appends here.
            _nowPickDetails = new List<assembly_pick_detail>();
            Replace();
            SavePickDetails();

            _unitofWork.Commit(true);
        }

        /// <summary>
        /// Nulls both caches so the lazy properties query again on their next read, and starts an
        /// empty list of new lines.
        /// </summary>
        private void Reset()
        {
            _needReplacePickDetails = null;
            _nowPickDetails = null;
            _newPickDetails = new List<assembly_pick_detail>();
        }

        /// <summary>
        /// Updates only loaded lines whose ID is in _orgPickIds, after
        /// CommonMethod.AutoFillModelData runs on each with the work context; created lines go
        /// through BatchInsert. A created line's ID can also sit in _orgPickIds, but such a line is
        /// never in _nowPickDetails, so it is inserted and not updated.
        /// </summary>
        private void SavePickDetails()
        {
            // 修改当前Assembly_pick_detail
            if (_nowPickDetails != null && _nowPickDetails.Where(w => _orgPickIds.Contains(w.ASSEMBLY_PICK_ID)).Any() == true)
            {
                _nowPickDetails.Where(w => _orgPickIds.Contains(w.ASSEMBLY_PICK_ID)).ToList().ForEach(f =>
                {
                    CommonMethod.AutoFillModelData(f, _unity, true);
                    _repo.Update(f);
                });
            }

            // 保存Assembly_pick_detail
            if (_newPickDetails != null && _newPickDetails.Any())
            {
                _repo.BatchInsert(_newPickDetails.ToArray());
            }
        }

        /// <summary>
        /// Consumes _pickQty, the quantity taken from pallet _pickLpnId, against the order's
        /// allocated lines. Lines already on that pallet count first; the rest is moved onto the
        /// pallet from other lines, using the pallet's available stock first and then stock already
        /// allocated on it.
        /// </summary>
        private void Pick()
        {
            // Lines already on the picked pallet need no move: each is marked handled and its
            // allocation deducted. E.g. _pickQty 10 with such lines of 4 and 3 leaves 3; one line
            // of 8 against 5 leaves 0.
            var equPickDatas = nowPickDetails.Where(w => w.LPN_ID == _pickLpnId).ToList(); // 同托盘相同
            if (equPickDatas != null && equPickDatas.Any())
            {
                foreach (var equPickData in equPickDatas)
                {
                    _pickQty = _pickQty >= equPickData.ALLOCATED_QTY ? CommonMethod.GetDecReduce(_pickQty, equPickData.ALLOCATED_QTY) : 0;
                    _orgPickIds.Add(equPickData.ASSEMBLY_PICK_ID);
                }
            }

            if (_pickQty > 0)
            {
                // The loop below changes these rows' AVAILABLE_QTY and ALLOCATED_QTY in memory, so
                // later lines see what earlier lines used.
                var equInvDatas = InvDatas.Where(w => w.LPN_ID == _pickLpnId).ToList();  //表面同托盘
                if (equInvDatas == null || equInvDatas.Any() == false)
                {
                    throw new BusinessException($"{"LPN_ID".R()}:{_pickLpnId},{"CustomsDeclaration_000331".R()}");  //不符合拣货条件，请确认是否存在库存、锁定、BIN是否正确、分配是否正确
                }

                // With lot matching on, these are the distinct keys of the pallet's rows built
                // from _lotMustMatchFields; with it off every key is null and RemoveNull leaves an
                // empty list.
                var invKeys = equInvDatas.Select(s => IsMustMatchLotField ? CommonMethod.GenerateUniqueKey(s, _lotMustMatchFields.ToArray()) : null).Distinct().RemoveNull().ToList();

                // Candidates are loaded lines not yet handled, in their loaded order.
                var nowCanPickDetails = nowPickDetails.Where(w => !_orgPickIds.Contains(w.ASSEMBLY_PICK_ID)).ToList();

                var equPickDatas1 = nowCanPickDetails.Where(a => { 
                    if (IsMustMatchLotField == false) return true; 
                    // First throws if no row of _lotAttributeDats has this line's LOT.
                    var lot = _lotAttributeDats.First(f => f.LOT == a.LOT);                        
                    return invKeys.Contains(CommonMethod.GenerateUniqueKey(lot, _lotMustMatchFields.ToArray()));
                }).ToList(); 
                // Among lot-matching lines, one whose allocation equals _pickQty goes first, else
                // all matching lines move to the front; with no matching line, an exact-size line
                // goes first. E.g. _pickQty 5 with lines of 3, 5 and 7 puts 5 first.
                if (equPickDatas1.Any())
                {
                    // 优先分配量等于拣货量数据
                    if (equPickDatas1.Any(a => a.ALLOCATED_QTY == _pickQty))
                    {
                        var firstdata = equPickDatas1.First(f => f.ALLOCATED_QTY == _pickQty);
                        nowCanPickDetails.Remove(firstdata);
                        nowCanPickDetails.Insert(0, firstdata);
                    }
                    else
                    {
                        equPickDatas1.ForEach(f =>
                        {
                            nowCanPickDetails.Remove(f);
                        });
                        nowCanPickDetails.InsertRange(0, equPickDatas1);
                    }
                }
                else if (nowCanPickDetails.Any(a => a.ALLOCATED_QTY == _pickQty))
                {
                    var firstdata = nowCanPickDetails.First(f => f.ALLOCATED_QTY == _pickQty);
                    nowCanPickDetails.Remove(firstdata);
                    nowCanPickDetails.Insert(0, firstdata);
                }

                foreach (var nowCanPickDetail in nowCanPickDetails)
                {
                    if (_pickQty == 0)
                    {
                        return;
                    }

                    // Snapshot of the line before any change, used as the source side passed to
                    // AddPickMethodList.
                    var assemblyPickDetail = WmsAutoMapper.Mapper.Map<assembly_pick_detail, assembly_pick_detail>(nowCanPickDetail);
                    var isEqual = false;
                    decimal sQty = 0;

                    // sQty is the part of this line still to be placed on the picked pallet.
                    sQty = nowCanPickDetail.ALLOCATED_QTY.GetValueOrDefault();
                    _orgPickIds.Add(nowCanPickDetail.ASSEMBLY_PICK_ID);

                    // Rows with stock left, smallest first and then by LOT, so small remainders
                    // are used up before larger rows.
                    var equDetailInvDatas = equInvDatas.Where(w => w.AVAILABLE_QTY > 0).OrderBy(a => a.AVAILABLE_QTY).ThenBy(o => o.LOT).ToList();
                    // _pickQty 大于等于 分配量时，直接用分配数据
                    if (_pickQty >= nowCanPickDetail.ALLOCATED_QTY)
                    {
                        // The whole line is taken; e.g. _pickQty 9 with a line of 6 leaves 3 for
                        // later lines while sQty stays 6.
                        _pickQty = CommonMethod.GetDecReduce(_pickQty, nowCanPickDetail.ALLOCATED_QTY);
                        if (equDetailInvDatas.Any())  // 相同托盘下有符合条件的库存
                        {
                            var item = equDetailInvDatas.First();  // 取1条记录
                            
                            IsPickSplit(nowCanPickDetail);  // 当前记录已做运作则拆分
                            nowCanPickDetail.LOT = item.LOT;
                            nowCanPickDetail.KEY_LOT = item.KEY_LOT;
                            nowCanPickDetail.CASE_ID = item.CASE_ID;
                            nowCanPickDetail.TO_CASE_ID = item.CASE_ID;
                            nowCanPickDetail.ALLOCATED_QTY = 0;
                            if (item.AVAILABLE_QTY > 0)
                            {
                                // 取数据
                                if (sQty >= item.AVAILABLE_QTY)
                                {
                                    AddPickMethodList(assemblyPickDetail, (decimal)item.AVAILABLE_QTY, IsPick: 1);
                                    nowCanPickDetail.ALLOCATED_QTY += item.AVAILABLE_QTY;
                                    sQty = CommonMethod.GetDecReduce(sQty, item.AVAILABLE_QTY);
                                    item.AVAILABLE_QTY = 0;
                                }
                                else
                                {
                                    AddPickMethodList(assemblyPickDetail, sQty, IsPick: 1);
                                    nowCanPickDetail.ALLOCATED_QTY += sQty;
                                    item.AVAILABLE_QTY = CommonMethod.GetDecReduce(item.AVAILABLE_QTY, sQty);
                                    sQty = 0;
                                }
                            }
                            // 若超分了，替换分配数据
                            nowCanPickDetail.LPN_ID = _pickLpnId;
                            nowCanPickDetail.TO_LPN_ID = _pickLpnId;
                            AddPickMethodList(nowCanPickDetail, (decimal)nowCanPickDetail.ALLOCATED_QTY, IsPick: 2);
                            // The used row is dropped so the fill below starts at the next row.
                            equDetailInvDatas = equDetailInvDatas.Skip(1).ToList();
                        }
                        else
                        {
                            // No available stock: isEqual makes the first allocated-stock fill
                            // below overwrite this line itself instead of copying it.
                            isEqual = true;
                        }
                    }
                    else
                    {
                        // Partial take: the line keeps its remainder where it is and the picked
                        // part must be found on the pallet. E.g. a line of 10 with _pickQty 4
                        // keeps 6, with sQty 4 and _pickQty 0.
                        nowCanPickDetail.ALLOCATED_QTY = CommonMethod.GetDecReduce(nowCanPickDetail.ALLOCATED_QTY, _pickQty);
                        sQty = _pickQty;
                        _pickQty = 0;
                    }
                    if (sQty != 0)
                    {
                        // Each remaining available row yields a new line until sQty is covered.
                        if (sQty > 0 && equDetailInvDatas.Any())  //组装明细的同批次、LPN_ID的关联库存
                        {
                            foreach (var equInvDatas1 in equDetailInvDatas)
                            {
                                sQty = SetNewAssemblyPickDetailByAvailable(assemblyPickDetail, nowCanPickDetail, sQty, equInvDatas1);
                                if (sQty == 0)
                                {
                                    break;
                                }
                            }
                        }

                        // Still short: draw on quantity already allocated on the pallet's rows,
                        // ordered by LOT, failing when their total is below sQty; a row allocating
                        // exactly sQty is tried first.
                        if (sQty > 0)
                        {
                            var mflist = equInvDatas.Where(w => w.ALLOCATED_QTY > 0).OrderBy(o => o.LOT).ToList();  // 看同托盘有没当前组装明细的符合条件的库存可用
                            if (sQty > mflist.Sum(s => s.ALLOCATED_QTY))
                            {
                                throw new BusinessException("CustomsDeclaration_000017".R()); // 组装单领料量不允许超分配量！
                            }

                            var equFirstItem = mflist.FirstOrDefault(f => f.ALLOCATED_QTY == sQty);  //找完全能分配完的数据
                            if (equFirstItem != null) 
                            {
                                mflist.Remove(equFirstItem);
                                mflist.Insert(0, equFirstItem);
                            }

                            foreach (var item in mflist)
                            {
                                // A line created this pass for the same lot, KEY_LOT, case and
                                // pallet is topped up instead of adding a second one, recorded as
                                // kind 3 with that line as target; e.g. sQty 5 against a row
                                // allocating 3 adds 3 and leaves 2.
                                var equPickData = QuerynewPickDetail(item);
                                if (equPickData != null && !isEqual)  // 替换托盘的1条记录
                                {
                                    if (sQty > item.ALLOCATED_QTY) //组装单分配量>库存分配量
                                    {
                                        AddPickMethodList(assemblyPickDetail, item.ALLOCATED_QTY, 3, equPickData);
                                        equPickData.ALLOCATED_QTY = CommonMethod.GetDecPlus(equPickData.ALLOCATED_QTY, item.ALLOCATED_QTY); // 组装单分配量
                                        sQty = CommonMethod.GetDecReduce(sQty, item.ALLOCATED_QTY);
                                        item.ALLOCATED_QTY = 0;
                                    }
                                    else  //组装单分配量<=库存分配量
                                    {
                                        AddPickMethodList(assemblyPickDetail, sQty, 3, equPickData);
                                        equPickData.ALLOCATED_QTY = CommonMethod.GetDecPlus(equPickData.ALLOCATED_QTY, sQty);
                                        item.ALLOCATED_QTY = CommonMethod.GetDecReduce(item.ALLOCATED_QTY, sQty);
                                        sQty = 0;
                                    }
                                }
                                else
                                {
                                    // Otherwise a new line is made, or with isEqual the current
                                    // line is overwritten; isEqual is cleared so only the first
                                    // row can overwrite it.
                                    sQty = SetNewAssemblyPickDetailByAllocate(assemblyPickDetail, nowCanPickDetail, sQty, item, isEqual);
                                    isEqual = false;
                                }

                                if (sQty == 0)
                                {
                                    break;
                                }
                            }
                        }
                        // Stops once the whole pick is placed; when sQty was already 0 the check
                        // at the top of the loop returns instead.
                        if (_pickQty == 0)
                        {
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Puts up to sQty of a pallet row's available stock on a copy of item with its own ID,
        /// lowers the row's AVAILABLE_QTY by the same, records kind 1 for orgItem and kind 2 for
        /// the copy, and returns what is still unplaced. E.g. sQty 7 with 5 available yields a line
        /// of 5 and returns 2; the copy is saved by insert.
        /// </summary>
        private decimal SetNewAssemblyPickDetailByAvailable(assembly_pick_detail orgItem
            , assembly_pick_detail item
            , decimal sQty
            , vinventory invItem)
        {
            IsPickSplit(item);  // 当前记录已做运作则拆分
            var assemblyPickDetail = WmsAutoMapper.Mapper.Map<assembly_pick_detail, assembly_pick_detail>(item);
            assemblyPickDetail.LOT = invItem.LOT;
            assemblyPickDetail.KEY_LOT = invItem.KEY_LOT;
            assemblyPickDetail.CASE_ID = invItem.CASE_ID;
            assemblyPickDetail.TO_CASE_ID = invItem.CASE_ID;

            if (sQty > invItem.AVAILABLE_QTY)
            {
                assemblyPickDetail.ALLOCATED_QTY = invItem.AVAILABLE_QTY;
                sQty = CommonMethod.GetDecReduce(sQty, invItem.AVAILABLE_QTY);
                invItem.AVAILABLE_QTY = 0;
            }
            else
            {
                assemblyPickDetail.ALLOCATED_QTY = sQty;
                invItem.AVAILABLE_QTY = CommonMethod.GetDecReduce(invItem.AVAILABLE_QTY, sQty);
                sQty = 0;
            }

            assemblyPickDetail.LPN_ID = _pickLpnId;
            assemblyPickDetail.TO_LPN_ID = _pickLpnId;
            assemblyPickDetail.ASSEMBLY_PICK_ID = _nextNumGenService.GenNextNumStr("ASSEMBLY_PICK_DETAIL", _whModel);

            AddPickMethodList(orgItem, (decimal)assemblyPickDetail.ALLOCATED_QTY, IsPick: 1);
            AddPickMethodList(assemblyPickDetail, (decimal)assemblyPickDetail.ALLOCATED_QTY, IsPick: 2);
            _newPickDetails.Add(assemblyPickDetail);
            _orgPickIds.Add(assemblyPickDetail.ASSEMBLY_PICK_ID);
            return sQty;
        }

        /// <summary>
        /// Like the available-stock variant but draws on the row's ALLOCATED_QTY and records one
        /// kind 3 entry with the placed line as fromData. With isCovered true the passed line is
        /// changed in place and keeps its ID, so it is saved by update; otherwise a copy gets a new
        /// ID and is inserted.
        /// </summary>
        private decimal SetNewAssemblyPickDetailByAllocate(assembly_pick_detail orgItem
            , assembly_pick_detail item
            , decimal sQty
            , vinventory invItem
            , bool isCovered)
        {
            IsPickSplit(item);  // 当前记录已做运作则拆分
            var assemblyPickDetail = item;
            if (isCovered == false)
            {
                assemblyPickDetail = WmsAutoMapper.Mapper.Map<assembly_pick_detail, assembly_pick_detail>(item);
            }
            assemblyPickDetail.LOT = invItem.LOT;
            assemblyPickDetail.KEY_LOT = invItem.KEY_LOT;
            assemblyPickDetail.CASE_ID = invItem.CASE_ID;
            assemblyPickDetail.TO_CASE_ID = invItem.CASE_ID;
            if (sQty > invItem.ALLOCATED_QTY)
            {
                assemblyPickDetail.ALLOCATED_QTY = invItem.ALLOCATED_QTY;
                sQty = CommonMethod.GetDecReduce(sQty, invItem.ALLOCATED_QTY);
                invItem.ALLOCATED_QTY = 0;
            }
            else
            {
                assemblyPickDetail.ALLOCATED_QTY = sQty;
                invItem.ALLOCATED_QTY = CommonMethod.GetDecReduce(invItem.ALLOCATED_QTY, sQty);
                sQty = 0;
            }

            assemblyPickDetail.LPN_ID = _pickLpnId;
            assemblyPickDetail.TO_LPN_ID = _pickLpnId;
            AddPickMethodList(orgItem, (decimal)assemblyPickDetail.ALLOCATED_QTY, IsPick: 3, fromData: assemblyPickDetail);

            if (isCovered == false)
            {
                //not covered use org lot allocate new data
                assemblyPickDetail.ASSEMBLY_PICK_ID = _nextNumGenService.GenNextNumStr("ASSEMBLY_PICK_DETAIL", _whModel);
                _newPickDetails.Add(assemblyPickDetail);
                _orgPickIds.Add(assemblyPickDetail.ASSEMBLY_PICK_ID);
            }

            return sQty;
        }

        /// <summary>
        /// Returns the first line created this pass on the picked pallet with the row's LOT,
        /// KEY_LOT and CASE_ID, or null when there is none.
        /// </summary>
        private assembly_pick_detail QuerynewPickDetail(vinventory equInvDatas)
        {
            assembly_pick_detail addPickDetail = null;
            if (_newPickDetails != null && _newPickDetails.Count > 0)
            {
                addPickDetail = _newPickDetails.Where(q => q.LOT == equInvDatas.LOT && q.KEY_LOT == equInvDatas.KEY_LOT && q.LPN_ID == _pickLpnId && q.CASE_ID == equInvDatas.CASE_ID).FirstOrDefault();
                return addPickDetail;
            }
            return addPickDetail;
        }

        /// <summary>
        /// One entry per line to be replaced, with its order ID and allocation (null as 0); entries
        /// of the same order are not summed.
        /// </summary>
        public override List<OrderPickData> GetOrderPickQtys()
        {
            return NeedReplacePickDetails.Select(s => new OrderPickData
            {
                Id = s.ASSEMBLY_ID,
                Qty = s.ALLOCATED_QTY.GetValueOrDefault()
            }).ToList();
        }

        public override List<string> GetLotNos()
        {
            return NeedReplacePickDetails.Select(s => s.LOT).Distinct().ToList();
        }

        /// <summary>
        /// Reading this loads and caches NeedReplacePickDetails until the next Reset.
        /// </summary>
        public override bool GetReplaceMark()
        {
            return NeedReplacePickDetails != null && NeedReplacePickDetails.Any();
        }

        /// <summary>
        /// Moves each line on replaced stock onto supplies from PickReplaceDatas: a supply covering
        /// the rest of the line repoints it, a smaller one splits a new line off with the supply's
        /// quantity. E.g. a line of 10 with matching supplies 4 and 8 yields a new line of 4, then
        /// the line keeps 6 on the second supply, which is left with 2.
        /// </summary>
        private void Replace()
        {
            // 过滤供替换的批次获取到的数据
            var equBeReplacePickDatas = PickReplaceDatas.Where(w => w.QTY > 0).ToList();

            // Total supply; a line whose allocation equals it is moved first so it can be taken
            // whole, which reorders the cached list itself.
            decimal suppPickReplaceQty = equBeReplacePickDatas.Sum(s => s.QTY);

            // 优先匹配整条换拣货数据
            var firstnewdata = NeedReplacePickDetails.FirstOrDefault(f => f.ALLOCATED_QTY == suppPickReplaceQty);
            if (firstnewdata != null)
            {
                NeedReplacePickDetails.Remove(firstnewdata);
                NeedReplacePickDetails.Insert(0, firstnewdata);
            }

            foreach (var needReplacePickDetail in NeedReplacePickDetails)
            {
                IsPickSplit(needReplacePickDetail);  // 当前记录已做运作则拆分
                decimal? qty = needReplacePickDetail.ALLOCATED_QTY;

                // Supplies apply to a line only through GUIDs of BeReplacePickDatas rows with the
                // line's LOT, LOC, LPN and CASE, collected before the line is changed.
                var guids = BeReplacePickDatas.Where(w => w.LOT == needReplacePickDetail.LOT && w.LOC == needReplacePickDetail.LOC &&
                    w.LPN_ID == needReplacePickDetail.LPN_ID && w.CASE_ID == needReplacePickDetail.CASE_ID).Select(s => s.GUID).ToList();
                foreach (var beReplacePickData in equBeReplacePickDatas.Where(w => guids.Contains(w.GUID)))
                {
                    if (beReplacePickData.QTY >= needReplacePickDetail.ALLOCATED_QTY)
                    {
                        beReplacePickData.QTY = CommonMethod.GetDecReduce(beReplacePickData.QTY, needReplacePickDetail.ALLOCATED_QTY);
                        needReplacePickDetail.LPN_ID = beReplacePickData.LPN_ID;
                        needReplacePickDetail.LOT = beReplacePickData.LOT;
                        needReplacePickDetail.KEY_LOT = beReplacePickData.KEY_LOT;
                        needReplacePickDetail.CASE_ID = beReplacePickData.CASE_ID;
                        needReplacePickDetail.TO_LPN_ID = beReplacePickData.LPN_ID;
                        needReplacePickDetail.TO_CASE_ID = beReplacePickData.CASE_ID;

                        // qty and the allocation fall together in both branches, so here qty
                        // reaches 0 and the loop stops.
                        qty = CommonMethod.GetDecReduce(qty, needReplacePickDetail.ALLOCATED_QTY);
                    }
                    else
                    {
                        var pickDetail = WmsAutoMapper.Mapper.Map<assembly_pick_detail, assembly_pick_detail>(needReplacePickDetail);
                        pickDetail.LPN_ID = beReplacePickData.LPN_ID;
                        pickDetail.LOT = beReplacePickData.LOT;
                        pickDetail.KEY_LOT = beReplacePickData.KEY_LOT;
                        pickDetail.CASE_ID = beReplacePickData.CASE_ID;
                        pickDetail.TO_LPN_ID = beReplacePickData.LPN_ID;
                        pickDetail.TO_CASE_ID = beReplacePickData.CASE_ID;
                        pickDetail.ALLOCATED_QTY = beReplacePickData.QTY;
                        // The split line gets a new ID and is saved by insert; it is not added to
                        // _orgPickIds.
                        pickDetail.ASSEMBLY_PICK_ID = _nextNumGenService.GenNextNumStr("ASSEMBLY_PICK_DETAIL", _whModel);
                        
                        needReplacePickDetail.ALLOCATED_QTY = CommonMethod.GetDecReduce(needReplacePickDetail.ALLOCATED_QTY, beReplacePickData.QTY);
                        qty = CommonMethod.GetDecReduce(qty, beReplacePickData.QTY);
                        
                        beReplacePickData.QTY = 0;
                        _newPickDetails.Add(pickDetail);
                    }

                    if(qty==0)
                    {
                        break;
                    }
                }

                // Each visited line is queued for update even when no supply matched it, and the
                // pass ends once all supply is used.
                _nowPickDetails.Add(needReplacePickDetail);
                _orgPickIds.Add(needReplacePickDetail.ASSEMBLY_PICK_ID);
                if(equBeReplacePickDatas.Sum(s=>s.QTY)==0)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// A line with picked, assembled or handed-over quantity keeps that history on a copy with
        /// a new ID, zero allocation and Picked status. The original keeps its allocation and its
        /// progress quantities are cleared.
        /// </summary>
        private void IsPickSplit(assembly_pick_detail pick)
        {
            if (pick.PICKED_QTY > 0 || pick.ASSEMBLED_QTY > 0 || pick.HAVDOVER_QTY > 0)
            {
                var signDertail = WmsAutoMapper.Mapper.Map<assembly_pick_detail, assembly_pick_detail>(pick);
                signDertail.ALLOCATED_QTY = 0;
                signDertail.ASSEMBLY_PICK_ID = _nextNumGenService.GenNextNumStr("ASSEMBLY_PICK_DETAIL", _whModel);

                // Clearing progress on the original makes later calls on the same line do nothing,
                // so a line splits only once in a pass.
                pick.PICKED_QTY = 0;
                pick.ASSEMBLED_QTY = 0;
                pick.HAVDOVER_QTY = 0;
                signDertail.ASSEMBLY_STATUS = DTO.Enum.AssemblyOrderStatus.Picked.ToString();
                _newPickDetails.Add(signDertail);
            }
        }
    }
}
