/*
 * Keeps an in-memory picture of storage locations for putaway suggestions: each location's total
 * volume, the volume its pallets take, and the SKU and lot keys it holds. InitData loads locations
 * through the location cache and one stock query on vinventory joined to lpn. GetSuggestLocs then
 * ranks the loaded locations for a pallet. CacheLpnSuggestLoc books a chosen pallet into its
 * location and remembers that location for the pallet's SKU and lot. Booked volume and lots stay
 * in memory only, so later suggestions from the same instance see them until a reload clears the
 * list.
 */
using System;
using System.Collections.Generic;
using Dapper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Constant;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using System.Linq;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.ExceptionEx;
using static System.String;
using SCM.WMS7.Service.CustomsDeclaration.TELTETEC.Inventory;

namespace SCM.WMS7.Service.CustomsDeclaration.TELTETEC
{
    /// <summary>
    /// 货位体积--临时缓存数据
    /// </summary>
    public partial class LocationVolumeCacheData
    {
        /// <summary>
        /// Runs the stock query in InitData and the sku_loc and putaway_task_detail lookups in
        /// GetSuggestLocs.
        /// </summary>
        private readonly CrudRepositoryBase _repo;
        /// <summary>
        /// Set by SetIsRefresh; when true, every InitData call starts from an empty cache instead
        /// of adding only unseen locations.
        /// </summary>
        private bool _isReloadLocInfo;
        /// <summary>
        /// Given the new ids through Init in InitData, then used as Register(locId) followed by
        /// GetLocation() wherever a location's size is read.
        /// </summary>
        private readonly CacheLocationData _locationData;
        /// <summary>
        /// Init(lpnId) comes before each CalculateVolume call; GetSuggestLocs passes zero to
        /// CalculateVolume while CacheLpnSuggestLoc passes the location's WIDTH.
        /// </summary>
        private readonly LpnProcessor _lpnProcessor;
        /// <summary>
        /// Its IsCheckLpnPosition switch picks which formula CalculateLocOccupiedVolume uses.
        /// </summary>
        private readonly LpnPositionValidation _lpnPositionValidation;

        /// <summary>
        /// The pallets of the stock on the locations of the IN list, with SKU and lot attributes, read as
        /// LocProcessor reads them.
        /// </summary>
        private const string GetLocLpnInfoSql = "SELECT vinventory.LOC,lpn.LPN_ID,lpn.PALLET_POSITION,lpn.LENGTH,lpn.WIDTH,lpn.HEIGHT,vinventory.SKU_ID,vinventory.LOT_ATTR01,vinventory.LOT_ATTR02,vinventory.LOT_ATTR03,vinventory.LOT_ATTR04,vinventory.LOT_ATTR05,vinventory.LOT_ATTR06,vinventory.LOT_ATTR07,vinventory.LOT_ATTR08,vinventory.LOT_ATTR09,vinventory.LOT_ATTR10,vinventory.LOT_ATTR11,vinventory.LOT_ATTR12,vinventory.LOT_ATTR13,vinventory.LOT_ATTR14,vinventory.LOT_ATTR15,vinventory.LOT_ATTR16,vinventory.LOT_ATTR17,vinventory.LOT_ATTR18,vinventory.LOT_ATTR19,vinventory.LOT_ATTR20,vinventory.LOT_ATTR21,vinventory.LOT_ATTR22,vinventory.LOT_ATTR23,vinventory.LOT_ATTR24,vinventory.LOT_ATTR25 FROM vinventory JOIN lpn ON vinventory.LPN_ID = lpn.LPN_ID WHERE vinventory.LOC IN ('{0}') AND vinventory.AVAILABLE_QTY > 0";

        /// <summary>The lot attributes that make up a lot key: every LOT_ATTR column that LocLpnLotInfo reads.</summary>
        private static readonly string LotField = string.Join(",", typeof(LocLpnLotInfo).GetProperties().Select(p => p.Name).Where(n => n.StartsWith("LOT_ATTR")));

        /// <summary>
        /// Both collections start empty, so until InitData has loaded locations GetSuggestLocs
        /// returns an empty list and CacheLpnSuggestLoc throws.
        /// </summary>
        public LocationVolumeCacheData(CrudRepositoryBase repo, CacheLocationData locationData, LpnProcessor lpnProcessor, LpnPositionValidation lpnPositionValidation)
        {
            _repo = repo;
            _locationData = locationData;
            _lpnProcessor = lpnProcessor;
            _lpnPositionValidation = lpnPositionValidation;
            // LocVolumeList holds one LocVolumeInfo per loaded location; CacheLoc maps an
            // SKU-plus-lot key to one of those same objects, so volume added through
            // CacheLpnSuggestLoc is seen through both.
            LocVolumeList = new List<LocVolumeInfo>();
            CacheLoc = new Dictionary<string, LocVolumeInfo>();
        }

