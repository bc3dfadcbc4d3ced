/*
 * Splits a wave's stock-up lines onto LPNs. Template switches choose a case-to-storage group, a
 * piece-to-pick-location group, or both, and each group rewrites the lines it handles. A
 * sampled-detail record is then built and saved for each target LPN, and StockupToLpnDtls keeps
 * those records. Pick-mode lines bypass grouping and get no record; they are appended last.
 */
using Quantum.Applications;
using Quantum.Framework;
using SCM.WMS7.Contract.WMS7;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TaskUnity = Quantum.Applications.Task;
using SCM.WMS7.Model.Context;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Generate.CalculatorLpnGroup;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Generate
{
    /// <summary>
    /// 按lpn拆分波次出库转库
    /// </summary>
    public partial class ShippingStockupCalculatorLpnDecorator : ShippingWaveStockupGenerateDecorator
    {
        /// <summary>
        /// 按箱转库作业验证　
        /// </summary>
        private bool IsCaseValid
        {
            get { return Template.IS_LPN_SPLIT == FlagEnum.Y.ToString(); }
        }
        /// <summary>
        /// 按件转库作业验证
        /// </summary>
        private bool IsPieceValid
        {
            get
            {
                // An empty template CARTON_ID turns piece splitting off even when the flag is "Y".
                return Template.IS_STOCKUP_SPLIT == FlagEnum.Y.ToString() && !string.IsNullOrEmpty(Template.CARTON_ID);
            }
        }

        public ShippingStockupCalculatorLpnDecorator(IWmsWorkContext unity)
            : base(unity)
        {
        }

        public List<wave_stockup_lpn_sampled_dtl> StockupToLpnDtls { get; private set; }

        protected override List<shipping_stockup_detail> Decorator(List<shipping_stockup_detail> details)
        {
            var groups = BuildGroups();
            // With both switches off, the lines return untouched and no sampled records are built
            // or saved.
            if (groups.Count == 0)
            {
                return details;
            }

            var result = new List<shipping_stockup_detail>();
            // Pick-mode lines are taken out before grouping and re-added only after the records
            // are built, so no group sees them and none of their LPNs gets a record.
            var totalPickStockupDetails = details.Where(x => x.STOCKUP_MODE == EnumStockupMode.PICK.ToString()).ToList();
            if (totalPickStockupDetails.Any())
            {
                details.RemoveAll(x => totalPickStockupDetails.Contains(x));
            }

            foreach (var group in groups)
            {
                // Init(this) must run before CalculatorLpn. The case group, when present, runs
                // before the piece group, and both are given the same details list.
                group.Init(this);
                result.AddRange(group.CalculatorLpn(details));
            }

            result.AddRange(details);
            InsertStockupToLpnDtls(result);
            result.AddRange(totalPickStockupDetails);
            return result;
        }

        /// <summary>
        /// 按箱转库(整箱-储区)和按件转库(整件分拣到拣货位)的分组, 按模板开关
        /// </summary>
        private List<CalculatorLpnGroupAbstrator> BuildGroups()
        {
            var groups = new List<CalculatorLpnGroupAbstrator>();
            if (IsCaseValid)
            {
                groups.Add(new CalculatorLpnCaseInStorateLocGroup(unity));
            }
            if (IsPieceValid)
            {
                groups.Add(new CalculatorLpnCaseInPieceLocGroup(unity));
            }
            return groups;
        }

        /// <summary>
        /// 生成转库LPN抽检明细并加入保存
        /// </summary>
        private void InsertStockupToLpnDtls(List<shipping_stockup_detail> details)
        {
            StockupToLpnDtls = BuildToLpns(details);
            if (StockupToLpnDtls.Count > 0)
            {
                // The unit-of-work wrapper is resolved from the work context on each call.
                unity.Resolve<SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<scmwmsContext>>().Insert(StockupToLpnDtls);
            }
        }

        private List<wave_stockup_lpn_sampled_dtl> BuildToLpns(List<shipping_stockup_detail> details)
        {
            var toLpns = new List<wave_stockup_lpn_sampled_dtl>();
            if (details.Count > 0)
            {
                // The first line's wave id is stamped on every record.
                var waveId = details.First().WAVE_ID;
                foreach (var lpnGroup in details.GroupBy(n => n.TO_LPN_ID))
                {
                    // Lines without a target LPN produce no record.
                    if (string.IsNullOrEmpty(lpnGroup.Key))
                    {
                        continue;
                    }

                    // Example: on one LPN, lines of a customer with IS_SAMPLED "Y" carrying lots
                    // L1, L1 and L2, plus a line of a non-sampled customer with L3, give {L1, L2}.
                    // A customer missing from Customers counts as not sampled.
                    var sampledCollection = lpnGroup.GroupBy(n => n.CUSTOMER_ID)
                        .Where(n => Customers.FirstOrDefault(m => m.CUSTOMER_ID == n.Key)?.IS_SAMPLED == FlagEnum.Y.ToString())
                        .SelectMany(n => n.Where(m => !string.IsNullOrEmpty(m.LOT_ATTR01)).Select(m => m.LOT_ATTR01))
                        .Distinct()
                        .ToArray();

                    // IS_SAMPLED starts at "N"; SampledIncludeValuableSku in the sampling
                    // decorator sets it to "Y".
                    toLpns.Add(new wave_stockup_lpn_sampled_dtl
                    {
                        WAVE_ID = waveId,
                        LPN_ID = lpnGroup.Key,
                        SAMPLED_COLLECTION = sampledCollection.Plain(null, ","),
                        SAMPLED_RESULT = string.Empty,
                        IS_SAMPLED = "N"
                    });
                }
            }
            return toLpns;
        }
    }
}
