/*
 * Groups outbound pick details into packing units. FullCaseQtyAndVolume writes each detail's
 * volume into ALLOCATED_QTY, its pack size into PACK_QTY and its dimensions into PICK_UDF5.
 * SetContainer narrows _transportContainers down to the containers that SKU rules and strategies
 * name. process groups the shared _pickDetails into _processData, using the SKU, dimension string,
 * volume or LOT values set above. ProcessSpecialData removes the cases it handles from
 * _pickDetails, and the remainder is mixed by strategy S01 or S02. Each stage returns early once
 * _pickDetails is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.List;

namespace SCM.WMS7.Service.Outbound
{
    public partial class ShippingGroupSupportService : IService.IShippingGroupSupportService
    {
        /// <summary>
        /// 特殊体积数量超出的组板
        /// </summary>
        /// <param name="detail"></param>
        private void ProcessSameSizeDetail(ShippingPackingDetailEditDTO detail)
        {
            // Only details still marked "Big" are reconsidered; others keep their container.
            if (detail.CONTAINER_TYPE == "Big")
            {
                var sizeCol = detail.packingdetaillist.Select(n => n.SPDL_UDF5).Distinct().ToList();
                // Distinct collapses the lines' sizes, so a count of one means every line shares
                // the same non-empty size, e.g. sizes {"A","A"} qualify but {"A",""} do not.
                if (sizeCol.Count() == 1 && !string.IsNullOrEmpty(sizeCol.First()))
                {
                    var skuId = detail.packingdetaillist.First().SKU_ID;
                    // The indexer throws KeyNotFoundException when the first line's SKU has no
                    // container rule.
                    var tempRuleDetail = _skuContainerDetail[skuId];
                    // First throws unless the rule's container is in _containers, which is why
                    // SetContainer must run before this.
                    var tempContainer = _containers.First(n => n.CONTAINER_ID == tempRuleDetail.CONTAINER_ID);
                    detail.CONTAINER_TYPE = tempContainer.CONTAINER_TYPE;
                    detail.CONTAINER_ID = tempContainer.CONTAINER_ID;
                    foreach (var item in detail.packingdetaillist)
                    {
                        item.CONTAINER_TYPE = tempContainer.CONTAINER_TYPE;
                        item.CONTAINER_ID = tempContainer.CONTAINER_ID;
                        item.SPDL_UDF5 = string.Empty;//如果改为CTN箱子，则清空拣货明细表中的UDF5
                    }
                }
            }
        }

        private void CheckStratery()
        {
            // Grouping cannot proceed without at least one strategy for the owner.
            if (!GroupSupportStrateies.Any())
            {
                throw new BusinessException(C.R($"货主代码{Owner.OWNER_ID},出库组托策略没有维护"));
            }
        }

        private void SetContainer()
        {
            // The list may hold duplicates after the additions below; Contains in the final filter
            // is unaffected by them.
            List<string> containerIds = _skuContainerDetail.Values.Select(n => n.CONTAINER_ID).Distinct().ToList();
            foreach (var item in GroupSupportStrateies)
            {
                if (!string.IsNullOrEmpty(item.BIG_SKU_FIRST_CONTAINER_ID))
                {
                    containerIds.Add(item.BIG_SKU_FIRST_CONTAINER_ID);
                }

                if (!string.IsNullOrEmpty(item.SKU_FIRST_CONTAINER_ID))
                {
                    containerIds.Add(item.SKU_FIRST_CONTAINER_ID);
                }

                if (!string.IsNullOrEmpty(item.SKU_SECOND_CONTAINER_ID))
                {
                    containerIds.Add(item.SKU_SECOND_CONTAINER_ID);
                }
            }

            // CTN is always kept available, whatever the rules and strategies name.
            containerIds.Add("CTN");

            _containers = _transportContainers.Where(n => containerIds.Contains(n.CONTAINER_ID)).ToList();
        }



        /// <summary>
        /// For every pick detail, loads packaging data for its owner and SKU and overwrites three
        /// fields used later for grouping.
        /// </summary>
        private void FullCaseQtyAndVolume()
        {
            var start = 1;
            foreach (var item in _pickDetails)
            {
                _skuPackService.SetData(item.SKU_OWNER_ID, item.SKU_ID);
                var packDetail = _skuPackService.GetPackDetail("3");
                if (packDetail == null)
                {
                    // A detail without packaging data stops the whole grouping.
                    throw new BusinessException(C.R($"组托货品{item.SKU_ID}，没有维护包装信息"));
                }
                var volume = GetVolumeByOwner(packDetail.WIDTH, packDetail.LENGTH, packDetail.HEIGHT);
                // Volume precedence: the computed volume if nonzero, else the stored VOLUME if
                // nonzero, else 1; e.g. dimensions giving 0 with VOLUME 2.5 yield 2.5, and both
                // zero yields 1.
                item.ALLOCATED_QTY = (volume == 0 ? packDetail.VOLUME == null || packDetail.VOLUME == 0 ? start : packDetail.VOLUME : volume) ?? 0;
                // A missing or non-positive pack quantity becomes 1, so the division in
                // SingleSkuProcess never divides by zero.
                item.PACK_QTY = (packDetail.PACK_QTY ?? 0) > default(decimal) ? packDetail.PACK_QTY.Value : 1;
                item.PICK_UDF5 = $"{packDetail.WIDTH};{packDetail.LENGTH};{packDetail.HEIGHT}";//临时记录下托盘尺寸,P002规则必须要用到
            }
        }

        private void process()
        {
            // Keeps earlier results when called again and only creates the containers on first
            // use.
            if (_processData == null)
            {
                _processData = new Dictionary<string, List<shipping_pick_detail>>();
            }
            if (_shippingPacking == null)
            {
                _shippingPacking = new ShippingPackingEditDTO();
                _shippingPacking.packingdetail = new List<ShippingPackingDetailEditDTO>();
            }
            //是其他规则
            if (_groupSupportRule.IS_MIX_SKU == "Y")
            {
                _processData = _pickDetails.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());
                ProcessSpecialData();
                if (!_pickDetails.Any())
                {
                    return;
                }



                //判断是否只剩下不同尺寸的同个货品
                if (CheckSurplusSkuOnlySize())
                {
                    // Groups by the dimension string, so lines of the same SKU with different
                    // sizes form separate groups.
                    _processData = _pickDetails.GroupBy(n => n.PICK_UDF5).ToDictionary(n => n.Key, n => n.ToList());
                    SingleSkuProcess();
                    return;
                }

                //判断没有相同的货品
                var strategy2 = _groupSupportStrategies.First(n => n.GROUP_SUPPORT_STRATEGY_ID == "S02");
                if (strategy2.IS_SAME_PACKING == "Y")
                {
                    // Groups by the volume stored in ALLOCATED_QTY, turned into a string key so
                    // details of equal volume can be packed together.
                    _processData = _pickDetails.GroupBy(n => n.ALLOCATED_QTY).ToDictionary(n => n.Key.ToString(), n => n.ToList());
                    ProcessSpecialData();
                    if (!_pickDetails.Any())
                    {
                        return;
                    }
                }

                //判断只有相同货品能满足箱
                if (CheckSurplusSkuOnlySize())
                {
                    _processData = _pickDetails.GroupBy(n => n.PICK_UDF5).ToDictionary(n => n.Key, n => n.ToList());
                    SingleSkuProcess();
                    return;
                }



                ProcessMixByStrategy(strategy2);

                return;
            }
            //是同规则
            if (_groupSupportRule.IS_MIX_LOT_ATTRIBUTE == "Y")
            {
                // Lot attributes may mix, so grouping is by SKU only and strategy S01 mixes the
                // rest.
                _processData = _pickDetails.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());
                ProcessSpecialData(true);
                if (!_pickDetails.Any())
                {
                    return;
                }
                var strategy1 = _groupSupportStrategies.First(n => n.GROUP_SUPPORT_STRATEGY_ID == "S01");
                ProcessMixByStrategy(strategy1);

                return;
            }
            // Default rule keeps lots apart by grouping on LOT before applying S01.
            _processData = _pickDetails.GroupBy(n => n.LOT).ToDictionary(n => n.Key, n => n.ToList());
            ProcessSpecialData(true);
            if (!_pickDetails.Any())
            {
                return;
            }
            var strategy = _groupSupportStrategies.First(n => n.GROUP_SUPPORT_STRATEGY_ID == "S01");
            ProcessMixByStrategy(strategy);

        }
        /// <summary>
        /// 单一货品处理
        /// </summary>
        private void SingleSkuProcess()
        {
            //单个货品，特殊箱
            ProcessSpecialData(true);
            if (!_pickDetails.Any())
            {
                return;
            }
            var firstSku = _pickDetails.First();
            // Total picked quantity over pack size gives the number of packs, e.g. 25 picked with
            // PACK_QTY 10 gives 2.5, rounded up to 3.
            var packCount = _pickDetails.Sum(n => n.PICKED_QTY) / firstSku.PACK_QTY;
            var boardCount = Math.Ceiling(packCount.GetValueOrDefault());
            var rule = _skuContainerDetail[firstSku.SKU_ID];
            var strategy = _groupSupportStrategies.First(n => n.GROUP_SUPPORT_STRATEGY_ID == "S01");
            ProcessMixByStrategy(strategy, true);
        }

        /// <summary>
        /// Regroups the remaining details by SKU, then fills the big-goods container when any of
        /// the SKUs is bulk goods, and then the first container; each pass stops when nothing is
        /// left.
        /// </summary>
        private void ProcessMixByS03Strategy(group_support_strategy strategy, bool isProcessSurplusCaseQty = false)
        {
            _processData = _pickDetails.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());
            container container = null;
            var skuIds = _processData.Keys.ToArray();
            var rules = _ownerInfo.GetSkuRules(Owner.SKU_OWNER_ID, skuIds.ToArray()).ToArray();
            //是否大件
            if (rules.Any(n => n.IS_BULK_GOODS == "Y") && !string.IsNullOrEmpty(strategy.BIG_SKU_FIRST_CONTAINER_ID))
            {
                // FirstOrDefault yields null when the strategy's container is not among
                // _containers.
                container = _containers.FirstOrDefault(n => n.CONTAINER_ID == strategy.BIG_SKU_FIRST_CONTAINER_ID);
                ProcessMixByS03StrategyEach(container);
                if (!_pickDetails.Any())
                {
                    return;
                }
            }

            if (!string.IsNullOrEmpty(strategy.SKU_FIRST_CONTAINER_ID))
            {
                var tempContainer = _containers.FirstOrDefault(n => n.CONTAINER_ID == strategy.SKU_FIRST_CONTAINER_ID);
                ProcessMixByS03StrategyEach(tempContainer);
                if (!_pickDetails.Any())
                {
                    return;
                }
            }
        }
    }
}
