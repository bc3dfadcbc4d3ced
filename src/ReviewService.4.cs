/*
 * Handles the outbound review (packing check) step: scanning SKU barcodes into cartons, assigning
 * a carton type, and splitting off a new carton. ScanSkuBarCode locks the shipping order and loads
 * the pick lines for an order or a wave. It runs order interception for each order, then spreads
 * the scanned quantity over those lines. Along the way it creates or increments carton and
 * carton-SKU rows, advances the packing totals and order review quantities, commits, and marks the
 * packing Reviewed once the order is fully reviewed. ScanCartonType and SeparatePacking edit a
 * single shipping_packing_detail row. All methods share the class's _repo, unit-of-work and _unity
 * fields.
 */
using Autofac;
using Microsoft.EntityFrameworkCore;
using Quantum.Applications;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Caching;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.Models;
using Quantum.FrameWorkCore.ConvertValue;
using Quantum.FrameWorkCore.DapperEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EntityEx.Filter;
using Quantum.FrameWorkCore.Infrastructure;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.LogService;
using Quantum.FrameWorkCore.LogService.EFModel;
using Quantum.FrameWorkCore.LogService.EFXDataBase;
using Quantum.FrameWorkCore.LogService.EFXService;
using Quantum.FrameWorkCore.LogService.Model;
using Quantum.FrameWorkCore.LogService.output;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.UserSession.Model;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebAppMvc;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.EFEx;
using Quantum.Framework.Extension;
using Quantum.Framework.WebApp;
using Quantum.Framework.WebApp.UserSession;
using Quantum.WebApplication.Models;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IModel.Models;
using SCM.Message.DTO.WMSDTO;
using SCM.WMS7.BLL;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.OrderInterception;
using SCM.WMS7.Service.Common.OrderInterception.Provide;
using SCM.WMS7.Service.Common.OrderInterception.StrategyPattern;
using SCM.WMS7.Service.Common.OrderInterception.StrategyPattern.PostIimmediate;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using SCM.Common.Service.Helper;
using SCM.WMS.Framework.Extensions;
using SCM.WMS.Framework.Solution;
using SCM.WMS.Framework.Solution.ErrorHandle;
using SCM.WMS.Framework.Stock;
using SCM.WMS.WebAppDemo.Models.ControllerModels.Common;
using SCM.WMS7.DBModel.Extension;
using SCM.WMS7.DBModel.Models;
using SCM.WMS7.DBModel.OutBound;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Result;
using SCM.WMS7.Enums;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using SCM.WMS7.Model.Models;
using System.Linq.Expressions;
using Dapper;
using Quantum.Framework.Core.StandardLib.FileObject;
using SCM.Common.Service;
using static SCM.WMS7.Service.CommonOutBoundHandler;
using SCM.WMS7.DTO.Load;
using SCM.WMS7.Service.Common.EFEx;
using SCM.Resource.WebUI;
using SCM.WMS.WebAppExpress;
using SCM.WMS7.Service.Scan;
using SCM.WMS7.Service.Common.OrderInterception.SaveEvent;
using System.Threading;
using SCM.WMS7.Service.Common.OrderInterception.AfterOperation.Business;
using SCM.WMS7.Service.Common.OrderInterception.Register;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.Service.Common.OrderInterception.BussinessExtend.Outbound;
using SCM.WMS7.Service.Common.OrderInterception.CannotDelete;
using SCM.WMS7.Contract.BasicData;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Service.Common.OrderInterception.RollBack.DataProvider;

