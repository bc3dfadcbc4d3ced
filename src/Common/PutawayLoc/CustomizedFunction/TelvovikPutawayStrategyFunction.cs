/*
 * Builds a list of putaway locations for a received quantity of one SKU, spreading the quantity
 * across storage areas by their ratios and preferring locations of the SKU's ABC class.
 * ReceiptPutawayFunction resets the per-run state in Init and converts the quantity into units of
 * pack level 4. It then adds locations that already hold this receipt line, and finally allocates
 * the rest area by area. The instance fields act as shared state: _putawayQty shrinks as locations
 * are filled, _locs collects the result read through GetLocs, and the strategy rows, area quotas,
 * ABC order and sort clause are each built lazily and reused.
 */
using Dapper;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Customization.Telvovik;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.SkuManage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SCM.WMS7.Service.Common.PutawayLoc.CustomizedFunction
{
    public partial class TelvovikPutawayStrategyFunction : ICustomizedFunction
    {
        private string _receiptId;
        private decimal _lineId;
        private putaway_detail _putawayDetail;
        private CrudRepositoryBase _repo;
        private DTO_LOGIN_USER_INFO _loginUser;
        private decimal _putawayQty;
        private receipt_detail_history _rhhModel;
        public TelvovikPutawayStrategyFunction()
        {
        }
        /// <summary>
        /// 登录用户
        /// </summary>
        DTO_LOGIN_USER_INFO LoginUser
        {
            // The user is fetched from UserContext on first access and kept for the lifetime of
            // the instance.
            get
            {
                if (this._loginUser == null)
                {
                    this._loginUser = UserContext.GetLoginUser();
                }
                return this._loginUser;
            }
        }

        private IWmsWorkContext _unity;
        private CacheOwnerInfo _cacheOwnerInfo = null;
        private sku _sku = null;
        private List<String> _locAbcs = null;
        private List<string> _locs;


        /// <summary>
        /// Orders the location ABC classes to try for the SKU. The SKU's own class comes first and
        /// is used in the first allocation pass; the rest are tried in list order in the second
        /// pass. For example, a class B SKU tries B, then C, N and A. Any other class, including
        /// null, falls to the N-first order. Throws when no SKU rule is cached.
        /// </summary>
        List<string> GetLocAbcs()
        {
            var que = _cacheOwnerInfo.GetSkuRule(_sku.OWNER_ID, _sku.SKU_ID);
            if (que == null)
            {
                throw new Exception(C.R("PutawayLoc_CustomizedFunction_000001"));
            }
            switch (que.ABC)
            {
                case "A":
                    {
                        return new List<string>() { "A", "B", "C", "N" };
                    }
                case "B":
                    {
                        return new List<string>() { "B", "C", "N", "A" };
                    }
                case "C":
                    {
                        return new List<string>() { "C", "B", "N", "A" };
                    }
                default:
                    {
                        return new List<string>() { "N", "C", "B", "A" };
                    }
            }
        }

        string GetLinearBody()
        {
            // Throws when the receipt has no receipt_udf row. An empty R_UDF5 adds no extra sort
            // column.
            var receiptUdf = _repo.GetByID<receipt_udf>(_putawayDetail.RECEIPT_ID);
            if (receiptUdf == null)
            {
                throw new Exception(C.R("PutawayLoc_CustomizedFunction_000002"));
            }
            if (string.IsNullOrEmpty(receiptUdf.R_UDF5))
            {
                return string.Empty;
            }
            // Scans R_UDF5 for digit runs and uses the first one between 1 and 5 as the leading
            // sort column; for example, "0,3,4" skips 0 and yields "Z_UDF3 ASC,". Runs too long
            // for int fail TryParse and are skipped. The regex has a two-second match timeout.
            var r = new System.Text.RegularExpressions.Regex("[0-9]+", RegexOptions.IgnoreCase | RegexOptions.Singleline, TimeSpan.FromSeconds(2));
            foreach (Match match in r.Matches(receiptUdf.R_UDF5))
            {
                int tempVal = 0;
                if (int.TryParse(match.Groups[0].Value, out tempVal))
                {
                    if (tempVal > 0 && tempVal <= 5)
                    {
                        return $"Z_UDF{tempVal} ASC,";
                    }
                }
            }
            return string.Empty;
        }

        public void ReceiptPutawayFunction(IWmsWorkContext unity, sku sku, putaway_detail putawatyDetail, receipt_detail_history rdhModel, decimal putawayQty, putaway_rule_detail ruleDetail = null)
        {
            // A zero quantity is rejected up front. Init must run before ConvertPackQty because it
            // resolves the pack service. Receiving-line locations are taken before the area
            // allocation, so FilterAreaAbc skips them.
            if (putawayQty == decimal.Zero)
            {
                throw new BusinessException(C.R("PutawayLoc_CustomizedFunction_000003"));
            }
            this.Init(unity, sku, putawatyDetail, rdhModel, putawayQty);
            // Replaces the raw quantity stored by Init with the count in pack level 4 units.
            _putawayQty = ConvertPackQty(putawatyDetail.PACK_ID, "4", putawayQty);
            this.SetReceivingDataLocs();
            this.SetNotReceivingDataLocs();
        }

        SkuPackService _skuPackService = null;

        void Init(IWmsWorkContext unity, sku sku, putaway_detail putawatyDetail, receipt_detail_history rdhModel, decimal putawayQty)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            _skuPackService = (SkuPackService)unity.Resolve<SCM.WMS7.Service.IService.ISkuPackService>();
            _sku = sku;
            _putawayDetail = putawatyDetail;
            _rhhModel = rdhModel;
            _receiptId = putawatyDetail.RECEIPT_ID;
            _lineId = putawatyDetail.RECEIPT_LINE_ID.GetValueOrDefault();
            _putawayQty = putawayQty;
            _locs = new List<string>();
            // Clears the result and the cached ABC order and strategy rows, so a reused instance
            // rebuilds them for the new SKU.
            _locAbcs = null;
            _strategyDatas = null;
        }

        decimal ConvertPackQty(string packid, string packLevel, decimal putawayQty)
        {
            _skuPackService.Init(packid);
            // Divides by the PACK_QTY of the requested level; for example, 120 units with a
            // PACK_QTY of 40 gives 3. A missing PACK_QTY becomes 0, and decimal division by zero
            // throws DivideByZeroException.
            return putawayQty / _skuPackService.GetPack(packLevel, true).PACK_QTY.GetValueOrDefault();
        }

        public List<string> GetLocs() => _locs;

        #region 收货
        List<PutawayStrategyCustomizedQueryDTO> _strategyDatas = null;
        List<PutawayStrategyCustomizedQueryDTO> StrategyDatas
        {
            get
            {
                if (_strategyDatas == null)
                {
                    // Runs the strategy SQL once per run, with the SKU's owner, SKU id and
                    // OrderByStr filled into the template. Later filters keep its row order, and
                    // allocation lowers LOC_SURPLUS_LPN_QTY directly on these cached rows.
                    _strategyDatas = _repo.SqlQuery<PutawayStrategyCustomizedQueryDTO>(string.Format(TelvovikSql.putawayStrategySerachSql, _sku.OWNER_ID, _sku.SKU_ID, this.OrderByStr), null);
                }
                return _strategyDatas;
            }
        }

        void SetReceivingDataLocs()
        {
            // Locations that already hold inventory for this exact receipt line and still have
            // room are taken first, without reducing _putawayQty.
            var receivingDatas = StrategyDatas.Where(w => w.RECEIPT_ID == this._receiptId && w.RECEIPT_LINE_ID == this._lineId && w.INV_LPN_QTY > decimal.Zero && w.LOC_SURPLUS_LPN_QTY > decimal.Zero).ToList();
            if (receivingDatas.Any())
            {
                this._locs.AddRange(receivingDatas.Select(s => s.LOC));
            }
        }

        List<PutawayStrategyCustomizedQueryDTO> FilterAreaAbc(string areaid, string locAbc)
        {
            // Returns candidate locations in one area and ABC class that still have room and are
            // not already chosen, in the SQL sort order.
            return StrategyDatas.Where(w => w.AREA_ID == areaid && w.LOC_ABC_SC == locAbc && w.LOC_SURPLUS_LPN_QTY > decimal.Zero && !this._locs.Contains(w.LOC)).ToList();
        }

        List<PutawayStrategyCustomizedAreaQueryDTO> _areaDatas = null;
        List<PutawayStrategyCustomizedAreaQueryDTO> AreaDatas
        {
            get
            {
                if (_areaDatas == null)
                {
                    // Produces one entry per distinct AREA_ID and AREA_RATIO pair. The quotas are
                    // computed from _putawayQty at first access, which happens after the pack
                    // conversion.
                    var areaDatas = StrategyDatas.GroupBy(g => new { g.AREA_ID, g.AREA_RATIO }).ToDictionary(k => k.Key, v => v.ToList()).Keys.Select(s => new PutawayStrategyCustomizedAreaQueryDTO { AREA_ID = s.AREA_ID, AREA_RATIO = s.AREA_RATIO }).ToList();

                    this.MethodAreaData(areaDatas);
                    _areaDatas = areaDatas;
                }
                return _areaDatas;
            }
        }

        void MethodAreaData(List<PutawayStrategyCustomizedAreaQueryDTO> datas)
        {
            // Each area's quota is the quantity times its ratio, rounded up; for example, 3 at
            // ratio 0.5 gives ceil(1.5) = 2. When the quotas sum to less than the quantity,
            // CommonMethod.GetDecReduce of the quantity and that sum is taken as a share t of the
            // quantity, rounded to two places. Every ratio r is then rescaled to round(r + r / (t
            // * (1 - t)), 2). With t = 0.2 and r = 0.3, the ratio becomes 2.18, and a quantity of
            // 10 gets a quota of ceil(21.8) = 22.
            datas.ForEach(f => f.AREA_QTY = Math.Ceiling(_putawayQty * f.AREA_RATIO));
            var sumAreaQty = datas.Sum(s => s.AREA_QTY);
            if (sumAreaQty < _putawayQty)
            {
                var tempDcQty = CommonMethod.GetDecReduce(_putawayQty, sumAreaQty);
                var tempRatio = Math.Round(tempDcQty / _putawayQty, 2);
                // A share that rounds to zero skips the rescaling, which also avoids dividing by
                // zero.
                if (tempRatio != decimal.Zero)
                {
                    datas.ForEach(f => { f.AREA_RATIO = Math.Round((f.AREA_RATIO + ((f.AREA_RATIO) / (tempRatio * (decimal.One - tempRatio)))), 2); f.AREA_QTY = Math.Ceiling(_putawayQty * f.AREA_RATIO); });
                }
            }
        }

        List<string> LocAbcs
        {
            get
            {
                if (_locAbcs == null)
                {
                    _locAbcs = this.GetLocAbcs();
                }
                return _locAbcs;
            }
        }

        string _orderBy = string.Empty;
        string OrderByStr
        {
            get
            {
                if (string.IsNullOrEmpty(_orderBy))
                {
                    // The sort clause is the optional Z_UDF column from GetLinearBody, then zone,
                    // then least remaining LPN room first, then largest capacity first. It is
                    // cached in _orderBy after the first build.
                    _orderBy = $"{GetLinearBody()}ZONE_ID ASC,LOC_SURPLUS_LPN_QTY ASC,MAX_LPN_QTY DESC";
                }
                return _orderBy;
            }
        }

        void SetNotReceivingDataLocs()
        {
            // No areas means no strategy rows, so nothing is added beyond the receiving-line
            // locations. The first pass uses only the SKU's own ABC class; the second pass over
            // the other classes runs only while quantity remains.
            if (AreaDatas.Any() == false)
            {
                return;
            }
            ForMethodDatas(true);
            if (_putawayQty > decimal.Zero)
            {
                ForMethodDatas(false);
            }
        }

        void ForMethodDatas(bool isNowAbc)
        {
            foreach (var areaItem in AreaDatas)
            {
                if (isNowAbc)
                {//处理所属abc库位
                    // First pass: the area's quota is filled from locations of the SKU's own
                    // class. An area with no such locations, or whose quota is now used up, goes
                    // straight to the next area without the overall-quantity check below.
                    var filterDatas = this.FilterAreaAbc(areaItem.AREA_ID, LocAbcs.First());
                    if (filterDatas.Any() == false)
                    {
                        continue;
                    }
                    this.MethodLocAllocate(areaItem, filterDatas);
                    if (areaItem.AREA_QTY == decimal.Zero)
                    {
                        continue;
                    }
                }
                else
                {
                    // Second pass: the remaining classes are tried in preference order until the
                    // area's quota or the total quantity runs out.
                    foreach (var item in LocAbcs.Skip(1))
                    {
                        var filterDatas = this.FilterAreaAbc(areaItem.AREA_ID, item);
                        if (filterDatas.Any())
                        {
                            this.MethodLocAllocate(areaItem, filterDatas);
                            if (areaItem.AREA_QTY == decimal.Zero || _putawayQty <= decimal.Zero)
                            {
                                break;
                            }
                        }
                    }
                }
                // Stops visiting areas once the converted quantity is used up.
                if (_putawayQty <= decimal.Zero)
                {
                    break;
                }
            }
        }

        void MethodLocAllocate(PutawayStrategyCustomizedAreaQueryDTO areaData, List<PutawayStrategyCustomizedQueryDTO> filterDatas)
        {
            // Walks the candidates in sort order. A location with less room than the remaining
            // quota is filled completely, and both the quota and _putawayQty drop by its room. The
            // first location that can take the rest of the quota absorbs it, which ends the quota
            // and the loop. Example with quota 5, total 10 and rooms 3 and 4: the first location
            // takes 3 (quota 2, total 7), and the second takes 2 (room 2 left, total 5).
            foreach (var item in filterDatas)
            {
                if (areaData.AREA_QTY > item.LOC_SURPLUS_LPN_QTY)
                {
                    areaData.AREA_QTY -= item.LOC_SURPLUS_LPN_QTY;
                    this._putawayQty -= item.LOC_SURPLUS_LPN_QTY;
                    item.LOC_SURPLUS_LPN_QTY = decimal.Zero;
                    _locs.Add(item.LOC);
                }
                else
                {
                    this._putawayQty -= areaData.AREA_QTY;
                    item.LOC_SURPLUS_LPN_QTY -= areaData.AREA_QTY;
                    areaData.AREA_QTY = decimal.Zero;
                    _locs.Add(item.LOC);
                    // If that location still has room and the remaining total exceeds it, the
                    // total is also reduced by that room. Continuing the example, 5 > 2 leaves the
                    // total at 3. Every location touched here has already been added to _locs.
                    if (item.LOC_SURPLUS_LPN_QTY > decimal.Zero && this._putawayQty > item.LOC_SURPLUS_LPN_QTY)
                    {
                        this._putawayQty -= item.LOC_SURPLUS_LPN_QTY;
                    }
                    break;
                }
            }
        }
        #endregion

        #region 移位
        public void MovePutawayFunction(IWmsWorkContext unity, sku sku, inv_move_detail putawatyDetail, decimal putawayQty)
        {
            throw new NotImplementedException();
        }
        #endregion

        #region 补货
        public void RepPutawayFunction(IWmsWorkContext unity, sku sku, replenishment putawatyDetail, decimal putawayQty)
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
