/*
 * Suggests shipping cartons for an outbound order. It first builds a carton list from the given
 * definitions, then for each SKU tries the cartons whose volume is closest to the order's
 * remaining volume and records how many of each carton the SKU needs. The SKU's remaining volume
 * (SVOLUME) and gross weight (SGROSS_WGT) are reduced on the caller's items as cartons are
 * advised. sumVol tracks the remaining total across SKUs, so the order of CartonSkuList changes
 * the result. adViSum carries the volume of the last carton examined from one SKU into the checks
 * for the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 封装出库单操作的相关功能
    /// <para>相关方法：</para>
    /// <para>GetAdviseCarton</para>
    /// </summary>
    public partial class OutboundFunction : Quantum.FrameWorkCore.BaseClass.Service.BaseService
    {
        /// <summary>
        /// 获取建议箱号
        /// </summary>
        public List<Model.Models.advise_carton_info> GetAdviseCarton(string orderId,decimal? sumQty, decimal? skulen, decimal? skuwid, decimal? skuhei, List<RecCartonSku> CartonSkuList, decimal? sumVol, object cartonConList)
        {
            //封装每箱SKU数量
            int od = 1;
            //封装箱子集合
            List<Model.Models.carton> CartonList = new List<Model.Models.carton>();
            // cartonConList may hold constraint rows, which are mapped into new carton objects, or
            // cartons, which replace the list outright. Any other type, or null, leaves the list
            // empty, so no advice is returned.
            List<Model.Models.carton_constraint> cartonConstraints = cartonConList as List<Model.Models.carton_constraint>;
            if (cartonConstraints!=null&&cartonConstraints.Count>0)
            {
                foreach (var carton in cartonConstraints)
                {
                    CartonList.Add(CommonMethod.MapData<Model.Models.carton_constraint, Model.Models.carton>(carton, new Model.Models.carton()));
                }

            }
            List< Model.Models.carton> carton1 = cartonConList as List<Model.Models.carton>;
            if (carton1!=null&&carton1.Count>0)
            {
                CartonList = carton1;
            }

            List<Model.Models.advise_carton_info> adviseCartonInfos = new List<Model.Models.advise_carton_info>();
            //按体积排序
            CartonList = CartonList.OrderByDescending(s => s.LENGTH * s.WIDTH * s.HEIGHT).ToList();
            //遍历SKU
            decimal adViSum = 0;
            // A null CartonSkuList throws NullReferenceException here. adViSum is above zero at
            // the top of an item only when the last carton looked at for the previous item was
            // skipped by the size checks, because each pass of the while loop below resets it to
            // zero.
            foreach (var item in CartonSkuList)
            {

                // If this SKU's remaining volume fits in that leftover carton volume, the whole
                // SKU loop stops and later SKUs get no advice.
                if (adViSum > 0 && item.SVOLUME <= adViSum)
                {
                    break;
                }

                // A single unit (od is 1) whose unit volume fits the leftover volume also ends the
                // SKU loop.
                if (adViSum > 0 && item.VOLUME <= adViSum && item.ORIGINAL_QTY == od)
                {
                    break;
                }

                if (adViSum > 0 && item.VOLUME <= adViSum && item.ORIGINAL_QTY > od)
                {
                    // One unit volume is taken off per step. For example, VOLUME 10 and adViSum 25
                    // give 15 after i=1, 5 after i=2 and -5 after i=3, which ends the loop.
                    for (int i = 1; i <= item.ORIGINAL_QTY; i++)
                    {
                        adViSum -= CommonMethod.GetDecValue(item.VOLUME);
                        item.SVOLUME -= CommonMethod.GetDecValue(item.VOLUME);
                        if (adViSum <= 0)
                        {
                            break;
                        }
                    }
                }

                //按sku体积计算最小体积的箱子
                List<Model.Models.carton> sortedCartons = CartonList.OrderBy(s => Math.Abs(CommonMethod.GetDecValue((s.LENGTH * s.WIDTH * s.HEIGHT) - sumVol))).ToList();
                // Cartons are re-ordered for each SKU by how far their volume is from the current
                // sumVol, which shrinks as earlier SKUs are packed. For example, with sumVol 90,
                // cartons of 100 and 60 come out as 100 then 60.
                if (sortedCartons != null && sortedCartons.Count > 0)
                {
                    CartonList = sortedCartons;
                }

                foreach (var carton in CartonList)
                {
                    // The volume is stored before the size checks, so a skipped carton still
                    // leaves its volume in adViSum for the checks at the top of the next SKU.
                    adViSum = CommonMethod.GetDecValue(carton.LENGTH * carton.WIDTH * carton.HEIGHT);

                    if (carton.LENGTH > 0)
                    {
                        // Each size check applies only when both the carton dimension and the SKU
                        // dimension are positive. A zero or null value on either side lets the
                        // carton through.
                        if (skulen > 0 && skulen > carton.LENGTH)
                        {
                            continue;
                        }
                    }

                    if (carton.WIDTH > 0)
                    {
                        if (skuwid > 0 && skuwid > carton.WIDTH)
                        {
                            continue;
                        }
                    }
                    if (carton.HEIGHT > 0)
                    {
                        if (skuhei > 0 && skuhei > carton.HEIGHT)
                        {
                            continue;
                        }
                    }
                    // Every branch sets adViSum to zero, so this body runs at most once per
                    // carton, and a carton with zero volume is never advised.
                    while (adViSum > 0)
                    {
                        Model.Models.advise_carton_info adviseCarton = new Model.Models.advise_carton_info();
                        if (item.SVOLUME <= adViSum)//SKU体积小于箱子体积
                        {
                            if (carton.WEIGHT_LIMIT > 0)
                            {
                                if (item.SGROSS_WGT > carton.WEIGHT_LIMIT)//SKU重量大于箱子承重
                                {
                                    // Cartons are counted in whole weight limits. For example,
                                    // SGROSS_WGT 25 and WEIGHT_LIMIT 10 give QTY 2 and leave 5. An
                                    // exact multiple leaves 0, which ends the carton loop for this
                                    // SKU.
                                    decimal QTY = Math.Floor(CommonMethod.GetDecValue(item.SGROSS_WGT) / CommonMethod.GetDecValue(carton.WEIGHT_LIMIT));
                                    adviseCarton.SHIPPING_ORDER_ID = orderId;
                                    adviseCarton.CARTON_ID = carton.CARTON_ID;
                                    adviseCarton.CARTON_QTY = QTY;
                                    adViSum = 0;
                                    // This leaves the weight the advised cartons cannot carry, so
                                    // the next carton is tried for it.
                                    item.SGROSS_WGT -= carton.WEIGHT_LIMIT * QTY;
                                    sumVol -= carton.WEIGHT_LIMIT * QTY;
                                    adviseCartonInfos.Add(adviseCarton);
                                }
                                else
                                {
                                    adviseCarton.SHIPPING_ORDER_ID = orderId;
                                    adviseCarton.CARTON_ID = carton.CARTON_ID;
                                    // The SKU fits one carton by both volume and weight, so one
                                    // carton is advised. The weight is zeroed so the check after
                                    // the loop stops trying further cartons.
                                    adviseCarton.CARTON_QTY = od;
                                    adViSum = 0;
                                    item.SGROSS_WGT = 0;
                                    sumVol -= item.SVOLUME;
                                    adviseCartonInfos.Add(adviseCarton);
                                }
                            }
                            else//箱子没有承重
                            {
                                adviseCarton.SHIPPING_ORDER_ID = orderId;
                                adviseCarton.CARTON_ID = carton.CARTON_ID;
                                adviseCarton.CARTON_QTY = od;
                                adViSum = 0;
                                item.SGROSS_WGT = 0;
                                sumVol -= item.SVOLUME;
                                adviseCartonInfos.Add(adviseCarton);
                            }
                        }
                        else//SKU体积大于箱子体积
                        {
                            //判断包装个数
                            decimal bzQty = Math.Floor(CommonMethod.GetDecValue(item.SVOLUME) / CommonMethod.GetDecValue(adViSum));
                            // Only whole cartons are counted. For example, SVOLUME 250 in a carton
                            // of 100 gives 2 and leaves 50 for the next carton. bzQty is at least
                            // 1 here because SVOLUME exceeds the carton volume. The weight is
                            // untouched, so the carton loop goes on.
                            adviseCarton.SHIPPING_ORDER_ID = orderId;
                            adviseCarton.CARTON_ID = carton.CARTON_ID;
                            adviseCarton.CARTON_QTY = bzQty;
                            item.SVOLUME -= bzQty * adViSum;
                            sumVol -= bzQty * adViSum;
                            adViSum = 0;
                            adviseCartonInfos.Add(adviseCarton);
                        }
                    }

                    // Zero or less weight means this SKU is fully advised; otherwise the next
                    // carton in the list is tried.
                    if (CommonMethod.GetDecValue(item.SGROSS_WGT) <= 0)
                    {
                        break;
                    }

                }
            }
            // The list may hold several entries for one SKU or one carton type, in the order they
            // were advised; they are not merged.
            return adviseCartonInfos;
        }
    }
}
