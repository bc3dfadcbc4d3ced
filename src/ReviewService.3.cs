/*
 * Gets or creates the carton record (shipping_packing_detail) that review packs goods into for a
 * shipping order, as one part of the partial ReviewService class. SavePackDetail first tries to
 * reuse a carton under the order's existing packing header, either by the supplied carton number
 * or by the latest open carton. Only when nothing is reused does it insert or update the packing
 * header, raise its carton count, insert a new carton detail and commit the unit of work. Order
 * data for the header comes from the BarCodeSingle order cache, falling back to the stored order
 * and its trade partner.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Service.Common;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.DomainData.Abnormal;
using SCM.WMS7.DTO.DomainData.Inbound;
using SCM.WMS7.DTO.DomainData.Inventory;
using SCM.WMS7.DTO.DomainData.Outbound;
using SCM.WMS7.DTO.DomainData.Output;
using SCM.WMS7.DTO.DomainData.Portion;
using SCM.WMS7.DTO.DomainData.Review;
using SCM.WMS7.DTO.DomainData.Reviewed;
using SCM.WMS7.DTO.DomainData.Shipping;
using SCM.WMS7.DTO.DomainData.Summary;
using SCM.WMS7.DTO.DomainData.Warehouse;
using SCM.WMS7.DTO.DomainData.Wave;
using SCM.WMS7.DTO.DTO.InventoryAllot;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.Wave;
using SCM.WMS7.DTO.View;
using SCM.WMS7.DTO.View.Inbound;
using SCM.WMS7.DTO.View.Inventory;
using SCM.WMS7.DTO.View.Output;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.WMS;
using SCM.WMS7.DTO.View.Outbound;
using SCM.WMS7.DTO.View.Summary;
using SCM.WMS7.DTO.View.Wave;
using SCM.WMS7.Model.Outer;
using SCM.WMS7.Repository;
using SCM.WMS7.Repository.WMS;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Repository.WMS.Interface;
using SCM.WMS7.Repository.WMS.Model;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inbound.Receiving;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Portion;
using SCM.WMS7.Service.Review;
using SCM.WMS7.Service.Review.OrderSplit;
using SCM.WMS7.DTO.DomainData.DockAndGate;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.DomainData.Reviewed.Other;
using SCM.WMS7.DTO.Div;
using SCM.WMS7.Service.IService;
using Newtonsoft.Json;
using SCM.WMS7.DTO.DynamicEntity;
using SCM.WMS7.DTO.DynamicEntity.Request;
using SCM.WMS7.DTO.DynamicEntity.Response;
using SCM.WMS7.Service.PDA.BaseData;
using SCM.WMS7.Repository.WMS.Extentions;
using System.Linq.Expressions;
using Quantum.Framework.StringHelper;
using SCM.WMS7.DTO.DynamicEntity.TemplateConfig;
using SCM.WMS7.DTO.Div.OutBoundParcelConfig;
using SCM.WMS7.DTO.Div.CheckAuth;
using SCM.WMS7.Service.WMS;
using SCM.WMS7.Service.WMS.StockTakings;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 复核
    /// </summary>
    public partial class ReviewService : BaseService, IReviewService
    {
        #region 包裹明细

        /// <summary>
        /// 保存包裹明细（箱号）
        /// </summary>
        /// <param name="shippingOrderId">单号</param>
        /// <param name="cartonno">箱号</param>
        /// <param name="isWave">是否波次</param>
        /// <param name="CartonType">箱型</param>
        /// <param name="adviseCartonType">建议箱型</param>
        /// <returns></returns>
        public SCM.WMS7.Model.Models.shipping_packing_detail SavePackDetail(string shippingOrderId, string cartonno = "", bool isWave = false, string CartonType = "", string adviseCartonType = "")
        {
            // Qty is the number of cartons one call adds to the header: a new header starts with
            // TOTAL_CARTON_COUNT 1, and an existing header with 2 goes to 3.
            int Qty = 1;
            // This model is only filled and inserted on the creation path at the end; the reuse
            // paths return other objects.
            SCM.WMS7.Model.Models.shipping_packing_detail model = new SCM.WMS7.Model.Models.shipping_packing_detail();
            // The order is checked against the Reviewed status before any packing rows are read or
            // written; the outcome of a mismatch is decided inside OutboundFunction.
            _unity.Resolve<OutboundFunction>().CheckShippingOrderStatus(_unity, shippingOrderId, OrderStatus.Reviewed);

            // The login user is used only to limit reusable cartons to those this user created.
            var userInfo = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();

            #region 已有包裹时复用箱号
            // Each order is handled as having one packing header; when several rows come back,
            // only the first is used here and below.
            var existPacList = WorkContextExtensions.CR(_unity, _shippingPackingCrud)
                    .GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrderId);

            if (existPacList.Count > 0)
            {
                var packModel = existPacList[0];
                if (!string.IsNullOrEmpty(cartonno))
                {
                    // The lookup by carton number is not limited to this order's header, so a
                    // number already used under another header is found as well.
                    var packing = WorkContextExtensions.CR(_unity, _shippingPackingDetailCrud)
                            .GetByQuery(q => q.CARTON_NO == cartonno);

                    // When no carton carries this number, this branch is skipped and the code
                    // below creates a new detail with the supplied number.
                    if (packing.Count > 0)
                    {
                        // A carton already under this order's header is preferred and returned
                        // exactly as stored.
                        var shipPacking = packing.FirstOrDefault(f => f.SHIPPING_PACKING_ID == packModel.SHIPPING_PACKING_ID);
                        if (shipPacking == null)
                        {
                            // Otherwise the first match is copied and reattached to this header
                            // with quantity 0 and status New; this copy is returned without being
                            // inserted or committed.
                            shipPacking = CommonMethod.MapData(packing.FirstOrDefault(), new SCM.WMS7.Model.Models.shipping_packing_detail());
                            shipPacking.SHIPPING_PACKING_ID = packModel.SHIPPING_PACKING_ID;
                            shipPacking.SHIPPING_ORDER_ID = packModel.SHIPPING_ORDER_ID;
                            shipPacking.EXTERNAL_ORDER_ID = packModel.EXTERNAL_ORDER_ID;
                            shipPacking.WAYBILL_NO = packModel.WAYBILL_NO;
                            shipPacking.CARTON_TYPE = CartonType;
                            shipPacking.ADVISE_CARTON = adviseCartonType;
                            shipPacking.CARTON_QTY = 0;
                            shipPacking.IS_ACTIVE = "Y";
                            shipPacking.CARTON_STATUS = CartonStatus.New;
                            return shipPacking;
                        }
                        return shipPacking;
                    }
                }
                else
                {
                    //正常保存，找当前包裹下最新未进行复核的包箱号
                    var pacModelList = new List<shipping_packing_detail>();
                    // Outside a wave only cartons in status New or Processing can be reused; in a
                    // wave every carton under the header qualifies, whatever its status.
                    if (!isWave)
                    {
                        pacModelList = WorkContextExtensions.CR(_unity, _shippingPackingDetailCrud)
                            .GetByQuery(q => q.SHIPPING_PACKING_ID == packModel.SHIPPING_PACKING_ID && (q.CARTON_STATUS == CartonStatus.New || q.CARTON_STATUS == CartonStatus.Processing));
                    }
                    else
                    {
                        pacModelList = WorkContextExtensions.CR(_unity, _shippingPackingDetailCrud)
                           .GetByQuery(q => q.SHIPPING_PACKING_ID == packModel.SHIPPING_PACKING_ID);
                    }
                    //须只过滤新建的未关闭包箱号，但批拣单时如果需要过滤，则就不能再复用同个工作人员已产生的新建的未关闭包箱号，目前场景批拣墙单时没去过滤工作人员
                    if (_reviewOptions != null && !_reviewOptions.IsNotFilterPerson)
                    {
                        // Unless the review options turn off the per-person filter, only cartons
                        // created by the current user remain; when _reviewOptions is null, no
                        // filter applies.
                        pacModelList = pacModelList?.Where(q => q.CREATED_BY == userInfo.UserID).ToList();
                    }

                    // The first remaining carton is returned as is, with no header update and no
                    // commit; the query's row order decides which one that is.
                    if (!StringHelper.IsEmpty(pacModelList))
                        return pacModelList[0];
                }
            }
            #endregion
            #region 创建当前单据对应的包裹表
            // Reaching this point means no carton was reused; the header list is read again to
            // choose between inserting and updating.
            var pacList = WorkContextExtensions.CR(_unity, _shippingPackingCrud)
                    .GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrderId);

            SCM.WMS7.Model.Models.shipping_packing pack = null;
            //新建包裹表
            if (pacList.Count == 0)
            {
                pack = new SCM.WMS7.Model.Models.shipping_packing();
                // New header IDs come from the SHIPPING_PACKING number sequence.
                pack.SHIPPING_PACKING_ID = NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_PACKING");
                pack.PACKING_STATUS_SC = OrderStatus.New;
                pack.PACKING_TYPE_SC = "";

                // Order data is taken from the BarCodeSingle cache first; on a miss it is mapped
                // from the stored shipping order and then overlaid with its trade-partner record,
                // looked up by the same order ID.
                var orderModel = BarCodeSingle.GetInstance().GetOrder(shippingOrderId);
                if (orderModel == null)
                {
                    orderModel = new ShippingOrderEditDTO();
                    var order = WorkContextExtensions.CR(_unity, _shippingOrderCrud).GetByID(shippingOrderId);
                    WmsAutoMapper.Mapper.Map(order, orderModel);

                    var tradePartner = WorkContextExtensions.CR(_unity, _shippingTradePartnerCrud).GetByID(order.SHIPPING_ORDER_ID);
                    if (tradePartner != null)
                    {
                        WmsAutoMapper.Mapper.Map(tradePartner, orderModel);
                    }
                }

                pack.SHIPPING_ORDER_ID = orderModel.SHIPPING_ORDER_ID;
                pack.EXTERNAL_ORDER_ID = orderModel.EXTERNAL_ORDER_ID;
                pack.WAYBILL_NO = orderModel.WAYBILL_NO;
                pack.OWNER_ID = orderModel.OWNER_ID;
                pack.OWNER_NAME = "";
                pack.CUSTOMER_ID = orderModel.CUSTOMER_ID;
                pack.CUSTOMER_NAME = orderModel.CUSTOMER_NAME;
                pack.CARRIER_ID = orderModel.CARRIER_ID;
                pack.CARRIER_NAME = orderModel.CARRIER_NAME;
                pack.TOTAL_PACKING_QTY = 0;
                // A new header counts the carton about to be created, so it starts at Qty rather
                // than 0.
                pack.TOTAL_CARTON_COUNT = Qty;
                pack.WAVE_ID = orderModel.WAVE_ID;
                AutoFillModelData(pack);

                WorkContextExtensions.CR(_unity, _shippingPackingCrud)
                    .Insert(pack);
            }
            else         //更新当前单据总的复核箱数
            {
                pack = pacList[0];
                // Header fields are refreshed from the current order data on every new carton,
                // using the same cache-then-database lookup as the insert path.
                var orderModel = BarCodeSingle.GetInstance().GetOrder(shippingOrderId);
                if (orderModel == null)
                {
                    orderModel = new ShippingOrderEditDTO();
                    var order = WorkContextExtensions.CR(_unity, _shippingOrderCrud).GetByID(shippingOrderId);
                    WmsAutoMapper.Mapper.Map(order, orderModel);

                    var tradePartner = WorkContextExtensions.CR(_unity, _shippingTradePartnerCrud).GetByID(order.SHIPPING_ORDER_ID);
                    if (tradePartner != null)
                    {
                        WmsAutoMapper.Mapper.Map(tradePartner, orderModel);
                    }
                }

                pack.SHIPPING_ORDER_ID = orderModel.SHIPPING_ORDER_ID;
                pack.EXTERNAL_ORDER_ID = orderModel.EXTERNAL_ORDER_ID;
                pack.WAYBILL_NO = orderModel.WAYBILL_NO;
                pack.OWNER_ID = orderModel.OWNER_ID;
                pack.OWNER_NAME = "";
                pack.CUSTOMER_ID = orderModel.CUSTOMER_ID;
                pack.CUSTOMER_NAME = orderModel.CUSTOMER_NAME;
                pack.CARRIER_ID = orderModel.CARRIER_ID;
                pack.CARRIER_NAME = orderModel.CARRIER_NAME;
                // Each new carton adds Qty to TOTAL_CARTON_COUNT, so the header count follows the
                // number of cartons created; TOTAL_PACKING_QTY is not changed here.
                pack.TOTAL_CARTON_COUNT += Qty;
                AutoFillModelData(pack);

                WorkContextExtensions.CR(_unity, _shippingPackingCrud)
                    .Update(pack);
            }
            #endregion

            // The new detail is linked to the header that was just inserted or updated.
            model.SHIPPING_PACKING_ID = pack.SHIPPING_PACKING_ID;

            if (!string.IsNullOrEmpty(cartonno))
            {
                model.CARTON_NO = cartonno;
            }
            else
            {
                // With no carton number supplied, one is generated from the header's customer ID
                // and order ID.
                model.CARTON_NO = CustomerGenNext_CartonNo(pack.CUSTOMER_ID, pack.SHIPPING_ORDER_ID, _unity, _unitOfWork);
            }
            model.SHIPPING_ORDER_ID = pack.SHIPPING_ORDER_ID;
            model.EXTERNAL_ORDER_ID = pack.EXTERNAL_ORDER_ID;
            model.CARTON_TYPE = CartonType;
            model.ADVISE_CARTON = adviseCartonType;
            // A new carton starts empty, active and in status New, so a later call for the same
            // order can pick it up again as an open carton.
            model.CARTON_QTY = 0;
            model.IS_ACTIVE = "Y";
            model.CARTON_STATUS = CartonStatus.New;
            AutoFillModelData(model);
            WorkContextExtensions.CR(_unity, _shippingPackingDetailCrud)
            .Insert(model);
            // Commit(true) persists the header insert or update together with the new detail; none
            // of the earlier returns commit anything.
            WorkContextExtensions.CR(_unity, _unitOfWork).Commit(true);

            // The returned model carries the stored carton number and header ID for the caller to
            // fill.
            return model;
        }

        #endregion
    }
}
