/*
 * Works out stock for kit items and turns a move request into a move header plus detail rows.
 * GetInventoryListByQuery runs the caller's inventory query; if nothing matches, it treats the
 * requested SKU as a kit grade and reports how many whole kits the component stock can make. For
 * moves, SetMoveParam stores the request, the lot attributes and the kit id, and clears any loaded
 * stock. MoveBySku then checks the source location and hands off to BomMove or SkuMove. The
 * builders share fields: SetInv fills _invList, and the Geneal/General methods fill _moveEdit and
 * _moveDetails from it.
 */
using AutoMapper;
using Dapper;
using Microsoft.EntityFrameworkCore.Internal;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.ExtensionMethod;
using Quantum.FrameWorkCore.Utility.IdGenerator;
using SCM.RoleManage.DTO;
using SCM.RoleManage.IService;
using SCM.Util.Common;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Wind;
using SCM.WMS7.Service.DataAccess;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SonyService : BaseService, ISonyService, ICustomizedImport
    {
        public List<VInvLotLocLpnCaseQueryDTO> GetInventoryListByQuery(SearchParameters queryparameters)
        {
            List<VInvLotLocLpnCaseQueryDTO> results = _baseInfoService.GetInventoryListByQuery(queryparameters, _whModel);
            // An empty first result starts the kit fallback; a non-empty one is returned as it is.
            if (!results.Any())
            {
                ConditionItem skuidConditionItem = queryparameters.QueryModel.Items.FirstOrDefault(n => n.Field == "SKU_ID");
                ConditionItem itemgradeConditionItem = queryparameters.QueryModel.Items.FirstOrDefault(n => n.Field == "LOT_ATTR01");
                string grade = string.Empty;
                if (itemgradeConditionItem != null)
                {
                    // The grade filter is dropped because the grade condition is rebuilt from the
                    // SKU value below.
                    queryparameters.QueryModel.Items.Remove(itemgradeConditionItem);
                }
                if (skuidConditionItem != null)
                {
                    // The SKU condition's Value must be a string array, or this cast throws; only
                    // its first element is used as the grade. With no SKU condition, grade stays
                    // empty and the BOM id becomes the owner followed by "_".
                    grade = ((string[])skuidConditionItem.Value)[0];
                    queryparameters.QueryModel.Items.Remove(skuidConditionItem);
                    queryparameters.QueryModel.Items.Add(new ConditionItem("LOT_ATTR01", QueryMethod.EQUAL, grade));
                    queryparameters.QueryModel.Items.Add(new ConditionItem("LOT_ATTR14", QueryMethod.NOTIN, string.Empty));
                }
                // Repeats the query with the rewritten conditions, so it now matches component
                // stock of the grade rather than the kit SKU.
                results = _baseInfoService.GetInventoryListByQuery(queryparameters, _whModel);
                if (results.Any())
                {
                    string skuowner = results.First().SKU_OWNER_ID;
                    // BOM ids are built as owner, underscore, grade, e.g. owner "S1" and grade
                    // "G5" give "S1_G5".
                    string bomId = skuowner + "_" + grade;
                    var details = _repo.GetByQuery<bom_detail>(n => n.BOM_ID == bomId);
                    decimal skuQty = 0;
                    foreach (var lot14 in results.GroupBy(n => n.LOT_ATTR14))
                    {
                        // Each LOT_ATTR14 group counts as its own set. The start value is total
                        // stock over total BOM quantity, and the loop lowers it to the smallest
                        // truncated per-component quotient. Example: A needs 2 with 5 on hand and
                        // B needs 1 with 4 on hand; the start is 9/3 = 3, A gives 2, B gives 4, so
                        // the group yields 2 kits.
                        decimal bomQty = CommonMethod.GetDecDivide(lot14.Sum(n => n.AVAILABLE_QTY), details.Sum(n => n.BOM_QTY));
                        foreach (var bomDetail in details)
                        {
                            var lot14sers = lot14.Where(n => n.SKU_ID == bomDetail.COMPONENT_SKU_ID).ToList();
                            if (!lot14sers.Any())
                            {
                                // If a component is missing from the group, that group can make no
                                // kits at all.
                                bomQty = 0;
                                break;
                            }
                            decimal qty = Math.Truncate(CommonMethod.GetDecDivide(lot14sers.Sum(n => n.AVAILABLE_QTY), bomDetail.BOM_QTY));
                            bomQty = bomQty > qty ? qty : bomQty;
                        }
                        skuQty = CommonMethod.GetDecPlus(skuQty, bomQty);
                    }
                    // The first component row is reused as the single returned row, with the kit
                    // SKU's id, name and kit count written into it.
                    var result = results.First();
                    var sku = _repo.GetByID<sku>(skuowner, grade);
                    result.SKU_ID = sku.SKU_ID;
                    result.SKU_NAME = sku.SKU_NAME;
                    result.INV_QTY = skuQty;
                    result.AVAILABLE_QTY = skuQty;
                    results = new List<VInvLotLocLpnCaseQueryDTO>() { result };
                }
            }
            return results;
        }

        private void CheckFromLocMove()
        {
            // The location check applies only while this owner's system setting is switched on.
            var IsZerosBool = CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-Sony-10009", _invMovePickDetailParam.OWNER_ID, false);
            if (IsZerosBool)
            {
                location loc = _repo.GetByID<location>(_invMovePickDetailParam.LOC);
                if (loc == null)
                {
                    throw new BusinessException("货位" + _invMovePickDetailParam.LOC + ",不存在或已删除");
                }
                // Stock in the DOCK or SONY储区 zones is blocked from moving with a business
                // exception.
                if (loc.ZONE_ID == "DOCK" || loc.ZONE_ID == "SONY储区")
                {
                    throw new BusinessException("货位" + _invMovePickDetailParam.LOC + ",不能移动");
                }
            }
        }

        public string MoveBySku()
        {
            //若移动物理货位: &  存储区名称＝DOCK & SONY储区   ,报: 货位XXXX,不能移动
            CheckFromLocMove();
            // The literal text "NULL" counts as no kit, the same as an empty id.
            if (!string.IsNullOrEmpty(_bomId) && _bomId != "NULL")
            {
                return this.BomMove();
            }
            else
            {
                // Clearing the id makes SetInv filter by the requested SKU instead of loading
                // every SKU at the location.
                _bomId = string.Empty;
                return this.SkuMove();
            }
        }

        public void SetMoveParam(InvMovePickDetailQueryDTO invMovePickDetailParam, LotAttributeDTO skulot, List<string> userids = null)
        {
            this._invMovePickDetailParam = invMovePickDetailParam;
            this._skuLot = skulot;
            this._userids = userids;
            if (skulot != null)
            {
                // The kit id comes from LOT_ATTR01. When skulot is null, _bomId keeps whatever
                // value it held before.
                _bomId = skulot.LOT_ATTR01;
            }
            // Clearing the loaded stock forces the next build to query again with the new
            // parameters.
            this.ResetInvMoveObject();
        }

        private void ResetInvMoveObject()
        {
            this._invList = null;
        }

        /// <summary>
        /// Loads the available stock at the move's location for its owner (and LPN, SKU property and
        /// kit grade when given). A kit move keeps every SKU, the callers narrow it to the
        /// components; a plain move takes only the requested SKU.
        /// </summary>
        private void SetInv()
        {
            var loc = CommonMethod.CoventLoc2DbValue(_invMovePickDetailParam.LOC, _unity);
            var ownerId = _invMovePickDetailParam.OWNER_ID;
            var skuId = string.IsNullOrEmpty(_bomId) ? _invMovePickDetailParam.SKU_ID : null;
            var lpnId = _invMovePickDetailParam.LPN_ID;
            var skuProperty = _skuLot?.SKU_PROPERTY;
            var lotAttr01 = _skuLot?.LOT_ATTR01;
            // Each optional filter is applied only when its value is non-empty, so an empty LPN or
            // property matches all rows.
            _invList = _repo.GetQueryableByQuery<vinventory_std>(n => n.LOC == loc && n.OWNER_ID == ownerId && n.AVAILABLE_QTY > 0
                    && (string.IsNullOrEmpty(skuId) || n.SKU_ID == skuId)
                    && (string.IsNullOrEmpty(lpnId) || n.LPN_ID == lpnId)
                    && (string.IsNullOrEmpty(skuProperty) || n.SKU_PROPERTY == skuProperty)
                    && (string.IsNullOrEmpty(lotAttr01) || n.LOT_ATTR01 == lotAttr01), true)
                .ToList();
        }

        private void CheckInv()
        {
            if (!_invList.Any())
            {
                throw new BusinessException("库存不存在或已变更");
            }
        }

        private void CheckSkuInv()
        {
            if (!_invList.Any())
            {
                throw new BusinessException("货品为套装货品，不允许对其中单独子件进行移动");
            }
        }

        /// <summary>
        /// Uses the same per-group minimum-quotient count as the inventory lookup, but against the
        /// already filtered _invList.
        /// </summary>
        private void CheckSuitMoveQty(List<bom_detail> bomDetails)
        {
            decimal skuQty = 0;
            foreach (var lot14 in _invList.GroupBy(n => n.LOT_ATTR14))
            {
                decimal bomQty = CommonMethod.GetDecDivide(lot14.Sum(n => n.AVAILABLE_QTY), bomDetails.Sum(n => n.BOM_QTY));
                foreach (var bomDetail in bomDetails)
                {
                    var lot14sers = lot14.Where(n => n.SKU_ID == bomDetail.COMPONENT_SKU_ID).ToList();
                    if (!lot14sers.Any())
                    {
                        bomQty = 0;
                        break;
                    }
                    // This check rounds each component's quotient down, as the split below does,
                    // so a requested quantity that passes here is fully covered by the rows built
                    // later.
                    decimal qty = Math.Truncate(CommonMethod.GetDecDivide(lot14sers.Sum(n => n.AVAILABLE_QTY), bomDetail.BOM_QTY));
                    bomQty = bomQty > qty ? qty : bomQty;
                }
                skuQty = CommonMethod.GetDecPlus(skuQty, bomQty);
            }
            // Example: groups yielding 2 and 1 kits allow at most 3, so a request for 4 throws.
            if (_invMovePickDetailParam.MOVE_QTY > skuQty)
            {
                throw new BusinessException($"货位{_invMovePickDetailParam.LOC},套装{_skuLot.LOT_ATTR01}," +
                    $"移动数量不能大于{skuQty}");
            }
        }

        private void GeneralBomInvMoveInfo(List<bom_detail> bomDetails)
        {
            SetInv();
            this.CheckInv();
            var skuIds = bomDetails.Select(n => n.COMPONENT_SKU_ID).Distinct().ToList();
            // Rows without LOT_ATTR14 are dropped because kits are counted and split per
            // LOT_ATTR14 group. The second CheckInv throws if no component rows are left.
            _invList = _invList.Where(n => skuIds.Contains(n.SKU_ID) && !string.IsNullOrEmpty(n.LOT_ATTR14)).ToList();
            this.CheckInv();
            // The quantity is checked before the header is built, so an oversized request leaves
            // _moveEdit and _moveDetails untouched.
            this.CheckSuitMoveQty(bomDetails);
            this.GenealInvMove();
            _moveDetails = new List<InvMoveDetailEditDTO>();
            decimal qty = this._invMovePickDetailParam.MOVE_QTY;
            foreach (var lot14 in _invList.GroupBy(n => n.LOT_ATTR14))
            {
                // Starts from the quantity still to move and caps it by each component's whole-kit
                // quotient in this group.
                decimal bomQty = qty;
                foreach (var bomDetail in bomDetails)
                {
                    var lot14sers = lot14.Where(n => n.SKU_ID == bomDetail.COMPONENT_SKU_ID).ToList();
                    if (!lot14sers.Any())
                    {
                        bomQty = 0;
                        break;
                    }
                    decimal mod = Math.Truncate(CommonMethod.GetDecDivide(lot14sers.Sum(n => n.AVAILABLE_QTY), bomDetail.BOM_QTY));
                    bomQty = bomQty > mod ? mod : bomQty;
                }
                // Groups that cannot supply a whole kit are skipped without adding any rows.
                if (bomQty == 0)
                {
                    continue;
                }
                decimal skuQty = qty > bomQty ? bomQty : qty;
                foreach (var bomDetail in bomDetails)
                {
                    var lot14sers = lot14.Where(n => n.SKU_ID == bomDetail.COMPONENT_SKU_ID).ToList();
                    // Units of this component needed for the kits taken here, e.g. 2 kits with a
                    // BOM quantity of 2 need 4 units.
                    decimal bQty = CommonMethod.GetDecMultiply(skuQty, bomDetail.BOM_QTY);
                    foreach (var lot14ser in lot14sers)
                    {
                        // Each row gives up to its available quantity, and the remainder carries
                        // on to the next row of the same component.
                        decimal mQty = bQty > lot14ser.AVAILABLE_QTY ? lot14ser.AVAILABLE_QTY ?? 0 : bQty;
                        InvMoveDetailEditDTO moveDetail = new InvMoveDetailEditDTO();
                        SCM.WMS7.DTO.AutoMapper.Extend(moveDetail, lot14ser);
                        moveDetail.TO_LOC = _invMovePickDetailParam.TO_LOC;
                        // When the request has no target LPN or case, the source values copied by
                        // Extend are kept.
                        moveDetail.TO_LPN_ID = _invMovePickDetailParam.TO_LPN_ID ?? moveDetail.TO_LPN_ID;
                        moveDetail.TO_CASE_ID = _invMovePickDetailParam.TO_CASE_ID ?? moveDetail.TO_CASE_ID;
                        moveDetail.MOVE_QTY = mQty;
                        moveDetail.MOVED_UDF1 = "Y";
                        _moveDetails.Add(moveDetail);
                        bQty = CommonMethod.GetDecReduce(bQty, mQty);
                        if (bQty == 0)
                        {
                            break;
                        }
                    }
                }
                // Example: moving 3 kits where the first group yields 2 leaves 1 for the next
                // group; the loop stops once nothing remains.
                qty = CommonMethod.GetDecReduce(qty, skuQty);
                if (qty == 0)
                {
                    break;
                }
            }
        }

        private void BuildInvMoveByReplenishmentAdvice()
        {
            _moveEdit = new InvMoveEditDTO()
            {
                EXTERNAL_MOVE_ID = _replenishmentAdviceId,
                OWNER_ID = _invMovePickDetailParam.OWNER_ID,
                SKU_OWNER_ID = _invMovePickDetailParam.OWNER_ID,
                MOVE_MODE_SC = "OrderMove",
                MOVE_TYPE_SC = _moveType,
                MOVE_UDF1 = "Y"
            };
        }

        private void BuildInvMoveBySku()
        {
            _moveEdit = new InvMoveEditDTO()
            {
                OWNER_ID = _invMovePickDetailParam.OWNER_ID,
                SKU_OWNER_ID = _invMovePickDetailParam.OWNER_ID,
                MOVE_MODE_SC = "RFMove",
                MOVE_TYPE_SC = _moveType
            };
        }

        private void GenealInvMove()
        {
            // The header is an RF move without a replenishment advice id, and an order move tied
            // to that id when one is set.
            if (string.IsNullOrEmpty(_replenishmentAdviceId))
            {
                this.BuildInvMoveBySku();
            }
            else
            {
                this.BuildInvMoveByReplenishmentAdvice();
            }
        }

        private void GeneralInvMoveInfo()
        {
            // A null sum counts as zero, so a request against empty stock fails the shortage
            // check.
            decimal availableQty = _invList.Sum(n => n.AVAILABLE_QTY) ?? 0;
            decimal qty = _invMovePickDetailParam.MOVE_QTY;
            if (availableQty < qty)
            {
                throw new BusinessException("库存不足");
            }
            this.GenealInvMove();
            _moveDetails = new List<InvMoveDetailEditDTO>();
            // Rows are consumed in list order until the requested quantity is used up.
            decimal avQty = _invMovePickDetailParam.MOVE_QTY;
            foreach (var inv in _invList)
            {
                // Example: rows of 4 and 6 with a move of 5 give detail rows of 4 and then 1.
                decimal invQty = avQty > inv.AVAILABLE_QTY ? inv.AVAILABLE_QTY ?? 0 : avQty;
                InvMoveDetailEditDTO moveDetail = new InvMoveDetailEditDTO();
                SCM.WMS7.DTO.AutoMapper.Extend(moveDetail, inv);
                moveDetail.TO_LOC = _invMovePickDetailParam.TO_LOC;
                moveDetail.TO_LPN_ID = _invMovePickDetailParam.TO_LPN_ID ?? moveDetail.TO_LPN_ID;
                moveDetail.TO_CASE_ID = _invMovePickDetailParam.TO_CASE_ID ?? moveDetail.TO_CASE_ID;
                moveDetail.MOVE_QTY = invQty;
                moveDetail.MOVED_UDF1 = "Y";
                _moveDetails.Add(moveDetail);
                avQty = CommonMethod.GetDecReduce(avQty, invQty);
                if (avQty == 0)
                {
                    break;
                }
            }
        }
    }
}
