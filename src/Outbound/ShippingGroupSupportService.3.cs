/*
 * Decides how an outbound order's remaining pick details are placed on pallets and appends each
 * resulting packing record to _shippingPacking. ProcessMixByStrategy runs a fixed series of
 * stages: a bulk-goods container, the strategy's first container, its second container, a
 * container chosen for a single size, then a tail pallet. It returns as soon as _pickDetails is
 * empty after a stage. Most stages first rebuild _processData from the current _pickDetails. The
 * volume checks compare a container's pallet volume with the remaining volume, computed as case
 * count times ALLOCATED_QTY.
 */
using Newtonsoft.Json;
using Quantum.Applications;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.Contract.WMS7.DTO.Import;
using SCM.Contract.WMS7.DTO.Query.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Outbound
{
    /// <seealso cref="SCM.WMS7.Service.IService.IShippingGroupSupportService" />
    public partial class ShippingGroupSupportService : IShippingGroupSupportService
    {
        /// <summary>
        /// 处理无大件的混托
        /// </summary>
        /// <param name="containerModel">托盘</param>
        /// <exception cref="BusinessException"></exception>
        private void ProcessMixByS03StrategyEach(container containerModel)
        {
            // Added to CARTON_QTY of every packing record built here, so each record counts as one
            // carton.
            decimal packedSize = 1;

            #region 重新分组
            // Groups by PICK_UDF1 rather than SKU_ID. The key is turned into a string to fit the
            // dictionary type held by _processData.
            _processData = _pickDetails.GroupBy(n => n.PICK_UDF1).ToDictionary(n => n.Key.ToString(), n => n.ToList());//重新分组
            #endregion
            #region 容器校验
            // A missing container stops the whole tail-pallet grouping with a business error that
            // names the order.
            if (containerModel == null)
            {
                throw new BusinessException(C.R("出库订单" + _order.SHIPPING_ORDER_ID + ",尾盘组托时,组托容器不存在"));
            }
            CheckMixContainer(containerModel);
            var containerVolume = GetContainerPalletVolume(containerModel);
            #endregion
            #region 按体积外排序组托
            // Iterates a snapshot ordered by the first detail's ALLOCATED_QTY, largest first. That
            // one value is then used for every detail in the group.
            foreach (var itemOrder in _processData.ToDictionary(n=>n.Key,n=>n.Value.First().ALLOCATED_QTY.GetValueOrDefault()).OrderByDescending(n=>n.Value))
            {
                var skuPickDetails = _processData[itemOrder.Key];
                // Groups with a single detail, and groups whose summed volume exceeds the pallet,
                // are skipped and stay in _pickDetails unchanged.
                if (skuPickDetails.Count > 1 && CheckContainerVolumeByPickDetail(containerModel, skuPickDetails))
                {
                    // Each detail's cap is computed against the whole pallet volume.
                    decimal totalVolume = containerVolume;
                    ShippingPackingDetailEditDTO newOneStrategy = new ShippingPackingDetailEditDTO();
                    newOneStrategy.SHIPPING_ORDER_ID = _orderId;
                    newOneStrategy.CONTAINER_ID = containerModel.CONTAINER_ID;
                    newOneStrategy.CONTAINER_TYPE = containerModel.CONTAINER_TYPE;
                    newOneStrategy.packingdetaillist = new List<ShippingPackingDetailListEditDTO>();
                    var partialPickDetails = new HashSet<shipping_pick_detail>();
                    foreach (var itemPickDetail in skuPickDetails)
                    {
                        // Picked quantity in cases, rounded up: PICKED_QTY 25 with PACK_QTY 10
                        // gives 2.5, so 3 cases.
                        decimal caseQty = Math.Ceiling((itemPickDetail.PICKED_QTY / itemPickDetail.PACK_QTY).GetValueOrDefault());
                        decimal allocatedQty = itemOrder.Value;
                        // Number of cases of this size that fit on the pallet: volume 100 and
                        // ALLOCATED_QTY 30 give 3.33, truncated to 3.
                        decimal allocatedQtyCeiling = Math.Truncate(totalVolume / allocatedQty);//尺寸上限承托
                        newOneStrategy.packingdetaillist.Add(new ShippingPackingDetailListEditDTO
                        {
                            GUID = CommonMethod.GenerateGUID(),
                            OWNER_ID = itemPickDetail.SKU_OWNER_ID,
                            SKU_ID = itemPickDetail.SKU_ID,
                            SKU_NAME = itemPickDetail.SKU_NAME,
                            PACK_ID = itemPickDetail.PACK_ID,
                            UOM_ID = itemPickDetail.UOM_ID,
                            EA_UOM_ID = itemPickDetail.EA_UOM_ID,
                            PACK_QTY = itemPickDetail.PACK_QTY,
                            CONTAINER_ID = newOneStrategy.CONTAINER_ID,
                            CONTAINER_TYPE = newOneStrategy.CONTAINER_TYPE,
                            CREATED_BY = _loginUser.UserID,
                            UPDATED_DATE = DateTime.Now,
                            CREATED_DATE = DateTime.Now,
                            UPDATED_BY = _loginUser.UserID,
                            PACKING_QTY = caseQty > allocatedQtyCeiling ? allocatedQtyCeiling : caseQty
                        });
                        // On overflow only the capped cases are packed. With 5 cases and a cap of
                        // 3, PICKED_QTY 50 at PACK_QTY 10 drops to 20, and the detail is kept for
                        // later packing.
                        if (caseQty > allocatedQtyCeiling)
                        {
                            itemPickDetail.PICKED_QTY = itemPickDetail.PICKED_QTY - allocatedQtyCeiling * itemPickDetail.PACK_QTY;
                            partialPickDetails.Add(itemPickDetail);
                        }

                    }
                    // Only fully packed details are removed, matched by PICK_ID. Partially packed
                    // ones stay in _pickDetails with their reduced PICKED_QTY.
                    var pickIds = skuPickDetails.Where(n => !partialPickDetails.Contains(n)).Select(n => n.PICK_ID).ToList();
                    _pickDetails = _pickDetails.Where(n => !pickIds.Contains(n.PICK_ID)).ToList();

                    newOneStrategy.CARTON_QTY = newOneStrategy.CARTON_QTY + packedSize;
                    newOneStrategy.CARTON_STATUS = CartonStatus.Complete;
                    _shippingPacking.packingdetail.Add(newOneStrategy);
                }
            }
            #endregion
        }


        /// <summary>
        /// 计算容器内多个货品体积
        /// </summary>
        /// <param name="pickDetails">拣货明细</param>
        private decimal GetSurplusSkuTotalVolume(List<shipping_pick_detail> pickDetails)
        {
            // Adds unrounded case counts times ALLOCATED_QTY for each detail: 15 picked at
            // PACK_QTY 10 and ALLOCATED_QTY 20 adds 30. A null field makes that term null, and Sum
            // skips null terms.
            return pickDetails.Sum(n => (n.PICKED_QTY / n.PACK_QTY) * n.ALLOCATED_QTY).GetValueOrDefault();
        }

        /// <summary>
        /// 计算容器内多个货品体积
        /// </summary>
        private decimal GetSurplusSkuTotalVolume()
        {
            decimal result = 0;
            decimal pickedQty = 0;
            // Sums picked quantity per SKU, then rounds the cases up once. Details of 7 and 8 at
            // PACK_QTY 10 give 2 cases, times ALLOCATED_QTY 20 gives 40. The first detail's
            // PACK_QTY and ALLOCATED_QTY stand for the whole SKU.
            foreach (var info in _pickDetails.GroupBy(n => n.SKU_ID))
            {
                if (info.Count() > 0)
                {
                    pickedQty = info.Sum(n => n.PICKED_QTY).GetValueOrDefault();
                    result = result + (Math.Ceiling(pickedQty / info.First().PACK_QTY.GetValueOrDefault()) * info.First().ALLOCATED_QTY).GetValueOrDefault();
                }
            }
            return result;
        }

        /// <summary>
        /// 校验剩余货品尺寸是否能放入指定托盘(用于尾单判断)
        /// </summary>
        /// <param name="containerModel">托盘类型</param>
        /// <returns>会</returns>
        private bool CheckContainerVolume(container containerModel)
        {
            decimal totalvolume = GetSurplusSkuTotalVolume();
            // True when the pallet volume is at least the remaining volume, so an exact match
            // counts as fitting.
            return GetContainerPalletVolume(containerModel) >= totalvolume;

        }

        /// <summary>
        /// 校验剩余货品尺寸是否能放入指定托盘(用于尾单判断)
        /// </summary>
        /// <param name="containerModel">托盘类型</param>
        /// <returns>会</returns>
        private bool CheckContainerVolumeByPickDetail(container containerModel, List<shipping_pick_detail> pickDetails)
        {
            // Same test as CheckContainerVolume, but over only the given details and using
            // unrounded case counts.
            decimal totalvolume = GetSurplusSkuTotalVolume(pickDetails);
            return GetContainerPalletVolume(containerModel) >= totalvolume;

        }

        /// <summary>
        /// 按规则分配出库单
        /// </summary>
        /// <param name="strategy">组托策略</param>
        private void ProcessMixByStrategy(group_support_strategy strategy, bool isProcessSurplusCaseQty = false)
        {
            container bigContainer = null;
            var skuids = _pickDetails.Select(n => n.SKU_ID).Distinct().ToList();
            // If even one remaining SKU is bulk goods, all remaining details are offered first to
            // the strategy's big-SKU container, not just the bulk ones.
            if (_ownerInfo.GetSkuRules(Owner.SKU_OWNER_ID, skuids.ToArray()).Any(n => n.IS_BULK_GOODS == "Y"))
            {
                _processData = _pickDetails.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());

                #region 找到大件优先容器组托
                bigContainer = _containers.FirstOrDefault(n => n.CONTAINER_ID == strategy.BIG_SKU_FIRST_CONTAINER_ID);
                ProcessPattalData(bigContainer, isProcessSurplusCaseQty, true);
                if (!_pickDetails.Any())
                {
                    return;
                }
                #endregion
            }

            var baseContainer = _containers.FirstOrDefault(n => n.CONTAINER_ID == strategy.SKU_FIRST_CONTAINER_ID);
            // Rebuilt after the bulk stage so the grouping matches whatever _pickDetails now
            // holds.
            _processData = _pickDetails.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());

            #region 组一托直接结束

            ProcessPattalData(baseContainer, isProcessSurplusCaseQty, true);
            if (!_pickDetails.Any())
            {
                return;
            }
            #endregion

            #region 货品指定容器组托
            ProcessSencondContainer(strategy);
            if (!_pickDetails.Any())
            {
                return;
            }
            #endregion

            #region 货品第二指定容器，尺寸组托
            // This stage runs only when every remaining detail shares one PICK_UDF5 value. Its
            // container comes from the first remaining SKU's rule, and _processData is not rebuilt
            // before it.
            if (CheckSurplusSkuOnlySize())
            {
                ProcessMixPattalData(strategy, GetSpecialContainer(), false);
                if (!_pickDetails.Any())
                {
                    return;
                }
            }
            #endregion
            #region 剩余货品，不规则
            // Leftovers go to a tail pallet on the base container only when the rule's
            // IS_TAILBOX_PALLET flag is "Y". Otherwise they remain in _pickDetails.
            if (_groupSupportRule.IS_TAILBOX_PALLET == "Y")
            {
                _processData = _pickDetails.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());
                ProcessMixPattalData(strategy, baseContainer, true);
            }
            #endregion
        }

        /// <summary>
        /// 货品指定第二托盘
        /// </summary>
        /// <param name="strategy">组托策略</param>
        private void ProcessSencondContainer(group_support_strategy strategy)
        {
            var secContainer = _containers.FirstOrDefault(n => n.CONTAINER_ID == strategy.SKU_SECOND_CONTAINER_ID);
            decimal skuSecondContainerMaxVolum = GetContainerPalletVolume(secContainer);
            decimal surplusGroupProSurplusSkuTotalVolume = GetSurplusSkuTotalVolume();
            // If the remaining volume exceeds the second container's capacity, this stage does
            // nothing.
            if (skuSecondContainerMaxVolum >= surplusGroupProSurplusSkuTotalVolume)
            {
                _processData = _pickDetails.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());

                #region 找到托盘最小尺寸
                decimal skuSecondContainerMinVolum = GetMinPalletVolume(secContainer);
                #endregion
                // A remainder of at least the pallet's minimum volume is mixed onto the second
                // container. Smaller remainders go to CTNContainerProcess: with a minimum of 20, a
                // remaining 15 goes there.
                if (surplusGroupProSurplusSkuTotalVolume >= skuSecondContainerMinVolum)
                {

                    ProcessMixPattalData(strategy, secContainer, true);
                }
                else
                {
                    CTNContainerProcess(true);
                }
            }
        }

        /// <summary>
        /// 选中托盘，
        /// </summary>
        private container GetSpecialContainer()
        {
            #region 组托尺寸是否满足
            // Only the first remaining detail's SKU decides the container. ProcessMixByStrategy
            // calls this only after checking that _pickDetails is not empty, so First has an
            // element.
            string skuId = _pickDetails.First().SKU_ID;
            var tempRuleDetail = _skuContainerDetail[skuId];
            if (string.IsNullOrEmpty(tempRuleDetail.CONTAINER_ID))
            {
                throw new BusinessException(C.R("组托货品" + skuId + "，没有维护托盘信息"));
            }
            #endregion
            // First throws if no entry in _containers has the rule's CONTAINER_ID.
            return _containers.First(n => n.CONTAINER_ID == tempRuleDetail.CONTAINER_ID);
        }

        /// <summary>
        /// 检查剩余货品尺寸是否有混合
        /// </summary>
        /// <returns>是</returns>
        private bool CheckSurplusSkuOnlySize()
        {
            // An empty _pickDetails yields zero keys, so the result is false.
            return _pickDetails.GroupBy(n => n.PICK_UDF5).ToDictionary(n => n.Key, n => n.ToList()).Keys.Count == 1;
        }

        /// <summary>
        /// Same PICK_UDF5 grouping as CheckSurplusSkuOnlySize, but returns the groups themselves
        /// instead of testing their count.
        /// </summary>
        private Dictionary<string, List<shipping_pick_detail>> BuildSurplusSkuSamePack()
        {
            return _pickDetails.GroupBy(n => n.PICK_UDF5).ToDictionary(n => n.Key, n => n.ToList());
        }
    }
}
