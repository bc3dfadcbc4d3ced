/*
 * Works out how a shipping order's picked goods are grouped onto pallets and cartons, sharing the
 * class fields _pickDetails, _processData, _skuContainerDetail, _containers and _shippingPacking
 * between its steps. SameContainerProcess tags each pick detail's PICK_UDF1 with a size key built
 * from its rule container's dimensions, and ProcessSameSizePattalData matches _processData keys
 * against containers in that same concatenated form. CTNContainerProcess rebuilds _processData by
 * PICK_UDF5, packs each group into one CTN carton and drops the consumed pick details. The
 * remaining methods turn carton counts or volumes into pallet counts, failing with a
 * BusinessException when required container settings are missing.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CoreModelV3;
using Quantum.FrameWorkCore.CoreV4;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Tools;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.Contract.WebApi;
using SCM.TMS7.DTO.DB;
using SCM.TMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.DynamicInfo;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Import;
using SCM.WMS7.DTO.Mapper;
using SCM.WMS7.DTO.Print;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Dynamic;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Returns;
using SCM.WMS7.Service.StaticData;
using SCM.WMS7.Service.Stock;
using SCM.WMS7.Service.Wrapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;

namespace SCM.WMS7.Service.Outbound
{
    public partial class ShippingGroupSupportService
    {
        /// <summary>
        /// 组托流程:
        /// 1、出库订单有换托条码时,根据换托品匹配其他sku
        /// 2、没有换托品、分配明细中有收容容器时, 根据收容容器匹配sku(简称:shipping_pick_detail.PICK_UDF5)
        /// 3、没有换托品、没有收容容器时
        /// 原商品箱规是6支/箱时，SKU用6进行统计：6支，12支，18支
        /// 原商品箱规是100支/箱时，SKU用100进行统计：100支，200支。按此方式统计，例如订单数量是350支/空箱分摊组托，组托5个托，平均每个托上是70
        /// </summary>
        private void SameContainerProcess()
        {
            List<string> skuIds = _pickDetails.Select(n => n.SKU_ID).Distinct().ToList();
            // One entry per matching SKU rule, not made distinct, so two SKUs on the same
            // container add it twice; the count check at the end relies on this.
            List<string> containerIds = _skuContainerDetail.Where(n => skuIds.Contains(n.Key)).Select(n => n.Value.CONTAINER_ID).ToList();
            var containerGroups = _containers.Where(n => containerIds.Contains(n.CONTAINER_ID)).ToList().GroupBy(n => new { CONTAINER_LENGTH = n.CONTAINER_LENGTH, CONTAINER_WIDTH = n.CONTAINER_WIDTH });
            Dictionary<string, List<container>> dictionary = new Dictionary<string, List<container>>();
            foreach (var group in containerGroups)
            {
                // Puts the smaller dimension first, so a 1000 by 1200 and a 1200 by 1000 container
                // get the same key and their groups merge below.
                string key = group.Key.CONTAINER_LENGTH > group.Key.CONTAINER_WIDTH ? $"{group.Key.CONTAINER_WIDTH}{group.Key.CONTAINER_LENGTH}" : $"{group.Key.CONTAINER_LENGTH}{group.Key.CONTAINER_WIDTH}";
                if (dictionary.ContainsKey(key))
                {
                    dictionary[key].AddRange(group.ToList());
                }
                else
                {
                    dictionary.Add(key, group.ToList());
                }
            }
            List<string> mergeSkuIds = null;
            foreach (KeyValuePair<string, List<container>> item in dictionary)
            {
                // Rebuilt for each size key, so a SKU is collected only under the key of its own
                // rule container.
                mergeSkuIds = new List<string>();
                List<string> containerIdsWter = item.Value.Select(n => n.CONTAINER_ID).Distinct().ToList();
                // Scans every rule, including SKUs not on this order; the filter on _pickDetails
                // below keeps only this order's SKUs.
                foreach (KeyValuePair<string, sku_container_rule_detail> detail in _skuContainerDetail)
                {
                    if (containerIdsWter.Contains(detail.Value.CONTAINER_ID))
                    {
                        mergeSkuIds.Add(detail.Key);
                    }
                }
                if (mergeSkuIds.Any())
                    _pickDetails.Where(n => mergeSkuIds.Contains(n.SKU_ID)).ToList().ForEach(n => n.PICK_UDF1 = item.Key);
            }
            // More container references than size keys means at least two SKUs share one size (or
            // a rule container is absent from _containers). For example, containers A, A, B of two
            // sizes give 3 > 2 and set the flag.
            if (containerIds.Count > dictionary.Keys.Count)
            {
                _isSurplusSkuSameContainer = true;
            }
        }
        /// <summary>
        /// 【无换托品】 使用容器 & 有分配的收容容器数据
        /// </summary>
        /// <param name="isCheckMixContainer">是否检验混托参数</param>
        private void CTNContainerProcess(bool isCheckMixContainer = true)
        {
            // Added once per PICK_UDF5 group, so each group becomes exactly one carton.
            int packageQty = 1;
            // Uses the fixed container id "CTN" and throws if it is not loaded.
            container containerModel = _containers.FirstOrDefault(n => n.CONTAINER_ID == "CTN");
            if (containerModel == null)
                throw new BusinessException(C.R($"出库订单{_order.SHIPPING_ORDER_ID}," + "尾盘组托时,组托容器不存在"));
            if (isCheckMixContainer)
                CheckMixContainer(containerModel);
            // Replaces _processData; pick details without PICK_UDF5 all fall into the empty-string
            // group.
            _processData = _pickDetails.GroupBy(n => n.PICK_UDF5 ?? string.Empty).ToDictionary(n => n.Key, n => n.ToList());
            foreach (var item in _processData)
            {
                ShippingPackingDetailEditDTO packingdetail = new ShippingPackingDetailEditDTO();
                packingdetail.SHIPPING_ORDER_ID = _orderId;
                packingdetail.CONTAINER_ID = containerModel.CONTAINER_ID;
                packingdetail.CONTAINER_TYPE = containerModel.CONTAINER_TYPE;
                packingdetail.packingdetaillist = new List<ShippingPackingDetailListEditDTO>();
                List<shipping_pick_detail> pickDetailWaits = _processData[item.Key];
                decimal? qty = 0; decimal packing_qty = 0;
                foreach (var pickGroup in pickDetailWaits.GroupBy(n => n.SKU_ID))
                {
                    shipping_pick_detail pickDetail = pickGroup.First();
                    qty = pickGroup.Sum(n => n.PICKED_QTY);
                    // Rounds up to whole boxes, e.g. 14 picked with PACK_QTY 6 gives 3; a null
                    // PACK_QTY makes the quotient null and the result 0.
                    packing_qty = Math.Ceiling((qty / pickDetail.PACK_QTY).GetValueOrDefault());
                    // SKUs that come to zero boxes get no packing line but are still zeroed below.
                    if (packing_qty != 0)
                        packingdetail.packingdetaillist.Add(new ShippingPackingDetailListEditDTO
                        {
                            GUID = CommonMethod.GenerateGUID(),
                            OWNER_ID = pickDetail.SKU_OWNER_ID,
                            SKU_ID = pickDetail.SKU_ID,
                            SKU_NAME = pickDetail.SKU_NAME,
                            PACK_ID = pickDetail.PACK_ID,
                            UOM_ID = pickDetail.UOM_ID,
                            EA_UOM_ID = pickDetail.EA_UOM_ID,
                            PACK_QTY = pickDetail.PACK_QTY,
                            CONTAINER_ID = packingdetail.CONTAINER_ID,
                            CONTAINER_TYPE = packingdetail.CONTAINER_TYPE,
                            PACKING_QTY = packing_qty,
                            //预存储实际取样数量
                            SPDL_UDF2 = qty.GetValueOrDefault().ToString("F2"),
                            CREATED_BY = _loginUser.UserID,
                            UPDATED_DATE = DateTime.Now,
                            CREATED_DATE = DateTime.Now,
                            UPDATED_BY = _loginUser.UserID
                        });
                }
                // Marks every pick detail in the group as consumed, which the filter at the end of
                // the method uses to remove them.
                foreach (shipping_pick_detail pickDetail in pickDetailWaits)
                {
                    pickDetail.PICKED_QTY = 0;
                }
                packingdetail.CARTON_QTY = packingdetail.CARTON_QTY + packageQty;
                packingdetail.CARTON_STATUS = CartonStatus.Complete;
                _shippingPacking.packingdetail.Add(packingdetail);
            }
            // Only pick details outside every processed group keep quantity, so later steps do not
            // pack the same goods twice.
            _pickDetails = _pickDetails.Where(n => n.PICKED_QTY > 0).ToList();
        }
        /// <summary>
        /// 【无换托品】使用系统维护的SKU组托比例信息
        /// </summary>
        /// <param name="isProcessSurplusCaseQty">非最大包装单位单独组托</param>
        private void ProcessSpecialData(bool isProcessSurplusCaseQty = true)
        {
            // Works on whatever grouping the caller left in _processData.
            foreach (KeyValuePair<string, List<shipping_pick_detail>> item in _processData)
            {
                List<string> skuIds = item.Value.Select(n => n.SKU_ID).Distinct().ToList();
                // Starts with an empty rule whose null minimum lets the first real rule replace
                // it.
                sku_container_rule_detail detail = new sku_container_rule_detail();
                foreach (KeyValuePair<string, sku_container_rule_detail> rule in _skuContainerDetail.Where(n => skuIds.Contains(n.Key)).ToDictionary(n => n.Key, n => n.Value))
                {
                    // Keeps the rule with the smallest MIN_GROUP_SUPPORT_QTY (earlier wins ties),
                    // e.g. minimums 10, 5, 8 select 5; once a minimum is set, later rules with a
                    // null minimum are skipped.
                    if (detail.MIN_GROUP_SUPPORT_QTY != null && !(detail.MIN_GROUP_SUPPORT_QTY > rule.Value.MIN_GROUP_SUPPORT_QTY))
                    {
                        continue;
                    }
                    detail = rule.Value;
                }
                //按配置的托盘箱规获取托盘数量
                if (string.IsNullOrEmpty(detail.CONTAINER_ID))
                {
                    // Reached when none of the group's SKUs has a rule, since the empty starting
                    // rule has no CONTAINER_ID.
                    throw new BusinessException(C.R($"组托货品{String.Join(",", skuIds)}，没有维护托盘信息"));
                }
                decimal sumNumber = 0;
                foreach (var group in item.Value.GroupBy(n => n.SKU_ID))
                {
                    if (group.Count() > 0)
                    {
                        decimal allQty = group.Sum(n => n.PICKED_QTY.GetValueOrDefault());
                        // Whole boxes per SKU, rounded up, e.g. 350 picked with PACK_QTY 100
                        // counts as 4.
                        sumNumber += Math.Ceiling(allQty / group.First().PACK_QTY.GetValueOrDefault());
                    }
                }
                // A null minimum makes this false, so the group is not palletised here.
                if (sumNumber >= detail.MIN_GROUP_SUPPORT_QTY)
                {
                    // Boxes per pallet as BOTTOMING_QTY times HEAPPLATE_QTY, e.g. 10 × 2 = 20.
                    decimal packageNumber = (detail.BOTTOMING_QTY * detail.HEAPPLATE_QTY).GetValueOrDefault();
                    // Full pallets only: 50 boxes at 20 per pallet gives 2, leaving 10.
                    decimal clacNumber = Math.Truncate(sumNumber / packageNumber);
                    if (isProcessSurplusCaseQty)
                    {
                        decimal surplus = sumNumber % packageNumber;
                        // With a minimum of 8 the 10 left-over boxes add a third pallet; with a
                        // minimum of 12 they do not.
                        if (surplus >= detail.MIN_GROUP_SUPPORT_QTY)
                        {
                            clacNumber = clacNumber + 1;
                        }
                    }
                    SuccessData(item.Value, detail.CONTAINER_ID, clacNumber, packageNumber);
                }
            }
        }
        private decimal GetMinPalletVolume(container containerModel)
        {
            decimal minPalletVolume = 0;
            // An unparsable CONTAINER_UDF5 leaves 0 and triggers the error below.
            decimal.TryParse(containerModel.CONTAINER_UDF5, out minPalletVolume);
            if (minPalletVolume == 0)
            {
                throw new BusinessException(C.R($@"托盘{containerModel.CONTAINER_ID},最小体积(CONTAINER_UDF5)不能为空"));
            }
            return minPalletVolume;
        }
        private decimal GetContainerPalletVolume(container containerModel)
        {
            decimal unitNumber = 0;
            decimal unitHeight = 0;
            // Transport mode "4" reads the multiplier from CONTAINER_UDF7 and the height from
            // CONTAINER_UDF9; other modes use CONTAINER_UDF3 and CONTAINER_HEIGHT.
            if (_transportModeId == "4")
            {
                decimal.TryParse(containerModel.CONTAINER_UDF7, out unitNumber);
                decimal.TryParse(containerModel.CONTAINER_UDF9, out unitHeight);
            }
            else
            {
                decimal.TryParse(containerModel.CONTAINER_UDF3, out unitNumber);
                unitHeight = containerModel.CONTAINER_HEIGHT.GetValueOrDefault();
            }
            // A missing or unparsable multiplier counts as 1.
            unitNumber = (unitNumber == 0) ? 1 : unitNumber;

            decimal containerNumber = GetVolumeByOwner(containerModel.CONTAINER_WIDTH, containerModel.CONTAINER_LENGTH, unitHeight);
            // Falls back to CONTAINER_VOLUME when the computed volume is zero, and to 1 when that
            // is also zero or null, so the result is never zero before the multiplier.
            containerNumber = (containerNumber == 0) ? ((containerModel.CONTAINER_VOLUME.GetValueOrDefault() == 0) ? 1 : containerModel.CONTAINER_VOLUME.GetValueOrDefault()) : containerNumber;
            return CommonMethod.GetDecMultiply(containerNumber * unitNumber);
        }
        /// <summary>
        /// 同尺寸托盘组托，体积大于最小混托体积时，算件，分摊后生成1个托盘（寄生托、转运托；最大包装单位单独生成）
        /// </summary>
        /// <param name="isProcessSurplusCaseQty">最大包装单位单独生成</param>
        private void ProcessSameSizePattalData(bool isProcessSurplusCaseQty = false)
        {
            container containerModel = null;
            foreach (KeyValuePair<string, List<shipping_pick_detail>> processItem in _processData)
            {
                // Groups with a single pick detail are left for other steps.
                if (processItem.Value.Count == 1)
                    continue;
                // Accepts the key in either width-length order; the first matching container wins.
                containerModel = _containers.FirstOrDefault(n => processItem.Key.Equals(n.CONTAINER_WIDTH.ToString() + n.CONTAINER_LENGTH.ToString()) || processItem.Key.Equals(n.CONTAINER_LENGTH.ToString() + n.CONTAINER_WIDTH.ToString()));
                if (containerModel == null)
                    throw new BusinessException(C.R($"出库订单{_order.SHIPPING_ORDER_ID}," + "同尺寸托盘组托时,组托容器不存在或类型不对"));
                //1、托盘最小体积
                decimal minPatllVolume = GetMinPalletVolume(containerModel);
                //2、托盘体积
                decimal containerPatllVolume = GetContainerPalletVolume(containerModel);
                //检测是否达到最小体积
                decimal? allocatedQty = processItem.Value.First().ALLOCATED_QTY;
                // Each line contributes boxes (PICKED_QTY / PACK_QTY) times ALLOCATED_QTY; lines
                // where any part is null drop out of the sum.
                decimal itemVolume = processItem.Value.Sum(n => (n.PICKED_QTY / n.PACK_QTY) * n.ALLOCATED_QTY).GetValueOrDefault();
                // Groups below the container's minimum volume are not palletised here.
                if (itemVolume >= minPatllVolume)
                {
                    decimal? pickedQty = processItem.Value.Sum(n => n.PICKED_QTY);
                    decimal palletItemNumber = Math.Ceiling((pickedQty / processItem.Value.First().PACK_QTY).GetValueOrDefault());
                    // Full pallets only, e.g. volume 2.5 on 1.0 per pallet gives 2.
                    decimal calcNumber = Math.Truncate(itemVolume / containerPatllVolume);
                    // Uses the first line's ALLOCATED_QTY for the whole group, e.g. 1.2 / 0.05
                    // gives 24.
                    decimal bottomingQty = Math.Ceiling(CommonMethod.GetDecDivide(containerPatllVolume / allocatedQty));
                    // Here the remainder is taken from itemVolume.
                    if (isProcessSurplusCaseQty && (itemVolume % containerPatllVolume) >= minPatllVolume)
                    {
                        // With the example above and a minimum of 0.4, the 0.5 remainder makes it
                        // 3 pallets; the flag defaults to false.
                        calcNumber = calcNumber + 1;
                    }
                    SuccessPalletData(processItem.Value, containerModel.CONTAINER_ID, calcNumber, bottomingQty);
                }
            }
        }
        /// <summary>
        /// 未分摊托盘,同尺寸托盘组托，体积大于最小混托体积时，分摊后生成1个托盘（非寄生托、转运托；最大包装单位单独生成）
        /// </summary>
        /// <param name="isProcessSurplusCaseQty">非最大包装单位单独生成 是否处理单个sku数量少于最小混托体积</param>
        /// <param name="isCheckMixContainer">是否检验混托参数</param>
        private void ProcessPattalData(container containerModel, bool isProcessSurplusCaseQty = false, bool isCheckMixContainer = true)
        {
            // Throws when the caller found no container for this order.
            if (containerModel == null)
                throw new BusinessException(C.R($"出库订单{_order.SHIPPING_ORDER_ID}," + "尾盘组托时,组托容器不存在或类型不对"));
            if (isCheckMixContainer)
                CheckMixContainer(containerModel);
            //1、托盘最小体积
            decimal minPatllVolume = GetMinPalletVolume(containerModel);
            //2、托盘体积
            decimal containerPatllVolume = GetContainerPalletVolume(containerModel);
            //3、待组托sku体积
            decimal surplusSkuTotalVolume = GetSurplusSkuTotalVolume();
            // Full pallets by volume, e.g. 3.7 on 1.5 per pallet gives 2.
            decimal containerNumber = Math.Truncate(CommonMethod.GetDecDivide(surplusSkuTotalVolume, containerPatllVolume));
            decimal surplusVolume = surplusSkuTotalVolume % containerPatllVolume;
            // The 0.7 remainder adds a pallet only when the flag is set and it reaches the
            // minimum, e.g. a minimum of 0.5 gives 3.
            if (isProcessSurplusCaseQty && surplusVolume >= minPatllVolume)
            {
                containerNumber = containerNumber + 1;
            }
            //4、获取最小取整数
            if (containerNumber > 0)
            {
                ProcessMixPattalData(containerModel, containerNumber, containerPatllVolume, isCheckMixContainer);
            }
        }
    }
}