        /// <summary>
        /// 库位体积初始化数据
        /// </summary>
        private List<LocVolumeInfo> LocVolumeList;

        /// <summary>
        /// 缓存的
        /// </summary>
        private Dictionary<string, LocVolumeInfo> CacheLoc;

        /// <summary>
        /// Rebuilds the LOT_ATTR name array on each read; the same names feed GenerateUniqueKey for
        /// stock rows, for the request's LotAttributeDTO and for putaway_detail, so lot keys from
        /// all three are compared as plain strings.
        /// </summary>
        private string[] LotFieldKey => LotField.Split(',', StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// Only affects later InitData calls; nothing is cleared here.
        /// </summary>
        public void SetIsRefresh(bool isReload)
        {
            _isReloadLocInfo = isReload;
        }

        /// <summary>
        /// 初始化库位数据
        /// </summary>
        /// <param name="locIds"></param>
        public void InitData(List<string> locIds)
        {
            // Clearing here also drops the volume and lots added by CacheLpnSuggestLoc since the
            // last load. CacheLoc is cleared too, so no entry keeps pointing at an old
            // LocVolumeInfo object.
            if (_isReloadLocInfo)
            {
                LocVolumeList.Clear();
                CacheLoc.Clear();
            }
            //已初始化的货位
            List<string> existedLocIds = LocVolumeList.Select(x => x.LocId).ToList();
            //需要初始化的：现在的 但原来的没有的货位
            locIds = locIds.Where(x => !existedLocIds.Contains(x)).ToList();
            // Locations already loaded are skipped: with A and B loaded, a call with B and C
            // queries only C, and with reload off a repeat call with the same ids returns here
            // without refreshing their figures.
            if (locIds.IsEmpty())
            {
                return;
            }
            // Init receives only the new ids; CalculateLocVolume later registers each of them to
            // read its size.
            _locationData.Init(locIds);

            // Ids are escaped and joined with ',' inside the quotes of the IN list, so A and O'B
            // give IN ('A','O''B'); rows come back one per stock record with available quantity
            // and are grouped by LOC.
            Dictionary<string, List<LocLpnLotInfo>> LocLpnLotGroup = _repo.SqlQuery<LocLpnLotInfo>(string.Format(GetLocLpnInfoSql, string.Join("','", locIds.Select(EscapeSqlLiteral).ToArray())))
                .GroupBy(x => x.LOC).ToDictionary(x => x.Key, y => y.ToList());
            foreach (string locId in locIds)
            {
                // A location with no available stock gets an empty row list, which yields zero
                // occupied volume and no SKU lots, so its LocVolumeInfo counts as empty.
                var lpnInfos = LocLpnLotGroup.ContainsKey(locId)
                    ? LocLpnLotGroup[locId].ToList()
                    : new List<LocLpnLotInfo>();

                LocVolumeList.Add(new LocVolumeInfo
                {
                    LocId = locId,
                    LpnIds = lpnInfos.IsEmpty()
                        ? new List<string>()
                        : lpnInfos.Select(x => x.LPN_ID).ToList(),
                    TotalVolume = CalculateLocVolume(locId), //货位总体积
                    OccupiedVolume = CalculateLocOccupiedVolume(lpnInfos), //已被占用体积
                    SkuLots = GetLotInfo(lpnInfos),
                });
            }
        }


        /// <summary>
        /// Doubles each backslash and single quote so the value stays inside its quoted literal,
        /// e.g. O'B becomes O''B; null gives null.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// 计算货位总体积
        /// </summary>
        /// <param name="locId"></param>
        /// <returns></returns>
        private decimal CalculateLocVolume(string locId)
        {
            // Registers locId before GetLocation, the pairing used throughout this class; the
            // result is GetDecMultiply of the location's LENGTH, WIDTH and HEIGHT.
            _locationData.Register(locId);
            location location = _locationData.GetLocation();
            return new decimal?[] { location.LENGTH, location.WIDTH, location.HEIGHT }.GetDecMultiply();
        }

        /// <summary>
        /// 计算货位占用体积
        /// </summary>
        /// <param name="lpns"></param>
        /// <returns></returns>
        private decimal CalculateLocOccupiedVolume(List<LocLpnLotInfo> lpns)
        {
            if (lpns.IsEmpty())
            {
                return decimal.Zero;
            }
            // All rows passed in share one LOC, so the first row's location supplies the WIDTH
            // used for every pallet instead of each pallet's own WIDTH.
            _locationData.Register(lpns.FirstOrDefault().LOC);
            decimal? width = _locationData.GetLocation().WIDTH;//货架货位宽度
            decimal result = 0;

            // With position checking on, pallets are grouped by the text before the first '-' in
            // PALLET_POSITION: A-1, A-2 and B-1 give groups A and B, and each group adds one
            // GetDecMultiply of its longest LENGTH, the location WIDTH and its summed HEIGHT; a
            // null position forms its own group.
            if (_lpnPositionValidation.IsCheckLpnPosition)
            {
                //托盘id取巷道和货架
                foreach (var item in lpns.GroupBy(x => x.PALLET_POSITION?.Split('-', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()))
                {
                    //取每一层最长托盘的长，每个托盘的高度相加
                    result += new decimal?[] { item.Max(x => x.LENGTH), width, item.Sum(x => x.HEIGHT) }.GetDecMultiply();
                }
            }
            else
            {
                // Otherwise each row adds GetDecMultiply of its own LENGTH, the location WIDTH and
                // its own HEIGHT.
                result = lpns.Sum(x => new decimal?[] { x.LENGTH, width, x.HEIGHT }.GetDecMultiply());
            }

            return result;
        }

        /// <summary>
        /// 收集批次信息
        /// </summary>
        /// <param name="datas"></param>
        /// <returns></returns>
        private List<SkuLot> GetLotInfo(List<LocLpnLotInfo> datas)
        {
            if (datas.IsEmpty())
            {
                return new List<SkuLot>();
            }

            // One SkuLot per SKU_ID, holding the distinct lot keys built from the LOT_ATTR
            // columns; two rows of the same SKU with equal lot attributes give one key.
            return datas.GroupBy(x => x.SKU_ID)
                .Select(x => new SkuLot
                {
                    SkuId = x.Key,
                    Lots = x.Select(y => y.GenerateUniqueKey<LocLpnLotInfo>(LotFieldKey)).Distinct().ToList()
                }).ToList();
        }


        /// <summary>
        /// 获取推荐货位
        /// </summary>
        public List<string> GetSuggestLocs(SuggestLocRequestDTO request)
        {
            _lpnProcessor.Init(request.LpnId);
            //获得托盘的体积
            decimal lpnVolume = _lpnProcessor.CalculateVolume(decimal.Zero);
            // The SKU and lot key built here matches the key RecordLoc stores, so a pallet of an
            // SKU and lot that was just booked through CacheLpnSuggestLoc finds that location
            // first.
            string lotInfo = request.Lot.GenerateUniqueKey<LotAttributeDTO>(LotFieldKey);
            string key = new string[] { request.SkuId, lotInfo }.GenerateUniqueKey();
            // The cached location is returned alone while its remaining volume is strictly greater
            // than the pallet volume; otherwise the ranking below runs.
            if (CacheLoc.ContainsKey(key) && CacheLoc[key].RemainingVolume > lpnVolume)
            {
                LogEx.LogInfo($"lpn{request.LpnId}推荐的是缓存货位:{CacheLoc[key].LocId}");
                return new List<string> { CacheLoc[key].LocId };
            }
            List<string> SuggestionLocs = new List<string>();


            // Only locations with strictly more room than the pallet qualify, largest remaining
            // volume first; if none qualify, every tier is empty and an empty list is returned.
            List<LocVolumeInfo> Locs = LocVolumeList.Where(x => x.RemainingVolume > lpnVolume)
                .OrderByDescending(x => x.RemainingVolume)
                .ToList();


            //1.先推荐同批次货位
            SuggestionLocs = Locs.Where(x => !x.IsEmpty && IsIncludeSkuLot(x.SkuLots, request.SkuId, lotInfo)).Select(x => x.LocId).ToList();
            // Tier one is non-empty locations already holding this SKU with this exact lot key.
            if (!SuggestionLocs.IsEmpty())
            {
                //2.优先推荐LAST_PT_LOC
                string LOC = _repo.GetByID<sku_loc>(request.OwnerId, request.SkuId)?.LAST_PT_LOC;
                // sku_loc is read by owner and SKU; its LAST_PT_LOC wins only when it is one of
                // the tier-one locations.
                if (LOC.IsNotNullOrEmpty() && SuggestionLocs.Contains(LOC))
                {
                    LogEx.LogInfo($"lpn{request.LpnId}推荐的是LAST_PT_LOC:{LOC}");
                    return new List<string> { LOC };
                }

                //3.优先系统最后推荐货位
                LOC = _repo.GetQueryableByQuery<putaway_task_detail>(x => SuggestionLocs.Contains(x.SUGGEST_LOC) && x.PT_STATUS_SC == PutawayStatus.Processing, false)
                    .OrderByDescending(x => x.CREATED_DATE)
                    .Select(x => x.SUGGEST_LOC)
                    .FirstOrDefault();
                // Next comes the newest Processing putaway task detail whose SUGGEST_LOC is a
                // tier-one location; failing both, the whole tier-one list is returned in volume
                // order.
                if (LOC.IsNotNullOrEmpty() && SuggestionLocs.Contains(LOC))
                {
                    LogEx.LogInfo($"lpn{request.LpnId}推荐的是LAST_SUGGEST_LOC:{LOC}");
                    return new List<string> { LOC };
                }

                LogEx.LogInfo($"lpn{request.LpnId}推荐的是同批次货位:{SuggestionLocs.Plain()}");
                return SuggestionLocs;
            }

            //2.再推荐空货位
            SuggestionLocs = Locs.Where(x => x.IsEmpty).Select(x => x.LocId).ToList();
            // Tier two is empty locations, which hold no lots and no occupied volume.
            if (!SuggestionLocs.IsEmpty())
            {
                LogEx.LogInfo($"lpn{request.LpnId}推荐的是空货位:{SuggestionLocs.Plain()}");
                return SuggestionLocs;
            }

            //3.再推荐同货品占用货位
            SuggestionLocs = Locs.Where(x => IsIncludeSku(x.SkuLots, request.SkuId)).Select(x => x.LocId).ToList();
            // Tier three is locations holding this SKU; at this point those can only hold it under
            // other lot keys, since exact matches returned in tier one.
            if (!SuggestionLocs.IsEmpty())
            {
                LogEx.LogInfo($"lpn{request.LpnId}推荐的是同货品货位:{SuggestionLocs.Plain()}");
                return SuggestionLocs;
            }

            // Last resort: every location with enough room, whatever it holds.
            return Locs.Select(x => x.LocId).ToList();
        }

        /// <summary>
        /// 是否包含货品+批次
        /// </summary>
        /// <param name="skuLots"></param>
        /// <param name="skuId"></param>
        /// <param name="lot"></param>
        /// <returns></returns>
        private bool IsIncludeSkuLot(List<SkuLot> skuLots, string skuId, string lot)
        {
            // Exact string match on both the SKU and the lot key.
            return skuLots.Any(x => x.SkuId == skuId && x.Lots.Contains(lot));
        }

        /// <summary>
        /// Match on the SKU alone, any lot.
        /// </summary>
        private bool IsIncludeSku(List<SkuLot> skuLots, string skuId)
        {
            return skuLots.Any(x => x.SkuId == skuId);
        }


        /// <summary>
        /// 缓存已经推荐的信息
        /// </summary>
        /// <param name="putawayDetail"></param>
        /// <param name="locId"></param>
        public void CacheLpnSuggestLoc(putaway_detail putawayDetail, string locId)
        {
            // The location must already be in LocVolumeList from InitData; otherwise a
            // BusinessException names it.
            LocVolumeInfo LocVolume = LocVolumeList.FirstOrDefault(x => x.LocId == locId);
            if (LocVolume == null)
            {
                throw new BusinessException($"货位{locId}数据没有初始化");
            }

            _lpnProcessor.Init(putawayDetail.LPN_ID);

            _locationData.Register(locId);
            // The pallet volume is added to OccupiedVolume and the LPN appended, so
            // RemainingVolume shrinks for later GetSuggestLocs calls.
            decimal lpnVolume = _lpnProcessor.CalculateVolume(Convert.ToDecimal(_locationData.GetLocation()?.WIDTH));
            LocVolume.LpnIds.Add(putawayDetail.LPN_ID);
            LocVolume.OccupiedVolume += lpnVolume;
            // The lot key joins the SKU's existing SkuLot, or a new SkuLot is made; the location
            // then no longer counts as empty and becomes a tier-one match for this SKU and lot.
            var detail = LocVolume.SkuLots?.FirstOrDefault(x => x.SkuId == putawayDetail.SKU_ID);
            if (detail != null)
            {
                detail.Lots.Add(putawayDetail.GenerateUniqueKey<putaway_detail>(LotFieldKey));
            }
            else
            {
                LocVolume.SkuLots.Add(new SkuLot
                {
                    SkuId = putawayDetail.SKU_ID,
                    Lots = new List<string> { putawayDetail.GenerateUniqueKey<putaway_detail>(LotFieldKey) },
                });
            }
            // Recorded last, so the cache entry points at the already updated object.
            RecordLoc(putawayDetail, locId, LocVolume);
        }

        private void RecordLoc(putaway_detail putawayDetail, string locId, LocVolumeInfo LocVolume)
        {
            // The key combines the SKU and lot key as GetSuggestLocs does; an existing entry is
            // replaced, so the most recently booked location wins for that SKU and lot.
            string key = new string[] { putawayDetail.SKU_ID, putawayDetail.GenerateUniqueKey<putaway_detail>(LotFieldKey) }
                                     .GenerateUniqueKey();
            if (!CacheLoc.ContainsKey(key))
            {
                CacheLoc.Add(key, LocVolume);
                return;
            }
            CacheLoc[key] = LocVolume;
        }
    }

    /// <summary>
    /// 货位体积信息
    /// </summary>
    public class LocVolumeInfo
    {
        /// <summary>
        /// 库位
        /// </summary>
        public string LocId { get; set; }

        /// <summary>
        /// 托盘编号
        /// </summary>
        public List<string> LpnIds { get; set; }

        /// <summary>
        /// 货位总体积
        /// </summary>
        public decimal TotalVolume { get; set; }

        /// <summary>
        /// 被占用的体积
        /// </summary>
        public decimal OccupiedVolume { get; set; }

        /// <summary>
        ///当前剩余体积
        /// </summary>
        public decimal RemainingVolume => new decimal?[] { TotalVolume, OccupiedVolume }.GetDecReduce();

        /// <summary>
        /// 批次信息
        /// </summary>
        public List<SkuLot> SkuLots { get; set; }

        /// <summary>
        /// 是否空库位
        /// </summary>
        public bool IsEmpty => SkuLots.IsEmpty() && OccupiedVolume == decimal.Zero;

    }

    /// <summary>
    /// One SKU on a location and the lot keys it holds there, built from the LOT_ATTR columns by
    /// GenerateUniqueKey.
    /// </summary>
    public class SkuLot
    {
        public string SkuId { get; set; }
        /// <summary>
        /// 批次信息
        /// </summary>
        public List<string> Lots { get; set; }
    }

    /// <summary>
    /// 货位托盘信息
    /// </summary>
    public class LocLpnLotInfo
    {
        /// <summary>
        /// 货位
        /// </summary>
        public string LOC { get; set; }
        public string LPN_ID { get; set; }
        /// <summary>
        /// Only the part before the first '-' is used, as the grouping in
        /// CalculateLocOccupiedVolume when position checking is on.
        /// </summary>
        public string PALLET_POSITION { get; set; }
        public decimal LENGTH { get; set; }
        /// <summary>
        /// Read from the lpn table but not used for volume; the location's WIDTH is used instead.
        /// </summary>
        public decimal WIDTH { get; set; }
        public decimal HEIGHT { get; set; }
        public string SKU_ID { get; set; }

        #region 批次属性
        /// <summary>
        /// LOT_ATTR01 to LOT_ATTR25 are the columns listed in LotField and together form the lot
        /// key.
        /// </summary>
        public string LOT_ATTR01 { get; set; }
        public string LOT_ATTR02 { get; set; }
        public string LOT_ATTR03 { get; set; }
        public string LOT_ATTR04 { get; set; }
        public string LOT_ATTR05 { get; set; }
        public string LOT_ATTR06 { get; set; }
        public string LOT_ATTR07 { get; set; }
        public string LOT_ATTR08 { get; set; }
        public string LOT_ATTR09 { get; set; }
        public string LOT_ATTR10 { get; set; }
        public string LOT_ATTR11 { get; set; }
        public string LOT_ATTR12 { get; set; }
        public string LOT_ATTR13 { get; set; }
        public string LOT_ATTR14 { get; set; }
        public string LOT_ATTR15 { get; set; }
        public string LOT_ATTR16 { get; set; }
        public string LOT_ATTR17 { get; set; }
        public string LOT_ATTR18 { get; set; }
        public string LOT_ATTR19 { get; set; }
        public string LOT_ATTR20 { get; set; }
        public string LOT_ATTR21 { get; set; }
        public string LOT_ATTR22 { get; set; }
        public string LOT_ATTR23 { get; set; }
        public string LOT_ATTR24 { get; set; }
        public string LOT_ATTR25 { get; set; }

        #endregion
    }
}
