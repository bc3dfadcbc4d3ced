/*
 * Builds lot records for a batch of rows of type T, grouping rows whose lot-relevant values match
 * so that each group shares one key lot and one lot. SetData supplies the template fields.
 * GenerateAndSetKeyLot reads those fields from each row, finds a saved lot_key_attribute matching
 * them plus owner and SKU or builds a newly numbered one, and writes its KEY_LOT back into the
 * rows. GenerateAndSetLot does the same for lot_attribute, adding the row's KEY_LOT, pack, vendor
 * and receipt dates to the match. Key lots must be set first, because the lot step reads KEY_LOT
 * from the rows and relies on the owner and SKU recorded by the key-lot step.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.Framework.ConvertValue;
using Quantum.Framework.Core.Context;
using Quantum.Framework.Core.ContextImpl;
using Quantum.Framework.Core.Managment;
using Quantum.Framework.Core.ManagmentImpl;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Contract.Infrastructure.Core;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Interface;
using Quantum.FrameWorkCore.ExceptionHandling;
using SCM.Contract.Common;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.Common.Const;
using SCM.WMS7.Common.Enums;
using SCM.WMS7.Common.Extension;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.NextNumGen;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 批次属性处理类
    /// </summary>
    public class GenerateLotAttribute<T>
    {
        /// <summary>
        /// Resolves the repositories and services, and is passed to AutoFillModelData for every
        /// newly built lot.
        /// </summary>
        private readonly IWmsWorkContext _unity;
        private CrudRepository<lot_key_attribute> _lotkeyattributeCrud;
        private CrudRepository<lot_attribute> _lotattributeCrud;
        private CrudRepository<sku> _skuCrud;

        /// <summary>
        /// Stays null unless EnableNewUnitOfWork is called; only GenerateKeyLot consults it.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;

        /// <summary>
        /// Both read the cache by _ownerId and _skuId, which only GenerateAndSetKeyLot assigns, so
        /// they reflect the SKU of the latest key-lot batch.
        /// </summary>
        protected sku Sku => _cacheOwnerInfo.GetSku(_ownerId, _skuId);
        protected sku_rule SkuRule => _cacheOwnerInfo.GetSkuRule(_ownerId, _skuId);
        private NextNumGenProvide _nextNumberGenService;

        private Dictionary<string, List<lot_template_detail>> _lotTemplateDic;

        private BaseService _baseService;

        private Type _t;
        private List<PropertyInfo> _props;
        private List<PropertyInfo> _keyLotProps;
        private List<PropertyInfo> _lotProps;
        private PropertyInfo _skuOwnerProp;
        private PropertyInfo _ownerProp;
        private PropertyInfo _skuProp;
        private PropertyInfo _keyLotProp;
        private PropertyInfo _lotProp;
        /// <summary>
        /// Holds the subset of the template details marked as mandatory key fields; the lot step
        /// uses the full list in _currentLotDetails.
        /// </summary>
        private List<lot_template_detail> _currentKeyLotDetails;
        private List<lot_template_detail> _currentLotDetails;
        /// <summary>
        /// Written only onto newly built lot_attribute rows, as RECEIPT_ID and RECEIPT_LINE_ID.
        /// </summary>
        private string _receiptId;
        private decimal _receiptLineId;

        /// <summary>
        /// Lots for rows of type T whose owner, SKU, key lot and lot are held in the named
        /// properties; transType is the LOT_SOURCE of the lots made.
        /// </summary>
        public GenerateLotAttribute(IWmsWorkContext unity, string receiptId, decimal receiptLineId, string ownerField, string skuField, string keyLotField, string lotField, string transType)
        {
            _unity = unity;
            _receiptId = receiptId;
            _receiptLineId = receiptLineId;
            _transType = transType;
            _lotkeyattributeCrud = unity.Resolve<CrudRepository<lot_key_attribute>>();
            _lotattributeCrud = unity.Resolve<CrudRepository<lot_attribute>>();
            _skuCrud = unity.Resolve<CrudRepository<sku>>();
            _nextNumberGenService = unity.Resolve<NextNumGenProvide>();
            _baseService = new BaseService();
            _cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            whModel = unity.GetWh();
            _lotTemplateDic = new Dictionary<string, List<lot_template_detail>>();
            _t = typeof(T);
            // Property metadata is read once here, so that each row is read and written by
            // reflection without repeated type lookups.
            _props = _t.GetProperties().ToList();
            _keyLotProps = typeof(lot_key_attribute).GetProperties().ToList();
            _lotProps = typeof(lot_attribute).GetProperties().ToList();
            // Each named field must exist on T, because GetProperty returns null for a missing
            // name and the Generate methods call GetValue or SetValue on these without a check.
            _ownerProp = _t.GetProperty(ownerField);
            // The SKU's owner is SKU_OWNER_ID where the row has one, else the owner field.
            _skuOwnerProp = _t.GetProperty("SKU_OWNER_ID") ?? _ownerProp;
            _skuProp = _t.GetProperty(skuField);
            _keyLotProp = _t.GetProperty(keyLotField);
            _lotProp = _t.GetProperty(lotField);
            // These two are optional on T; when either is null, GenerateLot falls back to the
            // current time or to the receipt date.
            _receiptDateProp = _t.GetProperty("RECEIPT_DATE");
            _firstReceiptDateProp = _t.GetProperty("FIRST_RECEIPT_DATE");
        }

        /// <summary>
        /// Key lots are also searched in the work context's unit-of-work wrap, so rows inserted
        /// there and not yet saved are found.
        /// </summary>
        public void EnableNewUnitOfWork()
        {
            unitOfWork = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        }

        /// <summary>
        /// Must be called before either Generate method. Key-lot fields are the details with
        /// LOT_ATTR_MANDATORY_KEY equal to "Y", while lots use every detail.
        /// </summary>
        public void SetData(List<lot_template_detail> lotTemplateDetails)
        {
            _currentLotDetails = lotTemplateDetails;
            _currentKeyLotDetails = lotTemplateDetails.Where(w => w.LOT_ATTR_MANDATORY_KEY == "Y").ToList();
        }

        /// <summary>
        /// 批量生成并设置批次按属性编号
        /// </summary>
        /// <param name="objs"></param>
        /// <returns></returns>
        public List<lot_key_attribute> GenerateAndSetKeyLot(List<T> objs)
        {
            var result = new List<lot_key_attribute>();
            var keyLotItems = new Dictionary<string, Dictionary<string, object>>();
            var keyDic = new Dictionary<string, List<T>>();
            if (objs == null || objs.Count == 0)
            {
                return result;
            }
            // Owner and SKU are taken from the first row only, so every row in one batch is
            // treated as sharing them.
            var firstObj = objs.First();
            var skuOwnerId = _skuOwnerProp.GetValue(firstObj);
            var ownerId = _ownerProp.GetValue(firstObj);
            var skuId = _skuProp.GetValue(firstObj);
            // _ownerId holds the SKU owner, not the row owner, so SkuRule is looked up under the
            // SKU's owner.
            _ownerId = Convert.ToString(skuOwnerId);
            _skuId = Convert.ToString(skuId);

            foreach (var obj in objs)
            {
                // Rows whose key-field values are equal produce the same unique key, fall into one
                // group and receive one key lot.
                var keyDicItem = GenerateKeyLotDic(obj);
                var uniqueKey = GenerateUniqueKey(keyDicItem);
                if (!keyLotItems.ContainsKey(uniqueKey))
                {
                    keyLotItems.Add(uniqueKey, keyDicItem);
                    keyDic.Add(uniqueKey, new List<T>());
                }
                keyDic[uniqueKey].Add(obj);
            }

            foreach (var kv in keyLotItems)
            {
                lot_key_attribute keyLot = null;
                // GenerateKeyLot always outputs a lot, whether found or new. Only new lots go into
                // the result, but every row of the group receives the KEY_LOT.
                if (GenerateKeyLot(kv.Value, skuOwnerId, ownerId, skuId, out keyLot))
                {
                    result.Add(keyLot);
                }
                foreach (var item in keyDic[kv.Key])
                {
                    _keyLotProp.SetValue(item, keyLot.KEY_LOT);
                }
            }
            return result;
        }

        /// <summary>
        /// 批量生成并设置批次编号
        /// </summary>
        /// <param name="objs"></param>
        /// <returns></returns>
        public List<lot_attribute> GenerateAndSetLot(List<T> objs)
        {
            var result = new List<lot_attribute>();
            var lotItems = new Dictionary<string, Dictionary<string, object>>();
            var lotDic = new Dictionary<string, List<T>>();
            if (objs == null || objs.Count == 0)
            {
                return result;
            }
            var firstObj = objs.First();
            var skuOwnerId = _skuOwnerProp.GetValue(firstObj);
            var ownerId = _ownerProp.GetValue(firstObj);
            var skuId = _skuProp.GetValue(firstObj);
            foreach (var obj in objs)
            {
                var lotDicItem = GenerateLotDic(obj);
                // The row's key lot joins the match, so rows under different key lots never share
                // a lot.
                lotDicItem.Add("KEY_LOT", _keyLotProp.GetValue(obj));
                // GenerateLotDic already adds a non-null RECEIPT_DATE, so this mainly adds
                // FIRST_RECEIPT_DATE or a null RECEIPT_DATE, keeping both keys present for
                // GenerateLot.
                if (_receiptDateProp != null && !lotDicItem.ContainsKey(_receiptDateProp.Name))
                {
                    lotDicItem.Add(_receiptDateProp.Name, _receiptDateProp.GetValue(obj));
                }
                if (_firstReceiptDateProp != null && !lotDicItem.ContainsKey(_firstReceiptDateProp.Name))
                {
                    lotDicItem.Add(_firstReceiptDateProp.Name, _firstReceiptDateProp.GetValue(obj));
                }
                // Receipt dates group by day, as GenerateLot matches a saved lot by day.
                var uniqueKey = GenerateUniqueKey(lotDicItem.ToDictionary(n => n.Key, n => n.Value != null && (n.Key == "RECEIPT_DATE" || n.Key == "FIRST_RECEIPT_DATE") ? Convert.ToDateTime(n.Value).Date : n.Value));
                if (!lotItems.ContainsKey(uniqueKey))
                {
                    // The first row of a group supplies the stored values, including its full
                    // receipt time; later rows from the same day only join the group.
                    lotItems.Add(uniqueKey, lotDicItem);
                    lotDic.Add(uniqueKey, new List<T>());
                }
                lotDic[uniqueKey].Add(obj);
            }

            foreach (var kv in lotItems)
            {
                lot_attribute lot = null;
                // As with key lots, only new lots are returned, while every row of the group is
                // given the LOT.
                if (GenerateLot(kv.Value, skuOwnerId, ownerId, skuId, out lot))
                {
                    result.Add(lot);
                }
                foreach (var item in lotDic[kv.Key])
                {
                    _lotProp.SetValue(item, lot.LOT);
                }
            }
            return result;
        }

        /// <summary>
        /// These two choose between the mandatory-key detail list and the full list; only the full
        /// list adds pack, vendor and receipt date.
        /// </summary>
        public Dictionary<string, object> GenerateKeyLotDic(T obj)
        {
            return GenerateLotDic(obj, _currentKeyLotDetails, true);
        }
        public Dictionary<string, object> GenerateLotDic(T obj)
        {
            return GenerateLotDic(obj, _currentLotDetails);
        }

        /// <summary>
        /// 根据传入的字典值生成唯一指标值
        /// </summary>
        /// <param name="dic"></param>
        /// <returns></returns>
        public string GenerateUniqueKey(Dictionary<string, object> dic)
        {
            // For example, {SKU_ID:"A", LOT_ATTR01:"X"} sorts its keys to LOT_ATTR01, SKU_ID and
            // yields "X|^|A"; a null value becomes an empty segment. Only the values are joined,
            // and sorting makes equal dictionaries give the same text regardless of insertion
            // order.
            var keys = dic.Keys.ToList();
            keys.Sort();
            var vals = new List<object>();
            for (int i = 0; i < keys.Count; i++)
            {
                vals.Add(dic[keys[i]]);
            }
            return string.Join<object>("|^|", vals);
        }

        /// <summary>
        /// 根据 批次模板相应字段和传入的对象生成相应批次字典
        /// </summary>
        /// <param name="objModel"></param>
        /// <param name="lotTemplates"></param>
        /// <param name="isKeylot"></param>
        /// <returns></returns>
        private Dictionary<string, object> GenerateLotDic(T objModel, List<lot_template_detail> lotTemplates, bool isKeylot = false)
        {
            Dictionary<string, object> dic = new Dictionary<string, object>();

            foreach (var lotproitem in lotTemplates)
            {
                // Template fields that T lacks are skipped silently. The name match is exact and
                // case-sensitive.
                var prop = _props.FirstOrDefault(f => f.Name.Equals(lotproitem.LOT_ATTR_FIELD));
                if (prop != null)
                {
                    var val = prop.GetValue(objModel);
                    dic.Add(lotproitem.LOT_ATTR_FIELD, val);
                }
            }
            // For full lots, T must have PACK_ID and RECEIPT_DATE properties, and VENDOR_ID when
            // the SKU tracks vendor, because their lookups are dereferenced directly. Each is
            // added only when the template did not already supply that field.
            if (!isKeylot)
            {
                var packId = _props.FirstOrDefault(f => f.Name.Equals("PACK_ID")).GetValue(objModel);
                if (packId != null && !dic.ContainsKey("PACK_ID"))
                {
                    dic.Add("PACK_ID", packId.ToString());
                }
                // SkuRule depends on the owner and SKU stored by GenerateAndSetKeyLot; a null rule
                // means the vendor is left out of the match.
                if (SkuRule != null && SkuRule.IS_TRACK_VENDOR.Equals("Y"))
                {
                    var vendorId = _props.FirstOrDefault(f => f.Name.Equals("VENDOR_ID")).GetValue(objModel);
                    if (vendorId != null && !dic.ContainsKey("VENDOR_ID"))
                    {
                        dic.Add("VENDOR_ID", vendorId.ToString());
                    }
                }
                var receiptDate = _props.FirstOrDefault(f => f.Name.Equals("RECEIPT_DATE")).GetValue(objModel);
                if (receiptDate != null && !dic.ContainsKey("RECEIPT_DATE"))
                {
                    // The receipt date is parsed back from its text, so any value whose string
                    // form parses as a date is accepted.
                    dic.Add("RECEIPT_DATE", DateTime.Parse(receiptDate.ToString()));
                }
            }
            return dic;
        }

        private WHConfigQueryDTO whModel;
        private CacheOwnerInfo _cacheOwnerInfo;

        private string _ownerId;
        private string _skuId;
        private string _transType;
        private PropertyInfo _receiptDateProp;
        private PropertyInfo _firstReceiptDateProp;

        /// <summary>
        /// 根据批次模板生成批次
        /// </summary>
        /// <param name="lotTemplate">批次模板相应字段，及该模板对应传入的Model的字段值 以字段名key/值value形式传入</param>
        /// <param name="skuOwnerId">货主</param>
        /// <param name="skuId"></param>
        /// <param name="lot">返回生成的批次属性</param>
        /// <returns></returns>
        private bool GenerateKeyLot(Dictionary<string, object> lotTemplate, object skuOwnerId, object ownerId, object skuId, out lot_key_attribute lot)
        {
            // Returns true only when no saved key lot matched and a new one was built.
            var result = false;

            SearchParameters query = new SearchParameters();
            // Page size 1 means only the first matching record is read.
            query.PageInfo.PageSize = 1;
            foreach (var item in lotTemplate)
            {
                query.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = item.Key,
                    Method = QueryMethod.EqualTo,
                    Value = item.Value
                });
            }
            // Owner and SKU are always added to the match, on top of the template fields.
            query.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "OWNER_ID",
                Method = QueryMethod.EqualTo,
                Value = ownerId
            });
            query.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "SKU_ID",
                Method = QueryMethod.EqualTo,
                Value = skuId
            });
            // With no unit-of-work wrap this search is skipped. Otherwise it runs first, so an
            // unsaved key lot already added there is reused before the repository is searched.
            var lotentity = unitOfWork?.GetByQuery<lot_key_attribute>(query.QueryModel).FirstOrDefault();
            if (lotentity == null)
            {
                lotentity = _lotkeyattributeCrud.GetByPage(query, "", false).ToList().FirstOrDefault();
            }
            if (lotentity == null)
            {
                lotentity = new lot_key_attribute();
                // Template values are copied onto lot_key_attribute properties of the same name;
                // values without a matching property are dropped.
                foreach (var lotproitem in lotTemplate)
                {
                    var prop = _keyLotProps.FirstOrDefault(f => f.Name.Equals(lotproitem.Key));
                    if (prop != null)
                    {
                        prop.SetValue(lotentity, lotproitem.Value);
                    }
                }

                // These are set after the template copy, so they override any same-named template
                // values.
                lotentity.SKU_OWNER_ID = skuOwnerId.ToString();
                lotentity.OWNER_ID = ownerId.ToString();
                lotentity.SKU_ID = skuId.ToString();
                // The new number comes from the LOT_KEY_ATTRIBUTE sequence for the current
                // warehouse.
                lotentity.KEY_LOT = NextNumGenService.GetInstance().GenNextNumStr("LOT_KEY_ATTRIBUTE", whModel);

                CommonMethod.AutoFillModelData(lotentity, _unity, true, true);
                result = true;
            }
            lot = lotentity;
            return result;
        }

        /// <summary>
        /// 根据批次模板生成批次
        /// </summary>
        /// <param name="lotTemplate">批次模板相应字段，及该模板对应传入的Model的字段值 以字段名key/值value形式传入</param>
        /// <param name="skuOwnerId">货主</param>
        /// <param name="skuId"></param>
        /// <param name="lot">返回生成的批次属性</param>
        /// <returns></returns>
        private bool GenerateLot(Dictionary<string, object> lotTemplate, object skuOwnerId, object ownerId, object skuId, out lot_attribute lot)
        {
            var result = false;
            // The SKU is loaded by SKU owner and SKU id, and its sku_rule decides at the end
            // whether the vendor is kept.
            var sku = _skuCrud.GetByID(skuOwnerId, skuId);
            SearchParameters query = new SearchParameters();
            query.PageInfo.PageSize = 1;
            foreach (var item in lotTemplate)
            {
                // The receipt date is matched as a whole-day range: a value at any time on day D
                // matches saved lots from midnight of D up to, but not including, midnight of D
                // plus one.
                if (item.Key == "RECEIPT_DATE")
                {
                    query.QueryModel.Items.Add(new ConditionItem()
                    {
                        Field = "RECEIPT_DATE",
                        Method = QueryMethod.GreaterThanOrEqual,
                        Value = Convert.ToDateTime(item.Value).Date
                    });
                    query.QueryModel.Items.Add(new ConditionItem()
                    {
                        Field = "RECEIPT_DATE",
                        Method = QueryMethod.LessThan,
                        Value = Convert.ToDateTime(item.Value).Date.AddDays(1)
                    });
                }
                else
                {
                    // All other fields, including KEY_LOT and FIRST_RECEIPT_DATE, must match
                    // exactly.
                    query.QueryModel.Items.Add(new ConditionItem()
                    {
                        Field = item.Key,
                        Method = QueryMethod.EqualTo,
                        Value = item.Value
                    });
                }
            }
            query.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "OWNER_ID",
                Method = QueryMethod.EqualTo,
                Value = ownerId
            });
            query.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "SKU_ID",
                Method = QueryMethod.EqualTo,
                Value = skuId
            });
            // Only the repository is searched here; the unit-of-work wrap is not consulted for
            // lots.
            var lotentity = _lotattributeCrud.GetByPage(query, "", false).ToList().FirstOrDefault();
            if (lotentity == null)
            {
                lotentity = new lot_attribute();
                foreach (var lotproitem in lotTemplate)
                {
                    var prop = _lotProps.FirstOrDefault(f => f.Name.Equals(lotproitem.Key));
                    if (prop != null)
                    {
                        prop.SetValue(lotentity, lotproitem.Value);
                    }
                }
                // These are set after the template copy, so they override any same-named template
                // values.
                lotentity.OWNER_ID = ownerId.ToString();
                lotentity.SKU_OWNER_ID = skuOwnerId.ToString();
                lotentity.SKU_ID = skuId.ToString();
                lotentity.RECEIPT_ID = _receiptId;
                lotentity.RECEIPT_LINE_ID = _receiptLineId;
                // The new number comes from the LOT_ATTRIBUTE sequence for the current warehouse.
                lotentity.LOT = NextNumGenService.GetInstance().GenNextNumStr("LOT_ATTRIBUTE", whModel);
                if (lotentity.RECEIPT_DATE == null || lotentity.RECEIPT_DATE == DateTime.MinValue)
                {
                    // When T has RECEIPT_DATE, GenerateAndSetLot has already put that key into the
                    // template, so the indexer finds it and its day part is used.
                    lotentity.RECEIPT_DATE = _receiptDateProp == null ? DateTime.Now : Convert.ToDateTime(lotTemplate["RECEIPT_DATE"]).Date;
                }
                if (lotentity.FIRST_RECEIPT_DATE == null || lotentity.FIRST_RECEIPT_DATE == DateTime.MinValue)
                {
                    lotentity.FIRST_RECEIPT_DATE = _firstReceiptDateProp == null ? lotentity.RECEIPT_DATE : Convert.ToDateTime(lotTemplate["FIRST_RECEIPT_DATE"]).Date;
                }
                // Convert.ToDateTime(null) returns DateTime.MinValue, so a null FIRST_RECEIPT_DATE
                // in the template ends up here and is replaced by the receipt date.
                if (lotentity.FIRST_RECEIPT_DATE == null || lotentity.FIRST_RECEIPT_DATE == DateTime.MinValue)
                {
                    lotentity.FIRST_RECEIPT_DATE = lotentity.RECEIPT_DATE;
                }
                // The vendor is cleared unless the SKU's rule tracks vendor, so SKUs that do not
                // track vendor never store one.
                if (sku.sku_rule == null || !sku.sku_rule.IS_TRACK_VENDOR.Equals("Y"))
                {
                    lotentity.VENDOR_ID = string.Empty;
                }
                // Records the transType given to the constructor as the lot's source.
                lotentity.LOT_SOURCE = _transType;

                CommonMethod.AutoFillModelData(lotentity, _unity, true, true);

                result = true;
            }
            lot = lotentity;
            return result;
        }
    }
}