namespace SCM.WMS7.Service
{
    public partial class ReviewService : BaseService, IService.IReviewService
    {
        /// <summary>
        /// Returns an empty string on success, or a message when it stops early; the two ref
        /// outputs are set only on the success path. skuEntity, when given, receives the name, id
        /// and running carton quantity of the last pick line that was processed.
        /// </summary>
        public string ScanSkuBarCode(string shippingOrderId, string shippingPackingId, string cartonNo, string skuBarCode,ref string packingStatus,ref double reviewQty, decimal packqty = 1, ReviewSkuEntity skuEntity = null, string pickId = null, bool isWave = false, bool isSealingBox = false,string CartonType="")
        {
            // Every return in this method sits inside this using block, so the lock proxy is
            // disposed on each path, including the early validation returns.
            using (FunctionStatusProxyService.QuantumLockManagerProxy qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("shippingComplex", shippingOrderId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes, skuBarCode, null, null))
            {
                qlm.SetWhId(CommonMethod.GetWhGid(this._unity));
                qlm.Lock();
                // Falls back to UnityTool's container when _unity is null; the post-event step
                // further down still resolves from this._unity directly.
                IWmsWorkContext wmsWorkContext = this._unity ?? UnityTool.GetUnityContainer();
                var user = UserContext.GetLoginUser();
                string msg = string.Empty;

                var outboundManager = wmsWorkContext.Resolve<OutboundCommonMethod>();
                var orderInterceptionManager = wmsWorkContext.Resolve<IOrderInterceptionManager>();
                IOutboundProcessDataProvide provide = wmsWorkContext.Resolve<IOutboundProcessDataProvide>();

                // The same provide instance is registered once and refilled for each order in the
                // loop below, so each Intercept call sees only the lines set just before it.
                orderInterceptionManager.Init(SCM.WMS7.DTO.Enum.Module.Outbound);
                orderInterceptionManager.SetProvide(provide);

                List<shipping_pick_detail> listDetails = null;

                string waveId = null;
                // In wave mode the incoming id is a wave id; it is kept in waveId for the status
                // roll-up at the end, because shippingOrderId is reassigned to a real order id
                // after the checks.
                if (isWave)
                {
                    waveId = shippingOrderId;
                    listDetails = GetWaveOrderDetailByBarCode(wmsWorkContext, shippingOrderId, skuBarCode, pickId);
                }
                else
                {
                    listDetails = GetPickDetailByBarCode(wmsWorkContext, shippingOrderId, skuBarCode, pickId);
                }

                // No matching pick lines means nothing has been written yet, so returning here
                // leaves the database untouched.
                if (!listDetails.Any())
                {
                    msg = C.R("ReviewService_000001");
                    return msg;
                }

                // Grouping by SHIPPING_ORDER_ID lets a wave scan be intercepted per order, each
                // with only its own pick lines.
                foreach (var t in listDetails.GroupBy(n => n.SHIPPING_ORDER_ID))
                {
                    provide.SetProcessData(t.ToList());
                    orderInterceptionManager.Intercept(t.Key);
                }


                // Open quantity is picked minus reviewed, summed over all matched lines. Example:
                // lines (picked 5, reviewed 3) and (picked 2, reviewed 0) give 4, so a packqty of
                // 5 is rejected and a packqty of 4 passes.
                var pickQty = listDetails.Sum(s => s.PICKED_QTY - s.REVIEWED_QTY);
                var tmpPackQty = packqty;  //剩余发货数
                if (pickQty < tmpPackQty)
                {
                    msg = C.R("ReviewService_000004");
                    return msg;
                }



                // The carton check runs after the quantity check, so a scan that is both over
                // quantity and has an unavailable carton reports the quantity message.
                if (CheckCartonNotAvailable(cartonNo))
                {
                    msg = C.R("ReviewService_000005");
                    return msg;
                }
                // From here on, order-level steps use the first line's order: the waybill lookup,
                // the shipping_order status check, the post event and the completion call.
                shippingOrderId = listDetails.First().SHIPPING_ORDER_ID;
                //复核
                wmsWorkContext.Resolve<ShippingPackingService>()
                    .Scan(listDetails.First().SKU_ID, cartonNo, shippingOrderId);
                // Owner and SKU come from the first line; the existing carton-SKU row is matched
                // on packing, carton, owner and SKU, so repeated scans of one SKU into one carton
                // add to a single row.
                var ownerId = listDetails.First().OWNER_ID;
                var skuId = listDetails.First().SKU_ID;
                var packingDetailList = _repo.GetByQuery<shipping_packing_detail_list>(q => q.SHIPPING_PACKING_ID == shippingPackingId && q.CARTON_NO == cartonNo && q.OWNER_ID == ownerId && q.SKU_ID == skuId);
                List<shipping_packing_detail> reviewModelList = new List<shipping_packing_detail>();
                shipping_packing_detail_list insertedDetailListModel = null;
                //从库存中分配库位
                var packingDetailQty = packqty;
                // Each line takes the smaller of its open quantity and what is left of the scan.
                // Example: packqty 3, line A open 2, line B open 4 gives A 2 (leaving 1), then B
                // 1, and the loop breaks below.
                foreach (var item in listDetails)
                {
                    var remainQty = CommonMethod.GetDecReduce(item.PICKED_QTY, item.REVIEWED_QTY);
                    // Fully reviewed lines get nothing, which keeps allocation on lines that still
                    // have open quantity.
                    if (remainQty == 0) continue;
                    decimal subQty = 0;
                    decimal reviewedQty = 0;
                    if (packingDetailQty > remainQty)
                    {
                        packingDetailQty = CommonMethod.GetDecReduce(packingDetailQty, remainQty);
                        subQty = remainQty;
                    }
                    else
                    {
                        subQty = packingDetailQty;
                        packingDetailQty = 0;
                    }

                    // A carton-SKU row inserted earlier in this same call is increased in memory.
                    // An existing stored row goes through the SQL increment and a Reload, so
                    // reviewedQty reads the database total. Otherwise a new row is inserted with
                    // this line's share.
                    if (insertedDetailListModel != null)
                    {
                        insertedDetailListModel.PACKING_QTY = insertedDetailListModel.PACKING_QTY.Value + subQty;
                        reviewedQty = insertedDetailListModel.PACKING_QTY.Value;
                    }
                    else if (packingDetailList.Count > 0)
                    {
                        var packingDetailListModel = packingDetailList.First();
                        this.UpdatePackingDetailListQty(packingDetailListModel, subQty);
                        this._repo.Reload(packingDetailListModel);
                        this.AutoFillModelData(packingDetailListModel);
                        reviewedQty = packingDetailListModel.PACKING_QTY.Value;
                    }
                    else
                    {
                        var packingDetailListModel = new shipping_packing_detail_list();
                        packingDetailListModel.GUID = Guid.NewGuid().ToString("N");
                        packingDetailListModel.CARTON_NO = cartonNo;
                        packingDetailListModel.SHIPPING_PACKING_ID = shippingPackingId;
                        packingDetailListModel.OWNER_ID = item.OWNER_ID;
                        packingDetailListModel.SKU_ID = item.SKU_ID;
                        packingDetailListModel.SKU_NAME = item.SKU_NAME;
                        packingDetailListModel.PACK_ID = item.PACK_ID;
                        packingDetailListModel.UOM_ID = item.UOM_ID;
                        packingDetailListModel.EA_UOM_ID = item.EA_UOM_ID;
                        packingDetailListModel.PACK_QTY = item.PACK_QTY;
                        packingDetailListModel.BARCODE = skuBarCode;
                        packingDetailListModel.PACKING_QTY = subQty;
                        this.AutoFillModelData(packingDetailListModel);
                        this._repo.Insert(packingDetailListModel);
                        insertedDetailListModel = packingDetailListModel;
                        reviewedQty = packingDetailListModel.PACKING_QTY.Value;
                    }

                    // Because this runs every iteration, skuEntity ends up holding the values from
                    // the last line processed, with PackQty as the carton-SKU running total.
                    if (skuEntity != null)
                    {
                        skuEntity.SkuName = item.SKU_NAME;
                        skuEntity.SkuId = item.SKU_ID;
                        skuEntity.PackQty = reviewedQty;
                    }

                    // reviewModel stays null when the carton already exists, so only a newly
                    // created carton gets EXTERNAL_ORDER_ID copied from the order further down.
                    shipping_packing_detail reviewModel = null;
                    // The carton row is keyed only by packing id and carton number, so lines from
                    // different orders in a wave share one carton row here.
                    var packDetailModel = _repo.Get<shipping_packing_detail>(p => p.SHIPPING_PACKING_ID == shippingPackingId && p.CARTON_NO == cartonNo);
                    // An existing carton has PACKING_QTY incremented by SQL and is reloaded, then
                    // set back to Processing even if it was Complete; CARTON_QTY is not changed on
                    // this branch.
                    if (packDetailModel != null)
                    {
                        var addQty = subQty;
                        this.UpdatePackingDetailQty(packDetailModel, addQty);
                        this._repo.Reload(packDetailModel);
                        packDetailModel.CARTON_STATUS = SCM.WMS7.DTO.Enum.CartonStatus.Processing;
                        packDetailModel.REVIEW_BY = user.UserID;
                        packDetailModel.REVIEW_DATE = DateTime.Now;
                        this.AutoFillModelData(packDetailModel);
                    }
                    else
                    {
                        // A new carton takes its waybill from the shipping_packing row of
                        // shippingOrderId. CARTON_QTY starts at this line's share. With
                        // isSealingBox the carton is created already Complete.
                        var orderPackingModel = _repo.Get<shipping_packing>(p => p.SHIPPING_ORDER_ID == shippingOrderId);
                        packDetailModel = new shipping_packing_detail();
                        packDetailModel.SHIPPING_PACKING_ID = shippingPackingId;
                        packDetailModel.CARTON_NO = cartonNo;
                        packDetailModel.SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID;
                        packDetailModel.WAYBILL_NO = orderPackingModel.WAYBILL_NO;
                        packDetailModel.CARTON_TYPE = CartonType;
                        packDetailModel.CARTON_QTY = subQty;
                        packDetailModel.IS_ACTIVE = "Y";
                        packDetailModel.CARTON_STATUS = isSealingBox ? SCM.WMS7.DTO.Enum.CartonStatus.Complete : SCM.WMS7.DTO.Enum.CartonStatus.Processing;
                        packDetailModel.REVIEW_BY = user.UserID;
                        packDetailModel.REVIEW_DATE = DateTime.Now;
                        this.AutoFillModelData(packDetailModel);
                        _repo.Insert(packDetailModel);
                        reviewModel = packDetailModel;
                    }

                    // The same carton object can be added once per processed line; the list is
                    // used only to set Complete on these cartons when the order becomes fully
                    // reviewed.
                    reviewModelList.Add(packDetailModel);
                    //修改复核数
                    var orderModel = UpdateReviewQtyAndStatus(item.SHIPPING_ORDER_ID, item.PICK_ID, subQty, wmsWorkContext, 40, orderlineid: item.ORDER_LINE_ID ?? 0);
                    if (orderModel != null)
                    {
                        if (reviewModel != null)
                        {
                            reviewModel.EXTERNAL_ORDER_ID = orderModel.EXTERNAL_ORDER_ID;
                        }
                        // Theoretical weight grows by the order's gross weight times this line's
                        // subQty, so a scan split over several lines adds its quantity once.
                        packDetailModel.THEORY_WEIGHT = SCM.WMS7.Service.Common.CommonMethod.GetDecValue(packDetailModel.THEORY_WEIGHT) + SCM.WMS7.Service.Common.CommonMethod.GetDecValue(orderModel.GROSS_WGT) * subQty;
                    }

                    // Stops once the whole scan is allocated, so later lines with open quantity
                    // are left for the next scan.
                    if (packingDetailQty == 0) break;
                }

                //修改拣货件数
                shipping_order ShippingOrderModel = _repo.Get<shipping_order>(p => p.SHIPPING_ORDER_ID == shippingOrderId);
                // The packing header is read after the loop. Its total is raised once by the full
                // packqty, not once per line, and then reloaded to get the stored value.
                var shippingPackingModel = _repo.Get<shipping_packing>(p => p.SHIPPING_PACKING_ID == shippingPackingId);
                //修改包装主表信息
                var packingQty = packqty;
                this.UpdatePackingQty(shippingPackingModel, packingQty);
                this._repo.Reload(shippingPackingModel);
                //主表的状态
                if (ShippingOrderModel.TOTAL_ORDER_QTY <= ShippingOrderModel.TOTAL_REVIEWED_QTY
                    && ShippingOrderModel.TOTAL_ORDER_QTY != null && ShippingOrderModel.TOTAL_REVIEWED_QTY != null)
                {
                    shippingPackingModel.PACKING_STATUS_SC = SCM.WMS7.DTO.Enum.OrderStatus.Reviewed;
                    var update_configModel = this._repo.Get<sys_setting>(s => s.SYS_SETTING_ID == "SYS-10233");
                    // The external packing fields are set only when this setting exists with value
                    // Y (any case) and the _isUpdateExternalPackingId field is true.
                    if (update_configModel != null && !string.IsNullOrWhiteSpace(update_configModel.VALUE) && update_configModel.VALUE.ToUpper() == "Y" && _isUpdateExternalPackingId)
                    {
                        shippingPackingModel.PACKING_UDF20 = "ScanSkuBarCode";
                        shippingPackingModel.EXTERNAL_PACKING_ID = "Y";
                    }

                    //更新当前单据的所有的箱子为完结状态
                    var updPackingDetail = _repo.GetByQuery<shipping_packing_detail>(n => n.SHIPPING_ORDER_ID == ShippingOrderModel.SHIPPING_ORDER_ID && n.CARTON_STATUS == SCM.WMS7.DTO.Enum.CartonStatus.Processing);
                    // On full review, every still-Processing carton of the order is closed, not
                    // only those touched by this scan.
                    if (updPackingDetail.Any())
                    {
                        updPackingDetail.ForEach(n => n.CARTON_STATUS = SCM.WMS7.DTO.Enum.CartonStatus.Complete);
                    }
                    //修改复核数量
                    if (reviewModelList.Any())
                    {
                        reviewModelList.ForEach(f => f.CARTON_STATUS = SCM.WMS7.DTO.Enum.CartonStatus.Complete);
                    }
                }
                else
                {
                    shippingPackingModel.PACKING_STATUS_SC = SCM.WMS7.DTO.Enum.OrderStatus.PartReviewed;
                }

                // The review message is saved only when registering this event code turns logging
                // on; the JSON carries the same id as both ShippingOrderId and OrderId.
                var posteventManager = this._unity.Resolve<MessageTool>();
                posteventManager.RegisterStandardPostEventCode(StandardPostEventCode.ORDER_OVER_REVIEWED);//注册包装完成事后事件
                if (posteventManager.IsRegisterPostStandardEventLog)
                {

                    var logcontent = new OutReviewOrderMessageDTO()
                    {
                        ShippingPackingId = shippingPackingId,
                        CartonNo = cartonNo,
                        ShippingOrderId = shippingOrderId,
                        OrderId = shippingOrderId,
                        Type = SCM.WMS7.DTO.Enum.OutReviewOrderIdType.VALUE_0.OrdinalCode(),
                        WH_ID = CommonMethod.GetWhGid(this._unity),
                        OWNER_ID = ownerId
                    }.JsonSerializer();
                    posteventManager.SavePostEventLog(logcontent, shippingOrderId);
                }



                // Audit fields are filled for each distinct order touched by the scan before the
                // commit that follows.
                this.ShippingOrderAutoFillModelData(listDetails.Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList());
                //刷新数据库到内存
                _punitOfWork.Commit(true);
                //消息提示
                this.SendMessage(this._unity);

                // reviewQty reports only this scan's quantity, not the running reviewed total.
                reviewQty = System.Convert.ToDouble(packqty);
                // The completion operation runs after the first commit and is followed by a second
                // commit and UpdateScanSkuBarCodeOrder, so it sees the saved review quantities.
                if (shippingPackingModel.PACKING_STATUS_SC == SCM.WMS7.DTO.Enum.OrderStatus.Reviewed)
                {
                    outboundManager.ShippingOrderOperationNew(shippingOrderId, string.Empty, "Outbound_000112", string.Empty, "ReviewService_000003", wmsWorkContext);
                    _punitOfWork.Commit(true);
                    this.UpdateScanSkuBarCodeOrder(shippingOrderId);
                }

                // The status goes out as the enum member name.
                packingStatus = shippingPackingModel.PACKING_STATUS_SC.ToString();

                // For a wave, the statuses of all the wave's packings replace the single-order
                // status. Mixed statuses are returned distinct, in ascending enum order and comma
                // separated; one shared status is returned alone; no rows keeps the order's own
                // status.
                if (isWave)
                {
                    var orderIds = _repo.GetQueryableByQuery<shipping_order>(q => q.WAVE_ID == waveId).Select(s => s.SHIPPING_ORDER_ID).ToList();
                    var orderStatus = _repo.GetQueryableByQuery<shipping_packing>(q => orderIds.Contains(q.SHIPPING_ORDER_ID)).Select(s => s.PACKING_STATUS_SC).ToList();

                    if (orderStatus.Distinct().Count() > 1)
                    {
                        packingStatus = string.Join(",", orderStatus.OrderBy(o => o).Distinct());

                    }
                    else if (orderStatus.Any())
                    {
                        packingStatus = orderStatus.First().ToString();
                    }
                }

                return msg;
            }
        }

