/*
 * Serves outbound review screens: it loads a wave or shipping order with its detail lines into a
 * ReviewOrderInfo, records a reviewed quantity against pick details, and answers lookups for
 * waybills, carriers, carrier interfaces and print points. A typical flow calls GetWaveOrderInfo
 * or GetShippingOrderInfo first, which may open a packing carton through ReviewService.
 * OrderReview is then called for each scanned SKU and carton; it drives ShippingPackingService
 * under a per-order lock and inside one database transaction. All data access goes through the
 * injected repository and unit of work, so changes left pending by UpdatePackingDetailWeight and
 * SaveShippingSerialDetailHistory are saved by OrderReview's commit. After that commit, the status
 * of an order's wave is refreshed on a background task.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Other;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.DataBaseHelper;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.ViewModel;
using Quantum.FrameWorkCore.Cache.Interface;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.OM;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Customization.DraraVia;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.LabelAddress;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.DTO.Report.Api.Shop;
using SCM.WMS7.DTO.View;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Basedata;
using SCM.WMS7.Service.Basedata.Master;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Internal;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.IService.Interface.Inventory;
using SCM.WMS7.Service.IService.Ship;
using SCM.WMS7.Service.IService.Transfer;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.International;
using SCM.WMS7.Service.Pos;
using SCM.WMS7.Service.Report;
using SCM.WMS7.Service.RequestInfo;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Ware.Service;
using SCM.WMS7.Service.Ware.WorkService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Service.Cloud;
using SCM.WMS7.Service.Log;
using SCM.WMS7.Service.Report.ReportData;
using System.Web;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DraraViaService : BaseService, IDraraViaService, IAppService
    {
        /// <summary>
        /// Work context used as a resolver: ReviewService, ShippingPackingService and
        /// OutboundCommonMethod are resolved from it inside each call rather than kept in fields.
        /// </summary>
        IWmsWorkContext _unity;
        CrudRepositoryBase _repo;
        UnitOfWork<scmwmsContext> _unitofWork;
        RoleManage.DTO.WHConfigQueryDTO _whModel;
        UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;
        /// <summary>
        /// Resolved on first access through ??= and then reused for the life of this instance.
        /// </summary>
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap => _unitOfWorkWrap ??= _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        BaseInfoService _baseInfoService;
        InboundFunction _inboundFunction;
        OutboundInfoService _outboundInfoService;
        InvInfoService _invInfoService;

        /// <summary>Takes the work context and its repository and unit of work (nothing set them).</summary>
        public DraraViaService(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWork<scmwmsContext> unitofWork)
        {
            _unity = unity;
            _repo = repo;
            _unitofWork = unitofWork;
        }
        IBaseDataServiceEx _baseDataEx;
        private readonly ICache cache;

        string _shippingOrderId;
        //提供给外层的工作单元
        public UnitOfWork<scmwmsContext> UnitOfWork
        {
            get
            {
                return this._unitofWork;
            }
        }
        /// <summary>
        /// Stores the order id on this instance; it stays set until Init is called again.
        /// </summary>
        public void Init(string ShippingOrderId)
        {
            _shippingOrderId = ShippingOrderId;
        }
        /// <summary>
        /// Throws a BusinessException when the list is empty, or when its rows span more than one
        /// distinct SKU_ID; the message names the WAVE_ID of the first row. For example, rows with
        /// SKUs A, A, B give a distinct count of 2 and fail.
        /// </summary>
        private void CheckSkuCount(List<v_shipping_detail_list> ShippingDetails)
        {
            if (!ShippingDetails.Any())
            {
                throw new BusinessException(C.R("该波次单未查找到出库明细，请检查！"));
            }
            if (ShippingDetails.Select(x => x.SKU_ID).Distinct().Count() > 1)
            {
                throw new BusinessException(C.R("该波次单" + ShippingDetails.FirstOrDefault().WAVE_ID + "存在多种货品，请检查！"));
            }
        }

        /// <summary>
        /// Throws if the wave row is missing or has no shipping detail rows. It then picks the
        /// order to review next: the wave row in Picked or PartReviewed status with the lowest
        /// LINE_ID. Without a SkuId it returns only the mapped details and counts, so no carton is
        /// opened and no candidate order is needed. For example, a wave of 5 rows with 2 Reviewed
        /// yields OrderCount 5 and ReviewCount 2.
        /// </summary>
        public ReviewOrderInfo GetWaveOrderInfo(string WaveId, string SkuId)
        {
            if (_repo.GetByID<wave>(WaveId) == null)
            {
                throw new BusinessException(C.R("该波次单" + WaveId + "不存在"));
            }
            var ShippingDetails = _repo.GetByQuery<v_shipping_detail_list>(x => x.WAVE_ID == WaveId);
            CheckOrderDetails(ShippingDetails);
            List<ShippingOrderDetailQueryDTO> ShippingDetailQueryDTOList = ShippingDetails.Map<List<v_shipping_detail_list>, List<ShippingOrderDetailQueryDTO>>();
            var WaveOrders = _repo.GetByQuery<v_wave_detail_list>(x => x.WAVE_ID == WaveId);
            List<int> status = new List<int>
            {
                OrderStatus.Picked,
                OrderStatus.PartReviewed,
            };
            var Order = WaveOrders.Where(x => status.Contains(x.ORDER_STATUS_SC)).OrderBy(x => x.LINE_ID).FirstOrDefault();
            if (String.IsNullOrEmpty(SkuId))
            {
                return OrganizationData(null, null, ShippingDetailQueryDTOList, WaveOrders.Count, WaveOrders.Where(x => x.ORDER_STATUS_SC == OrderStatus.Reviewed).Count());
            }
            // No wave row is Picked or PartReviewed, so nothing in the wave is left to review for
            // this SKU.
            if (Order == null)
            {
                throw new BusinessException(C.R("该波次单" + WaveId + "未查找到需要复核的拣货明细"));
            }
            var ShippingOrderId = Order.SHIPPING_ORDER_ID;
            var ShippingOrder = _repo.GetByQuery<v_shipping_list>(x => x.SHIPPING_ORDER_ID == ShippingOrderId).FirstOrDefault();
            var ShippingOrderQueryDTO = ShippingOrder.Map<v_shipping_list, ShippingOrderQueryDTO>();
            // Opens a carton for the chosen order, so asking for wave info with a SKU also creates
            // packing data.
            var Packing = GeneratePacking(ShippingOrder.SHIPPING_ORDER_ID, ShippingOrder.Map<v_shipping_list, ShippingOrderEditDTO>());
            // IS_SERIAL comes from the sku_rule keyed by the order's owner and the SKU. It is null
            // when no rule exists, which differs from the empty-string default of
            // OrganizationData.
            return OrganizationData(ShippingOrderQueryDTO, Packing, ShippingDetailQueryDTOList, WaveOrders.Count, WaveOrders.Where(x => x.ORDER_STATUS_SC == OrderStatus.Reviewed).Count(), _repo.GetByID<sku_rule>(ShippingOrder.OWNER_ID, SkuId)?.IS_SERIAL);
        }

        /// <summary>
        /// Accepts Picked, PartReviewed and Reviewed orders, so a fully reviewed order still
        /// passes. A null order or any other status raises a BusinessException.
        /// </summary>
        public void CheckOrder(v_shipping_list Order)
        {
            List<int> status = new List<int>
            {
                OrderStatus.Picked,
                OrderStatus.PartReviewed,
                OrderStatus.Reviewed
            };
            if (Order == null)
            {
                throw new BusinessException(C.R("订单" + Order?.SHIPPING_ORDER_ID + "不存在，请检查！"));
            }
            if (!status.Contains(Order.ORDER_STATUS_SC))
            {
                throw new BusinessException(C.R("订单" + Order?.SHIPPING_ORDER_ID + "不是拣货或部分复核状态，不能执行复核操作!"));
            }
        }

        /// <summary>
        /// Throws a BusinessException for a null or empty detail list; the callers run it before
        /// mapping the list.
        /// </summary>
        public void CheckOrderDetails(List<v_shipping_detail_list> OrderDetails)
        {
            if (OrderDetails == null || !OrderDetails.Any())
            {
                throw new BusinessException(C.R("未查询到符合条件的订单明细，请检查！"));
            }
        }

        /// <summary>
        /// Builds the review header for one order after checking its status and that it has detail
        /// lines. The two branches are exclusive. With a SKU, the result carries that SKU's
        /// IS_SERIAL flag and no carton. Without one, a carton is opened and IS_SERIAL keeps its
        /// empty default. OrderCount and ReviewCount are 0 in both cases.
        /// </summary>
        public ReviewOrderInfo GetShippingOrderInfo(string ShippingOrderId, string Skuid)
        {
            var ShippingOrder = _repo.GetByQuery<v_shipping_list>(x => x.SHIPPING_ORDER_ID == ShippingOrderId).FirstOrDefault();
            CheckOrder(ShippingOrder);
            var ShippingOrderQueryDTO = ShippingOrder.Map<v_shipping_list, ShippingOrderQueryDTO>();
            var shippingOrderDetails = _repo.GetByQuery<v_shipping_detail_list>(x => x.SHIPPING_ORDER_ID == ShippingOrderId);
            CheckOrderDetails(shippingOrderDetails);
            List<ShippingOrderDetailQueryDTO> ShippingDetailQueryDTOList = shippingOrderDetails.Map<List<v_shipping_detail_list>, List<ShippingOrderDetailQueryDTO>>();
           
            if (!String.IsNullOrEmpty(Skuid))
            {
                return OrganizationData(ShippingOrderQueryDTO, null, ShippingDetailQueryDTOList, 0, 0, _repo.GetByID<sku_rule>(ShippingOrder.OWNER_ID, Skuid)?.IS_SERIAL);
            }
            var Packing = GeneratePacking(ShippingOrder.SHIPPING_ORDER_ID, ShippingOrder.Map<v_shipping_list, ShippingOrderEditDTO>());
            return OrganizationData(ShippingOrderQueryDTO, Packing, ShippingDetailQueryDTOList);
        }
        /// <summary>
        /// 生成箱号: opens a packing carton of the order to review into, as the standard review does
        /// (ReviewService.ExecSavePackDetail, which numbers and saves the carton).
        /// </summary>
        private ShippingPackingDetailEditDTO GeneratePacking(string shippingOrderId, ShippingOrderEditDTO order)
        {
            return _unity.Resolve<ReviewService>().ExecSavePackDetail(shippingOrderId);
        }
        /// <summary>
        /// Packs the pieces into a ReviewOrderInfo. Omitted arguments leave the carton and details
        /// null, the counts at 0 and IS_SERIAL empty.
        /// </summary>
        private ReviewOrderInfo OrganizationData(ShippingOrderQueryDTO Order, ShippingPackingDetailEditDTO ShippingPackingDetail = null, List<ShippingOrderDetailQueryDTO> ShippingOrderDetails = null, int OrderCount = 0, int ReviewCount = 0, string IS_SERIAL = "")
        {
            return new ReviewOrderInfo()
            {
                ShippingOrder = Order,
                ShippingPackingDetail = ShippingPackingDetail,
                ShippingOrderDetails = ShippingOrderDetails,
                OrderCount = OrderCount,
                ReviewCount = ReviewCount,
                IS_SERIAL = IS_SERIAL
            };
        }

        /// <summary>
        /// Lists the carton rows of the packings matched by the search parameters, keeping only
        /// detail rows created by the logged-in user.
        /// </summary>
        public List<ShippingPackingDetailListQueryDTO> GetWaveReviewInfo(SearchParameters seachParameters)
        {
            List<ShippingPackingDetailListQueryDTO> SPDLqueryDTO = new List<ShippingPackingDetailListQueryDTO>();
            var list = _repo.GetByPage<v_shipping_list>(seachParameters).ToList();
            List<shipping_packing> packinglist = _repo.GetByPage<shipping_packing>(seachParameters).ToList();
            List<string> ids = packinglist.Select(x => x.SHIPPING_PACKING_ID).Distinct().ToList();
            // Both detail queries use the same packing ids and the current user's id, so the
            // lookup below searches only this user's cartons.
            List<shipping_packing_detail> shippingPackingDetailList = _repo.GetByQuery<shipping_packing_detail>(x => ids.Contains(x.SHIPPING_PACKING_ID) && x.CREATED_BY == UserContext.GetLoginUser().UserID);
            List<shipping_packing_detail_list> spdllist = _repo.GetByQuery<shipping_packing_detail_list>(x => ids.Contains(x.SHIPPING_PACKING_ID) && x.CREATED_BY == UserContext.GetLoginUser().UserID);
            // Each list row is matched to its shipping_packing_detail row by SHIPPING_PACKING_ID
            // and CARTON_NO. The carton status is copied as text into SPDL_UDF2 and the carton
            // type into SPDL_UDF3.
            foreach (var item in spdllist)
            {
                shipping_packing_detail temp = shippingPackingDetailList.Find(w => w.SHIPPING_PACKING_ID == item.SHIPPING_PACKING_ID && w.CARTON_NO == item.CARTON_NO);
                item.SPDL_UDF2 = temp.CARTON_STATUS.ToString();
                item.SPDL_UDF3 = temp.CARTON_TYPE;

            }
            // Sorted by CARTON_NO descending before mapping to DTOs.
            spdllist = spdllist.OrderByDescending(q => q.CARTON_NO).ToList();
            SPDLqueryDTO = spdllist.Map<List<shipping_packing_detail_list>, List<ShippingPackingDetailListQueryDTO>>();
            return SPDLqueryDTO;
        }
        /// <summary>
        /// Records a reviewed quantity for one SKU of an order into a carton and reports whether
        /// the order is now fully reviewed. A lock keyed by the operation name and order id is
        /// taken before any work. All changes then run in one database transaction. Any exception
        /// raised inside the transaction is caught and the transaction rolled back. The caller gets
        /// EXEC_RESULT N with the exception message instead of an exception.
        /// </summary>
        public WebApiResult OrderReview(string shippingorderid, string cartonno, string skuid, List<string> serialList, decimal reviewQty, string IsWave, string Isserial, decimal weightqty, string ShippingPackingId)
        {
            using (FunctionStatusProxyService.QuantumLockManagerProxy QuantumLockManager
                           = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("OrderReview", shippingorderid,
                           condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                // Sets the warehouse id on the lock before Lock is called, so the lock carries it.
                QuantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                QuantumLockManager.Lock();
                // Captured before the transaction; the background wave-status task below builds
                // its own child container from it.
                var whModel = CommonMethod.GetWh(_unity);
                ShippingPackingService service = _unity.Resolve<ShippingPackingService>();
                OutboundCommonMethod _outboundCommonMethod = _unity.Resolve<OutboundCommonMethod>();

                using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        Dictionary<shipping_pick_detail, decimal> dic = new Dictionary<shipping_pick_detail, decimal>();
                        List<int> status = new List<int>
                        {
                            OrderStatus.Picked,
                            OrderStatus.PartReviewed,
                        };
                        // Tells the packing service which order and carton the review goes into
                        // before OneKeyReview runs.
                        service.SetCreateOrder(shippingorderid);
                        service.SetCarton(cartonno);
                        // Only pick lines of this SKU still in Picked or PartReviewed status are
                        // candidates; Reviewed lines are left out.
                        var details = _repo.GetByQuery<shipping_pick_detail>(x => x.SKU_ID == skuid && x.SHIPPING_ORDER_ID == shippingorderid && status.Contains(x.ORDER_STATUS_SC), true, false);
                        if (!details.Any())
                        {
                            throw new BusinessException(C.R("出库单" + shippingorderid + "货品" + skuid + "未查找到到符合条件的拣货明细"));
                        }
                        // For a single order, the requested quantity is spread over the pick lines
                        // in query order. Each line takes at most its unreviewed remainder,
                        // PICKED_QTY + SHIPPED_QTY - REVIEWED_QTY, converted with Convert.ToInt32.
                        // Example: reviewQty 5 over remainders 3 and 4 gives 3 to the first line,
                        // 2 to the second, then stops. For a wave, no allocation is passed and
                        // OneKeyReview runs with only the order and carton set.
                        if (IsWave != "Y")
                        {
                            foreach (var item in details)
                            {
                                if (reviewQty == 0)
                                {
                                    break;
                                }
                                int qty = Convert.ToInt32(item.PICKED_QTY + item.SHIPPED_QTY - item.REVIEWED_QTY);
                                // A remainder equal to the requested quantity falls to the else
                                // branch, takes all of it and ends the allocation.
                                if (qty < reviewQty)
                                {
                                    reviewQty -= qty;
                                    dic.Add(item, qty);
                                }
                                else
                                {
                                    dic.Add(item, reviewQty);
                                    reviewQty = 0;
                                }
                            }
                            service.SetReviewPickData(dic.Select(x => x.Key).ToList());
                            service.SetReviewPickDatalDic(dic);
                        }
                        service.OneKeyReview();
                        // Serial numbers become history rows tied to the first candidate pick
                        // line.
                        if (Isserial == "Y")
                        {
                            SaveShippingSerialDetailHistory(serialList, details.FirstOrDefault());
                        }
                        if (weightqty > 0)
                        {
                            UpdatePackingDetailWeight(ShippingPackingId, cartonno, weightqty);
                        }
                        // Saving the unit of work first writes the pending inserts and updates
                        // inside the open transaction; tran.Commit then commits them. Both steps
                        // are needed, in this order.
                        _unitofWork.Commit(true);
                        tran.Commit();
                        // The wave status is refreshed after the commit on a background task with
                        // its own task context and child container. That task reads the committed
                        // review and does not delay the response.
                        if (service.ShippingOrder != null && !String.IsNullOrEmpty(service.ShippingOrder.WAVE_ID))
                        {
                            TaskContext task = new TaskContext();
                            new ScopedTask(() =>
                            {
                                task.SetTaskContext();
                                using (IWorkContextScope scope = UnityTool.GetCreateChildContainer(whModel))
                                {
                                    IWmsWorkContext workContext = scope.WorkContext as IWmsWorkContext;
                                    _outboundCommonMethod.UpdateWaveStatus(null, service.ShippingOrder.WAVE_ID, whModel, workContext, true);
                                }
                            }).Start();
                        }
                    }
                    catch (Exception ee)
                    {
                        // A rollback failure is only logged, so the original error is still the
                        // message returned.
                        try
                        {
                            tran.Rollback();
                        }
                        catch (Exception e2)
                        {
                            LogEx.LogDebug(e2.Message);
                        }
                        return new WebApiResult
                        {
                            EXEC_RESULT = "N",
                            ERROR_MSG = ee.Message
                        };
                    }
                }
            }
            // Re-read after the transaction; IS_FINISHED is Y only when the whole order has
            // reached Reviewed status.
            shipping_order Order = _repo.GetByID<shipping_order>(shippingorderid);
            return new WebApiResult
            {
                EXEC_RESULT = "Y",
                ERROR_MSG = "复核成功",
                IS_FINISHED = Order.ORDER_STATUS_SC == OrderStatus.Reviewed ? "Y" : "N"
            };
        }
        /// <summary>
        /// Sets the carton's gross weight and audit fields but leaves saving to the caller's unit
        /// of work commit, as OrderReview does inside its transaction.
        /// </summary>
        public void UpdatePackingDetailWeight(string shippingPackingId, string cartonNo, decimal weightQty)
        {
            shipping_packing_detail model = _repo.GetByID<shipping_packing_detail>(shippingPackingId, cartonNo);
            model.GROSS_WGT = weightQty;
            AutoFillModelData(model);
            _repo.Update(model);
        }
        /// <summary>
        /// Same update as UpdatePackingDetailWeight, but it commits the unit of work itself, so it
        /// works on its own outside a transaction.
        /// </summary>
        public void UpdatePackingDetailWeightCommit(string shippingPackingId, string cartonNo, decimal weightQty)
        {
            shipping_packing_detail model = _repo.GetByID<shipping_packing_detail>(shippingPackingId, cartonNo);
            model.GROSS_WGT = weightQty;
            AutoFillModelData(model);
            _repo.Update(model);
            _unitofWork.Commit(true);
        }
        /// <summary>
        /// Inserts one history row per scanned serial, and nothing for an empty list. Each row
        /// starts as a copy of the pick line, then takes the lot attributes of the line's LOT. Last
        /// it gets the serial number, a status of 10, the order id, the order line id (0 when null)
        /// and a new GUID. Because these fields are set after the two mappings, they override any
        /// mapped values.
        /// </summary>
        void SaveShippingSerialDetailHistory(List<string> serialList, shipping_pick_detail pickdetail)
        {
            foreach (var item in serialList)
            {
                shipping_serial_detail_history model = new shipping_serial_detail_history();
                var PickDetailAttribute = _repo.GetByID<lot_attribute>(pickdetail.LOT);
                pickdetail.Map(model);
                model.LOT_ATTR01 = PickDetailAttribute.LOT_ATTR01;
                CommonMethod.MapData(PickDetailAttribute, model);
                model.SERIAL_NO = item;
                model.SHIPPING_SERIAL_STATUS = 10;
                model.SHIPPING_ORDER_ID = pickdetail.SHIPPING_ORDER_ID;
                model.ORDER_LINE_ID = pickdetail.ORDER_LINE_ID.GetValueOrDefault();
                model.SERIAL_GUID = CommonMethod.GenerateGUID();
                AutoFillModelData(model);
                _repo.Insert(model);
            }
        }

        /// <summary>
        /// Returns true when any distinct SKU in the given waves (IsWave Y) or orders has a
        /// sku_rule with IS_SERIAL Y. The rules are looked up only under the owner of the first
        /// detail row.
        /// </summary>
        private bool CheckHaveIsserial(List<string> orderId, string IsWave)
        {
            List<v_shipping_detail_list> orderlist = new List<v_shipping_detail_list>();
            if (IsWave == "Y")
            {
                orderlist = _repo.GetByQuery<v_shipping_detail_list>(x => orderId.Contains(x.WAVE_ID));
            }
            else
            {
                orderlist = _repo.GetByQuery<v_shipping_detail_list>(x => orderId.Contains(x.SHIPPING_ORDER_ID));
            }
            List<string> Skuids = orderlist.Select(x => x.SKU_ID).Distinct().ToList();
            var OwnerId = orderlist.FirstOrDefault().OWNER_ID;
            var rule = _repo.GetByQuery<sku_rule>(x => x.OWNER_ID == OwnerId && Skuids.Contains(x.SKU_ID), true, false).Where(x => x.IS_SERIAL == "Y").FirstOrDefault();
            if (rule != null)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns the order's waybill number followed by the parts of its SO_REMARK, split on
        /// semicolons. Example: WAYBILL_NO W1 and SO_REMARK R1;R2 give [W1, R1, R2]. A null field
        /// concatenates as an empty string and produces an empty entry.
        /// </summary>
        public List<string> GetShippingOrderById(string SHIPPING_ORDER_ID)
        {
            var v_Shipping_List = _repo.GetByQuery<v_shipping_list>(x => x.SHIPPING_ORDER_ID == SHIPPING_ORDER_ID, true, false).FirstOrDefault();
            List<string> back_List = new List<string>();
            back_List = (v_Shipping_List.WAYBILL_NO + ";" + v_Shipping_List.SO_REMARK).Split(";").ToList();
            return back_List;
        }

        /// <summary>
        /// Takes a comma-separated list of waybill numbers and returns the carrier_waybill rows
        /// that exist for them. Example: A,B queries A and B. Spaces are kept, so "A, B" looks up "
        /// B".
        /// </summary>
        public List<carrier_waybill> GetCarrierWayBill(string WAYBILL_NO)
        {
            List<string> billNoList = WAYBILL_NO.Split(",").ToList();
            var v_Carrier_WayBill = _repo.GetByQuery<carrier_waybill>(x => billNoList.Contains(x.WAYBILL_NO), true, false);
            return v_Carrier_WayBill;
        }
        /// <summary>
        /// Print check: an empty order list fails, and so does any order without a CARRIER_ID. The
        /// message depends on whether a wave was requested.
        /// </summary>
        private void CheckOrder(List<v_shipping_list> Orders, string IsWave)
        {
            if (!Orders.Any())
            {
                throw new BusinessException(C.R("订单未获取到打印信息"));
            }
            if (Orders.Any(x => String.IsNullOrEmpty(x.CARRIER_ID)))
            {
                if (IsWave == "Y")
                {
                    throw new BusinessException(C.R("波次单里面存在订单未配置承运商"));
                }
                else
                {
                    throw new BusinessException(C.R("订单未配置承运商"));
                }
            }
        }
        /// <summary>
        /// Pages carrier rows by the search parameters and maps them to edit DTOs.
        /// </summary>
        public List<CarrierEditDTO> GetCarrierInfo(SearchParameters seachParameters)
        {
            var list = _repo.GetByPage<carrier>(seachParameters).ToList();
            var item = list.Map<List<carrier>, List<CarrierEditDTO>>();
            return item;
        }
        /// <summary>
        /// Same paging and mapping for carrier_interface rows.
        /// </summary>
        public List<CarrierInterfaceQueryDTO> GetCarrierInterfaceInfo(SearchParameters seachParameters)
        {
            var list = _repo.GetByPage<carrier_interface>(seachParameters).ToList();
            var item = list.Map<List<carrier_interface>, List<CarrierInterfaceQueryDTO>>();
            return item;
        }
        /// <summary>
        /// Same paging and mapping for print_point_detail rows.
        /// </summary>
        public List<PrintPointDetailEditDTO> GetPrintPointInfo(SearchParameters seachParameters)
        {
            var list = _repo.GetByPage<print_point_detail>(seachParameters).ToList();
            var item = list.Map<List<print_point_detail>, List<PrintPointDetailEditDTO>>();
            return item;
        }
    }
}
