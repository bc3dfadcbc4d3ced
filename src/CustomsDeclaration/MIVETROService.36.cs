/*
 * Chooses which inventory lots, in the order given, should cover one shipping order line's
 * ORDER_QTY. It grows a prefix of the lot list until the prefix fills the order, or until the next
 * lot would go over it. At that point the Z_UDF1 flag of that lot's zone decides the next step;
 * the zone is found by matching its LOC in the location list and then the location's ZONE_ID in
 * the zone list. If the flag is "A", later lots outside zone "A" with the same production month or
 * day are taken. If it is not, later lots outside zone "A" are taken. In both paths zone "A" lots
 * are the last resort, and the method only reads its inputs and builds a new list.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.Contract.Common.DTO;
using SCM.Contract.Mobile.DTO.Request;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.ExcelExport;
using SCM.WMS7.DTO.PageResult;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.DTO.Response;
using SCM.WMS7.ExtensionMethod;
using SCM.WMS7.Model.Context;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Repository;
using SCM.WMS7.Repository.Base;
using SCM.WMS7.Repository.PHR;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MIVETROService : BaseService, IMLILYService
    {
        /// <summary>
        /// timetype.Key picks "moon" matching (same year and month) or "day" matching (same date);
        /// any other key skips date matching and goes straight to the zone "A" fallback.
        /// timetype.Value is not read.
        /// </summary>
        private List<vinventory> mllyautostockup(List<vinventory> vinvenroryList, shipping_order_detail shippingitem, List<location> locationlist, List<zone> zonelist, KeyValuePair<string, bool> timetype)
        {
            List<vinventory> returnlist = new List<vinventory>();
            // m is a prefix length from 1 to Count. With more than one lot and a total below
            // ORDER_QTY no branch ever matches, so the result is empty; for example, lots of 4 and
            // 6 with an order of 12.
            for (int m = 1; m < vinvenroryList.Count + 1; m++)
            {
                // Shortfall left after the first m lots; the loop-end check stops the walk once it
                // reaches zero or below.
                decimal? quantity = shippingitem.ORDER_QTY - vinvenroryList.Take(m).Sum(x => x.AVAILABLE_QTY);
                // A lone lot is returned whatever its quantity.
                if (vinvenroryList.Count == 1)
                {
                    returnlist.AddRange(vinvenroryList);
                }
                //拿单个库存比出库多
                else if (vinvenroryList.Take(m).Sum(x => x.AVAILABLE_QTY) >= shippingitem.ORDER_QTY)
                {
                    returnlist.AddRange(vinvenroryList.Take(m).ToList());
                    break;
                }
                else if (vinvenroryList.Take(m).Sum(x => x.AVAILABLE_QTY) < shippingitem.ORDER_QTY && vinvenroryList.Take(m + 1).Sum(x => x.AVAILABLE_QTY) > shippingitem.ORDER_QTY)
                {
                    // Reached when the first m lots fall short and adding the lot at index m would
                    // exceed ORDER_QTY. A prefix that lands exactly on ORDER_QTY is caught by the
                    // branch above on the next pass.
                    var localmodel = locationlist.FirstOrDefault(x => x.LOC == vinvenroryList[m].LOC);
                    var zonelocalmodel = zonelist.FirstOrDefault(x => x.ZONE_ID == localmodel?.ZONE_ID);
                    if (zonelocalmodel?.Z_UDF1 == "A")
                    {
                        // Example, "moon": lots 3, 5 (zone A), 4 (not A, same month), 6, order 7.
                        // The 3 is kept, the 5 is skipped as zone A, and the 4 takes quantity from
                        // 4 to 0, giving 3+4 instead of overshooting to 8.
                        returnlist.AddRange(vinvenroryList.Take(m).ToList());
                        for (int k = 1; k < vinvenroryList.Skip(m).Count() + 1; k++)
                        {
                            // With k starting at 1, the scan begins at the lot at index m itself,
                            // which is then skipped because it is in zone "A".
                            var skipdata = vinvenroryList.Skip(m + k - 1).Take(1).FirstOrDefault();
                            var cuerrlocalmodel = locationlist.FirstOrDefault(x => x.LOC == skipdata.LOC);
                            var dimzonelocalmodel = zonelist.FirstOrDefault(x => x.ZONE_ID == cuerrlocalmodel?.ZONE_ID);

                            if (timetype.Key == "moon")
                            {
                                // Both the lot at index m and each candidate need a PRODUCE_DATE
                                // value, since .Value is read without a check.
                                if (vinvenroryList[m].PRODUCE_DATE.Value.Year != skipdata.PRODUCE_DATE.Value.Year)
                                {
                                    continue;
                                }
                                if (vinvenroryList[m].PRODUCE_DATE.Value.Month != skipdata.PRODUCE_DATE.Value.Month)
                                {
                                    continue;
                                }
                                // Zone "A" lots are skipped here; a lot whose location maps to no
                                // zone is taken.
                                if (!(dimzonelocalmodel?.Z_UDF1 != "A"))//不需要扫描的都拿下
                                {
                                    continue;
                                }
                                quantity = quantity - skipdata.AVAILABLE_QTY;
                                returnlist.Add(skipdata);
                                if (quantity <= 0)
                                {
                                    break; //已经满足需求了。
                                }
                            }
                            else if (timetype.Key == "day")
                            {
                                if (vinvenroryList[m].PRODUCE_DATE.Value.Date == skipdata.PRODUCE_DATE.Value.Date)
                                {
                                    if (!(dimzonelocalmodel?.Z_UDF1 != "A"))//不需要扫描的都拿下
                                    {
                                        continue;
                                    }
                                    quantity = quantity - skipdata.AVAILABLE_QTY;
                                    returnlist.Add(skipdata);
                                    if (quantity <= 0)
                                    {
                                        break; //已经满足需求了。
                                    }

                                }
                            }
                        }
                        // Lots from index m on are scanned again for zone "A" ones only. The
                        // date-matched loop took only lots outside "A", so no lot is added twice.
                        if (quantity > 0)
                        {
                            //依次往下找，直接拿满
                            foreach (var item in vinvenroryList.Skip(m).ToList())
                            {
                                var localmodel2 = locationlist.FirstOrDefault(x => x.LOC == item.LOC);
                                var zonelocalmodel2 = zonelist.FirstOrDefault(x => x.ZONE_ID == localmodel2?.ZONE_ID);
                                // As with the lookups above, a lot whose location maps to no zone
                                // is treated as outside zone "A".
                                if (zonelocalmodel2?.Z_UDF1 != "A")//库位是立库的话直接取
                                {
                                    continue;
                                }
                                quantity = quantity - item.AVAILABLE_QTY;
                                returnlist.Add(item);
                                if (quantity <= 0)
                                {
                                    break; //已经满足需求了。
                                }
                            }
                        }
                    }
                    else//如果不是可以考虑下一条
                    {
                        // The lot at index m is outside zone "A", so the first m lots are kept.
                        // Lots outside "A" are then taken from index m onward, starting with that
                        // lot, before any zone "A" lot.
                        var takelist = vinvenroryList.Take(m).ToList();
                        returnlist.AddRange(takelist);
                        if (takelist.Sum(x => x.AVAILABLE_QTY) >= shippingitem.ORDER_QTY)
                        {
                            quantity = quantity - takelist.Sum(x => x.AVAILABLE_QTY);
                        }
                        else
                        {
                            foreach (var item in vinvenroryList.Skip(m).ToList())
                            {
                                var localmodel2 = locationlist.FirstOrDefault(x => x.LOC == item.LOC);
                                var zonelocalmodel2 = zonelist.FirstOrDefault(x => x.ZONE_ID == localmodel2?.ZONE_ID);
                                // A lot whose location maps to no zone counts as outside "A" and
                                // is taken here.
                                if (zonelocalmodel2?.Z_UDF1 == "A")
                                {
                                    continue;
                                }
                                quantity = quantity - item.AVAILABLE_QTY;
                                returnlist.Add(item);
                                if (quantity <= 0)
                                {
                                    break; //已经满足需求了。
                                }
                            }
                            // Same zone "A" fallback as in the date-matching path.
                            if (quantity > 0)
                            {
                                //依次往下找，直接拿满
                                foreach (var item in vinvenroryList.Skip(m).ToList())
                                {
                                    var localmodel2 = locationlist.FirstOrDefault(x => x.LOC == item.LOC);
                                    var zonelocalmodel2 = zonelist.FirstOrDefault(x => x.ZONE_ID == localmodel2?.ZONE_ID);
                                    if (zonelocalmodel2?.Z_UDF1 != "A")//库位是立库的话直接取
                                    {
                                        continue;
                                    }
                                    quantity = quantity - item.AVAILABLE_QTY;
                                    returnlist.Add(item);
                                    if (quantity <= 0)
                                    {
                                        break; //已经满足需求了。
                                    }
                                }
                            }
                        }
                    }
                }
                // Once a branch has covered the order the walk ends; otherwise it continues with a
                // prefix one lot longer.
                if (quantity <= 0)
                {
                    break;
                }
            }
            // Whole lots are returned, so the last one taken can push their total above ORDER_QTY.
            return returnlist;
        }

    }
}
