/*
 * Gives stock-up detail generation an inventory allocator and adds no extra conditions, UDFs, pack
 * details or pick-detail steps. Init maps the given std inventory rows to vinventory and loads
 * them into a fresh AssignInvDefault, which AssignInv then exposes. AssignInv is null until Init
 * has run.
 */
using System.Collections.Generic;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Extra;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Model.Models;
 

namespace SCM.WMS7.Service.CustomsDeclaration.JALROTOR
{
    /// <summary>
    /// 过渡客户
    /// 
    /// </summary>
    public class GenerateShippingStockupDetail : IShippingStockupDetailExtra
    {
        /// <summary>
        /// Replaced on every Init call, so only the last inventory list given is used.
        /// </summary>
        private AssignInvDefault assignInv;

        public GenerateShippingStockupDetail( )
        { }

        public void Init(List<vinventory_std> invs)
        {
            // The AutoMapper profile from List<vinventory_std> to List<vinventory> must be
            // registered, or this mapping fails.
            SetAssignInv(WmsAutoMapper.Mapper.Map<List<vinventory>>(invs));
        }

        private void SetAssignInv(List<vinventory> invs)
        {
            assignInv = new AssignInvDefault();
            assignInv.SetVinventories(invs);
        }

        public DTO.Other.InvKeyDTO GetExtraCondition(Common.RepeatKeyValuePair<Model.Models.shipping_stockup_detail, decimal> stockup)
        {
            // Null means no extra inventory key filter for this stock-up line.
            return null;
        }

        public DTO.Api.UDFSettingDTO GetExtraUdf(Common.RepeatKeyValuePair<Model.Models.shipping_stockup_detail, decimal> stockup)
        {
            return null;
        }

        public void GetExtraMethod(List<Model.Models.shipping_pick_detail> pickDetails)
        {
        }

        public DTO.Api.PackDetailDTO GetExtraPackDetail(Common.RepeatKeyValuePair<Model.Models.shipping_stockup_detail, decimal> stockup)
        {
            return null;
        }

        /// <summary>
        /// Returns the concrete allocator as IAssignInv and is null before Init.
        /// </summary>
        public IAssignInv AssignInv { get { return assignInv; } }
 
    }
}
