/*
 * Turns stock taken from storage locations into replenishment requests toward one target location,
 * the first ToLocs entry of the IExceedLocProcess given to SetExceedProcessor. SetExceedProcessor
 * must be called before IsValid, ExceedLoc or GenerateExceed run. When the template enables exceed
 * stockup and replenishment, GetValidInvs offers storage-location inventory. The LOC of each
 * stockup detail is replaced by ExceedLoc after checks that it is set and that it exists.
 * GenerateExceed then appends a ReplenishmentPreViewRequestDTO to Exceeds or merges into an
 * existing one. Inventory sent to whole-LPN replenishment is recorded in LpnInvs and CurrLpnInvs,
 * which GetValidInvs uses to hold back LPN inventory claimed outside this instance.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupProcessor.PackLevelGroup
{
    public abstract class ShippingWaveStockupExceedBaseProcessor : ShippingWaveStockupAbstractProcessor
    {
        private IExceedLocProcess exceedProcessor;
        private List<vinventory> lpnInvs;
        private List<vinventory> currLpnInvs;

        /// <summary>
        /// When true, GenerateExceed adds quantity to an existing request for the same inventory
        /// and rule instead of adding a new one; the constructor sets it to true.
        /// </summary>
        public bool IsMegerExceeds { get; set; }

        /// <summary>
        /// Created on first read; it holds only the inventory this instance itself added to
        /// LpnInvs.
        /// </summary>
        private List<vinventory> CurrLpnInvs
        {
            get { if (currLpnInvs == null) { currLpnInvs = new List<vinventory>(); } return currLpnInvs; }
        }

        public ShippingWaveStockupExceedBaseProcessor(CrudRepositoryBase repo
            , CacheOwnerInfo ownerInfo
            , ISkuPackService skuPackService
            , CacheLocationData locationData
            , wave_template template
            , List<string> trackFields
            , Dictionary<string, decimal> lineIdMap)
            : base(repo, ownerInfo, skuPackService, locationData, template, trackFields, lineIdMap)
        {
            Exceeds = new List<ReplenishmentPreViewRequestDTO>();
            IsMegerExceeds = true;
        }

        protected void SetExceedProcessor(IExceedLocProcess exceedLocProcessor)
        {
            this.exceedProcessor = exceedLocProcessor;
        }

        protected override bool IsValid(WaveOrderStockupDetail item)
        {
            // Reading ToLocs throws if exceedProcessor was never set. Requiring at least one
            // to-location also keeps ExceedLoc from indexing an empty list later.
            return "Y".Equals(template.IS_EXCEED_STOCKUP)
                && "Y".Equals(template.IS_REPLENISHMENT)
                && !string.IsNullOrEmpty(template.REPLENISHMENT_TEMPLATE_ID)
                && exceedProcessor.ToLocs != null
                && exceedProcessor.ToLocs.Count > 0;
        }

        protected override void SpecailGenerate(shipping_stockup_detail stockup, vinventory inv)
        {
            stockup.SSD_UDF10 = "N";
        }

        protected override bool IsSpecailField(string field)
        {
            return "LOC".Equals(field);
        }

        protected override object GetSpecialFieldValue(shipping_stockup_detail stockup, vinventory inv, object currVal)
        {
            // LOC is the only special field, so every stockup detail is pointed at ExceedLoc. Both
            // checks run on each call and throw a BusinessException naming the SKU when ExceedLoc
            // is empty or when locationData returns no location for it.
            CheckExceedLoc(inv);
            CheckExceedLocExist(inv);
            return ExceedLoc;
        }

        private void CheckExceedLoc(vinventory inv)
        {
            if (string.IsNullOrEmpty(ExceedLoc))
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]补货设置的{2}为空")
                    , C.R("SKU_ID"), inv.SKU_ID, C.R("LOC"), ExceedLoc));
            }
        }

        private void CheckExceedLocExist(vinventory inv)
        {
            locationData.Register(ExceedLoc);
            if (locationData.GetLocation() == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]补货设置的{2}[{3}]不存在或已删除")
                    , C.R("SKU_ID"), inv.SKU_ID, C.R("LOC"), ExceedLoc));
            }
        }
        public string ExceedLoc
        {
            // This is always the first entry, so the order of the exceed processor's ToLocs
            // decides the target.
            get { return exceedProcessor.ToLocs[0]; }
        }

        private replenishment_template RepTemplate
        {
            // The template is looked up through repo again on every access, and GenerateExceed can
            // read it twice in one condition.
            get { return repo.GetByID<replenishment_template>(template.REPLENISHMENT_TEMPLATE_ID); }
        }

        public List<vinventory> LpnInvs
        {
            // Reads never return null; the setter lets a caller supply the list.
            get { if (lpnInvs == null) { lpnInvs = new List<vinventory>(); } return lpnInvs; }
            set { lpnInvs = value; }
        }

        protected override void GenerateExceed(WaveOrderStockupDetail item, vinventory inv, shipping_stockup_detail stockupDetail)
        {
            var skuRep = exceedProcessor.GetSkuRep(ExceedLoc);
            if (IsMegerExceeds)
            {
                // Example: two stockup details of 5 and 7 from the same inventory and rule yield
                // one request with RepTaskQty 12.
                var sameToLoc = Exceeds.FirstOrDefault(n => n.StockupInv == inv && n.SkuRep == skuRep);
                if (sameToLoc != null)
                {
                    sameToLoc.RepTaskQty += stockupDetail.STOCKUP_QTY.GetValueOrDefault();
                    return;
                }
            }

            // A null skuRep also passes this check, because null differs from "CasePieceLoc";
            // CasePieceLoc targets never go to LpnInvs.
            if (skuRep?.TO_LOC_USAGE != "CasePieceLoc")
            {
                // Inventory counts as LPN replenishment when the template type is LPN, or when the
                // rule level is PalletLoc or CaseInPalletLoc and the template type is not SkuRep.
                if (RepTemplate?.REPLENISHMENT_TYPE == "LPN" ||
                        (skuRep != null && skuRep.REPLENISHMEN_LEVEL.IsIn(SkuReplenishmenLevel.PalletLoc.OrdinalCode(), SkuReplenishmenLevel.CaseInPalletLoc.OrdinalCode()) && RepTemplate?.REPLENISHMENT_TYPE != "SkuRep"))
                {

                    LpnInvs.Add(inv);
                    this.CurrLpnInvs.Add(inv);

                }
            }
            // A new request carries the order line, the rule, the stockup quantity, High priority,
            // the detail's LPN with the inventory location, lot attributes mapped from the detail,
            // and both the detail and the inventory.
            Exceeds.Add(new ReplenishmentPreViewRequestDTO()
            {
                ShippingOrderId = item.SHIPPING_ORDER_ID,
                LineId = item.LINE_ID,
                SkuRep = skuRep,
                RepTaskQty = stockupDetail.STOCKUP_QTY.GetValueOrDefault(),
                Priority = TaskPriority.High,
                Inv = new InvKey()
                {
                    LPN_ID = stockupDetail.LPN_ID,
                    LOC = inv.LOC
                },
                Lot = WmsAutoMapper.Mapper.Map<shipping_stockup_detail, LotAttributeDTO>(stockupDetail),
                Stockup = stockupDetail,
                StockupInv = inv
            });
        }

        protected virtual bool IsSameTrackingStockupDetail(shipping_stockup_detail stockupDetail, shipping_stockup_detail stockupDetail2)
        {
            // Two details match when their keys built over trackFieldIds are equal.
            return CommonMethod.GenerateUniqueKey(stockupDetail, trackFieldIds) == CommonMethod.GenerateUniqueKey(stockupDetail2, trackFieldIds);
        }

        protected override List<vinventory> GetValidInvs(WaveOrderStockupDetail item, List<vinventory> invs)
        {

            // Inventory in LpnInvs is skipped unless this instance added it through CurrLpnInvs,
            // so a list assigned through the LpnInvs setter hides LPN picks made elsewhere. A null
            // AVAILABLE_QTY fails the > 0 test.
            return invs.Where(s =>
            s.AVAILABLE_QTY > 0
            && IsStorgLoc(s.LOC)
            && (CurrLpnInvs.Contains(s) || !LpnInvs.Contains(s))
            && IsValidInv(item, s)
            ).ToList();
        }

        /// <summary>
        /// This is a hook for subclasses; the default accepts every inventory row.
        /// </summary>
        protected virtual bool IsValidInv(WaveOrderStockupDetail item, vinventory inv)
        {
            return true;
        }
    }
}
