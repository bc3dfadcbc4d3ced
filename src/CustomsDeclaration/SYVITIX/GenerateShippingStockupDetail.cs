/*
 * Supplies the extra stock-up hooks with no extra conditions, UDFs, pack details or pick handling;
 * its only effect is an inventory assigner built from the inventory passed to Init.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.FuzzySearch;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ParamMapper;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Extra;
using SCM.WMS7.DTO.Msg;
using SCM.WMS7.Service.Common.WorkflowProcessor;
using Quantum.Framework;
using SCM.WMS7.Service.Common.Processor;

namespace SCM.WMS7.Service.CustomsDeclaration.SYVITIX
{
    /// <summary>
    /// CBD生成额外备货明细，此strategy接口已被弃用
    /// </summary>
    public class GenerateShippingStockupDetail : IShippingStockupDetailExtra
    {
        private SCM.WMS7.Service.Inv.AssignInvDefault assignInv;

        public GenerateShippingStockupDetail()
        {
        }

        /// <summary>
        /// Each call maps the std inventory rows to vinventory and replaces the assigner, so
        /// AssignInv reflects only the latest list.
        /// </summary>
        public void Init(List<vinventory_std> invs)
        {
            SetAssignInv(WmsAutoMapper.Mapper.Map<List<vinventory_std>, List<vinventory>>(invs));
        }

        /// <summary>
        /// A new AssignInvDefault is created on every call, and SetVinventories gives it the mapped
        /// rows.
        /// </summary>
        private void SetAssignInv(List<vinventory> invs)
        {
            assignInv = new SCM.WMS7.Service.Inv.AssignInvDefault();
            assignInv.SetVinventories(invs);
        }

        /// <summary>
        /// This hook, GetExtraUdf and GetExtraPackDetail return null for every stock-up, and
        /// GetExtraMethod does nothing.
        /// </summary>
        public InvKeyDTO GetExtraCondition(RepeatKeyValuePair<shipping_stockup_detail, decimal> stockup)
        {
            return null;
        }

        public UDFSettingDTO GetExtraUdf(RepeatKeyValuePair<shipping_stockup_detail, decimal> stockup)
        {
            return null;
        }

        public void GetExtraMethod(List<shipping_pick_detail> pickDetails)
        {
        }

        public PackDetailDTO GetExtraPackDetail(RepeatKeyValuePair<shipping_stockup_detail, decimal> stockup)
        {
            return null;
        }

        /// <summary>
        /// Null until Init has run.
        /// </summary>
        public IAssignInv AssignInv
        {
            get { return assignInv; }
        }
    }
}
