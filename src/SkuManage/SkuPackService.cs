/*
 * Resolves the packaging levels of a pack into pack_detail records. Init makes one pack ID current
 * and loads its details from CacheMethod only the first time that ID is seen; later calls reuse
 * the list stored per ID in _allPackDetails. Register and Register2 preload many IDs with a single
 * query each, so later Init calls do not load them again. Level lookups go through GetPack, which
 * can fall back to a level-1 EA detail. They also go through Wrap, which merges in or substitutes
 * the defaults set through SetDefaultData, keyed by PACK_LEVEL. Until Init or SetData runs,
 * _packDetails is null and most lookups return null.
 */
using Quantum.FrameWorkCore.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using Quantum.Framework;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;


namespace SCM.WMS7.Service.SkuManage
{
    public class SkuPackService : ISkuPackService
    {
        private IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;
        private string _packId;
        /// <summary>
        /// Same list object as the _allPackDetails entry for _packId; it is null when Register
        /// recorded that ID as having no rows.
        /// </summary>
        private List<pack_detail> _packDetails;
        /// <summary>
        /// Cached EA fallback built by GetPack; cleared on every Init so it never leaks across
        /// packs.
        /// </summary>
        private pack_detail _defaultEAPack;
        /// <summary>
        /// Per-pack-ID cache of detail lists, shared by Init, Register and Register2.
        /// </summary>
        private Dictionary<string, List<pack_detail>> _allPackDetails;
        /// <summary>
        /// Keyed by PACK_LEVEL; null means Wrap adds nothing.
        /// </summary>
        private Dictionary<string, PackDetailWrapSetting> _defaultData;//包装默认值数据

        private uom _uom;//单元内存数据

        /// <summary>
        /// Takes the work context from the current QuantumContexts context.
        /// </summary>
        public SkuPackService() : this(Quantum.Framework.QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>())
        {
        }

