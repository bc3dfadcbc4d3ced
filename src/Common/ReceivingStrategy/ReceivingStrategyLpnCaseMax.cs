/*
 * Limits how many distinct cases can be received onto one pallet (LPN). The limit is PALLET_TI
 * times PALLET_HI from the pack of the first row. Cases already received on the pallet are
 * combined with the case IDs in this batch. Exceeding the limit throws a BusinessException. The
 * check is skipped when there is no pallet ID, no positive limit, or the pallet also holds another
 * SKU.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.Common.ReceivingStrategy
{
    /// <summary>
    /// 托盘最大箱数
    /// </summary>
    public partial class ReceivingStrategyLpnCaseMax : ReceivingStrategyValidation
    {
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        private ISkuPackService skuPackService;

        public override DTO.Enum.ReceivingStrategy Strategy => DTO.Enum.ReceivingStrategy.LpnCaseMax;

        /// <summary>
        /// 托盘最大箱数
        /// </summary>
        public override void Check()
        {
            //1.托盘号为为空不验证
            if (Data.Count == 0)
            {
                return;
            }
            // Only the first row's LPN is examined, so the whole batch is treated as going onto
            // that one pallet.
            if (string.IsNullOrEmpty(CommonMethod.GetRealString(Data.First().LPN_ID)))
            {
                return;
            }
            //2.拿到该托盘下能支持的最大箱数
            var ruleMaxCaseQty = GetLpnMaxCaseQty();
            //没有最大箱信息直接退出
            if (ruleMaxCaseQty <= 0)
            {
                return;
            }
            // Mixed-SKU pallets are not limited by this rule because the limit comes from a single
            // SKU's pack.
            if (IsLpnIncludeOtherSku())
            {
                return;
            }
            var receipedCases = GetReceivedCases();
            // New case IDs are appended to the received ones before counting.
            receipedCases.AddRange(Data.Select(n => n.CASE_ID));
            //4.托盘实际收货的箱数
            var lpnRealCaseQty = receipedCases.Distinct().Count();
            var msg = $"托盘{Data.First().LPN_ID}收货箱数超过该托盘最大箱数[{ruleMaxCaseQty}]限制";
            //5.比较<实际收货的箱数>是否超出<该托盘最大的箱数>,如果超出则提示文字并退出，否则继续验证

            if (lpnRealCaseQty > ruleMaxCaseQty)
            {
                // The message names the first row's LPN and the computed limit.
                throw new BusinessException(msg);
            }
        }

        /// <summary>
        /// 拿托盘的规则最大箱数
        /// </summary>
        private decimal GetLpnMaxCaseQty()
        {
            //1.拿到data的第一条数据的包装ID
            var packId = Data.First().PACK_ID;
            //2.拿到包装的详细信息
            skuPackService.Init(packId);
            //3.拿托盘所能支持的最大箱数
            var packDetail = skuPackService.GetPackDetail("4");
            if (packDetail == null)
            {
                // A missing pack detail returns 0, which Check treats as no limit.
                return 0;
            }
            // A null TI or HI makes the product 0, so the pallet is not limited.
            return (packDetail.PALLET_TI ?? 0) * (packDetail.PALLET_HI ?? 0);
        }
    }
}
