/*
 * Reworks value-added-service pick details when a pallet is picked out or stock is replaced.
 * ExecutePickReplace clears cached lists, checks the requested quantity against allocated details,
 * moves allocation onto the picked pallet, then saves and commits. ExecuteInvReplace does the same
 * for stock replacement, moving details whose stock was taken by a pallet pick onto replacement
 * rows. Details load lazily through the business query. Touched rows are tracked by GUID in
 * _orgPickIds and created rows in _newPickDetails, and SavePickDetails writes both. PoPickChange
 * runs before a detail is reassigned, so any processed quantity is split off onto its own row
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.VAS.DriveInLocMethod.Interface;

namespace SCM.WMS7.Service.VAS.DriveInLocMethod.Class
{
    /// <summary>
    /// 增值订单的领出处理
    /// </summary>
    public class VasOrder : DriveInlocStruct
    {
        /// <summary>
        /// Cache behind NeedReplacePickDetails; null means the next read queries the repository
        /// again.
        /// </summary>
        private List<vas_pick_detail> _needReplacePickDetails;
        /// <summary>
        /// Rows created during one run: split-off processed parts, split replacements and new
        /// pallet details. Reset makes it empty and SavePickDetails batch-inserts it.
        /// </summary>
        private List<vas_pick_detail> _newPickDetails;
        /// <summary>
        /// Cache behind nowPickDetails. ExecuteInvReplace sets it to an empty list, so during a
        /// replacement it only collects the rows Replace changed.
        /// </summary>
        private List<vas_pick_detail> _nowPickDetails;

        /// <summary>
        /// 当前单据 (业务条件) 已分配未拣的拣货明细; Reset clears it and the next read loads it again.
        /// </summary>
        private List<vas_pick_detail> nowPickDetails => _nowPickDetails ??= global::Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableExtensions.Where(_repo.GetQueryableByQuery<vas_pick_detail>(p => p.ALLOCATED_QTY > 0), _businessQuery).ToList();

        /// <summary>
        /// 需要进位的拣货明细: 当前单据已分配的明细中, 库存 (批次、库位、托盘、箱) 被托盘拣货占用 (BeReplacePickDatas) 的明细
        /// </summary>
        private List<vas_pick_detail> NeedReplacePickDetails => _needReplacePickDetails ??= global::Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableExtensions.Where(_repo.GetQueryableByQuery<vas_pick_detail>(p => p.ALLOCATED_QTY > 0), _businessQuery).ToList()
            .Where(p => BeReplacePickDatas.Any(b => b.LOT == p.LOT && b.LOC == p.LOC && b.LPN_ID == p.LPN_ID && b.CASE_ID == p.CASE_ID)).ToList();
        /// <summary>
        /// Lot attribute fields copied by every Extend call, so a reassigned detail carries the new
        /// stock's attributes as well as LOT, KEY_LOT and CASE_ID.
        /// </summary>
        private List<string> lotAttrFileds = new List<string>() {
            "LOT_ATTR01" ,
            "LOT_ATTR02" ,
            "LOT_ATTR03" ,
            "LOT_ATTR04" ,
            "LOT_ATTR05" ,
            "LOT_ATTR06" ,
            "LOT_ATTR07" ,
            "LOT_ATTR08" ,
            "LOT_ATTR09" ,
            "LOT_ATTR10" ,
            "LOT_ATTR11" ,
            "LOT_ATTR12" ,
            "LOT_ATTR13" ,
            "LOT_ATTR14" ,
            "LOT_ATTR15" ,
            "EXTERNAL_LOT" ,
            "PRODUCE_DATE" ,
            "EXPIRE_DATE" ,
            "SKU_PROPERTY" ,
            "VENDOR_ID"        };

        /// <summary>
        /// 构造函数
        /// </summary>
        public VasOrder(IWmsWorkContext unity) : base(unity)
        {
        }

        /// <summary>
        ///     领出波次处理
        /// </summary>
        protected override void ExecutePickReplace()
        {
            // Drops cached details so the check and pick work on fresh repository data, not on
            // rows left from an earlier call on this instance.
            Reset();

            // Must run before Pick, which assumes at least one allocated detail and enough
            // allocated quantity to cover _pickQty.
            CheckPick();

            Pick();

            SavePickDetails();

            // Reached only when the earlier steps throw nothing; a BusinessException from the
            // check or pick skips the commit.
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 进行领出校验
        /// </summary>
        private void CheckPick()
        {
            // Nothing allocated for the business query means there is nothing to pick from.
            if (nowPickDetails == null || !nowPickDetails.Any())
            {
                throw new BusinessException(C.R("CustomsDeclaration_000223"));
            }

            // Total allocated must cover the request: picking 12 against details allocated 5 and 4
            // (sum 9) throws.
            if (_pickQty > nowPickDetails.Sum(s => s.ALLOCATED_QTY))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000017"));
            }
        }

        /// <summary>
        ///     库存替换处理
        /// </summary>
        protected override void ExecuteInvReplace()
        {
            // Starts from fresh caches, as the pick path does.
            Reset();

            // Replacement is only applied once IsReplaceComplete reports true; otherwise nothing
            // is saved or committed.
            if (!IsReplaceComplete)
            {
                return;
            }

            // Returns without committing when no allocated detail sits on stock taken by the
            // pallet pick.
            if (NeedReplacePickDetails == null || !NeedReplacePickDetails.Any())
            {
                return;
            }
            // Replace adds each detail it touches here, so starting empty makes SavePickDetails
            // update only those rows.
            _nowPickDetails = new List<vas_pick_detail>();
            Replace();

            SavePickDetails();

            _unitofWork.Commit(true);
        }

        /// <summary>
        ///     还原业务使用的相关参数
        /// </summary>
        private void Reset()
        {
            // Caches become null so the next read reloads them. The new-row list is emptied rather
            // than nulled, because later code adds to it without a null check.
            _needReplacePickDetails = null;
            _nowPickDetails = null;
            _newPickDetails = new List<vas_pick_detail>();
        }

        /// <summary>
        ///     保存领出替换明细
        /// </summary>
        private void SavePickDetails()
        {
            //在领出列表查找是否有要操作的数据
            if (_nowPickDetails != null && _nowPickDetails.Any(w => _orgPickIds.Contains(w.VAS_PICK_GUID)))
            {
                // Only loaded rows whose GUID was recorded in _orgPickIds are refreshed and
                // updated. Rows created this run are not in this list and are inserted below
                // instead.
                _nowPickDetails.Where(w => _orgPickIds.Contains(w.VAS_PICK_GUID)).ToList().ForEach(f =>
                {
                    f.AutoFillModelData(_unity, true, true, null);
                    _repo.Update(f);
                });
            }

            if (_newPickDetails != null && _newPickDetails.Any())
            {
                 // Inserts every created row in one batch, including copies made by PoPickChange.
                 _repo.BatchInsert(_newPickDetails.ToArray());
            }
        }

        /// <summary>
        /// 进行领出处理
        /// </summary>
        private void Pick()
        {
            // Details already allocated on the picked pallet are consumed first. Each is marked
            // handled and its quantity is taken off _pickQty, floored at 0. Example: a pick of 10
            // over pallet details 4 and 3 leaves 3; a pick of 5 leaves 0.
            var lotIds = nowPickDetails.Where(w => w.LPN_ID == _pickLpnId).ToList();
            if (lotIds != null && lotIds.Any())
            {
                foreach (var lot in lotIds)
                {
                    _pickQty = _pickQty >= lot.ALLOCATED_QTY
                        ? CommonMethod.GetDecReduce(_pickQty, lot.ALLOCATED_QTY)
                        : 0;
                    
                    _orgPickIds.Add(lot.VAS_PICK_GUID);
                }
            }

            // Any remainder must be taken from details allocated elsewhere and moved onto stock on
            // the picked pallet.
            if (_pickQty > 0)
            {
                //捡选出库单数量大于0，在查询是否有余量需要填充
                var equInvDatas = InvDatas.Where(w => w.LPN_ID == _pickLpnId).ToList();
                // A remainder with no inventory rows on the pallet cannot be placed.
                if (equInvDatas == null || !equInvDatas.Any())
                {
                    throw new BusinessException($"{C.R("LPN_ID")}:{_pickLpnId},{C.R("CustomsDeclaration_000331")}");
                }

                /*取出库存的批，根据批去执行计划中找有没有相同的批*/
                var invKeys = equInvDatas.Select(s => IsMustMatchLotField
                    ? CommonMethod.GenerateUniqueKey(s, _lotMustMatchFields.ToArray())
                    : null).Distinct().RemoveNull().ToList();

                /*拷贝一份pick中未选出的明细*/
                var nowCanPickDetails = nowPickDetails.Where(w => !_orgPickIds.Contains(w.VAS_PICK_GUID)).ToList();

                /*过滤批相同的来进行匹配*/
                var lotMatchedDetails = nowCanPickDetails.Where(a => IsMustMatchLotField ? invKeys.Contains(
                    CommonMethod.GenerateUniqueKey(a, _lotMustMatchFields.ToArray())) : true).ToList();

                // Candidates are reordered. When lot fields must match, the keys over
                // _lotMustMatchFields are built from the pallet's inventory, and details with a
                // matching key are used; with matching off, every unhandled detail counts. A
                // matching detail whose allocated quantity equals the remainder goes alone to the
                // front. Otherwise all matching details go to the front in their original order.
                if (lotMatchedDetails.Any())
                {
                    if (lotMatchedDetails.Any(a => a.ALLOCATED_QTY == _pickQty))
                    {
                        var exsit = lotMatchedDetails.First(f => f.ALLOCATED_QTY == _pickQty);
                        nowCanPickDetails.Remove(exsit);
                        nowCanPickDetails.Insert(0, exsit);
                    }
                    else
                    {
                        lotMatchedDetails.ForEach(f =>
                        {
                            nowCanPickDetails.Remove(f);
                        });
                        nowCanPickDetails.InsertRange(0, lotMatchedDetails);
                    }
                }
                else
                {
                    // With no lot match, a detail equal to the remainder is still tried first, so
                    // one detail can cover the pick without a split.
                    if (nowCanPickDetails.Any(a => a.ALLOCATED_QTY == _pickQty))
                    {
                        var exactMatch = nowCanPickDetails.First(f => f.ALLOCATED_QTY == _pickQty);
                        nowCanPickDetails.Remove(exactMatch);
                        nowCanPickDetails.Insert(0, exactMatch);
                    }
                }

                foreach (var vpd in nowCanPickDetails)
                {
                    // Stops once the requested quantity is fully placed. Details not reached keep
                    // their allocation.
                    if (_pickQty == 0) return;

                    // Snapshot of the detail before any change, passed to AddPickMethodList
                    // together with the moved quantities.
                    var orgItem = WmsAutoMapper.Mapper.Map<vas_pick_detail, vas_pick_detail>(vpd);

                    // Set when a whole detail must move but the pallet has no available stock.
                    // SetNewVasPickDetailByAllocate then edits this detail itself instead of a
                    // copy.
                    var isCovered = false;
                    decimal sQty = 0;
                    // Quantity of this detail still to be placed on the pallet; a null allocation
                    // counts as 0.
                    sQty = vpd.ALLOCATED_QTY ?? 0;
                    // Marks the loaded detail so SavePickDetails updates it even if it ends up
                    // unchanged.
                    _orgPickIds.Add(vpd.VAS_PICK_GUID);
                    /*取可用量大于0的库存*/
                    var availableInvDatas = equInvDatas
                        .Where(w => w.AVAILABLE_QTY > 0)
                        .OrderBy(o => o.AVAILABLE_QTY).ThenBy(o => o.LOT).ToList();

                    // The whole detail fits into the remainder, so the detail itself is moved onto
                    // the pallet.
                    if (_pickQty >= vpd.ALLOCATED_QTY)
                    {
                        _pickQty = CommonMethod.GetDecReduce(_pickQty, vpd.ALLOCATED_QTY);

                        if (availableInvDatas.Any())
                        {
                            // Smallest available row first, ordered by AVAILABLE_QTY and then LOT.
                            var invData = availableInvDatas.First();

                            // Processed quantity must be split off before lot, case and pallet are
                            // overwritten.
                            PoPickChange(vpd);

                            vpd.LOT = invData.LOT;
                            vpd.KEY_LOT = invData.KEY_LOT;
                            vpd.CASE_ID = invData.CASE_ID;
                            vpd.TO_CASE_ID = invData.CASE_ID;

                            vpd.Extend(invData, null, true, null, lotAttrFileds.ToArray());

                            // The allocation is rebuilt from the stock actually taken. Example:
                            // detail 8 on a row with 5 available gives the detail 5, leaves sQty 3
                            // and sets the row to 0.
                            vpd.ALLOCATED_QTY = 0;

                            if (invData.AVAILABLE_QTY > 0)
                            {
                                // Takes the smaller of the detail's quantity and the row's
                                // availability, reducing both sides by the same amount.
                                if (sQty >= invData.AVAILABLE_QTY)
                                {
                                    AddPickMethodList(orgItem,
                                        invData.AVAILABLE_QTY.GetValueOrDefault(), 1);

                                    vpd.ALLOCATED_QTY =
                                        vpd.ALLOCATED_QTY + invData.AVAILABLE_QTY;

                                    sQty = CommonMethod.GetDecReduce(sQty,
                                    invData.AVAILABLE_QTY);

                                    invData.AVAILABLE_QTY = 0;
                                }
                                else
                                {
                                    AddPickMethodList(orgItem,
                                    sQty, 1);

                                    vpd.ALLOCATED_QTY =
                                        vpd.ALLOCATED_QTY + sQty;

                                    invData.AVAILABLE_QTY = CommonMethod.GetDecReduce(invData.AVAILABLE_QTY,
                                    sQty);
                                    
                                    sQty = 0;
                                }
                            }
                            // Moves the detail onto the picked pallet whatever quantity it ended
                            // with.
                            vpd.LPN_ID = _pickLpnId;
                            vpd.TO_LPN_ID = _pickLpnId;

                            // Records the detail's final quantity under kind 2 after the move.
                            AddPickMethodList(vpd, vpd.ALLOCATED_QTY.GetValueOrDefault(), 2);

                            // Drops the used row from this local list, so the loop below only
                            // spreads leftover sQty over the other available rows.
                            availableInvDatas = availableInvDatas.Skip(1).ToList();
                        }
                            else
                        {
                            // No available row on the pallet; the whole sQty goes to allocated
                            // stock below, reusing this detail.
                            isCovered = true;
                        }
                    }
                    else
                    {
                        // The detail exceeds the remainder. It keeps ALLOCATED_QTY minus _pickQty
                        // at its old place, and the remainder becomes sQty to be created on the
                        // pallet. Example: detail 8 with remainder 3 keeps 5, sQty is 3 and
                        // _pickQty becomes 0.
                        vpd.ALLOCATED_QTY = CommonMethod.GetDecReduce(vpd.ALLOCATED_QTY,
                            _pickQty);

                        sQty = _pickQty;
                        _pickQty = 0;
                    }

                    // Leftover quantity is placed on available stock first, then on stock that is
                    // allocated on the pallet.
                    if (sQty != 0)
                    {
                        if (sQty > 0 && availableInvDatas.Any())
                        {
                            foreach (var item in availableInvDatas)
                            {
                                // Each call creates a new detail for one row and returns what is
                                // still unplaced.
                                sQty = SetNewVasPickDetailByAvailable(orgItem, vpd, sQty, item);

                                if (sQty == 0) break;
                            }
                        }
                        if (sQty > 0)
                        {

                            // Allocated pallet stock, ordered by lot; a row whose allocation
                            // equals sQty is moved to the front.
                            var invs = equInvDatas.Where(w => w.ALLOCATED_QTY > 0).OrderBy(o => o.LOT).ToList();

                            // The leftover cannot exceed what is allocated on the pallet.
                            if (sQty > invs.Sum(s => s.ALLOCATED_QTY))
                            {
                                throw new BusinessException(C.R("CustomsDeclaration_000017"));
                            }

                            var ati = invs.FirstOrDefault(f => f.ALLOCATED_QTY == sQty);

                            if (ati != null)
                            {
                                invs.Remove(ati);
                                invs.Insert(0, ati);
                            }

                            foreach (var itemer in invs)
                            {
                                // A new detail already created this run for the same lot, key lot
                                // and case on the pallet is increased instead of adding another
                                // row.
                                var invs3 = QuerynewPickDetail(itemer);

                                // Not used when isCovered, because the covered detail itself must
                                // be moved onto the first row.
                                if (invs3 != null && !isCovered)
                                {
                                    // Takes the whole row when sQty is larger. Example: sQty 6
                                    // with a row allocated 4 adds 4, leaves 2 and sets the row to
                                    // 0.
                                    if (sQty > itemer.ALLOCATED_QTY)
                                    {
                                        AddPickMethodList(orgItem,
                                        itemer.ALLOCATED_QTY, 3, invs3);

                                        invs3.ALLOCATED_QTY = CommonMethod.GetDecPlus(invs3.ALLOCATED_QTY, itemer.ALLOCATED_QTY);

                                        sQty = CommonMethod.GetDecReduce(sQty, itemer.ALLOCATED_QTY);

                                        itemer.ALLOCATED_QTY = 0;
                                    }
                                    else
                                    {
                                        AddPickMethodList(orgItem,
                                        sQty, 3, invs3);

                                        invs3.ALLOCATED_QTY = CommonMethod.GetDecPlus(invs3.ALLOCATED_QTY, sQty);

                                        itemer.ALLOCATED_QTY = CommonMethod.GetDecReduce(itemer.ALLOCATED_QTY, sQty);

                                        sQty = 0;
                                    }
                                }
                                else
                                {
                                    // Otherwise a detail is created for the row, or the covered
                                    // detail itself is moved. isCovered is cleared so only the
                                    // first row reuses the original detail.
                                    sQty = SetNewVasPickDetailByAllocate(orgItem, vpd, sQty, itemer, isCovered);
                                    isCovered = false;
                                }

                                if (sQty == 0) break;
                            }
                        }
                        // Leaves the loop once the whole request has been placed.
                        if (_pickQty == 0) return;
                    }
                }
            }
        }

        /// <summary>
        /// 根据可拣量设置领出单
        /// </summary>
        private decimal SetNewVasPickDetailByAvailable(vas_pick_detail orgItem, vas_pick_detail item, decimal sQty,
            vinventory invItem)
        {
            // Splits off processed quantity from the source detail before a copy is taken from it.
            PoPickChange(item);

            // The new row copies the source detail and then gets the inventory row's lot, case and
            // pallet.
            var newItem = WmsAutoMapper.Mapper.Map<vas_pick_detail, vas_pick_detail>(item);

            newItem.LOT = invItem.LOT;
            newItem.KEY_LOT = invItem.KEY_LOT;
            newItem.CASE_ID = invItem.CASE_ID;
            newItem.TO_CASE_ID = invItem.CASE_ID;

            // Takes the smaller of sQty and the row's availability. Example: sQty 7 with 4
            // available gives a new row of 4, returns 3 and sets availability to 0.
            if (sQty > invItem.AVAILABLE_QTY)
            {
                newItem.ALLOCATED_QTY = invItem.AVAILABLE_QTY;
                sQty = CommonMethod.GetDecReduce(sQty, invItem.AVAILABLE_QTY);

                invItem.AVAILABLE_QTY = 0;
            }
            else
            {
                newItem.ALLOCATED_QTY = sQty;
                invItem.AVAILABLE_QTY = CommonMethod.GetDecReduce(invItem.AVAILABLE_QTY, sQty);
                sQty = 0;
            }

            newItem.LPN_ID = _pickLpnId;
            newItem.TO_LPN_ID = _pickLpnId;
            newItem.Extend(invItem, null, true, null, lotAttrFileds.ToArray());
            // A fresh GUID makes this an insert. Adding it to _orgPickIds also makes it an update
            // target only if the same GUID shows up in _nowPickDetails.
            newItem.VAS_PICK_GUID = Guid.NewGuid().ToString("N");

            // The original snapshot is recorded with kind 1 and the new row with kind 2, both for
            // the same quantity.
            AddPickMethodList(orgItem, newItem.ALLOCATED_QTY.GetValueOrDefault(), 1);
            AddPickMethodList(newItem, newItem.ALLOCATED_QTY.GetValueOrDefault(), 2);

            _newPickDetails.Add(newItem);
            _orgPickIds.Add(newItem.VAS_PICK_GUID);

            // Remainder the caller must still place; 0 ends its loop.
            return sQty;
        }

        /// <summary>
        /// 根据已分配设置领出单
        /// </summary>
        private decimal SetNewVasPickDetailByAllocate(vas_pick_detail orgItem, vas_pick_detail item, decimal sQty,
            vinventory invItem, bool isCovered)
        {
            // Splits off processed quantity before lot and case are overwritten.
            PoPickChange(item);

            // With isCovered the source detail itself is reassigned. Its GUID is already in
            // _orgPickIds, so it is saved as an update rather than inserted.
            var newItem = item;

            if (!isCovered)
            {
                newItem = WmsAutoMapper.Mapper.Map<vas_pick_detail, vas_pick_detail>(item);
            }

            newItem.LOT = invItem.LOT;
            newItem.KEY_LOT = invItem.KEY_LOT;
            newItem.CASE_ID = invItem.CASE_ID;
            newItem.TO_CASE_ID = invItem.CASE_ID;

            // Takes the smaller of sQty and the row's allocated quantity, reducing the row by what
            // is moved.
            if (sQty > invItem.ALLOCATED_QTY)
            {
                newItem.ALLOCATED_QTY = invItem.ALLOCATED_QTY;
                sQty = CommonMethod.GetDecReduce(sQty, invItem.ALLOCATED_QTY);

                invItem.ALLOCATED_QTY = 0;
            }
            else
            {
                newItem.ALLOCATED_QTY = sQty;
                invItem.ALLOCATED_QTY = CommonMethod.GetDecReduce(invItem.ALLOCATED_QTY, sQty);

                sQty = 0;
            }

            newItem.LPN_ID = _pickLpnId;
            newItem.TO_LPN_ID = _pickLpnId;

            // Records the move before Extend, passing the new or reused detail as the target.
            AddPickMethodList(orgItem, newItem.ALLOCATED_QTY.GetValueOrDefault(), 3, newItem);

            newItem.Extend(invItem, null, true, null, lotAttrFileds.ToArray());

            // Only a real copy gets a new GUID and is queued for insert.
            if (!isCovered)
            {
                newItem.VAS_PICK_GUID = Guid.NewGuid().ToString("N");
                _newPickDetails.Add(newItem);
                _orgPickIds.Add(newItem.VAS_PICK_GUID);
            }

            return sQty;
        }

        /// <summary>
        /// 查询可用量
        /// </summary>
        /// <param name="equInvDatas"></param>
        /// <returns></returns>
        private vas_pick_detail QuerynewPickDetail(vinventory equInvDatas)
        {
            // Returns the first created row on the picked pallet with the same LOT, KEY_LOT and
            // CASE_ID as the inventory row, or null when there is none or nothing was created yet.
            vas_pick_detail newpick = null;
            if (_newPickDetails != null && _newPickDetails.Count > 0)
            {
                newpick = _newPickDetails.Where(q => q.LOT == equInvDatas.LOT &&
                                                     q.KEY_LOT == equInvDatas.KEY_LOT && q.LPN_ID == _pickLpnId && q.CASE_ID == equInvDatas.CASE_ID)
                    .FirstOrDefault();

                return newpick;
            }

            return newpick;
        }


        /// <summary>
        ///     关键字段key
        /// </summary>
        private string KeyField => "VAS_ORDER_ID";

        /// <summary>
        ///     获取波次配货数据
        /// </summary>
        /// <returns></returns>
        public override List<OrderPickData> GetOrderPickQtys()
        {
            // One entry per detail needing replacement; several details of one order give several
            // entries, not a summed total.
            return NeedReplacePickDetails.Select(s =>
                new OrderPickData()
                {
                    Id = s.VAS_ORDER_ID,
                    Qty = s.ALLOCATED_QTY.GetValueOrDefault()
                }).ToList();
        }

        /// <summary>
        ///     获取批次信息
        /// </summary>
        /// <returns></returns>
        public override List<string> GetLotNos()
        {
            // Distinct lots of the details needing replacement.
            return NeedReplacePickDetails.Select(s => s.LOT).Distinct().ToList();
        }

        /// <summary>
        /// True when at least one allocated detail sits on stock taken by the pallet pick; the
        /// first call also fills the cache.
        /// </summary>
        public override bool GetReplaceMark()
        {
            return NeedReplacePickDetails != null && NeedReplacePickDetails.Any();
        }

        /// <summary>
        ///     替换需要的数量
        /// </summary>
        private void Replace()
        {
            // Only replacement rows with quantity left are used, and their QTY is consumed in
            // place as details are served.
            var suppPickReplaceDatas = PickReplaceDatas.Where(w => w.QTY > 0).ToList();

            var suppPickReplaceQty = suppPickReplaceDatas.Sum(s => s.QTY);

            /*优先判断相等，用于处理该行正好是相等*/
            var pick =
                NeedReplacePickDetails.FirstOrDefault(f => f.ALLOCATED_QTY == suppPickReplaceQty);

            // A detail whose allocation equals the total replacement quantity is moved to the
            // front of the cached list, so one row can be fully moved.
            if (pick != null)
            {
                NeedReplacePickDetails.Remove(pick);
                NeedReplacePickDetails.Insert(0, pick);
            }

            foreach (var needReplacePickDetail in NeedReplacePickDetails)
            {
                // Splits off any processed quantity before the detail is moved.
                PoPickChange(needReplacePickDetail);

                // Quantity of this detail still to be replaced; the inner loop stops when it
                // reaches 0.
                var qty = needReplacePickDetail.ALLOCATED_QTY;

                // GUIDs of the taken-stock rows at this detail's lot, location, pallet and case.
                // Only replacement rows with one of those GUIDs may serve this detail.
                var guids = BeReplacePickDatas.Where(w =>
                    w.LOT == needReplacePickDetail.LOT && w.LOC == needReplacePickDetail.LOC &&
                    w.LPN_ID == needReplacePickDetail.LPN_ID && w.CASE_ID == needReplacePickDetail.CASE_ID).Select(s=>s.GUID).ToList();

                foreach (var replaceData in suppPickReplaceDatas.Where(w => guids.Contains(w.GUID)))
                {
                    // The replacement covers the whole detail, so the detail is moved onto it.
                    // Example: replacement 10 and detail 6 leave 4 on the replacement and set qty
                    // to 0.
                    if (replaceData.QTY >= needReplacePickDetail.ALLOCATED_QTY)
                    {
                        replaceData.QTY = CommonMethod.GetDecReduce(replaceData.QTY,
                            needReplacePickDetail.ALLOCATED_QTY);

                        needReplacePickDetail.LPN_ID = replaceData.LPN_ID;
                        needReplacePickDetail.LOT = replaceData.LOT;
                        needReplacePickDetail.KEY_LOT = replaceData.KEY_LOT;
                        needReplacePickDetail.CASE_ID = replaceData.CASE_ID;
                        needReplacePickDetail.TO_LPN_ID = replaceData.LPN_ID;
                        needReplacePickDetail.TO_CASE_ID = replaceData.CASE_ID;

                        needReplacePickDetail.Extend(replaceData, null, true, null, lotAttrFileds.ToArray());

                        qty = CommonMethod.GetDecReduce(qty, needReplacePickDetail.ALLOCATED_QTY);
                    }
                    else
                    {
                        // The replacement is smaller, so a new row takes all of it and the detail
                        // keeps the rest. Example: detail 6 with replacement 4 gives a new row of
                        // 4, the detail keeps 2 and the loop looks for another replacement.
                        var pickDetailItem =
                            WmsAutoMapper.Mapper.Map<vas_pick_detail, vas_pick_detail>(needReplacePickDetail);

                        pickDetailItem.LPN_ID = replaceData.LPN_ID;
                        pickDetailItem.LOT = replaceData.LOT;
                        pickDetailItem.KEY_LOT = replaceData.KEY_LOT;
                        pickDetailItem.CASE_ID = replaceData.CASE_ID;
                        pickDetailItem.TO_LPN_ID = replaceData.LPN_ID;
                        pickDetailItem.TO_CASE_ID = replaceData.CASE_ID;
                        pickDetailItem.ALLOCATED_QTY = replaceData.QTY;

                        pickDetailItem.VAS_PICK_GUID = Guid.NewGuid().ToString("N");
                        pickDetailItem.Extend(replaceData, null, true, null, lotAttrFileds.ToArray());

                        needReplacePickDetail.ALLOCATED_QTY =
                            CommonMethod.GetDecReduce(needReplacePickDetail.ALLOCATED_QTY,
                                replaceData.QTY);

                        qty = CommonMethod.GetDecReduce(qty, replaceData.QTY);

                        replaceData.QTY = 0;

                        _newPickDetails.Add(pickDetailItem);
                    }

                    if (qty == 0) break;
                }

                // Queued for update even when no replacement matched, because _orgPickIds now
                // holds its GUID.
                _nowPickDetails.Add(needReplacePickDetail);
                _orgPickIds.Add(needReplacePickDetail.VAS_PICK_GUID);

                // Stops once every replacement quantity has been used; later details keep their
                // current stock.
                if (suppPickReplaceDatas.Sum(s => s.QTY) == 0) return;
            }
        }

        /// <summary>
        /// 判断明细是否为被拆分数据
        /// </summary>
        /// <param name="pick"></param>
        private void PoPickChange(vas_pick_detail pick)
        {
            // A line that has any picked, VAS-processed or handed-over quantity keeps that
            // processed part on a new copy with allocated quantity 0 and status Picked. The
            // original line stays as the open part that is reworked, and its processed quantities
            // are cleared here.
            if (pick.PICKED_QTY > 0 || pick.VASED_QTY > 0 || pick.HAVDOVER_QTY > 0)
            {
                // The copy is taken before the clear below, so it keeps the processed quantities.
                var pclc = WmsAutoMapper.Mapper.Map<vas_pick_detail, vas_pick_detail>(pick);
                pclc.ALLOCATED_QTY = 0;
                pclc.VAS_PICK_GUID = Guid.NewGuid().ToString("N");
                pick.PICKED_QTY = 0;
                pick.VASED_QTY = 0;
                pick.HAVDOVER_QTY = 0;

                pclc.VAS_STATUS_SC = VasStatus.Picked;

                // Inserted on save as its own row; its GUID is not added to _orgPickIds.
                _newPickDetails.Add(pclc);
            }
        }
    }
}
