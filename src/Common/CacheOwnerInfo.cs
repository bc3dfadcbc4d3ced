/*
 * Keeps lazily filled in-memory caches of owner and SKU master data and owner-level settings, so
 * repeated lookups on one instance reuse rows already loaded. Each public Get method checks its
 * dictionary, calls the matching Add loader on a miss, and then reads the dictionary again; most
 * single-SKU lookups load once more when the owner is cached but the requested SKU is not.
 * RegisterSku stores a current owner and SKU that BuildDTO combines into one SkuEditDTO, while
 * SetRegisterSkuIds holds a separate owner and SKU list for the GetRegister methods. All calls on
 * an instance share these dictionaries, and nothing here removes entries from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Helper;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common
{
    #region 缓存帮助类
    /// <summary>
    /// 缓存货主基本信息
    /// </summary>
    public partial class CacheOwnerInfo
    {
        /// <summary>
        /// Not read by any method in this part of the class.
        /// </summary>
        private const int LargeSkuCount = 1000; // big sku count.
        /// <summary>
        /// Work context held for the whole lifetime of the cache; AddOwnerWorkSettings passes it to
        /// CacheMethod.GetSetting.
        /// </summary>
        private readonly IWmsWorkContext _unity;
        /// <summary>
        /// Owners keyed by owner id, or by the upper-cased id when GetOwner is called with
        /// isIgnoreCase set.
        /// </summary>
        private Dictionary<string, owner> _owner;
        /// <summary>
        /// SKU rows per owner id; GetSku, GetSkus and GetRegisterSkuIds search the list linearly by
        /// SKU_ID.
        /// </summary>
        private Dictionary<string, List<sku>> _skus;
        /// <summary>
        /// SKU location rows per owner id, searched by SKU_ID in GetSkuLoc.
        /// </summary>
        private Dictionary<string, List<sku_loc>> _skuLocs;
        /// <summary>
        /// SKU rule rows per owner id; one SKU id may match several rows, which
        /// GetSkuRules(ownerId, skuIds) has to allow for.
        /// </summary>
        private Dictionary<string, List<sku_rule>> _skuRules;
        /// <summary>
        /// Keyed by owner id, then by SKU id, holding at most one udf row per SKU.
        /// </summary>
        private Dictionary<string, Dictionary<string, sku_udf>> _skuUdfs;
        /// <summary>
        /// Keyed by owner id, then by SKU id, holding at most one barcode row per SKU.
        /// </summary>
        private Dictionary<string, Dictionary<string, sku_barcode>> _skuBarcodes;
        /// <summary>
        /// Keyed by owner id, then by SKU id, holding at most one alias row per SKU.
        /// </summary>
        private Dictionary<string, Dictionary<string, sku_alias>> _skuAlias;
        /// <summary>
        /// Keyed by owner id, then by SKU id, holding a list of replenishment rows; Notify appends
        /// to these lists.
        /// </summary>
        private Dictionary<string, Dictionary<string, List<sku_replenishment>>> _skuReplenishment;
        private Dictionary<string, List<owner_alr_setting>> _ownerAltSettings;
        /// <summary>
        /// Work settings per owner id, matched by SETTING_ID; AddOwnerWorkSettings fills them one
        /// setting at a time.
        /// </summary>
        private Dictionary<string, List<owner_work_setting>> _ownerWorkSettings;
        /// <summary>
        /// Lot template detail rows keyed by lot template id, not by owner.
        /// </summary>
        private Dictionary<string, List<lot_template_detail>> _lotTemplateDetail;
        /// <summary>
        /// Created on first use through LotTemplateAttributes rather than in the constructor.
        /// </summary>
        private Dictionary<string, List<lot_template_attribute>> _lotTemplateAttribute;
        private Dictionary<string, List<owner_rp_setting>> _ownerRpSettings;
        /// <summary>
        /// Detail rows keyed by the ORPS_GUID of an owner_rp_setting, not by owner id.
        /// </summary>
        private Dictionary<string, List<owner_rp_setting_list>> _ownerRpSettingDetails;
        /// <summary>
        /// Keyed by ORPS_GUID, like _ownerRpSettingDetails.
        /// </summary>
        private Dictionary<string, List<owner_rp_setting_udf>> _ownerRpSettingUdfs;
        private Dictionary<string, List<owner_op_setting>> _ownerOpSettings;
        /// <summary>
        /// This field and the next two are keyed by oopsGuid rather than by owner id.
        /// </summary>
        private Dictionary<string, List<owner_op_setting_udf>> _ownerOpSettingUdfs;
        private Dictionary<string, List<owner_op_setting_list>> _ownerOpSettingLists;
        private Dictionary<string, List<owner_op_setting_filter>> _ownerOpSettingFilters;
        /// <summary>
        /// The six validation caches from here on are keyed by the validation rule id that their
        /// getters receive.
        /// </summary>
        private Dictionary<string, List<validation_in_rule_detail>> _validationRuleDetails;
        private Dictionary<string, List<validation_in_rule_o_filter>> _validationRuleOFilters;
        private Dictionary<string, List<validation_in_rule_sku_filter>> _validationRuleSkuFilters;
        private Dictionary<string, List<validation_ot_rule_detail>> _validationOTRuleDetails;
        private Dictionary<string, List<validation_ot_rule_o_filter>> _validationOTRuleOFilters;
        private Dictionary<string, List<validation_ot_rule_sku_filter>> _validationOTRuleSkuFilters;
        private Dictionary<string, List<owner_inv_setting>> _ownerInvSettings;
        /// <summary>
        /// Keyed by invpsGuid, as read by GetOwnerInvSettingLists.
        /// </summary>
        private Dictionary<string, List<owner_inv_setting_list>> _ownerInvSettingLists;
        /// <summary>
        /// Built DTOs keyed by "ownerId|skuId"; left null until the first BuildDTO call on a
        /// registered instance.
        /// </summary>
        private Dictionary<string, SkuEditDTO> _skuDTOs;
        /// <summary>
        /// Lot attribute codes keyed by group id.
        /// </summary>
        private Dictionary<string, List<lot_attribute_code>> _lotAttributeCode;
        /// <summary>
        /// Related vendor rows per owner id, matched on both SKU_ID and VENDOR_ID.
        /// </summary>
        private Dictionary<string, List<sku_related_vendor>> _skuRelatedVendors;
        /// <summary>
        /// Keyed by owner id, then by SKU id, holding a list of extend rows per SKU.
        /// </summary>
        private Dictionary<string, Dictionary<string, List<sku_extend>>> _skuExtends;
        /// <summary>
        /// Keyed by owner id, then by SKU id, holding a list of replacement rows per SKU.
        /// </summary>
        private Dictionary<string, Dictionary<string, List<sku_replace>>> _skuReplace;
        /// <summary>
        /// Current owner set by RegisterSku and read by BuildDTO; IsRegistered does not check it.
        /// </summary>
        private string ownerId;
        /// <summary>
        /// Current SKU set by RegisterSku; a null or empty value makes IsRegistered false and
        /// BuildDTO return null.
        /// </summary>
        private string skuId;
        private static object lockObj = new object();

        /// <summary>
        /// Static, so the five control-kind texts are looked up once when the type is initialised
        /// and then shared by every instance.
        /// </summary>
        public static Dictionary<EnumEditControl, string> editControlTipDic = new Dictionary<EnumEditControl, string>()
        {
            { EnumEditControl.Text, C.R("Common_000001") },
            { EnumEditControl.Number, C.R("Common_000002") },
            { EnumEditControl.Date, C.R("Common_000003") },
            { EnumEditControl.DropDown, C.R("Common_000004") },
            { EnumEditControl.CheckBox, C.R("Common_000005") }
        };

        /// <summary>
        /// Only stores the pair and loads no data; BuildDTO reads it on its next call.
        /// </summary>
        public void RegisterSku(string ownerId, string skuId)
        {
            this.ownerId = ownerId;
            this.skuId = skuId;
        }

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="unity"></param>
        public CacheOwnerInfo(IWmsWorkContext unity)
        {
            // Every cache dictionary is created empty here except _skuDTOs and
            // _lotTemplateAttribute, which are created the first time they are used.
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
        /// 根据当前货主，SKU构建成DTO
        /// </summary>
        /// <returns></returns>
        public SkuEditDTO BuildDTO()
        {
            // Without a registered SKU, no cache is touched and null is returned.
            if (IsRegistered)
            {
                // 数据还未创建
                if (_skuDTOs == null)
                {
                    _skuDTOs = new Dictionary<string, SkuEditDTO>();
                }
                // The DTO cache is keyed by ownerId and skuId together, so owners sharing a skuId
                // each get their own DTO.
                var dtoKey = ownerId + "|" + skuId;
                if (!_skuDTOs.ContainsKey(dtoKey))
                {
                    // Goes through the same lazy load as any other caller, so building a DTO can
                    // fill _skus for the owner.
                    var m = this.GetSku(ownerId, skuId);
                    if (m == null)
                    {
                        // Nothing is cached for a missing SKU, so the next call with the same pair
                        // tries the load again.
                        return null;
                    }
                    // 创建数据
                    var dto = new SkuEditDTO();
                    // The base SKU is mapped first, then alias, barcode, rule and udf are written
                    // onto the same object in that order; each of those four getters indexes its
                    // dictionary directly, with no null fallback.
                    WmsAutoMapper.Mapper.Map<sku, SkuEditDTO>(m, dto);
                    WmsAutoMapper.Mapper.Map<sku_alias, SkuEditDTO>(GetSkuAlias(ownerId, skuId), dto);
                    WmsAutoMapper.Mapper.Map<sku_barcode, SkuEditDTO>(GetSkuBarcode(ownerId, skuId), dto);
                    WmsAutoMapper.Mapper.Map<sku_rule, SkuEditDTO>(GetSkuRule(ownerId, skuId), dto);
                    WmsAutoMapper.Mapper.Map<sku_udf, SkuEditDTO>(GetSkuUdf(ownerId, skuId), dto);
                    // The DTO is built only once per owner and skuId, so later changes to the
                    // cached entities do not show in it.
                    _skuDTOs.Add(dtoKey, dto);
                }
                // Later calls for the same pair return this same instance, so changes a caller
                // makes to it are seen by every later caller.
                return _skuDTOs[dtoKey];
            }
            return null;
        }

        /// <summary>
        /// 获取缓存的货主数据
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="isIgnoreCase"></param>
        /// <returns></returns>
        public owner GetOwner(string ownerId, bool isIgnoreCase = false)
        {
            var dicKey = string.Empty;
            if (isIgnoreCase)
            {
                // With isIgnoreCase set, "ab" and "AB" both look up key "AB", but the loader still
                // receives the id as given together with the flag.
                dicKey = ownerId.ToUpper();
            }
            else
            {
                dicKey = ownerId;
            }
            // 查询数据存放到缓存中.
            if (!_owner.ContainsKey(dicKey))
            {
                // The owner key is checked again after the load, because the lookup falls back to
                // null when the load leaves the key absent.
                AddOwners(new string[] { ownerId }, isIgnoreCase);
            }
            if (_owner.ContainsKey(dicKey))
            {
                return _owner[dicKey];
            }
            return null; // no data.
        }

        /// <summary>
        /// Reads only owners already in the cache and never loads any; keys are matched exactly,
        /// and results follow the dictionary's order, not the order of ownerids.
        /// </summary>
        public List<owner> GetOwners(IEnumerable<string> ownerids)
        {
            return _owner.Where(w => ownerids.Contains(w.Key)).Select(s => s.Value).ToList();
        }

        /// <summary>
        /// 获取缓存的SKU信息
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <param name="ignoreCase"></param>
        /// <returns></returns>
        public sku GetSku(string ownerId, string skuId, bool ignoreCase = false)
        {
            // 查询数据存放到缓存中.
            if (!_skus.ContainsKey(ownerId))
            {
                // An owner that has never been seen is loaded with just this one SKU id.
                AddSkus(ownerId, new string[] { skuId });
            }
            if (_skus.ContainsKey(ownerId))
            {
                // ignoreCase affects only this search; the loaders always receive skuId as given.
                var q = GetSku(_skus[ownerId], skuId, ignoreCase);
                if (q == null)
                {
                    // 调用添加别的查询.
                    AddSkus(ownerId, new string[] { skuId });
                    if (_skus.ContainsKey(ownerId))
                    {
                        q = GetSku(_skus[ownerId], skuId, ignoreCase);
                    }
                    else
                    {
                        // Reached only when the owner key is gone after the retry load; otherwise
                        // q is returned, and it may still be null.
                        return null;
                    }
                }
                return q;
            }
            return null; // no data.
        }

        private sku GetSku(List<sku> skus, string skuId, bool ignoreCase)
        {
            sku q = null;
            if (ignoreCase)
            {
                // Case-insensitive ordinal match, so "ab12" finds a SKU stored as "AB12"; the
                // first matching row wins.
                q = skus.FirstOrDefault(n => n.SKU_ID.Equals(skuId, System.StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                q = skus.FirstOrDefault(n => n.SKU_ID == skuId);
            }
            return q;
        }

        /// <summary>
        /// 获取缓存的SKU LOC
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        public sku_loc GetSkuLoc(string ownerId, string skuId)
        {
            // 查询数据存放到缓存中.
            if (!_skuLocs.ContainsKey(ownerId))
            {
                // GetSkuLoc follows the same load, search, load-again-and-search pattern as
                // GetSku, but always matches SKU_ID exactly.
                AddSkuLocs(ownerId, new string[] { skuId });
            }
            if (_skuLocs.ContainsKey(ownerId))
            {
                var q = _skuLocs[ownerId].FirstOrDefault(n => n.SKU_ID == skuId);
                if (q == null)
                {
                    // 调用添加别的查询.
                    AddSkuLocs(ownerId, new string[] { skuId });
                    if (_skuLocs.ContainsKey(ownerId))
                    {
                        q = _skuLocs[ownerId].FirstOrDefault(n => n.SKU_ID == skuId);
                    }
                    else
                    {
                        return null;
                    }
                }
                return q;
            }
            return null; // no data.
        }

        /// <summary>
        /// 获取缓存的SKU策略
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        public sku_rule GetSkuRule(string ownerId, string skuId)
        {
            // 查询数据存放到缓存中.
            if (!_skuRules.ContainsKey(ownerId))
            {
                // Same pattern as GetSkuLoc; when a SKU has several rules, only the first one is
                // returned.
                AddSkuRules(ownerId, new string[] { skuId });
            }
            if (_skuRules.ContainsKey(ownerId))
            {
                var q = _skuRules[ownerId].FirstOrDefault(n => n.SKU_ID == skuId);
                if (q == null)
                {
                    // 调用添加别的查询.
                    AddSkuRules(ownerId, new string[] { skuId });
                    if (_skuRules.ContainsKey(ownerId))
                    {
                        q = _skuRules[ownerId].FirstOrDefault(n => n.SKU_ID == skuId);
                    }
                    else
                    {
                        return null;
                    }
                }
                return q;
            }
            return null; // no data.
        }

        /// <summary>
        /// 获取缓存的SKU策略
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuIds"></param>
        /// <returns></returns>
        public List<sku_rule> GetSkuRules(string ownerId, string[] skuIds)
        {
            // 查询数据存放到缓存中.
            if (!_skuRules.ContainsKey(ownerId))
            {
                // A first load for an unseen owner asks for every requested id at once.
                AddSkuRules(ownerId, skuIds);
            }
            if (_skuRules.ContainsKey(ownerId))
            {
                // Every cached rule whose SKU_ID is in skuIds is kept, so a SKU with several rules
                // adds several rows.
                var skuRuleList = _skuRules[ownerId].Where(n => skuIds.Contains(n.SKU_ID)).ToList();
                // A second load runs when fewer rules were found than the distinct requested
                // ids. Duplicate ids in skuIds are ignored in this count, so ["A","A"]
                // with one rule for A counts as complete.
                if (skuRuleList.Count != skuIds.Distinct().Count())
                {
                    // 补充扫描missing sku.
                    var serachSkus = skuIds.Where(w => !skuRuleList.Select(s => s.SKU_ID).Distinct().Contains(w)).ToArray();
                    // ignore addSkuRules exist data.
                    AddSkuRules(ownerId, serachSkus);
                    if (_skuRules.ContainsKey(ownerId))
                    {
                        // Only rules for the newly requested ids are appended, so rows already in
                        // skuRuleList are not added twice.
                        skuRuleList.AddRange(_skuRules[ownerId].Where(n => serachSkus.Contains(n.SKU_ID)));
                    }
                    else
                    {
                        return null;
                    }
                }
                return skuRuleList;
            }
            return null; // no data.
        }

        /// <summary>
        /// 获取所有的sku_rule
        /// </summary>
        /// <param name="ownerId"></param>
        /// <returns></returns>
        public List<sku_rule> GetSkuRules(string ownerId)
        {
            // Reads the cache only and never loads; an owner with nothing cached gets a new empty
            // list.
            if (StringHelper.IsEmpty(_skuRules) || !_skuRules.Keys.Contains(ownerId))
            {
                return new List<sku_rule>();
            }
            // Returns the cached list itself, so a caller that changes it changes the cache.
            return _skuRules[ownerId];
        }

        /// <summary>
        /// 获取SKU的用户自定义信息
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        public sku_udf GetSkuUdf(string ownerId, string skuId)
        {
            // 查询数据存放到缓存中.
            if (!_skuUdfs.ContainsKey(ownerId))
            {
                // Loads when the owner is unknown; the next check also covers an owner that is
                // cached but lacks this SKU.
                AddSkuUdfs(ownerId, new string[] { skuId });
            }
            if (!_skuUdfs[ownerId].ContainsKey(skuId))
            {
                AddSkuUdfs(ownerId, new string[] { skuId });
            }
            // Indexes directly, so a KeyNotFoundException is thrown if the loads did not add this
            // owner and SKU.
            return _skuUdfs[ownerId][skuId];
        }

        /// <summary>
        /// 获取SKU的用户自定义信息
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuIds"></param>
        /// <returns></returns>
        public virtual List<sku_udf> GetSkuUdfs(string ownerId, params string[] skuIds)
        {
            if (skuIds == null || skuIds.Length == 0)
            {
                // With no ids given, only the cache is read: null for an unknown owner, otherwise
                // every udf cached for that owner.
                if (!_skuUdfs.ContainsKey(ownerId))
                {
                    return null;
                }
                return _skuUdfs[ownerId].Values.ToList();
            }
            // Called whenever ids are given, even when they are all cached already.
            AddSkuUdfs(ownerId, skuIds);
            var skuUdfs = _skuUdfs[ownerId];
            // Results follow the order of skuIds, ids with no cached udf are skipped, and an id
            // repeated in skuIds appears twice in the result.
            return skuIds.Where(n => skuUdfs.ContainsKey(n)).Select(n => skuUdfs[n]).ToList();
        }

        /// <summary>
        /// 获取SKU条码缓存数据
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        public sku_barcode GetSkuBarcode(string ownerId, string skuId)
        {
            // 查询数据存放到缓存中.
            if (!_skuBarcodes.ContainsKey(ownerId))
            {
                // Same two-step load as GetSkuUdf, ending in a direct index on owner and SKU.
                AddSkuBarcodes(ownerId, new string[] { skuId });
            }
            if (!_skuBarcodes[ownerId].ContainsKey(skuId))
            {
                AddSkuBarcodes(ownerId, new string[] { skuId });
            }
            return _skuBarcodes[ownerId][skuId];
        }

        /// <summary>
        /// Loads by template id on a miss and then indexes directly, so the load has to add the
        /// key.
        /// </summary>
        public List<lot_template_detail> GetLotTemplateDetails(string lotTemplateId)
        {
            if (!_lotTemplateDetail.ContainsKey(lotTemplateId))
            {
                AddLotTemplateDetails(new string[] { lotTemplateId });
            }
            return _lotTemplateDetail[lotTemplateId];
        }

        /// <summary>
        /// Creates the dictionary on first read and reuses it after that.
        /// </summary>
        private Dictionary<string, List<lot_template_attribute>> LotTemplateAttributes => _lotTemplateAttribute ?? (_lotTemplateAttribute = new Dictionary<string, List<lot_template_attribute>>());

        /// <summary>
        /// 已经初始化过了（调用RegisterSku 就是）
        /// </summary>
        public bool IsRegistered => !string.IsNullOrEmpty(skuId);

        /// <summary>
        /// Exposes the pair last stored by RegisterSku.
        /// </summary>
        public string OwnerId => ownerId;
        public string SkuId => skuId;

        /// <summary>
        /// Same load-then-index pattern as GetLotTemplateDetails, through the lazily created
        /// dictionary.
        /// </summary>
        public List<lot_template_attribute> GetLotTemplateAttributes(string lotTemplateId)
        {
            if (!LotTemplateAttributes.ContainsKey(lotTemplateId))
            {
                AddLotTemplateAttributes(new string[] { lotTemplateId });
            }
            return LotTemplateAttributes[lotTemplateId];
        }

        /// <summary>
        /// 获取SKU别名信息
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        public sku_alias GetSkuAlias(string ownerId, string skuId)
        {
            // 查询数据存放到缓存中.
            if (!_skuAlias.ContainsKey(ownerId))
            {
                // Same two-step load as GetSkuUdf for alias rows.
                AddSkuAlias(ownerId, new string[] { skuId });
            }
            if (!_skuAlias[ownerId].ContainsKey(skuId))
            {
                AddSkuAlias(ownerId, new string[] { skuId });
            }
            return _skuAlias[ownerId][skuId];
        }

        /// <summary>
        /// 获取上下线配置
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        public List<sku_replenishment> GetSkuReplenishment(string ownerId, string skuId)
        {
            // 查询数据存放到缓存中.
            if (!_skuReplenishment.ContainsKey(ownerId))
            {
                // Same two-step load; the result is the cached list itself, the same list that
                // Notify appends to.
                AddSkuReplenishment(ownerId, new string[] { skuId });
            }
            if (!_skuReplenishment[ownerId].ContainsKey(skuId))
            {
                AddSkuReplenishment(ownerId, new string[] { skuId });
            }
            return _skuReplenishment[ownerId][skuId];
        }

        /// <summary>
        /// 获取替换规则
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        public List<sku_replace> GetSkuReplace(string ownerId, string skuId)
        {

            // 查询数据存放到缓存中.
            if (!_skuReplace.ContainsKey(ownerId))
            {
                // Same two-step load as GetSkuReplenishment, for replacement rows.
                AddSkuReplace(ownerId, new string[] { skuId });
            }
            if (!_skuReplace[ownerId].ContainsKey(skuId))
            {
                AddSkuReplace(ownerId, new string[] { skuId });
            }
            return _skuReplace[ownerId][skuId];
        }

        /// <summary>
        /// Owner-keyed settings load only this owner on a miss, then index directly.
        /// </summary>
        public List<owner_rp_setting> GetOwnerRpSettings(string ownerId)
        {
            if (!_ownerRpSettings.ContainsKey(ownerId))
            {
                AddOwnerRpSettings(new List<string> { ownerId }.ToArray());
            }
            return _ownerRpSettings[ownerId];
        }

        /// <summary>
        /// 获取货主RP配置明细
        /// </summary>
        /// <param name="orpsGuid"></param>
        /// <returns></returns>
        public List<owner_rp_setting_list> GetOwnerRpSettingDetails(string orpsGuid)
        {
            // Keyed by ORPS_GUID; AddOwnerRpSettingDetailByOwnerIds can fill this cache for many
            // owners ahead of time.
            if (!_ownerRpSettingDetails.ContainsKey(orpsGuid))
            {
                AddOwnerRpSettingDetails(new List<string> { orpsGuid }.ToArray());
            }
            return _ownerRpSettingDetails[orpsGuid];
        }

        /// <summary>
        /// 获取根据货主获取主菜单配置
        /// </summary>
        /// <param name="ownerId"></param>
        /// <returns></returns>
        public List<owner_op_setting> GetOwnerOpSettings(string ownerId)
        {
            // Same load-then-index pattern, keyed by owner id.
            if (!_ownerOpSettings.ContainsKey(ownerId))
            {
                AddOwnerOpSettings(new List<string> { ownerId }.ToArray());
            }
            return _ownerOpSettings[ownerId];
        }

        /// <summary>
        /// 获取自定义按钮信息
        /// </summary>
        /// <param name="oopsGuid"></param>
        /// <returns></returns>
        public List<owner_op_setting_udf> GetOwnerOpSettingUdfs(string oopsGuid)
        {
            // Keyed by oopsGuid; GetOwnerOpSettingUdf searches the list returned here.
            if (!_ownerOpSettingUdfs.ContainsKey(oopsGuid))
            {
                AddOwnerOpSettingUdfs(new List<string> { oopsGuid }.ToArray());
            }
            return _ownerOpSettingUdfs[oopsGuid];
        }

        /// <summary>
        /// 获取自定义按钮某行信息
        /// </summary>
        /// <param name="oopsGuid"></param>
        /// <returns></returns>
        public owner_op_setting_udf GetOwnerOpSettingUdf(string oopsGuid, Func<owner_op_setting_udf, bool> func)
        {
            // Reads the whole cached list for the guid and then applies the caller's predicate;
            // the result is null when the list is empty or nothing matches.
            var result = GetOwnerOpSettingUdfs(oopsGuid);
            if (result.Count == 0)
            {
                return null;
            }
            return result.FirstOrDefault(func);
        }

        /// <summary>
        /// oopsGuid 货主库存操作配置
        /// </summary>
        /// <param name="oopsGuid"></param>
        /// <returns></returns>
        public List<owner_op_setting_list> GetOwnerOpSettingLists(string oopsGuid)
        {
            // Same load-then-index pattern, keyed by oopsGuid.
            if (!_ownerOpSettingLists.ContainsKey(oopsGuid))
            {
                AddOwnerOpSettingLists(new List<string> { oopsGuid }.ToArray());
            }
            return _ownerOpSettingLists[oopsGuid];
        }

        /// <summary>
        /// Same load-then-index pattern, keyed by oopsGuid.
        /// </summary>
        public List<owner_op_setting_filter> GetOwnerOpSettingFilters(string oopsGuid)
        {
            if (!_ownerOpSettingFilters.ContainsKey(oopsGuid))
            {
                AddOwnerOpSettingFilters(new List<string> { oopsGuid }.ToArray());
            }
            return _ownerOpSettingFilters[oopsGuid];
        }

        /// <summary>
        /// Same load-then-index pattern, keyed by owner id.
        /// </summary>
        public List<owner_alr_setting> GetOwnerAltSettings(string ownerId)
        {
            if (!_ownerAltSettings.ContainsKey(ownerId))
            {
                AddOwnerAltSettings(new List<string> { ownerId }.ToArray());
            }
            return _ownerAltSettings[ownerId];
        }

        /// <summary>
        /// AddOwnerWorkSettings always creates the owner's list, so both later owner checks
        /// succeed; a miss on the setting id triggers one more fetch before the search is repeated.
        /// </summary>
        public owner_work_setting GetOwnerWorkSetting(string ownerId, string settingId)
        {
            if (!_ownerWorkSettings.ContainsKey(ownerId))
            {
                AddOwnerWorkSettings(ownerId, settingId);
            }
            if (_ownerWorkSettings.ContainsKey(ownerId))
            {
                var q = _ownerWorkSettings[ownerId].FirstOrDefault(n => n.SETTING_ID == settingId);
                if (q == null)
                {
                    AddOwnerWorkSettings(ownerId, settingId);
                    if (_ownerWorkSettings.ContainsKey(ownerId))
                    {
                        q = _ownerWorkSettings[ownerId].FirstOrDefault(n => n.SETTING_ID == settingId);
                    }
                    else
                    {
                        return null;
                    }
                }
                return q;
            }
            return null;
        }

        /// <summary>
        /// Flattens every replenishment row cached for all owners and SKUs; nothing is loaded.
        /// </summary>
        public List<sku_replenishment> GetAllSkuReplenishments()
        {
            return _skuReplenishment.SelectMany(n => n.Value).SelectMany(n => n.Value).ToList();
        }

        public Dictionary<string, List<sku_replenishment>> GetSkuReplenishments(string ownerId, string[] skuIds)
        {
            var result = new Dictionary<string, List<sku_replenishment>>();

            // One batch load first, so the per-SKU calls below are normally served from the cache.
            AddSkuReplenishment(ownerId, skuIds);

            foreach (var skuId in skuIds)
            {
                // Dictionary.Add throws ArgumentException if skuIds holds the same id twice.
                result.Add(skuId, GetSkuReplenishment(ownerId, skuId));
            }
            return result;
        }

        public void AddOwnerRpSettingDetailByOwnerIds(params string[] ownerIds)
        {
            // Loads settings for all the owners in one call; the loop then indexes
            // _ownerRpSettings directly for each owner.
            AddOwnerRpSettings(ownerIds);
            var listGuids = new List<string>();
            // 获取orpsGuid
            foreach (var ownerId in ownerIds)
            {
                var ownerRpSettings = _ownerRpSettings[ownerId];
                if (ownerRpSettings != null && ownerRpSettings.Count != 0)
                {
                    // Owners with a null or empty settings list add no guids.
                    listGuids.AddRange(ownerRpSettings.Select(n => n.ORPS_GUID));
                }
            }
            // Guids shared by several owners are loaded once, in a single batch.
            AddOwnerRpSettingDetails(listGuids.Distinct().ToArray());
        }

        public void AddOwnerWorkSettings(string ownerId, string settingId)
        {
            if (!_ownerWorkSettings.ContainsKey(ownerId))
            {
                // Ensures the owner's list exists, so callers can index
                // _ownerWorkSettings[ownerId] right after this call.
                _ownerWorkSettings.Add(ownerId, new List<owner_work_setting>());
            }
            var ownerWorkSettings = _ownerWorkSettings[ownerId];
            var setting = ownerWorkSettings.FirstOrDefault(n => n.SETTING_ID == settingId);
            if (setting == null)
            {
                // Fetched one setting at a time and added to the list whatever the call returns.
                setting = Common.CacheMethod.GetSetting(settingId, ownerId, _unity);
                ownerWorkSettings.Add(setting);
            }
        }

        /// <summary>
        /// 优化取值，列表查询太费时间.
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuIds"></param>
        /// <returns></returns>
        public virtual List<sku> GetSkus(string ownerId, params string[] skuIds)
        {
            // With no ids given, only the cache is read: null for an unknown owner, otherwise the
            // cached list itself.
            if (skuIds == null || skuIds.Length == 0)
            {
                if (!_skus.ContainsKey(ownerId))
                {
                    return null;
                }
                return _skus[ownerId];
            }
            // 查询数据存放到缓存中.
            if (!_skus.ContainsKey(ownerId))
            {
                AddSkus(ownerId, skuIds);
            }

            // After a first load for a new owner, the list is indexed directly, so AddSkus has to
            // have added the owner key.
            var result = _skus[ownerId].Where(n => skuIds.Contains(n.SKU_ID)).ToList();
            // Duplicates make the counts differ: ["A","A"] with A cached gives 1 against 2, Except
            // returns nothing, and AddSkus runs with an empty array.
            if (result.Count != skuIds.Length)
            {
                // 调用添加别的查询.
                var serachSkus = skuIds.Except(result.Select(n => n.SKU_ID)).ToArray();
                AddSkus(ownerId, serachSkus);
                result.AddRange(_skus[ownerId].Where(n => serachSkus.Contains(n.SKU_ID)));
            }
            return result;
        }

        /// <summary>
        /// 入库验证规则明细
        /// </summary>
        public List<validation_in_rule_detail> GetValidationRuleDetails(string validationInReleId)
        {
            // Null or empty ids return null before any cache access; the validation getters below
            // follow the same load-then-index pattern.
            if (string.IsNullOrEmpty(validationInReleId))
            {
                return null;
            }
            // 查询数据存放到缓存中.
            if (!_validationRuleDetails.ContainsKey(validationInReleId))
            {
                AddValidationRuleDetails(validationInReleId);
            }
            return _validationRuleDetails[validationInReleId];
        }

        public List<validation_in_rule_o_filter> GetValidationRuleOFilters(string validationInRuleId)
        {
            if (string.IsNullOrEmpty(validationInRuleId))
            {
                return null;
            }
            // 查询数据存放到缓存中.
            if (!_validationRuleOFilters.ContainsKey(validationInRuleId))
            {
                AddValidationRuleOFilters(validationInRuleId);
            }
            return _validationRuleOFilters[validationInRuleId];
        }

        public List<validation_in_rule_sku_filter> GetValidationRuleSkuFilters(string validationInRuleId)
        {
            if (string.IsNullOrEmpty(validationInRuleId))
            {
                return null;
            }
            // 查询数据存放到缓存中.
            if (!_validationRuleSkuFilters.ContainsKey(validationInRuleId))
            {
                AddValidationRuleSkuFilters(validationInRuleId);
            }
            return _validationRuleSkuFilters[validationInRuleId];
        }

        /// <summary>
        /// 异常规则验证明细
        /// </summary>
        /// <param name="validationOtRuleId"></param>
        /// <returns></returns>
        public List<validation_ot_rule_detail> GetValidationOtRuleDetails(string validationOtRuleId)
        {
            if (string.IsNullOrEmpty(validationOtRuleId))
            {
                return null;
            }
            // 查询数据存放到缓存中.
            if (!_validationOTRuleDetails.ContainsKey(validationOtRuleId))
            {
                AddValidationOtRuleDetails(validationOtRuleId);
            }
            return _validationOTRuleDetails[validationOtRuleId];
        }

        public List<validation_ot_rule_o_filter> GetValidationOtRuleOFilters(string validationOtRuleId)
        {
            if (string.IsNullOrEmpty(validationOtRuleId))
            {
                return null;
            }
            // 查询数据存放到缓存中.
            if (!_validationOTRuleOFilters.ContainsKey(validationOtRuleId))
            {
                AddValidationOtRuleOFilters(validationOtRuleId);
            }
            return _validationOTRuleOFilters[validationOtRuleId];
        }

        public List<validation_ot_rule_sku_filter> GetValidationOtRuleSkuFilters(string validationOtRuleId)
        {
            if (string.IsNullOrEmpty(validationOtRuleId))
            {
                return null;
            }
            // 查询数据存放到缓存中.
            if (!_validationOTRuleSkuFilters.ContainsKey(validationOtRuleId))
            {
                AddValidationOtRuleSkuFilters(validationOtRuleId);
            }
            return _validationOTRuleSkuFilters[validationOtRuleId];
        }

        /// <summary>
        /// 货主盘点设置
        /// </summary>
        /// <param name="ownerId"></param>
        /// <returns></returns>
        public List<owner_inv_setting> GetOwnerInvSettings(string ownerId)
        {
            // Null or empty owner returns null without any load.
            if (string.IsNullOrEmpty(ownerId))
            {
                return null;
            }
            // 查询数据存放到缓存中.
            if (!_ownerInvSettings.ContainsKey(ownerId))
            {
                AddOwnerInvSettingLists(ownerId);
            }
            return _ownerInvSettings[ownerId];
        }

        /// <summary>
        /// 货主盘点设置详情
        /// </summary>
        /// <param name="invpsGuid"></param>
        /// <returns></returns>
        public List<owner_inv_setting_list> GetOwnerInvSettingLists(string invpsGuid)
        {
            // Same load-then-index pattern, keyed by invpsGuid.
            if (!_ownerInvSettingLists.ContainsKey(invpsGuid))
            {
                AddOwnerInvSettingLists(new List<string> { invpsGuid }.ToArray());
            }
            return _ownerInvSettingLists[invpsGuid];
        }

        public void Notify(sku_replenishment skuRep)
        {
            // Rows without an owner or SKU id are ignored.
            if (skuRep == null || string.IsNullOrEmpty(skuRep.OWNER_ID) || string.IsNullOrEmpty(skuRep.SKU_ID))
            {
                return;
            }
            // An owner or SKU that is not cached yet is skipped, so a later GetSkuReplenishment
            // loads that list as usual.
            if (!_skuReplenishment.ContainsKey(skuRep.OWNER_ID))
            {
                return;
            }
            if (!_skuReplenishment[skuRep.OWNER_ID].ContainsKey(skuRep.SKU_ID))
            {
                return;
            }
            // 添加数据
            _skuReplenishment[skuRep.OWNER_ID][skuRep.SKU_ID].Add(skuRep);
        }

        /// <summary>
        /// 获取注册的第一条数据
        /// </summary>
        /// <returns></returns>
        public owner GetRegisterFirstOwner()
        {
            // Whichever owner the dictionary enumerates first, or null when no owner is cached.
            return _owner.Values.FirstOrDefault();
        }

        /// <summary>
        /// Set only by SetRegisterSkuIds and independent of the ownerId field used by RegisterSku
        /// and BuildDTO.
        /// </summary>
        private string regOwnerId = null;

        /// <summary>
        /// Holds the caller's own list object, so later changes the caller makes to it show here.
        /// </summary>
        private List<string> regSkuIds = null;

        public void SetRegisterSkuIds(string ownerId, List<string> skuIds)
        {
            regOwnerId = ownerId;
            regSkuIds = skuIds;
        }

        /// <summary>
        /// After clearing, GetRegisterFirstOwnerId and GetRegisterSkuIds fall back to the cached
        /// data again.
        /// </summary>
        public void ClearRegisterSkuIds()
        {
            regOwnerId = null;
            regSkuIds = null;
        }

        public string GetRegisterFirstOwnerId()
        {
            // A registered owner id takes priority; otherwise the first cached owner key is used,
            // or null when there is none.
            return regOwnerId ?? _owner.Keys.FirstOrDefault();
        }

        public List<string> GetRegisterSkuIds(string ownerId)
        {
            // A registered list is returned as is, even for a different ownerId. Without one, this
            // returns the cached sku ids of the owner, or an empty list when none are cached.
            return regSkuIds ?? (!_skus.ContainsKey(ownerId) ? new List<string>() : _skus[ownerId].Select(n => n.SKU_ID).ToList());
        }

        public owner_rp_setting_udf GetOwnerRpSettingUdf(string orpsGuid, Func<owner_rp_setting_udf, bool> func)
        {
            // Same lookup as GetOwnerOpSettingUdf, against the RP udf cache keyed by ORPS_GUID.
            var result = GetOwnerRpSettingUdfs(orpsGuid);
            if (result.Count == 0)
            {
                return null;
            }
            return result.FirstOrDefault(func);
        }

        public List<owner_rp_setting_udf> GetOwnerRpSettingUdfs(string orpsGuid)
        {
            // Same load-then-index pattern, keyed by orpsGuid.
            if (!_ownerRpSettingUdfs.ContainsKey(orpsGuid))
            {
                AddOwnerRpSettingUdfs(new List<string> { orpsGuid }.ToArray());
            }
            return _ownerRpSettingUdfs[orpsGuid];
        }

        /// <summary>
        /// 获取批次属性代码
        /// </summary>
        /// <param name="groupId"></param>
        /// <returns></returns>
        public List<lot_attribute_code> GetLotAttributeCodes(string groupId)
        {
            // Same load-then-index pattern, keyed by group id.
            if (!_lotAttributeCode.ContainsKey(groupId))
            {
                AddLotAttributeCodes(new string[] { groupId });
            }
            return _lotAttributeCode[groupId];
        }

        /// <summary>
        /// 获取SKU关联供应商
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <param name="vendorId"></param>
        /// <returns></returns>
        public sku_related_vendor GetSkuRelatedVendor(string ownerId, string skuId, string vendorId)
        {
            // 查询数据存放到缓存中.
            if (!_skuRelatedVendors.ContainsKey(ownerId))
            {
                // Loading uses only the SKU id; the vendor is applied only in the search that
                // follows.
                AddSkuRelatedVendors(ownerId, new string[] { skuId });
            }
            if (_skuRelatedVendors.ContainsKey(ownerId))
            {
                var q = _skuRelatedVendors[ownerId].FirstOrDefault(n => n.SKU_ID == skuId && n.VENDOR_ID == vendorId);
                if (q == null)
                {
                    // 调用添加别的查询.
                    AddSkuRelatedVendors(ownerId, new string[] { skuId });
                    if (_skuRelatedVendors.ContainsKey(ownerId))
                    {
                        q = _skuRelatedVendors[ownerId].FirstOrDefault(n => n.SKU_ID == skuId && n.VENDOR_ID == vendorId);
                    }
                    else
                    {
                        return null;
                    }
                }
                return q;
            }
            return null; // no data.
        }

        /// <summary>
        /// 获取SKU扩展信息
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        public List<sku_extend> GetSkuExtends(string ownerId, string skuId)
        {
            // 查询数据存放到缓存中.
            if (!_skuExtends.ContainsKey(ownerId))
            {
                // Same two-step load as GetSkuReplace, ending in a direct index on owner and SKU.
                AddSkuExtends(ownerId, new string[] { skuId });
            }
            if (!_skuExtends[ownerId].ContainsKey(skuId))
            {
                AddSkuExtends(ownerId, new string[] { skuId });
            }
            return _skuExtends[ownerId][skuId];
        }
    }
    #endregion
}