        /// <summary>
        /// Looks up carton definitions whose CARTON_TYPE equals the scanned barcode. On a match it
        /// copies dimensions and weights onto the carton row and commits; with no match it returns
        /// a combined message and writes nothing.
        /// </summary>
        public string ScanCartonType(string shippingPackingId, string cartonNo, string cartonBarCode)
        {
            string msg = string.Empty;

            var cartonModels = WorkContextExtensions.CR(_unity, _cartonCrud).GetByQuery(q => q.CARTON_TYPE == cartonBarCode);
            if (cartonModels.Count > 0)
            {
                var cartonIds = cartonModels.Select(x => x.CARTON_ID).ToList();
                var packDetailModel = WorkContextExtensions.CR(_unity, _shippingPackingDetailCrud).GetByID(shippingPackingId, cartonNo);
                // The trade-partner row is fetched by the carton's order id, and its carrier
                // decides whether carrier-specific carton sizes apply.
                var shipTradePartner = WorkContextExtensions.CR(_unity, _shippingTradePartnerCrud).GetByID(packDetailModel.SHIPPING_ORDER_ID);
                carton cartonModel = null;
                // With a carrier and at least one constraint for a matched carton and that
                // carrier, sizes come from the first constraint; otherwise they come from the
                // first matched carton definition.
                if (shipTradePartner != null && !string.IsNullOrEmpty(shipTradePartner.CARRIER_ID))
                {
                    var cartonConstraints = WorkContextExtensions.CR(_unity, _cartonConstraintCrud).GetByQuery(q => cartonIds.Contains(q.CARTON_ID) && q.CARRIER_ID == shipTradePartner.CARRIER_ID);

                    if (cartonConstraints.Any())
                    {
                        cartonModel = new carton();
                        cartonModel.LENGTH = cartonConstraints[0].LENGTH;
                        cartonModel.WIDTH = cartonConstraints[0].WIDTH;
                        cartonModel.HEIGHT = cartonConstraints[0].HEIGHT;
                        cartonModel.VOLUME = cartonConstraints[0].VOLUME;
                        cartonModel.GROSS_WGT = cartonConstraints[0].GROSS_WGT;
                        cartonModel.NET_WGT = cartonConstraints[0].NET_WGT;
                    }
                    else
                    {
                        cartonModel = cartonModels[0];
                    }
                }
                else
                {
                    cartonModel = cartonModels[0];
                }
                //将之前扫描的箱型毛重,减掉
                if (!string.IsNullOrEmpty(packDetailModel.CARTON_TYPE))
                {
                    var cartonTypeModel = WorkContextExtensions.CR(_unity, _cartonCrud).GetByQuery(q => q.CARTON_TYPE == packDetailModel.CARTON_TYPE);
                    if (cartonTypeModel.Count > 0)
                    {
                        var theotyWeight = CommonMethod.GetDecValue(packDetailModel.THEORY_WEIGHT) - CommonMethod.GetDecValue(cartonTypeModel[0].GROSS_WGT);
                        packDetailModel.THEORY_WEIGHT = theotyWeight < 0 ? 0 : theotyWeight;
                    }
                }
                packDetailModel.CARTON_TYPE = cartonBarCode;
                packDetailModel.LENGTH = cartonModel.LENGTH;
                packDetailModel.WIDTH = cartonModel.WIDTH;
                packDetailModel.HEIGHT = cartonModel.HEIGHT;
                packDetailModel.VOLUME = cartonModel.VOLUME;
                packDetailModel.GROSS_WGT = cartonModel.GROSS_WGT;
                packDetailModel.NET_WGT = cartonModel.NET_WGT;
                packDetailModel.THEORY_WEIGHT = SCM.WMS7.Service.Common.CommonMethod.GetDecValue(packDetailModel.THEORY_WEIGHT) + SCM.WMS7.Service.Common.CommonMethod.GetDecValue(cartonModel.GROSS_WGT);
                // Commits through _unitOfWork via the work context, unlike ScanSkuBarCode, which
                // commits through _punitOfWork.
                WorkContextExtensions.CR(_unity, _unitOfWork).Commit();
            }
            else
            {
                msg = C.R("ReviewService_000006") + "," + C.R("TradePartner_000002");
            }
            return msg;
        }

