/*
 * Reflection helpers that read and write DTO properties by name. SaveDtoInfoPIM either restores
 * key fields on a PIM update from the stored shipping-order or receipt record, or masks paired
 * fields with asterisks. CheckIsEditData compares an original DTO with a new one, copies the
 * configured editable columns into the original and reports or reverts other string changes. The
 * two SetLotAttrDefault methods fill blank lot-attribute properties from the lot template of the
 * SKU, or of the owner when the SKU has none: one reads the database, the other reads through
 * CacheOwnerInfo. Each method changes the model it is given and keeps no state between calls.
 */
using AutoMapper;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.Common
{
    public partial class CommonMethod
    {
        /// <summary>
        /// Each entry of fields pairs a key property name (Key) with a dependent property name
        /// (Value), and only properties of T named on either side are touched. On a PIM update the
        /// key properties are reloaded from the stored record; in every other case each dependent
        /// property is overwritten with asterisks. The model is changed in place and also returned.
        /// </summary>
        public static T SaveDtoInfoPIM<T>(T DtoModel, string orderType, string ownerId, string processType, Dictionary<string, string> fields, bool isInsert)
        {
            // With no owner the model comes back unchanged, before any context or PIM lookup.
            if (string.IsNullOrEmpty(ownerId))
            {
                return DtoModel;
            }
            var wc = QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>();
            // IsPIM decides the path: the restore branch runs only for PIM updates, and the
            // masking loop runs in every other case.
            var isPIM = IsPIM(orderType, ownerId, processType, DtoModel);

            // Key and value names together form the set of property names that piList may contain.
            var allFields = fields.Keys.Union(fields.Values);//全部属性字段

            PropertyInfo[] pis = typeof(T).GetProperties();
            List<PropertyInfo> piList = pis.Where(n => allFields.Contains(n.Name)).ToList();

            string emptyStr = string.Empty;
            string PLM_NO = "";
            // Inserts skip this branch and reach the masking loop even when isPIM is true.
            if (isPIM && !isInsert)
            {
                if (processType == "ShippingOrder")
                {
                    // First throws if T has no SHIPPING_ORDER_ID property, so T must declare it. A
                    // missing or empty id leaves the model unchanged.
                    var soid = pis.First(n => n.Name == "SHIPPING_ORDER_ID")?.GetValue(DtoModel)?.ToString();
                    if (string.IsNullOrEmpty(soid))
                    {
                        return DtoModel;
                    }
                    // The stored v_shipping_list row is mapped into a ShippingOrderEditDTO, and
                    // the key values are read from that object through T's PropertyInfo objects. T
                    // must therefore be a type whose properties can read a ShippingOrderEditDTO.
                    var shippingInfo = wc.Resolve<CrudRepository<v_shipping_list>>().GetByID(soid);
                    var shippingEdit = shippingInfo.Map(new ShippingOrderEditDTO());
                    foreach (var item in fields)
                    {
                        var o = piList.FirstOrDefault(n => n.Name == item.Key);
                        PLM_NO = o?.GetValue(shippingEdit)?.ToString();
                        // Only non-empty stored values are copied, so a blank stored key leaves
                        // the incoming value in place.
                        if (o != null && !string.IsNullOrEmpty(PLM_NO))
                        {
                            o.SetValue(DtoModel, PLM_NO);
                        }
                    }
                }
                else if (processType == "Receipt")
                {
                    // Same rule as the shipping case: T must declare RECEIPT_ID, and an empty id
                    // returns the model untouched.
                    var receiptid = pis.First(n => n.Name == "RECEIPT_ID")?.GetValue(DtoModel)?.ToString();
                    if (string.IsNullOrEmpty(receiptid))
                    {
                        return DtoModel;
                    }
                    // Values come from receipt_udf mapped into a ReceiptEditDTO and are read
                    // through T's PropertyInfo objects, so T must be compatible with
                    // ReceiptEditDTO.
                    var receiptInfo = wc.Resolve<CrudRepository<receipt_udf>>().GetByID(receiptid);
                    var receiptEdit = receiptInfo.Map(new ReceiptEditDTO());
                    foreach (var item in fields)
                    {
                        var o = piList.FirstOrDefault(n => n.Name == item.Key);
                        PLM_NO = o?.GetValue(receiptEdit)?.ToString();
                        if (o != null && !string.IsNullOrEmpty(PLM_NO))
                        {
                            o.SetValue(DtoModel, PLM_NO);
                        }
                    }
                }
                // A processType other than ShippingOrder or Receipt makes a PIM update a no-op.
                return DtoModel;
            }
            // Masking path: each dependent property receives one asterisk per character of its key
            // value, so a key value "AB123" gives "*****". Pairs whose key value is empty, or
            // whose properties T lacks, are skipped.
            foreach (var item in fields)
            {
                var oRASPL_FNAL_PRD_DESC = piList.FirstOrDefault(n => n.Name == item.Value);//RASPL_FNAL_PRD_DESC
                var oPLM_NO = piList.FirstOrDefault(n => n.Name == item.Key);//PLM_NO
                PLM_NO = oPLM_NO?.GetValue(DtoModel)?.ToString();
                if (oRASPL_FNAL_PRD_DESC != null && oPLM_NO != null && !string.IsNullOrEmpty(PLM_NO))
                {
                    oRASPL_FNAL_PRD_DESC.SetValue(DtoModel, emptyStr.PadLeft(PLM_NO.Length, '*'));
                }
            }
            return DtoModel;
        }
        /// <summary>
        /// Returns an empty list when NewDtoModel may be saved. Otherwise it returns a list holding
        /// one inner list, [NewDtoModel, localized message naming the field], for the first changed
        /// field that is not editable. OriginalDtoModel is also modified: it receives the new
        /// values of the configured editable columns. With operation "SPECIAL", blocked changes are
        /// reverted on NewDtoModel instead of reported.
        /// </summary>
        public static List<object> CheckIsEditData<T>(IWmsWorkContext unity, T OriginalDtoModel, T NewDtoModel, string operation = "")
        {
            // A null context is replaced by the container from UnityTool.
            if (unity == null)
            {
                unity = UnityTool.GetUnityContainer();
            }

            var dataupdatesetting = unity.Resolve<CrudRepository<data_update_setting>>();
            // Active data_update_setting rows whose DTO_NAME is the full type name of T list the
            // columns that are allowed to change.
            var dataupdatesetting_list = dataupdatesetting.GetByQuery(q => q.DTO_NAME == typeof(T).FullName && q.IS_ACTIVE.Equals("Y"), true, false); //获取可以修改的字段

            PropertyInfo[] pis = typeof(T).GetProperties();
            if (dataupdatesetting_list != null && dataupdatesetting_list.Count > 0)
            {
                var colomnList = dataupdatesetting_list.Select(s => s.COLUMN_NAME).ToList();
                foreach (var item in dataupdatesetting_list)
                {
                    var p = pis.FirstOrDefault(f => f.Name == item.COLUMN_NAME);
                    if (p != null)
                    {
                        // Editable columns are copied from the new model into the original and
                        // then removed from pis, so they are never reported as changes.
                        p.SetValue(OriginalDtoModel, p.GetValue(NewDtoModel));
                    }
                }
                pis = pis.Where(w => !colomnList.Contains(w.Name)).ToArray();
            }

            foreach (var pi in pis)
            {
                // The as string cast yields null for non-string values, so only properties whose
                // new value is a non-empty string are examined. Blanking a field in the new model
                // is therefore never reported.
                if (pi.GetValue(NewDtoModel) != null && !string.IsNullOrEmpty(pi.GetValue(NewDtoModel) as string))
                {
                    // List-typed properties, names containing _ADDRESS_BAR, WH_ID, and names
                    // starting with ORIGINAL_EXTERNAL_, ORIGINAL_SO_ or ORIGINAL_PO_ are left out
                    // of the comparison.
                    if (!pi.PropertyType.AssemblyQualifiedName.Contains("System.Collections.Generic.List") &&
                        !pi.Name.Contains("_ADDRESS_BAR") &&
                        !pi.Name.Equals("WH_ID") &&
                        !pi.Name.StartsWith("ORIGINAL_EXTERNAL_") &&
                        !pi.Name.StartsWith("ORIGINAL_SO_") &&
                        !pi.Name.StartsWith("ORIGINAL_PO_"))
                    {

                        var temporiginal = pi.GetValue(OriginalDtoModel);
                        var tempnew = pi.GetValue(NewDtoModel);
                        // Equal text means no change. A null original paired with a non-empty new
                        // value falls through and counts as a change.
                        if (temporiginal != null)
                        {
                            if (temporiginal.ToString() == tempnew.ToString())
                            {
                                continue;
                            }
                        }

                        if (pi.PropertyType == typeof(decimal?) || pi.PropertyType == typeof(decimal) || pi.PropertyType == typeof(int) || pi.PropertyType == typeof(int?))
                        {
                            decimal originalvalue = Convert.ToDecimal(pi.GetValue(OriginalDtoModel)?.ToString());
                            decimal newvalue = Convert.ToDecimal(pi.GetValue(NewDtoModel)?.ToString());
                            if (originalvalue == newvalue)
                            { continue; }
                        }

                        if (pi.PropertyType == typeof(DateTime?) || pi.PropertyType == typeof(DateTime))
                        {

                            var originalvalue = Convert.ToDateTime(pi.GetValue(OriginalDtoModel)?.ToString()).ToString("yyyy/MM/dd HH:mm");
                            var newvalue = Convert.ToDateTime(pi.GetValue(NewDtoModel)?.ToString()).ToString("yyyy/MM/dd HH:mm");
                            if (originalvalue == DateTime.MinValue.ToString("yyyy/MM/dd HH:mm") ||
                                newvalue == DateTime.MinValue.ToString("yyyy/MM/dd HH:mm") ||
                                originalvalue == newvalue)
                            { continue; }
                        }

                        // SPECIAL overwrites the new value with the original and keeps scanning,
                        // so every blocked field is reverted. Any other operation stops at the
                        // first blocked field.
                        if (operation == "SPECIAL")
                        {
                            pi.SetValue(NewDtoModel, pi.GetValue(OriginalDtoModel));
                        }
                        else
                        {
                            // The message is built from resource Common_000036 with the localized
                            // property name.
                            return new List<object> { new List<object> { NewDtoModel, string.Format(C.R("Common_000036"), C.R(pi.Name)) } };
                        }
                    }
                }
            }
            // Reached when no blocked change was found, or under SPECIAL after all reverts were
            // applied.
            return new List<object>();
        }

        /// <summary>
        /// Fills blank lot-attribute properties of model from the lot template chosen by SKU,
        /// converting each default string to the property's type. whtype selects the IN or OT
        /// default; any other value falls back to LOT_ATTR_VALUE only. The model comes back
        /// unchanged when the SKU is not found or no template applies.
        /// </summary>
        public static T SetLotAttrDefault<T>(IWmsWorkContext unity, T model, string whtype, string skuownerid, string ownerid, string skuid) where T : new()
        {
            var lottempleatedetail = unity.Resolve<CrudRepository<lot_template_detail>>();
            var daoservice = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // An empty SKU owner means the SKU belongs to ownerid itself.
            if (string.IsNullOrEmpty(skuownerid))
            {
                skuownerid = ownerid;
            }

            // AsNoTracking keeps the loaded SKU out of EF change tracking, so the owner-template
            // fallback below is not tracked as a change.
            sku skuModel = daoservice.DataContext.skus.AsNoTracking().Where(w => w.OWNER_ID == skuownerid && w.SKU_ID == skuid).FirstOrDefault();
            if (skuModel != null)
            {
                if (string.IsNullOrEmpty(skuModel.LOT_TEMPLATE_ID))
                {
                    // The owner's template stands in when the SKU has none. ownerid must name an
                    // existing owner, because the result is dereferenced without a null check.
                    var ownerModel = daoservice.DataContext.owners.AsNoTracking().Where(w => w.OWNER_ID == ownerid).FirstOrDefault();
                    skuModel.LOT_TEMPLATE_ID = ownerModel.LOT_TEMPLATE_ID;
                }
                if (!string.IsNullOrEmpty(skuModel.LOT_TEMPLATE_ID))
                {
                    // Only details whose LOT_ATTR_WEB_VISIBLE or LOT_ATTR_MANDATORY_IN is "Y" are
                    // considered.
                    var lottempdlateDetailList = lottempleatedetail.GetByQuery(q => q.LOT_TEMPLATE_ID == skuModel.LOT_TEMPLATE_ID && (q.LOT_ATTR_WEB_VISIBLE.Equals("Y") || q.LOT_ATTR_MANDATORY_IN.Equals("Y")), true, true).ToList();
                    if (lottempdlateDetailList.Count > 0)
                    {
                        PropertyInfo[] pis = typeof(T).GetProperties();
                        foreach (var lottempldateItem in lottempdlateDetailList)
                        {
                            var pi = pis.FirstOrDefault(f => f.Name == lottempldateItem.LOT_ATTR_FIELD);
                            if (pi != null)
                            {
                                var value = pi.GetValue(model);
                                // A property counts as blank when it is null, empty text, or
                                // accepted by CheckIsNull. Any other value is kept.
                                if (value == null || value.ToString() == "" || CheckIsNull(value.ToString()))
                                {
                                    //入库默认，出库默认，默认值，值
                                    string defaultvalue = null;

                                    // Priority is the direction-specific default first, then
                                    // LOT_ATTR_VALUE for types other than 40 and 50. An IN call
                                    // with an empty DEFAULT_IN still falls back, so DEFAULT_IN
                                    // empty, type 10 and value X yields X.
                                    if (whtype == "IN" && !string.IsNullOrEmpty(lottempldateItem.LOT_ATTR_DEFAULT_IN))
                                    {
                                        defaultvalue = lottempldateItem.LOT_ATTR_DEFAULT_IN;
                                    }
                                    else if (whtype == "OT" && !string.IsNullOrEmpty(lottempldateItem.LOT_ATTR_DEFAULT_OT))
                                    {
                                        defaultvalue = lottempldateItem.LOT_ATTR_DEFAULT_OT;
                                    }
                                    else if (lottempldateItem.LOT_ATTR_TYPE != "40" && lottempldateItem.LOT_ATTR_TYPE != "50" && !string.IsNullOrEmpty(lottempldateItem.LOT_ATTR_VALUE))  //根据目标值赋值
                                    {
                                        defaultvalue = lottempldateItem.LOT_ATTR_VALUE;
                                    }


                                    if (!string.IsNullOrEmpty(defaultvalue))
                                    {
                                        try
                                        {
                                            // The TypeConverter turns the string into the property
                                            // type, so "5" for an int? property becomes 5. Text it
                                            // cannot parse raises the BusinessException below,
                                            // which carries the template id, the localized
                                            // property name and the type name.
                                            TypeConverter converter = TypeDescriptor.GetConverter(pi.PropertyType);
                                            pi.SetValue(model, converter.ConvertFrom(defaultvalue));
                                        }
                                        catch (Exception)
                                        {
                                            throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("COMMON_LOT_DEFAULT_VALUE"), skuModel.LOT_TEMPLATE_ID, C.R(pi.Name), pi.PropertyType.FullName));
                                        }
                                    }
                                }
                            }
                        }

                    }
                }
            }
            return model;
        }

        /// <summary>
        /// Variant of SetLotAttrDefault that reads the SKU, owner and template details through
        /// CacheOwnerInfo. Blank string properties get the default text unconverted, while other
        /// properties are filled only when null, so a non-nullable int holding 0 is never
        /// defaulted. whtype values other than IN and OT leave the model unchanged.
        /// </summary>
        public static T SetLotAttrDefault2<T>(IWmsWorkContext unity, T model, string whtype, string skuownerid, string ownerid, string skuid) where T : new()
        {
            var lottempleatedetail = unity.Resolve<CrudRepository<lot_template_detail>>();
            var daoservice = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var cacheInfo = unity.Resolve<CacheOwnerInfo>();
            if (string.IsNullOrEmpty(skuownerid))
            {
                skuownerid = ownerid;
            }

            // Same owner fallback as SetLotAttrDefault, but the owner's template is written onto
            // the SKU object that the cache returned.
            var skuModel = cacheInfo.GetSku(skuownerid, skuid, false);
            if (skuModel != null)
            {
                if (string.IsNullOrEmpty(skuModel.LOT_TEMPLATE_ID))
                {
                    var ownerModel = cacheInfo.GetOwner(ownerid, false);
                    skuModel.LOT_TEMPLATE_ID = ownerModel.LOT_TEMPLATE_ID;
                }
                if (!string.IsNullOrEmpty(skuModel.LOT_TEMPLATE_ID))
                {
                    List<lot_template_detail> lottempdlateDetailList = null;
                    var cachelottempdlateDetailList = cacheInfo.GetLotTemplateDetails(skuModel.LOT_TEMPLATE_ID);
                    // If the cache holds no details for the template, the model is returned as is.
                    if (cachelottempdlateDetailList == null || !cachelottempdlateDetailList.Any()) return model;
                    var filter = cachelottempdlateDetailList.Where(n => n.LOT_ATTR_WEB_VISIBLE.Equals("Y") || n.LOT_ATTR_MANDATORY_IN.Equals("Y")).ToList();
                    // For IN calls, details with neither an IN default nor a usable value (types
                    // 40 and 50 excluded) are dropped early. OT calls keep the full
                    // visible-or-mandatory set.
                    if (whtype == "IN")
                    {
                        filter = filter.Where(n => !string.IsNullOrEmpty(n.LOT_ATTR_DEFAULT_IN) || (n.LOT_ATTR_TYPE.IsNotIn("40", "50") && !string.IsNullOrEmpty(n.LOT_ATTR_VALUE))).ToList();
                    }
                    lottempdlateDetailList = filter.ToList();

                    if (lottempdlateDetailList.Count > 0)
                    {
                        PropertyInfo[] pis = typeof(T).GetProperties();
                        foreach (var lottempldateItem in lottempdlateDetailList)
                        {
                            var pi = pis.FirstOrDefault(f => f.Name == lottempldateItem.LOT_ATTR_FIELD);
                            if (pi != null)
                            {
                                var value = pi.GetValue(model);
                                // String properties take the template text directly, with no
                                // conversion.
                                if (pi.PropertyType == typeof(string))
                                {
                                    if (value == null || value.ToString() == "" || CheckIsNull(value.ToString()))
                                    {
                                        //入库默认,值
                                        if (whtype == "IN")
                                        {
                                            if (!string.IsNullOrEmpty(lottempldateItem.LOT_ATTR_DEFAULT_IN))
                                            {
                                                pi.SetValue(model, lottempldateItem.LOT_ATTR_DEFAULT_IN);
                                            }
                                            else if (lottempldateItem.LOT_ATTR_TYPE != "40" && lottempldateItem.LOT_ATTR_TYPE != "50" && !string.IsNullOrEmpty(lottempldateItem.LOT_ATTR_VALUE))  //根据目标值赋值
                                            {
                                                pi.SetValue(model, lottempldateItem.LOT_ATTR_VALUE);
                                            }
                                        }
                                        else if (whtype == "OT")
                                        {
                                            //出库默认，值
                                            if (!string.IsNullOrEmpty(lottempldateItem.LOT_ATTR_DEFAULT_OT))
                                            {
                                                pi.SetValue(model, lottempldateItem.LOT_ATTR_DEFAULT_OT);
                                            }
                                            else if (lottempldateItem.LOT_ATTR_TYPE != "40" && lottempldateItem.LOT_ATTR_TYPE != "50" && !string.IsNullOrEmpty(lottempldateItem.LOT_ATTR_VALUE))  //根据目标值赋值
                                            {
                                                pi.SetValue(model, lottempldateItem.LOT_ATTR_VALUE);
                                            }
                                        }

                                    }
                                }
                                else if (value == null)
                                {
                                    //入库默认，出库默认，值
                                    string defaultvalue = null;
                                    // For null non-string properties the same priority as in
                                    // SetLotAttrDefault applies, but only when whtype is IN or OT.
                                    if (whtype == "IN" || whtype == "OT")
                                    {
                                        if (whtype == "IN" && !string.IsNullOrEmpty(lottempldateItem.LOT_ATTR_DEFAULT_IN))
                                        {
                                            defaultvalue = lottempldateItem.LOT_ATTR_DEFAULT_IN;
                                        }
                                        else if (whtype == "OT" && !string.IsNullOrEmpty(lottempldateItem.LOT_ATTR_DEFAULT_OT))
                                        {
                                            defaultvalue = lottempldateItem.LOT_ATTR_DEFAULT_OT;
                                        }
                                        else if (lottempldateItem.LOT_ATTR_TYPE != "40" && lottempldateItem.LOT_ATTR_TYPE != "50" && !string.IsNullOrEmpty(lottempldateItem.LOT_ATTR_VALUE))  //根据目标值赋值
                                        {
                                            defaultvalue = lottempldateItem.LOT_ATTR_VALUE;
                                        }
                                    }

                                    if (!string.IsNullOrEmpty(defaultvalue))
                                    {
                                        try
                                        {
                                            // Conversion failures surface as the same
                                            // BusinessException as in SetLotAttrDefault.
                                            TypeConverter converter = TypeDescriptor.GetConverter(pi.PropertyType);
                                            pi.SetValue(model, converter.ConvertFrom(defaultvalue));
                                        }
                                        catch (Exception)
                                        {
                                            throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("COMMON_LOT_DEFAULT_VALUE"), skuModel.LOT_TEMPLATE_ID, C.R(pi.Name), pi.PropertyType.FullName));
                                        }
                                    }
                                }

                            }
                        }
                    }
                }
            }
            return model;
        }
    }
}
