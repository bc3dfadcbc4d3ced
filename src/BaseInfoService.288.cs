/*
 * Fills fields on lists of DTOs, mostly through reflection by property name, using data loaded
 * through repositories and pack services resolved from the work context. Most methods follow the
 * same path: collect keys from the items, run one batched query, then match each item back in
 * memory and write a property. A missing property makes a method return early or skip that field,
 * so one method can serve many DTO types. The pack methods convert quantities by dividing by the
 * PACK_QTY of a chosen pack level. They register all pack ids with the pack service before calling
 * Init and GetPack per pack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.SkuManage;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 多包装拣货比例计算
        /// </summary>
        /// <param name="list"></param>
        /// <param name="packLevel"></param>
        /// <param name="unity"></param>
        public void SetPackQtyFromDetails(List<WaveQueryWithContainerDTO> list, string packLevel, IWmsWorkContext unity)
        {
            CrudRepositoryBase respostory = unity.Resolve<CrudRepositoryBase>();
            // Collects the distinct PACK_IDs of all items, skipping items with no pack list, so
            // the pack service is registered once for the whole batch.
            List<string> packids = list.Where(n => n.WAVE_SHIPPING_CONTAINER_PACK_LIST != null).SelectMany(n => n.WAVE_SHIPPING_CONTAINER_PACK_LIST).Select(n => n.PACK_ID).Distinct().ToList();
            SkuPackService skupackService = new SkuPackService(unity);
            // Register receives every PACK_ID that the loop below later passes to Init, and it
            // runs before any Init call.
            skupackService.Register(packids);
            foreach (var item in list)
            {
                // Totals are reset first, so a repeated call does not add up twice; items whose
                // pack list is null end with both totals at 0.
                item.TOTAL_PICKED_QTY = 0;
                item.TOTAL_SCONTAINER_QTY = 0;
                if (item.WAVE_SHIPPING_CONTAINER_PACK_LIST != null)
                {
                    // Lines of the same pack are summed first and then divided once. For example,
                    // two lines picking 12 and 12 of a pack whose level quantity is 6 add 24 / 6 =
                    // 4.
                    foreach (var packs in item.WAVE_SHIPPING_CONTAINER_PACK_LIST.GroupBy(n => n.PACK_ID))
                    {
                        skupackService.Init(packs.Key);
                        // GetPack reads the requested level from the pack selected by the
                        // preceding Init call, and a null PACK_QTY becomes 0.
                        var packqty = skupackService.GetPack(packLevel).PACK_QTY.GetValueOrDefault();
                        // Sum over nullable values ignores null entries, and GetValueOrDefault
                        // turns the result into a plain number.
                        item.TOTAL_PICKED_QTY += packs.Sum(n => n.PICKED_QTY).GetValueOrDefault() / packqty;
                        item.TOTAL_SCONTAINER_QTY += packs.Sum(n => n.SCONTAINER_QTY).GetValueOrDefault() / packqty;
                    }
                }
            }
        }
        /// <summary>
        /// 设置包装相关属性
        /// </summary>
        /// <param name="list"></param>
        /// <param name="packd"></param>
        /// <param name="eaQtyPropertyNames"></param>
        /// <param name="unity"></param>
        /// <param name="packDetails"></param>
        public void SetPackInfo<T>(List<T> list, pack_detail packd, List<string> eaQtyPropertyNames, IWmsWorkContext unity, List<PackDetailQueryDTO> packDetails = null)
        {
            // A null list or pack detail leaves everything unchanged.
            if (list == null || packd == null)
            {
                return;
            }
            Dictionary<string, PropertyInfo> dictPropertyInfo = new Dictionary<string, PropertyInfo>();
            Type t = typeof(T);
            // Each target property is optional. Only the properties that T actually has are
            // written.
            PropertyInfo PACK_DETAILS = t.GetProperty("PACK_DETAILS");
            PropertyInfo UOM_ID = t.GetProperty("UOM_ID");
            PropertyInfo PACK_QTY = t.GetProperty("PACK_QTY");

            PropertyInfo PACK_NAME = t.GetProperty("PACK_NAME");
            pack pack = null;
            // The pack header is loaded only when T has PACK_NAME. If no pack is found, PACK_NAME
            // stays as it was.
            if (PACK_NAME != null)
            {
                pack = unity.Resolve<CrudRepository<pack>>().GetByID(packd.PACK_ID);
            }
            foreach (T item in list)
            {

                if (UOM_ID != null)
                {
                    UOM_ID.SetValue(item, packd.UOM_ID);
                }
                if (PACK_QTY != null)
                {
                    PACK_QTY.SetValue(item, packd.PACK_QTY);
                }
                if (PACK_NAME != null && pack != null)
                {
                    PACK_NAME.SetValue(item, pack.PACK_NAME);
                }

                if (PACK_DETAILS != null)
                {
                    // Every item receives the same packDetails list reference, which may be null
                    // because the parameter defaults to null.
                    PACK_DETAILS.SetValue(item, packDetails);
                }
            }

            // Quantity conversion runs only after all items are filled. It passes the detail's
            // PACK_QTY (0 when null) and the named each-quantity properties on to SetPackQty.
            if (eaQtyPropertyNames != null && eaQtyPropertyNames.Count > 0)
            {
                SetPackQty(list, packd.PACK_QTY.GetValueOrDefault(), eaQtyPropertyNames, unity);
            }
        }

        /// <summary>
        /// 补足EXPIRE_DATE字段到SHIP_EXPIRE_DATE
        /// </summary>
        /// <param name="list"></param>
        /// <param name="unity"></param>
        public void SetShipExpireDate<T>(List<T> list, IWmsWorkContext unity)
        {
            // Each of the property checks below returns early when a property is missing, which
            // leaves the list unchanged.
            if (list == null)
            {
                return;
            }
            Dictionary<string, PropertyInfo> dictPropertyInfo = new Dictionary<string, PropertyInfo>();
            Type t = typeof(T);
            var EXPIRE_DATE = t.GetProperty("EXPIRE_DATE");
            if (EXPIRE_DATE == null)
            {
                return;
            }
            var SHIP_EXPIRE_DATE = t.GetProperty("SHIP_EXPIRE_DATE");
            if (SHIP_EXPIRE_DATE == null)
            {
                return;
            }
            // The owner key is read from SKU_OWNER_ID, with OWNER_ID as the fallback name.
            var SKU_OWNER_ID_Prop = t.GetProperty("SKU_OWNER_ID");
            if (SKU_OWNER_ID_Prop == null)
            {
                SKU_OWNER_ID_Prop = t.GetProperty("OWNER_ID");
            }
            if (SKU_OWNER_ID_Prop == null)
            {
                return;
            }
            var SKU_ID_Prop = t.GetProperty("SKU_ID");
            if (SKU_ID_Prop == null)
            {
                return;
            }
            List<string> ownerids = new List<string>();
            List<string> skuids = new List<string>();
            // Distinct owner ids and sku ids are gathered for one batched query. A null value is
            // kept as a single null entry.
            list.ForEach(n =>
            {
                if (!ownerids.Contains(SKU_OWNER_ID_Prop.GetValue(n)?.ToString()))
                {
                    ownerids.Add(SKU_OWNER_ID_Prop.GetValue(n)?.ToString());
                }
                if (!skuids.Contains(SKU_ID_Prop.GetValue(n)?.ToString()))
                {
                    skuids.Add(SKU_ID_Prop.GetValue(n)?.ToString());
                }
            });

            // The query filters owners and skus independently, so it can return rules for
            // owner/sku pairs that no item has. The FirstOrDefault below picks the exact pair for
            // each item.
            List<sku_rule> skurules = unity.Resolve<CrudRepositoryBase>().GetByQuery<sku_rule>(q => ownerids.Contains(q.OWNER_ID) && skuids.Contains(q.SKU_ID), true);
            foreach (T item in list)
            {
                string ownerid= SKU_OWNER_ID_Prop.GetValue(item)?.ToString();
                string skuid=SKU_ID_Prop.GetValue(item)?.ToString();
                var skurule = skurules.FirstOrDefault(f => f.OWNER_ID == ownerid && f.SKU_ID == skuid);
                if (skurule == null)
                {
                    continue;
                }
                // The expire date is converted to text and parsed back. When parsing fails,
                // TryParse leaves MinValue, and the item is skipped without a ship date.
                string expiredate = EXPIRE_DATE.GetValue(item)?.ToString();
                DateTime lastdate;
                DateTime.TryParse(expiredate, out lastdate);
                if (lastdate == DateTime.MinValue)
                {
                    continue;
                }
               
                // The ship expire date is the expire date moved back by SHELF_LIFE_OT_DAYS (0 when
                // null). For example, an expire date D with 30 days gives D minus 30 days.
                SHIP_EXPIRE_DATE.SetValue(item, lastdate.AddDays(Convert.ToDouble(skurule.SHELF_LIFE_OT_DAYS.GetValueOrDefault() * -1)));
            }
        }
        /// <summary>
        /// Sets each item's LPN_DTO to the mapped LpnEditDTO of the lpn whose id equals the item's
        /// LPN_ID. Without both properties it does nothing.
        /// </summary>
        public void SetLpnData<T>(List<T> list, IWmsWorkContext unity)
        {
            if (list == null)
            {
                return;
            }
            Dictionary<string, PropertyInfo> dictPropertyInfo = new Dictionary<string, PropertyInfo>();
            Type t = typeof(T);
            var LPN_ID_Prop = t.GetProperty("LPN_ID");
            var LPN_DTO_Prop = t.GetProperty("LPN_DTO");
            if (LPN_ID_Prop == null || LPN_DTO_Prop == null)
            {
                return;
            }
            List<string> lpnids = new List<string>();
            list.ForEach(n =>
            {
                if (!lpnids.Contains(LPN_ID_Prop.GetValue(n)?.ToString()))
                {
                    lpnids.Add(LPN_ID_Prop.GetValue(n)?.ToString());
                }
            });
            // One query loads all needed lpn rows, and they are mapped once before matching. Items
            // without a matching LPN keep their current LPN_DTO.
            List<lpn> lpns = unity.Resolve<CrudRepositoryBase>().GetByQuery<lpn>(q => lpnids.Contains(q.LPN_ID), true);
            var lpndto = WmsAutoMapper.Mapper.Map<List<lpn>, List<DTO.Edit.LpnEditDTO>>(lpns);
            foreach (var item in list)
            {
                string lpnid = LPN_ID_Prop.GetValue(item)?.ToString();
                var dto = lpndto.FirstOrDefault(f => f.LPN_ID == lpnid);
                if (dto == null)
                {
                    continue;
                }
                LPN_DTO_Prop.SetValue(item, dto);
            }
        }

        /// <summary>
        /// 设置包装相关属性
        /// </summary>
        /// <param name="l"></param>
        /// <param name="pack"></param>
        /// <param name="unity"></param>
        public void SetPackInfo<T>(T l, pack_detail pack, IWmsWorkContext unity)
        {
            // Unlike the list overload, neither l nor pack is checked for null, so pack must be
            // supplied. Only UOM_ID and PACK_QTY are written, each only if T has it.
            Dictionary<string, PropertyInfo> dictPropertyInfo = new Dictionary<string, PropertyInfo>();
            Type t = typeof(T);
            PropertyInfo UOM_ID = t.GetProperty("UOM_ID");

            PropertyInfo EA_UOM_ID = t.GetProperty("EA_UOM_ID");
            PropertyInfo PACK_QTY = t.GetProperty("PACK_QTY");
            if (UOM_ID != null)
            {
                UOM_ID.SetValue(l, pack.UOM_ID);
            }
            if (PACK_QTY != null)
            {
                PACK_QTY.SetValue(l, pack.PACK_QTY);
            }
        }

        /// <summary>
        /// 设置包转换相关属性
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="list"></param>
        /// <param name="packLevelField"></param>
        /// <param name="unity"></param>
        /// <param name="fields"></param>
        public void ConvertPackQty<T>(string ownerId, List<T> list, string packLevelField, IWmsWorkContext unity, params string[] fields)
        {
            // The baseline quantity is 1. Items whose pack level quantity equals 1 are left
            // unchanged, since dividing by 1 would not change them.
            var packqty = 1;
            PropertyInfo SKU_ID_Prop = typeof(T).GetPropertyInfoFromCache("SKU_ID");
            if (SKU_ID_Prop == null)
            {
                return;
            }
            // The property named by packLevelField holds each item's pack level, which is later
            // passed to GetPack.
            PropertyInfo PackIdField = typeof(T).GetPropertyInfoFromCache(packLevelField);
            if (PackIdField == null)
            {
                return;
            }
            // Items are grouped by their SKU_ID text, so each sku's items can be looked up when
            // iterating the cached skus.
            var dictListBySku = list.GroupBy(n => Convert.ToString(SKU_ID_Prop.GetValue(n))).ToDictionary(n => n.Key, n => n.ToList());
            var skuIds = dictListBySku.Keys.ToList();
            var cacheOwnerInfo = unity.Resolve<Common.CacheOwnerInfo>();
            var skupackService = unity.Resolve<IService.ISkuPackService>();
            // The owner's sku cache is loaded for these skus and regrouped by PACK_ID. This way
            // each pack is initialised once and all items of its skus are converted together.
            cacheOwnerInfo.AddSkus(ownerId, skuIds.ToArray());
            var dictSkuIdBySku = cacheOwnerInfo.GetSkus(ownerId).GroupBy(n => n.PACK_ID).ToDictionary(n => n.Key, n => n.ToList());
            var packIds = dictSkuIdBySku.Keys.ToList();
            // All pack ids are registered before the loop calls Init for each pack.
            skupackService.Register2(packIds);
            // Property lookups are resolved once. Names that T lacks become null entries, and the
            // loop skips them.
            var convertField = fields.Select(n => typeof(T).GetPropertyInfoFromCache(n)).ToList();

            foreach (var item in dictSkuIdBySku)
            {
                skupackService.Init(item.Key);
                foreach (var skumodel in item.Value)
                {
                    foreach (var model in dictListBySku[skumodel.SKU_ID])
                    {
                        var skuPackLevel = Convert.ToString(PackIdField.GetValue(model));
                        var skuPackModel = skupackService.GetPack(skuPackLevel);
                        // For example, a quantity of 24 at a level whose PACK_QTY is 12 becomes 2.
                        // The division is done in place, so running the method again divides
                        // again.
                        if (skuPackModel.PACK_QTY != packqty)
                        {
                            foreach (var propertyInfo in convertField)
                            {
                                // Only properties that Common.Utility.IsDecimal accepts are
                                // converted, and zero values are not rewritten.
                                if (propertyInfo == null || !Common.Utility.IsDecimal(propertyInfo.PropertyType))
                                {
                                    continue;
                                }
                                var count = Convert.ToDecimal(propertyInfo.GetValue(model));
                                if (count != 0)
                                {
                                    propertyInfo.SetValue(model, count / skuPackModel.PACK_QTY.Value);
                                }
                            }
                        }
                    }
                }

            }
        }

        /// <summary>
        /// 设置可用库存数量
        /// </summary>
        /// <param name="list"></param>
        /// <param name="unity"></param>
        /// <param name="OwnerField"></param>
        /// <param name="SkuField"></param>
        public void SetInvAvailableQty<T>(List<T> list, IWmsWorkContext unity, string OwnerField, string SkuField)
        {
            // AVAILABLE_QTY becomes the sum of AVAILABLE_QTY over all vinventory rows matching the
            // item's owner and sku. An item with no matching rows gets 0. The list itself is not
            // null-checked.
            Type t = typeof(T);
            var AVAILABLE_QTY_Prop = t.GetProperty("AVAILABLE_QTY");
            var OwnerIDProperty = t.GetProperty(OwnerField);
            var SkuIDProperty = t.GetProperty(SkuField);
            if (AVAILABLE_QTY_Prop == null || OwnerIDProperty == null || SkuIDProperty == null)
            {
                return;
            }
            List<string> ownerids = new List<string>();
            List<string> skuids = new List<string>();
            // Ids may repeat here, which does not matter for the Contains filter. Because owner
            // and sku are filtered separately, the exact pair is checked again below.
            foreach (T item in list)
            {
                ownerids.Add(OwnerIDProperty.GetValue(item)?.ToString());
                skuids.Add(SkuIDProperty.GetValue(item)?.ToString());
            }
            List<vinventory> inventorys = unity.Resolve<CrudRepositoryBase>().GetByQuery<vinventory>(q => ownerids.Contains(q.OWNER_ID) && skuids.Contains(q.SKU_ID), true);
            foreach (T item in list)
            {
                string ownerid = OwnerIDProperty.GetValue(item)?.ToString();
                string skuid = SkuIDProperty.GetValue(item)?.ToString();
                var availableQty = inventorys.Where(w => w.OWNER_ID == ownerid && w.SKU_ID == skuid).Sum(s => s.AVAILABLE_QTY);
                AVAILABLE_QTY_Prop.SetValue(item, availableQty);
            }
        }

        /// <summary>
        /// 设置批次属性
        /// </summary>
        /// <param name="list"></param>
        /// <param name="Lots"></param>
        /// <param name="LotFields"></param>
        /// <param name="unity"></param>
        public void SetLotAttribute<T>(List<T> list, List<string> Lots, List<string> LotFields, IWmsWorkContext unity)
        {
            // An empty list returns early. The list must not be null, because Any is called on it
            // directly.
            if (!list.Any())
            {
                return;
            }
            // Lot attributes are loaded for the Lots argument, not for the items' own LOT values.
            // Items whose LOT is not in that set are skipped.
            var lots = unity.Resolve<CrudRepositoryBase>().GetByQuery<Model.Models.lot_attribute>(q => Lots.Contains(q.LOT), true);
            Dictionary<string, PropertyInfo> dictPropertyInfo = new Dictionary<string, PropertyInfo>();
            Type t = typeof(T);
            Type tlot = typeof(Model.Models.lot_attribute);
            foreach (string item in LotFields)
            {
                var Field_Property = t.GetProperty(item);
                if (Field_Property == null)
                {
                    continue;
                }
                // Each field name is read from the same-named lot_attribute property and written
                // to the same-named property on T. The lot row is chosen by the item's LOT value.
                var lot = t.GetProperty("LOT");
                var tlot_attribute = tlot.GetProperty(item);
                foreach (T todo in list)
                {
                    var currentLot = lot.GetValue(todo)?.ToString();
                    var lotatt = lots.FirstOrDefault(f => f.LOT == currentLot);
                    if (lotatt == null)
                    {
                        continue;
                    }
                    // The value is copied as is, so the property types on T and lot_attribute must
                    // be assignable to each other.
                    Field_Property.SetValue(todo, tlot_attribute.GetValue(lotatt));
                }
            }
        }

        /// <summary>
        /// 设置物料属性
        /// </summary>
        /// <param name="list"></param>
        /// <param name="ownerid"></param>
        /// <param name="skuid"></param>
        /// <param name="FieldMap"></param>
        /// <param name="unity"></param>
        public void SetSkuInfo<T>(List<T> list, string ownerid, string skuid, Dictionary<string, string> FieldMap, IWmsWorkContext unity)
        {
            // A single sku and sku_rule, looked up by the owner and sku arguments, feed every
            // item. FieldMap maps a T property name (key) to a source property name (value).
            if (!list.Any())
            {
                return;
            }
            var respositoryBase = unity.Resolve<CrudRepositoryBase>();
            var skuinfo = respositoryBase.GetByID<Model.Models.sku>(ownerid, skuid);
            var skurule = respositoryBase.GetByID<Model.Models.sku_rule>(ownerid, skuid);
            if (skuinfo == null && skurule == null)
            {
                return;
            }
            Type t = typeof(T);
            Type ts = typeof(Model.Models.sku);
            Type tr = typeof(Model.Models.sku_rule);
            foreach (T todo in list)
            {
                foreach (var item in FieldMap)
                {
                    var instanceField = t.GetProperty(item.Key);
                    if (instanceField == null)
                    {
                        continue;
                    }
                    var skuproperty = ts.GetProperty(item.Value);
                    var ruleproperty = tr.GetProperty(item.Value);
                    // When both sku and sku_rule have the source property, the sku_rule value is
                    // written second and is the one that remains.
                    if (skuproperty != null && skuinfo != null)
                    {
                        instanceField.SetValue(todo, skuproperty.GetValue(skuinfo));
                    }
                    if (ruleproperty != null && skurule != null)
                    {
                        instanceField.SetValue(todo, ruleproperty.GetValue(skurule));
                    }
                }
            }
        }


    }
}
