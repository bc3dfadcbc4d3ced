/*
 * Splits the stock-up records of one SKU at one location on a shipping order into pick quantities,
 * one box at a time, using the inventory serial numbers supplied for that location. Callers set
 * the Lorrovex service and the serial list, then call Init, then GetProcessData. GetProcessData
 * builds the split list once and caches it, and it also records an inventory key for each item
 * that carries the serial's case. GetExtraCondition hands back those keys. GetExtraMethod writes
 * shipping serial history for serialized SKUs. Unregistered orders yield an empty list, while
 * blank serial case IDs or no usable stock-ups raise BusinessException.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Extra;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy;
using SCM.WMS7.Service.Inv;

namespace SCM.WMS7.Service.CustomsDeclaration.Lorrovex
{
    public class GenerateShippingStockupDetailByInvSerial : IGenerateShippingStockupDetail, IShippingStockupDetailExtra
    {
        /// <summary>
        /// Null until the first GetProcessData call, then reused on every later call.
        /// </summary>
        List<RepeatKeyValuePair<shipping_stockup_detail, decimal>> processData;
        /// <summary>
        /// Serials grouped by CASE_ID. GenerateProcessData builds this before Filters and
        /// CalcProcessData read it.
        /// </summary>
        Dictionary<string, List<inv_serial>> invSerials;
        private LorrovexService lorrovexService;
        private CrudRepositoryBase repo;
        private CacheShippingOrderRelatedData shippingOrderData;
        private decimal pickQty;
        private List<inv_serial> invSerialsData;
        private CacheOwnerInfo ownerInfo;
        private InvKeyDTO invKey;
        private string skuId;
        /// <summary>
        /// Filled by CalcProcessData with one entry per produced item, pointing to a key whose case
        /// is that box's case.
        /// </summary>
        Dictionary<RepeatKeyValuePair<shipping_stockup_detail, decimal>, InvKeyDTO> processDataInvkeys;

        public GenerateShippingStockupDetailByInvSerial(CrudRepositoryBase repo, CacheShippingOrderRelatedData shippingOrderData, CacheOwnerInfo ownerInfo)
        {
            this.ownerInfo = ownerInfo;
            this.repo = repo;
            this.shippingOrderData = shippingOrderData;
        }

        public void SetLorrovexService(LorrovexService lorrovexService)
        {
            this.lorrovexService = lorrovexService;
        }

        public void SetInvSerialsData(List<inv_serial> invSerialsData)
        {
            this.invSerialsData = invSerialsData;
        }

        public void Init(InvKeyDTO invKey, decimal pickQty, string skuId)
        {
            this.invKey = invKey;
            this.pickQty = pickQty;
            this.skuId = skuId;
        }

        public List<RepeatKeyValuePair<shipping_stockup_detail, decimal>> GetProcessData()
        {
            // It is computed only on the first call, so SetLorrovexService, SetInvSerialsData and
            // Init must all be called before this.
            if (processData == null)
            {
                processData = GenerateProcessData();
            }
            return processData;
        }

        public InvKeyDTO GetExtraCondition(RepeatKeyValuePair<shipping_stockup_detail, decimal> stockup)
        {
            // Items without a recorded key fall back to the key passed to Init.
            if (!processDataInvkeys.ContainsKey(stockup))
            {
                return invKey;
            }
            return processDataInvkeys[stockup];
        }

        public UDFSettingDTO GetExtraUdf(RepeatKeyValuePair<shipping_stockup_detail, decimal> stockup)
        {
            return null;
        }

        public IAssignInv AssignInv { get { return null; } }

        /// <summary>
        /// The owner comes from the first order detail, with SKU_OWNER_ID preferred over OWNER_ID.
        /// Serial history is written only when the SKU rule's IS_SERIAL is "Y", and it passes every
        /// serial number given through SetInvSerialsData.
        /// </summary>
        public void GetExtraMethod(List<shipping_pick_detail> pickDetails)
        {
            var towOrderDetail = shippingOrderData.GetDetails().FirstOrDefault();
            //货主ID
            var shippingOrderDetailOwnerId = towOrderDetail.SKU_OWNER_ID ?? towOrderDetail.OWNER_ID;

            //判断库存序列号信息是否维护
            var skurule = ownerInfo.GetSkuRule(shippingOrderDetailOwnerId, skuId);
            if (skurule == null)
            {
                throw new BusinessException("货主:" + shippingOrderDetailOwnerId + "货品:" + skuId + "未获取到货品规则");
            }
            if ("Y".Equals(skurule.IS_SERIAL))
            {
                lorrovexService.CreateShippingHistorySerial(shippingOrderData, invKey, pickDetails, invSerialsData.Select(s => s.SERIAL_NO).ToList());
            }
        }

        /// <summary>
        /// The order of steps matters. Blank cases are rejected before grouping, and grouping must
        /// happen before Filters because Filters reads invSerials. The emptiness check runs after
        /// filtering, so it also catches stock-ups that were all filtered out.
        /// </summary>
        private List<RepeatKeyValuePair<shipping_stockup_detail, decimal>> GenerateProcessData()
        {
            //判断单据是否已经登记完成,如果没有登记完成则不需要返回库存
            if (!shippingOrderData.IsRegistered)
            {
                return new List<RepeatKeyValuePair<shipping_stockup_detail, decimal>>();
            }
            var shipping = shippingOrderData.GetOrder();
            shippingOrderData.GetDetails().FirstOrDefault();
            //获取备货日志
            var stockups = lorrovexService.SearchShippingDetailStockUp(shipping.SHIPPING_ORDER_ID, skuId, invKey.LOC);
            //检查库存序列号对应的箱是否存在空值
            CheckInvSerialCaseExist();
            //库存序列号按箱维度汇总
            invSerials = invSerialsData.GroupBy(g => g.CASE_ID).ToDictionary(t => t.Key, t => t.ToList());
            //备货清单的箱号勾选条件里不包含该库存序列号的箱号，则将该备货清单从备货清单集合中去除
            Filters(stockups);
            //检查备货清单集合是否为空
            CheckHasStockups(stockups);

            //‌按照明细备耗的明细的发运量与按装箱设置统计的装箱量匹配，如果发运量小于装箱量或者发运量大于装箱量，需要拆分明细。
            //验证完装箱的信息与备耗信息不匹配后，检查当前货位是否有拣货数量。如果有拣货数量的情况下，需要先减去已拣货数量
            return CalcProcessData(stockups);
        }

        private void CheckInvSerialCaseExist()
        {
            // 库存序列号对应的箱不存在的时候，货位就不需要分配该货品了
            var serialsWithNoCase = invSerialsData.Where(w => string.IsNullOrWhiteSpace(w.CASE_ID));
            if (serialsWithNoCase.Any())
            {
                var towOrderDetail = shippingOrderData.GetDetails().FirstOrDefault();
                throw new BusinessException("出库单" + towOrderDetail.SHIPPING_ORDER_ID + "货品" + skuId + "库存序列号中箱号存在空值:" + string.Join(",", serialsWithNoCase));
            }
        }

        private void CheckHasStockups(List<shipping_stockup_detail> stockups)
        {
            if (!stockups.Any())
            {
                var towOrderDetail = shippingOrderData.GetDetails().FirstOrDefault();
                throw new BusinessException("出库单" + towOrderDetail.SHIPPING_ORDER_ID + "货品" + skuId + "货位" + invKey.LOC + ":无可拣货的备货数据");
            }
        }

        /// <summary>
        /// Walks the boxes in dictionary order and shares each box's quantity out over the
        /// stock-ups in list order. ProcessedQtys carries what earlier boxes already took from each
        /// stock-up. Example: box A holds 3 serials with PACK_QTY 1, and stock-ups S1 and S2 have 2
        /// and 5 remaining. S1 gets 2 and S2 gets 1. Box B with total 4 then skips S1, whose
        /// remaining is now 0, and gives 4 to S2.
        /// </summary>
        private List<RepeatKeyValuePair<shipping_stockup_detail, decimal>> CalcProcessData(List<shipping_stockup_detail> stockups)
        {
            var processDataList = new List<RepeatKeyValuePair<shipping_stockup_detail, decimal>>();

            Dictionary<shipping_stockup_detail, decimal> ProcessedQtys = new Dictionary<shipping_stockup_detail, decimal>();
            processDataInvkeys = new Dictionary<RepeatKeyValuePair<shipping_stockup_detail, decimal>, InvKeyDTO>();

            foreach (var sinv in invSerials)
            {
                var caseId = sinv.Key;
                // Keeps LOT, LOC and LPN_ID from the Init key and replaces the case with this
                // box's case.
                var newInvKey = new InvKeyDTO(invKey.LOT, invKey.LOC, invKey.LPN_ID, sinv.Key);
                // 算出该箱号的包装单位是多少
                decimal invSeriPackQtyTotal = sinv.Value.Sum(s =>
                {
                    // A serial with a missing or non-positive PACK_QTY counts as 1, so a box of
                    // three such serials totals 3.
                    return (s.PACK_QTY == null || s.PACK_QTY <= 0) ? 1 : s.PACK_QTY.Value;
                });

                foreach (var stockup in stockups)
                {
                    // Remaining quantity is STOCKUP_QTY minus PICKED_QTY, with null counted as 0,
                    // and then minus whatever earlier boxes assigned.
                    var stockQty = stockup.STOCKUP_QTY.GetValueOrDefault() - stockup.PICKED_QTY.GetValueOrDefault();
                    if (ProcessedQtys.ContainsKey(stockup))
                    {
                        //已经使用的数量
                        stockQty -= ProcessedQtys[stockup];
                    } else
                    {
                        ProcessedQtys.Add(stockup, 0);
                    }
                    //备货数量为0的不处理
                    if (stockQty == 0)
                    {
                        continue;
                    }

                    decimal pickSplitQty;
                    // Compared with the list's final element, which gets special treatment below.
                    if (stockup != stockups.Last())
                    {
                        // A stock-up that is not last takes at most its remaining quantity. For
                        // example, remaining 2 against a box total of 3 gives 2, leaving 1 for the
                        // next stock-up.
                        pickSplitQty = Math.Min(stockQty, invSeriPackQtyTotal);
                    }
                    else
                    {
                        //最后一条备货明细需要把该箱剩余数量全部分配掉
                        pickSplitQty = invSeriPackQtyTotal;
                    }

                    var item = new RepeatKeyValuePair<shipping_stockup_detail, decimal>(stockup, pickSplitQty);
                    processDataList.Add(item);
                    ProcessedQtys[stockup] += pickSplitQty;
                    processDataInvkeys.Add(item, newInvKey);

                    invSeriPackQtyTotal -= pickSplitQty;

                    // Stops once this box is used up, so later stock-ups stay untouched for the
                    // next box.
                    if (invSeriPackQtyTotal == 0)//如果分配完该箱的包装数量，结束，分配下一个箱
                    {
                        break;
                    }
                }
            }

            return processDataList;
        }

        /// <summary>
        /// A stock-up is dropped only when it has a case ID, the Init key also has one, and no
        /// serial belongs to that case. If either case ID is blank, the stock-up is kept.
        /// </summary>
        private void Filters(List<shipping_stockup_detail> stockups)
        {
            List<shipping_stockup_detail> remove = new List<shipping_stockup_detail>();
            foreach (var stockup in stockups)
            {
                if (!string.IsNullOrEmpty(stockup.CASE_ID.GetRealString())
                    && !string.IsNullOrEmpty(invKey.CASE_ID.GetRealString())
                    && !invSerials.ContainsKey(stockup.CASE_ID))
                {
                    // Stock-ups to drop are collected here and removed after the loop, because
                    // changing a List during foreach throws.
                    remove.Add(stockup);
                }
            }
            stockups.RemoveAll(remove);
        }

        /// <summary>
        /// Supplies no pack-detail override, just like GetExtraUdf and AssignInv.
        /// </summary>
        public PackDetailDTO GetExtraPackDetail(RepeatKeyValuePair<shipping_stockup_detail, decimal> stockup)
        {
            return null;
        }
    }
}