        public SkuPackService(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>
        /// 设置包装默认值数据
        /// </summary>
        /// <param name="defaultData">包装默认值数据</param>
        public void SetDefaultData(List<pack_detail> defaultData)
        {
            // A null or empty list clears all defaults, whereas the options overload leaves them
            // unchanged on null input.
            if (defaultData == null || defaultData.Count == 0)
            {
                this._defaultData = null;
                return;
            }
            this.SetDefaultData(new PackDetailWrapOptions()
            {
                WrapSettings = defaultData.Select(n => new PackDetailWrapSetting()
                {
                    WrapData = n
                }).ToList(),
            });
        }
        public void SetDefaultData(PackDetailWrapOptions options)
        {
            if (options == null || options.WrapSettings == null)
                return;
            // Two settings with the same PACK_LEVEL make ToDictionary throw, and so does a setting
            // whose WrapData is null.
            this._defaultData = options.WrapSettings.ToDictionary(n => n.WrapData.PACK_LEVEL, n => n);
        }



        public string PackId
        {
            get { return _packId; }
        }


        /// <summary>
        /// False before Init, for an empty pack ID, and for an ID that Register found no rows for.
        /// </summary>
        public bool HasPack
        {
            get
            {
                return _packDetails != null && _packDetails.Count > 0;
            }
        }

        /// <summary>
        /// 转换为箱
        /// </summary>
        public pack_detail CasePack
        {
            // No EA fallback: null unless level 3 has a detail with positive PACK_QTY or default
            // data exists for level "3".
            get { return GetPack("3", false); }
        }

        /// <summary>
        /// 转换为大包装单位
        /// </summary>
        public pack_detail GrossPack
        {
            get { return GetPack("6", false); }
        }
        /// <summary>
        /// Unlike GetPack this skips the PACK_QTY check and the EA fallback, but still applies Wrap
        /// defaults.
        /// </summary>
        public pack_detail GetPackDetail(string level)
        {
            if (_packDetails != null)
            {
                pack_detail n = _packDetails.FirstOrDefault(m => m.PACK_LEVEL == level);
                return Wrap(n, level);
            }
            return null;
        }

        /// <summary>
        /// Returns the stored record without applying Wrap defaults.
        /// </summary>
        public pack_detail GetPackDetailData(string level)
        {
            if (_packDetails != null)
            {
                pack_detail n = _packDetails.FirstOrDefault(m => m.PACK_LEVEL == level);
                return n;
            }
            return null;
        }

        public List<pack_detail> GetPackDetails(List<string> packLevels)
        {
            if (_packDetails == null || !_packDetails.Any())
                return null;

            List<pack_detail> tmp = _packDetails.Where(w => packLevels.Contains(w.PACK_LEVEL)).ToList();
            // Wrap's return value is discarded, so only changes Wrap makes to each object take
            // effect; levels with no stored detail produce no entry.
            tmp.ForEach(f => Wrap(f, f?.PACK_LEVEL));
            return tmp;
        }

        public List<PackDetailQueryDTO> GetUomName(List<PackDetailQueryDTO> packDetailDto)
        {
            foreach (var packDetail in packDetailDto)
            {
                // One repository lookup per DTO; an unknown UOM_ID leaves UOM_NAME as it was.
                uom uom = _repo.GetByID<uom>(new object[] { packDetail.UOM_ID });
                if (uom != null)
                {
                    packDetail.UOM_NAME = uom.UOM_NAME;
                }
            }

            return packDetailDto;
        }

        public List<pack_detail> GetPackDetailsByID()
        {
            // Returns the cached list itself, or null before Init.
            return _packDetails;
        }


        public pack Get(string packId)
        {
            return _repo.GetByID<pack>(new object[]
            {
                packId
            });
        }
        /// <summary>
        /// 根据包装级别获取包装信息。
        /// </summary>
        /// <param name="level">包装级别。</param>
        /// <param name="getDefault">是否返回默认包装。</param>
        /// <returns></returns>
        public pack_detail GetPack(string level, bool getDefault = true)
        {
            if (_packDetails == null)
            {
                return null;
            }
            // Level "41" is resolved as level "4".
            if (level == "41")
                level = "4";
            pack_detail pckd = _packDetails.FirstOrDefault(n => n.PACK_LEVEL == level);
            if (pckd != null)
            {
                // A detail with null or zero PACK_QTY counts as absent and falls through to the
                // default handling.
                if (pckd.PACK_QTY.GetValueOrDefault() > 0)
                {
                    return Wrap(pckd);
                }
            }

            // Level 1 always falls back; other levels fall back only when getDefault is true.
            if (level == "1" || getDefault)
            {
                // EAPack calls GetPack("1", true), which always yields a detail once Init has run.
                // For example, GetPack("2") with no level-2 detail returns the stored level-1
                // detail, or a new EA detail with PACK_QTY 1.
                if (level != "1" && EAPack != null)
                {
                    _defaultEAPack = EAPack;
                }
                if (_defaultEAPack == null)
                {
                    //没有任何包装时，产生默认EA的包装信息
                    _defaultEAPack = new pack_detail()
                    {
                        PACK_ID = _packId,
                        PACK_LEVEL = level,
                        UOM_ID = "EA",
                        PACK_QTY = 1.00M,
                    };
                }
                return Wrap(_defaultEAPack);
            }

            // Without the fallback, the level's configured default data is returned, or null.
            return Wrap(null, level);
        }

        /// <summary>
        /// 包装默认值
        /// </summary>
        /// <param name="pack"></param>
        /// <param name="level"></param>
        /// <returns></returns>
        private pack_detail Wrap(pack_detail pack, string level = null)
        {
            // A missing detail is replaced by the configured WrapData object for that level, which
            // is returned as is and shared across calls.
            if (pack == null)
            {
                if (_defaultData != null && !string.IsNullOrEmpty(level) && _defaultData.ContainsKey(level))
                {
                    return _defaultData[level].WrapData;
                }
                return pack;
            }
            if (_defaultData != null && _defaultData.ContainsKey(pack.PACK_LEVEL))
            {
                var config = _defaultData[pack.PACK_LEVEL];
                // When IsOnlyDefaultData is set, the stored detail is returned without merging;
                // otherwise Extend applies WrapData to it, limited by ExtendRestrictProps.
                if (!config.IsOnlyDefaultData)
                    SCM.WMS7.DTO.AutoMapper.Extend(pack, config.WrapData, string.Empty, false, null, config.ExtendRestrictProps);
            }
            return pack;
        }

        /// <summary>
        /// 根据uomId，获取包装，如果ea则取默认ea
        /// </summary>
        /// <param name="uomid"></param>
        /// <returns></returns>
        public pack_detail GetPackByUom(string uomid)
        {

            if (string.IsNullOrEmpty(uomid))
            {
                return null;
            }
            if (_packDetails == null)
            {
                return null;
            }
            // Unlike GetPack, there is no Wrap and no EA fallback; the first detail with this
            // UOM_ID counts only if its PACK_QTY is positive.
            pack_detail pckd = _packDetails.FirstOrDefault(n => n.UOM_ID == uomid);
            if (pckd != null)
            {
                if (pckd.PACK_QTY.GetValueOrDefault() > 0)
                {
                    return pckd;
                }
            }

            return null;
        }


        public pack_detail GetPackByPackQty(decimal packQty)
        {
            if (_packDetails == null)
            {
                return null;
            }
            // Decimal equality ignores scale, so 12 matches a stored 12.00; the first match is
            // returned, without Wrap.
            return _packDetails.FirstOrDefault(n => n.PACK_QTY == packQty);
        }




        /// <summary>
        /// 转换为EA
        /// </summary>
        public pack_detail EAPack
        {
            get { return GetPack("1", true); }
        }


        public pack_detail LpnPack
        {
            get { return GetPack("4", false); }
        }

        /// <summary>
        /// 转换为内物包装单位
        /// </summary>
        public pack_detail InnerPack
        {
            get { return GetPack("2", false); }
        }
        public void SetData(string ownerId, string skuId)
        {
            // The sku key is passed as owner then SKU; if no sku is found, the current pack and
            // its details stay as they were.
            SetData(_repo.GetByID<sku>(new object[] { ownerId, skuId }));
        }
        public void SetData(sku sku)
        {

            if (sku == null)
            {
                return;
            }
            Init(sku.PACK_ID);
        }

        public void Init(string packId)
        {
            _packId = packId;
            _defaultEAPack = null;
            if (this._allPackDetails == null)
            {
                this._allPackDetails = new Dictionary<string, List<pack_detail>>();
            }
            // An empty ID yields an empty list rather than null, so GetPack still produces the EA
            // fallback.
            if (string.IsNullOrEmpty(packId))
            {
                _packDetails = new List<pack_detail>();
                return;
            }
            // Any ID already present is reused, including one Register mapped to null; in that
            // case no load happens and lookups return null.
            if (!this._allPackDetails.ContainsKey(packId))
            {
                var packDetails = CacheMethod.GetPackDetailList(packId, _unity);
                this._allPackDetails.Add(packId, packDetails);
            }
            _packDetails = this._allPackDetails[packId];
        }

        /// <summary>
        /// 一次加载多个包装ID，共用一个对象。
        /// </summary>
        /// <param name="packIds"></param>
        public void Register(List<string> packIds)
        {
            if (packIds == null || packIds.Count == 0)
                return;
            // Replaces the whole cache, so IDs loaded earlier are dropped; each list is ordered by
            // PACK_LEVEL as a string.
            this._allPackDetails = _repo.GetQueryableByQuery<pack_detail>(f => packIds.Contains(f.PACK_ID)).OrderBy(n => n.PACK_ID).ThenBy(n => n.PACK_LEVEL).ToList().GroupBy(n => n.PACK_ID).ToDictionary(n => n.Key, n => n.ToList());
            InitNoExist(packIds);
        }

        private void InitNoExist(List<string> packIds)
        {
            // IDs that returned no rows get null entries so Init does not load them again; empty
            // IDs are skipped because Init handles them itself.
            if (this._allPackDetails.Count != packIds.Count)
            {
                List<string> noExistPackIds = packIds.Except(this._allPackDetails.Keys.ToList()).ToList();
                foreach (string packId in noExistPackIds)
                {
                    if (!string.IsNullOrEmpty(packId))
                        this._allPackDetails.Add(packId, null);
                }
            }
        }

        /// <summary>
        /// Adds only IDs not yet cached and keeps existing entries. Unlike Register, IDs with no
        /// rows are not recorded, so Init later tries to load them through CacheMethod.
        /// </summary>
        public void Register2(List<string> packIds)
        {
            if (packIds == null || packIds.Count == 0)
                return;
            if (this._allPackDetails == null)
            {
                Register(packIds);
                return;
            }
            List<string> newPackIds = new List<string>();
            foreach (string packId in packIds)
            {
                if (string.IsNullOrEmpty(packId))
                    continue;
                if (this._allPackDetails.ContainsKey(packId))
                    continue;
                newPackIds.Add(packId);
            }
            if (newPackIds.Count == 0)
                return;

            var list = _repo.GetQueryableByQuery<pack_detail>(f => newPackIds.Contains(f.PACK_ID)).OrderBy(n => n.PACK_ID).ThenBy(n => n.PACK_LEVEL).ToList();
            var dic = list.GroupBy(n => n.PACK_ID);
            foreach (var item in dic)
            {
                this._allPackDetails.Add(item.Key, item.ToList());
            }
        }
    }
    /// <summary>
    /// 包装默认设置器
    /// </summary>
    public class PackDetailWrapOptions
    {
        /// <summary>
        /// 包装默认设置集合	
        /// </summary>
        public List<PackDetailWrapSetting> WrapSettings { get; set; }
    }

    /// <summary>
    /// Holds the defaults for one level: WrapData supplies both the level key and the values,
    /// IsOnlyDefaultData makes Wrap skip merging into a stored detail, and ExtendRestrictProps is
    /// passed on to Extend.
    /// </summary>
    public class PackDetailWrapSetting
    {
        /// <summary>
        /// 包装默认数据
        /// </summary>
        public pack_detail WrapData { get; set; }
        /// <summary>
        /// 仅使用默认数据，而不使用实际的已经保存的数据。
        /// </summary>
        public bool IsOnlyDefaultData { get; set; }

        /// <summary>
        /// 扩展属性的实体属性限定
        /// </summary>
        public string[] ExtendRestrictProps { get; set; }
    }
}
