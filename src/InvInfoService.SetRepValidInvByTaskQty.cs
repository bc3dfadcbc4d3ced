/*
 * Narrows a candidate inventory list to the rows a replenishment task may draw from, according to
 * the replenishment template and the SKU's replenishment level. When the template does not
 * replenish by lot, LPN templates reduce the list to one whole LPN holding a single SKU. CASE
 * templates keep fully available single cases, capped at the number of cases the task quantity
 * needs. PACK templates then regroup rows per LPN and location and trim each row's available
 * quantity to whole pack units found through the lot and pack services. Rows passed in may be
 * modified in place and returned.
 */
using Quantum.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.ExceptionCore;
using SCM.WMS7.Service.IService;
using SCM.Contract.Common.Utilities;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Out;

#region 命名空间
using System;
using System.Collections.Generic;
using System.Linq;

using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Transaction;

using Quantum.Framework;
using Quantum.Framework.Web.Http;

using SCM.Contract.WMS7;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Out;

using Quantum.Framework.DbEx;
using Quantum.FrameWorkCore.EFEx;

using SCM.Contract.Common;
using SCM.Contract.Common.WebClient;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model;
using SCM.Contract.Common.Utilities;
using Quantum.Framework.Constant;
using SCM.WMS7.Service.Common.RFLocking;


#endregion

