/*
 * Builds mixed pallets for the current outbound order: each pallet becomes one
 * ShippingPackingDetailEditDTO for the given container, appended to
 * _shippingPacking.packingdetail. Each pallet is filled greedily from the pick-detail groups in
 * _processData. Groups with the largest per-pack capacity go first, and packs are added while the
 * pallet's remaining capacity allows. Each placed quantity is subtracted from PICKED_QTY, and
 * _pickDetails is cut down to the entries that still have goods. One overload fills a set number
 * of pallets of a given volume, one fills a single pallet sized by GetContainerPalletVolume, and
 * the strategy overload repeats the single-pallet fill until _pickDetails is empty.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Outbound
{
    public partial class ShippingGroupSupportService : IShippingGroupSupportService
    {
        /// <summary>
        /// 尾盘：前先预裹数据混托
        /// </summary>
        /// <param name="containerModel"></param>
        /// <param name="palletCount"></param>
        /// <param name="palletVolume"></param>
        /// <param name="isCheckMixContainer"></param>
        /// <exception cref="BusinessException"></exception>
        private void ProcessMixPattalData(container containerModel, decimal palletCount, decimal palletVolume, bool isCheckMixContainer = true)
        {
            // i is never changed, so each pallet's CARTON_QTY is raised by exactly one.
            int i = 1;
            // A missing container throws before any pallet is built or any pick quantity is
            // changed.
            if (containerModel == null)
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R($"出库订单{this._order.SHIPPING_ORDER_ID},尾盘组托时,组托容器不存在"));
            }
            if (isCheckMixContainer)
            {
                CheckMixContainer(containerModel);
            }

            // palletCount is decimal, so a fractional count rounds up in effect: 2.5 runs j = 0,
            // 1, 2. The loop also ends early once _pickDetails is empty.
            for (int j = 0; j < palletCount; j++)
            {
                // This is rebuilt for every pallet. Each group's value is its first pick detail's
                // ALLOCATED_QTY, which is treated as the capacity one pack takes on the pallet,
                // and null counts as 0.
                Dictionary<string, decimal> actionObjectCapacity = this._processData.ToDictionary(n => n.Key, n => n.Value.Select(p => p.ALLOCATED_QTY).First().GetValueOrDefault());
                // Capacity starts again at the full palletVolume for each new pallet.
                decimal actionCapacity = palletVolume;

                ShippingPackingDetailEditDTO shippingPackingDetail = new ShippingPackingDetailEditDTO()
                {
                    SHIPPING_ORDER_ID = this._orderId,
                    CONTAINER_ID = containerModel.CONTAINER_ID,
                    CONTAINER_TYPE = containerModel.CONTAINER_TYPE,
                    packingdetaillist = new List<ShippingPackingDetailListEditDTO>()
                };

                // Groups whose packs take the most capacity are placed first, and smaller ones
                // fill what is left.
                foreach (var key in actionObjectCapacity.OrderByDescending(n => n.Value))
                {
                    //Pickdetail list
                    var tempPick = this._processData[key.Key];

                    decimal? qty = tempPick.Sum(n => n.PICKED_QTY);
                    decimal? packQty = tempPick.First().PACK_QTY;
                    // This is the number of packs still to place, rounded up. For example, 25
                    // picked with PACK_QTY 10 gives ceil(2.5) = 3. A null quantity or pack size
                    // gives 0.
                    decimal num = Math.Ceiling(qty / packQty ?? 0);
                    // Groups emptied by earlier pallets sum to zero here and are skipped.
                    // _processData itself is never filtered.
                    if (num == 0)
                    {
                        continue;
                    }

                    decimal capacityPerObject = key.Value;
                    // This is how many whole packs of this group still fit. With 100 capacity left
                    // and 30 per pack, truncate(3.33) = 3. A group whose packs no longer fit is
                    // skipped, and a smaller group may still fit.
                    decimal actionCapacityTemp = Math.Truncate(actionCapacity / capacityPerObject);
                    if (actionCapacityTemp == 0)
                    {
                        continue;
                    }

                    shipping_pick_detail pickModel = tempPick.First();
                    // Only the smaller of packs needed and packs that fit is placed. With 3 needed
                    // and 1 fitting, need = 1.
                    decimal need = num >= actionCapacityTemp ? actionCapacityTemp : num;

                    // SPDL_UDF2 holds the base quantity packed on this line. When only part fits,
                    // it is fit × PACK_QTY (1 × 10 = "10.00"); otherwise it is the group's whole
                    // picked total ("25.00").
                    shippingPackingDetail.packingdetaillist.Add(new ShippingPackingDetailListEditDTO()
                    {
                        GUID = CommonMethod.GenerateGUID(),
                        OWNER_ID = pickModel.SKU_OWNER_ID,
                        SKU_ID = pickModel.SKU_ID,
                        SKU_NAME = pickModel.SKU_NAME,
                        PACK_ID = pickModel.PACK_ID,
                        UOM_ID = pickModel.UOM_ID,
                        EA_UOM_ID = pickModel.EA_UOM_ID,
                        PACK_QTY = pickModel.PACK_QTY,
                        CONTAINER_ID = shippingPackingDetail.CONTAINER_ID,
                        CONTAINER_TYPE = shippingPackingDetail.CONTAINER_TYPE,
                        PACKING_QTY = need,
                        CREATED_BY = this._loginUser.UserID,
                        UPDATED_DATE = DateTime.Now,
                        CREATED_DATE = DateTime.Now,
                        UPDATED_BY = this._loginUser.UserID,
                        SPDL_UDF5 = pickModel.PICK_UDF5,
                        SPDL_UDF2 = (num > actionCapacityTemp ? (actionCapacityTemp * pickModel.PACK_QTY).GetValueOrDefault().ToString("F2") : tempPick.Sum(n => n.PICKED_QTY).GetValueOrDefault().ToString("F2"))
                    });

                    // need is counted in packs. remain converts it to base units (e.g. 3 × 10 =
                    // 30), which are then taken from the group's pick details.
                    decimal remain = need * pickModel.PACK_QTY ?? 0;
                    foreach (var item in OrderByPickDetail(tempPick))
                    {
                        if (remain == 0)
                        {
                            break;
                        }
                        // pickQty is the capacity this whole pick detail would occupy: picked
                        // packs × ALLOCATED_QTY. For example, 25/10 × 30 = 75.
                        decimal? qty1 = item.PICKED_QTY / item.PACK_QTY; 
                        decimal pickQty = qty1 * item.ALLOCATED_QTY ?? 0;
                        // A detail gives at most what it holds, so 30 remaining against 25 picked
                        // takes 25 and leaves 5 for the next detail.
                        decimal take = Math.Min(remain, item.PICKED_QTY ?? 0);
                        remain -= take;
                        // If the pallet still has more room than this detail's full load, the
                        // capacity of the packs actually taken is charged, rounded up: ceil(25/10)
                        // × 30 = 90. Otherwise the pallet is treated as full.
                        if (actionCapacity > pickQty)
                        {
                            actionCapacity = CommonMethod.GetDecReduce(actionCapacity, Math.Ceiling((take / item.PACK_QTY) ?? 0) * item.ALLOCATED_QTY);
                            item.PICKED_QTY = CommonMethod.GetDecReduce(item.PICKED_QTY - take);
                        }
                        else
                        {
                            item.PICKED_QTY = CommonMethod.GetDecReduce(item.PICKED_QTY - take);
                            actionCapacity = 0;
                        }
                        // PICKED_QTY is kept from going negative, so the PICKED_QTY > 0 filter
                        // below drops the detail cleanly.
                        if (item.PICKED_QTY < 0)
                        {
                            item.PICKED_QTY = 0;
                        }
                    }
                    // Exhausted details leave _pickDetails. Callers test _pickDetails to decide
                    // whether more pallets are needed.
                    this._pickDetails = this._pickDetails.Where(n => n.PICKED_QTY > 0).ToList();
                    // A full pallet stops placing further groups, even smaller ones.
                    if (actionCapacity == 0)
                    {
                        break;
                    }
                    if (this._pickDetails.Any() == false)
                    {
                        break;
                    }
                }

                // The pallet is recorded as complete even when no group fit and its line list is
                // empty.
                shippingPackingDetail.CARTON_QTY = shippingPackingDetail.CARTON_QTY + i;
                shippingPackingDetail.CARTON_STATUS = CartonStatus.Complete;
                this._shippingPacking.packingdetail.Add(shippingPackingDetail);
                //Empty
                if(this._pickDetails.Any() == false)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// 正常步骤的组托
        /// </summary>
        /// <param name="containerModel"></param>
        private void ProcessMixPattalData(container containerModel)
        {
            // As above, i stays 1 and adds one carton to this pallet.
            int i = 1;
            //Actionobject
            decimal vol1 = GetContainerPalletVolume(containerModel); 
            var actionObjectCapacity = this._processData.ToDictionary(n => n.Key, n => n.Value.Select(p => p.ALLOCATED_QTY).First().GetValueOrDefault());
            decimal actionCapacity = vol1;

            ShippingPackingDetailEditDTO shippingPackingDetail = new ShippingPackingDetailEditDTO()
            {
                SHIPPING_ORDER_ID = this._orderId,
                CONTAINER_ID = containerModel.CONTAINER_ID,
                CONTAINER_TYPE = containerModel.CONTAINER_TYPE,
                packingdetaillist = new List<ShippingPackingDetailListEditDTO>()
            };

            // This is the same greedy fill as the multi-pallet overload, but for one pallet only,
            // with no null check and no container check.
            foreach (var key in actionObjectCapacity.OrderByDescending(n => n.Value))
            {
                //Pickdetail list
                var tempPick = this._processData[key.Key];

                decimal? qty = tempPick.Sum(n => n.PICKED_QTY);
                decimal? packQty = tempPick.First().PACK_QTY;
                // This counts the packs left to place, rounded up, and gives 0 when nothing is
                // picked or a size is null.
                decimal num = Math.Ceiling(qty / packQty ?? 0);
                if (num == 0)
                {
                    continue;
                }

                decimal capacityPerObject = key.Value;
                // This counts the whole packs of this group that fit in the remaining capacity.
                decimal actionCapacityTemp = Math.Truncate(actionCapacity / capacityPerObject);
                if (actionCapacityTemp == 0)
                {
                    continue;
                }

                shipping_pick_detail pickModel = tempPick.First();
                decimal need = num >= actionCapacityTemp ? actionCapacityTemp : num;

                shippingPackingDetail.packingdetaillist.Add(new ShippingPackingDetailListEditDTO()
                {
                    GUID = CommonMethod.GenerateGUID(),
                    OWNER_ID = pickModel.SKU_OWNER_ID,
                    SKU_ID = pickModel.SKU_ID,
                    SKU_NAME = pickModel.SKU_NAME,
                    PACK_ID = pickModel.PACK_ID,
                    UOM_ID = pickModel.UOM_ID,
                    EA_UOM_ID = pickModel.EA_UOM_ID,
                    PACK_QTY = pickModel.PACK_QTY,
                    CONTAINER_ID = shippingPackingDetail.CONTAINER_ID,
                    CONTAINER_TYPE = shippingPackingDetail.CONTAINER_TYPE,
                    PACKING_QTY = need,
                    SPDL_UDF5 = pickModel.PICK_UDF5,
                    CREATED_BY = this._loginUser.UserID,
                    UPDATED_DATE = DateTime.Now,
                    CREATED_DATE = DateTime.Now,
                    UPDATED_BY = this._loginUser.UserID,
                    SPDL_UDF2 = (num > actionCapacityTemp ? (actionCapacityTemp * pickModel.PACK_QTY).GetValueOrDefault().ToString("F2") : tempPick.Sum(n => n.PICKED_QTY).GetValueOrDefault().ToString("F2"))
                });

                // This is the base-unit quantity to draw from this group's pick details.
                decimal remain = need * pickModel.PACK_QTY ?? 0;
                foreach (var item in OrderByPickDetail(tempPick))
                {
                    if (remain == 0)
                    {
                        break;
                    }
                    decimal? qty1 = item.PICKED_QTY / item.PACK_QTY;
                    decimal pickQty = qty1 * item.ALLOCATED_QTY ?? 0;
                    decimal take = Math.Min(remain, item.PICKED_QTY ?? 0);
                    remain -= take;
                    // When the detail's full load would not fit, the pallet is marked full after
                    // taking from it.
                    if (actionCapacity > pickQty)
                    {
                        actionCapacity = CommonMethod.GetDecReduce(actionCapacity, Math.Ceiling((take / item.PACK_QTY) ?? 0) * item.ALLOCATED_QTY);
                        item.PICKED_QTY = CommonMethod.GetDecReduce(item.PICKED_QTY - take);
                    }
                    else
                    {
                        item.PICKED_QTY = CommonMethod.GetDecReduce(item.PICKED_QTY - take);
                        actionCapacity = 0;
                    }
                    if (item.PICKED_QTY < 0)
                    {
                        item.PICKED_QTY = 0;
                    }
                }
                // Emptied details are removed so the strategy overload can see whether goods
                // remain.
                this._pickDetails = this._pickDetails.Where(n => n.PICKED_QTY > 0).ToList();
                if (actionCapacity == 0)
                {
                    break;
                }

                if (this._pickDetails.Any() == false)
                {
                    break;
                }
            }
            shippingPackingDetail.CARTON_QTY = shippingPackingDetail.CARTON_QTY + i;
            shippingPackingDetail.CARTON_STATUS = CartonStatus.Complete;
            // The pallet is appended whether or not anything was placed. The strategy overload
            // detects a pallet where nothing was placed.
            this._shippingPacking.packingdetail.Add(shippingPackingDetail);
        }

        private IOrderedEnumerable<shipping_pick_detail> OrderByPickDetail(List<shipping_pick_detail> tempPickProcess)
        {
            // Details with the largest per-pack capacity are drawn down first, and among equals
            // the largest picked quantities go first.
            return tempPickProcess.OrderByDescending(n => n.ALLOCATED_QTY).ThenByDescending(n => n.PICKED_QTY);
        }

        /// <summary>
        /// 处理多状态的混托
        /// </summary>
        /// <param name="strategy"></param>
        /// <param name="containerModel"></param>
        /// <exception cref="BusinessException"></exception>
        private void ProcessMixPattalData(group_support_strategy strategy, container containerModel, bool isCheckMixContainer = true)
        {
            if (containerModel == null)
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R($"出库订单{this._order.SHIPPING_ORDER_ID},尾盘组托时,组托容器不存在"));
            }
            if (isCheckMixContainer)
            {
                CheckMixContainer(containerModel);
            }
            // Pallets are built on the same container until every pick detail is fully placed.
            while (this._pickDetails.Any())
            {
                // The picked total is recorded to detect a pass that placed nothing.
                decimal? pickedBefore = this._pickDetails.Sum(n => n.PICKED_QTY);
                ProcessMixPattalData(containerModel);
                // If goods remain but no quantity moved, the remainder can never fit. The
                // exception stops what would otherwise be an endless loop.
                if (this._pickDetails.Any() && this._pickDetails.Sum(n => n.PICKED_QTY) == pickedBefore)
                {
                    throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R($"出库订单{this._order.SHIPPING_ORDER_ID},组托时,剩余货物无法装入组托容器"));
                }
                // ProcessSencondContainer is called only when goods are left after a pallet,
                // before the next pass.
                if (this._pickDetails.Any())
                {
                    ProcessSencondContainer(strategy);
                }
            }
        }
    }
}
