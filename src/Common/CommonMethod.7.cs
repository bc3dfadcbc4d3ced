/*
 * Resolves or creates the key-lot and lot attribute records that a stock line needs, and adds two
 * small helpers for SQL text and emptiness checks. GetKeyLotAttribute and GetLotAttribute look up
 * existing rows from preloaded lists or from the database, narrowed by the dynamic search
 * condition. ZCGetCheckLotAndKeyLot reads owner, SKU, key lot and pack values off any model by
 * property name. It then reuses a cached key lot, finds the newest key-lot row that matches the
 * mandatory key attributes, or builds a new one with a generated number, and builds a fresh lot
 * record from a template record overlaid with the model's values. The caller-owned keyLotCache
 * carries source-to-resolved key lot mappings across calls, so repeated lines with the same source
 * key lot share one key lot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Common.EFEx;
using Newtonsoft.Json.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx.Infrastructure;
using Newtonsoft.Json;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service.Common
{
    public partial class CommonMethod
    {
        /// <summary>
        /// GetKeyLotAttribute
        /// </summary>
        private static lot_key_attribute GetKeyLotAttribute(SearchParameters search, CrudRepository<lot_key_attribute> lotkeyattributeCrud, string ownerId, string skuId, List<lot_key_attribute> skuKeyLotAttributes)
        {
            // Returns null when nothing matches on either path.
            lot_key_attribute keyLotAttribute = null;
            if (skuKeyLotAttributes != null)
            {
                // With a preloaded list, the owner and SKU filter runs in memory and
                // search.QueryModel is applied through AsQueryable over that list; no ordering is
                // applied, so the first match in list order wins.
                keyLotAttribute = skuKeyLotAttributes.Where(q => q.OWNER_ID == ownerId && q.SKU_ID == skuId).AsQueryable().Where(search.QueryModel).FirstOrDefault();
            }
            else
            {
                // Without a list, the same filter and search condition go to the repository query.
                keyLotAttribute = lotkeyattributeCrud.GetQueryableByQuery(q => q.OWNER_ID == ownerId && q.SKU_ID == skuId).Where(search.QueryModel).FirstOrDefault();
            }
            return keyLotAttribute;
        }
        /// <summary>
        /// GetLotAttribute
        /// </summary>
        private static lot_attribute GetLotAttribute(SearchParameters search, CrudRepository<lot_attribute> lotattributeCrud, lot_key_attribute keyLotAttribute, List<lot_attribute> skuLotAttributes, UnitOfWorkWrap<scmwmsContext> newUnitofWork)
        {
            lot_attribute lotAttribute = null;
            if (skuLotAttributes != null)
            {
                // keyLotAttribute is dereferenced in every predicate, so it must be non-null; the
                // list path takes the newest match by CREATED_DATE.
                lotAttribute = skuLotAttributes.Where(q => q.OWNER_ID == keyLotAttribute.OWNER_ID && q.SKU_ID == keyLotAttribute.SKU_ID && q.KEY_LOT == keyLotAttribute.KEY_LOT).AsQueryable().Where(search.QueryModel).OrderByDescending(x => x.CREATED_DATE).FirstOrDefault();
            }
            // The unit of work is consulted only when the list gave nothing; this lookup has no
            // ordering, so among several matches whichever comes first is taken.
            if (lotAttribute == null && newUnitofWork != null)
            {
                lotAttribute = (newUnitofWork.GetByQuery<lot_attribute>(q => q.OWNER_ID == keyLotAttribute.OWNER_ID && q.SKU_ID == keyLotAttribute.SKU_ID && q.KEY_LOT == keyLotAttribute.KEY_LOT)).AsQueryable().Where(search.QueryModel).FirstOrDefault();
            }
            // The repository is used only when no list was passed at all; if a list was passed but
            // had no match and no unit of work was given, the result stays null.
            if (lotAttribute == null && skuLotAttributes == null)
            {
                lotAttribute = lotattributeCrud.GetQueryableByQuery(q => q.OWNER_ID == keyLotAttribute.OWNER_ID && q.SKU_ID == keyLotAttribute.SKU_ID && q.KEY_LOT == keyLotAttribute.KEY_LOT).Where(search.QueryModel).OrderByDescending(x => x.CREATED_DATE).FirstOrDefault();
            }
            return lotAttribute;
        }
        /// <summary>
        /// ZCGetCheckLotAndKeyLot
        /// </summary>
        public static Dictionary<lot_attribute, Dictionary<lot_key_attribute, bool>> ZCGetCheckLotAndKeyLot<T>(T objModel, lot_attribute templotattrModel, List<lot_template_detail> lottemplatedetaillist, Dictionary<string, string> keyLotCache, string prefixstr = "", bool isCommit = true, WHConfigQueryDTO wh = null, IWmsWorkContext unity = null, bool isModifyReceiptDate = false)
        {
            // unity must be non-null, because both services are resolved from it before anything
            // else.
            var unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var nextService = unity.Resolve<NextNumGenService>();
            var tProperites = ReflectionTool.GetPropertyInfosFromCache(typeof(T));
            var ownerid = "";
            var skuownerid = "";
            var skuid = "";
            var lot = "";
            var topackId = "";
            // Target-side names win: TO_OWNER_ID if the model has it, else OWNER_ID, which then
            // must exist and hold a value because it is read and converted to text directly.
            var prop = tProperites.FirstOrDefault(f => f.Name.Equals("TO_OWNER_ID"));
            if (prop != null)
            {
                ownerid = prop.GetValue(objModel).ToString();
            }
            else
            {
                ownerid = tProperites.FirstOrDefault(f => f.Name.Equals("OWNER_ID")).GetValue(objModel).ToString();
            }
            // The SKU owner falls back in three steps: TO_SKU_OWNER_ID, then SKU_OWNER_ID, then
            // the owner resolved above.
            prop = tProperites.FirstOrDefault(f => f.Name.Equals("TO_SKU_OWNER_ID"));
            if (prop != null)
            {
                skuownerid = prop.GetValue(objModel).ToString();
            }
            else
            {
                prop = tProperites.FirstOrDefault(f => f.Name.Equals("SKU_OWNER_ID"));
                if (prop != null)
                {
                    skuownerid = prop.GetValue(objModel).ToString();
                }
                else
                {
                    skuownerid = ownerid;
                }
            }
            prop = tProperites.FirstOrDefault(f => f.Name.Equals("TO_SKU_ID"));
            // When the model carries TO_SKU_ID, fromownerId holds the source SKU_ID so the
            // receipt-date rule below can tell whether the SKU changed; otherwise it equals skuid
            // and the SKU counts as unchanged.
            var fromownerId = string.Empty;
            if (prop != null)
            {
                skuid = prop.GetValue(objModel).ToString();
                fromownerId = tProperites.FirstOrDefault(f => f.Name.Equals("SKU_ID")).GetValue(objModel).ToString();
            }
            else
            {
                skuid = tProperites.FirstOrDefault(f => f.Name.Equals("SKU_ID")).GetValue(objModel).ToString();
                fromownerId = skuid;
            }
            var lotProp = tProperites.FirstOrDefault(f => f.Name.Equals("LOT") || f.Name.Equals("FROM_LOT"));
            if (lotProp != null && lotProp.GetValue(objModel) != null)
            {
                lot = lotProp.GetValue(objModel).ToString();
            }
            // Either KEY_LOT or FROM_KEY_LOT is accepted, whichever the property cache lists
            // first; a null value leaves fromkeyLot empty, which skips both the cache and the
            // source-row lookup.
            var keylotprop = tProperites.FirstOrDefault(f => f.Name.Equals("KEY_LOT") || f.Name.Equals("FROM_KEY_LOT"));
            string fromkeyLot = "";
            if (keylotprop != null && keylotprop.GetValue(objModel) != null)
            {
                fromkeyLot = keylotprop.GetValue(objModel).ToString();
            }

            var topackprop = tProperites.FirstOrDefault(f => f.Name.Equals("TO_PACK_ID"));
            if (topackprop != null && topackprop.GetValue(objModel) != null)
            {
                topackId = topackprop.GetValue(objModel).ToString();
            }
            bool isNewKeyLot = false;
            lot_key_attribute keylotattrModel = null;
            // A cache hit skips all database work: the result is a bare key-lot object carrying
            // only the mapped KEY_LOT, and isNewKeyLot stays false.
            if (!string.IsNullOrEmpty(fromkeyLot) && keyLotCache.ContainsKey(fromkeyLot))
            {
                keylotattrModel = new lot_key_attribute() { KEY_LOT = keyLotCache[fromkeyLot] };
            }
            else
            {
                // The source key-lot row is read untracked; it is used only to seed attributes of
                // a new key lot and to key the cache entry.
                var keyLotModel = !string.IsNullOrEmpty(fromkeyLot) ? unitofWork.DataContext.lot_key_attribute.AsNoTracking().FirstOrDefault(f => f.KEY_LOT == fromkeyLot) : null;

                var query = new StringBuilder();
                // Values travel as positional parameters: owner is {0} and SKU is {1}, and each
                // added attribute takes the index equal to the list size before it is appended, so
                // a first attribute becomes {2} and a second {3}.
                var parameters = new List<object> { ownerid, skuid };
                query.Append("SELECT * FROM LOT_KEY_ATTRIBUTE WHERE OWNER_ID = {0} AND SKU_ID = {1} ");
                // Only template fields flagged as mandatory key attributes narrow the search, read
                // from the model under prefixstr plus the field name; fields missing from the
                // model or empty are left out of the condition.
                foreach (var lotproitem in lottemplatedetaillist.Where(w => w.LOT_ATTR_MANDATORY_KEY == "Y").ToList())
                {
                    prop = tProperites.FirstOrDefault(f => f.Name.Equals(prefixstr + lotproitem.LOT_ATTR_FIELD));
                    if (prop != null)
                    {
                        var value = prop.GetValue(objModel);
                        if (value != null && !string.IsNullOrEmpty(value.ToString()))
                        {
                            // Numeric values equal to zero count as unset and add no condition, so
                            // that column is not constrained; non-numeric values are compared as
                            // their text.
                            if (prop.PropertyType == typeof(int?) || prop.PropertyType == typeof(int) || prop.PropertyType == typeof(decimal?) || prop.PropertyType == typeof(decimal))
                            {
                                var intval = decimal.Parse(value.ToString());
                                if (intval != 0)
                                {
                                    // The triple braces emit a literal placeholder such as {2},
                                    // which FromSqlRaw binds as a database parameter, while the
                                    // column name goes into the SQL text as written in the
                                    // template field.
                                    query.AppendFormat("AND {0} = {{{1}}} ", lotproitem.LOT_ATTR_FIELD, parameters.Count);
                                    parameters.Add(value.ToString());
                                }
                            }
                            else
                            {
                                query.AppendFormat("AND {0} = {{{1}}} ", lotproitem.LOT_ATTR_FIELD, parameters.Count);
                                parameters.Add(value.ToString());
                            }

                        }
                    }
                }
                // Both branches keep only the newest row by CREATED_DATE; on other providers no
                // ordering is added and the first row returned is used.
                if (unitofWork.DataContext.Database.IsMySql())
                {
                    query.Append(" ORDER BY CREATED_DATE DESC LIMIT 1");
                }else if (unitofWork.DataContext.Database.IsOracle()) 
                {
                    query.Append(" ORDER BY CREATED_DATE DESC ");
                    // Oracle applies ROWNUM before ORDER BY within one query, so the ordered query
                    // is wrapped and ROWNUM = 1 is taken in the outer query to get the newest row.
                    query = new StringBuilder(string.Format("SELECT * FROM ({0}) T WHERE ROWNUM = 1", query.ToString()));
                }
                keylotattrModel = unitofWork.DataContext.lot_key_attribute.FromSqlRaw(query.ToString(), parameters.ToArray()).FirstOrDefault();
                if (keylotattrModel == null)
                {
                    // No existing key lot matches, so a new one is built in memory, and the
                    // returned flag marks it as not found in the table.
                    isNewKeyLot = true;
                    keylotattrModel = new lot_key_attribute();
                    var tempTargetProperites = ReflectionTool.GetPropertyInfosFromCache(typeof(lot_key_attribute));
                    if (keyLotModel != null)
                    {
                        //lot属性详情属性
                        foreach (var lotproitem in lottemplatedetaillist)
                        {
                            // Attributes of the source key-lot row are copied first, skipping
                            // empty values and numeric zeros, so fields the model leaves blank are
                            // carried over from the source key lot.
                            var propResouce = tempTargetProperites.FirstOrDefault(f => f.Name.Equals(lotproitem.LOT_ATTR_FIELD));
                            if (propResouce != null)
                            {
                                var value = propResouce.GetValue(keyLotModel);
                                if (value != null && !string.IsNullOrEmpty(value.ToString()))
                                {
                                    if (propResouce.PropertyType == typeof(int?) || propResouce.PropertyType == typeof(int) || propResouce.PropertyType == typeof(decimal?) || propResouce.PropertyType == typeof(decimal))
                                    {
                                        var intval = decimal.Parse(value.ToString());
                                        if (intval != 0)
                                        {
                                            propResouce.SetValue(keylotattrModel, value);
                                        }
                                    }
                                    else
                                    {
                                        propResouce.SetValue(keylotattrModel, value);
                                    }
                                }
                            }
                        }
                    }
                    //输入输出，请确保每一个属性都符合规范，尤其是数字
                    foreach (var lotproitem in lottemplatedetaillist)
                    {
                        // The model's own values then overwrite the copied ones field by field;
                        // the zero check uses the model property's type, and the value is assigned
                        // as is, so its type must be assignable to the key-lot property.
                        var propTarget = tempTargetProperites.FirstOrDefault(f => f.Name.Equals(lotproitem.LOT_ATTR_FIELD));
                        var propResouce = tProperites.FirstOrDefault(f => f.Name.Equals(prefixstr + lotproitem.LOT_ATTR_FIELD));
                        if (propTarget != null && propResouce != null)
                        {
                            var value = propResouce.GetValue(objModel);
                            if (value != null && !string.IsNullOrEmpty(value.ToString()))
                            {
                                if (propResouce.PropertyType == typeof(int?) || propResouce.PropertyType == typeof(int) || propResouce.PropertyType == typeof(decimal?) || propResouce.PropertyType == typeof(decimal))
                                {
                                    var intval = decimal.Parse(value.ToString());
                                    if (intval != 0)
                                    {
                                        propTarget.SetValue(keylotattrModel, value);
                                    }
                                }
                                else
                                {
                                    propTarget.SetValue(keylotattrModel, value);
                                }
                            }
                        }
                    }
                    // Identity fields are set after the copies, so they win over any same-named
                    // template field, and the new KEY_LOT comes from the number generator scoped
                    // by wh before defaults are filled in.
                    keylotattrModel.SKU_OWNER_ID = skuownerid;
                    keylotattrModel.OWNER_ID = ownerid;
                    keylotattrModel.SKU_ID = skuid;
                    keylotattrModel.KEY_LOT = nextService.GenNextNumStr("LOT_KEY_ATTRIBUTE", wh);
                    AutoFillModelData(keylotattrModel, unity, true);
                }
                // The mapping is recorded only when a source key lot row was found and is not yet
                // cached. Otherwise, when fromkeyLot is already cached, the key lot is read back from the cache.
                if (keyLotModel != null && (!keyLotCache.ContainsKey(fromkeyLot)))
                {
                    // Since keyLotModel was found by KEY_LOT equal to fromkeyLot, the cache maps
                    // the source key lot to the resolved one, whether that was matched by SQL or
                    // newly numbered.
                    keyLotCache.Add(keyLotModel.KEY_LOT, keylotattrModel.KEY_LOT);
                }
                else if (!string.IsNullOrEmpty(fromkeyLot) && keyLotCache.ContainsKey(fromkeyLot))
                {
                    keylotattrModel = new lot_key_attribute() { KEY_LOT = keyLotCache[fromkeyLot] };
                }
            }
            // The template's receipt, pack, vendor, date and owner values are kept for the final
            // assignments; RECEIPT_LINE_ID is turned into text so that an empty value can later be
            // read as zero.
            var templine_id = templotattrModel.RECEIPT_LINE_ID.ToString();
            var temreceip_id = templotattrModel.RECEIPT_ID;
            var tepack_id = templotattrModel.PACK_ID;
            var temvendor_id = templotattrModel.VENDOR_ID;
            var tempreceiptdate = templotattrModel.RECEIPT_DATE;
            var firereceiptdate = templotattrModel.FIRST_RECEIPT_DATE;
            var tempowner_id = templotattrModel.OWNER_ID;
            // A fresh lot record is built on every call, even when the key lot was reused.
            lot_attribute lotattrModel = new lot_attribute();
            var tempSourceProperites = ReflectionTool.GetPropertyInfosFromCache(typeof(lot_attribute));
            foreach (var lotproitem in lottemplatedetaillist)
            {
                // Template fields are first copied from the template lot record itself, skipping
                // empty values and numeric zeros.
                var propTarget = tempSourceProperites.FirstOrDefault(f => f.Name.Equals(lotproitem.LOT_ATTR_FIELD));
                if (propTarget != null)
                {
                    var value = propTarget.GetValue(templotattrModel);
                    if (value != null && !string.IsNullOrEmpty(value.ToString()))
                    {
                        if (propTarget.PropertyType == typeof(int?) || propTarget.PropertyType == typeof(int) || propTarget.PropertyType == typeof(decimal?) || propTarget.PropertyType == typeof(decimal))
                        {
                            var intval = decimal.Parse(value.ToString());
                            if (intval != 0)
                            {
                                propTarget.SetValue(lotattrModel, value);
                            }
                        }
                        else
                        {
                            propTarget.SetValue(lotattrModel, value);
                        }
                    }
                }
            }
            foreach (var lotproitem in lottemplatedetaillist)
            {
                var propTarget = tempSourceProperites.FirstOrDefault(f => f.Name.Equals(lotproitem.LOT_ATTR_FIELD));
                // The model's prefixed values overwrite the template values.
                var propResouce = tProperites.FirstOrDefault(f => f.Name.Equals(prefixstr + lotproitem.LOT_ATTR_FIELD));
                if (propTarget != null && propResouce != null)
                {
                    var value = propResouce.GetValue(objModel);
                    if (value != null && !string.IsNullOrEmpty(value.ToString()))
                    {
                        // Unlike the key-lot loop, the zero check here uses the lot property's
                        // type, so a model value must parse as a decimal whenever the target
                        // column is numeric.
                        if (propTarget.PropertyType == typeof(int?) || propTarget.PropertyType == typeof(int) || propTarget.PropertyType == typeof(decimal?) || propTarget.PropertyType == typeof(decimal))
                        {
                            var intval = decimal.Parse(value.ToString());
                            if (intval != 0)
                            {
                                propTarget.SetValue(lotattrModel, value);
                            }
                        }
                        else
                        {
                            propTarget.SetValue(lotattrModel, value);
                        }
                    }
                }
            }
            lotattrModel.SKU_OWNER_ID = skuownerid;
            lotattrModel.OWNER_ID = ownerid;
            lotattrModel.SKU_ID = skuid;
            // A new LOT number is generated on every call, so two calls with the same input yield
            // two different lots.
            lotattrModel.LOT = nextService.GenNextNumStr("LOT_ATTRIBUTE", wh);
            lotattrModel.KEY_LOT = keylotattrModel.KEY_LOT;
            // The template RECEIPT_ID wins only when non-empty; otherwise whatever the copy loops
            // placed there stays.
            lotattrModel.RECEIPT_ID = !string.IsNullOrEmpty(temreceip_id) ? temreceip_id : lotattrModel.RECEIPT_ID;
            // The line id uses the template only when non-zero: an empty template value reads as
            // "0", equals zero, and the copied value stays.
            lotattrModel.RECEIPT_LINE_ID = Convert.ToDecimal(string.IsNullOrEmpty(templine_id) ? "0" : templine_id) != 0 ? Convert.ToDecimal(string.IsNullOrEmpty(templine_id) ? "0" : templine_id) : lotattrModel.RECEIPT_LINE_ID;
            // TO_PACK_ID from the model takes priority; without it the template pack replaces any
            // copied pack.
            lotattrModel.PACK_ID = string.IsNullOrEmpty(topackId) ? tepack_id : topackId;
            // The vendor is always taken from the template, even when it is null.
            lotattrModel.VENDOR_ID = temvendor_id;
            // Null and DateTime.MinValue both count as no date, so an unset template first receipt
            // date keeps the copied value.
            if (firereceiptdate != null && firereceiptdate != DateTime.MinValue)
            {
                lotattrModel.FIRST_RECEIPT_DATE = firereceiptdate;
            }
            // The receipt date is reset to now only when isModifyReceiptDate is set and the owner
            // or SKU changed, for example SKU_ID A with TO_SKU_ID B; otherwise a copied date stays
            // and a missing one is filled from the template.
            if ((tempowner_id == ownerid && fromownerId == skuid) || !isModifyReceiptDate)
            {
                if (lotattrModel.RECEIPT_DATE == null || lotattrModel.RECEIPT_DATE == DateTime.MinValue)
                {
                    if (tempreceiptdate != null && tempreceiptdate != DateTime.MinValue)
                    {
                        lotattrModel.RECEIPT_DATE = tempreceiptdate;
                    }
                }
            }
            else
            {
                lotattrModel.RECEIPT_DATE = DateTime.Now;
            }
            AutoFillModelData(lotattrModel, unity, true);
            // The result has a single entry whose key is the new lot record and whose value pairs
            // the resolved key lot with its is-new flag.
            return new Dictionary<lot_attribute, Dictionary<lot_key_attribute, bool>>() { 
                    { lotattrModel, new Dictionary<lot_key_attribute, bool>(){{keylotattrModel, isNewKeyLot}}}
                }
            ;
        }

        internal static string BuildSqlField(string table, List<string> fields)
        {
            // An empty list yields null rather than an empty string, and fields must be non-null
            // because Count is read.
            if (fields.Count == 0)
            {
                return null;
            }
            // Each field is qualified with the table name and the string starts with a comma so it
            // can follow an existing column list; table L with fields A and B gives ",L.A,L.B".
            return "," + string.Join(",", fields.Select(n => table + "." + n));
        }

        /// <summary>
        /// Returns true as soon as any considered property holds a value that counts as set, and
        /// false only when none does.
        /// </summary>
        public static bool CheckModelIsNull<T>(T model, List<string> includeFieldList = null) where T : new()
        {
            foreach (var p in typeof(T).GetProperties())
            {
                // A null or empty includeFieldList means every public property is checked;
                // otherwise names outside the list are skipped.
                if (includeFieldList != null && includeFieldList.Any() && !includeFieldList.Contains(p.Name))
                {
                    continue;
                }
                // Strings count as set when non-empty, and decimals and ints only when greater
                // than zero, so a model whose only value is -1 returns false.
                if (p.PropertyType == typeof(string))
                {
                    if (p.GetValue(model, null) != null)
                    {
                        if (!string.IsNullOrEmpty(p.GetValue(model, null)?.ToString()))
                        {
                            return true;
                        }
                    }
                }
                else if (p.PropertyType == typeof(decimal) || p.PropertyType == typeof(decimal?))
                {
                    if (p.GetValue(model, null) != null)
                    {
                        if (Convert.ToDecimal(p.GetValue(model, null)) > 0)
                        {
                            return true;
                        }
                    }
                }
                else if (p.PropertyType == typeof(int) || p.PropertyType == typeof(int?))
                {
                    if (p.GetValue(model, null) != null)
                    {
                        if (Convert.ToInt32(p.GetValue(model, null)) > 0)
                        {
                            return true;
                        }
                    }
                }
                else
                {
                    // Any other type counts as set when non-null; non-nullable value types such as
                    // bool or DateTime are never null, so an unfiltered check returns true
                    // whenever the model has such a property.
                    var prop = p.GetValue(model, null);
                    if (prop != null)
                    {
                        return true;
                    }
                }
            }
            // Reached only when every considered property was empty, zero, negative or null.
            return false;
        }
    }
}
