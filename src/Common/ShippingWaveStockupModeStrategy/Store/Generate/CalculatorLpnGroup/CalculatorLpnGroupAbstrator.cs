/*
 * Assigns shipping stock-up detail lines to virtual pallets (LPN ids) for one location group of a
 * wave. CalculatorLpn takes the lines that a subclass claims through IsCurrentGroup out of the
 * caller's list and buckets them by location group with GetPkLogicalDetails. It then opens one
 * pallet per bucket and fills pallets by distinct SKU count, by a plain quantity cap, or by
 * weight, volume and quantity limits. When a line does not fit, the original keeps what fits and a
 * mapped copy holding the remainder is inserted right after it, so the loop reaches the copy next
 * on a fresh pallet. Init must run before any calculation, and skuPackService is re-initialised
 * per line and then read by the helpers that follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Generate.CalculatorLpnGroup
{
    public abstract partial class CalculatorLpnGroupAbstrator
    {
        /// <summary>
        /// Work context from which every collaborator below is resolved; it also supplies the
        /// warehouse used when numbering pallets.
        /// </summary>
        private readonly IWmsWorkContext unity;
        /// <summary>
        /// Set only by Init; Template and GetLineMaxLineId dereference it, so calling either before
        /// Init throws a NullReferenceException.
        /// </summary>
        private ShippingStockupCalculatorLpnDecorator calculatorLpnDecorator;
        private CacheOwnerInfo ownerData;
        /// <summary>
        /// Location cache used by GetPkLogicalDetails, where a code must be passed to Register
        /// before GetLocation returns that location.
        /// </summary>
        private LocationRelatedData locData;
        /// <summary>
        /// Numbering service that gives each new virtual pallet its LpnId.
        /// </summary>
        private NextNumGenService genService;
        /// <summary>
        /// Stateful: the capacity pass calls Init(PACK_ID) once per detail line, and CasePack,
        /// GrossPack and GetPack then answer for that pack until the next Init.
        /// </summary>
        protected ISkuPackService skuPackService;//SKU包装
        private CrudRepositoryBase crud;

        protected CalculatorLpnGroupAbstrator(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.ownerData = unity.Resolve<CacheOwnerInfo>();
            this.locData = unity.Resolve<Cache.CacheLocationData>();
            this.genService = unity.Resolve<NextNumGenService>();
            this.skuPackService = unity.Resolve<ISkuPackService>();
            this.crud = unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>
        /// Compared in GeneratePalletArrange; a change of key resets the SKU-mode pallet maps and
        /// the remembered pallet.
        /// </summary>
        protected string currentPkLogical;//对分组拣货最后一比货位编号
        private PalletArrange lastPalletArrange;//用于分组拣货托盘分配策略:如果存在库存分配时选择到其他拣货托盘,
                                                //记住之前的托盘,在处理下一个SKU库存时优先使用之前的托盘

        private Dictionary<string, PalletArrange> palletArranges;
      
        /// <summary>
        /// Maps a SKU_ID to the first pallet that received it under the current location-group key;
        /// it is only filled in SKU mode and stays null until a pallet is generated in that mode.
        /// </summary>
        private Dictionary<string, PalletArrange> skuPalletArrangeMap;

        /// <summary>
        /// 是否为当前处理的分组
        /// </summary>
        /// <param name="detail"></param>
        /// <returns></returns>
        protected abstract bool IsCurrentGroup(shipping_stockup_detail detail);

        /// <summary>
        /// 是否已启用SKU配置-拼托方式
        /// </summary>
        public bool IsEnabledSkuCalcLpnMode { get; set; }

        /// <summary>
        /// 业务表名
        /// </summary>
        protected virtual string BusinessTableName => "SHIPPING_CONTAINER";

        /// <summary>
        /// Gives subclasses the same location cache instance that GetPkLogicalDetails registers
        /// codes on.
        /// </summary>
        protected LocationRelatedData LocData
        {
            get
            {
                return locData;
            }
        }

        protected CacheOwnerInfo OwnerData
        {
            get
            {
                return ownerData;
            }
        }

        /// <summary>
        /// Label put into the error thrown when a line cannot go even onto an empty pallet.
        /// </summary>
        public virtual string GroupType => "CASE".R();

        protected CrudRepositoryBase Crud
        {
            get
            {
                return crud;
            }
        }

        /// <summary>
        /// Wave template of the decorator passed to Init; reading it before Init dereferences null.
        /// </summary>
        protected wave_template Template
        {
            get
            {
                return calculatorLpnDecorator.Template;
            }
        }

        /// <summary>
        /// 总容量捆绑
        /// </summary>
        public ITotalCapacityGenerate TotalCapacityGenerate { get; set; }

        /// <summary>
        /// 单个SKU容量捆绑
        /// </summary>
        public ISkuCapacityGenerate SkuCapacityGenerate { get; set; }

        /// <summary>
        /// 初始化数据
        /// </summary>
        /// <param name="calculatorLpnDecorator"></param>
        public virtual void Init(ShippingStockupCalculatorLpnDecorator calculatorLpnDecorator)
        {
            // Keeps the decorator for Template and for the line ids given to split-off lines.
            this.calculatorLpnDecorator = calculatorLpnDecorator;
        }

        /// <summary>
        /// 计算拼板信息
        /// </summary>
        /// <param name="details"></param>
        /// <returns></returns>
        public virtual List<shipping_stockup_detail> CalculatorLpn(List<shipping_stockup_detail> details)
        {
            // Removes the matching lines from the caller's list, so after this call details holds
            // only lines that belong to other groups.
            var result = GetProcessDetails(details);
            // With no matching lines the empty list is returned and no pallet number is used.
            if (result.Count > 0)
            {
                var resultList = new List<shipping_stockup_detail>();
                // Keys are location groups; GetPkLogicalDetails throws on an empty list, which the
                // count check above prevents.
                var plDetails = GetPkLogicalDetails(result);
                foreach (var lpnDetail in plDetails)
                {
                    // Each location group starts on its own new pallet; in SKU mode this also
                    // resets the per-group maps when the key differs from currentPkLogical.
                    var palletArrange = GeneratePalletArrange(lpnDetail.Key);
                    // Results are appended group by group; each group's list can be longer than
                    // its input because of splits.
                    resultList.AddRange(CalculatorLpn(lpnDetail.Key, lpnDetail.Value, palletArrange));
                }
                result = resultList;
            }
            return result;
        }

        /// <summary>
        /// 从待处理明细列表中抽取出匹配仓库分组、仓库推荐拣货策略的明细记录
        /// </summary>
        protected List<shipping_stockup_detail> GetProcessDetails(List<shipping_stockup_detail> details)
        {
            var result = new List<shipping_stockup_detail>();
            // Walks backwards so removing the current item does not shift indexes still to be
            // visited; the result comes out in reverse input order, and the later sort by
            // location, order and SKU sets the final order.
            for (var i = details.Count - 1; i >= 0; i--)
            {
                var detail = details[i];
                if (IsCurrentGroup(detail))
                {
                    details.Remove(detail);
                    result.Add(detail);
                }
            }
            return result;
        }

        /// <summary>
        /// Creates an empty pallet with a fresh LpnId and zero used and total capacity. In this
        /// base version all limits are zero, so IsOverLimit reports false, and the pallet-quantity
        /// and SKU-count modes stay off unless an override sets TotalCapacity, TotalPalletQty or
        /// SkuCount.
        /// </summary>
        protected virtual PalletArrange GeneratePalletArrange(string pkLogical)
        {
            var palletArrange = new PalletArrange
            {
                LpnId = genService.GenNextNumStr(BusinessTableName, CommonMethod.GetWh(unity)),
                UsedCapacity = new CapacityInfo(),
                TotalCapacity = new CapacityInfo(),
                IsEmpty = true,
                IsFull = false
            };
            if (IsEnabledSkuCalcLpnMode)
            {
                // A new location-group key starts fresh SKU bookkeeping: the remembered pallet is
                // cleared and both maps are recreated.
                if (currentPkLogical != pkLogical)
                {
                    lastPalletArrange = null;
                    palletArranges = new Dictionary<string, PalletArrange>();
                    skuPalletArrangeMap = new Dictionary<string, PalletArrange>();
                    currentPkLogical = pkLogical;
                }
                // Dictionary.Add throws if the number service returns an LpnId already registered
                // for this key.
                palletArranges.Add(palletArrange.LpnId, palletArrange);
            }
            return palletArrange;
        }

        /// <summary>
        /// 计算数量
        /// </summary>
        /// <param name="pkLogical">分组键</param>
        /// <param name="details">库存</param>
        /// <param name="palletArrange">分组捆绑托盘</param>
        /// <returns></returns>
        protected virtual List<shipping_stockup_detail> CalculatorLpn(string pkLogical, List<shipping_stockup_detail> details, PalletArrange palletArrange)
        {
            // The mode is chosen from the group's first pallet: a positive SkuCount wins, then a
            // positive TotalPalletQty, and otherwise capacity limits apply.
            if (palletArrange.SkuCount > 0)
            {
                return CalculatorLpnBySkuCount(pkLogical, details, palletArrange);
            }
            else if (palletArrange.IsCalcByPalletQty)
            {
                return CalculatorLpnByPalletQty(pkLogical, details, palletArrange);
            }
            else
            {
                return CalculatorLpnByCapacity(pkLogical, details, palletArrange);
            }
        }

        /// <summary>
        /// Capacity pass that walks lines by index while inserting split remainders at i + 1, so
        /// the count grows during the loop and each remainder is visited right after its source.
        /// palletArrange holds the open pallet and is replaced whenever one is closed.
        /// </summary>
        private List<shipping_stockup_detail> CalculatorLpnByCapacity(string pkLogical, List<shipping_stockup_detail> details, PalletArrange palletArrange)
        {
            for (var i = 0; i < details.Count; i++)
            {
                var stockup = details[i];
                // Lines with a zero, negative or null quantity are left without a TO_LPN_ID.
                if (stockup.STOCKUP_QTY > decimal.Zero)
                {
                    var sku = ownerData.GetSku(stockup.SKU_OWNER_ID, stockup.SKU_ID);
                    var lpnCalcalute = sku.LPN_CALCULATE;
                    var isRestrict = true;
                    // SKU mode compares LPN_CALCULATE with the enum ordinal as a string.
                    // Average-capacity SKUs go back to the pallet that first got that SKU in this
                    // group, with no limit check. Restrict SKUs start a new pallet unless the open
                    // one is still empty.
                    if (IsEnabledSkuCalcLpnMode)
                    {
                        if (lpnCalcalute == LpnCalculate.AverageCapcity.Ordinal().ToString())
                        {
                            // If the SKU already has a pallet, the open pallet is parked in
                            // lastPalletArrange so GetCurrentPallet can return to it after this
                            // line.
                            palletArrange = GetSkuPallet(sku, palletArrange);
                            isRestrict = false;
                        }
                        else if (lpnCalcalute == LpnCalculate.Restrict.Ordinal().ToString() && !palletArrange.IsEmpty)
                        {
                            palletArrange = GeneratePalletArrange(pkLogical);
                        }
                    }
                    // Loads the line's pack; every later CasePack, GrossPack and GetPack read in
                    // this iteration and in CalcByPackLevel depends on this call.
                    skuPackService.Init(stockup.PACK_ID);
                    if (skuPackService.CasePack == null)
                    {
                        throw new BusinessException(string.Format("ShippingWaveStockupModeStrategy_Store_000007".R(), "SKU_ID".R(), stockup.SKU_ID, "PACK_ID".R(), stockup.PACK_ID));
                    }

                    CapacityInfo skuCapaity = null;
                    // A configured SkuCapacityGenerate supplies the per-case capacity and bypasses
                    // the dimension and gross-pack checks below.
                    if (SkuCapacityGenerate != null)
                    {
                        skuCapaity = SkuCapacityGenerate.Generate(ownerData.GetSku(stockup.OWNER_ID, stockup.SKU_ID), stockup.PACK_ID);
                    }
                    else
                    {
                        if (skuPackService.CasePack.LENGTH <= decimal.Zero
                            || skuPackService.CasePack.WIDTH <= decimal.Zero
                            || skuPackService.CasePack.HEIGHT <= decimal.Zero)
                        {
                            throw new BusinessException(string.Format("ShippingWaveStockupModeStrategy_Store_000008".R(), "SKU_ID".R(), stockup.SKU_ID, "PACK_ID".R(), stockup.PACK_ID));
                        }

                        if (skuPackService.GrossPack == null)
                        {
                            throw new BusinessException(string.Format("ShippingWaveStockupModeStrategy_Store_000009".R(), "SKU_ID".R(), stockup.SKU_ID, "PACK_ID".R(), stockup.PACK_ID));
                        }

                        // Per-case capacity: weight comes from GrossPack.PACK_QTY, volume is L×W×H
                        // / 1,000,000 rounded to 6 places (50×40×30 gives 0.06), and quantity is
                        // the case PACK_QTY.
                        skuCapaity = new CapacityInfo()
                        {
                            Weight = skuPackService.GrossPack.PACK_QTY.Value,
                            Volume = Math.Round((skuPackService.CasePack.LENGTH.Value * skuPackService.CasePack.WIDTH.Value * skuPackService.CasePack.HEIGHT.Value) / 1000000, 6),
                            Qty = skuPackService.CasePack.PACK_QTY.GetValueOrDefault()
                        };
                    }

                    // Lines with a PACK_LEVEL and a positive PACK_QTY are packed in whole packs
                    // instead of cases; CalcByPackLevel may rewind i or replace the pallet through
                    // its ref arguments.
                    if (IsCalcByPackLevel(stockup))
                    {
                        CalcByPackLevel(details, pkLogical, stockup, sku, skuCapaity, isRestrict, ref palletArrange, ref i);
                        continue;
                    }

                    // Capacity of one unit is the case weight and volume divided by case PACK_QTY,
                    // e.g. 6 / 12 = 0.5.
                    var singleCapacity = new CapacityInfo()
                    {
                        Weight = Math.Round(skuCapaity.Weight / skuPackService.CasePack.PACK_QTY.Value, 6),
                        Volume = Math.Round(skuCapaity.Volume / skuPackService.CasePack.PACK_QTY.Value, 6),
                        Qty = 1
                    };

                    // Whole cases plus loose units. With case PACK_QTY 12, case weight 6 and
                    // STOCKUP_QTY 30: caseQty is 2 and remainder 6, so weight is 2×6 + 6×0.5 = 15,
                    // and quantity is 2×12 + 6 = 30 when the per-case Qty is 12.
                    var caseQty = Math.Floor(stockup.STOCKUP_QTY.Value / skuPackService.CasePack.PACK_QTY.Value);
                    var caseCapacity = new CapacityInfo()
                    {
                        Weight = caseQty * skuCapaity.Weight,
                        Volume = caseQty * skuCapaity.Volume,
                        Qty = caseQty * skuCapaity.Qty
                    };
                    var remainder = stockup.STOCKUP_QTY.Value % skuPackService.CasePack.PACK_QTY.Value;
                    if (remainder > decimal.Zero)
                    {
                        caseCapacity.Weight += remainder * singleCapacity.Weight;
                        caseCapacity.Volume += remainder * singleCapacity.Volume;
                        caseCapacity.Qty += remainder * singleCapacity.Qty;

                    }

                    // The whole line goes on the open pallet when the SKU is unrestricted or when
                    // no positive limit would be exceeded.
                    if (isRestrict == false || IsOverLimit(palletArrange, caseCapacity) == false)
                    {
                        palletArrange.IsEmpty = false;
                        palletArrange.UsedCapacity.Volume += caseCapacity.Volume;
                        palletArrange.UsedCapacity.Weight += caseCapacity.Weight;
                        palletArrange.UsedCapacity.Qty += caseCapacity.Qty;
                        stockup.TO_LPN_ID = palletArrange.LpnId;
                        RecordSkuAssignPalletArrange(sku, palletArrange);
                        // After an average-capacity SKU is placed on its earlier pallet, filling
                        // continues on the pallet parked by GetSkuPallet, or on the same one if
                        // none was parked.
                        if (isRestrict == false)
                        {
                            palletArrange = GetCurrentPallet(palletArrange);
                        }
                    }
                    else
                    {
                        //计算一下还能放多少Case和散箱数
                        var palletSurplusCapacity = new CapacityInfo()
                        {
                            Weight = palletArrange.TotalCapacity.Weight - palletArrange.UsedCapacity.Weight,
                            Volume = palletArrange.TotalCapacity.Volume - palletArrange.UsedCapacity.Volume,
                            Qty = palletArrange.TotalCapacity.Qty - palletArrange.UsedCapacity.Qty
                        };

                        // Over the limit: work out how much of the line still fits, in whole cases
                        // and loose units.
                        decimal putinPalletCaseQty = 0, putinPalletSingleQty = 0;
                        // When PackQtyPutIn equals the case size, whole cases are counted;
                        // otherwise loose units are counted in multiples of it. With the base
                        // value 1 and a case of 12, units are counted one by one.
                        if (palletArrange.IsPutInByStockup)
                        {
                            var usePackQty = PackQtyPutIn(stockup);
                            if (usePackQty == skuPackService.CasePack.PACK_QTY.Value)
                            {
                                putinPalletCaseQty = CalcPutinCaseQty(palletArrange, skuCapaity, palletSurplusCapacity);
                                ReducePalletCapacity(skuCapaity, palletSurplusCapacity, putinPalletCaseQty);
                            }
                            else
                            {
                                putinPalletSingleQty = CalcPutinSingleByPackQty(palletArrange, singleCapacity, palletSurplusCapacity, usePackQty);
                            }
                        }
                        else
                        {
                            //计算托盘Case数
                            var restrictCaseWeight = palletArrange.TotalCapacity.Weight > decimal.Zero ?
                                (decimal?)Math.Floor(palletSurplusCapacity.Weight / skuCapaity.Weight) : null;
                            // Each positive limit gives a floor count of cases, e.g. surplus
                            // weight 20 and case weight 6 give 3. A dimension with no limit yields
                            // null, which GetMin ignores.
                            var restrictCaseVolume = palletArrange.TotalCapacity.Volume > decimal.Zero ?
                                (decimal?)Math.Floor(palletSurplusCapacity.Volume / skuCapaity.Volume) : null;
                            var restrictCaseQty = palletArrange.TotalCapacity.Qty > decimal.Zero ?
                                (decimal?)Math.Floor(palletSurplusCapacity.Qty / skuCapaity.Qty) : null;
                            putinPalletCaseQty = GetMin(restrictCaseWeight, restrictCaseVolume, restrictCaseQty);
                            // Subtracting the placed cases leaves the room for loose units below.
                            if (putinPalletCaseQty > decimal.Zero)
                            {
                                palletSurplusCapacity.Weight -= putinPalletCaseQty * skuCapaity.Weight;
                                palletSurplusCapacity.Volume -= putinPalletCaseQty * skuCapaity.Volume;
                                palletSurplusCapacity.Qty -= putinPalletCaseQty * skuCapaity.Qty;
                            }

                            //计算托盘散箱数,如果是捆绑托盘组则需要排除托盘组无法捆绑库存
                            if (palletArrange.AllowPutInSingle)
                            {
                                // Loose units fill what is left after the cases. A unit with zero
                                // weight or volume yields 0 for a limited dimension, so no loose
                                // units are placed in that case.
                                var restrictSingleWeight = palletArrange.TotalCapacity.Weight <= decimal.Zero ? (decimal?)null : singleCapacity.Weight > decimal.Zero ? Math.Floor(palletSurplusCapacity.Weight / singleCapacity.Weight) : decimal.Zero;
                                var restrictSingleVolume = palletArrange.TotalCapacity.Volume <= decimal.Zero ? (decimal?)null : singleCapacity.Volume > decimal.Zero ? Math.Floor(palletSurplusCapacity.Volume / singleCapacity.Volume) : decimal.Zero;
                                var restrictSingleQty = palletArrange.TotalCapacity.Qty > decimal.Zero ?
                                    (decimal?)Math.Floor(palletSurplusCapacity.Qty / singleCapacity.Qty) : null;
                                putinPalletSingleQty = GetMin(restrictSingleWeight, restrictSingleVolume, restrictSingleQty);
                            }
                        }

                        //结果放入托盘和达到托盘限制的情况:1.如果托盘空则需要强制拼,否则创建新托盘虚拟托盘让当前库存调用递归拼;2.直接放到新的托盘
                        if (putinPalletSingleQty == decimal.Zero && putinPalletCaseQty == decimal.Zero)
                        {
                            if (palletArrange.IsEmpty)
                            {
                                throw new BusinessException(string.Format("ShippingWaveStockupModeStrategy_Store_000010".R(), stockup.SKU_ID, GroupType));
                            }
                            else
                            {
                                palletArrange.IsFull = true;
                                palletArrange = GeneratePalletArrange(pkLogical);//生成新的虚拟托盘
                                // i-- cancels the loop's i++, so the same line is tried again on
                                // the new pallet.
                                i--;//可能库存还有数量打算给下个虚拟托盘,因此该库存记录重新遍历
                            }
                        }
                        else
                        {
                            //托盘已经放入库存数量
                            if (putinPalletCaseQty > decimal.Zero)
                            {
                                palletArrange.UsedCapacity.Weight += putinPalletCaseQty * skuCapaity.Weight;
                                palletArrange.UsedCapacity.Volume += putinPalletCaseQty * skuCapaity.Volume;
                                palletArrange.UsedCapacity.Qty += putinPalletCaseQty * skuCapaity.Qty;
                            }

                            if (putinPalletSingleQty > decimal.Zero)
                            {
                                palletArrange.UsedCapacity.Weight += putinPalletSingleQty * singleCapacity.Weight;
                                palletArrange.UsedCapacity.Volume += putinPalletSingleQty * singleCapacity.Volume;
                                palletArrange.UsedCapacity.Qty += putinPalletSingleQty * singleCapacity.Qty;
                            }
                            //实际输入托盘的数量
                            var putinQty = putinPalletCaseQty * skuPackService.CasePack.PACK_QTY.Value + putinPalletSingleQty;
                            //需要拆分
                            var cloneStockup = WmsAutoMapper.Mapper.Map<shipping_stockup_detail, shipping_stockup_detail>(stockup);
                            stockup.STOCKUP_QTY = putinQty;
                            stockup.TO_LPN_ID = palletArrange.LpnId;
                            cloneStockup.STOCKUP_QTY -= putinQty;
                            cloneStockup.LINE_ID = GetLineMaxLineId(stockup);
                            details.Insert(i + 1, cloneStockup);
                            RecordSkuAssignPalletArrange(sku, palletArrange);
                            // A line that had to be split always closes the pallet it partly
                            // filled.
                            palletArrange.IsFull = true;
                            palletArrange = GeneratePalletArrange(pkLogical);//生成新的虚拟托盘
                        }
                    }
                }
            }
            return details;
        }

        /// <summary>
        /// Packs one line in whole packs of PACK_QTY units. The pallet and loop index are passed by
        /// ref so this method can open a new pallet or rewind i for a retry, the same way the
        /// caller's loop does.
        /// </summary>
        private void CalcByPackLevel(List<shipping_stockup_detail> details, string pkLogical, shipping_stockup_detail stockup, sku sku,
            CapacityInfo caseCapacity, bool isRestrict, ref PalletArrange palletArrange, ref int i)
        {
            // Number of packs, rounded up: 25 units in packs of 10 give 3.
            var packItemCount = Math.Ceiling(stockup.STOCKUP_QTY.GetValueOrDefault() / stockup.PACK_QTY.GetValueOrDefault());
            var packDetail = skuPackService.GetPack(stockup.PACK_LEVEL);
            CapacityInfo currPackCapacity = null;
            // Pack capacity comes from the pack level's own TARE and VOLUME when both are
            // positive. Otherwise the case capacity is scaled by PACK_QTY / case PACK_QTY: case
            // weight 6, pack 4 and case 12 give 2.
            if (packDetail != null && packDetail.VOLUME > decimal.Zero && packDetail.TARE > decimal.Zero)
            {
                currPackCapacity = new CapacityInfo() { Weight = packDetail.TARE.Value, Volume = packDetail.VOLUME.Value, Qty = stockup.PACK_QTY.GetValueOrDefault() };
            }
            else
            {
                currPackCapacity = new CapacityInfo()
                {
                    Weight = Math.Round(caseCapacity.Weight * stockup.PACK_QTY.Value / skuPackService.CasePack.PACK_QTY.Value, 6),
                    Volume = Math.Round(caseCapacity.Volume * stockup.PACK_QTY.Value / skuPackService.CasePack.PACK_QTY.Value, 6),
                    Qty = stockup.PACK_QTY.GetValueOrDefault()
                };
            }
            var packCapacity = new CapacityInfo()
            {
                Weight = packItemCount * currPackCapacity.Weight,
                Volume = packItemCount * currPackCapacity.Volume,
                Qty = packItemCount * currPackCapacity.Qty
            };
            // Kept in a variable because the unrestricted branch still needs it after placing the
            // line.
            var isOverLimit = IsOverLimit(palletArrange, packCapacity);
            if (isRestrict == false || isOverLimit == false)
            {
                palletArrange.IsEmpty = false;
                palletArrange.UsedCapacity.Volume += packCapacity.Volume;
                palletArrange.UsedCapacity.Weight += packCapacity.Weight;
                palletArrange.UsedCapacity.Qty += packCapacity.Qty;
                stockup.TO_LPN_ID = palletArrange.LpnId;
                RecordSkuAssignPalletArrange(sku, palletArrange);
                // Unrestricted: go back to the parked pallet if there is one. If none was parked
                // and this placement went past a limit, the pallet is closed and a new one opened.
                if (isRestrict == false)
                {
                    var lastPal = GetCurrentPallet(palletArrange);
                    if (isOverLimit && lastPal == palletArrange)
                    {
                        palletArrange.IsFull = true;
                        palletArrange = GeneratePalletArrange(pkLogical);
                    }
                    else
                    {
                        palletArrange = lastPal;
                    }
                }
            }
            else
            {
                //计算一下还能放多少Pack和散箱数
                var palletSurplusCapacity = new CapacityInfo()
                {
                    Weight = palletArrange.TotalCapacity.Weight - palletArrange.UsedCapacity.Weight,
                    Volume = palletArrange.TotalCapacity.Volume - palletArrange.UsedCapacity.Volume,
                    Qty = palletArrange.TotalCapacity.Qty - palletArrange.UsedCapacity.Qty
                };
                // Same floor-and-minimum rule as for cases, counted in packs.
                var putinPalletPackQty = CalcPutinPackQty(palletArrange, currPackCapacity, palletSurplusCapacity);

                //结果放入托盘和达到托盘限制的情况:1.如果托盘空则需要强制拼,否则创建新托盘虚拟托盘让当前库存调用递归拼;2.直接放到新的托盘
                if (putinPalletPackQty == decimal.Zero)
                {
                    if (palletArrange.IsEmpty)
                    {
                        // Bulk goods may overfill an empty pallet. A one-pack line takes the whole
                        // pallet and closes it, while a longer line puts one pack there and splits
                        // off the rest. Other SKUs throw.
                        var isCalcSigleSku = IsBulkGoods(sku);
                        if (isCalcSigleSku)
                        {
                            if (packItemCount == decimal.One)
                            {
                                stockup.TO_LPN_ID = palletArrange.LpnId;
                                palletArrange.IsFull = true;
                                palletArrange = GeneratePalletArrange(pkLogical);
                                return;
                            }
                            putinPalletPackQty = decimal.One;
                        }
                        else
                        {
                            throw new BusinessException(string.Format("ShippingWaveStockupModeStrategy_Store_000010".R(), stockup.SKU_ID, GroupType));
                        }
                    }
                    else
                    {
                        palletArrange.IsFull = true;
                        palletArrange = GeneratePalletArrange(pkLogical);//生成新的虚拟托盘
                        // Rewinds so that the caller's continue and the loop's i++ revisit this
                        // line on the new pallet.
                        i--;//可能库存还有数量打算给下个虚拟托盘,因此该库存记录重新遍历
                        return;
                    }
                }

                //托盘已经放入库存数量
                palletArrange.UsedCapacity.Weight += putinPalletPackQty * currPackCapacity.Weight;
                palletArrange.UsedCapacity.Volume += putinPalletPackQty * currPackCapacity.Volume;
                palletArrange.UsedCapacity.Qty += putinPalletPackQty * currPackCapacity.Qty;

                //实际输入托盘的数量
                var putinQty = putinPalletPackQty * stockup.PACK_QTY.GetValueOrDefault();
                //需要拆分
                var cloneStockup = WmsAutoMapper.Mapper.Map<shipping_stockup_detail, shipping_stockup_detail>(stockup);
                stockup.STOCKUP_QTY = putinQty;
                stockup.TO_LPN_ID = palletArrange.LpnId;
                cloneStockup.STOCKUP_QTY -= putinQty;
                cloneStockup.LINE_ID = GetLineMaxLineId(stockup);
                // The remainder goes right after the source line and is handled in the next
                // iteration.
                details.Insert(i + 1, cloneStockup);
                RecordSkuAssignPalletArrange(sku, palletArrange);
                palletArrange.IsFull = true;
                palletArrange = GeneratePalletArrange(pkLogical);//生成新的虚拟托盘
            }
        }

        /// <summary>
        /// Reads the bulk-goods flag from the SKU rule of the SKU's owner; a missing rule counts as
        /// not bulk.
        /// </summary>
        private bool IsBulkGoods(sku sku)
        {
            return ownerData.GetSkuRule(sku.OWNER_ID, sku.SKU_ID)?.IS_BULK_GOODS == "Y";
        }

        /// <summary>
        /// True only for a non-empty PACK_LEVEL together with a positive PACK_QTY.
        /// </summary>
        private bool IsCalcByPackLevel(shipping_stockup_detail stockup)
        {
            return string.IsNullOrEmpty(stockup.PACK_LEVEL) ? false : stockup.PACK_QTY.GetValueOrDefault() > decimal.Zero;
        }

        /// <summary>
        /// Loose units in groups of packQty: floor(surplus / (unit × packQty)) for each limited
        /// dimension, the minimum taken, times packQty. Surplus weight 10, unit weight 0.5 and
        /// packQty 4 give floor(10/2) = 5 groups, which is 20 units.
        /// </summary>
        private decimal CalcPutinSingleByPackQty(PalletArrange palletArrange, CapacityInfo singleCapacity, CapacityInfo palletSurplusCapacity, decimal packQty)
        {
            var restrictSingleWeight = palletArrange.TotalCapacity.Weight <= decimal.Zero ? (decimal?)null : singleCapacity.Weight > decimal.Zero ? Math.Floor(palletSurplusCapacity.Weight / (singleCapacity.Weight * packQty)) : decimal.Zero;
            var restrictSingleVolume = palletArrange.TotalCapacity.Volume <= decimal.Zero ? (decimal?)null : singleCapacity.Volume > decimal.Zero ? Math.Floor(palletSurplusCapacity.Volume / (singleCapacity.Volume * packQty)) : decimal.Zero;
            var restrictSingleQty = palletArrange.TotalCapacity.Qty > decimal.Zero ?
                (decimal?)Math.Floor(palletSurplusCapacity.Qty / (singleCapacity.Qty * packQty)) : null;
            var putPallet = GetMin(restrictSingleWeight, restrictSingleVolume, restrictSingleQty);
            return putPallet * packQty;
        }

        /// <summary>
        /// Deducts the placed cases from the surplus object in place; zero or negative counts leave
        /// it unchanged.
        /// </summary>
        private static void ReducePalletCapacity(CapacityInfo caseCapacity, CapacityInfo palletSurplusCapacity, decimal putInPalletCaseQty)
        {
            if (putInPalletCaseQty > decimal.Zero)
            {
                palletSurplusCapacity.Weight -= putInPalletCaseQty * caseCapacity.Weight;
                palletSurplusCapacity.Volume -= putInPalletCaseQty * caseCapacity.Volume;
                palletSurplusCapacity.Qty -= putInPalletCaseQty * caseCapacity.Qty;
            }
        }

        /// <summary>
        /// Whole cases that still fit: floor of surplus / case for each positive limit, minimum
        /// taken by GetMin; 0 when no dimension is limited.
        /// </summary>
        private decimal CalcPutinCaseQty(PalletArrange palletArrange, CapacityInfo caseCapacity, CapacityInfo palletSurplusCapacity)
        {
            var restrictCaseWeight = palletArrange.TotalCapacity.Weight > decimal.Zero ?
                (decimal?)Math.Floor(palletSurplusCapacity.Weight / caseCapacity.Weight) : null;
            var restrictCaseVolume = palletArrange.TotalCapacity.Volume > decimal.Zero ?
                (decimal?)Math.Floor(palletSurplusCapacity.Volume / caseCapacity.Volume) : null;
            var restrictCaseQty = palletArrange.TotalCapacity.Qty > decimal.Zero ?
                (decimal?)Math.Floor(palletSurplusCapacity.Qty / caseCapacity.Qty) : null;
            return GetMin(restrictCaseWeight, restrictCaseVolume, restrictCaseQty);
        }

        private decimal CalcPutinPackQty(PalletArrange palletArrange, CapacityInfo packCapacity, CapacityInfo palletSurplusCapacity)
        {
            var restrictCaseWeight = palletArrange.TotalCapacity.Weight > decimal.Zero ?
                (decimal?)Math.Floor(palletSurplusCapacity.Weight / packCapacity.Weight) : null;
            var restrictCaseVolume = palletArrange.TotalCapacity.Volume > decimal.Zero ?
                (decimal?)Math.Floor(palletSurplusCapacity.Volume / packCapacity.Volume) : null;
            var restrictCaseQty = palletArrange.TotalCapacity.Qty > decimal.Zero ?
                (decimal?)Math.Floor(palletSurplusCapacity.Qty / packCapacity.Qty) : null;
            return GetMin(restrictCaseWeight, restrictCaseVolume, restrictCaseQty);
        }

        /// <summary>
        /// Keeps only the first pallet per SKU, so GetSkuPallet steers an SKU back to where it
        /// started in this group; it has no effect outside SKU mode.
        /// </summary>
        private void RecordSkuAssignPalletArrange(sku sku, PalletArrange palletArrange)
        {
            if (IsEnabledSkuCalcLpnMode && skuPalletArrangeMap != null && !skuPalletArrangeMap.ContainsKey(sku.SKU_ID))
            {
                skuPalletArrangeMap.Add(sku.SKU_ID, palletArrange);
            }
        }

        /// <summary>
        /// Returns the SKU's earlier pallet and parks the open one; an SKU seen for the first time
        /// stays on the open pallet and nothing is parked.
        /// </summary>
        private PalletArrange GetSkuPallet(sku sku, PalletArrange palletArrange)
        {
            if (skuPalletArrangeMap != null && skuPalletArrangeMap.ContainsKey(sku.SKU_ID))
            {
                lastPalletArrange = palletArrange;
                return skuPalletArrangeMap[sku.SKU_ID];
            }
            return palletArrange;
        }

        /// <summary>
        /// Returns the parked pallet if there is one, else the given one, and clears the parked
        /// slot so it is used only once.
        /// </summary>
        private PalletArrange GetCurrentPallet(PalletArrange palletArrange)
        {
            var currentPallet = lastPalletArrange != null ? lastPalletArrange : palletArrange;
            lastPalletArrange = null;
            return currentPallet;
        }

        /// <summary>
        /// Unit multiple for IsPutInByStockup pallets; overrides can change it.
        /// </summary>
        protected virtual decimal PackQtyPutIn(shipping_stockup_detail stockup)
        {
            return 1;
        }

        /// <summary>
        /// Smallest non-null value, with nulls standing for unlimited dimensions: (3, null, 5)
        /// gives 3, and all null gives 0.
        /// </summary>
        private decimal GetMin(params decimal?[] decVal)
        {
            var result = decimal.Zero;
            if (decVal.Any())
            {
                return decVal.Where(n => n.HasValue).OrderBy(n => n.Value).FirstOrDefault().GetValueOrDefault();
            }
            return result;
        }

        /// <summary>
        /// Quantity-cap mode: each pallet holds up to TotalPalletQty units regardless of SKU. With
        /// a total of 100, 70 used and a line of 50, 30 units are placed, the pallet is full, and a
        /// 20-unit copy is inserted next for the new pallet.
        /// </summary>
        private List<shipping_stockup_detail> CalculatorLpnByPalletQty(string pkLogical, List<shipping_stockup_detail> details, PalletArrange palletArrange)
        {
            for (var i = 0; i < details.Count; i++)
            {
                var detail = details[i];
                if (detail.STOCKUP_QTY.GetValueOrDefault() <= decimal.Zero)
                {
                    continue;
                }

                decimal qty = 0;

                // Places at most the room left on the pallet.
                if (detail.STOCKUP_QTY > palletArrange.TotalPalletQty - palletArrange.UsedPalletQty)
                {
                    qty = palletArrange.TotalPalletQty - palletArrange.UsedPalletQty;
                }
                else
                {
                    qty = detail.STOCKUP_QTY.GetValueOrDefault();
                }

                detail.TO_LPN_ID = palletArrange.LpnId;
                palletArrange.UsedPalletQty += qty;

                // A line that fills the pallet exactly is not split; the next line simply starts
                // on a new pallet.
                if (palletArrange.UsedPalletQty >= palletArrange.TotalPalletQty)
                {
                    // 拆分多余数量
                    if (qty < detail.STOCKUP_QTY)
                    {
                        var newDetail = WmsAutoMapper.Mapper.Map<shipping_stockup_detail, shipping_stockup_detail>(detail);
                        detail.STOCKUP_QTY = qty;
                        detail.TO_LPN_ID = palletArrange.LpnId;
                        newDetail.STOCKUP_QTY -= qty;
                        newDetail.LINE_ID = GetLineMaxLineId(detail);
                        details.Insert(i + 1, newDetail);
                    }

                    palletArrange.IsFull = true;
                    palletArrange = GeneratePalletArrange(pkLogical);
                }
            }
            return details;
        }

        /// <summary>
        /// SKU-count mode: distinct SKU ids, sorted, are cut into pages of SkuCount, and every line
        /// of a page's SKUs gets that page's pallet; nothing is split. With SkuCount 2 and SKUs A,
        /// B, C, A and B share the first pallet and C goes on the second.
        /// </summary>
        private List<shipping_stockup_detail> CalculatorLpnBySkuCount(string pkLogical, List<shipping_stockup_detail> details, PalletArrange palletArrange)
        {
            var skuIds = details.Select(s => s.SKU_ID).Distinct().OrderBy(o => o).ToList();
            int pageIndex = 0;
            while (true)
            {
                // 按指定SKU数量分配
                var tempSkuids = skuIds.Skip(pageIndex * palletArrange.SkuCount).Take(palletArrange.SkuCount).ToList();
                if (!tempSkuids.Any()) break;

                var palletDetail = details.Where(w => tempSkuids.Contains(w.SKU_ID)).ToList();
                if (!palletDetail.Any()) break;

                palletDetail.ForEach(f => { f.TO_LPN_ID = palletArrange.LpnId; });

                // A short page is the last one, so no further pallet is created.
                if (tempSkuids.Count < palletArrange.SkuCount) break;

                palletArrange = GeneratePalletArrange(pkLogical);
                pageIndex++;
            }

            return details;
        }

        /// <summary>
        /// Delegates to the decorator, so Init must have run first.
        /// </summary>
        private decimal GetLineMaxLineId(shipping_stockup_detail stockup)
        {
            return calculatorLpnDecorator.GetLineMaxLineId(stockup);
        }

        /// <summary>
        /// Over the limit if any positive limit would be exceeded; zero limits are ignored. With a
        /// total weight of 100, 90 used and 15 added, the result is true.
        /// </summary>
        private bool IsOverLimit(PalletArrange palletArrange, CapacityInfo stockupArrange)
        {
            return palletArrange.TotalCapacity.Weight > decimal.Zero && palletArrange.TotalCapacity.Weight < palletArrange.UsedCapacity.Weight + stockupArrange.Weight
                   || palletArrange.TotalCapacity.Volume > decimal.Zero && palletArrange.TotalCapacity.Volume < palletArrange.UsedCapacity.Volume + stockupArrange.Volume
                   || palletArrange.TotalCapacity.Qty > decimal.Zero && palletArrange.TotalCapacity.Qty < palletArrange.UsedCapacity.Qty + stockupArrange.Qty;
        }

        /// <summary>The grouping key of locations without a LOC_GROUP.</summary>
        private const string defaultLocPk = "";

        /// <summary>
        /// Buckets lines by the location group of their LOC and throws for a null or empty list.
        /// Within a bucket, locations are ordered by PK_LOGICAL_LOC then LOC, and each location's
        /// lines by SHIPPING_ORDER_ID then SKU_ID; this is the order in which the pallet passes
        /// fill.
        /// </summary>
        protected Dictionary<string, List<shipping_stockup_detail>> GetPkLogicalDetails(List<shipping_stockup_detail> details)
        {
            var result = new Dictionary<string, List<shipping_stockup_detail>>();
            if (details == null || details.Count == 0)
            {
                throw new System.ArgumentNullException("details", "ShippingWaveStockupModeStrategy_Store_000011".R());
            }

            var detailGroupLoc = details.GroupBy(n => n.LOC).ToDictionary(n => n.Key, n => n.ToList());
            var locCodes = detailGroupLoc.Keys.ToList();
            var locGroup = new Dictionary<string, List<location>>();
            foreach (var locCode in locCodes)
            {
                // Register selects the code in the cache and GetLocation reads it back, so the two
                // calls must stay together and in this order.
                locData.Register(locCode);
                var loc = locData.GetLocation();
                var pkLogical = defaultLocPk;
                // A blank LOC_GROUP falls into the shared default key.
                if (!string.IsNullOrWhiteSpace(loc.LOC_GROUP))
                {
                    pkLogical = loc.LOC_GROUP;
                }
                if (!locGroup.ContainsKey(pkLogical))
                {
                    locGroup.Add(pkLogical, new List<location>());
                }
                locGroup[pkLogical].Add(loc);
            }

            foreach (var plLocations in locGroup)
            {
                var pkLogical = plLocations.Key;
                locCodes = plLocations.Value.OrderBy(n => n.PK_LOGICAL_LOC).ThenBy(n => n.LOC).Select(n => n.LOC).ToList();
                result.Add(pkLogical, locCodes.SelectMany(n => detailGroupLoc[n].OrderBy(m => m.SHIPPING_ORDER_ID).ThenBy(m => m.SKU_ID).ToArray()).ToList());
            }

            return result;
        }

        /// <summary>
        /// Weight, volume and quantity triple used both for pallet limits and for what a case, unit
        /// or pack takes up.
        /// </summary>
        public class CapacityInfo
        {
            public decimal Weight { get; set; }

            public decimal Volume { get; set; }

            public decimal Qty { get; set; }

            /// <summary>
            /// 容器的CONTAINER_SYS_CODE编码
            /// </summary>
            public string CONTAINER_SYS_CODE { get; set; }
        }

        protected class PalletArrange
        {
            public string LpnId { get; set; }

            public CapacityInfo UsedCapacity { get; set; }

            public CapacityInfo TotalCapacity { get; set; }

            /// <summary>
            /// Set when the pallet is closed and replaced by a new one.
            /// </summary>
            public bool IsFull { get; set; }

            /// <summary>
            /// A positive TotalPalletQty selects the quantity-cap mode.
            /// </summary>
            public bool IsCalcByPalletQty { get { return TotalPalletQty > decimal.Zero; } }

            public decimal TotalPalletQty { get; set; }

            public decimal UsedPalletQty { get; set; }

            /// <summary>
            /// True until the first line is placed. An empty pallet that cannot take a line leads
            /// to the exception instead of another new pallet, except for bulk goods in pack mode.
            /// </summary>
            public bool IsEmpty { get; set; }

            public string Loc { get; set; }

            /// <summary>
            /// Allows loose units after whole cases in the capacity pass; it can only be set from
            /// within the assembly.
            /// </summary>
            public bool AllowPutInSingle { get; internal set; }

            /// <summary>
            /// Switches the capacity pass to counting in PackQtyPutIn multiples.
            /// </summary>
            public bool IsPutInByStockup { get; internal set; }

            /// <summary>
            /// A positive value selects SKU-count mode, which takes precedence over the other two
            /// modes.
            /// </summary>
            public int SkuCount { get; set; }
        }
    }
}
