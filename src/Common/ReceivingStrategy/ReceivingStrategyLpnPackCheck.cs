/*
 * Pallet pack check strategy, registered as LPNPackCheck. It holds helpers that classify a
 * received quantity as case or piece and that test whether any received row carries an LPN.
 */
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Table;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.SkuManage;

namespace SCM.WMS7.Service.Common.ReceivingStrategy
{
    /// <summary>
    /// 專搬托檢查。
    /// </summary>
    public class ReceivingStrategyLpnPackCheck : ReceivingStrategyValidation
    {
        /// <summary>
        /// 策略
        /// </summary>
        public override DTO.Enum.ReceivingStrategy Strategy => DTO.Enum.ReceivingStrategy.LPNPackCheck;

        /// <summary>
        /// 注入 CrudRepositoryBase
        /// </summary>
        CrudRepositoryBase _repo;
        /// <summary>
        /// 注入 SkuPackService
        /// </summary>
        SkuPackService skuPackService;

        /// <summary>
        /// 取得商品PackType
        /// </summary>
        /// <param name="orgQty"></param>
        /// <param name="packid"></param>
        /// <returns></returns>
        PackType GetPackType(decimal orgQty, string packid)
        {
            // Initialises the pack first, then returns Case only when the quantity is an exact
            // multiple of the case PACK_QTY. For example, 36 with a pack of 12 gives Case, and 40
            // gives Piece.
            skuPackService.Init(packid);
            if (skuPackService.CasePack != null)
            {
                if ((orgQty % skuPackService.CasePack.PACK_QTY) == 0)
                {
                    return PackType.Case;
                }
            }
            return PackType.Piece;
        }

        /// <summary>
        /// 驗證
        /// </summary>
        /// <returns></returns>
        bool IsValid()
        {
            // True when any row's LPN_ID is non-empty after CommonMethod.GetRealString.
            return Data.Any(n => !string.IsNullOrEmpty(CommonMethod.GetRealString(n.LPN_ID)));
        }
    }
}
