using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.DTO.Api;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen;
using Quantum.FrameWorkCore.WebUI;
using FunctionStatusProxyService;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public partial class SolnoRenExpandService : BaseService, IAppService
    {
        #region  拣货交接流程

        /// <summary>
        /// 拣货交接-获取波次信息
        /// </summary>
        /// <param name="waveId"></param>
        /// <returns></returns>
        public List<object> GetWaveInfos(string waveId)
        {
            CheckUserIsHavePickingStation();
            // Picking stations are split on both ASCII and full-width commas, and empty entries
            // are dropped.
            var pcikStations = LoginUser.USERINFO_UDF1.Split(new char[2] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            var zoneIds = CommonMethod.GetAuthorizationZones(LoginUser, UserContext.GetUserSessionID(), CommonMethod.GetWh(unity));
            // Open wave orders in authorised zones only: they must have a wave and be below Picked
            // status.
            DefaultLambdaExpression<v_shipping_list> orderConditionLb = new DefaultLambdaExpression<v_shipping_list>(x => zoneIds.Contains(x.SO_UDF11) && !string.IsNullOrEmpty(x.WAVE_ID) && x.ORDER_STATUS_SC < OrderStatus.Picked);
            if (!string.IsNullOrWhiteSpace(waveId))
            {
                orderConditionLb.Append("WAVE_ID", waveId);
            }
            var Orders = repo.GetQueryableByQuery(orderConditionLb.GetExpression(), true);
            if (!Orders.Any())
            {
                throw new BusinessException(C.R("没有查询到符合条件出库单"));
            }
            var OrderIds = Orders.Select(x => x.SHIPPING_ORDER_ID).ToList();
            var result = from orderDetail in unitofWork.DataContext.v_shipping_detail_list.AsNoTracking()
                         join skuinfo in unitofWork.DataContext.skus.AsNoTracking() on orderDetail.SKU_ID equals skuinfo.SKU_ID
                         where OrderIds.Contains(orderDetail.SHIPPING_ORDER_ID) && pcikStations.Contains(skuinfo.COUNTRY_OF_ORIGIN)
                         select orderDetail;
            if (!result.Any())
            {
                throw new BusinessException(C.R("没有查询到符合条件出库明细"));
            }
            var orderDetails = result.ToList();
            // Keeps only the orders that still have lines for the user's stations, so containers
            // are looked up just for those.
            OrderIds = orderDetails.Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();
            // Only containers created by the current user count as bound, matching
            // CheckIsBindContainer.
            var shippingContainers = repo.GetByQuery<shipping_container>(x => OrderIds.Contains(x.SCONTAINER_UDF19) && x.CREATED_BY == LoginUser.UserID, true, true);

            var GetContainer = new Func<string, shipping_container>(shippingOrderId =>
            {
                return shippingContainers.FirstOrDefault(x => x.SCONTAINER_UDF19 == shippingOrderId);
            });

            var GetOrderInfo = new Func<List<v_shipping_detail_list>, List<object>>(shippingDetails =>
            {
                return shippingDetails.GroupBy(x => x.SHIPPING_ORDER_ID).Select(x =>
                {
                    var container = GetContainer(x.Key);
                    return new
                    {
                        SHIPPING_ORDER_ID = x.Key,
                        ORDER_QTY = x.Sum(a => a.ORDER_QTY),
                        BindStatus = container == null ? "N" : "Y",
                        SCONTAINER_ID = container?.SHIPPING_CONTAINER_ID,
                        LPN_NO = container?.LPN_NO,
                        LOC = container?.LOC_CONVERGE,
                        Order = Orders.FirstOrDefault(y => y.SHIPPING_ORDER_ID == x.Key),
                        Details = x.ToList(),
                    };
                }).Cast<object>().ToList();
            });

            return orderDetails.GroupBy(x => x.WAVE_ID).
                Select(x => new
                {
                    WAVE_ID = x.Key,
                    ORDER_TOTAL = x.Select(a => a.SHIPPING_ORDER_ID).Distinct().Count(),
                    QTY_TOTAL = x.Sum(y => y.ORDER_QTY),
                    Details = GetOrderInfo(x.ToList()),
                }).Cast<object>().ToList();
        }

        /// <summary>
        /// 检查出库单是否已经绑定容器
        /// </summary>
        /// <param name="shippingOrderId"></param>
        public void CheckIsBindContainer(string shippingOrderId)
        {
            // An order counts as bound once it has any container created by the current user.
            if (repo.GetQueryableByQuery<shipping_container>(x => x.SCONTAINER_UDF19 == shippingOrderId && x.CREATED_BY == LoginUser.UserID, false).Any())
            {
                throw new BusinessException(C.R("出库单" + shippingOrderId + "已经绑定容器"));
            }
        }

#if CANNOT_COMPILE // nothing in the tree calls it; the stock-up pick commit Commit(stockups) and shippingStockupDetailStatuschangeToPackDone it calls are not in the tree
        /// <summary>
        /// 拣货交接-拣货交接并绑定容器
        /// </summary>
        /// <param name="WavePickDtos"></param>
        /// <param name="waveId"></param>
        /// <param name="lpn"></param>
        /// <param name="skuId"></param>
        /// <param name="pickedQty"></param>
        /// <param name="PickToLoc"></param>
        /// <returns></returns>
        public object WavePickAndAddshippingContainer(List<WavePickDTO> WavePickDtos, string waveId, string lpn, string skuId, decimal pickedQty, string PickToLoc)
        {
            var OrderIds = WavePickDtos.Select(x => x.SHIPPING_ORDER_ID).ToList();
            using (var lockmanager = QuantumLockManagerProxy.GetQuantumLockManager("Pick"))
            {
                lockmanager.SetWhId(CommonMethod.GetWhGid(unity));
                foreach (var orderId in OrderIds)
                {
                    // NoWait is passed, and locking happens per picked order with the SKU as a qualifier;
                    // the locks are held before the stockup lines are read and split.
                    lockmanager.Init(orderId, condition: QuantumLockManagerProxy.LockCondition.NoWait, otherInfoStr: skuId);
                    lockmanager.Lock();
                }
                var stockupDetails = repo.GetQueryableByQuery<shipping_stockup_detail>(x => OrderIds.Contains(x.SHIPPING_ORDER_ID) && x.LPN_ID == lpn && x.SKU_ID == skuId, false).ToList();
                // The total remaining across the matched lines must cover the pick, so the per-order
                // split cannot run short.
                if (stockupDetails.Sum(n => n.STOCKUP_QTY - n.PICKED_QTY) < pickedQty)
                {
                    throw new BusinessException(string.Format(C.R("拣货量[{0}]大于备货量[{1}]"), pickedQty, stockupDetails.Sum(n => n.STOCKUP_QTY - n.PICKED_QTY)));
                }
                List<ShippingWaveStockupDTO> stockups = new List<ShippingWaveStockupDTO>();
                // Orders with the smallest remaining quantity (stocked-up minus picked) come first, so
                // the pick is spent on them before larger ones. Example: remaining 2 and 5 with a pick
                // of 4 gives 2 to the first and 2 to the second.
                OrderIds = stockupDetails.GroupBy(x => x.SHIPPING_ORDER_ID).OrderBy(y => y.Sum(n => n.STOCKUP_QTY - n.PICKED_QTY)).Select(x => x.Key).ToList();
                foreach (var OrderId in OrderIds)
                {
                    var container = WavePickDtos.FirstOrDefault(x => x.SHIPPING_ORDER_ID == OrderId);
                    // Each order with stocked-up lines for this LPN and SKU must appear in
                    // WavePickDtos, which supplies its target container.
                    if (container == null)
                    {
                        throw new BusinessException(C.R("出库单" + OrderId + "存在未绑定容器的出库单"));
                    }
                    var detailstocks = stockupDetails.Where(x => x.SHIPPING_ORDER_ID == OrderId).ToList();
                    // pickedQty is passed by ref and reduced for each order, so the loop order decides
                    // how the pick is shared out.
                    stockups.AddRange(GenerateStockupPickDetails(lpn, container.LPN_NO, detailstocks, ref pickedQty));
                }
                //拣货锁库存
                AppServiceCommon.Commit(() =>
                {
                    Commit(stockups);
                }, this);
                //拣货修改出库明细状态
                ScopedTask.Run(wc =>
                {
                    AppServiceCommon.Commit(() =>
                    {
                        shippingStockupDetailStatuschangeToPackDone(stockups, wc);
                    });
                });
            }
            // Stock left in the source LPN outside PickToLoc means the container is not empty, so
            // BindStatus is "N".
            var locStocks = repo.GetByQuery<vinv_lot_loc_lpn_case>(x => x.LPN_ID == lpn && x.LOC != PickToLoc && x.INV_QTY > 0, true, true);
            // The pick-to location is read from the first stocked-up line; with no lines, location
            // stays null.
            var location = repo.GetByID<location>(stockupDetails.FirstOrDefault()?.LOC);
            var shippingLocStock = locStocks.Select(x => new
            {
                OWNER_ID = x.OWNER_ID,//货主id
                SKU_OWNER_ID = x.SKU_OWNER_ID,//商品货主id
                SKU_ID = x.SKU_ID,//商品id
                LOC = x.LOC,//来源库位
                LPN_ID = x.LPN_ID,//来源容器
                INV_QTY = x.AVAILABLE_QTY,//可用数量
            }).ToList();

            return new
            {
                BindStatus = locStocks.Any() ? "N" : "Y",
                PICK_TO_LOC = location?.LOC,
                PICK_TO_LOC_UDF2 = location?.LOCATION_UDF2,
                InvData = shippingLocStock
            };
        }
#endif
        #endregion

    }
}
