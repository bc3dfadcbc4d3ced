/*
 * Moves outbound pick details to other stock: shipping_pick_detail rows that still hold allocated
 * quantity under the current business query. It runs in two flows that the base class drives.
 * ExecutePickReplace moves a requested quantity onto the pick pallet (_pickLpnId): details already
 * on that pallet count first, then other details are repointed or split onto the pallet's
 * available or allocated inventory. ExecuteInvReplace moves details whose stock is claimed by
 * pallet picks onto the stock listed in PickReplaceDatas. Both flows start with Reset, collect
 * changed rows in _nowPickDetails and new rows in _newPickDetails, record touched ids in
 * _orgPickIds, then save and commit.
 */
using System;
using System.Collections.Generic;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using Quantum;
using Quantum.Framework;
using SCM.WMS7.Service.VAS.DriveInLocMethod.Interface;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.Service.Common;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.Identity;


namespace SCM.WMS7.Service.VAS.DriveInLocMethod.Class
{
    /// <summary>
    /// 出库入位策略类
    /// </summary>
    public class Shipping : DriveInlocStruct
    {
        #region  Private variable

        /// <summary>
        /// Cache behind NeedReplacePickDetails; null means not loaded yet, so Reset sets it to null
        /// instead of clearing it. The property returns this same list, so when Replace reorders
        /// it, the new order holds for the whole run.
        /// </summary>
        private List<shipping_pick_detail> _needReplacePickDetails;
        /// <summary>
        /// Rows to insert on save: clones made by splits and by moving quantity to other stock.
        /// Reset gives it a new empty list before each run, so rows from an earlier run are not
        /// inserted twice.
        /// </summary>
        private List<shipping_pick_detail> _newPickDetails;
        /// <summary>
        /// Existing rows that may be written back; SavePickDetails updates only those whose PICK_ID
        /// is in _orgPickIds.
        /// </summary>
        private List<shipping_pick_detail> _nowPickDetails;

        /// <summary>
        /// 当前单据 (业务条件) 已分配未拣的拣货明细; Reset clears it and the next read loads it again.
        /// </summary>
        private List<shipping_pick_detail> nowPickDetails => _nowPickDetails ??= global::Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableExtensions.Where(_repo.GetQueryableByQuery<shipping_pick_detail>(p => p.ALLOCATED_QTY > 0), _businessQuery).ToList();

        /// <summary>
        /// 需要进位的拣货明细: 当前单据已分配的明细中, 库存 (批次、库位、托盘、箱) 被托盘拣货占用 (BeReplacePickDatas) 的明细
        /// </summary>
        private List<shipping_pick_detail> NeedReplacePickDetails => _needReplacePickDetails ??= global::Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableExtensions.Where(_repo.GetQueryableByQuery<shipping_pick_detail>(p => p.ALLOCATED_QTY > 0), _businessQuery).ToList()
            .Where(p => BeReplacePickDatas.Any(b => b.LOT == p.LOT && b.LOC == p.LOC && b.LPN_ID == p.LPN_ID && b.CASE_ID == p.CASE_ID)).ToList();
        #endregion

        #region Init
        public Shipping(IWmsWorkContext unity) : base(unity)
        {

        }
        #endregion
        #region Method

        #region ExecutePickReplace 执行pick档进位
        /// <summary>
        /// 执行pick档进位
        /// </summary>
        protected override void ExecutePickReplace()
        {
            // Clearing the caches makes nowPickDetails query again, so the check and the
            // allocation below work on freshly loaded rows, not on lists left in memory by an
            // earlier run.
            Reset();

            //检查Pick档
            CheckPick();

            //分配Pick档
            Pick();

            //保存Pick箱的ITF号
            SavePickDetails();

            // Reached only when CheckPick and Pick finish without throwing, so a failed check or
            // allocation commits nothing.
            _unitofWork.Commit(true);
        }


        /// <summary>
        /// 检查Pick档数据
        /// </summary>
        private void CheckPick()
        {
            // Fails when the business query finds no row whose allocated quantity is above zero.
            if (nowPickDetails == null || !nowPickDetails.Any())
            {
                throw new BusinessException(C.R("CustomsDeclaration_000223"));
            }

            var pickQty = _pickQty;
            // Example: allocated rows of 5 and 3 give a total of 8, so a pick quantity of 10
            // throws while 8 passes.
            if (pickQty > nowPickDetails.Sum(s => s.ALLOCATED_QTY))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000017"));
            }
        }
        #endregion

