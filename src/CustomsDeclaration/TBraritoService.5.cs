/*
 * Confirms stockup picks that move goods onto a target LPN (TO_LPN_ID). There are two paths: a
 * whole-LPN pick, plus a VLM variant that checks the pick mode first, and a loose-piece pick that
 * runs under a lock keyed by the target LPN. Both paths load the open stockup detail rows and pass
 * the confirmed quantity to StockupPickBySku, which does the actual allocation. The whole-LPN path
 * always marks the pick as complete. The loose-piece path marks it complete only when this pick
 * clears everything still outstanding on the target LPN.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Customization;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using Quantum.Framework;
using SCM.WMS7.Service.Common.ApplicationService;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// TBraritoService
    /// </summary>
    public partial class TBraritoService : BaseService, ITBraritoService, IAppService
    {
        /// <summary>
        /// 拣整箱货
        /// </summary>
        /// <param name="lpnId"></param>
        /// <param name="toLpnId"></param>
        public void StockupWholeLpnPick(string lpnId, string toLpnId)
        {
            // Loads every detail row on the target LPN, with no status filter. The sum of their
            // STOCKUP_QTY is the quantity picked, and a null sum becomes 0.
            var stockupPickInfos = _repo.GetByQuery<shipping_stockup_detail>(n => n.TO_LPN_ID == toLpnId);
            CheckWholeLpnStockupQty(stockupPickInfos, toLpnId);
            //尝试整拣齐
            StockupPickBySku(stockupPickInfos, stockupPickInfos.Sum(n => n.STOCKUP_QTY) ?? 0, lpnId, toLpnId, true);
        }



        /// <summary>
        /// 整箱货VLM模式绑箱拣货确认
        /// </summary>
        /// <param name="lpnId"></param>
        /// <param name="toLpnId"></param>
        public void StockupWholeLpnVLMPick(string lpnId, string toLpnId)
        {
            // The mode check runs before any pick work, so a wrong mode stops the call before
            // anything is picked.
            CheckVLMPickMode(toLpnId);
            StockupWholeLpnPick(lpnId, toLpnId);
        }

        /// <summary>
        /// 散件拣货确认
        /// </summary>
        /// <param name="pickInfo"></param>
        /// <param name="pickedQty"></param>
        /// <param name="lot"></param>
        public bool StockupPick(ShippingStockupPickInfo pickInfo, decimal pickedQty, LotAttributeDTO lot)
        {
            // The lock is keyed by this method's name and the target LPN, so concurrent picks to
            // the same LPN are serialized. The reads and the pick below all run after Lock().
            using (var proxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(nameof(StockupPick), pickInfo.TO_LPN_ID))
            {
                proxy.SetWhId(CommonMethod.GetWhGid(_unity));
                proxy.Lock();
                //验证拣货数量是否超拣
                var confirmQty = pickedQty;

                //VLM件拣DA形成的集货明细数量使用的是包装数量，其他模式使用的包装为1，需要根据包装系数进行转换
                if (lot != null && !string.IsNullOrEmpty(lot.LOT_ATTR03))
                {
                    var pack = CacheMethod.GetPackDetailByUom(pickInfo.PACK_ID, pickInfo.UOM_ID, _unity);
                    if (pack == null)
                    {
                        throw new BusinessException(C.R("包装明细不存在！"));
                    }
                    if (pack.PACK_QTY > 0)
                    {
                        // Converts packs to base units. For example, a PACK_QTY of 12 and a
                        // pickedQty of 2 give a confirmQty of 24. When PACK_QTY is null or not
                        // positive, confirmQty stays equal to pickedQty.
                        confirmQty = (pack.PACK_QTY ?? 0) * pickedQty;
                    }
                }
                int[] stockupStatus = { OrderStockupStatus.New, OrderStockupStatus.PartStockup };
                // Selects only open rows, with status New or PartStockup, that still have an
                // unpicked quantity and match this SKU, location, pack and UOM.
                var stockupPickInfos = _repo.GetByQuery<shipping_stockup_detail>(n => n.OWNER_ID == pickInfo.OWNER_ID &&
                                n.SKU_ID == pickInfo.SKU_ID && n.LOC == pickInfo.LOC &&
                                n.TO_LPN_ID == pickInfo.TO_LPN_ID && n.PACK_ID == pickInfo.PACK_ID && n.UOM_ID == pickInfo.UOM_ID &&
                                stockupStatus.Contains(n.STOCKUP_STATUS_SC) && n.STOCKUP_QTY > n.PICKED_QTY
                            );
                CheckStockupQty(confirmQty);
                //检查集货能够被此次拣货的数量满足
                CheckCanStockupQty(stockupPickInfos, confirmQty, pickInfo);
                //从库存装车的为拣货待出库DA
                if (lot != null && !string.IsNullOrEmpty(lot.LOT_ATTR03))
                {
                    var invs =
                        _repo.GetByQuery<vinventory>(v =>
                            v.LOC == pickInfo.LOC && v.SKU_ID == pickInfo.SKU_ID &&
                            v.LOT_ATTR03 == lot.LOT_ATTR03);
                    if (invs == null || !invs.Any())
                    {
                        throw new BusinessException(C.R("库存不存在！"));
                    }
                    // Compares the number of inventory rows with the unconverted pickedQty, not
                    // with confirmQty.
                    if (invs.Count < pickedQty)
                    {
                        throw new BusinessException(C.R("库存条数不满足拣货数量！"));
                    }
                }

                // Sums the outstanding quantity over all open rows on the target LPN, across every
                // SKU. If 30 units are outstanding and confirmQty is 24, isCompleted is false.
                var confirmedQty =
                    _repo.GetQueryableByQuery<shipping_stockup_detail>(n =>
                        n.TO_LPN_ID == pickInfo.TO_LPN_ID && stockupStatus.Contains(n.STOCKUP_STATUS_SC)).Sum(n => n.STOCKUP_QTY - n.PICKED_QTY);
                bool isCompleted = confirmedQty == confirmQty;
                //自动整拣齐，先取得未拣整箱货的集货明细
                if (stockupPickInfos != null && stockupPickInfos.Any())
                {
                    // When no rows match, nothing is picked, but isCompleted is still returned.
                    StockupPickBySku(stockupPickInfos, confirmQty, null, pickInfo.TO_LPN_ID, isCompleted, lot);
                }
                return isCompleted;
            }
        }


    }
}