        /// <summary>
        /// Closes the current carton and opens an empty one (quantity 0, status New) for the same
        /// packing and order. The new carton copies the external order id, waybill and carton type,
        /// and the packing's carton count goes up by one. It commits and returns the new carton
        /// mapped to a DTO.
        /// </summary>
        public ShippingPackingDetailEditDTO SeparatePacking(string packingId, string cartonNo, string newCartonNo = null)
        {
            int count = 1;
            var packingDetailModel = _repo.GetByID<shipping_packing_detail>(packingId, cartonNo);
            //原始包装箱完结
            packingDetailModel.CARTON_STATUS = SCM.WMS7.DTO.Enum.CartonStatus.Complete;
            //复制包装明细数据
            var packDeatilCopy = new shipping_packing_detail();
            packDeatilCopy.SHIPPING_PACKING_ID = packingDetailModel.SHIPPING_PACKING_ID;
            // A null or empty newCartonNo makes the number generator produce the next carton
            // number for the order.
            packDeatilCopy.CARTON_NO = !string.IsNullOrEmpty(newCartonNo) ? newCartonNo : CustomerGenNext_CartonNo("", packingDetailModel.SHIPPING_ORDER_ID, this._unity, this._unitOfWork);
            packDeatilCopy.SHIPPING_ORDER_ID = packingDetailModel.SHIPPING_ORDER_ID;
            packDeatilCopy.EXTERNAL_ORDER_ID = packingDetailModel.EXTERNAL_ORDER_ID;
            packDeatilCopy.WAYBILL_NO = packingDetailModel.WAYBILL_NO;
            packDeatilCopy.CARTON_TYPE = packingDetailModel.CARTON_TYPE;
            packDeatilCopy.CARTON_QTY = 0;
            packDeatilCopy.IS_ACTIVE = "Y";
            packDeatilCopy.CARTON_STATUS = SCM.WMS7.DTO.Enum.CartonStatus.New;
            AutoFillModelData(packDeatilCopy);
            _repo.Insert(packDeatilCopy);

            var packingModel = _repo.GetByID<shipping_packing>(packingId);
            packingModel.TOTAL_CARTON_COUNT = packingModel.TOTAL_CARTON_COUNT + count;
            _repo.Update(packingModel);

            _unitOfWork.Commit();
            return WmsAutoMapper.Mapper.Map<shipping_packing_detail, ShippingPackingDetailEditDTO>(packDeatilCopy);
        }

