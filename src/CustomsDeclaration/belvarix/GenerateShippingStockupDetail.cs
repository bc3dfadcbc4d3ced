/*
 * Builds an inventory assigner from the inventory rows given to Init and exposes it through
 * AssignInv for stockup generation. The condition, UDF and pack-detail hooks return null, and the
 * pick-detail hook does nothing. Init must run before AssignInv is read.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.CustomsDeclaration.belvarix
{
    /// <summary>
    /// 该类是海关生成备货明细的自定义方法
    /// 在生成波次[备货组]时，会调用该接口的方法
    /// </summary>
    public class GenerateShippingStockupDetail : Common.ShippingWaveStockupModeStrategy.Extra.IShippingStockupDetailExtra
    {
        private AssignInvDefault assignInv;

        public GenerateShippingStockupDetail()
        {

        }

        public void Init(List<vinventory_std> invs)
        {
            
            // Converts the standard inventory rows to vinventory, the type the assigner takes,
            // before building it.
            SetAssignInv(WmsAutoMapper.Mapper.Map<List<vinventory>>(invs));
            
        }

        private void SetAssignInv(List<vinventory> invs)
        {
            // Makes a new assigner on every call, so calling Init again drops any earlier
            // inventory.
            this.assignInv = new AssignInvDefault();
            this.assignInv.SetVinventories(invs);
        }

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
        public IAssignInv AssignInv => this.assignInv;
    }
}