        #region ExecuteInvReplace 执行库存进位

        /// <summary>
        /// 执行库存进位
        /// </summary>
        protected override void ExecuteInvReplace()
        {
            //进位前做一些标记
            Reset();

            //判断进位数据是否计算完成
            if (!IsReplaceComplete)
            {
                // Nothing is moved until the base class reports that the replacement data is
                // computed.
                return;
            }

            // This first read runs the query and the BeReplacePickDatas match once; Replace and
            // the overrides reuse the cached list.
            if (NeedReplacePickDetails == null || !NeedReplacePickDetails.Any())
            {
                return;
            }
            // Replace adds each handled detail to this field directly, so it must be a list and
            // not null. An empty list also keeps SavePickDetails from updating rows that Replace
            // never touched.
            _nowPickDetails = new List<shipping_pick_detail>();
            //开始替代
            Replace();

            //保存
            SavePickDetails();

            _unitofWork.Commit(true);
        }
        #endregion

        #region Reset 重置
        /// <summary>
        /// 重置
        /// </summary>
        private void Reset()
        {
            // Setting the caches to null, not emptying them, makes the next read of either
            // property run its query again.
            _needReplacePickDetails = null;
            _nowPickDetails = null;


            _newPickDetails = new List<shipping_pick_detail>();

        }
        #endregion

        #region SavePickDetails 保存箱档

        /// <summary>
        /// 保存箱档
        /// </summary>
        private void SavePickDetails()
        {
            //保存订单箱档
            if (_nowPickDetails != null && _nowPickDetails.Where(w => _orgPickIds.Contains(w.PICK_ID)).Any())
            {
                // Only rows whose PICK_ID was recorded in _orgPickIds are written. Each one goes
                // through AutoFillModelData with the work context before it is handed to Update.
                _nowPickDetails.Where(w => _orgPickIds.Contains(w.PICK_ID)).ToList().ForEach(f =>
                {
                    CommonMethod.AutoFillModelData(f, _unity);
                    _repo.Update(f);
                });
            }

            if (_newPickDetails != null && _newPickDetails.Any())
            {
                // Every row in this list already got its PICK_ID from the number generator when it
                // was created, so the batch insert needs no key assignment here.
                _repo.BatchInsert(_newPickDetails.ToArray());
            }
        }
        #endregion