        // The three below add the scanned quantity to the stored total in the database; the
        // callers Reload the row afterwards to read the new total.
        private void UpdatePackingDetailListQty(shipping_packing_detail_list model, decimal qty)
        {
            // IFNULL counts a null total as zero, so the first increment stores qty instead of
            // leaving the column null.
            _repo.ExecuteSqlCommand("UPDATE shipping_packing_detail_list SET PACKING_QTY = IFNULL(PACKING_QTY, 0) + {0} WHERE GUID = {1}", qty, model.GUID);
        }

        private void UpdatePackingDetailQty(shipping_packing_detail model, decimal qty)
        {
            _repo.ExecuteSqlCommand("UPDATE shipping_packing_detail SET PACKING_QTY = PACKING_QTY + {0} WHERE SHIPPING_PACKING_ID = {1} AND CARTON_NO = {2}", qty, model.SHIPPING_PACKING_ID, model.CARTON_NO);
        }

        private void UpdatePackingQty(shipping_packing model, decimal qty)
        {
            // Called once per scan with the full packqty, so the header total grows by the scanned
            // amount regardless of how many pick lines it was spread over.
            _repo.ExecuteSqlCommand("UPDATE shipping_packing SET TOTAL_PACKING_QTY = IFNULL(TOTAL_PACKING_QTY, 0) + {0} WHERE SHIPPING_PACKING_ID = {1}", qty, model.SHIPPING_PACKING_ID);
        }
    }
}
