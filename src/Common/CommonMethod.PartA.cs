/*
 * Builds or reuses warehouse lot records for any model object by reading its properties through
 * reflection, and adds small helpers for export and for the step after receiving. GetOrGenerateLot
 * reads owner, SKU, lot, key lot and pack values from the object and looks up the SKU's lot
 * template. It then finds or creates a lot_key_attribute from the mandatory key attributes. Next
 * it finds a matching lot_attribute, or creates one seeded from the referenced lot, the object and
 * the template defaults. Each new record is inserted and committed right after it is built,
 * through the shared unit of work or, with isNewUnitOfWork, through a separate wrapper and a
 * cache. GetCheckLotAndKeyLot supplies a context and calls GetOrGenerateLot, which calls
 * SetLotAttributeValue for each template field of a new lot.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common
{
    public partial class CommonMethod
    {
        /// <summary>
        /// 获取或生成批次
        /// </summary>
        /// <param name="objModel">当前操作对象</param>
        /// <param name="transType">交货类型</param>
        /// <param name="isCheckLot">是否检查批次是否存在</param>
        /// <param name="saveToVal">true：null值也覆盖;fase:null值不覆盖已有值</param>
        public static lot_attribute GetOrGenerateLot<T>(T objModel, string transType, string prefixstr = "", SCM.RoleManage.DTO.WHConfigQueryDTO wh = null, IWmsWorkContext unity = null, bool isCheckLot = true, bool saveToVal = false, bool isNewUnitOfWork = false, bool isModifyReceiptDate = true
            , lot_attribute defaultLotAttribute = null, Service.Common.Cache.CacheKeyLotData keylotInfo = null, List<lot_key_attribute> skuKeyLotAttributes = null, List<lot_attribute> skuLotAttributes = null)
        {
            #region 定义区

            // unity must be non-null, because every repository and service below is resolved from
            // it before any other work; GetCheckLotAndKeyLot fills it in for that reason.
            var skuRepository = unity.Resolve<CrudRepository<sku>>();
            var lotRepository = unity.Resolve<CrudRepository<lot_attribute>>();
            var keylotRepository = unity.Resolve<CrudRepository<lot_key_attribute>>();
            var lkotdtlRepository = unity.Resolve<CrudRepository<lot_template_detail>>();
            // unit is the shared unit of work, committed after each insert when isNewUnitOfWork is
            // false; in that case unitx stays null but is still passed to GetLotAttribute.
            var unit = unity.Resolve<UnitOfWork<scmwmsContext>>();
            Service.Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitx = null;

            CacheOwnerInfo cachOwn = null;
            // With isNewUnitOfWork the SKU and template rows come from CacheOwnerInfo, and both
            // inserts go through UnitOfWorkWrap instead of the repositories and the shared unit.
            if (isNewUnitOfWork)
            {
                cachOwn = unity.Resolve<CacheOwnerInfo>();
                unitx = unity.Resolve<Service.Common.EFEx.UnitOfWorkWrap<scmwmsContext>>();
            }
            var genservice = unity.Resolve<NextNumGenService>();
            lot_key_attribute keyLot = null;
            lot_attribute lot = null;
            lot_attribute oriLot = null;
            SearchParameters sp = new SearchParameters();
            // Receipt id and line start from defaultLotAttribute. During the lot check they are
            // replaced by the referenced lot's values when it has them, and they end up in the new
            // lot's RECEIPT_ID and RECEIPT_LINE_ID.
            string receiptId = defaultLotAttribute?.RECEIPT_ID ?? string.Empty;
            string receiptline = defaultLotAttribute?.RECEIPT_LINE_ID?.ToString() ?? string.Empty;
            string vendor = string.Empty;
            string pkid = string.Empty;
            string dDefaulOwnerId = string.Empty;
            DateTime? receivedt = null;
            DateTime? firstdt = null;
            #endregion

            #region 初始化区
            // Every value is read by property name through reflection, so T only needs the
            // expected property names; optional ones it lacks are skipped.
            var objModelType = typeof(T);
            var propertiesObjModel = objModelType.GetProperties();
            // TO_OWNER_ID wins over OWNER_ID. When T has neither, the fallback lookup returns null
            // and GetValue throws, so T must carry one of them.
            var ownproperty = propertiesObjModel.FirstOrDefault(f => f.Name.Equals("TO_OWNER_ID"));
            var skuOwnproperty = propertiesObjModel.FirstOrDefault(f => f.Name.Equals("TO_SKU_OWNER_ID"));
            string ownerId = string.Empty;
            string skuOwnerId = string.Empty;
            if (ownproperty != null)
            {
                ownerId = ownproperty.GetValue(objModel)?.ToString();
            }
            else
            {
                //如果是取移库内的ownerID则这里取变量objModel.OWNER_ID
                ownerId = propertiesObjModel.FirstOrDefault(f => f.Name.Equals("OWNER_ID")).GetValue(objModel)?.ToString();
            }
            // A null owner becomes an empty string, so later comparisons and assignments never see
            // null.
            if (ownerId == null) ownerId = string.Empty;
            if (skuOwnproperty != null)
            {
                skuOwnerId = skuOwnproperty.GetValue(objModel)?.ToString();
            }
            else
            {
                //如果是取移库内的ownerID则这里取变量objModel.OWNER_ID
                skuOwnproperty = propertiesObjModel.FirstOrDefault(f => f.Name.Equals("SKU_OWNER_ID"));
                if (skuOwnproperty != null)
                {
                    skuOwnerId = skuOwnproperty.GetValue(objModel)?.ToString();
                }
            }
            // An empty SKU owner falls back to the owner. For example, a model with OWNER_ID set
            // and no SKU_OWNER_ID uses the same value for both the owner and the SKU-owner key.
            if (string.IsNullOrEmpty(skuOwnerId))
            {
                skuOwnerId = ownerId;
            }
            // SKU_ID is read without a null check, so T must have it. A non-blank TO_SKU_ID
            // overrides it and becomes the SKU of the key lot and lot; skuIdValue is kept for the
            // SKU-change test near the end.
            var skuIdValue = propertiesObjModel.FirstOrDefault(f => f.Name.Equals("SKU_ID")).GetValue(objModel)?.ToString();
            var toSkuIdValue = propertiesObjModel.FirstOrDefault(f => f.Name.Equals("TO_SKU_ID"))?.GetValue(objModel)?.ToString();
            if (string.IsNullOrWhiteSpace(toSkuIdValue))
            {
                toSkuIdValue = skuIdValue;
            }
            // LOT or FROM_LOT names the existing lot the record refers to, taking the first
            // matching property returned by GetProperties; an empty value means there is none.
            var lotproItem = propertiesObjModel.FirstOrDefault(f => f.Name.Equals("LOT") || f.Name.Equals("FROM_LOT"));
            string currLotval = "";
            if (lotproItem != null && lotproItem.GetValue(objModel) != null)
            {
                currLotval = lotproItem.GetValue(objModel).ToString();
            }
            var keylotproItem = propertiesObjModel.FirstOrDefault(f => f.Name.Equals("KEY_LOT") || f.Name.Equals("FROM_KEY_LOT"));
            string currKeyLot = "";
            if (keylotproItem != null && keylotproItem.GetValue(objModel) != null)
            {
                currKeyLot = keylotproItem.GetValue(objModel).ToString();
            }
            // TO_PACK_ID both narrows the lot search and overrides the pack taken from the
            // referenced lot or from PACK_ID.
            var packIdItem = propertiesObjModel.FirstOrDefault(f => f.Name.Equals("TO_PACK_ID"));

            string currPackId = "";
            if (packIdItem != null && packIdItem.GetValue(objModel) != null)
            {
                currPackId = packIdItem.GetValue(objModel).ToString();
            }


            // The SKU is keyed by (skuOwnerId, toSkuIdValue) and dereferenced right away, so it
            // must exist. Its LOT_TEMPLATE_ID selects the template rows that drive every later
            // loop.
            var skumodel = isNewUnitOfWork ? cachOwn.GetSku(skuOwnerId, toSkuIdValue) : skuRepository.GetByID(new object[] { skuOwnerId, toSkuIdValue });
            var lotTemplateDetails = isNewUnitOfWork ? cachOwn.GetLotTemplateDetails(skumodel.LOT_TEMPLATE_ID) : lkotdtlRepository.GetByQuery(d => d.LOT_TEMPLATE_ID == skumodel.LOT_TEMPLATE_ID);
            if (!string.IsNullOrEmpty(currKeyLot))
            {
                // The key lot already referenced by the record comes from keylotInfo when given,
                // else from the repository. It only seeds a new key lot when no matching one is
                // found.
                keyLot = keylotInfo?.GetKeyLot(currKeyLot) ?? keylotRepository.GetByID(new object[] { currKeyLot });
            }
            #endregion

            #region 生成key_lot
            // Only mandatory key attributes (LOT_ATTR_MANDATORY_KEY "Y") form the key-lot search.
            // Each record field is looked up as prefixstr plus the template field name; for
            // example, prefix "TO_" with field X reads TO_X.
            foreach (var lotproitem in lotTemplateDetails.Where(w => w.LOT_ATTR_MANDATORY_KEY == "Y").ToList())
            {
                var lKeyrotproItem = propertiesObjModel.FirstOrDefault(f => f.Name.Equals(prefixstr + lotproitem.LOT_ATTR_FIELD));
                BuildLotAttributeSearchParamters(objModel, ref sp, lKeyrotproItem, lotproitem);
            }
            var foundKeyLot = GetKeyLotAttribute(sp, keylotRepository, ownerId, toSkuIdValue, skuKeyLotAttributes);

            // A found key lot is mapped to LotKeyAttributeStdQueryDTO and back. After that, only
            // its KEY_LOT is read, and the object itself is handed to GetLotAttribute.
            var keyLot2 = foundKeyLot != null ? AutoMapperTool.Map<LotKeyAttributeStdQueryDTO, lot_key_attribute>(AutoMapperTool.Map<lot_key_attribute, LotKeyAttributeStdQueryDTO>(foundKeyLot)) : null;
            // When there is no match, a new key lot is assembled, first from the referenced key
            // lot and then from the record, so record values win.
            if (keyLot2 == null)
            {
                keyLot2 = new lot_key_attribute();
                var keylotProperties = typeof(lot_key_attribute).GetProperties();
                if (keyLot != null)
                {
                    // Copies every template field, not only the mandatory ones, from the
                    // referenced key lot. Null or empty values and zero int or decimal values
                    // count as unset and are skipped; for example, a decimal 0 is not copied while
                    // a string "0" is.
                    foreach (var lotproitem in lotTemplateDetails)
                    {
                        var lKeyrotproItem = keylotProperties.FirstOrDefault(f => f.Name.Equals(lotproitem.LOT_ATTR_FIELD));
                        if (lKeyrotproItem != null)
                        {
                            var val = lKeyrotproItem.GetValue(keyLot);

                            if (val != null && !string.IsNullOrEmpty(val.ToString()))
                            {
                                if (!(lKeyrotproItem.PropertyType == typeof(int) || lKeyrotproItem.PropertyType == typeof(Nullable<int>)
                                || lKeyrotproItem.PropertyType == typeof(Nullable<decimal>) || lKeyrotproItem.PropertyType == typeof(decimal)) || decimal.Parse(val.ToString()) != decimal.Zero)
                                {
                                    lKeyrotproItem.SetValue(keyLot2, val);
                                }
                            }
                        }
                    }
                }
                //构建新批次关联属性
                foreach (var lotproitem in lotTemplateDetails)
                {
                    // Record values are matched to key-lot properties by template field name;
                    // fields T lacks keep whatever was copied above.
                    var keylotItem = keylotProperties.FirstOrDefault(f => f.Name.Equals(lotproitem.LOT_ATTR_FIELD));
                    var customItem = propertiesObjModel.FirstOrDefault(f => f.Name.Equals(prefixstr + lotproitem.LOT_ATTR_FIELD));
                    if (keylotItem != null && customItem != null)
                    {
                        var val = customItem.GetValue(objModel);
                        // With saveToVal the record's value is written even when null, which
                        // clears what the referenced key lot supplied; otherwise the same
                        // empty-and-zero rule applies.
                        if (saveToVal)
                        {
                            keylotItem.SetValue(keyLot2, val);
                        }
                        else
                        {
                            /*不覆盖null值时，属性值是空字符串或0都是属于未设置过值，当属性值是空字符串或0则认定为null*/
                            if (val != null && !string.IsNullOrEmpty(val.ToString()))
                            {
                                if (!(customItem.PropertyType == typeof(int) || customItem.PropertyType == typeof(Nullable<int>)
                                || customItem.PropertyType == typeof(Nullable<decimal>) || customItem.PropertyType == typeof(decimal)) || decimal.Parse(val.ToString()) != decimal.Zero)
                                {
                                    keylotItem.SetValue(keyLot2, val);
                                }
                            }
                        }
                    }
                }

                // Ownership and SKU are set after copying, so copied values never override them.
                // KEY_LOT is a fresh number from the LOT_KEY_ATTRIBUTE sequence for warehouse wh.
                keyLot2.SKU_OWNER_ID = skuOwnerId;
                keyLot2.OWNER_ID = ownerId;
                keyLot2.SKU_ID = toSkuIdValue;
                keyLot2.KEY_LOT = genservice.GenNextNumStr("LOT_KEY_ATTRIBUTE", wh);

                // The key lot is inserted and committed before any lot is searched or created, so
                // it is saved independently of the lot step.
                AutoFillModelData<lot_key_attribute>(keyLot2, unity);
                if (isNewUnitOfWork)
                {
                    unitx.Insert(keyLot2);
                    unitx.Commit();
                }
                else
                {
                    keylotRepository.Insert(keyLot2);
                    unit.Commit();
                }
            }
            #endregion

            #region 生成lot
            // The referenced lot supplies pack, vendor, receipt date, lot owner and first receipt
            // date (falling back to its receipt date). Its owner is later compared with ownerId to
            // detect an owner change.
            if (!string.IsNullOrEmpty(currLotval))
            {
                oriLot = lotRepository.GetByID(new object[] { currLotval });
                if (oriLot != null)
                {
                    pkid = oriLot.PACK_ID;
                    vendor = oriLot.VENDOR_ID;
                    receivedt = oriLot.RECEIPT_DATE;
                    dDefaulOwnerId = oriLot.OWNER_ID;
                    firstdt = oriLot.FIRST_RECEIPT_DATE ?? oriLot.RECEIPT_DATE;
                }
            }
            // With isCheckLot false the search is skipped entirely and a new lot is always
            // created.
            if (isCheckLot)
            {
                sp = new SearchParameters();

                // Unlike the key-lot search, every template field present on T is a criterion
                // here.
                foreach (var lotproitem in lotTemplateDetails)
                {
                    var lLotrotproItem = propertiesObjModel.FirstOrDefault(f => f.Name.Equals(prefixstr + lotproitem.LOT_ATTR_FIELD));
                    if (lLotrotproItem != null)
                    {
                        var val = lLotrotproItem.GetValue(objModel);
                        BuildLotAttributeSearchParamters(objModel, ref sp, lLotrotproItem, lotproitem);
                    }
                }
                // Matching lots must share the referenced lot's receipt and receipt line; a line
                // for which GetDecValue gives zero adds no condition.
                if (oriLot != null)
                {
                    if (oriLot.RECEIPT_ID != null)
                    {
                        sp.QueryModel.Items.Add(new ConditionItem { Field = "RECEIPT_ID", Method = QueryMethod.EQ, Value = oriLot.RECEIPT_ID });
                        receiptId = oriLot.RECEIPT_ID;
                    }
                    if (GetDecValue(oriLot.RECEIPT_LINE_ID) != decimal.Zero)
                    {
                        sp.QueryModel.Items.Add(new ConditionItem { Field = "RECEIPT_LINE_ID", Method = QueryMethod.EQ, Value = oriLot.RECEIPT_LINE_ID });
                        receiptline = oriLot.RECEIPT_LINE_ID.ToString();
                    }
                }
                if (!string.IsNullOrEmpty(currPackId))
                {
                    //4.01	指定商品批次必须属于指定包装ID
                    sp.QueryModel.Items.Add(new ConditionItem { Field = "PACK_ID", Method = QueryMethod.EQ, Value = currPackId });
                }
                // With vendor tracking the vendor is always a criterion. It comes from VENDOR_ID,
                // then from prefixstr plus VENDOR_ID, else from the referenced lot's vendor, which
                // is an empty string when there is none.
                if (skumodel.sku_rule != null && skumodel.sku_rule.IS_TRACK_VENDOR.Equals("Y"))
                {
                    if (propertiesObjModel.FirstOrDefault(f => f.Name.Equals("VENDOR_ID")) != null)
                    {
                        var lVendorRpItem = propertiesObjModel.FirstOrDefault(f => f.Name.Equals("VENDOR_ID")).GetValue(objModel);
                        sp.QueryModel.Items.Add(new ConditionItem { Field = "VENDOR_ID", Method = QueryMethod.EQ, Value = lVendorRpItem?.ToString() });
                    }
                    else if (propertiesObjModel.FirstOrDefault(f => f.Name.Equals(prefixstr + "VENDOR_ID")) != null)
                    {
                        var lVendorRpItem = propertiesObjModel.FirstOrDefault(f => f.Name.Equals(prefixstr + "VENDOR_ID")).GetValue(objModel);
                        sp.QueryModel.Items.Add(new ConditionItem { Field = "VENDOR_ID", Method = QueryMethod.EQ, Value = lVendorRpItem?.ToString() });
                    }
                    else
                    {
                        sp.QueryModel.Items.Add(new ConditionItem { Field = "VENDOR_ID", Method = QueryMethod.EQ, Value = vendor });
                    }
                }
                // The receipt date matches by calendar day: a value at 15:30 becomes the range
                // from 00:00 that day up to, but not including, 00:00 the next day. When the
                // prefixed property exists, the unprefixed one is not consulted even if the
                // prefixed value is null.
                if (propertiesObjModel.FirstOrDefault(f => f.Name.Equals(prefixstr + "RECEIPT_DATE")) != null)
                {
                    var lReceiptRpItem = propertiesObjModel.FirstOrDefault(f => f.Name.Equals(prefixstr + "RECEIPT_DATE")).GetValue(objModel);
                    if (lReceiptRpItem != null)
                    {
                        sp.QueryModel.Items.Add(new ConditionItem { Field = "RECEIPT_DATE", Method = QueryMethod.GTE, Value = DateTime.Parse(DateTime.Parse(lReceiptRpItem.ToString()).ToString("yyyy-MM-dd 00:00:00")) });
                        sp.QueryModel.Items.Add(new ConditionItem { Field = "RECEIPT_DATE", Method = QueryMethod.LT, Value = DateTime.Parse(DateTime.Parse(lReceiptRpItem.ToString()).AddDays(1).ToString("yyyy-MM-dd 00:00:00")) });
                    }
                }
                else if (propertiesObjModel.FirstOrDefault(f => f.Name.Equals("RECEIPT_DATE")) != null)
                {
                    var lReceiptRpItem = propertiesObjModel.FirstOrDefault(f => f.Name.Equals("RECEIPT_DATE")).GetValue(objModel);
                    if (lReceiptRpItem != null)
                    {
                        sp.QueryModel.Items.Add(new ConditionItem { Field = "RECEIPT_DATE", Method = QueryMethod.GTE, Value = DateTime.Parse(DateTime.Parse(lReceiptRpItem.ToString()).ToString("yyyy-MM-dd 00:00:00")) });
                        sp.QueryModel.Items.Add(new ConditionItem { Field = "RECEIPT_DATE", Method = QueryMethod.LT, Value = DateTime.Parse(DateTime.Parse(lReceiptRpItem.ToString()).AddDays(1).ToString("yyyy-MM-dd 00:00:00")) });
                    }
                }
                // GetLotAttribute also receives the key lot, the cached SKU lots and unitx. Any
                // match is mapped through LotAttributeStdQueryDTO and returned without creating
                // anything.
                var lot2 = GetLotAttribute(sp, lotRepository, keyLot2, skuLotAttributes, unitx);
                lot = lot2 != null ? AutoMapperTool.Map<LotAttributeStdQueryDTO, lot_attribute>(AutoMapperTool.Map<lot_attribute, LotAttributeStdQueryDTO>(lot2)) : null;
            }
            if (lot != null)
            {
                return lot;
            }
            #endregion

            #region 不存在即新增
            //保存批次属性
            //新建批次保存下 
            lot = new lot_attribute();
            // A new lot is filled in layers: fields of the referenced lot, then the record, then
            // template defaults for fields still empty, then fixed identity, receipt, pack, vendor
            // and date fields.
            var lotProperties = typeof(lot_attribute).GetProperties();
            //1.使用原批次来新建批次
            if (oriLot != null)
            {
                // Applies the same empty-and-zero rule as for the key lot to every template field
                // of the referenced lot.
                foreach (var lotproitem in lotTemplateDetails)
                {
                    var lLotrotproItem = lotProperties.FirstOrDefault(f => f.Name.Equals(lotproitem.LOT_ATTR_FIELD));
                    if (lLotrotproItem != null)
                    {
                        var val = lLotrotproItem.GetValue(oriLot);

                        if (val != null && !string.IsNullOrEmpty(val.ToString()))
                        {
                            if (!(lLotrotproItem.PropertyType == typeof(int) || lLotrotproItem.PropertyType == typeof(Nullable<int>)
                            || lLotrotproItem.PropertyType == typeof(Nullable<decimal>) || lLotrotproItem.PropertyType == typeof(decimal)) || decimal.Parse(val.ToString()) != decimal.Zero)
                            {
                                lLotrotproItem.SetValue(lot, val);
                            }
                        }
                    }
                }
            }
            //2.使用模板默认值来新建批次
            foreach (var lotproitem in lotTemplateDetails)
            {
                // SetLotAttributeValue lets record values override what was copied from the
                // referenced lot, and fills template defaults only where nothing is set.
                var lLotrotproItem = lotProperties.FirstOrDefault(f => f.Name.Equals(lotproitem.LOT_ATTR_FIELD));
                var lcustomproItem = propertiesObjModel.FirstOrDefault(f => f.Name.Equals(prefixstr + lotproitem.LOT_ATTR_FIELD));
                SetLotAttributeValue(objModel, lcustomproItem, lLotrotproItem, lotproitem, lot, saveToVal);
            }
            lot.SKU_OWNER_ID = skuOwnerId;
            lot.OWNER_ID = ownerId;
            lot.SKU_ID = toSkuIdValue;
            // LOT comes from the LOT_ATTRIBUTE sequence for wh, and KEY_LOT ties the lot to the
            // found or new key lot.
            lot.LOT = genservice.GenNextNumStr("LOT_ATTRIBUTE", wh);
            lot.KEY_LOT = keyLot2.KEY_LOT;
            // Receipt id and line replace the values set by the layers above only when present.
            // For example, receiptline "3" gives 3, while "" or "0" keeps the lot's current
            // RECEIPT_LINE_ID.
            lot.RECEIPT_ID = !string.IsNullOrEmpty(receiptId) ? receiptId : lot.RECEIPT_ID;
            lot.RECEIPT_LINE_ID = Convert.ToDecimal(string.IsNullOrEmpty(receiptline) ? "0" : receiptline) == decimal.Zero ? lot.RECEIPT_LINE_ID : Convert.ToDecimal(string.IsNullOrEmpty(receiptline) ? "0" : receiptline);
            // Pack comes from the referenced lot, else from the record's PACK_ID; TO_PACK_ID
            // overrides both.
            if (string.IsNullOrEmpty(pkid))
            {
                if (propertiesObjModel.FirstOrDefault(f => f.Name.Equals("PACK_ID")) != null)
                {
                    var lpkrpItem = propertiesObjModel.FirstOrDefault(f => f.Name.Equals("PACK_ID")).GetValue(objModel);
                    if (lpkrpItem != null)
                    {
                        pkid = lpkrpItem.ToString();
                    }
                }

            }
            // Without a referenced lot the lot owner is taken as ownerId, so below only an SKU
            // change can trigger the receipt-date reset.
            if (string.IsNullOrEmpty(dDefaulOwnerId))
            {
                dDefaulOwnerId = ownerId;
            }
            lot.PACK_ID = string.IsNullOrEmpty(currPackId) ? pkid : currPackId;
            // For vendor-tracked SKUs the record's non-null vendor is used, else the referenced
            // lot's. The prefixed property is read only when T has no VENDOR_ID.
            if (skumodel.sku_rule != null && skumodel.sku_rule.IS_TRACK_VENDOR.Equals("Y"))
            {
                if (propertiesObjModel.FirstOrDefault(f => f.Name.Equals("VENDOR_ID")) != null)
                {
                    var lVendorRpItem = propertiesObjModel.FirstOrDefault(f => f.Name.Equals("VENDOR_ID")).GetValue(objModel);
                    if (lVendorRpItem != null)
                    {
                        lot.VENDOR_ID = lVendorRpItem.ToString();
                    }
                }
                else if (propertiesObjModel.FirstOrDefault(f => f.Name.Equals(prefixstr + "VENDOR_ID")) != null)
                {
                    var lVendorRpItem = propertiesObjModel.FirstOrDefault(f => f.Name.Equals(prefixstr + "VENDOR_ID")).GetValue(objModel);
                    if (lVendorRpItem != null)
                    {
                        lot.VENDOR_ID = lVendorRpItem.ToString();
                    }
                }
                if (string.IsNullOrEmpty(lot.VENDOR_ID) && !string.IsNullOrEmpty(vendor))
                {
                    lot.VENDOR_ID = vendor;
                }
            }

            // Receipt date keeps its time of day here, unlike the day-wide search above. A null
            // value leaves whatever the earlier layers set.
            if (propertiesObjModel.FirstOrDefault(f => f.Name.Equals(prefixstr + "RECEIPT_DATE")) != null)
            {
                var lrPtItem = propertiesObjModel.FirstOrDefault(f => f.Name.Equals(prefixstr + "RECEIPT_DATE")).GetValue(objModel);
                if (lrPtItem != null)
                {
                    lot.RECEIPT_DATE = DateTime.Parse(lrPtItem.ToString());
                }
            }
            else if (propertiesObjModel.FirstOrDefault(f => f.Name.Equals("RECEIPT_DATE")) != null)
            {
                var lrPtItem = propertiesObjModel.FirstOrDefault(f => f.Name.Equals("RECEIPT_DATE")).GetValue(objModel);
                if (lrPtItem != null)
                {
                    lot.RECEIPT_DATE = DateTime.Parse(lrPtItem.ToString());
                }
            }
            // If T has FIRST_RECEIPT_DATE with a null value, it falls back to the receipt date
            // just set; without the property the field keeps the earlier layers' value.
            if (propertiesObjModel.FirstOrDefault(f => f.Name.Equals("FIRST_RECEIPT_DATE")) != null)
            {
                var lrPtItem = propertiesObjModel.FirstOrDefault(f => f.Name.Equals("FIRST_RECEIPT_DATE")).GetValue(objModel);
                if (lrPtItem != null)
                {
                    lot.FIRST_RECEIPT_DATE = DateTime.Parse(lrPtItem.ToString());
                }
                else
                {
                    lot.FIRST_RECEIPT_DATE = lot.RECEIPT_DATE;
                }
            }
            //改用该非空批次的实际首次收货
            if (firstdt != null && firstdt != DateTime.MinValue)
            {
                lot.FIRST_RECEIPT_DATE = firstdt;
            }

            //跨货主移动到当前日期
            //ownerId是来至的商品货主ID
            //dDefaulOwnerId是批次货主ID
            if ((dDefaulOwnerId == ownerId && skuIdValue == toSkuIdValue) || !isModifyReceiptDate)
            {
                if (lot.RECEIPT_DATE == null || lot.RECEIPT_DATE == DateTime.MinValue)
                {
                    if (receivedt != null && receivedt != DateTime.MinValue)
                    {
                        lot.RECEIPT_DATE = receivedt;
                    }
                }
            }
            else
            {
                lot.RECEIPT_DATE = DateTime.Now;
            }
            // transType is stored as the lot's source, and AutoFillModelData runs after every
            // field is set and before the insert.
            lot.LOT_SOURCE = transType;
            AutoFillModelData<lot_attribute>(lot, unity);
            // Insert and commit follow the same unit-of-work choice as the key lot.
            if (isNewUnitOfWork)
            {
                unitx.Insert(lot);
                unitx.Commit();
            }
            else
            {
                lotRepository.Insert(lot);
                unit.Commit();
            }
            #endregion
            return lot;
        }

        /// <summary>
        /// 导出数据: 当前上下文中按查询条件(含分页)取 TModel 的记录, 映射为 TDto;
        /// caseName / templateId 是导出用例和模板, 决定导出的列, 不改变取到的数据
        /// </summary>
        public static List<TDto> PubExportData<TDto, TModel>(SearchParameters searchParameters, string caseName, string templateId) where TModel : class
        {
            // The container is fetched here rather than passed in, so the export reads through the
            // context UnityTool returns.
            var unity = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer();
            // ToList runs the query before the rows are mapped to TDto in one list mapping.
            var rows = unity.Resolve<CrudRepositoryBase>().GetByPage<TModel>(searchParameters, "", true).ToList();
            return WmsAutoMapper.Mapper.Map<List<TModel>, List<TDto>>(rows);
        }

        /// <summary>
        /// 收货后同步执行下个流程(生成收货质检, 或生成上架明细和上架任务): 以该入库单的收货记录,
        /// 由收货流程处理器执行 DoNextAutoExecFlowSync, 再提交工作单元
        /// </summary>
        public static void ReceivingDoNextAutoExecFlowSync(IWmsWorkContext unity, string receiptId, List<receipt_detail_history> histories,
            SCM.WMS7.Service.Common.PutawayLoc.IPutawayDetailSuggestLocProcess putawayDetailSuggestLocProcess = null, SCM.WMS7.Service.Common.Processor.ReceiptOptions options = null)
        {
            // A null or empty history list returns before the processor is resolved, so nothing
            // runs or is committed.
            if (histories == null || histories.Count == 0)
            {
                return;
            }
            // The processor is configured in this order before it runs: options, then the receipt,
            // then the history rows, then the optional location suggester, which may be null.
            var processor = unity.Resolve<SCM.WMS7.Service.Common.Processor.OrderProcessor.ReceivingProcessor>();
            processor.InitProcess(options);
            processor.Init(receiptId);
            processor.SetData(histories);
            processor.SetPutawayDetailSuggestLocProcess(putawayDetailSuggestLocProcess);
            processor.DoNextAutoExecFlowSync();
            // The shared unit of work from the same context is committed afterwards, so the flow's
            // changes are persisted by this call.
            unity.Resolve<UnitOfWork<scmwmsContext>>().Commit(true);
        }

        /// <summary>
        /// 检查批次和批次键: 按对象的批属性查找批次(及其批次键), 没有则生成 (GetOrGenerateLot);
        /// 没有上下文时用当前上下文. isSupplierNullCheckLot / isCheckKeyLotType / isKeyLotOn 是调用方
        /// 传入的开关, 批次键总由 GetOrGenerateLot 按货品的批次模板处理.
        /// </summary>
        public static lot_attribute GetCheckLotAndKeyLot<T>(T objModel, string transType, string prefixstr = "", SCM.RoleManage.DTO.WHConfigQueryDTO wh = null, IWmsWorkContext unity = null,
            bool isCheckLot = true, bool saveToVal = false, bool isNewUnitOfWork = false, lot_attribute defaultLotAttribute = null,
            bool isSupplierNullCheckLot = true, bool isCheckKeyLotType = false, bool isKeyLotOn = false)
        {
            // A null context is replaced with the global one from UnityTool, because
            // GetOrGenerateLot resolves everything from it.
            unity ??= SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer();
            // isModifyReceiptDate is passed as true, and keylotInfo and the cached SKU lists stay
            // null. Key lots therefore come from the repository, and an owner or SKU change
            // restamps RECEIPT_DATE.
            return GetOrGenerateLot(objModel, transType, prefixstr, wh, unity, isCheckLot, saveToVal, isNewUnitOfWork, true, defaultLotAttribute);
        }

        /// <summary>
        /// Sets one template attribute on a new lot: the record's value first (with saveToVal also
        /// null/empty values), else the template's inbound default when the lot still has none.
        /// </summary>
        private static void SetLotAttributeValue<T>(T objModel, System.Reflection.PropertyInfo customItem, System.Reflection.PropertyInfo lotItem, lot_template_detail templateItem, lot_attribute lot, bool saveToVal)
        {
            // A template field with no matching lot_attribute property is ignored.
            if (lotItem == null)
            {
                return;
            }
            // Without saveToVal, null, empty and zero int or decimal record values are skipped, so
            // a value copied earlier from the referenced lot remains.
            if (customItem != null)
            {
                var val = customItem.GetValue(objModel);
                if (saveToVal)
                {
                    lotItem.SetValue(lot, val);
                }
                else if (val != null && !string.IsNullOrEmpty(val.ToString())
                    && (!(customItem.PropertyType == typeof(int) || customItem.PropertyType == typeof(int?) || customItem.PropertyType == typeof(decimal?) || customItem.PropertyType == typeof(decimal)) || decimal.Parse(val.ToString()) != decimal.Zero))
                {
                    lotItem.SetValue(lot, val);
                }
            }
            // A default applies only when the lot field is still null or empty at this point. For
            // example, with saveToVal a record value of 0 is written and blocks the default, while
            // a null record value lets it in.
            var current = lotItem.GetValue(lot);
            if ((current == null || string.IsNullOrEmpty(current.ToString())) && !string.IsNullOrEmpty(templateItem.LOT_ATTR_DEFAULT_IN))
            {
                // LOT_ATTR_DEFAULT_IN is a string converted with the property type's
                // TypeDescriptor converter, for example "5" into a decimal? field; text the
                // converter cannot parse throws.
                var converter = System.ComponentModel.TypeDescriptor.GetConverter(lotItem.PropertyType);
                lotItem.SetValue(lot, converter.ConvertFrom(templateItem.LOT_ATTR_DEFAULT_IN));
            }
        }
    }
}