namespace SCM.WMS7.Service
{
    public partial class InvInfoService
    {
        /// <summary>
        /// 库位补货方式
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="skumodel"></param>
        /// <param name="skuRep"></param>
        /// <param name="repTemplate"></param>
        /// <param name="vinvenroryList"></param>
        /// <param name="packService"></param>
        /// <param name="lotInfo"></param>
        /// <param name="repTaskQty"></param>
        /// <returns></returns>
        List<ReplenishmentRenturnInv> SetRepValidInv(
            IWmsWorkContext unity,
            SCM.WMS7.Model.Models.sku skumodel,
            SCM.WMS7.Model.Models.sku_replenishment skuRep,
            SCM.WMS7.Model.Models.replenishment_template repTemplate,
            List<ReplenishmentRenturnInv> vinvenroryList,
            SCM.WMS7.Service.IService.ISkuPackService packService,
            SCM.WMS7.Service.Common.Cache.CacheLotData lotInfo,
            decimal repTaskQty,
            bool isExcludeInv,
            bool allowLpnPartAvailable = false)
        {
            // A blank by-lot flag counts as "N", so such templates get the LPN/CASE filtering
            // below; any other value skips that filtering.
            string IS_REPLENISHMTN_BYLOT = string.IsNullOrWhiteSpace(repTemplate.IS_REPLENISHMTN_BYLOT) ? "N" : repTemplate.IS_REPLENISHMTN_BYLOT;//默认不按批开启
            //按库位补货中按LPN/按件存货按批
            if (IS_REPLENISHMTN_BYLOT == "N")
            {
                // ToUpper makes this check case-insensitive; a type other than LPN or CASE leaves
                // the list unchanged here.
                if (repTemplate.REPLENISHMENT_TYPE.ToUpper() == "LPN")
                {
                    //按库位补货中按箱有包含CASE时
                    var lpnQty = vinvenroryList.Where(v => v.LPN_ID != "N/A" && v.INV_QTY == v.AVAILABLE_QTY).GroupBy(v => new { v.OWNER_ID, v.SKU_ID, v.LOC, v.LPN_ID, v.SKU_NAME }).Select(g => new ReplenishmentRenturnInv
                    {
                        OWNER_ID = g.Key.OWNER_ID,
                        SKU_ID = g.Key.SKU_ID,
                        LOC = g.Key.LOC,
                        LPN_ID = g.Key.LPN_ID,
                        SKU_NAME = g.Key.SKU_NAME,
                        INV_QTY = g.Sum(s => s.INV_QTY),
                        AVAILABLE_QTY = g.Sum(s => s.AVAILABLE_QTY),
                    }).ToList();

                    // Only fully available rows on a real LPN are grouped above, with quantities
                    // summed. Clearing the list means the result is empty if no LPN qualifies
                    // below.
                    vinvenroryList = new List<ReplenishmentRenturnInv>();
                    //解决按库位补货包含CASE补货问题
                    if (lpnQty != null && lpnQty.Count > 0)
                    {
                        var crudRepository1 = unity.Resolve<CrudRepositoryBase>();
                        // LPNs are checked in order, and the first one whose positive-quantity
                        // case records carry exactly one distinct SKU becomes the sole result.
                        foreach (var rrinv in lpnQty)
                        {
                            //这个LPN里只有一个SKU时，只补这一条数据。
                            var anotherSku = crudRepository1.GetByQuery<inv_lot_loc_lpn_case>(q => q.LPN_ID == rrinv.LPN_ID && q.INV_QTY > 0, true, false).Select(q => q.SKU_ID).Distinct().ToList();
                            // An LPN mixing several SKUs, or with no positive records, is skipped.
                            if (anotherSku != null && anotherSku.Count == 1)
                            {
                                vinvenroryList = new List<ReplenishmentRenturnInv>() { rrinv };
                                // Stopping here avoids further repository queries, so at most one
                                // LPN is returned.
                                break;
                            }
                        }
                    }
                }
                //按库位补货中按件存货按批，增加箱数量限制
                else if (repTemplate.REPLENISHMENT_TYPE.ToUpper() == "CASE")
                {
                    packService.Init(skumodel.PACK_ID);
                    // The SKU's own pack is used, and its level "3" quantity sets the case size
                    // for the cap.
                    var packinfo = packService.GetPack("3", false);//比例箱
                    //允许补货的最大箱数
                    decimal repCaseQty = 1;
                    if (packinfo.PACK_QTY > 0)
                    {
                        // Cases needed rounds up. A task of 25 units with a case size of 12 gives
                        // Math.Ceiling(2.08) = 3. A non-positive case size leaves the cap at 1.
                        repCaseQty = Math.Ceiling(repTaskQty / packinfo.PACK_QTY.GetDecValue());
                    }
                    // Rows are grouped on every field, quantities included, and only one-row
                    // groups survive. Rows that exactly duplicate each other are all dropped
                    // rather than merged.
                    var caseQty = vinvenroryList.Where(v => v.CASE_ID != "N/A" && v.INV_QTY == v.AVAILABLE_QTY).GroupBy(v => new { v.OWNER_ID, v.SKU_ID, v.LOC, v.LPN_ID, v.CASE_ID, v.SKU_NAME, v.INV_QTY, v.AVAILABLE_QTY }).Where(g => g.Count() == 1).Select(g => new ReplenishmentRenturnInv
                    {
                        OWNER_ID = g.Key.OWNER_ID,
                        SKU_ID = g.Key.SKU_ID,
                        LOC = g.Key.LOC,
                        LPN_ID = g.Key.LPN_ID,
                        CASE_ID = g.Key.CASE_ID,
                        SKU_NAME = g.Key.SKU_NAME,
                        INV_QTY = g.Key.INV_QTY,
                        AVAILABLE_QTY = g.Key.AVAILABLE_QTY,
                    }).ToList();


                    if (caseQty != null && caseQty.Count > 0)
                    {
                        //判断是否排除库存（是否采用分析任务件数的方式）
                        if (!isExcludeInv && caseQty.Count > repCaseQty)
                        {
                            // The cap applies only when inventory is not excluded and more cases
                            // are found than needed. Otherwise every surviving case is kept.
                            vinvenroryList = new List<ReplenishmentRenturnInv>();
                            //开启使用补货箱数限制功能
                            var minSum = int.Parse(repCaseQty.ToString());
                            // Take keeps cases in order of first appearance in the input. For
                            // example, it keeps 3 of 5 found cases, with no preference by quantity
                            // or location.
                            vinvenroryList = caseQty.Take(minSum).ToList();
                        }
                        else
                        {
                            //关闭使用补货箱数限制功能
                            vinvenroryList = caseQty;
                        }
                    }
                    else
                        vinvenroryList = new List<ReplenishmentRenturnInv>();
                }
            }
            //补货方式为件是
            if (repTemplate.REPLENISHMENT_TYPE == "PACK")
            {
                //补货级别为托批，补货库存舍去超出托的件（后续不用运算最小化补货，即箱级库存直接补货避免补货包装取0件外的包含0件，后续运算应为最小化补货）
                var isLessPack = false;
                //补货量保留
                if (skuRep.REPLENISHMEN_LEVEL == "4")
                {
                    // isLessPack makes the trimming loop below drop, rather than round down, any
                    // row left with a remainder.
                    isLessPack = true;
                    var noCaseInv = vinvenroryList.Where(n => n.LPN_ID != "N/A");
                    // Unless partly available LPNs are allowed, only rows whose whole quantity is
                    // available remain.
                    if (!allowLpnPartAvailable)
                    {
                        noCaseInv = noCaseInv.Where(n => n.INV_QTY == n.AVAILABLE_QTY);
                    }
                    var noCs = noCaseInv.GroupBy(n => new { n.LPN_ID, n.LOC });
                    if (IS_REPLENISHMTN_BYLOT == "N")
                    {
                        // Each LPN and location collapses to its first row, which is overwritten
                        // in place with the group's summed quantities. The row keeps the first
                        // row's lot.
                        vinvenroryList = noCs.Select(n => { var m = n.First(); m.INV_QTY = n.Sum(m => m.INV_QTY); m.AVAILABLE_QTY = n.Sum(m => m.AVAILABLE_QTY); return m; }).ToList();
                    }
                    else
                    {
                        // When replenishing by lot, only LPN/location pairs held in a single row
                        // are kept. Pairs split over several rows are dropped.
                        vinvenroryList = noCs.Where(n => n.Count() == 1).Select(n => n.First()).ToList();
                    }
                }
                //补货库存舍去超出箱的件
                else if (skuRep.REPLENISHMEN_LEVEL == SkuReplenishmenLevel.PalletCase.Ordinal().ToDigit())
                {
                    // The PalletCase level filters and groups exactly as level "4" does above.
                    isLessPack = true;
                    var inv = vinvenroryList.Where(n => n.LPN_ID != "N/A");
                    if (!allowLpnPartAvailable)
                    {
                        inv = inv.Where(n => n.INV_QTY == n.AVAILABLE_QTY);
                    }
                    var ic = inv.GroupBy(n => new { n.LPN_ID, n.LOC });
                    if (IS_REPLENISHMTN_BYLOT == "N")
                    {
                        vinvenroryList = ic.Select(n => { var m = n.First(); m.INV_QTY = n.Sum(m => m.INV_QTY); m.AVAILABLE_QTY = n.Sum(m => m.AVAILABLE_QTY); return m; }).ToList();
                    }
                    else
                    {
                        vinvenroryList = ic.Where(n => n.Count() == 1).Select(n => n.First()).ToList();
                    }
                }

#region 补货量保留做法

                // All remaining lots are loaded once, and the packs of those lots are registered
                // together, before the loop looks them up per row.
                var lots = vinvenroryList.Select(n => ((REPLOTATTRIBUTE)n).LOT).Distinct().ToList();
                lotInfo.Init(lots);
                packService.Register2(lotInfo.GetAllLots().Select(n => n.PACK_ID).Distinct().ToList());
                //删除补货时超出箱的数据
                var ar = new List<ReplenishmentRenturnInv>();

                foreach (var i in vinvenroryList)
                {
                    decimal wqty = default(decimal);
                    // For Case and Pallet, the unit is the lot pack's quantity at that same level.
                    // A row whose lot is not found is skipped and stays untrimmed.
                    if (skuRep.REPLENISHMEN_LEVEL.IsIn(SkuReplenishmenLevel.Case.Ordinal().ToDigit(), SkuReplenishmenLevel.Pallet.Ordinal().ToDigit()))
                    {
                        lotInfo.Register(((REPLOTATTRIBUTE)i).LOT);
                        var cur = lotInfo.GetLot();
                        if (cur == null)
                        {
                            continue;
                        }

                        packService.Init(cur.PACK_ID);
                        wqty = packService.GetPackDetail(skuRep.REPLENISHMEN_LEVEL).PACK_QTY.GetValueOrDefault();
                    }
                    else if (skuRep.REPLENISHMEN_LEVEL == SkuReplenishmenLevel.PalletCase.Ordinal().ToDigit())
                    {
                        lotInfo.Register(((REPLOTATTRIBUTE)i).LOT);
                        var cur = lotInfo.GetLot();
                        if (cur == null)
                        {
                            continue;
                        }

                        packService.Init(cur.PACK_ID);
                        // For PalletCase, the unit is the lot pack's level "3" quantity.
                        wqty = packService.GetPackDetail("3").PACK_QTY.GetValueOrDefault();
                    }

                    // A zero unit, from a missing PACK_QTY or another level, leaves the row
                    // untouched and keeps the modulo from dividing by zero.
                    if (wqty != default)
                    {
                        var aq = i.AVAILABLE_QTY % wqty;
                        // The row is dropped when it holds less than one unit, including zero
                        // available, or, under isLessPack, when anything is left over. For
                        // example, with a unit of 12, a row with 8 available is dropped. A row
                        // with 30 available is dropped under isLessPack, otherwise cut to 24.
                        if (i.AVAILABLE_QTY == aq || (aq != 0 && isLessPack))
                        {
                            ar.Add(i);
                        }

                        // Kept rows end with an available quantity that is a whole multiple of the
                        // unit.
                        i.AVAILABLE_QTY -= aq;
                    }
                }

                if (ar.Count > 0)
                {
                    // Removal happens after the loop because changing a List while foreach
                    // enumerates it throws.
                    vinvenroryList.RemoveAll(ar);
                }
#endregion

            }

            // The result may be the caller's list or a new one, holding the caller's row objects
            // with changed quantities.
            return vinvenroryList;
        }
    }
}
