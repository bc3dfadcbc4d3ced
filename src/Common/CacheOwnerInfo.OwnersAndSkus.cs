/*
 * Caches owner, SKU, lot template, validation rule and owner setting rows for one unit of work.
 * Each kind is loaded lazily through repositories resolved from the injected IWmsWorkContext. Each
 * public getter checks its dictionary, calls the matching Add method to query only the keys not
 * yet present, and then reads the dictionary again. Calling an Add method once for a batch of keys
 * therefore lets later single-key getters skip the database. Many dictionary-valued caches record
 * a miss as a null or empty-list entry so it is not queried twice, while the list-valued SKU
 * caches keep only rows that were found. RegisterSku sets the owner and SKU that BuildDTO and
 * IsRegistered read, and SetRegisterSkuIds overrides what the register getters report.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common {
    /// <summary>
    /// 机能执行时，货主scope对象信息的缓存对象
    /// </summary>
    public class CacheOwnerInfo {
        private const int LargeSkuCount = 1000;
        /// <summary>
        /// Static, so one lock object is shared by every CacheOwnerInfo instance. AddSkus,
        /// AddSkuLocs, AddSkuRules and AddSkuRelatedVendors hold it while they read the cached ids,
        /// query and append. The other Add methods and all the getters run without it.
        /// </summary>
        private static object lockObj = new object();
        //机能执行时，缓存功能共通处理。
        private readonly IWmsWorkContext _unity;
        //货主号、owner主表
        private Dictionary<string, owner> _owner;
        //货主号、商品主表
        private Dictionary<string, List<sku>> _skus;
        //货主号、sku_loc
        private Dictionary<string, List<sku_loc>> _skuLocs;
        //货主号、SKU规则
        private Dictionary<string, List<sku_rule>> _skuRules;
        //货主号、SKUUDF
        private Dictionary<string, Dictionary<string, sku_udf>> _skuUdfs;
        //货主号、SKU条码
        private Dictionary<string, Dictionary<string, sku_barcode>> _skuBarcodes;
        //货主号、SKU别名
        private Dictionary<string, Dictionary<string, sku_alias>> _skuAlias;
        //货主号、SKU补货配置
        private Dictionary<string, Dictionary<string, List<sku_replenishment>>> _skuReplenishment;
        //货主号、owner_alr_setting
        private Dictionary<string, List<owner_alr_setting>> _ownerAltSettings;
        //货主号、owner_work_setting
        private Dictionary<string, List<owner_work_setting>> _ownerWorkSettings;
        //batchno_template_id、lot_template 详细
        private Dictionary<string, List<lot_template_detail>> _lotTemplateDetail;

        //batchno_template_id、lot_template_attribute
        private Dictionary<string, List<lot_template_attribute>> _lotTemplateAttribute;
        /// <summary>
        /// Creates the attribute dictionary on first access, because the constructor leaves
        /// _lotTemplateAttribute unset. Every read and write of attribute data goes through this
        /// property, so the field is never used while it is still null.
        /// </summary>
        private Dictionary<string, List<lot_template_attribute>> LotTemplateAttributes {
            get {
                if (_lotTemplateAttribute == null) {
                    _lotTemplateAttribute = new Dictionary<string, List<lot_template_attribute>>();
                }
                return _lotTemplateAttribute;
            }
        }
        //货主号、owner_rp_setting
        private Dictionary<string, List<owner_rp_setting>> _ownerRpSettings;
        //货主号、owner_rp_setting_list
        private Dictionary<string, List<owner_rp_setting_list>> _ownerRpSettingDetails;
        //货主号、owner_rp_setting_udf
        private Dictionary<string, List<owner_rp_setting_udf>> _ownerRpSettingUdfs;
        //货主号、owner_op_setting
        private Dictionary<string, List<owner_op_setting>> _ownerOpSettings;
        //货主号、owner_op_setting_udf
        private Dictionary<string, List<owner_op_setting_udf>> _ownerOpSettingUdfs;
        //货主号、owner_op_setting_list
        private Dictionary<string, List<owner_op_setting_list>> _ownerOpSettingLists;
        //货主号、owner_op_setting_filter
        private Dictionary<string, List<owner_op_setting_filter>> _ownerOpSettingFilters;

        /// <summary>
        /// The six validation caches are keyed by rule id (VALIDATION_IN_RULE_ID or
        /// VALIDATION_OT_RULE_ID). Each value is the whole list the repository returned for that
        /// id, stored as returned. An id that was queried once is not queried again, even if it
        /// matched no rows.
        /// </summary>
        private Dictionary<string, List<validation_in_rule_detail>> _validationRuleDetails;

        private Dictionary<string, List<validation_in_rule_o_filter>> _validationRuleOFilters;

        private Dictionary<string, List<validation_in_rule_sku_filter>> _validationRuleSkuFilters;

        private Dictionary<string, List<validation_ot_rule_detail>> _validationOTRuleDetails;

        private Dictionary<string, List<validation_ot_rule_o_filter>> _validationOTRuleOFilters;

        private Dictionary<string, List<validation_ot_rule_sku_filter>> _validationOTRuleSkuFilters;

        /// <summary>
        /// Keyed by OWNER_ID and filled by the single-string AddOwnerInvSettingLists overload. The
        /// owner_inv_setting_list cache below is keyed by INV_PS_GUID and filled by the array
        /// overload instead.
        /// </summary>
        private Dictionary<string, List<owner_inv_setting>> _ownerInvSettings;

        private Dictionary<string, List<owner_inv_setting_list>> _ownerInvSettingLists;

        /// <summary>
        /// Created on the first BuildDTO call for a registered SKU and keyed by owner and SKU
        /// joined with a NUL character. It keeps each built DTO for the life of this instance.
        /// </summary>
        private Dictionary<string, SkuEditDTO> _skuDTOs;
        /// <summary>
        /// Keyed by GROUP_ID. A group that has no lot_attribute_code rows is stored with a null
        /// value.
        /// </summary>
        private Dictionary<string, List<lot_attribute_code>> _lotAttributeCode;

        /// <summary>
        /// Keyed by owner, holding one flat list of rows for every cached SKU of that owner. A SKU
        /// can appear in several rows, and GetSkuRelatedVendor tells them apart by VENDOR_ID.
        /// </summary>
        private Dictionary<string, List<sku_related_vendor>> _skuRelatedVendors;

        //货主号、SKU_EXTEND
        private Dictionary<string, Dictionary<string, List<sku_extend>>> _skuExtends;

        //货主号、SKU_REPLACE
        //缓存获取时用代码组获取SKU的listreplace
        private Dictionary<string, Dictionary<string, List<sku_replace>>> _skuReplace;

        //提供给缓存方法使用的属性
        //当前提操作货主号
        private string ownerId;
        /// <summary>
        /// Set only by RegisterSku. A null or empty value means no SKU is registered, which makes
        /// IsRegistered false and makes BuildDTO return null.
        /// </summary>
        private string skuId;

        /// <summary>
        /// Overwrites both fields on every call. Registering only an owner clears any earlier SKU,
        /// because skuId defaults to null. Example: RegisterSku("O1", "S1") followed by
        /// RegisterSku("O2") leaves IsRegistered false.
        /// </summary>
        public void RegisterSku(string ownerId, string skuId = null) {
            this.ownerId = ownerId;
            this.skuId = skuId;
        }

        /// <summary>
        /// Creates every cache dictionary except _lotTemplateAttribute, which LotTemplateAttributes
        /// creates, and _skuDTOs, which BuildDTO creates; _warehouses is initialized where it is
        /// declared. No data is read here. Nothing is loaded until a getter or an Add method runs.
        /// </summary>
        public CacheOwnerInfo(IWmsWorkContext unity) {
            _unity = unity;

            _owner = new Dictionary<string, owner>();

            _skus = new Dictionary<string, List<sku>>();

            _skuLocs = new Dictionary<string, List<sku_loc>>();

            _skuRules = new Dictionary<string, List<sku_rule>>();

            _skuUdfs = new Dictionary<string, Dictionary<string, sku_udf>>();

            _skuBarcodes = new Dictionary<string, Dictionary<string, sku_barcode>>();

            _skuAlias = new Dictionary<string, Dictionary<string, sku_alias>>();

            _skuReplenishment = new Dictionary<string, Dictionary<string, List<sku_replenishment>>>();

            _ownerAltSettings = new Dictionary<string, List<owner_alr_setting>>();

            _ownerWorkSettings = new Dictionary<string, List<owner_work_setting>>();

            _ownerRpSettings = new Dictionary<string, List<owner_rp_setting>>();

            _ownerRpSettingDetails = new Dictionary<string, List<owner_rp_setting_list>>();

            _ownerOpSettings = new Dictionary<string, List<owner_op_setting>>();

            _ownerOpSettingUdfs = new Dictionary<string, List<owner_op_setting_udf>>();

            _ownerOpSettingLists = new Dictionary<string, List<owner_op_setting_list>>();

            _ownerOpSettingFilters = new Dictionary<string, List<owner_op_setting_filter>>();
            _lotTemplateDetail = new Dictionary<string, List<lot_template_detail>>();
            _validationRuleDetails = new Dictionary<string, List<validation_in_rule_detail>>();
            _validationRuleOFilters = new Dictionary<string, List<validation_in_rule_o_filter>>();
            _validationRuleSkuFilters = new Dictionary<string, List<validation_in_rule_sku_filter>>();
            _validationOTRuleDetails = new Dictionary<string, List<validation_ot_rule_detail>>();
            _validationOTRuleOFilters = new Dictionary<string, List<validation_ot_rule_o_filter>>();
            _validationOTRuleSkuFilters = new Dictionary<string, List<validation_ot_rule_sku_filter>>();

            _ownerInvSettings = new Dictionary<string, List<owner_inv_setting>>();

            _ownerInvSettingLists = new Dictionary<string, List<owner_inv_setting_list>>();
            _ownerRpSettingUdfs = new Dictionary<string, List<owner_rp_setting_udf>>();
            _lotAttributeCode = new Dictionary<string, List<lot_attribute_code>>();
            _skuRelatedVendors = new Dictionary<string, List<sku_related_vendor>>();
            _skuExtends = new Dictionary<string, Dictionary<string, List<sku_extend>>>();
            _skuReplace = new Dictionary<string, Dictionary<string, List<sku_replace>>>();
        }

        /// <summary>
        /// 构建数据传输对象
        /// </summary>
        /// <returns>SkuEditDTO</returns>
        public SkuEditDTO BuildDTO() {
            //已注册商品才执行
            if (IsRegistered) {
                // The DTO dictionary is created on the first registered build, so an instance that
                // never builds a DTO never allocates it.
                if (_skuDTOs == null) {
                    _skuDTOs = new Dictionary<string, SkuEditDTO>();
                }
                // DTOs are keyed by owner and skuId together, so the same skuId under another
                // owner gets its own DTO.
                var dtoKey = ownerId + "\u0000" + skuId;
                // On a cache miss the DTO is built once from the cached rows. On a hit the stored
                // instance is returned without touching any repository.
                if (!_skuDTOs.ContainsKey(dtoKey)) {
                    // GetSku loads the SKU if it is not cached. When the SKU does not exist, null
                    // is returned and nothing is stored, so the next BuildDTO for the same pair
                    // tries again.
                    var skumodel = GetSku(ownerId, skuId);
                    if (skumodel == null) {
                        return null;
                    }
                    var skudto = new SkuEditDTO();
                    //AutoMap映射器
                    WmsAutoMapper.Mapper.Map(skumodel, skudto);
                    // Alias, barcode, rule and UDF rows are mapped onto the same DTO after the sku
                    // row. Where the mapper configuration fills one DTO member from several of
                    // these sources, the later call overwrites the earlier value. Each getter
                    // loads its table for this SKU on demand, and each can return null when the
                    // SKU has no such row.
                    WmsAutoMapper.Mapper.Map(GetSkuAlias(ownerId, skuId), skudto);
                    WmsAutoMapper.Mapper.Map(GetSkuBarcode(ownerId, skuId), skudto);
                    WmsAutoMapper.Mapper.Map(GetSkuRule(ownerId, skuId), skudto);
                    WmsAutoMapper.Mapper.Map(GetSkuUdf(ownerId, skuId), skudto);
                    // The stored DTO is handed out by reference on later calls. Changes a caller
                    // makes to it are therefore seen by every later BuildDTO for the same owner
                    // and SKU.
                    _skuDTOs.Add(dtoKey, skudto);
                }
                return _skuDTOs[dtoKey];
            }
            return null;
        }

        #region 取得缓存数据

        /// <summary>
        /// Static, so it is filled once when the type is initialized and shared by all instances
        /// rather than rebuilt for each cache.
        /// </summary>
        public static Dictionary<EnumEditControl, string> editControlTipDic = new Dictionary<EnumEditControl, string>() {
            {EnumEditControl.Add, C.R("Common_000001")},
            {EnumEditControl.Update, C.R("Common_000002")},
            {EnumEditControl.Delete, C.R("Common_000003")},
            {EnumEditControl.AlterRow, C.R("Common_000004")},
            {EnumEditControl.AdvanceUpdate, C.R("Common_000005")},
        };

        #region GetOwner

        /// <summary>
        /// When isIgnoreCase is set, the dictionary key is the upper-cased id. AddOwners still
        /// queries with the id exactly as passed and stores the returned row under its upper-cased
        /// OWNER_ID. Example: GetOwner("ab", true) looks up "AB". If the query returns a row with
        /// OWNER_ID "ab", that row is stored under "AB" and returned. A null ownerId with
        /// isIgnoreCase set fails on ToUpper.
        /// </summary>
        public owner GetOwner(string ownerId, bool isIgnoreCase = false) {
            var key = string.Empty;
            if (isIgnoreCase) {
                key = ownerId.ToUpper();
            } else {
                key = ownerId;
            }
            if (!_owner.ContainsKey(key)) {
                AddOwners(new string[] { ownerId }, isIgnoreCase);
            }
            // An owner that the query did not return is not recorded, so each call for an unknown
            // id issues a new query.
            if (_owner.ContainsKey(key)) {
                return _owner[key];
            } else {
                return null;
            }
        }

        /// <summary>
        /// Reads only what is already cached and never queries. Keys are compared exactly, so an
        /// owner stored under an upper-cased key matches only an upper-cased id.
        /// </summary>
        public List<owner> GetOwners(IEnumerable<string> ownerids) {
            return _owner.Where(w => ownerids.Contains(w.Key)).Select(s => s.Value).ToList();
        }

        /// <summary>
        /// 如果操作员单货主，或者操作员只选择了一个货主，
        /// 提供方法让其获取唯一的货主。
        /// 其他获取缓存货主的方法，大多依赖获取的货主号
        /// </summary>
        /// <returns>当前查询的所有货主中的第一个</returns>
        public owner GetFirstOwner() {
            // If any owner is cached, returns whichever entry the dictionary enumerates first.
            // Otherwise loads one active owner (IS_ACTIVE == "Y") and caches it under its
            // OWNER_ID. When no active owner exists, null is returned and nothing is cached, so
            // the next call queries again.
            if (_owner.Count > 0) {
                return _owner.First().Value;
            } else {
                var _product = _unity.Resolve<CrudRepository<owner>>();
                var model = _product.Get(n => n.IS_ACTIVE == "Y", false);
                if (model != null) {
                    _owner.Add(model.OWNER_ID, model);
                }
                return model;
            }
        }

        #endregion GetOwner

        #region GetSku

        /// <summary>
        /// AddSkus always creates the owner entry, so after the first branch the lookup below runs.
        /// A SKU missing from the owner's list triggers a second AddSkus for that id. Misses are
        /// not recorded in this list cache. Example: the first call for a SKU that does not exist
        /// issues two queries, and every later call issues one more.
        /// </summary>
        public sku GetSku(string ownerId, string skuId, bool ignoreCase = false) {
            if (!_skus.ContainsKey(ownerId)) {
                AddSkus(ownerId, new string[] { skuId });
            }
            if (_skus.ContainsKey(ownerId)) {
                sku model = GetSku(_skus[ownerId], skuId, ignoreCase);
                if (model == null) {
                    AddSkus(ownerId, new string[] { skuId });
                    if (_skus.ContainsKey(ownerId)) {
                        model = GetSku(_skus[ownerId], skuId, ignoreCase);
                    } else {
                        return null;
                    }
                }
                return model;
            } else {
                return null;
            }
        }

        // 忽略货主
        private sku GetSku(List<sku> skus, string skuId, bool ignoreCase) {
            // With ignoreCase set, SKU ids are compared ordinally without case, and only in
            // memory. A cached "abc" satisfies a request for "ABC". When nothing matches, the
            // caller's AddSkus compares ids case-sensitively and queries with the id as given. The
            // first match in list order wins.
            sku result = null;
            if (ignoreCase) {
                result = skus.FirstOrDefault(n => n.SKU_ID.Equals(skuId, StringComparison.OrdinalIgnoreCase));
            } else {
                result = skus.FirstOrDefault(n => n.SKU_ID == skuId);
            }
            return result;
        }

        #endregion GetSku

        #region GetSkuLoc

        /// <summary>
        /// Follows the same load, look up, reload-once sequence as GetSku. Only the first sku_loc
        /// row for the SKU is returned, in the order the rows were appended. A SKU with no location
        /// rows is queried again on every call.
        /// </summary>
        public sku_loc GetSkuLoc(string ownerId, string skuId) {
            if (!_skuLocs.ContainsKey(ownerId)) {
                AddSkuLocs(ownerId, new string[] { skuId });
            }
            if (_skuLocs.ContainsKey(ownerId)) {
                sku_loc model = _skuLocs[ownerId].FirstOrDefault(n => n.SKU_ID == skuId);
                if (model == null) {
                    AddSkuLocs(ownerId, new string[] { skuId });
                    if (_skuLocs.ContainsKey(ownerId)) {
                        model = _skuLocs[ownerId].FirstOrDefault(n => n.SKU_ID == skuId);
                    } else {
                        return null;
                    }
                }
                return model;
            } else {
                return null;
            }
        }

        #endregion GetSkuLoc

        #region GetSkuRule

        /// <summary>
        /// Follows the same load, look up, reload-once sequence as GetSku and returns the first
        /// cached rule for the SKU. A SKU with no rule is queried again on each call, because the
        /// list cache records no misses.
        /// </summary>
        public sku_rule GetSkuRule(string ownerId, string skuId) {
            if (!_skuRules.ContainsKey(ownerId)) {
                AddSkuRules(ownerId, new string[] { skuId });
            }
            if (_skuRules.ContainsKey(ownerId)) {
                sku_rule model = _skuRules[ownerId].FirstOrDefault(n => n.SKU_ID == skuId);
                if (model == null) {
                    AddSkuRules(ownerId, new string[] { skuId });
                    if (_skuRules.ContainsKey(ownerId)) {
                        model = _skuRules[ownerId].FirstOrDefault(n => n.SKU_ID == skuId);
                    } else {
                        return null;
                    }
                }
                return model;
            } else {
                return null;
            }
        }

        /// <summary>
        /// 根据货主和商品集合获取商品规则
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuIds"></param>
        /// <returns>null为缓存出错，空List为缓存成功但没有数据</returns>
        public List<sku_rule> GetSkuRules(string ownerId, string[] skuIds) {
            // The first branch loads every requested id for an owner not seen before. The count
            // check then compares matched rules with distinct requested ids. Example: request
            // ["A", "B", "A"] when only A has a cached rule gives 1 against 2, so B is fetched and
            // the list is rebuilt. If A has two rules and B none, the count is 2 against 2, and B
            // is not looked up.
            if (!_skuRules.ContainsKey(ownerId)) {
                AddSkuRules(ownerId, skuIds);
            }
            if (_skuRules.ContainsKey(ownerId)) {
                var skuRuleList = _skuRules[ownerId].Where(n => skuIds.Contains(n.SKU_ID)).ToList();
                //如果仓库中缓存的信息数量和入参数量不同则获取缺失数据
                if (skuRuleList.Count != skuIds.Distinct().Count()) {
                    // Keeps every requested id that has no rule in the current result. AddSkuRules
                    // then queries only the ids that are also absent from the whole owner cache.
                    var serachSkus = skuIds.Where(w => !skuRuleList.Select(s => s.SKU_ID).Distinct().Contains(w)).ToArray();
                    AddSkuRules(ownerId, serachSkus);
                    if (_skuRules.ContainsKey(ownerId)) {
                        skuRuleList = _skuRules[ownerId].Where(n => skuIds.Contains(n.SKU_ID)).ToList();
                    } else {
                        return null;
                    }
                }
                return skuRuleList;
            } else {
                return null;
            }
        }

        /// <summary>
        /// 获取当前货主下有sku规则的商品
        /// </summary>
        /// <param name="ownerId"></param>
        /// <returns></returns>
        public List<sku_rule> GetSkuRules(string ownerId) {
            // Never queries. It returns only the rules already cached for the owner, or a new
            // empty list when the owner has no entry. The non-empty result is the live cached
            // list.
            if (StringHelper.IsEmpty(_skuRules) || !_skuRules.Keys.Contains(ownerId)) {
                return new List<sku_rule>();
            }
            return _skuRules[ownerId];
        }

        #endregion GetSkuRule

        #region GetSkuUdf

        /// <summary>
        /// After the first call the owner dictionary exists. AddSkuUdfs gives every requested id a
        /// key, with a null value when no row exists, so the indexer at the end always finds the
        /// SKU. A null result means the SKU has no sku_udf row. That null is cached, so asking
        /// again does not query.
        /// </summary>
        public sku_udf GetSkuUdf(string ownerId, string skuId) {
            if (!_skuUdfs.ContainsKey(ownerId)) {
                AddSkuUdfs(ownerId, new string[] { skuId });
            }
            if (!_skuUdfs[ownerId].ContainsKey(skuId)) {
                AddSkuUdfs(ownerId, new string[] { skuId });
            }
            return _skuUdfs[ownerId][skuId];
        }

        /// <summary>
        /// With no ids, returns every cached UDF for the owner, including null entries for SKUs
        /// without a row, or null if the owner was never loaded. Otherwise each requested id is
        /// loaded if missing and mapped to its entry. Example: ["A", "B"] where only A has a row
        /// returns [udfA, null].
        /// </summary>
        public virtual List<sku_udf> GetSkuUdfs(string ownerId, params string[] skuIds) {
            if (skuIds == null || skuIds.Length == 0) {
                if (!_skuUdfs.ContainsKey(ownerId)) {
                    return null;
                } else {
                    return _skuUdfs[ownerId].Values.ToList();
                }
            }
            // 补全缺少的信息
            AddSkuUdfs(ownerId, skuIds);

            Dictionary<string, sku_udf> skuUdfs = _skuUdfs[ownerId];
            return skuIds.Where(n => skuUdfs.ContainsKey(n)).Select(n => skuUdfs[n]).ToList();
        }

        #endregion

        #region GetSkuBarcode

        /// <summary>
        /// Follows the same pattern as GetSkuUdf. The result is null when the SKU has no barcode
        /// row, and that null stays cached. Only one barcode per SKU can be held, because the inner
        /// dictionary is keyed by SKU_ID.
        /// </summary>
        public sku_barcode GetSkuBarcode(string ownerId, string skuId) {
            if (!_skuBarcodes.ContainsKey(ownerId)) {
                AddSkuBarcodes(ownerId, new string[] { skuId });
            }
            if (!_skuBarcodes[ownerId].ContainsKey(skuId)) {
                AddSkuBarcodes(ownerId, new string[] { skuId });
            }
            return _skuBarcodes[ownerId][skuId];
        }

        #endregion GetSkuBarcode

        /// <summary>
        /// 取得Lot的效期计算规则
        /// </summary>
        /// <param name="lotTemplateId"></param>
        /// <returns></returns>
        public List<lot_template_detail> GetLotTemplateDetails(string lotTemplateId) {
            // Returns null, not an empty list, for a template that has no detail rows. That null
            // is cached, so the template is not queried again.
            if (!_lotTemplateDetail.ContainsKey(lotTemplateId)) {
                AddLotTemplateDetails(new string[] { lotTemplateId });
            }
            return _lotTemplateDetail[lotTemplateId];
        }

        /// <summary>
        /// Depends only on the SKU registered through RegisterSku. An owner alone does not count as
        /// registered.
        /// </summary>
        public bool IsRegistered {
            get {
                return !string.IsNullOrEmpty(skuId);
            }
        }

        public string OwnerId {
            get {
                return ownerId;
            }
        }
        public string SkuId {
            get {
                return skuId;
            }
        }

        #region GetLotTemplateAttribute

        /// <summary>
        /// Returns an empty list for a template without attribute rows. Callers can enumerate the
        /// result without a null check.
        /// </summary>
        public List<lot_template_attribute> GetLotTemplateAttributes(string lotTemplateId) {
            if (!LotTemplateAttributes.ContainsKey(lotTemplateId)) {
                AddLotTemplateAttributes(new string[] { lotTemplateId });
            }
            return LotTemplateAttributes[lotTemplateId];
        }

        #endregion GetLotTemplateAttribute

        #region GetSkuAlias

        /// <summary>
        /// 根据输入信息获取查询SKU对象
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        public sku_alias GetSkuAlias(string ownerId, string skuId) {
            // Follows the same pattern as GetSkuUdf. The result is null when the SKU has no alias
            // row, and that null stays cached.
            if (!_skuAlias.ContainsKey(ownerId)) {
                AddSkuAlias(ownerId, new string[] { skuId });
            }
            if (!_skuAlias[ownerId].ContainsKey(skuId)) {
                AddSkuAlias(ownerId, new string[] { skuId });
            }
            return _skuAlias[ownerId][skuId];
        }

        #endregion GetSkuAlias

        #region GetSkuReplenishment

        /// <summary>
        /// 根据商品和货主取得缓存信息
        /// </summary>
        /// <param name="ownerId">货主号</param>
        /// <param name="skuId">sku号</param>
        /// <returns>空List为无该商品补货配置</returns>
        public List<sku_replenishment> GetSkuReplenishment(string ownerId, string skuId) {
            // Returns an empty list for a SKU without replenishment rows. The returned list is the
            // cached instance that Notify appends to, so later additions show up in it.
            if (!_skuReplenishment.ContainsKey(ownerId)) {
                AddSkuReplenishment(ownerId, new string[] { skuId });
            }
            if (!_skuReplenishment[ownerId].ContainsKey(skuId)) {
                AddSkuReplenishment(ownerId, new string[] { skuId });
            }
            return _skuReplenishment[ownerId][skuId];
        }

        #endregion

        #region GetSkuReplace
        /// <summary>
        /// 通过代码组获取替代规则的缓存信息
        /// </summary>
        /// <param name="ownerId">货主号</param>
        /// <param name="skuId">替代规则sku列</param>
        /// <returns>空List为无该商品替代规则</returns>
        public List<sku_replace> GetSkuReplace(string ownerId, string skuId) {
            // Keyed by SKU id. The value lists every sku_replace row in the substitute code group
            // named by the SKU's rule. The list is empty when the SKU has no rule or its rule has
            // no group.
            if (!_skuReplace.ContainsKey(ownerId)) {
                AddSkuReplace(ownerId, new string[] { skuId });
            }
            if (!_skuReplace[ownerId].ContainsKey(skuId)) {
                AddSkuReplace(ownerId, new string[] { skuId });
            }
            return _skuReplace[ownerId][skuId];
        }
        #endregion

        #region GetOwnerRpSettings

        /// <summary>
        /// Returns null for an owner that has no owner_rp_setting rows, and that null is cached.
        /// </summary>
        public List<owner_rp_setting> GetOwnerRpSettings(string ownerId) {
            if (!_ownerRpSettings.ContainsKey(ownerId)) {
                AddOwnerRpSettings(new string[] { ownerId });
            }
            return _ownerRpSettings[ownerId];
        }

        /// <summary>
        /// Keyed by ORPS_GUID. An empty list is returned when the setting has no detail rows.
        /// </summary>
        public List<owner_rp_setting_list> GetOwnerRpSettingDetails(string orpsGuid) {
            if (!_ownerRpSettingDetails.ContainsKey(orpsGuid)) {
                AddOwnerRpSettingDetails(new string[] { orpsGuid });
            }
            return _ownerRpSettingDetails[orpsGuid];
        }

        #endregion GetOwnerRpSettings

        #region GetOwnerRpSettings

        /// <summary>
        /// Returns null for an owner without owner_op_setting rows, and that null is cached.
        /// </summary>
        public List<owner_op_setting> GetOwnerOpSettings(string ownerId) {
            if (!_ownerOpSettings.ContainsKey(ownerId)) {
                AddOwnerOpSettings(new string[] { ownerId });
            }
            return _ownerOpSettings[ownerId];
        }

        public List<owner_op_setting_udf> GetOwnerOpSettingUdfs(string oopsGuid) {
            if (!_ownerOpSettings.ContainsKey(oopsGuid)) {
                AddOwnerOpSettingUdfs(new string[] { oopsGuid });
            }
            return _ownerOpSettingUdfs[oopsGuid];
        }

        /// <summary>
        /// 取得当前输出类型、货主下的自定义标签
        /// </summary>
        /// <param name="oopsGuid"></param>
        /// <param name="func">查询条件，label_template取UDF_NAME，template_action取UDF_VALUE</param>
        /// <returns></returns>
        public owner_op_setting_udf GetOwnerOpSettingUdf(string oopsGuid, Func<owner_op_setting_udf, bool> func) {
            // A null list and an empty list are treated the same, and both give null. Otherwise
            // func is tested against the rows in stored order and the first match is returned.
            var list = GetOwnerOpSettingUdfs(oopsGuid);
            if (list == null || list.Count == 0) {
                return null;
            }
            return list.FirstOrDefault(func);
        }

        public List<owner_op_setting_list> GetOwnerOpSettingLists(string oopsGuid) {
            if (!_ownerOpSettings.ContainsKey(oopsGuid)) {
                AddOwnerOpSettingLists(new string[] { oopsGuid });
            }
            return _ownerOpSettingLists[oopsGuid];
        }

        public List<owner_op_setting_filter> GetOwnerOpSettingFilters(string oopsGuid) {
            if (!_ownerOpSettings.ContainsKey(oopsGuid)) {
                AddOwnerOpSettingFilters(new string[] { oopsGuid });
            }
            return _ownerOpSettingFilters[oopsGuid];
        }

        #endregion GetOwnerRpSettings

        #region GetOwnerAltSettings

        /// <summary>
        /// Only active rows (IS_ACTIVE == "Y") are loaded. An owner with no active alert settings
        /// gets a cached null.
        /// </summary>
        public List<owner_alr_setting> GetOwnerAltSettings(string ownerId) {
            if (!_ownerAltSettings.ContainsKey(ownerId)) {
                AddOwnerAltSettings(new string[] { ownerId });
            }
            return _ownerAltSettings[ownerId];
        }

        #endregion GetOwnerRpSettings

        #region GetOwnerWorkSetting

        /// <summary>
        /// The owner's list is filled one setting id at a time through CacheMethod.GetSetting. It
        /// follows the same load, look up, reload-once sequence as GetSku, keyed by SETTING_ID.
        /// </summary>
        public owner_work_setting GetOwnerWorkSetting(string ownerId, string settingId) {
            if (!_ownerWorkSettings.ContainsKey(ownerId)) {
                AddOwnerWorkSettings(ownerId, settingId);
            }
            if (_ownerWorkSettings.ContainsKey(ownerId)) {
                owner_work_setting model = _ownerWorkSettings[ownerId].FirstOrDefault(n => n.SETTING_ID == settingId);
                if (model == null) {
                    AddOwnerWorkSettings(ownerId, settingId);
                    if (_ownerWorkSettings.ContainsKey(ownerId)) {
                        model = _ownerWorkSettings[ownerId].FirstOrDefault(n => n.SETTING_ID == settingId);
                    } else {
                        return null;
                    }
                }
                return model;
            } else {
                return null;
            }
        }

        #endregion GetOwnerRpSettings

        #endregion 取得缓存数据

        #region 缓存数据

        #region AddWarehouse

        //仓库（WH_GID）、仓库配置
        private readonly Dictionary<string, SCM.RoleManage.DTO.WHConfigQueryDTO> _warehouses = new Dictionary<string, SCM.RoleManage.DTO.WHConfigQueryDTO>();

        /// <summary>
        /// 缓存仓库配置（按 WH_GID）
        /// </summary>
        public void AddWarehouse(params string[] warehouseIds) {
            // Skips null and empty ids and ignores repeats within the call. Whatever
            // GetWHConfigByWHGID returns is stored, null included, so each warehouse is looked up
            // once.
            foreach (var warehouseId in warehouseIds.Where(n => !string.IsNullOrEmpty(n)).Distinct()) {
                if (!_warehouses.ContainsKey(warehouseId)) {
                    _warehouses.Add(warehouseId, CommonMethod.GetWHConfigByWHGID(warehouseId));
                }
            }
        }

        /// <summary>
        /// 已缓存仓库的公司
        /// </summary>
        public string GetCompanyId(string warehouseId) {
            // Reads the cache only. It returns null for a null or empty id, for a warehouse never
            // passed to AddWarehouse, and for a warehouse cached with a null configuration.
            if (string.IsNullOrEmpty(warehouseId)) {
                return null;
            }
            return _warehouses.TryGetValue(warehouseId, out var wh) ? wh?.COMPANY_ID : null;
        }

        #endregion

        #region AddSkus

        public void AddSkus(string ownerId, string[] skuIds) {
            // The owner entry is created even when no new SKU turns out to be needed. GetSku and
            // GetSkus rely on this to find the key after the call.
            if (!_skus.ContainsKey(ownerId)) {
                _skus.Add(ownerId, new List<sku>());
            }
            //防止多线程修改脏数据
            lock (lockObj) {
                var _skuResl = _unity.Resolve<CrudRepository<sku>>();
                //existSkuIds包含所有商品的全部字段信息。如果这些信息只取SKUID，速度比较快
                List<string> existSkuIds = _skus[ownerId].Select(n => n.SKU_ID).ToList();

                // Contains on a List is a linear scan, so this step costs roughly cached count
                // times requested count comparisons. Example: cached [A] and requested [A, B] give
                // [B], which leads to one query for B only.
                string[] newSkuIds = skuIds.Where(n => !existSkuIds.Contains(n)).ToArray();
                if(newSkuIds.Length > 0) {
                    //读取全部字段信息的缓存信息
                    List<sku> skus = _skuResl.GetByQuery(n => n.OWNER_ID == ownerId && newSkuIds.Contains(n.SKU_ID), true);
                    // Only rows that were found are appended. A requested SKU with no row leaves
                    // no trace, so it is queried again next time.
                    _skus[ownerId].AddRange(skus);
                }
            }
        }
        #endregion AddSkus

        #region AddSkuLocs

        /// <summary>
        /// Follows the same steps as AddSkus for sku_loc rows. Every row the query returns for a
        /// SKU is appended, so one SKU can have several entries in the list.
        /// </summary>
        public void AddSkuLocs(string ownerId, string[] skuIds) {
            if (!_skuLocs.ContainsKey(ownerId)) {
                _skuLocs.Add(ownerId, new List<sku_loc>());
            }
            lock (lockObj) {
                var _skuResl = _unity.Resolve<CrudRepository<sku_loc>>();
                List<string> existSkuIds = _skuLocs[ownerId].Select(n => n.SKU_ID).ToList();
                string[] newSkuIds = skuIds.Where(n => !existSkuIds.Contains(n)).ToArray();
                if(newSkuIds.Length > 0) {
                    List<sku_loc> skus = _skuResl.GetByQuery(n => n.OWNER_ID == ownerId && newSkuIds.Contains(n.SKU_ID), true);
                    _skuLocs[ownerId].AddRange(skus);
                }
            }
        }
        #endregion AddSkuLocs

        #region AddSkuRules

        /// <summary>
        /// Follows the same steps as AddSkus for sku_rule rows. A SKU already holding any cached
        /// rule is never queried again.
        /// </summary>
        public void AddSkuRules(string ownerId, string[] skuIds) {
            if (!_skuRules.ContainsKey(ownerId)) {
                _skuRules.Add(ownerId, new List<sku_rule>());
            }
            lock (lockObj) {
                var _skuResl = _unity.Resolve<CrudRepository<sku_rule>>();
                List<string> existSkuIds = _skuRules[ownerId].Select(n => n.SKU_ID).ToList();
                string[] newSkuIds = skuIds.Where(n => !existSkuIds.Contains(n)).ToArray();
                if(newSkuIds.Length > 0) {
                    List<sku_rule> skus = _skuResl.GetByQuery(n => n.OWNER_ID == ownerId && newSkuIds.Contains(n.SKU_ID), true);
                    _skuRules[ownerId].AddRange(skus);
                }
            }
        }
        #endregion AddSkuRules

        #region AddSkuUdfs

        /// <summary>
        /// Makes two passes. The first stores each found row under its SKU_ID. The second stores
        /// null for each requested id the query did not return. The null marks the SKU as looked up
        /// with nothing found. The owner is expected to have at most one sku_udf row per SKU, since
        /// another row would make Dictionary.Add throw.
        /// </summary>
        public void AddSkuUdfs(string ownerId, string[] skuIds) {
            if (!_skuUdfs.ContainsKey(ownerId)) {
                _skuUdfs.Add(ownerId, new Dictionary<string, sku_udf>());
            }
            Dictionary<string, sku_udf> skuDic = _skuUdfs[ownerId];

            string[] newSkuIds = skuIds.Where(n => !skuDic.ContainsKey(n)).ToArray();

            if(newSkuIds.Length > 0) {
                foreach(var udf in _unity.Resolve<CrudRepository<sku_udf>>().GetByQuery(n => n.OWNER_ID == ownerId && newSkuIds.Contains(n.SKU_ID), true)) {
                    skuDic.Add(udf.SKU_ID, udf);
                }
                foreach(var sku in newSkuIds.Where(n => !skuDic.ContainsKey(n)).ToArray()) {
                    skuDic.Add(sku, null);
                }
            }
        }
        #endregion AddSkuUdfs

        #region AddSkuBarcodes

        /// <summary>
        /// Works like AddSkuUdfs for sku_barcode. Each SKU holds at most one barcode, and a null
        /// marks a SKU that has none.
        /// </summary>
        public void AddSkuBarcodes(string ownerId, string[] skuIds) {
            if (!_skuBarcodes.ContainsKey(ownerId)) {
                _skuBarcodes.Add(ownerId, new Dictionary<string, sku_barcode>());
            }
            Dictionary<string, sku_barcode> skuDic = _skuBarcodes[ownerId];

            string[] newSkuIds = skuIds.Where(n => !skuDic.ContainsKey(n)).ToArray();

            if(newSkuIds.Length > 0) {
                foreach(var barcode in _unity.Resolve<CrudRepository<sku_barcode>>().GetByQuery(n => n.OWNER_ID == ownerId && newSkuIds.Contains(n.SKU_ID), true)) {
                    skuDic.Add(barcode.SKU_ID, barcode);
                }
                foreach(var sku in newSkuIds.Where(n => !skuDic.ContainsKey(n)).ToArray()) {
                    skuDic.Add(sku, null);
                }
            }
        }
        #endregion AddSkuBarcodes

        #region AddSkuAlias

        /// <summary>
        /// 新增sku_alias信息
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuIds"></param>
        public void AddSkuAlias(string ownerId, string[] skuIds) {
            // Works like AddSkuUdfs for sku_alias. Each SKU holds at most one alias, and a null
            // marks a SKU that has none.
            if (!_skuAlias.ContainsKey(ownerId)) {
                _skuAlias.Add(ownerId, new Dictionary<string, sku_alias>());
            }
            Dictionary<string, sku_alias> skuDic = _skuAlias[ownerId];

            string[] newSkuIds = skuIds.Where(n => !skuDic.ContainsKey(n)).ToArray();

            if(newSkuIds.Length > 0) {
                foreach(var alias in _unity.Resolve<CrudRepository<sku_alias>>().GetByQuery(n => n.OWNER_ID == ownerId && newSkuIds.Contains(n.SKU_ID), true)) {
                    skuDic.Add(alias.SKU_ID, alias);
                }
                foreach(var sku in newSkuIds.Where(n => !skuDic.ContainsKey(n)).ToArray()) {
                    skuDic.Add(sku, null);
                }
            }
        }
        #endregion AddSkuAlias

        #region AddSkuReplenishment

        /// <summary>
        /// 取出所有商品对应的补货配置
        /// </summary>
        /// <returns></returns>
        public List<sku_replenishment> GetAllSkuReplenishments() {
            // Flattens the replenishment rows of every cached owner and SKU, including rows
            // appended by Notify. SKUs cached with an empty list add nothing.
            return _skuReplenishment.SelectMany(n => n.Value).SelectMany(n => n.Value).ToList();
        }

        /// <summary>
        /// 取得SKU关系的全部缓存
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuIds"></param>
        /// <returns></returns>
        public Dictionary<string, List<sku_replenishment>> GetSkuReplenishments(string ownerId, string[] skuIds) {
            // Loads all missing SKUs in one batch first, so each per-SKU GetSkuReplenishment call
            // below is served from the cache. The ids must be distinct, because a repeated id
            // would make result.Add throw.
            Dictionary<string, List<sku_replenishment>> result = new Dictionary<string, List<sku_replenishment>>();
            AddSkuReplenishment(ownerId, skuIds);
            foreach(var sku in skuIds) {
                result.Add(sku, GetSkuReplenishment(ownerId, sku));
            }
            return result;
        }

        /// <summary>
        /// 添加商品对应的补货配置缓存
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuIds"></param>
        public void AddSkuReplenishment(string ownerId, string[] skuIds) {
            // Rows are grouped by SKU_ID, so one SKU can hold several replenishment rows. SKUs
            // without rows get an empty list, which lets Notify and GetSkuReplenishment find them
            // later.
            if (!_skuReplenishment.ContainsKey(ownerId)) {
                _skuReplenishment.Add(ownerId, new Dictionary<string, List<sku_replenishment>>());
            }
            Dictionary<string, List<sku_replenishment>> skuDic = _skuReplenishment[ownerId];

            string[] newSkuIds = skuIds.Where(n => !skuDic.ContainsKey(n)).ToArray();

            if(newSkuIds.Length > 0) {
                foreach(var group in _unity.Resolve<CrudRepository<sku_replenishment>>().GetByQuery(n => n.OWNER_ID == ownerId && newSkuIds.Contains(n.SKU_ID), true).GroupBy(n => n.SKU_ID)) {
                    skuDic.Add(group.Key, group.ToList());
                }
                foreach(var sku in newSkuIds.Where(n => !skuDic.ContainsKey(n)).ToArray()) {
                    skuDic.Add(sku, new List<sku_replenishment>());
                }
            }
        }

        #endregion

        #region AddSkuReplace
        /// <summary>
        /// 添加sku的替代规则缓存
        /// </summary>
        /// <param name="ownerId">货主号</param>
        /// <param name="skuIds">sku列</param>
        public void AddSkuReplace(string ownerId, string[] skuIds) {
            // Works in three steps: load the SKUs' rules, fetch every sku_replace row in the
            // rules' substitute code groups with one query, then give each SKU the rows of its own
            // group. Example: A has group G1, B has a rule without a group, and C has no rule. A
            // gets the G1 rows, while B and C get empty lists.
            if (!_skuReplace.ContainsKey(ownerId)) {
                _skuReplace.Add(ownerId, new Dictionary<string, List<sku_replace>>());
            }
            Dictionary<string, List<sku_replace>> skuDic = _skuReplace[ownerId];

            //当前未缓存的全部商品ID
            string[] newSkuIds = skuIds.Where(n => !skuDic.ContainsKey(n)).ToArray();

            if(newSkuIds.Length > 0) {
                // Never returns null here, because AddSkuRules always creates the owner entry. As
                // a side effect, the rules of these SKUs are also cached.
                var skuRules = GetSkuRules(ownerId, newSkuIds);
                var substituteCodeGroup = (from p in skuRules
                                           select p.SUBSTITUTE_CODE_GROUP).Distinct().RemoveNull();
                var replaces = _unity.Resolve<CrudRepository<sku_replace>>().GetByQuery(p => substituteCodeGroup.Contains(p.SUBSTITUTE_CODE_GROUP), true);
                // Rules with an empty or null group are skipped here. Their SKUs get an empty list
                // in the loop below.
                foreach(var rule in skuRules.Where(p => !(string.IsNullOrEmpty(p.SUBSTITUTE_CODE_GROUP)))) {
                    skuDic.Add(rule.SKU_ID, replaces.Where(n => n.SUBSTITUTE_CODE_GROUP == rule.SUBSTITUTE_CODE_GROUP).ToList());
                }

                foreach(var sku in newSkuIds.Where(n => !skuDic.ContainsKey(n)).ToArray()) {
                    skuDic.Add(sku, new List<sku_replace>()); //这里会新增全部无替代规则
                }
            }
        }

        #endregion

        #region AddLotTemplateDetails(string[] lotTemplateIds)

        /// <summary>
        /// No lock is taken. Found rows are grouped by LOT_TEMPLATE_ID, and any requested template
        /// without rows is stored as null so it is not queried again.
        /// </summary>
        public void AddLotTemplateDetails(string[] lotTemplateIds) {
            string[] newlotTemplateIds = lotTemplateIds.Where(n => !_lotTemplateDetail.ContainsKey(n)).ToArray();
            if(newlotTemplateIds.Length > 0) {
                foreach (var group in _unity.Resolve<CrudRepository<lot_template_detail>>()
                    .GetByQuery(n => newlotTemplateIds.Contains(n.LOT_TEMPLATE_ID), true).GroupBy(n => n.LOT_TEMPLATE_ID)) {
                    _lotTemplateDetail.Add(group.Key, group.ToList());
                }
                foreach (var sku in newlotTemplateIds.Where(n => !_lotTemplateDetail.ContainsKey(n)).ToArray()) {
                    _lotTemplateDetail.Add(sku, null);
                }
            }
        }
        #endregion AddBatchnoTemplates

        #region AddLotTemplateAttributes

        /// <summary>
        /// 添加Lot的属性信息到缓存中
        /// </summary>
        /// <param name="lotTemplateIds"></param>
        public void AddLotTemplateAttributes(string[] lotTemplateIds) {
            // Uses the untyped CrudRepositoryBase with a generic query.
            string[] newlotTemplateIds = lotTemplateIds.Where(n => !LotTemplateAttributes.ContainsKey(n)).ToArray();
            if(newlotTemplateIds.Length > 0) {
                var group = _unity.Resolve<CrudRepositoryBase>().GetByQuery<lot_template_attribute>(n => newlotTemplateIds
                    .Contains(n.LOT_TEMPLATE_ID), true).GroupBy(n => n.LOT_TEMPLATE_ID).ToArray();

                foreach(var attributes in group) {
                    LotTemplateAttributes.Add(attributes.Key, attributes.ToList());
                }

                //存在的下面没有查询到任何东西时赋值一个空List
                if(group.Length < newlotTemplateIds.Length) {
                    foreach(var sku in newlotTemplateIds.Where(n => !LotTemplateAttributes.ContainsKey(n)).ToArray()) {
                        LotTemplateAttributes.Add(sku, new List<lot_template_attribute>());
                    }
                }
            }
        }

        #endregion

        #region AddOwners

        /// <summary>
        /// 新增货主信息缓存
        /// </summary>
        /// <param name="ownerIds"></param>
        public void AddOwners(string[] ownerIds, bool isIgnoreCase = false) {
            // Deciding which ids are new uses the same case rule as GetOwner. The query uses the
            // ids as given, and the returned rows are keyed by OWNER_ID, upper-cased when
            // isIgnoreCase is set. Owners the query does not return are not cached.
            List<string> newOwnerIds = new List<string>();
            foreach (var ownerId in ownerIds) {
                var key = isIgnoreCase ? ownerId.ToUpper() : ownerId;
                if (!_owner.ContainsKey(key)) {
                    newOwnerIds.Add(ownerId);
                }
            }
            if (newOwnerIds.Count > 0) {
                foreach(var model in _unity.Resolve<CrudRepository<owner>>().GetByQuery(n => newOwnerIds.Contains(n.OWNER_ID), true)) {
                    _owner.Add(isIgnoreCase ? model.OWNER_ID.ToUpper() : model.OWNER_ID, model);
                }
            }
        }
        #endregion

        #region AddOwnerAltSettings

        /// <summary>
        /// Only active rows are read. Each requested owner ends with either its grouped rows or
        /// null.
        /// </summary>
        public void AddOwnerAltSettings(string[] ownerIds) {
            List<string> newOwnerIds = new List<string>();
            foreach (var ownerId in ownerIds) {
                if (!_ownerAltSettings.ContainsKey(ownerId)) {
                    newOwnerIds.Add(ownerId);
                }
            }
            if (newOwnerIds.Count > 0) {
                foreach(var group in _unity.Resolve<CrudRepository<owner_alr_setting>>().GetByQuery(n => newOwnerIds.Contains(n.OWNER_ID) && n.IS_ACTIVE == "Y", true).GroupBy(n => n.OWNER_ID)) {
                    _ownerAltSettings.Add(group.Key, group.ToList());
                }
                foreach(var ownerId in newOwnerIds.Where(n => !_ownerAltSettings.ContainsKey(n)).ToArray()) {
                    _ownerAltSettings.Add(ownerId, null);
                }
            }
        }
        #endregion GetOwnerRpSettings

        #region AddOwnerRpSettings

        /// <summary>
        /// Each new owner ends with either its grouped owner_rp_setting rows or null.
        /// AddOwnerRpSettingDetailByOwnerIds depends on every id having an entry afterwards.
        /// </summary>
        public void AddOwnerRpSettings(string[] ownerIds) {
            List<string> newOwnerIds = new List<string>();
            foreach (var ownerId in ownerIds) {
                if (!_ownerRpSettings.ContainsKey(ownerId)) {
                    newOwnerIds.Add(ownerId);
                }
            }
            if (newOwnerIds.Count > 0) {
                foreach(var group in _unity.Resolve<CrudRepository<owner_rp_setting>>().GetByQuery(n => newOwnerIds.Contains(n.OWNER_ID), true).GroupBy(n => n.OWNER_ID)) {
                    _ownerRpSettings.Add(group.Key, group.ToList());
                }
                foreach(var ownerId in newOwnerIds.Where(n => !_ownerRpSettings.ContainsKey(n)).ToArray()) {
                    _ownerRpSettings.Add(ownerId, null);
                }
            }
        }

        /// <summary>
        /// Loads the owners' settings first, collects the ORPS_GUID of every setting, and then
        /// loads all their details with one batch call.
        /// </summary>
        public void AddOwnerRpSettingDetailByOwnerIds(params string[] ownerIds) {
            AddOwnerRpSettings(ownerIds);
            List<string> list = new List<string>();
            foreach(var ownerId in ownerIds) {
                // Every id has an entry after AddOwnerRpSettings, so the indexer finds it. The
                // null check is needed because owners without settings are stored as null.
                List<owner_rp_setting> settings = _ownerRpSettings[ownerId];
                if(settings != null && settings.Count > 0) {
                    list.AddRange(settings.Select(n => n.ORPS_GUID));
                }
            }
            AddOwnerRpSettingDetails(list.Distinct().ToArray());
        }
        #endregion

        #region AddOwnerRpSettingDetails

        /// <summary>
        /// Keyed by ORPS_GUID. Unlike most owner setting caches, a GUID without rows gets an empty
        /// list rather than null.
        /// </summary>
        public void AddOwnerRpSettingDetails(params string[] orpsGuids) {
            List<string> newIds = new List<string>();
            foreach (var orpsGuid in orpsGuids) {
                if (!_ownerRpSettingDetails.ContainsKey(orpsGuid)) {
                    newIds.Add(orpsGuid);
                }
            }
            if (newIds.Count > 0) {
                foreach(var group in _unity.Resolve<CrudRepository<owner_rp_setting_list>>().GetByQuery(n => newIds.Contains(n.ORPS_GUID), true).GroupBy(n => n.ORPS_GUID)) {
                    _ownerRpSettingDetails.Add(group.Key, group.ToList());
                }
                foreach(var orpsGuid in newIds.Where(n => !_ownerRpSettingDetails.ContainsKey(n)).ToArray()) {
                    _ownerRpSettingDetails.Add(orpsGuid, new List<owner_rp_setting_list>());
                }
            }
        }
        #endregion

        #region AddOwnerOpSettings

        /// <summary>
        /// Each new owner ends with either its grouped owner_op_setting rows or null.
        /// </summary>
        public void AddOwnerOpSettings(string[] ownerIds) {
            List<string> newOwnerIds = new List<string>();
            foreach (var ownerId in ownerIds) {
                if (!_ownerOpSettings.ContainsKey(ownerId)) {
                    newOwnerIds.Add(ownerId);
                }
            }
            if (newOwnerIds.Count > 0) {
                foreach(var group in _unity.Resolve<CrudRepository<owner_op_setting>>().GetByQuery(n => newOwnerIds.Contains(n.OWNER_ID), true).GroupBy(n => n.OWNER_ID)) {
                    _ownerOpSettings.Add(group.Key, group.ToList());
                }
                foreach(var ownerId in newOwnerIds.Where(n => !_ownerOpSettings.ContainsKey(n)).ToArray()) {
                    _ownerOpSettings.Add(ownerId, null);
                }
            }
        }
        #endregion

        #region AddOwnerOpSettingUdfs

        /// <summary>
        /// Keyed by OOPS_GUID. A GUID without owner_op_setting_udf rows is stored as null.
        /// </summary>
        public void AddOwnerOpSettingUdfs(string[] oopsGuids) {
            List<string> newGuids = new List<string>();
            foreach (var guid in oopsGuids) {
                if (!_ownerOpSettingUdfs.ContainsKey(guid)) {
                    newGuids.Add(guid);
                }
            }
            if (newGuids.Count > 0) {
                foreach(var group in _unity.Resolve<CrudRepository<owner_op_setting_udf>>().GetByQuery(n => newGuids.Contains(n.OOPS_GUID), true).GroupBy(n => n.OOPS_GUID)) {
                    _ownerOpSettingUdfs.Add(group.Key, group.ToList());
                }
                foreach(var guid in newGuids.Where(n => !_ownerOpSettingUdfs.ContainsKey(n)).ToArray()) {
                    _ownerOpSettingUdfs.Add(guid, null);
                }
            }
        }
        #endregion

        #region AddOwnerOpSettingLists

        /// <summary>
        /// Keyed by OOPS_GUID. A GUID without owner_op_setting_list rows is stored as null.
        /// </summary>
        public void AddOwnerOpSettingLists(string[] oopsGuids) {
            List<string> newGuids = new List<string>();
            foreach (var guid in oopsGuids) {
                if (!_ownerOpSettingLists.ContainsKey(guid)) {
                    newGuids.Add(guid);
                }
            }
            if (newGuids.Count > 0) {
                foreach(var group in _unity.Resolve<CrudRepository<owner_op_setting_list>>().GetByQuery(n => newGuids.Contains(n.OOPS_GUID), true).GroupBy(n => n.OOPS_GUID)) {
                    _ownerOpSettingLists.Add(group.Key, group.ToList());
                }
                foreach(var guid in newGuids.Where(n => !_ownerOpSettingLists.ContainsKey(n)).ToArray()) {
                    _ownerOpSettingLists.Add(guid, null);
                }
            }
        }
        #endregion

        #region AddOwnerOpSettingFilters

        /// <summary>
        /// Keyed by OOPS_GUID. A GUID without owner_op_setting_filter rows is stored as null.
        /// </summary>
        public void AddOwnerOpSettingFilters(string[] oopsGuids) {
            List<string> newGuids = new List<string>();
            foreach (var guid in oopsGuids) {
                if (!_ownerOpSettingFilters.ContainsKey(guid)) {
                    newGuids.Add(guid);
                }
            }
            if (newGuids.Count > 0) {
                foreach(var group in _unity.Resolve<CrudRepository<owner_op_setting_filter>>().GetByQuery(n => newGuids.Contains(n.OOPS_GUID), true).GroupBy(n => n.OOPS_GUID)) {
                    _ownerOpSettingFilters.Add(group.Key, group.ToList());
                }
                foreach(var guid in newGuids.Where(n => !_ownerOpSettingFilters.ContainsKey(n)).ToArray()) {
                    _ownerOpSettingFilters.Add(guid, null);
                }
            }
        }
        #endregion

        #region AddOwnerWorkSettings

        /// <summary>
        /// Appends the setting only when the owner's list has none with this SETTING_ID. Other
        /// settings already cached for the owner stay untouched.
        /// </summary>
        public void AddOwnerWorkSettings(string ownerId, string settingId) {
            if (!_ownerWorkSettings.ContainsKey(ownerId)) {
                _ownerWorkSettings.Add(ownerId, new List<owner_work_setting>());
            }
            List<owner_work_setting> work = _ownerWorkSettings[ownerId];
            owner_work_setting ws = work.FirstOrDefault(n => n.SETTING_ID == settingId);
            if(ws == null) {
                // 取得缓存信息（由其它代码取得信息时可共通化，现暂时只有此处使用）
                ws = CacheMethod.GetSetting(settingId, ownerId, _unity);
                work.Add(ws);
            }
        }
        #endregion AddOwnerOpSettings

        #region GetSkus

        /// <summary>
        /// 取得商品信息
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuIds">null或者空表示全部SKU</param>
        /// <returns>返回查询的不存在的sku记录</returns>
        public virtual List<sku> GetSkus(string ownerId, params string[] skuIds) {
            // With no ids, returns the owner's cached list itself, not a copy, or null if the
            // owner was never loaded. Changes a caller makes to that list change the cache.
            if(skuIds == null || skuIds.Length == 0) {
                if(!_skus.ContainsKey(ownerId)) {
                    return null;
                } else {
                    return _skus[ownerId];
                }
            }
            // 补全缺少的信息
            if(!_skus.ContainsKey(ownerId)) {
                AddSkus(ownerId, skuIds);
            }

            // The result is a new list in cache order. When it is short of the requested count,
            // only the ids it lacks are fetched and appended. Example: requested [A, B] with A
            // cached gives [A], B is queried, and B is added if found.
            List<sku> list = _skus[ownerId].Where(n => skuIds.Contains(n.SKU_ID)).ToList();
            if(list.Count != skuIds.Length) {
                var serachSkus = skuIds.Except(list.Select(n => n.SKU_ID)).ToArray();
                AddSkus(ownerId, serachSkus);
                list.AddRange(_skus[ownerId].Where(n => serachSkus.Contains(n.SKU_ID)));
            }

            return list;
        }
        #endregion GetSkus

        #region GetValidationRuleDetails

        /// <summary>
        /// 获取ValidationRule的详细规则
        /// </summary>
        /// <param name="validationInReleId"></param>
        /// <returns></returns>
        public List<validation_in_rule_detail> GetValidationRuleDetails(string validationInReleId) {
            // A null or empty id returns null without caching. Any other id is queried once and
            // its result kept.
            if(string.IsNullOrEmpty(validationInReleId)) { return null; }

            if(!_validationRuleDetails.ContainsKey(validationInReleId)) {
                AddValidationRuleDetails(validationInReleId);
            }
            return _validationRuleDetails[validationInReleId];
        }

        /// <summary>
        /// Queries every detail row of the one rule. The result is stored as returned, so an id
        /// with no rows keeps whatever the repository gave for an empty match.
        /// </summary>
        private void AddValidationRuleDetails(string validationInReleId) {
            if(!_validationRuleDetails.ContainsKey(validationInReleId)) {
                var validaionRule = _unity.Resolve<CrudRepository<validation_in_rule_detail>>();
                _validationRuleDetails.Add(validationInReleId, validaionRule.GetByQuery(n => n.VALIDATION_IN_RULE_ID == validationInReleId, true));
            }
        }
        #endregion

        #region GetValidationRuleOFilters

        public List<validation_in_rule_o_filter> GetValidationRuleOFilters(string validationInRuleId) {
            // A null or empty id returns null. Any other id is queried once, and its filter rows
            // are cached under it.
            if(string.IsNullOrEmpty(validationInRuleId)) { return null; }

            if(!_validationRuleOFilters.ContainsKey(validationInRuleId)) {
                AddValidationRuleOFilters(validationInRuleId);
            }
            return _validationRuleOFilters[validationInRuleId];
        }

        private void AddValidationRuleOFilters(string validationInReleId) {
            if(!_validationRuleOFilters.ContainsKey(validationInReleId)) {
                var valRuleoFilter = _unity.Resolve<CrudRepositoryBase>();
                _validationRuleOFilters.Add(validationInReleId, valRuleoFilter.GetByQuery<validation_in_rule_o_filter>(n => n.VALIDATION_IN_RULE_ID == validationInReleId, true));
            }
        }
        #endregion

        #region GetValidationRuleSkuFilters

        public List<validation_in_rule_sku_filter> GetValidationRuleSkuFilters(string validationInRuleId) {
            // A null or empty id returns null. Any other id is queried once, and its SKU filter
            // rows are cached under it.
            if(string.IsNullOrEmpty(validationInRuleId)) { return null; }

            if(!_validationRuleSkuFilters.ContainsKey(validationInRuleId)) {
                AddValidationRuleSkuFilters(validationInRuleId);
            }
            return _validationRuleSkuFilters[validationInRuleId];
        }

        private void AddValidationRuleSkuFilters(string validationInRuleId) {
            if(!_validationRuleSkuFilters.ContainsKey(validationInRuleId)) {
                var repo = _unity.Resolve<CrudRepositoryBase>();
                _validationRuleSkuFilters.Add(validationInRuleId, repo.GetByQuery<validation_in_rule_sku_filter>(n => n.VALIDATION_IN_RULE_ID == validationInRuleId, true));
            }
        }
        #endregion


        #region GetValidationOtRuleDetails

        /// <summary>
        /// 获取ValidationOtRule的详细规则
        /// </summary>
        /// <param name="validationOtRuleId"></param>
        /// <returns></returns>
        public List<validation_ot_rule_detail> GetValidationOtRuleDetails(string validationOtRuleId) {
            // Works like GetValidationRuleDetails but for outbound rules, keyed by
            // VALIDATION_OT_RULE_ID.
            if(string.IsNullOrEmpty(validationOtRuleId)) { return null; }

            if(!_validationOTRuleDetails.ContainsKey(validationOtRuleId)) {
                AddValidationOtRuleDetails(validationOtRuleId);
            }
            return _validationOTRuleDetails[validationOtRuleId];
        }

        private void AddValidationOtRuleDetails(string validationOtRuleId) {
            if(!_validationOTRuleDetails.ContainsKey(validationOtRuleId)) {
                var valRuleoFilter = _unity.Resolve<CrudRepository<validation_ot_rule_detail>>();
                _validationOTRuleDetails.Add(validationOtRuleId, valRuleoFilter.GetByQuery(n => n.VALIDATION_OT_RULE_ID == validationOtRuleId, true));
            }
        }
        #endregion

        #region GetValidationOtRuleOFilters

        /// <summary>
        /// A null or empty id returns null. Any other id is queried once, and its filter rows are
        /// cached under it.
        /// </summary>
        public List<validation_ot_rule_o_filter> GetValidationOtRuleOFilters(string validationOtRuleId) {
            if(string.IsNullOrEmpty(validationOtRuleId)) { return null; }

            if(!_validationOTRuleOFilters.ContainsKey(validationOtRuleId)) {
                AddValidationOtRuleOFilters(validationOtRuleId);
            }
            return _validationOTRuleOFilters[validationOtRuleId];
        }

        private void AddValidationOtRuleOFilters(string validationOtRuleId) {
            if(!_validationOTRuleOFilters.ContainsKey(validationOtRuleId)) {
                var valRuleoFilter = _unity.Resolve<CrudRepositoryBase>();
                _validationOTRuleOFilters.Add(validationOtRuleId, valRuleoFilter.GetByQuery<validation_ot_rule_o_filter>(n => n.VALIDATION_OT_RULE_ID == validationOtRuleId, true));
            }
        }
        #endregion

        #region GetValidationOtRuleSkuFilters

        /// <summary>
        /// A null or empty id returns null. Any other id is queried once, and its SKU filter rows
        /// are cached under it.
        /// </summary>
        public List<validation_ot_rule_sku_filter> GetValidationOtRuleSkuFilters(string validationOtRuleId) {
            if(string.IsNullOrEmpty(validationOtRuleId)) { return null; }

            if(!_validationOTRuleSkuFilters.ContainsKey(validationOtRuleId)) {
                AddValidationOtRuleSkuFilters(validationOtRuleId);
            }
            return _validationOTRuleSkuFilters[validationOtRuleId];
        }

        private void AddValidationOtRuleSkuFilters(string validationOtRuleId) {
            if(!_validationOTRuleSkuFilters.ContainsKey(validationOtRuleId)) {
                var valRuleoFilter = _unity.Resolve<CrudRepositoryBase>();
                _validationOTRuleSkuFilters.Add(validationOtRuleId, valRuleoFilter.GetByQuery<validation_ot_rule_sku_filter>(n => n.VALIDATION_OT_RULE_ID == validationOtRuleId, true));
            }
        }
        #endregion

        #region GetOwnerInvSettings

        /// <summary>
        /// 获取INV策略配置
        /// </summary>
        /// <returns></returns>
        public List<owner_inv_setting> GetOwnerInvSettings(string ownerId) {
            // A null or empty owner returns null. The single-string overload called here loads
            // owner_inv_setting rows by OWNER_ID, while the array overload of the same name loads
            // owner_inv_setting_list rows.
            if(string.IsNullOrEmpty(ownerId)) { return null; }

            if(!_ownerInvSettings.ContainsKey(ownerId)) {
                AddOwnerInvSettingLists(ownerId);
            }
            return _ownerInvSettings[ownerId];
        }

        private void AddOwnerInvSettingLists(string ownerId) {
            if(!_ownerInvSettings.ContainsKey(ownerId)) {
                var invStrategy = _unity.Resolve<CrudRepositoryBase>();
                _ownerInvSettings.Add(ownerId, invStrategy.GetByQuery<owner_inv_setting>(n => n.OWNER_ID == ownerId, true));
            }
        }
        #endregion

        #region  GetOwnerInvSettingLists

        /// <summary>
        /// 获取INV_PS_GUID符合条件的list。
        /// 由于前端请求参数OWNER_ID和APPLICATION_AREA是必输项，所以视为INV_PS_GUID唯一键。
        /// </summary>
        public List<owner_inv_setting_list> GetOwnerInvSettingLists(string invpsGuid) {
            // Uses the array overload and returns null for a GUID that has no list rows. That null
            // is cached.
            if(!_ownerInvSettingLists.ContainsKey(invpsGuid)) {
                AddOwnerInvSettingLists(new string[] { invpsGuid });
            }
            return _ownerInvSettingLists[invpsGuid];
        }

        /// <summary>
        /// Keyed by INV_PS_GUID. Each new GUID ends with either its grouped rows or null.
        /// </summary>
        public void AddOwnerInvSettingLists(string[] invpsGuids) {
            List<string> newGuids = new List<string>();
            foreach(var guid in invpsGuids) {
                if(!_ownerInvSettingLists.ContainsKey(guid)) {
                    newGuids.Add(guid);
                }
            }
            if(newGuids.Count > 0) {
                foreach(var group in _unity.Resolve<CrudRepository<owner_inv_setting_list>>().GetByQuery(n => newGuids.Contains(n.INV_PS_GUID), true).GroupBy(n => n.INV_PS_GUID)) {
                    _ownerInvSettingLists.Add(group.Key, group.ToList());
                }
                foreach(var guid in newGuids.Where(n => !_ownerInvSettingLists.ContainsKey(n)).ToArray()) {
                    _ownerInvSettingLists.Add(guid, null);
                }
            }
        }
        #endregion

        #region Notify
        /// <summary>
        /// Adds the row only to a list that is already cached, so the cache shows a change without
        /// reloading. If the owner or SKU has not been loaded, the row is dropped. The next load
        /// then reads the database, which includes the row if it was saved.
        /// </summary>
        public void Notify(sku_replenishment skuRep) {
            if(skuRep == null || string.IsNullOrEmpty(skuRep.OWNER_ID) || string.IsNullOrEmpty(skuRep.SKU_ID)) { return; }
            if(!_skuReplenishment.ContainsKey(skuRep.OWNER_ID)) {
                return;
            }
            if(!_skuReplenishment[skuRep.OWNER_ID].ContainsKey(skuRep.SKU_ID)) {
                return;
            }
            _skuReplenishment[skuRep.OWNER_ID][skuRep.SKU_ID].Add(skuRep);
        }
        #endregion

        #region GetRegisterFirstOwner
        /// <summary>
        /// Reads the cache only and never queries. It returns null when no owner is cached, whereas
        /// GetFirstOwner loads an active owner in that case.
        /// </summary>
        public owner GetRegisterFirstOwner() {
            return _owner.Values.FirstOrDefault();
        }
        #endregion

        #region 提供给GetUniqueOwnerInfo方法判断一个货主缓存下是否只缓存着一个唯一货主的信息
        //提供给GetUniqueOwnerInfo判断生成的regOwnerId
        private string regOwnerId = null;
        private List<string> regSkuIds = null;
        /// <summary>
        /// Stores the list reference as given, so later changes to it by the caller are visible
        /// through GetRegisterSkuIds.
        /// </summary>
        public void SetRegisterSkuIds(string ownerId, List<string> skuIds) {
            regOwnerId = ownerId;
            regSkuIds = skuIds;
        }
        /// <summary>
        /// Clears both overrides, so the register getters fall back to the cached owners and SKUs.
        /// </summary>
        public void ClearRegisterSkuIds() {
            regOwnerId = null;
            regSkuIds = null;
        }
        /// <summary>
        /// The fallback returns the first cached owner key, which is upper-cased if that owner was
        /// cached with isIgnoreCase.
        /// </summary>
        public string GetRegisterFirstOwnerId() {
            if(regOwnerId != null) {
                return regOwnerId;
            }
            return _owner.Keys.FirstOrDefault();
        }

        /// <summary>
        /// Once set, regSkuIds is returned whatever ownerId is passed. Otherwise the owner must be
        /// in both the owner cache and the SKU cache, or an empty list is returned.
        /// </summary>
        public List<string> GetRegisterSkuIds(string ownerId) {
            if(regSkuIds != null) {
                return regSkuIds;
            }
            if(!_owner.ContainsKey(ownerId) || !_skus.ContainsKey(ownerId)) {
                return new List<string>();
            }
            return _skus[ownerId].Select(n => n.SKU_ID).ToList();
        }

        #endregion 提供给GetUniqueOwnerInfo方法判断一个货主缓存下是否只缓存着一个唯一货主的信息

        /// <summary>
        /// A null list and an empty list both give null. Otherwise the first row in stored order
        /// that satisfies func is returned.
        /// </summary>
        public owner_rp_setting_udf GetOwnerRpSettingUdf(string orpsGuid, Func<owner_rp_setting_udf, bool> func) {
            var list = GetOwnerRpSettingUdfs(orpsGuid);
            if(list == null || list.Count == 0) {
                return null;
            }
            return list.FirstOrDefault(func);
        }
        public List<owner_rp_setting_udf> GetOwnerRpSettingUdfs(string orpsGuid) {
            if(!_ownerOpSettings.ContainsKey(orpsGuid)) {
                AddOwnerRpSettingUdfs(new string[] { orpsGuid });
            }
            return _ownerRpSettingUdfs[orpsGuid];
        }

        /// <summary>
        /// Keyed by ORPS_GUID. A GUID without owner_rp_setting_udf rows is stored as null.
        /// </summary>
        public void AddOwnerRpSettingUdfs(string[] orpsGuids) {
            List<string> newGuids = new List<string>();
            foreach(var guid in orpsGuids) {
                if(!_ownerRpSettingUdfs.ContainsKey(guid)) {
                    newGuids.Add(guid);
                }
            }
            if(newGuids.Count > 0) {
                foreach(var group in _unity.Resolve<CrudRepository<owner_rp_setting_udf>>().GetByQuery(n => newGuids.Contains(n.ORPS_GUID), true).GroupBy(n => n.ORPS_GUID)) {
                    _ownerRpSettingUdfs.Add(group.Key, group.ToList());
                }
                foreach(var guid in newGuids.Where(n => !_ownerRpSettingUdfs.ContainsKey(n)).ToArray()) {
                    _ownerRpSettingUdfs.Add(guid, null);
                }
            }
        }

        /// <summary>
        /// 根据组号获取lot的属性
        /// </summary>
        public List<lot_attribute_code> GetLotAttributeCodes(string groupId) {
            // Returns null for a group that has no attribute codes, and that null is cached.
            if(!_lotAttributeCode.ContainsKey(groupId)) {
                AddLotAttributeCodes(new string[] { groupId });
            }
            return _lotAttributeCode[groupId];
        }

        /// <summary>
        /// Found rows are grouped by GROUP_ID. Requested groups that the query did not return are
        /// stored as null.
        /// </summary>
        public void AddLotAttributeCodes(string[] groupIds) {
            string[] newGroupIds = groupIds.Where(n => !_lotAttributeCode.ContainsKey(n)).ToArray();
            if(newGroupIds.Length > 0) {
                foreach(var group in _unity.Resolve<CrudRepository<lot_attribute_code>>().GetByQuery(n => newGroupIds.Contains(n.GROUP_ID), true).GroupBy(n => n.GROUP_ID)) {
                    _lotAttributeCode.Add(group.Key, group.ToList());
                }
                foreach(var groupId in newGroupIds.Where(n => !_lotAttributeCode.ContainsKey(n)).ToArray()) {
                    _lotAttributeCode.Add(groupId, null);
                }
            }
        }

        /// <summary>
        /// Matches on SKU and vendor together. The reload step queries only if the SKU has no
        /// cached rows at all. Example: if S1 has cached rows only for vendor V1, asking for S1
        /// with V2 returns null without a query.
        /// </summary>
        public sku_related_vendor GetSkuRelatedVendor(string ownerId, string skuId, string vendorId) {
            if(!_skuRelatedVendors.ContainsKey(ownerId)) {
                AddSkuRelatedVendors(ownerId, new string[] { skuId });
            }
            if(_skuRelatedVendors.ContainsKey(ownerId)) {
                sku_related_vendor model = _skuRelatedVendors[ownerId].FirstOrDefault(n => n.SKU_ID == skuId && n.VENDOR_ID == vendorId);
                if(model == null) {
                    AddSkuRelatedVendors(ownerId, new string[] { skuId });
                    if(_skuRelatedVendors.ContainsKey(ownerId)) {
                        model = _skuRelatedVendors[ownerId].FirstOrDefault(n => n.SKU_ID == skuId && n.VENDOR_ID == vendorId);
                    } else {
                        return null;
                    }
                }
                return model;
            } else {
                return null;
            }
        }
        /// <summary>
        /// Follows the same steps as AddSkus. A SKU is treated as loaded once any of its vendor
        /// rows is cached.
        /// </summary>
        public void AddSkuRelatedVendors(string ownerId, string[] skuIds) {
            if(!_skuRelatedVendors.ContainsKey(ownerId)) {
                _skuRelatedVendors.Add(ownerId, new List<sku_related_vendor>());
            }
            lock(lockObj) {
                var _skuResl = _unity.Resolve<CrudRepository<sku_related_vendor>>();
                List<string> existSkuIds = _skuRelatedVendors[ownerId].Select(n => n.SKU_ID).ToList();
                string[] newSkuIds = skuIds.Where(n => !existSkuIds.Contains(n)).ToArray();
                if(newSkuIds.Length > 0) {
                    List<sku_related_vendor> skus = _skuResl.GetByQuery(n => n.OWNER_ID == ownerId && newSkuIds.Contains(n.SKU_ID), true);
                    _skuRelatedVendors[ownerId].AddRange(skus);
                }
            }
        }

        /// <summary>
        /// 获取SKUExtend缓存中的单件信息
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        public List<sku_extend> GetSkuExtends(string ownerId, string skuId) {
            // Returns an empty list for a SKU without extend rows. That empty list is cached, so
            // the SKU is not queried again.
            if(!_skuExtends.ContainsKey(ownerId)) {
                AddSkuExtends(ownerId, new string[] { skuId });
            }
            if(!_skuExtends[ownerId].ContainsKey(skuId)) {
                AddSkuExtends(ownerId, new string[] { skuId });
            }
            return _skuExtends[ownerId][skuId];
        }

        /// <summary>
        /// 添加SKUExtend信息到缓存中
        /// </summary>
        /// <param name="ownerId">货主ID</param>
        /// <param name="skuIds">skuID</param>
        public void AddSkuExtends(string ownerId, string[] skuIds) {
            // Rows are grouped by SKU_ID, so one SKU can hold several extend rows. Requested SKUs
            // without rows get empty lists.
            if(!_skuExtends.ContainsKey(ownerId)) {
                _skuExtends.Add(ownerId, new Dictionary<string, List<sku_extend>>());
            }
            Dictionary<string, List<sku_extend>> skuDic = _skuExtends[ownerId];

            List<string> newSkuIds = skuIds.Where(n => !skuDic.ContainsKey(n)).ToList();
            if(StringHelper.IsEmpty(newSkuIds)) { return; }

            foreach(var group in _unity.Resolve<CrudRepositoryBase>().GetByQuery<sku_extend>(n => n.OWNER_ID == ownerId && newSkuIds.Contains(n.SKU_ID), true).GroupBy(n => n.SKU_ID)) {
                skuDic.Add(group.Key, group.ToList());
            }
            foreach(var sku in newSkuIds.Where(n => !skuDic.ContainsKey(n)).ToArray()) {
                skuDic.Add(sku, new List<sku_extend>());
            }
        }
        #endregion
    }
}
