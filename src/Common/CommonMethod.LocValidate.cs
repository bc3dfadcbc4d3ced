/*
 * Checks whether a warehouse location may take the item described by an arbitrary model object,
 * and throws BusinessException when a location rule would be broken. The location code is read by
 * reflection from the property named by checkLocName, and the location row is loaded when the
 * caller has not passed one. The row's LOC_VAILDATION column lists comma-separated rule codes, and
 * each code is checked in the order listed against the stock at that location with a positive
 * INV_QTY. SKU, lot and owner values are also read from the model by reflection, so one method
 * serves any model type that has properties with the expected names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 公用类
    /// </summary>
    public partial class CommonMethod
    {

        /// <summary>
        /// 货位规则检测
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="objModel">实体对象</param>
        /// <param name="checkLocName">对象货位属性名</param>
        /// <param name="unitOfwork">操作数据库资源访问</param>
        /// <param name="locationmodel">存储位置信息</param>
        /// <param name="isChckLot">是否检测批次允许类别数量</param>
        /// <param name="invalidInvs">存储无效的lot,loc,lpn,case组合</param>
        public static void LocValidate<T>(T objModel, string checkLocName,UnitOfWork<scmwmsContext> unitOfwork = null
            , location locationmodel = null, bool isChckLot = true ,Dictionary<InvKey, decimal> invalidInvs = null, List<string> lpnIds = null,
            decimal? baseQty = 0)
        {
    
            //赋值loc值
            string loc = objModel.GetType().GetProperty(checkLocName).GetValue(objModel, null)?.ToString();

            //获取存储位置信息
            if (locationmodel == null)
            {
                // unitOfwork defaults to null but must be supplied whenever locationmodel is not
                // passed in, and also for every rule code that queries stock. If checkLocName does
                // not name a public property, GetProperty returns null and the GetValue call above
                // throws NullReferenceException.
                locationmodel = unitOfwork.DataContext.locations.AsNoTracking().FirstOrDefault(f => f.LOC == loc);
            }

            // A location code with no matching row is rejected before any rule runs, so every rule
            // below can read limits from locationmodel.
            if (locationmodel==null)
            {
                // The message is the location code followed by a localized text looked up by key
                // through C.R; the other rule failures below also start with the code.
                throw new BusinessException(loc + "," + C.R("Common_000047"));
            }

            //如果没有配置直接跳出
            if (!loc.Equals("STAGE") && locationmodel != null)
            {
                // The STAGE location and any location with an empty LOC_VAILDATION skip every
                // rule, so such a location accepts anything.
                if (!string.IsNullOrEmpty(locationmodel.LOC_VAILDATION))
                {
                    //进行配置方式的验证
                    var locvalids = locationmodel.LOC_VAILDATION.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

                    // Codes run in the order they appear in the column, and the first failing rule
                    // throws. Codes with no matching case are ignored, and a code listed twice
                    // runs twice.
                    foreach (var item in locvalids)
                    {
                        // Every rule reads inventory rows for this location with AsNoTracking.
                        // These rows are read-only snapshots, and rows only added to the context
                        // in this unit of work are not counted.
                        switch (item)
                        {
                            //10:明细之间不允许类别SKU混放
                            case "10":
                                // Rule 10 allows only one SKU to have stock at the location. If
                                // the model has no SKU_ID value, skuid stays empty, so any
                                // positive stock there fails the check.
                                string skuid = string.Empty;

                                System.Reflection.PropertyInfo skuidpropertyinfo = objModel.GetType().GetProperties().FirstOrDefault(f => f.Name == "SKU_ID");
                                if (skuidpropertyinfo != null && skuidpropertyinfo.GetValue(objModel,null)!=null)
                                {
                                    skuid = skuidpropertyinfo.GetValue(objModel, null)?.ToString();
                                }

                                var tols10 = unitOfwork.DataContext.inv_lot_loc_lpn_case.AsNoTracking();

                                // The filter runs in the database, and ToList then loads every
                                // conflicting row only to count them.
                                if (tols10
                                    .Where(d => d.INV_QTY > 0 && d.LOC == loc && d.SKU_ID != skuid)
                                    .ToList().Count > 0)
                                {
                                    throw new BusinessException(loc + "," + C.R("Common_000048"));
                                }
                                break;

                            //20：明细之间不允许混放批次 
                            case "20":
                                string keylotid = string.Empty;
                                // When lot checks are turned off, the method returns at once, so
                                // no rule listed after 20 in LOC_VAILDATION is checked either.
                                if (!isChckLot)
                                    return;

                                // TO_KEY_LOT takes priority; KEY_LOT or FEOM_KEY_LOT are used only
                                // when the model has no TO_KEY_LOT property at all, not when its
                                // value is null.
                                var keylotpropertyinfo = objModel.GetType().GetProperties().FirstOrDefault(f => f.Name == "TO_KEY_LOT");
                                if (keylotpropertyinfo == null)
                                    keylotpropertyinfo = objModel.GetType().GetProperties().FirstOrDefault(f => f.Name == "KEY_LOT" || f.Name == "FEOM_KEY_LOT");

                                if (keylotpropertyinfo != null && keylotpropertyinfo.GetValue(objModel, null) != null)
                                {
                                    keylotid = keylotpropertyinfo.GetValue(objModel, null)?.ToString();
                                }

                                // With no key lot on the model, the method returns, which also
                                // skips every later rule code.
                                if (string.IsNullOrEmpty(keylotid))
                                    return;

                                var tols20 = unitOfwork.DataContext.inv_lot_loc_lpn_case.AsNoTracking();
                                // s20 holds stock rows at this location whose KEY_LOT differs from
                                // the incoming lot; any that remain after the exclusions below
                                // block the move.
                                var s20 = tols20
                                    .Where(d => d.INV_QTY > 0 && d.LOC == loc && d.KEY_LOT != keylotid)
                                    .ToList();
                                if (s20.Count>0)
                                {
                                    if(invalidInvs !=null)
                                    {
                                        // For each invalidInvs entry, at most one row is removed.
                                        // It must match the entry's LOT, LOC, LPN_ID and CASE_ID,
                                        // have all of its INV_QTY allocated, and have
                                        // ALLOCATED_QTY equal to the entry's value. For example, a
                                        // row with INV_QTY 5 and ALLOCATED_QTY 5 keyed with value
                                        // 5 is removed, but the same row keyed with value 3 is
                                        // kept.
                                        foreach (var validitem in invalidInvs)
                                        {
                                            var rs = s20.FirstOrDefault(a => a.LOT == validitem.Key.LOT && a.LOC == validitem.Key.LOC && a.LPN_ID == validitem.Key.LPN_ID && a.CASE_ID == validitem.Key.CASE_ID && (a.INV_QTY-a.ALLOCATED_QTY) ==0 && a.ALLOCATED_QTY == validitem.Value);
                                            if (rs != null)
                                            {
                                                s20.Remove(rs);
                                            }
                                        }   
                                    }
                                    if (s20.Any())
                                    {
                                        throw new BusinessException(loc + "," + C.R("Processor_DetailProcessor_000019"));
                                    }
                                }
                                break;

                            //30:明细允许混放品种 
                            case "30":
                               
                                // Rule 30 limits how many distinct SKUs may share the location. An
                                // empty location is never checked, so the first SKU put there is
                                // always accepted.
                                var tols30 = unitOfwork.DataContext.inv_lot_loc_lpn_case.AsNoTracking();
                                var mixskuids = tols30
                                    .Where(d => d.INV_QTY > 0 && d.LOC == loc);

                                // The query is deferred until ToList here, so only the SKU_ID
                                // column is loaded.
                                var locmixskus = mixskuids.Select(s => s.SKU_ID).ToList();

                                if (locmixskus.Count > 0)
                                {
                                    List<string> mixskukinds = locmixskus.Distinct().ToList(); ;

                                    var s30 = string.Empty;
                                    System.Reflection.PropertyInfo skuprperty = objModel.GetType().GetProperties().FirstOrDefault(f => f.Name == "SKU_ID");
                                    if (skuprperty != null && skuprperty.GetValue(objModel, null) != null)
                                    {
                                        s30 = skuprperty.GetValue(objModel, null)?.ToString();
                                    }

                                    // The incoming SKU is counted once whether or not it is
                                    // already stored. For example, with SKUs A and B stored and
                                    // MAX_SKU_KINDS_QTY 2, adding A gives 2 kinds and passes,
                                    // while adding C gives 3 kinds and throws. A model without a
                                    // SKU_ID value adds an empty string as an extra kind.
                                    if (!mixskukinds.Contains(s30))
                                        mixskukinds.Add(s30);

                                    //去除重复，再进行判断
                                    mixskukinds = mixskukinds.Distinct().ToList();
                                    if (mixskukinds.Count > locationmodel.MAX_SKU_KINDS_QTY)
                                    {
                                        throw new BusinessException(loc + "," + string.Format(C.R("Common_000049"), locationmodel.MAX_SKU_KINDS_QTY));
                                    }
                                }

                                break;

                            //40:明细允许混放批次品种 
                            case "40":
                                
                                // Rule 40 also returns rather than breaks when lot checks are off,
                                // which ends checking for every later code.
                                if (!isChckLot)
                                    return;

                                // Rule 40 counts distinct KEY_LOT values at the location against
                                // MAX_LOT_KINDS_QTY, following the same steps as rule 30.
                                var tols40 = unitOfwork.DataContext.inv_lot_loc_lpn_case.AsNoTracking();
                                var mixlotids = tols40
                                    .Where(d => d.INV_QTY > 0 && d.LOC == loc)
                                    .ToList();

                                if (mixlotids.Count > 0)
                                {
                                    List<string> mixkeklotkinds = mixlotids.Select(s => s.KEY_LOT).Distinct().ToList();
                                    var s40 = string.Empty;
                                    // Lot lookup here is the same as in rule 20: TO_KEY_LOT first,
                                    // then KEY_LOT or FEOM_KEY_LOT.
                                    var keylotproperty = objModel.GetType().GetProperties().FirstOrDefault(f => f.Name == "TO_KEY_LOT");
                                    if (keylotproperty == null)
                                        keylotproperty = objModel.GetType().GetProperties().FirstOrDefault(f => f.Name == "KEY_LOT" || f.Name == "FEOM_KEY_LOT");

                                    if (keylotproperty != null && keylotproperty.GetValue(objModel, null) != null)
                                    {
                                        s40 = keylotproperty.GetValue(objModel, null)?.ToString();
                                    }

                                    // A missing incoming lot returns from the method instead of
                                    // being counted as a kind.
                                    if (string.IsNullOrEmpty(s40))
                                        return;

                                    if (!mixkeklotkinds.Contains(s40))
                                        mixkeklotkinds.Add(s40);

                                    //去除重复，再进行判断
                                    mixkeklotkinds = mixkeklotkinds.Distinct().ToList();
                                    // For example, with lots L1 and L2 stored and a limit of 2, an
                                    // incoming L3 makes 3 kinds and throws.
                                    if (mixkeklotkinds.Count > locationmodel.MAX_LOT_KINDS_QTY)
                                    {
                                        throw new BusinessException(loc + "," + string.Format(C.R("Common_000050"), locationmodel.MAX_LOT_KINDS_QTY));
                                    }
                                }
                                break;

                            //50:明细允许混放类别品种 
                            case "50":

                                // Rule 50 counts distinct SKU_CLASS_ID values, taken from the skus
                                // table, across stored and incoming goods, and compares them with
                                // MAX_SKUCLASS_KINDS_QTY.
                                var tols50 = unitOfwork.DataContext.inv_lot_loc_lpn_case.AsNoTracking();
                                var skumixls50 = tols50
                                    .Where(d => d.INV_QTY > 0 && d.LOC == loc)
                                    .ToList();
                                if (skumixls50.Any())
                                {
                                    // Each stored row's owner is SKU_OWNER_ID, falling back to
                                    // OWNER_ID when that is empty; the same fallback is applied to
                                    // the model below.
                                    List<string> ownerids = skumixls50.Select(s => string.IsNullOrEmpty(s.SKU_OWNER_ID) ? s.OWNER_ID : s.SKU_OWNER_ID).Distinct().ToList();
                                    List<string> skuids = skumixls50.Select(s => s.SKU_ID).Distinct().ToList();
                                    var s50 = string.Empty;
                                    System.Reflection.PropertyInfo skuiidproperty = objModel.GetType().GetProperties().FirstOrDefault(f => f.Name == "SKU_ID");
                                    if (skuiidproperty != null && skuiidproperty.GetValue(objModel, null) != null)
                                    {
                                        s50 = skuiidproperty.GetValue(objModel, null)?.ToString();
                                    }

                                    var owner50 = string.Empty;

                                    // SKU_OWNER_ID on the model is preferred, and OWNER_ID is read
                                    // only when that value is empty or missing.
                                    System.Reflection.PropertyInfo skuowneridprppertyinfo = objModel.GetType().GetProperties().FirstOrDefault(f => f.Name == "SKU_OWNER_ID");
                                    if (skuowneridprppertyinfo != null && skuowneridprppertyinfo.GetValue(objModel, null) != null)
                                    {
                                        owner50 = skuowneridprppertyinfo.GetValue(objModel, null)?.ToString();
                                    }
                                    if (string.IsNullOrEmpty(owner50))
                                    {
                                        System.Reflection.PropertyInfo owneridrppertyinfo = objModel.GetType().GetProperties().FirstOrDefault(f => f.Name == "OWNER_ID");
                                        if (owneridrppertyinfo != null && owneridrppertyinfo.GetValue(objModel, null) != null)
                                        {
                                            owner50 = owneridrppertyinfo.GetValue(objModel, null)?.ToString();
                                        }
                                    }

                                    if (!ownerids.Contains(owner50))
                                    {
                                        ownerids.Add(owner50);
                                    }

                                    if (!skuids.Contains(owner50))
                                    {
                                        skuids.Add(s50);
                                    }


                                    // The sku lookup filters owners and SKUs as two separate
                                    // lists. Any sku row whose owner is in ownerids and whose
                                    // SKU_ID is in skuids is counted, even if that owner-SKU pair
                                    // is not stored here. The class ids are counted in memory
                                    // after ToList.
                                    var skuclasss = unitOfwork.DataContext.skus.AsNoTracking()
                                                    .Where(w => ownerids.Contains(w.OWNER_ID) && skuids.Contains(w.SKU_ID))
                                                    .ToList()
                                                    .Select(s => s.SKU_CLASS_ID)
                                                    .Distinct()
                                                    .ToList().Count;
                                    // A count equal to the limit passes; only a count above it
                                    // throws.
                                    if (skuclasss > locationmodel.MAX_SKUCLASS_KINDS_QTY)
                                    {
                                        throw new BusinessException(loc + "," + string.Format(C.R("Common_000051"), locationmodel.MAX_SKUCLASS_KINDS_QTY));
                                    }

                                }
                                break;

                            //60:明细允许混放补货组 
                            case "60":

                                // Rule 60 repeats rule 50 but counts distinct SKU_GROUP1 values
                                // from sku_rule and compares them with MAX_SKUGROUP_KINDS_QTY.
                                var tols60 = unitOfwork.DataContext.inv_lot_loc_lpn_case.AsNoTracking();
                                var skumixls60 = tols60
                                    .Where(d => d.INV_QTY > 0 && d.LOC == loc)
                                    .ToList();
                                if (skumixls60.Any())
                                {
                                    List<string> ownerids = skumixls60.Select(s => string.IsNullOrEmpty(s.SKU_OWNER_ID) ? s.OWNER_ID : s.SKU_OWNER_ID).Distinct().ToList();
                                    List<string> skuids = skumixls60.Select(s => s.SKU_ID).Distinct().ToList();
                                    var s60 = string.Empty;
                                    var skuiidproperty = objModel.GetType().GetProperties().FirstOrDefault(f => f.Name == "SKU_ID");
                                    // Unlike rule 50, the value is read whenever the property
                                    // exists, so a null SKU_ID leaves s60 null rather than empty.
                                    if (skuiidproperty != null)
                                    {
                                        s60 = skuiidproperty.GetValue(objModel, null)?.ToString();
                                    }

                                    var owner60 = string.Empty;
                                    var skuowneridprppertyinfo = objModel.GetType().GetProperties().FirstOrDefault(f => f.Name == "SKU_OWNER_ID");
                                    if (skuowneridprppertyinfo != null)
                                    {
                                        owner60 = skuowneridprppertyinfo.GetValue(objModel, null)?.ToString();
                                    }
                                    // A null or empty SKU_OWNER_ID falls back to OWNER_ID. If both
                                    // are missing, owner60 can be null, and null is then added to
                                    // ownerids.
                                    if (string.IsNullOrEmpty(owner60))
                                    {
                                        var owneridrppertyinfo = objModel.GetType().GetProperties().FirstOrDefault(f => f.Name == "OWNER_ID");
                                        if (owneridrppertyinfo != null)
                                        {
                                            owner60 = owneridrppertyinfo.GetValue(objModel, null)?.ToString();
                                        }
                                    }

                                    if (!ownerids.Contains(owner60))
                                    {
                                        ownerids.Add(owner60);
                                    }

                                    if (!skuids.Contains(owner60))
                                    {
                                        skuids.Add(s60);
                                    }

                                    // The count is taken in memory over the distinct SKU_GROUP1
                                    // values, so a null group counts as one kind.
                                    var skuclasss = unitOfwork.DataContext.sku_rule.AsNoTracking()
                                                    .Where(w => ownerids.Contains(w.OWNER_ID) && skuids.Contains(w.SKU_ID))
                                                    .ToList()
                                                    .Select(s => s.SKU_GROUP1).Distinct()
                                                    .ToList().Count;
                                    if (skuclasss > locationmodel.MAX_SKUGROUP_KINDS_QTY)
                                    {
                                        throw new BusinessException(loc + "," + string.Format(C.R("Common_000052"), locationmodel.MAX_SKUGROUP_KINDS_QTY));
                                    }
                                }
                                break;
                            //70:明细允许混放类别
                            case "70":
                                // Rule 70 does no counting here. It reads the incoming SKU and
                                // owner, using the same SKU_OWNER_ID then OWNER_ID fallback, and
                                // passes them with the location and unit of work to
                                // CheckSkuReplenishment.
                                var s70 = string.Empty;
                                var skuiidproperty70 = objModel.GetType().GetProperties().FirstOrDefault(f => f.Name == "SKU_ID");
                                if (skuiidproperty70 != null)
                                {
                                    s70 = skuiidproperty70.GetValue(objModel, null)?.ToString();
                                }

                                var owner70 = string.Empty;
                                var skuowneridprppertyinfo70 = objModel.GetType().GetProperties().FirstOrDefault(f => f.Name == "SKU_OWNER_ID");
                                if (skuowneridprppertyinfo70 != null)
                                {
                                    owner70 = skuowneridprppertyinfo70.GetValue(objModel, null)?.ToString();
                                }
                                if (string.IsNullOrEmpty(owner70))
                                {
                                    var owneridrppertyinfo = objModel.GetType().GetProperties().FirstOrDefault(f => f.Name == "OWNER_ID");
                                    if (owneridrppertyinfo != null)
                                    {
                                        owner70 = owneridrppertyinfo.GetValue(objModel, null)?.ToString();
                                    }
                                }

                                // Any exception CheckSkuReplenishment throws leaves this method
                                // without running later rule codes.
                                CheckSkuReplenishment(owner70, s70, loc, unitOfwork);
                                break;
                            //80:库存中LPN形式货位存储最大LPN数量
                            case "80":
                                
                                //只判断存储LPN的大于0库存数量，如果存储的LPN维度大于设定数量，则报错
                                if (locationmodel.MAX_LPN_QTY >0)
                                {
                                    // A MAX_LPN_QTY of zero or less turns rule 80 off.
                                    var lpncasetols80 = unitOfwork.DataContext.inv_lot_loc_lpn_case.AsNoTracking();
                                    // Rows with LPN_ID "N/A" are left out of the count, so loose
                                    // stock with no LPN never uses up LPN capacity.
                                    List<string> lpnlist = lpncasetols80.Where(x => x.LOC == loc && x.INV_QTY > 0 && x.LPN_ID != "N/A")
                                        .Select(x => x.LPN_ID)
                                        .ToList();
                                    if (lpnIds!=null)
                                    {
                                        // Incoming LPN ids are merged before Distinct, so an LPN
                                        // already stored is counted once. For example, with P1 and
                                        // P2 stored, incoming P2 and P3, and a limit of 2, the
                                        // count is 3 and the move throws. When lpnIds is null,
                                        // only stored LPNs are counted.
                                        lpnlist.AddRange(lpnIds);
                                    }
                                    var lpnCount = lpnlist.Distinct().Count();
                                    if (lpnCount > locationmodel.MAX_LPN_QTY)
                                    {
                                        // The formatted message gets the location, the resulting
                                        // LPN count and the limit, in that order.
                                        throw new BusinessException(String.Format(C.R("LocValidate_80_Check"),loc, lpnCount, locationmodel.MAX_LPN_QTY));
                                    }
                                }
                                break;
                            //100:存储基本数量的货位的判断
                            case "100":
                                // Rule 100 runs only when the location has a positive MAX_QTY and
                                // the caller passes a positive baseQty; the default of 0, or null,
                                // skips it.
                                if (locationmodel.MAX_QTY > 0 && baseQty > 0)
                                {
                                    var lpncasetols100 = unitOfwork.DataContext.inv_lot_loc_lpn_case.AsNoTracking();

                                    // The sum over positive stock rows runs in the database.
                                    var store_baseqty = lpncasetols100.Where(x => x.LOC == loc && x.INV_QTY > 0).Sum(x => x.INV_QTY);
                                    // Stored plus incoming must not exceed the limit. For example,
                                    // 80 stored plus 30 incoming is 110, which is above a MAX_QTY
                                    // of 100 and throws, while exactly 100 passes.
                                    if((baseQty+ store_baseqty) > locationmodel.MAX_QTY)
                                    {
                                        throw new BusinessException($"{C.R("LOC")}:{loc},{"基本数量大于目标货位基本数量限制,请检查!"}");
                                    }
                                }
                                break;
                        }

                    }

                }
                    
                   
            }             
        }

    }
}