        #region Pick 分配Pick档数据
        /// <summary>
        /// 分配PICK箱
        /// </summary>
        private void Pick()
        {
            // Details already on the pick pallet count toward the request without being moved.
            // Example: a request of 10 with pallet details of 4 and 3 leaves 3 to move; one detail
            // of 12 sets the remainder to 0.
            var orderPickList = nowPickDetails.Where(w => w.LPN_ID == _pickLpnId).ToList();

            if (orderPickList != null && orderPickList.Any())
            {
                foreach (var item in orderPickList)
                {
                    if (_pickQty >= item.ALLOCATED_QTY)
                    {
                        _pickQty = CommonMethod.GetDecReduce(_pickQty, item.ALLOCATED_QTY);
                    }
                    else
                    {
                        _pickQty = 0;

                    }
                    // Recording the id makes the row be saved and keeps it out of the candidates
                    // chosen below.
                    _orgPickIds.Add(item.PICK_ID);
                }
            }
            // Only the part not covered by the pallet's own details is taken from other details.
            if (_pickQty > 0)
            {
                var equInvDatas = InvDatas.Where(w => w.LPN_ID == _pickLpnId).ToList();
                if (equInvDatas == null || !equInvDatas.Any())
                {
                    // The remainder must come from this pallet's inventory rows in InvDatas, so a
                    // pallet with none stops the whole pick.
                    throw new BusinessException(C.R("LPN_ID") + ":" + _pickLpnId + "," + C.R("CustomsDeclaration_000331"));
                }

                // When lot attributes must match, each pallet inventory row becomes a key built
                // from _lotMustMatchFields. Otherwise every key is null, RemoveNull leaves the
                // list empty, and the filter below ignores it.
                var invKeys = equInvDatas.Select(s =>
                {
                    if (IsMustMatchLotField)
                        return CommonMethod.GenerateUniqueKey(s, _lotMustMatchFields.ToArray());
                    else
                        return null;
                }).Distinct().RemoveNull().ToList();

                var nowCanPickDetails = nowPickDetails.Where(w => !_orgPickIds.Contains(w.PICK_ID)).ToList();

                // With matching required, a candidate qualifies when the key of its lot's
                // attribute row is among the pallet's keys. First throws if _lotAttributeDats has
                // no row for that lot. Without matching, every candidate qualifies.
                var sameCanPickDetails = nowCanPickDetails.Where(a => IsMustMatchLotField ? invKeys.Contains(CommonMethod.GenerateUniqueKey(_lotAttributeDats.First(f => f.LOT == a.LOT), _lotMustMatchFields.ToArray())) : true).ToList();
                if (sameCanPickDetails.Any())
                {
                    // A qualifying detail whose allocated quantity equals the remainder goes first
                    // on its own, so one detail can cover it. Otherwise all qualifying details
                    // move ahead of the rest, keeping their order.
                    if (sameCanPickDetails.Any(a => a.ALLOCATED_QTY == _pickQty))
                    {
                        var d = sameCanPickDetails.First(f => f.ALLOCATED_QTY == _pickQty);
                        nowCanPickDetails.Remove(d);
                        nowCanPickDetails.Insert(0, d);
                    }
                    else
                    {
                        sameCanPickDetails.ForEach(f =>
                        {
                            nowCanPickDetails.Remove(f);
                        });
                        nowCanPickDetails.InsertRange(0, sameCanPickDetails);
                    }
                }
                else
                {
                    // When none qualify, a detail with the exact remainder is still moved to the
                    // front; the others keep their query order.
                    if (nowCanPickDetails.Any(a => a.ALLOCATED_QTY == _pickQty))
                    {
                        var d = nowCanPickDetails.First(f => f.ALLOCATED_QTY == _pickQty);
                        nowCanPickDetails.Remove(d);
                        nowCanPickDetails.Insert(0, d);
                    }
                }


                foreach (var item in nowCanPickDetails)
                {
                    if (_pickQty == 0)
                    {
                        break;
                    }

                    // Snapshot taken before any change; it is passed to AddPickMethodList as the
                    // detail's original state while item itself is rewritten.
                    var orgPickDetail = WmsAutoMapper.Mapper.Map<shipping_pick_detail, shipping_pick_detail>(item);

                    bool isCovered = false;

                    // sQty is how much of this detail still has to be placed on pallet stock.
                    var sQty = item.ALLOCATED_QTY ?? 0;

                    _orgPickIds.Add(item.PICK_ID);

                    // Available pallet stock, smallest quantity first with ties ordered by lot. It
                    // is rebuilt for each detail because earlier details lower AVAILABLE_QTY on
                    // the same objects.
                    var invDatas = equInvDatas.Where(w => w.AVAILABLE_QTY > 0).OrderBy(o => o.AVAILABLE_QTY).ThenBy(o => o.LOT).ToList();
                    // The whole detail moves when the remaining request covers it. Example: a
                    // request of 10 and a detail of 6 leave 4 for later details.
                    if (_pickQty >= item.ALLOCATED_QTY)
                    {
                        _pickQty = CommonMethod.GetDecReduce(_pickQty, item.ALLOCATED_QTY);

                        if (invDatas.Any())
                        {
                            var invData = invDatas.First();
                            // Splitting before the lot, case and pallet fields change keeps any
                            // picked or shipped quantity on a row with the old stock location.
                            IsPickSplit(item);

                            item.LOT = invData.LOT;
                            item.KEY_LOT = invData.KEY_LOT;
                            item.CASE_ID = invData.CASE_ID;
                            item.TO_CASE_ID = invData.CASE_ID;
                            // item is reset and refilled with at most the first row's available
                            // quantity. Example: a detail of 6 against rows of 2 (L1) and 5 (L2)
                            // becomes 2 on L1 with sQty 4 left. The loop below then places 4 as a
                            // new detail on L2, leaving 1 available.
                            item.ALLOCATED_QTY = 0;
                            if (invData.AVAILABLE_QTY > 0)
                            {
                                if (sQty >= invData.AVAILABLE_QTY)
                                {
                                    AddPickMethodList(orgPickDetail, invData.AVAILABLE_QTY ?? 0, 1);

                                    item.ALLOCATED_QTY = item.ALLOCATED_QTY + invData.AVAILABLE_QTY;
                                    sQty = CommonMethod.GetDecReduce(sQty, invData.AVAILABLE_QTY);
                                    invData.AVAILABLE_QTY = 0;
                                }
                                else
                                {
                                    AddPickMethodList(orgPickDetail, sQty, 1);

                                    item.ALLOCATED_QTY = item.ALLOCATED_QTY + sQty;
                                    invData.AVAILABLE_QTY = CommonMethod.GetDecReduce(invData.AVAILABLE_QTY, sQty);
                                    sQty = 0;
                                }

                            }
                            item.LPN_ID = _pickLpnId;
                            item.TO_LPN_ID = _pickLpnId;
                            AddPickMethodList(item, item.ALLOCATED_QTY ?? 0, 2);

                            // The used row is dropped, so placing the rest of sQty starts from the
                            // next available row.
                            invDatas = invDatas.Skip(1).ToList();
                        }
                        else
                        {
                            // With no available stock, isCovered lets the first allocated-stock
                            // step rewrite this detail itself instead of cloning it.
                            isCovered = true;
                        }

                    }
                    else
                    {
                        // Partial move: the detail keeps the part beyond the request on its old
                        // stock, and the request becomes sQty for new rows. Example: a detail of 8
                        // with 3 requested stays at 5, and 3 is placed on the pallet.
                        item.ALLOCATED_QTY = CommonMethod.GetDecReduce(item.ALLOCATED_QTY, _pickQty);
                        sQty = _pickQty;
                        _pickQty = 0;
                    }
                    if (sQty != 0)
                    {
                        // Available pallet stock is used before stock that is already allocated.
                        if (sQty > 0 && invDatas.Any())
                        {
                            foreach (var equInvData in invDatas)
                            {
                                sQty = SetNewShippingPickDetailByAvailable(orgPickDetail, item, sQty, equInvData);
                                if (sQty == 0)
                                {
                                    break;
                                }
                            }
                        }

                        if (sQty > 0)
                        {
                            // Whatever is left comes from pallet rows with positive ALLOCATED_QTY,
                            // in lot order; the pick fails if their total is below sQty.
                            var invDatasTmp = equInvDatas.Where(w => w.ALLOCATED_QTY > 0).OrderBy(o => o.LOT).ToList();

                            if (sQty > invDatasTmp.Sum(s => s.ALLOCATED_QTY))
                            {
                                throw new BusinessException(C.R("CustomsDeclaration_000017"));
                            }

                            // A row that exactly matches the rest goes first, so a single row can
                            // cover it.
                            var invdata = invDatasTmp.FirstOrDefault(f => f.ALLOCATED_QTY == sQty);
                            if (invdata != null)
                            {
                                invDatasTmp.Remove(invdata);
                                invDatasTmp.Insert(0, invdata);
                            }
                            foreach (var equInvData in invDatasTmp)
                            {
                                // A new detail already made for the same lot, key lot, case and
                                // pallet takes the added quantity instead of a second row being
                                // created. This is skipped while isCovered is set, so the detail
                                // itself is used first.
                                var newShippingPickDetail = QuerynewPickDetail(equInvData);
                                if (newShippingPickDetail != null && !isCovered)
                                {
                                    if (sQty > equInvData.ALLOCATED_QTY)
                                    {
                                        AddPickMethodList(orgPickDetail, equInvData.ALLOCATED_QTY, 3, newShippingPickDetail);

                                        newShippingPickDetail.ALLOCATED_QTY = CommonMethod.GetDecPlus(newShippingPickDetail.ALLOCATED_QTY, equInvData.ALLOCATED_QTY);
                                        sQty = CommonMethod.GetDecReduce(sQty, equInvData.ALLOCATED_QTY);
                                        equInvData.ALLOCATED_QTY = 0;
                                    }
                                    else
                                    {
                                        AddPickMethodList(orgPickDetail, sQty, 3, newShippingPickDetail);

                                        newShippingPickDetail.ALLOCATED_QTY = CommonMethod.GetDecPlus(newShippingPickDetail.ALLOCATED_QTY, sQty);
                                        equInvData.ALLOCATED_QTY = CommonMethod.GetDecReduce(equInvData.ALLOCATED_QTY, sQty);
                                        sQty = 0;
                                    }
                                }
                                else
                                {
                                    sQty = SetNewShippingPickDetailAllocate(orgPickDetail, item, sQty, equInvData, isCovered);
                                    // After one use the detail has been rewritten, so later rows
                                    // create new details.
                                    isCovered = false;
                                }
                                if (sQty == 0)
                                {
                                    break;
                                }
                            }

                        }

                        // Ends Pick as soon as the request is used up, leaving the remaining
                        // candidates untouched.
                        if (_pickQty == 0)
                        {
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 填充新的Pick详细箱档
        /// </summary>
        /// <param name="orgItem"></param>
        /// <param name="item"></param>
        /// <param name="sQty"></param>
        /// <param name="invItem"></param>
        /// <returns></returns>
        private decimal SetNewShippingPickDetailByAvailable(shipping_pick_detail orgItem, shipping_pick_detail item, decimal sQty, vinventory invItem)
        {
            // Splitting first means the clone made below copies zeroed picked and shipped
            // quantities.
            IsPickSplit(item);

            var newPickDetail = WmsAutoMapper.Mapper.Map<shipping_pick_detail, shipping_pick_detail>(item);
            newPickDetail.LOT = invItem.LOT;
            newPickDetail.KEY_LOT = invItem.KEY_LOT;
            newPickDetail.CASE_ID = invItem.CASE_ID;
            newPickDetail.TO_CASE_ID = invItem.CASE_ID;
            // Takes the smaller of sQty and the row's available quantity and returns what is left.
            // Example: sQty 4 against 5 available gives a new detail of 4, leaves 1 available and
            // returns 0.
            if (sQty > invItem.AVAILABLE_QTY)
            {
                newPickDetail.ALLOCATED_QTY = invItem.AVAILABLE_QTY;
                sQty = CommonMethod.GetDecReduce(sQty, invItem.AVAILABLE_QTY);
                invItem.AVAILABLE_QTY = 0;
            }
            else
            {
                newPickDetail.ALLOCATED_QTY = sQty;

                invItem.AVAILABLE_QTY = CommonMethod.GetDecReduce(invItem.AVAILABLE_QTY, sQty);

                sQty = 0;
            }
            newPickDetail.LPN_ID = _pickLpnId;
            newPickDetail.TO_LPN_ID = _pickLpnId;
            // The clone gets its own id from the number generator before it is recorded and
            // queued.
            newPickDetail.PICK_ID = _nextNumGenService.GenNextNumStr("SHIPPING_PICK_DETAIL", _whModel);
            AddPickMethodList(orgItem, newPickDetail.ALLOCATED_QTY ?? 0, 1);
            AddPickMethodList(newPickDetail, newPickDetail.ALLOCATED_QTY ?? 0, 2);
            _newPickDetails.Add(newPickDetail);
            // The id is marked as handled; the row exists only in _newPickDetails, so it is
            // inserted, not updated.
            _orgPickIds.Add(newPickDetail.PICK_ID);
            return sQty;
        }

        /// <summary>
        /// 填充新的Pick详细箱档
        /// </summary>
        /// <param name="orgItem"></param>
        /// <param name="item"></param>
        /// <param name="sQty"></param>
        /// <param name="invItem"></param>
        /// <param name="isCovered"></param>
        /// <returns></returns>
        private decimal SetNewShippingPickDetailAllocate(shipping_pick_detail orgItem, shipping_pick_detail item, decimal sQty, vinventory invItem, bool isCovered)
        {
            IsPickSplit(item);

            // When isCovered is set, the detail is rewritten in place. It is already in
            // _nowPickDetails and _orgPickIds, so SavePickDetails updates it and it needs no new
            // id or insert.
            var newPickDetail = isCovered ? item : WmsAutoMapper.Mapper.Map<shipping_pick_detail, shipping_pick_detail>(item);
            newPickDetail.LOT = invItem.LOT;
            newPickDetail.KEY_LOT = invItem.KEY_LOT;
            newPickDetail.CASE_ID = invItem.CASE_ID;
            newPickDetail.TO_CASE_ID = invItem.CASE_ID;
            // Same split as the available variant, but measured against the inventory row's
            // ALLOCATED_QTY, which is lowered by the amount taken.
            if (sQty > invItem.ALLOCATED_QTY)
            {
                newPickDetail.ALLOCATED_QTY = invItem.ALLOCATED_QTY;
                sQty = CommonMethod.GetDecReduce(sQty, invItem.ALLOCATED_QTY);
                invItem.ALLOCATED_QTY = 0;
            }
            else
            {
                newPickDetail.ALLOCATED_QTY = sQty;
                invItem.ALLOCATED_QTY = CommonMethod.GetDecReduce(invItem.ALLOCATED_QTY, sQty);
                sQty = 0;
            }
            newPickDetail.LPN_ID = _pickLpnId;
            newPickDetail.TO_LPN_ID = _pickLpnId;

            AddPickMethodList(orgItem, newPickDetail.ALLOCATED_QTY ?? 0, 3, newPickDetail);
            if (!isCovered)
            {
                newPickDetail.PICK_ID = _nextNumGenService.GenNextNumStr("SHIPPING_PICK_DETAIL", _whModel);
                _newPickDetails.Add(newPickDetail);
                _orgPickIds.Add(newPickDetail.PICK_ID);
            }

            return sQty;
        }
        /// <summary>
        /// 获取可用档集合
        /// </summary>
        /// <param name="equInvDatas"></param>
        /// <returns></returns>
        private shipping_pick_detail QuerynewPickDetail(vinventory equInvDatas)
        {
            // Searches only the rows created in this run; returns the first match on lot, key lot,
            // case and the pick pallet, or null.
            shipping_pick_detail newShippingPickDetail = null;
            if (_newPickDetails != null && _newPickDetails.Count > 0)
            {
                var newPickDetails = _newPickDetails.Where(q => q.LOT == equInvDatas.LOT
                                                                         && q.KEY_LOT == equInvDatas.KEY_LOT
                                                                         && q.LPN_ID == _pickLpnId
                                                                         && q.CASE_ID == equInvDatas.CASE_ID);

                newShippingPickDetail = newPickDetails.FirstOrDefault();
                return newShippingPickDetail;
            }

            return newShippingPickDetail;
        }
        #endregion

        #endregion
        #region Override
        string KeyField => "SHIPPING_ORDER_ID";
        /// <summary>
        /// 获取需要进位订单的件数
        /// </summary>
        /// <returns></returns>
        public override List<OrderPickData> GetOrderPickQtys()
        {
            // One entry per detail that needs moving, so an order with several such details
            // appears several times.
            return NeedReplacePickDetails.Select(s => new OrderPickData
            {
                Id = s.SHIPPING_ORDER_ID,
                Qty = s.ALLOCATED_QTY ?? 0
            }).ToList();

        }

        /// <summary>
        /// 获取需要进位的批号
        /// </summary>
        /// <returns></returns>
        public override List<string> GetLotNos()
        {
            // The lots of those details, each listed once.
            return NeedReplacePickDetails.Select(s =>
            {
                return s.LOT;
            }).Distinct().ToList();
        }

        /// <summary>
        /// 获得有进位需求的订单
        /// </summary>
        /// <returns></returns>
        public override bool GetReplaceMark()
        {
            // Reading the property runs its query on first use and caches the result until Reset.
            return NeedReplacePickDetails != null && NeedReplacePickDetails.Any();
        }

        #endregion
        #region 私有方法

        #region 保存箱档

        /// <summary>
        /// 进位箱档
        /// </summary>
        private void Replace()
        {
            // Only replacement rows with quantity left take part; their total decides which detail
            // goes first.
            var canReplaceData = PickReplaceDatas.Where(w => w.QTY > 0).ToList();
            decimal suppPickReplaceQty = canReplaceData.Sum(s => s.QTY);
            // A detail whose allocated quantity equals the total supply goes first so it can move
            // whole. The property returns the cached list, so the reorder is kept for the loop.
            var orgData = NeedReplacePickDetails.FirstOrDefault(f => f.ALLOCATED_QTY == suppPickReplaceQty);
            if (orgData != null)
            {
                NeedReplacePickDetails.Remove(orgData);
                NeedReplacePickDetails.Insert(0, orgData);
            }
            foreach (var needReplacePickDetail in NeedReplacePickDetails)
            {
                // Splitting before the stock fields change keeps picked or shipped quantity on the
                // old location.
                IsPickSplit(needReplacePickDetail);

                // backReplaceQty tracks what is left to move for this detail. In the partial
                // branch it drops together with ALLOCATED_QTY, so the full-move test always
                // compares against the current remainder.
                decimal? backReplaceQty = needReplacePickDetail.ALLOCATED_QTY;
                //取得库内相同的数据
                var guids = BeReplacePickDatas.Where(w => w.LOT == needReplacePickDetail.LOT
                                                          && w.LOC == needReplacePickDetail.LOC
                                                          && w.LPN_ID == needReplacePickDetail.LPN_ID
                                                          && w.CASE_ID == needReplacePickDetail.CASE_ID).Select(s => s.GUID)
                    .ToList();
                foreach (var item in canReplaceData.Where(w => guids.Contains(w.GUID)))
                {
                    // Enough supply: the whole remaining detail is repointed to the replacement
                    // stock.
                    if (item.QTY >= needReplacePickDetail.ALLOCATED_QTY)
                    {
                        item.QTY = CommonMethod.GetDecReduce(item.QTY, needReplacePickDetail.ALLOCATED_QTY);

                        needReplacePickDetail.LPN_ID = item.LPN_ID;
                        needReplacePickDetail.LOT = item.LOT;
                        needReplacePickDetail.KEY_LOT = item.KEY_LOT;
                        needReplacePickDetail.CASE_ID = item.CASE_ID;
                        needReplacePickDetail.TO_LPN_ID = item.LPN_ID;
                        needReplacePickDetail.TO_CASE_ID = item.CASE_ID;

                        backReplaceQty = CommonMethod.GetDecReduce(backReplaceQty, needReplacePickDetail.ALLOCATED_QTY);
                    }
                    else
                    {
                        // Not enough: a clone with a new id takes the row's whole quantity onto
                        // the replacement stock, and the detail keeps the rest. Example: a detail
                        // of 10 against rows of 4 and 8 yields a new row of 4. The detail, now 6,
                        // is then repointed to the second row, which keeps 2.
                        var newShippingPickDetail = WmsAutoMapper.Mapper.Map<shipping_pick_detail, shipping_pick_detail>(needReplacePickDetail);

                        newShippingPickDetail.LPN_ID = item.LPN_ID;
                        newShippingPickDetail.LOT = item.LOT;
                        newShippingPickDetail.KEY_LOT = item.KEY_LOT;
                        newShippingPickDetail.CASE_ID = item.CASE_ID;
                        newShippingPickDetail.TO_LPN_ID = item.LPN_ID;
                        newShippingPickDetail.TO_CASE_ID = item.CASE_ID;
                        newShippingPickDetail.ALLOCATED_QTY = item.QTY;
                        newShippingPickDetail.PICK_ID = _nextNumGenService.GenNextNumStr("SHIPPING_PICK_DETAIL", _whModel);
                        needReplacePickDetail.ALLOCATED_QTY = CommonMethod.GetDecReduce(needReplacePickDetail.ALLOCATED_QTY,
                            item.QTY);
                        backReplaceQty = CommonMethod.GetDecReduce(backReplaceQty, item.QTY);
                        item.QTY = 0;
                        _newPickDetails.Add(newShippingPickDetail);
                    }

                    if (backReplaceQty == 0)
                    {
                        break;
                    }
                }

                // Queued for update even when no replacement row matched; then only a split, if
                // any, has changed it.
                _nowPickDetails.Add(needReplacePickDetail);
                _orgPickIds.Add(needReplacePickDetail.PICK_ID);


                // Stops once all supply is used; details not reached stay on their current stock.
                if (canReplaceData.Sum(s => s.QTY) == 0)
                {
                    return;
                }
            }
        }


        #endregion

        #region 封装箱档拆分数据

        /// <summary>
        /// 封装出库箱档拆分数据
        /// </summary>
        /// <param name="pick">出库箱档</param>
        private void IsPickSplit(shipping_pick_detail pick)
        {
            // A row with picked or shipped quantity is split. A clone with zero allocated
            // quantity, a new id and Picked status keeps those quantities, and the original
            // carries on with only its allocated quantity.
            if (pick.PICKED_QTY > 0 || pick.SHIPPED_QTY > 0)
            {
                var _shippingPickDetail = WmsAutoMapper.Mapper.Map<shipping_pick_detail, shipping_pick_detail>(pick);
                _shippingPickDetail.ALLOCATED_QTY = 0;
                _shippingPickDetail.PICK_ID = _nextNumGenService.GenNextNumStr("SHIPPING_PICK_DETAIL", _whModel);

                // 修改原出库箱档数量 2017/3/29
                pick.PICKED_QTY = 0;
                pick.SHIPPED_QTY = 0;
                _shippingPickDetail.ORDER_STATUS_SC = OrderStatus.Picked;
                // The clone keeps the original stock fields because every caller splits before
                // repointing; it is inserted on save.
                _newPickDetails.Add(_shippingPickDetail);
            }
        }
        #endregion
        #endregion
    }
}
