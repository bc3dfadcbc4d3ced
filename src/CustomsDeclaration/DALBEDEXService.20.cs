using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using Quantum.Framework;
using SCM.WMS7.Service.IService;
using SCM.Contract.WebApi;
using Quantum.FrameWorkCore.CacheProvider;
using Quantum.FrameWorkCore.DataBase.Entity;
using Quantum.FrameWorkCore.DateTimeProvider;
using Microsoft.EntityFrameworkCore;
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore.Auditing;
using Quantum.FrameWorkCore.Commons.Extension;
using Quantum.FrameWorkCore.ConstManage;
using Quantum.FrameWorkCore.DataBase.Abstraction;
using Quantum.FrameWorkCore.Settings;
using Quantum.FrameWorkCore.UserSession;
using SCM.RoleManage.DTO;
using SCM.WMS7.Common;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Interface;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Returns;
using SCM.WMS7.DTO.ShippingOrder;
using SCM.WMS7.DTO.ShippingOrder.OutboundManage;
using SCM.WMS7.DTO.ShippingOrder.OutboundManage.WaveManager;
using SCM.WMS7.DTO.ShippingOrder.OutboundQuery;
using SCM.WMS7.Model.Extend;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService : BaseService, IYLYNService, IAppService
    {
        #region 重置拣货数量
#if CANNOT_COMPILE // never called; SaveSplitPickDetail is written nowhere in the tree
        /// <summary>
        /// Returns damaged goods from a pick line to loc, cancels the matching stockup lines, then
        /// re-reserves stock for the order line. Throws if cancelling fails or stock is short, and
        /// otherwise returns an empty string.
        /// </summary>
        public string ReSetPickLpn(string shippingOrderId, string wayNo, string skuName, string pickId, string loc, decimal qty, decimal pickedQty, string fromLpn, string toLpn)
        {

            var _nowPickId = pickId;
            var _nowShippingOrderId = shippingOrderId;
            string _rt = "";

            var user =UserContext.GetLoginUser();
            string sessionId = UserContext.GetUserSessionID();
            var whConfig = _unity.Resolve<WHConfigQueryDTO>();
            var syncResultList = new List<SyncResult>();
            var AddStockup = new List<shipping_stockup_detail>();
            //拣货明细

            var pickDetail = _repo.GetByQuery<shipping_pick_detail>(p => p.PICK_ID == _nowPickId).FirstOrDefault();
            // When pickedQty equals qty the whole pick line is returned. Otherwise the pick line
            // is first split so only qty goes back.
            if (pickedQty == qty) //全部重新拣货
            {
                List<string> nowPickId = new List<string>() { pickId };
                this.CancelPickDetailToLoc(nowPickId, loc, toLpn);
                // This query passes true, which the partial branch does not. Every stockup line of
                // the order line is reset and then cancelled as one comma-joined list.
                AddStockup = _repo.GetByQuery<shipping_stockup_detail>(q => q.SHIPPING_ORDER_ID == _nowShippingOrderId && q.ORDER_LINE_ID== pickDetail.ORDER_LINE_ID, true).ToList();
                if (AddStockup!=null && AddStockup.Any())
                {
                    foreach (var stock in AddStockup)
                    {
                        stock.STOCKUP_STATUS_SC = OrderStockupStatus.New;
                        _repo.Update(stock);
                    }
                    // The status reset is committed before DetailCancelStockup runs, so the cancel
                    // sees the New status.
                    _unitofWork.Commit();
                    syncResultList = _outboundInfoService.DetailCancelStockup(_nowShippingOrderId, string.Join(",", AddStockup.Select(a => a.LINE_ID).ToList()), null);
                }

            }
            else//部分重新拣货
            {
                // The split yields a new pick detail holding qty, and only that piece is returned
                // to loc.
                var saveSplitPickDetail = _outboundInfoService.SaveSplitPickDetail(_unity, _nowPickId, qty);
                if (saveSplitPickDetail == null)
                {
                    throw new Exception("拣货明细拆分错误");
                }
                List<string> nowPickId = new List<string>() {saveSplitPickDetail.PICK_ID};
                this.CancelPickDetailToLoc(nowPickId, loc, toLpn);
                AddStockup = _repo.GetByQuery<shipping_stockup_detail>(s => s.SHIPPING_ORDER_ID == shippingOrderId &&
                                                  s.ORDER_LINE_ID == pickDetail.ORDER_LINE_ID).OrderBy(d => d.PICKED_QTY).ToList();
                if (AddStockup != null && AddStockup.Any())
                {
                    var sumPickedQty = AddStockup.Sum(x=>x.STOCKUP_QTY.HasValue?x.STOCKUP_QTY.Value:0);
                    // Cancelling happens only when the stockup total exceeds qty.
                    if (sumPickedQty > qty)
                    {
                        decimal? resetQty = qty;
                        List<string> nowLineId = new List<string>();
                        foreach (var stock in AddStockup)
                        {
                            // Whole lines are taken while qty remains. With qty 7 and lines of 3
                            // and 5, the first line is cancelled whole, leaving 4. The second line
                            // is split so 4 is cancelled and 1 stays reserved.
                            var nextQty = resetQty - stock.STOCKUP_QTY;
                            if (nextQty > 0)
                            {
                                nowLineId.Add(stock.LINE_ID.ToString());
                                resetQty = resetQty - stock.STOCKUP_QTY;
                            }
                            else
                            {
                                // The split-off stockup line carrying the remaining quantity is
                                // what gets cancelled, and the loop ends there.
                                var si=SaveSplitPickDetail(_unity, CommonMethod.GetDecValue(stock.LINE_ID), shippingOrderId,
                                    CommonMethod.GetDecValue(resetQty));
                                nowLineId.Add(si.LINE_ID.ToString());
                                break;
                            }
                        }
                        syncResultList = _outboundInfoService.DetailCancelStockup(_nowShippingOrderId,
                            String.Join(",", nowLineId), null);
                    }
                }

            }

            if (syncResultList.Count > 0)
            {
                // A single failed cancel result aborts the reset before any restocking.
                if (syncResultList.Where(r => r.IS_OK == "N").ToList().Count > 0)
                {
                    throw new Exception("取消备货失败");
                }
            }

            // DetailAutoStockup reports a shortage by returning a non-empty message.
            if (!string.IsNullOrEmpty(_outboundInfoService.DetailAutoStockup(_nowShippingOrderId,
                pickDetail.ORDER_LINE_ID.ToString(), null)))
            {
                throw new Exception("破损数量重新备货库存不足");
            }
            return _rt;
        }
#endif
        #endregion
    }
}
